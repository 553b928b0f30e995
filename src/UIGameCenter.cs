/*
 * Runs a lobby screen that lists games by category tab, lets a logged-in user pick one with
 * gamepad, keyboard or pointer, and launches it as an external process while spending the user's
 * paid time. Awake and Start build the tab toggles and game cells, then start a repeating timer
 * whose UpdateRemainsTime callback refreshes the clocks and countdowns, drives the charge switch
 * and checks the shutdown time. Each frame, Update spends time through CheckCostTime, tracks idle
 * periods and reads input. Messages listed in CareMessages reach UpdateData, which routes them to
 * refresh handlers. A launch runs SelectGame, PlayGame, OpenGame and then the CheckGameProcess
 * coroutine, and process exit, logout, spent time and the close-game message all lead to
 * CloseGame. Help overlays share HelpDisplaying, HelpDisplayStartTime and HelpDisplayDuration with
 * the DisplayHelp coroutine.
 */
using common;
using DG.Tweening;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIGameCenter : ModelMessageCarer, IPointerClickHandler
{
    /// <summary>
    /// Panel shown once a game is selected (SelectGame) and hidden on cancel, launch or close.
    /// </summary>
    public GameObject GameInfo;
    /// <summary>
    /// Active from launch until the selected game's load time has passed. While it is active,
    /// Update skips CheckCostTime, so no time is charged, and IsOverlayDisable refuses every help
    /// overlay.
    /// </summary>
    public GameObject GameLoading;
    public GameObject GameHelp;
    /// <summary>
    /// Shown by CheckAutoShutdownTime when a shutdown is less than five minutes away, a user is
    /// logged in and no loaded game is running.
    /// </summary>
    public GameObject GameShutdown;
    public UnityEngine.Video.VideoPlayer VideoBg;
    public Text TextDate;
    public Text TextSystemTime;
    public RawImage RawimageContact;
    public RawImage RawimageLogo;
    public Text TextVersion;
    public Text TextStatus;

    public Text TextLogoutCountdown;
    public GameObject GoOffline;
    public Text TextDeviceId;
    public Button BtnTestAddTime;

    public RawImage RawimageHead;
    public ScrollRect ScrollViewList;
    /// <summary>
    /// Cells placed in the scene. GameList starts as a copy of them and grows by cloning
    /// GameItems[0], so at least one must be assigned.
    /// </summary>
    public GameItem[] GameItems;
    public Text TextRemainsTime;
    public QRCodeGenerator QrCode;
    
    public GameObject GoPlayerInfo;
    public Text TextPlayerName;
    public GameObject GoLoginTip;

    public Toggle ToggleRecomment;
    public Toggle ToggleOther;
    /// <summary>
    /// Holds one toggle per TabNames entry, in the same order, so a position in this list is also
    /// the tab index used by UpdateGameList.
    /// </summary>
    List<Toggle> ToggleTabList = new List<Toggle>();
    private GridLayoutGroup Layout;
    private List<GameItem> GameList ;
    /// <summary>
    /// Counts timer ticks toward CHARGE_UPDATE_INTERVAL. Starting at 50 means the first charge
    /// switch update and shutdown check run on the tenth tick, not the sixtieth.
    /// </summary>
    private int ChargeUpdateInteral = 50;
    private string[] DateNames = new string[] { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六"};
    /// <summary>
    /// Index 0 shows the recommended list. Every other index is cast straight to GameType in
    /// UpdateGameList, so the order of these captions must follow that enum.
    /// </summary>
    private string[] TabNames = new string[] { "推荐游戏", "角色扮演" , "体育竞技" , "休闲娱乐" , "驾驶竞技"  , "格斗游戏" , "冒险解密"  , "恐怖游戏"  , "亲子寻宝"  };
    private float AwakeTime;

    /// <summary>
    /// Id of the repeating countdown in TimerUtils. Zero means no timer is registered, and both
    /// AddTimer and RemoveTimer rely on that.
    /// </summary>
    private int timerId;

    private const int CHARGE_UPDATE_INTERVAL = 60;
    /// <summary>
    /// Time of the last throttled hint sound. PlayHintSound drops a repeat that comes within three
    /// seconds of it.
    /// </summary>
    private float HintSoundPlayTime = 0;

    /// <summary>
    /// Position in ToggleTabList of the tab whose games are listed.
    /// </summary>
    private int CurrentTabIndex;
    /// <summary>
    /// Position of the highlighted game in CurrentGames and GameList. UpdateGameSelected clamps it
    /// into the list.
    /// </summary>
    private int CurrentGameIndex;
    private List<lo.GameSetting> CurrentGames;
    /// <summary>
    /// MoveCD is the minimum number of seconds between two grid moves on the same axis. MoveDelta
    /// is the smallest stick value that counts as a push.
    /// </summary>
    private readonly float MoveCD = 0.35f;
    private readonly float MoveDelta = 0.2f;
    /// <summary>
    /// Time the window was last forced topmost. Update refreshes it at most every half second while
    /// in the lobby.
    /// </summary>
    private float TopMostSetTime;
    /// <summary>
    /// IdleTime counts seconds with no user before the idle video starts. UserIdleTime counts
    /// seconds a logged-in user with time left stays idle outside a game before being logged out.
    /// </summary>
    private float IdleTime;
    private float UserIdleTime;
    private float HeartbeatTime;

    /// <summary>
    /// Input cooldown in seconds. Update reads no input until it reaches zero; CloseGame sets it.
    /// </summary>
    private float CDTime;
    private float VolumnSetTime;
    private float horizontalMoveTime;
    private float verticalMoveTime;
    /// <summary>
    /// True from OpenGame until CloseGame. Cost reporting, idle logic, help overlays and most of
    /// Update branch on it.
    /// </summary>
    private bool GamePlaying;
    private float GamePlayStartTime;
    private Process GameProcess;
    /// <summary>
    /// Both values are measured in Time.realtimeSinceStartup. DisplayHelp loops while their
    /// difference is under the duration, so resetting the start time extends an overlay that is
    /// already showing.
    /// </summary>
    private float HelpDisplayDuration = 0;
    private float HelpDisplayStartTime;
    private bool HelpDisplaying;
    private Coroutine HelpDisplayCoroutine;


    /// <summary>
    /// Copies the scene cells into GameList and caches the grid layout before Start uses them. It
    /// also loads local data and refreshes the valid game list before UpdateGameList reads the
    /// filtered lists.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        AwakeTime = Time.time;
        GameList = new List<GameItem>(GameItems);
        Layout = ScrollViewList.content.GetComponent<GridLayoutGroup>();

        LocalDataUtil.Init();
        LocalDataUtil.GameSettingFilter.RefreshValidGames();

        // Array.IndexOf needs an exact match, so the test button appears only when one
        // command-line argument is exactly "test".
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "test") > -1)
        {
            BtnTestAddTime.gameObject.SetActive(true);
            BtnTestAddTime.onClick.AddListener(OnClickTestAddTime);
        }
        UpdateUserInfo();
    }

    /// <summary>
    /// Test-only handler that passes 120 to RequestBuyTime for the current user.
    /// </summary>
    private void OnClickTestAddTime()
    {
        HttpRequest.Instance.RequestBuyTime(120);
    }

    /// <summary>
    /// Runs after Awake, so GameList and Layout already exist. The tabs are built before the list
    /// because UpdateGameList reads CurrentTabIndex. UpdateGameSelected then highlights index 0.
    /// </summary>
    void Start()
    {
        if(HttpRequest.LocalTest)
        {
            // In HttpRequest.LocalTest mode the test button is moved up by 100 units.
            BtnTestAddTime.transform.localPosition += new Vector3(0f, 100f, 0f);
        }
        
        TextVersion.text = string.Format("v{0}", UpdateUtil.CurrentVersion);
        InitGameTab();
        UpdateGameList();
        UpdateGameSelected();
        AddTimer();
        UpdateSystemTime();
        UpdateLogo();
    }


    /// <summary>
    /// Hides the contact image when no texture can be read. The logo is polled by a coroutine.
    /// </summary>
    private void UpdateLogo()
    {
        Texture2D contactTexture = CommonModel.getInstance().ReadContactUsTexture();
        if (contactTexture != null)
        {
            RawimageContact.texture = contactTexture;
        }
        else
        {
            RawimageContact.gameObject.SetActive(false);
        }

        StartCoroutine(LoopUpdateLogo());
    }

    /// <summary>
    /// Tries once per frame, for at most 100 frames. A null texture ends the poll without showing
    /// the logo. The first texture with positive width and height is shown at its native size.
    /// </summary>
    private IEnumerator LoopUpdateLogo()
    {
        for (int i = 0; i < 100; i++)
        {
            yield return 1;
            Texture2D logoTexture = CommonModel.getInstance().ReadLogoTexture();
            if(logoTexture == null)
            {
                break;
            }
            if (logoTexture.width > 0 && logoTexture.height > 0)
            {
                RawimageLogo.gameObject.SetActive(true);
                RawimageLogo.texture = logoTexture;
                RawimageLogo.SetNativeSize();
                break;
            }
        }

    }

    /// <summary>
    /// Registers a countdown with float.MaxValue as its length so it keeps ticking, calling
    /// UpdateRemainsTime on each tick. The timerId check stops a second call from adding another
    /// timer.
    /// </summary>
    private void AddTimer()
    {
        if (timerId == 0)
        {
            timerId = TimerUtils.getInstance().setCountdown(float.MaxValue, null, UpdateRemainsTime, 1, 1);
        }
    }
    /// <summary>
    /// Per-tick housekeeping that reads SaveTime from the model and ignores its argument, which is
    /// why UpdateData can call it with 0.
    /// </summary>
    void UpdateRemainsTime(float remainSeconds)
    {
        int sec = CommonModel.getInstance().SaveTime;
        if (sec <= 0)
        {
            TextRemainsTime.text = "00:00:00";
        }
        else
        {
            // Seconds are split into hours, minutes and seconds. For example, 3725 gives 3725/3600
            // = 1, 125/60 = 2 and 3725%60 = 5, shown as "01:02:05".
            TextRemainsTime.text = string.Format("{0:d2}:{1:d2}:{2:d2}", sec / 3600, sec % 3600 / 60, sec % 60);
        }

        UpdateLogoutCountdown();
        UpdateSystemTime();

        // With no time left and the seat busy for 20 or more, the hint sound plays and the
        // duration is cleared, so it sounds again only after another 20.
        if (sec == 0 && CommonModel.getInstance().SeatBusy && CommonModel.getInstance().SeatStateKeepDuration >= 20)
        {
            CommonModel.getInstance().ClearSeatStateKeepDuration();
            PlayHintSound();
        }

        // While the balance is zero and the model allows it, each tick requests the user info
        // again to check the login state.
        if (sec == 0 && CommonModel.getInstance().UserLoginTimeoutCheckable)
        {
            Log.Instance.Info("用户游戏时间已消耗完,查询用户登录状态...");
            HttpRequest.Instance.RequestGetUserInfo();
        }
        // Every 60 ticks the charge switch is set from the balance (open while time remains,
        // closed at zero) and the auto shutdown time is checked.
        if (++ChargeUpdateInteral >= CHARGE_UPDATE_INTERVAL)
        {
            ChargeUpdateInteral = 0;
            if (sec > 0)
            {
                ChargeSerialPort.Instance.OpenSwitch();
            }
            else
            {
                ChargeSerialPort.Instance.CloseSwitch();
            }
            CheckAutoShutdownTime();
        }

        // The renew hint needs four things: the game is past loading, the balance is above zero
        // but no more than RenewHelpDisplayRemainsTime, and more than the game's load time plus 10
        // seconds has passed since launch. With a load time of 30 and a threshold of 300, it
        // appears once at most 300 seconds remain and 40 seconds have passed. ShowHelpByPayHint
        // clears RenewHelpDisplayEnable, so the hint fires only once until that flag is set again.
        if(!GameLoading.activeSelf &&  GamePlaying)
        {
            if(CommonModel.getInstance().RenewHelpDisplayEnable)
            {
                int renewHelpRemaindTime = CommonModel.getInstance().RenewHelpDisplayRemainsTime;
                if (sec>0 && sec <= renewHelpRemaindTime)
                {
                    lo.GameSetting data = CommonModel.getInstance().SelectGameData;
                    if (Time.time - GamePlayStartTime > data.time + 10)
                    {
                        ShowHelpByPayHint();
                    }
                }
            }
            
        }
    }

    private void UpdateSystemTime()
    {
        var now = DateTime.Now;
        // DayOfWeek runs from 0 for Sunday through 6 for Saturday, which matches the order of
        // DateNames.
        TextDate.text = DateNames[(int)now.DayOfWeek];
        TextSystemTime.text = now.ToString("HH:mm");
    }

    /// <summary>
    /// DateTime ticks are 100 ns, so 3,000,000,000 ticks is 300 seconds. Once the set time has
    /// passed, the system is shut down. Within the last five minutes, a logged-in user sees a
    /// warning. With no user logged in, nothing is shown before the deadline.
    /// </summary>
    private void CheckAutoShutdownTime()
    {
        if (CommonModel.getInstance().ShutdownTimeSetted)
        {
            var setTime = CommonModel.getInstance().ShutdownTime;
            var nowTime = DateTime.Now;
            if (nowTime.Ticks >= setTime.Ticks)
            {
                module.serialport.SerialPortModuleController.getInstance().ShutdownSystem();
            }
            else if(CommonModel.getInstance().User == null)
            {

            }
            else if(setTime.Ticks - nowTime.Ticks < 3000000000)
            {
                // Over a loaded, running game the warning is shown as a help overlay; otherwise
                // the GameShutdown panel is used.
                if(!GameLoading.activeSelf && GamePlaying)
                {
                    ShowHelpByShutdown();
                }
                else
                {
                    GameShutdown.SetActive(true);
                }
            }
        }
    }

    /// <summary>
    /// Unregisters the countdown and sets timerId back to 0, so AddTimer can register again.
    /// </summary>
    private void RemoveTimer()
    {
        if (timerId > 0)
        {
            TimerUtils.getInstance().removeTimer(timerId);
            timerId = 0;
        }
    }

    /// <summary>
    /// Unless forced, a call within 3 seconds of the last throttled play is dropped. Because
    /// HintSoundPlayTime starts at 0, calls in the first 3 seconds after startup are dropped as
    /// well. Forced plays neither check nor move HintSoundPlayTime.
    /// </summary>
    private void PlayHintSound(bool force = false)
    {
        if(!force)
        {
            if(HintSoundPlayTime >= 0 && Time.time - HintSoundPlayTime < 3)
            {
                return;
            }
            HintSoundPlayTime = Time.time;
        }

        AudioPlayer.instance.playSound("hint");
    }

     /// <summary>
     /// Message names this carer listens for. Each one matches a case in UpdateData.
     /// </summary>
     public override string[] CareMessages
    {
        get
        {
            return new string[] { "QRCODE_URL_UPDATE", "QRCODE_ONLINE_STATE_UPDATE", "USER_INFO_UPDATE" , "USER_HEAD_LOADED",
                "CLOSE_GAME", "USER_LOGOUT", "SEAT_STATE_UPDATE", "DEVICE_ID_UPDATE", "USER_ADD_TIME", "USER_COST_TIME",
                "AUTO_UPDATE_STATE", "BG_VIDEO_PLAYABLE", "USER_LOGOUT_BEFORE", "DELETE_GAME" };
        }
    }
    /// <summary>
    /// Sends each message to its handler. USER_INFO_UPDATE also runs the timer callback at once, so
    /// the time text changes without waiting for the next tick. CLOSE_GAME goes through
    /// HookCatchKey, which also hides the idle video.
    /// </summary>
    public override void UpdateData(string type)
    {
        switch (type)
        {
            
            case "QRCODE_URL_UPDATE":
                UpdateQrcode();
                break;
            case "QRCODE_ONLINE_STATE_UPDATE":
                UpdateDeviceState();
                break;
            case "USER_INFO_UPDATE":
                UpdateUserInfo();
                UpdateRemainsTime(0);
                break;
            case "USER_LOGOUT":
                Logout();
                break;
            case "USER_HEAD_LOADED":
                UpdateUserHead();
                break;
            case "CLOSE_GAME":
                HookCatchKey();
                break;
            case "SEAT_STATE_UPDATE":
                UpdateSeatState();
                break;
            case "DEVICE_ID_UPDATE":
                UpdateDevice();
                break;
            case "USER_ADD_TIME":
                WhenUserAddTime();
                break;
            case "USER_COST_TIME":   
                UpdateLogoutCountdownVisible();
                break;
            case "AUTO_UPDATE_STATE":
                AutoUpdateStateChanged();
                break;
            case "BG_VIDEO_PLAYABLE":
                UpdateBgVideoPlayable();
                break;
            case "USER_LOGOUT_BEFORE":
                TryUploadGameSave();
                break;
            case "DELETE_GAME":
                DeleteGames();
                break;
        }
    }

    /// <summary>
    /// Shows the device id in white when the model reports it valid, and in red otherwise.
    /// </summary>
    void UpdateDevice()
    {
        bool valid = CommonModel.getInstance().IsDeviceValid;
        TextDeviceId.text = CommonModel.getInstance().DeviceId;
        if (valid)
        {
            TextDeviceId.color = Color.white;
        }
        else
        {
            TextDeviceId.color = Color.red;
        }
    }

    /// <summary>
    /// Draws the QR code only for a valid device; otherwise the previous image stays.
    /// </summary>
    private void UpdateQrcode()
    {
        var url = CommonModel.getInstance().QRCodeUrl;
        if(CommonModel.getInstance().IsDeviceValid)
        {
            QrCode.Generate(url);
        }
    }

    /// <summary>
    /// If the selected game is among InvalidGames, a running game is closed; otherwise the
    /// selection and info panel are cleared. In every case the valid list is refreshed and the
    /// current tab rebuilt, which resets CurrentGameIndex to 0.
    /// </summary>
    private void DeleteGames()
    {
        var ids = CommonModel.getInstance().InvalidGames;
        if(ids != null)
        {
            var selected = CommonModel.getInstance().SelectGameData;
            if(selected != null)
            {
                if(ids.Contains(selected.id))
                {
                    if(GamePlaying)
                    {
                        CloseGame();
                    }
                    else
                    {
                        CommonModel.getInstance().SelectGame(null);
                        GameInfo.SetActive(false);
                    }
                }
            }
        }

        LocalDataUtil.GameSettingFilter.RefreshValidGames();
        OnTabToggleValueChanged(true);
    }

    /// <summary>
    /// Plays only when paused and pauses only when playing, so a repeated message does not restart
    /// the video.
    /// </summary>
    private void UpdateBgVideoPlayable()
    {
        if(CommonModel.getInstance().BgVideoPlayable)
        {
            if(VideoBg.isPaused)
            {
                VideoBg.Play();
            }
        }
        else
        {
            if(VideoBg.isPlaying)
            {
                VideoBg.Pause();
            }
        }
    }

    private void AutoUpdateStateChanged()
    {
        TextStatus.text = CommonModel.getInstance().UpdateText;
    }

    /// <summary>
    /// A UserLogoutCountdownStartTime of 0 means no payment countdown is pending. Any other value
    /// shows the text and refreshes it at once.
    /// </summary>
    private void UpdateLogoutCountdownVisible()
    {
        if(CommonModel.getInstance().UserLogoutCountdownStartTime == 0)
        {
            if(TextLogoutCountdown.gameObject.activeSelf)
            {
                TextLogoutCountdown.gameObject.SetActive(false);
            }
        }
        else
        {
            if(!TextLogoutCountdown.gameObject.activeSelf)
            {
                TextLogoutCountdown.gameObject.SetActive(true);
            }
            UpdateLogoutCountdown();
        }
    }

    /// <summary>
    /// The countdown lasts 175 seconds (180 minus 5) from its start time. If it started at
    /// Time.time 100, then at 160 diff is 115 and the text shows 115. From 275 on it shows 0 and
    /// calls RequestSaveTime, which the log treats as an automatic logout. It calls again on each
    /// tick while the start time stays set.
    /// </summary>
    private void UpdateLogoutCountdown()
    {
        float stopCostTimeStart = CommonModel.getInstance().UserLogoutCountdownStartTime;
        if(stopCostTimeStart > 0)
        {
            float diff = 180 - 5 - (Time.time - stopCostTimeStart );
            float number = Mathf.Max(0, Mathf.Ceil(diff));
            TextLogoutCountdown.text = string.Format("(<color=yellow>{0}秒</color>)完成支付", number );
            if(number <= 0)
            {
                Log.Instance.Info("登录后未完成支付,自动退出登录");
                HttpRequest.Instance.RequestSaveTime(); 
            }
        }
    }

    /// <summary>
    /// Added time counts as activity and resets UserIdleTime. An open help overlay closes only when
    /// the new balance is above the renew threshold, so a small top-up leaves it showing.
    /// </summary>
    private void WhenUserAddTime()
    {
        UserIdleTime = 0;
        if (CommonModel.getInstance().HelpMode == GameHelpMode.none)
        {
            return;
        }
        int saveTime = CommonModel.getInstance().SaveTime;
        int renewHelpRemaindTime = CommonModel.getInstance().RenewHelpDisplayRemainsTime;
        if ( HelpDisplaying && saveTime > renewHelpRemaindTime)
        {
            CloseHelp();
        }
    }

    /// <summary>
    /// The offline banner shows only when a device id exists and the model reports being offline.
    /// </summary>
    private void UpdateDeviceState()
    {
        bool value = CommonModel.getInstance().DeviceId != null && !CommonModel.getInstance().Online;
        GoOffline.SetActive(value);
    }

    /// <summary>
    /// A busy seat hides the idle video and restarts the idle count.
    /// </summary>
    private void UpdateSeatState()
    {
        if (CommonModel.getInstance().SeatBusy)
        {//机位有人使用时
            if(GameIdleVideoPlayer.Instance.gameObject.activeSelf)
            {//显示背景视频时
                IdleTime = 0;
                GameIdleVideoPlayer.Instance.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Refreshes the user panel first, then ends any running game.
    /// </summary>
    void Logout()
    {
        UpdateUserInfo();
        CloseGame();
    }

    /// <summary>
    /// With a user, shows the name and requests the head image. When RequestPlayerHead returns
    /// true, the old texture is cleared until USER_HEAD_LOADED sets the new one through
    /// UpdateUserHead. A login also hides the idle video.
    /// </summary>
    void UpdateUserInfo()
    {
        UserInfo user = CommonModel.getInstance().User;
        if (user != null)
        {
            GoPlayerInfo.SetActive(true);
            GoLoginTip.SetActive(false);
            TextPlayerName.text = user.nickname;

            if (HttpRequest.Instance.RequestPlayerHead(user.headimgurl))
            {
                RawimageHead.texture = null;
            }
            if(GameIdleVideoPlayer.Instance.gameObject.activeSelf)
            {
                IdleTime = 0;
                GameIdleVideoPlayer.Instance.gameObject.SetActive(false);
            }
        }
        else
        {
            GoPlayerInfo.SetActive(false);
            GoLoginTip.SetActive(true);
        }

        // The test button, when shown, is usable only while someone is logged in.
        if(BtnTestAddTime.gameObject.activeSelf)
        {
            BtnTestAddTime.interactable = user != null;
        }
    }

    void UpdateUserHead()
    {
        RawimageHead.texture = CommonModel.getInstance().HeadTexture;
    }

    protected override void AddUIListener()
    {
        BtnTestAddTime.onClick.AddListener(OnClickBtnTestAddTime);
    }

    protected override void RemoveUIListener()
    {
        BtnTestAddTime.onClick.RemoveListener(OnClickBtnTestAddTime);
        ToggleOther.onValueChanged.RemoveListener(OnToggleOtherValueChanged);
        ToggleRecomment.onValueChanged.RemoveListener(OnToggleRecommentValueChanged);
    }

    private void OnClickBtnTestAddTime()
    {
        
       
    }

    private void OnToggleOtherValueChanged(bool value)
    {
       
    }

    private void OnToggleRecommentValueChanged(bool value)
    {
    
    }

    /// <summary>
    /// Reuses toggles already under the recommend toggle's parent, matched by child index, and
    /// clones ToggleOther for the rest. For example, with 2 existing children, indices 0 and 1 are
    /// reused and 7 clones are made for the 9 names. Each toggle gets the tab handler and its
    /// caption.
    /// </summary>
    private void InitGameTab()
    {

        Transform parent = ToggleRecomment.transform.parent;
        for (int i = 0; i < TabNames.Length; i++)
        {
            Toggle cell = null;
            if (parent.childCount <= i)
            {
                cell = Instantiate<Toggle>(ToggleOther, parent);
            }
            else
            {
                cell = parent.GetChild(i).GetComponent<Toggle>();
            }

            cell.onValueChanged.AddListener(OnTabToggleValueChanged);
            cell.GetComponentInChildren<Text>().text = TabNames[i];
            ToggleTabList.Add(cell);
        }
    }

    /// <summary>
    /// Only the switch-on event does any work. The tab index is read from whichever toggle is on,
    /// and the highlight returns to the first game.
    /// </summary>
    private void OnTabToggleValueChanged(bool value)
    {
        if(!value)
        {
            return;
        }
        CurrentTabIndex = ToggleTabList.FindIndex(toggle => toggle.isOn);
        CurrentGameIndex = 0;

        UpdateGameList();
        UpdateGameSelected();
    }

    /// <summary>
    /// Index 0 uses the recommended list; other tabs cast their index to GameType. Cells are added
    /// by cloning GameItems[0] but never destroyed. Cells past the game count are hidden, and each
    /// shown cell is deselected before UpdateGame fills it. For example, 12 games with 8 cells adds
    /// 4 clones, and a later tab with 5 games hides cells 5 to 11.
    /// </summary>
    private void UpdateGameList()
    {
        List<lo.GameSetting> games;
        int index = 0;
        if(CurrentTabIndex == 0)
        {
            games = LocalDataUtil.GameSettingFilter.RecomentGameList;
        }
        else
        {
            games = LocalDataUtil.GameSettingFilter.GetGameListByType((GameType)CurrentTabIndex);
        }
        CurrentGames = games;
        int count = games.Count;
        if (GameList.Count < count)
        {
            GameItem sample = GameItems[0];
            while (GameList.Count < count)
            {
                GameItem newItem = Instantiate(sample, sample.transform.parent);
                GameList.Add(newItem);
            }
        }
        for (index=0; index< count; index++)
        {
            GameItem cell = GameList[index];
            if (!cell.gameObject.activeSelf)
            {
                cell.gameObject.SetActive(true);
            }
            if(cell.Selected)
            {
                cell.Selected = false;
            }

            cell.UpdateGame(games[index]);
        }

        for (; index < GameList.Count; index++)
        {
            GameItem cell = GameList[index];
            if (cell.gameObject.activeSelf)
            {
                cell.gameObject.SetActive(false);
            }
        }

        // Each rebuilt list starts scrolled to the top (normalized position 1).
        ScrollViewList.verticalNormalizedPosition = 1;
    }

    /// <summary>
    /// Clamps CurrentGameIndex into the list, marks only that cell selected, then scrolls so its
    /// row is visible. With an empty list the index becomes -1, no cell is selected, and SelectGame
    /// later refuses it.
    /// </summary>
    private void UpdateGameSelected()
    {
        IdleTime = 0;
        UserIdleTime = 0;

        if(CurrentGameIndex < 0)
        {
            CurrentGameIndex = 0;
        }
        else if(CurrentGameIndex > CurrentGames.Count - 1)
        {
            CurrentGameIndex = CurrentGames.Count - 1;
        }

       for(int i=0;i<CurrentGames.Count;i++)
        {
            GameList[i].Selected = CurrentGameIndex == i;
        }

        // The first row scrolls to the top; any cell on the last row scrolls to the bottom.
        if(CurrentGameIndex < Layout.constraintCount)
        {
            ScrollViewList.verticalNormalizedPosition = 1;
        }
        else
        {
            // With 10 games and 4 per row, lineCount is ceil(2.5) = 3 and lastPageFirstIndex is 8,
            // so indices 8 and 9 scroll to the bottom.
            int lineCount = Mathf.CeilToInt(CurrentGames.Count * 1f / Layout.constraintCount);
            int lastPageFirstIndex = Mathf.Max(0, Layout.constraintCount * (lineCount - 1));

            if(CurrentGameIndex >= lastPageFirstIndex)
            {
                ScrollViewList.verticalNormalizedPosition = 0;
            }
            else
            {
                float contentHeight = ScrollViewList.content.rect.height;
                float viewPortHeight = ScrollViewList.viewport.rect.height;
                // Content no taller than the viewport cannot scroll, so the position is left as it
                // is.
                if(contentHeight <= viewPortHeight)
                {
                    return;
                }
                // posMax is the scroll range in pixels. currTop is the row's offset from the top
                // of the content, and currBottom is the offset that puts the row at the bottom
                // edge of the viewport. With cell 200, spacing 20, viewport 500, content 1100 and
                // row 2: posMax = 600, currTop = 440, currBottom = 140, giving a visible range of
                // 0.267 to 0.767.
                float posMax = contentHeight - viewPortHeight;
                float cellHeight = Layout.cellSize.y;
                float spacing = Layout.spacing.y;
                int line = CurrentGameIndex / Layout.constraintCount;
                float currTop = (cellHeight + spacing) * line;
                float currBottom = currTop - (viewPortHeight - cellHeight);

                float minPos = 1 - currTop / posMax;
                float maxPos = 1 - currBottom / posMax;
                if(minPos < 0)
                {
                    minPos = 0;
                }
                else if(minPos > 1)
                {
                    minPos = 1;
                }

                if (maxPos < 0)
                {
                    maxPos = 0;
                }
                else if (maxPos > 1)
                {
                    maxPos = 1;
                }

                float pos = ScrollViewList.verticalNormalizedPosition;
                // Inside the range the row is already visible and nothing moves. Otherwise the
                // view snaps to the nearer end: from 0.9, maxPos 0.767 is nearer, so the row lands
                // at the bottom edge.
                if(pos >= minPos && pos <= maxPos)
                {

                }
                else
                {
                    if(Mathf.Abs(pos - minPos) < Mathf.Abs(pos - maxPos))
                    {
                        ScrollViewList.verticalNormalizedPosition = minPos;
                    }
                    else
                    {
                        ScrollViewList.verticalNormalizedPosition = maxPos;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts the input cooldown that Update counts down.
    /// </summary>
    private void SetCD(float duration)
    {
        CDTime = duration;
    }

    /// <summary>
    /// Time is charged first, and only paused while a game is loading. Idle tracking comes next.
    /// Everything after the GamePlaying return runs only in the lobby: topmost refresh, dismissing
    /// the idle video, cooldown and input.
    /// </summary>
    void Update()
    {
        if(!GameLoading.activeSelf)
        {
            CheckCostTime();
        }

        UserInfo userInfo = CommonModel.getInstance().User;
        if(userInfo == null)
        {
            if(!GamePlaying && !GameIdleVideoPlayer.Instance.gameObject.activeSelf)
            {
                // After 300 seconds with no user, outside a game, the idle video starts.
                IdleTime += Time.deltaTime;
                if(IdleTime >= 1 * 60 * 5)
                {
                    IdleTime = 0;
                    GameIdleVideoPlayer.Instance.gameObject.SetActive(true);
                }
            }

            UserIdleTime = 0;
        }
        else
        {
            IdleTime = 0; 
            // A logged-in user with time left who stays in the lobby for 180 seconds without
            // resetting UserIdleTime triggers RequestSaveTime, logged as an automatic logout.
            if (!GamePlaying && userInfo.saveTime > 0)
            {
                UserIdleTime += Time.deltaTime;
                if (UserIdleTime >= 60 * 3)
                {
                    UserIdleTime = 0;
                    Log.Instance.Info("180秒无操作,自动退出登录");
                    HttpRequest.Instance.RequestSaveTime();
                }
            }
        }
        
        if(GamePlaying)
        {
            return;
        }

        if (Time.time - TopMostSetTime > 0.5)
        {
            // Forces the window topmost every half second, but only once ScreenSizeInit.Inited is
            // set.
            if(ScreenSizeInit.Inited)
            {
                TopMostSetTime = Time.time;
                ScreenHelper.SetTopMost();
            }
            
        }

        if (GameIdleVideoPlayer.Instance.gameObject.activeSelf)
        {
            // While the idle video shows, any key or the first four joystick buttons hide it. The
            // return means that press does nothing else.
            if (Input.anyKeyDown ||
                Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetKeyDown(KeyCode.JoystickButton1) ||
                Input.GetKeyDown(KeyCode.JoystickButton2) || Input.GetKeyDown(KeyCode.JoystickButton3))
            {
                IdleTime = 0;
                GameIdleVideoPlayer.Instance.gameObject.SetActive(false);
            }
            return;
        }

        if (CDTime > 0)
        {
            CDTime -= Time.deltaTime;
            return;
        }


        CheckUserInput();


    }

    /// <summary>
    /// Adds frame time to the model's WaitingCostTime and reports it in whole multiples of
    /// RequestUpdateCostTimeInterval, or reports the whole balance once the wait reaches it. With
    /// interval 60 and a wait of 61.3, 61.3 − 1.3 = 60 is sent. The game id is sent only while
    /// playing and is 0 otherwise. This method only adds to WaitingCostTime.
    /// </summary>
    private void CheckCostTime()
    {
        UserInfo userInfo = CommonModel.getInstance().User;
        if (userInfo != null)
        {
            float requestCostTimerInterval = CommonModel.getInstance().RequestUpdateCostTimeInterval;
            if (userInfo.saveTime > 0)
            {
                float waitingTime = CommonModel.getInstance().WaitingCostTime;

                int gameId = 0;

                waitingTime += Time.deltaTime;
                CommonModel.getInstance().WaitingCostTime = waitingTime;
                if (waitingTime >= userInfo.saveTime)
                {
                    if(GamePlaying)
                    {
                        var data = CommonModel.getInstance().SelectGameData;
                        gameId = data != null ? data.id : 0 ;
                    }
               
                    HttpRequest.Instance.RequestCostTime(gameId, userInfo.saveTime);
                }
                else if (waitingTime >= requestCostTimerInterval)
                {
                    if (GamePlaying)
                    {
                        var data = CommonModel.getInstance().SelectGameData;
                        gameId = data != null ? data.id : 0;
                    }
                    HttpRequest.Instance.RequestCostTime(gameId, Mathf.FloorToInt(waitingTime - waitingTime % requestCostTimerInterval));
                }

                // When the wait reaches the balance, a running game is closed. Outside a game,
                // CloseGame still clears the selection and info panel.
                if(userInfo.saveTime <= waitingTime)
                {
                    CloseGame();
                }
            }
        }

    }

    /// <summary>
    /// Works in two modes. With a game selected, button 1 or Backspace cancels, and button 0 or
    /// Return launches if the user is logged in with time left (otherwise a hint sounds). With no
    /// selection, button 0 or Return selects the highlighted cell, buttons 4 and 5 cycle the tabs
    /// with wraparound, and the stick moves the highlight.
    /// </summary>
    void CheckUserInput()
    {
        UserInfo userInfo = CommonModel.getInstance().User;

        if (CommonModel.getInstance().SelectGameData != null)
        {
            if (Input.GetKeyDown(KeyCode.JoystickButton1) || Input.GetKeyDown(KeyCode.Backspace))
            {
                CommonModel.getInstance().SelectGame(null);
                GameInfo.SetActive(false);
            }
            else if (Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetKeyDown(KeyCode.Return))
            {
                if (userInfo == null || CommonModel.getInstance().SaveTime == 0)
                {
                    PlayHintSound();
                }
                else
                {
                    PlayGame();
                }
            }
        }
        else
        {
            if (Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetKeyDown(KeyCode.Return))
            {
                SelectGame(CurrentGameIndex);
            }
            else if (Input.GetKeyDown(KeyCode.JoystickButton4))
            {
                if(CurrentTabIndex > 0)
                {
                    CurrentTabIndex--;
                }
                else
                {
                    CurrentTabIndex = ToggleTabList.Count - 1;
                }
                // Setting isOn fires the tab handler, which reads the index again, rebuilds the
                // list and resets the game index.
                ToggleTabList[CurrentTabIndex].isOn = true;
            }
            else if (Input.GetKeyDown(KeyCode.JoystickButton5))
            {
                if (CurrentTabIndex < TabNames.Length - 1)
                {
                    CurrentTabIndex++;
                }
                else
                {
                    CurrentTabIndex = 0;
                }
                ToggleTabList[CurrentTabIndex].isOn = true;
            }
            else
            {
                float hor = Input.GetAxis("Horizontal");
                float ver = Input.GetAxis("Vertical");
                bool hMove = false;
                bool vMove = false;
                // Only the stronger axis moves the highlight, so a diagonal push moves one way
                // only.
                if (Mathf.Abs(hor) > Mathf.Abs(ver))
                {
                    hMove = MoveHorizontal(hor);
                }
                else
                {
                    vMove = MoveVertical(ver);
                }

                if(hMove || vMove)
                {
                    UpdateGameSelected();
                }

                // The LTRT axis changes the volume; only its sign is used.
                float volume = Input.GetAxis("LTRT");
                if(volume != 0)
                {
                    SetVolumn(volume);
                }
            }
        }

    }

    /// <summary>
    /// Allows at most one volume step per 0.1 seconds; negative values step down and others step
    /// up.
    /// </summary>
    private void SetVolumn(float delta)
    {
        if(Time.time - VolumnSetTime < 0.1f)
        {
            return;
        }
        VolumnSetTime = Time.time;

        if(delta < 0)
        {
            ScreenHelper.VolumeDown();
        }
        else
        {
            ScreenHelper.VolumeUp();
        }

    }

    /// <summary>
    /// Steps through the list in order, so moving right from the end of a row goes to the start of
    /// the next row. The cooldown is spent even when the highlight is already at the end. Returns
    /// true only when the index changed.
    /// </summary>
    private bool MoveHorizontal(float offset)
    {
        if (Time.time - horizontalMoveTime < MoveCD)
        {
            return false;
        }
        if (Mathf.Abs(offset) < MoveDelta)
        {
            return false;
        }
        horizontalMoveTime = Time.time;

        if (offset < 0)
        {
            if (CurrentGameIndex > 0)
            {
                CurrentGameIndex--;
                return true;
            }
        }
        else if (offset > 0)
        {
            if (CurrentGameIndex < CurrentGames.Count - 1)
            {
                CurrentGameIndex++;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A positive value moves up one row, but not from the first row. A negative value moves down
    /// one row, clamped to the last game. With 4 per row and 10 games, moving down from index 7
    /// gives min(9, 11) = 9.
    /// </summary>
    private bool MoveVertical(float offset)
    {
        if (Time.time - verticalMoveTime < MoveCD)
        {
            return false;
        }
        if (Mathf.Abs(offset) < MoveDelta)
        {
            return false;
        }
        verticalMoveTime = Time.time;

        var constraintCount = Layout.constraintCount;

        if (offset > 0)
        {
            if (CurrentGameIndex >= constraintCount)
            {
                CurrentGameIndex -= constraintCount;
                return true;
            }
        }
        else if (offset < 0)
        {
            if (CurrentGameIndex < CurrentGames.Count - 1)
            {
                CurrentGameIndex = Mathf.Min(CurrentGames.Count - 1, CurrentGameIndex + constraintCount);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A click on a cell tagged Target opens it if it is already highlighted; otherwise the click
    /// only moves the highlight.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        GameObject go = eventData.pointerCurrentRaycast.gameObject;
        if (go.CompareTag("Target"))
        {
            GameItem cell = go.GetComponent<GameItem>();
            if (cell == null)
            {
                return;
            }
            int index = GameList.IndexOf(cell);
            if (index == CurrentGameIndex)
            {
                SelectGame(index);
            }
            else
            {
                CurrentGameIndex = index;
                UpdateGameSelected();
            }
        }
    }

    /// <summary>
    /// Any selection attempt counts as activity. Without a user or with zero time, only the hint
    /// sounds. An index outside CurrentGames is ignored.
    /// </summary>
    private void SelectGame(int gameIndex)
    {
        IdleTime = 0;
        UserIdleTime = 0;
        if (CommonModel.getInstance().User == null)
        {
            PlayHintSound();
            return;
        }

        if (CommonModel.getInstance().SaveTime == 0)
        {
            PlayHintSound();
            return;
        }

        if (gameIndex < 0 || gameIndex >= CurrentGames.Count)
        {
            return;
        }

        CommonModel.getInstance().SelectGame(CurrentGames[gameIndex]);
        GameInfo.SetActive(true);
    }

    /// <summary>
    /// Cleans the exe path and writes it back to the selected setting: the path is trimmed, line
    /// breaks are removed, and "D:/" is added unless "C:/" to "F:/" appears anywhere in it. For
    /// example, "games/x.exe" becomes "D:/games/x.exe", and later calls see it already prefixed. An
    /// invalid device stops the launch; a missing file is only logged.
    /// </summary>
    private void PlayGame()
    {
        lo.GameSetting data = CommonModel.getInstance().SelectGameData;

        Regex removeWrapRegex = new Regex(@"\n", RegexOptions.Multiline);
        Regex driveRegex = new Regex(@"(C|D|E|F):/");
        data.exe = removeWrapRegex.Replace(data.exe.Trim(), "");

        if (!driveRegex.Match(data.exe).Success)
        {
            data.exe = "D:/" + data.exe;
        }

        if(!CommonModel.getInstance().IsDeviceValid)
        {
            return;
        }

        if (File.Exists(data.exe))
        {
            OpenGame();
        }
        else
        {
            Log.Instance.Info("游戏路径不存在:" + data.exe);
        }
    }

    /// <summary>
    /// Does nothing if a game is already running.
    /// </summary>
    private void OpenGame()
    {
        if (GamePlaying)
        {
            return;
        }
        lo.GameSetting data = CommonModel.getInstance().SelectGameData;
        Log.Instance.Info(string.Format("PlayGame id={0},name={1}", data.id, data.name));


        GameSaveName saveGameName = GameModel.getInstance().GetSaveGameName(data.id);
        // Runs only when the game has a save path. If the user's downloaded save exists under
        // persistentDataPath/Game, it overwrites that path. If the save name is known but the file
        // is missing, or no save name exists, any file already at the save path is deleted. File
        // errors are logged or ignored and do not stop the launch.
        if(!string.IsNullOrEmpty(data.gameData))
        {
            if (saveGameName != null)
            {
                string saveFileDir = Path.Combine( Application.persistentDataPath , "Game");
                string saveGameFilePath = Path.Combine(saveFileDir, saveGameName.saveName);
                if(File.Exists(saveGameFilePath))
                {
                    try
                    {
                        File.Copy(saveGameFilePath, data.gameData, true);
                        Log.Instance.Info(string.Format("拷贝存档文件{0}:{1}", saveFileDir, data.gameData));
                    }
                    catch(Exception ex)
                    {
                        Log.Instance.Info("拷贝存档文件失败:" + saveFileDir);
                        Log.Instance.Info(ex.Message);
                    }      
                }
                else
                {
                    try
                    {
                        if(File.Exists(data.gameData))
                        {
                            File.Delete(data.gameData);
                        }
                        Log.Instance.Info("玩家存档未下载好,删除游戏现有存档");
                    }
                    catch
                    {

                    }
                }
            }
            else
            {
                try
                {
                    if (File.Exists(data.gameData))
                    {
                        File.Delete(data.gameData);
                    }
                }
                catch
                {

                }
            }
        }
        

        // The exe is started directly rather than through the shell, with its own folder as the
        // working directory.
        var startInfo = new ProcessStartInfo { UseShellExecute = false };
        if (File.Exists(data.exe))
        {
            startInfo.FileName = data.exe;
        }

        // GamePlaying, the start time and the loading panel are set before the process starts,
        // because CheckGameProcess and UpdateRemainsTime read them.
        GamePlayStartTime = Time.time;
        GamePlaying = true;
        GameLoading.SetActive(true);
        if (GameInfo.activeSelf)
        {
            GameInfo.SetActive(false);
        }

        Log.Instance.Info("Open Game");

        FileInfo fileInfo = new FileInfo(startInfo.FileName);
        startInfo.WorkingDirectory = fileInfo.DirectoryName;

        GameProcess = new Process();
        GameProcess.StartInfo = startInfo;
        GameProcess.Start();
        Log.Instance.Info(startInfo.FileName);
        StartCoroutine(CheckGameProcess());
    }

    /// <summary>
    /// Waits one frame, then polls each frame. It stops when GamePlaying is cleared or no process
    /// is held. It calls CloseGame when HasExited is true or no process with that name is left. If
    /// the name lookup throws, the next poll waits 0.1 seconds.
    /// </summary>
    private IEnumerator CheckGameProcess()
    {
        yield return 1;
        while (true)
        {
            if(!GamePlaying || GameProcess == null)
            {
                break;
            }
            // The loading mark stays for the game's load time, then the lobby window hides behind the game.
            if (GameLoading.activeSelf && Time.time - GamePlayStartTime >= CommonModel.getInstance().SelectGameData.time)
            {
                GameLoading.SetActive(false);
                ScreenHelper.HideWindow();
            }

            if (GameProcess.HasExited)
            {
                CloseGame();
                break;
            }
            else
            {
                bool checkError = false;
                try
                {
                    //HasExited  Process.GetProcessesByName(GameProcess.ProcessName)可能不准确
                    if (Process.GetProcessesByName(GameProcess.ProcessName).Length == 0)
                    {
                        CloseGame();
                        break;
                    }
                }
                catch (Exception)
                {
                    checkError = true;
                }
                if (checkError)
                {
                    yield return new WaitForSeconds(0.1f);
                }
                else
                {
                    yield return 1;
                }
            }
        }
    }

    /// <summary>
    /// Uploads only while playing, with both a selection and a user, so it must run before
    /// CloseGame clears the selection and GamePlaying.
    /// </summary>
    private void TryUploadGameSave()
    {
        lo.GameSetting data = CommonModel.getInstance().SelectGameData;
        UserInfo user = CommonModel.getInstance().User;
        if (GamePlaying && data != null && user != null)
        {
            HttpRequest.Instance.RequestUploadGameSave(user.openid, data.id);
        }
    }

    /// <summary>
    /// On every call it hides the loading and info panels, uploads the save and clears the
    /// selection. The rest runs once per game, because it returns when GamePlaying is already
    /// false.
    /// </summary>
    private void CloseGame()
    {
        if(GameLoading.activeSelf)
        {
            GameLoading.SetActive(false);
        }
        if (GameInfo.activeSelf)
        {
            GameInfo.SetActive(false);
        }
        TryUploadGameSave();

        CommonModel.getInstance().SelectGame(null);
        if (!GamePlaying)
        {
            return;
        }
        GamePlaying = false;
        GameVideoPlayer.Instance.Resume();
        CommonModel.getInstance().BgVideoPlayable = true;
        // Kills the process if it is still running, then releases it.
        if (GameProcess != null)
        {
            if(!GameProcess.HasExited)
            {
                GameProcess.Kill();
            }
            GameProcess.Close();

            GameProcess = null;
        }
        Log.Instance.Info("CloseGame");

        CloseHelp();
        // Update ignores input for 0.5 seconds after returning to the lobby, and the lobby window
        // is restored over the next frames.
        SetCD(0.5f);
        StartCoroutine(RestoreWindowDelay());
    }

    /// <summary>
    /// Stores the cursor position, then shows and focuses the window on separate frames. If no new
    /// game started within 0.1 seconds it does so again, and after another 0.1 seconds it puts the
    /// cursor back.
    /// </summary>
    private IEnumerator RestoreWindowDelay()
    {
        ScreenHelper.GetCursorPosition();
        yield return 1;
        ScreenHelper.ShowWindow();
        yield return 1;
        ScreenHelper.FocusWindow();
        yield return new WaitForSeconds(0.1f);

        if (!GamePlaying)
        {
            ScreenHelper.ShowWindow();
            ScreenHelper.FocusWindow();
        }

        yield return new WaitForSeconds(0.1f);
        ScreenHelper.SetCursorPosition();
    }

    /// <summary>
    /// Called for the CLOSE_GAME message: hides the idle video, then ends the game.
    /// </summary>
    public void HookCatchKey()
    {
        if(GameIdleVideoPlayer.Instance.gameObject.activeSelf)
        {
            IdleTime = 0;
            GameIdleVideoPlayer.Instance.gameObject.SetActive(false);
        }
        
        CloseGame();
        Log.Instance.Info("关闭游戏");
    }

    /// <summary>
    /// Shows the help overlay for 0.5 real seconds after the latest call, so repeated calls keep it
    /// up. It is refused outside a loaded game or when overlays are disabled. A renew overlay
    /// younger than 20 seconds cannot be replaced. If an overlay is already running, only its mode,
    /// start time and duration change and the same coroutine continues.
    /// </summary>
    public void HookCatchHelp()
    {
        if(!GamePlaying)
        {
            return;
        }
        if(GameLoading.activeSelf)
        {
            return;
        }
        if(IsOverlayDisable)
        {
            return;
        }
        if(HelpDisplaying)
        {
            GameHelpMode helpMode = CommonModel.getInstance().HelpMode;
            if(helpMode == GameHelpMode.renew && Time.realtimeSinceStartup - HelpDisplayStartTime < 20)
            {
                return;
            }
            else if(helpMode == GameHelpMode.shutdown && Time.realtimeSinceStartup - HelpDisplayStartTime < 5)
            {//关机提示后5秒可打开帮助
                return;
            }
        }
        HelpDisplayDuration = 0.5f;
        HelpDisplayStartTime = Time.realtimeSinceStartup;
        CommonModel.getInstance().HelpMode = GameHelpMode.help;
        if (!HelpDisplaying)
        {
            HelpDisplayCoroutine = StartCoroutine(DisplayHelp());
        }
    }

    /// <summary>
    /// Shows the renew hint for 60 real seconds. RenewHelpDisplayEnable is cleared before the user
    /// check, so the hint is used up even when nobody is logged in.
    /// </summary>
    private void ShowHelpByPayHint()
    {
        if (IsOverlayDisable)
        {
            return;
        }
        CommonModel.getInstance().RenewHelpDisplayEnable = false; //不再自动弹出续费提示
        if (CommonModel.getInstance().User == null)
        {//用户未登录时不弹出
            return;
        }
        HelpDisplayDuration = 60f; //一分钟
        HelpDisplayStartTime = Time.realtimeSinceStartup;
        CommonModel.getInstance().HelpMode = GameHelpMode.renew;
        if (!HelpDisplaying)
        {
            HelpDisplayCoroutine = StartCoroutine(DisplayHelp());
        }
        else
        {
            Log.Instance.Info("帮助显示中");
        }
        Log.Instance.Info("显示续费提示");
    }

    /// <summary>
    /// Shows the shutdown warning for 15 real seconds. CheckAutoShutdownTime runs every 60 ticks,
    /// so within the last five minutes the warning comes back about once a minute.
    /// </summary>
    private void ShowHelpByShutdown()
    {
        if (IsOverlayDisable)
        {
            return;
        }
        if (CommonModel.getInstance().User == null)
        {//用户未登录时不弹出
            return;
        }
        HelpDisplayDuration = 15f;
        HelpDisplayStartTime = Time.realtimeSinceStartup;
        CommonModel.getInstance().HelpMode = GameHelpMode.shutdown;
        if (!HelpDisplaying)
        {
            HelpDisplayCoroutine = StartCoroutine(DisplayHelp());
        }
        else
        {
            Log.Instance.Info("帮助显示中");
        }
        Log.Instance.Info("显示关机提示");
    }

    /// <summary>
    /// True while a game is loading or when the selected game sets overlayDisable. Every help entry
    /// point checks it.
    /// </summary>
    private bool IsOverlayDisable
    {
        get
        {
            if (GameLoading.activeSelf)
            {//游戏加载不显示
                return true;
            }
            lo.GameSetting data = CommonModel.getInstance().SelectGameData;
            if(data != null && data.overlayDisable)
            {//游戏禁用浮窗
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Stops the overlay coroutine and undoes its changes: transparency off, main canvas on, help
    /// panel hidden. The lobby window is hidden again only when a game is running.
    /// </summary>
    private void CloseHelp()
    {
        if (!HelpDisplaying)
        {
            return;
        }
        HelpDisplaying = false;
        if (HelpDisplayCoroutine != null)
        {
            StopCoroutine(HelpDisplayCoroutine);
            HelpDisplayCoroutine = null;
        }
        if (GamePlaying)
        {
            ScreenHelper.HideWindow();
        }
        Camera.main.GetComponent<TransparencyCamera>().enabled = false;
        transform.parent.GetComponent<Canvas>().enabled = true;
        GameHelp.SetActive(false);
    }


    /// <summary>
    /// Turns on the transparency camera, hides the main canvas and shows the help panel. It shows
    /// the window and forces it topmost on the first three frames only. It keeps looping while the
    /// real time since HelpDisplayStartTime is under HelpDisplayDuration, reading both each frame,
    /// then undoes these changes and hides the window.
    /// </summary>
    private IEnumerator DisplayHelp()
    {
        HelpDisplaying = true;
        Log.Instance.Info("显示帮助");
        var transparency = Camera.main.GetComponent<TransparencyCamera>();
        transparency.enabled = true;
        var mainCanvas = transform.parent.GetComponent<Canvas>();
        mainCanvas.enabled = false;
        GameHelp.SetActive(true);

        int tryShowTimes = 0;
        do
        {
            if(tryShowTimes < 3)
            {
                tryShowTimes++;
                ScreenHelper.ShowWindow();
                ScreenHelper.SetTopMost();
            }
            
            yield return 1;
        } while (Time.realtimeSinceStartup - HelpDisplayStartTime < HelpDisplayDuration);

        HelpDisplaying = false;

        ScreenHelper.HideWindow();

        transparency.enabled = false;
        mainCanvas.enabled = true;
        GameHelp.SetActive(false);

        HelpDisplayCoroutine = null;

        //尝试修复关闭帮助后游戏从后往前覆盖的问题
        if (GamePlaying && GameProcess != null && !GameProcess.HasExited)
        {
            // Looks up a window through ScreenHelper.FindWindow by the game's process name and, if
            // found, activates, focuses and brings it to the front.
            IntPtr hWnd = ScreenHelper.FindWindow(null, this.GameProcess.ProcessName); //we want the process to retrieve the window handle. 
            if (hWnd != IntPtr.Zero)
            {
                ScreenHelper.SetActiveWindow(hWnd);
                ScreenHelper.SetFocus(hWnd);
                ScreenHelper.SetForegroundWindow(hWnd);
                Log.Instance.Info("关闭帮助后激活游戏窗口:" + hWnd.ToString());
            }
        }
    }

    /// <summary>
    /// Kills a game that is still running when the application quits. Any exception is swallowed so
    /// quitting goes on.
    /// </summary>
    private void OnApplicationQuit()
    {
        try
        {
            if(GameProcess != null)
            {
                if(!GameProcess.HasExited)
                {
                    GameProcess.Kill();
                    GameProcess.Close();
                }
                GameProcess = null;
            }
            
        }
        catch
        {

        }
    }
}
