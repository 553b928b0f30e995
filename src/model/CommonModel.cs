/*
 * Singleton model. Its configuration is read lazily from files beside the play config, and it
 * holds the state the server reports and values derived from both. Changes reach every registered
 * ModelMessageCarer through UpdateModel, which calls UpdateData for each carer whose CareMessages
 * contains the message type. Most setters go through Set, so an unchanged value sends nothing.
 * DeviceId and SetUpdateText notify on every call. The User setter sends several messages in a
 * fixed order and keeps the seat time and the payment countdown start up to date.
 */
using lo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The lobby's model: settings, the server's state and the message bus to the ModelMessageCarers.
public class CommonModel
{
    private static CommonModel instance;

    public static CommonModel getInstance()
    {
        if (instance == null)
        {
            instance = new CommonModel();
        }
        return instance;
    }

    #region 消息
    /// <summary>
    /// Duplicates are allowed, so a carer registered twice gets each matching message twice.
    /// </summary>
    private readonly List<ModelMessageCarer> carers = new List<ModelMessageCarer>();

    public void AddCarer(ModelMessageCarer carer)
    {
        carers.Add(carer);
    }

    public void RemoveCarer(ModelMessageCarer carer)
    {
        carers.Remove(carer);
    }

    public void UpdateModel(string type)
    {
        // A destroyed carer may never have left (AssetsGC hides OnDestroy).
        carers.RemoveAll(carer => carer == null);
        // Iterating a copy lets carers register or unregister while handling a message. The null
        // check skips carers that were destroyed during this loop.
        foreach (ModelMessageCarer carer in carers.ToArray())
        {
            if (carer != null && Array.IndexOf(carer.CareMessages, type) > -1)
            {
                carer.UpdateData(type);
            }
        }
    }

    /// <summary>
    /// Sends the message only on a real change. For example, setting Online to false twice in a row
    /// sends QRCODE_ONLINE_STATE_UPDATE once.
    /// </summary>
    private void Set<T>(ref T field, T value, string message)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        UpdateModel(message);
    }
    #endregion

    #region 配置
    private PlayConfig playConfig;

    public PlayConfig PlayConfig
    {
        get
        {
            if (playConfig == null)
            {
                // The file is read on first access and then cached, so later edits are not seen.
                playConfig = JsonConvert.DeserializeObject<PlayConfig>(File.ReadAllText(Config.PLAY_CONFIG_PATH));
            }
            return playConfig;
        }
    }

    public bool ShutdownTimeSetted
    {
        get
        {
            return !string.IsNullOrEmpty(PlayConfig.shutdownTime);
        }
    }

    public DateTime ShutdownTime
    {
        get
        {
            // Adds the configured time of day to today's midnight, so "23:30" gives 23:30 today.
            // Check ShutdownTimeSetted first, because an empty value cannot be parsed.
            return DateTime.Today.Add(TimeSpan.Parse(PlayConfig.shutdownTime));
        }
    }

    public float RequestUpdateCostTimeInterval
    {
        get
        {
            return PlayConfig.costInterval;
        }
    }

    public int RenewHelpDisplayRemainsTime
    {
        get
        {
            return PlayConfig.renewRemainsTime;
        }
    }

    private static string ConfigFilePath(string fileName)
    {
        // Other config files are looked up in the play config's folder.
        return Path.Combine(Path.GetDirectoryName(Config.PLAY_CONFIG_PATH), fileName);
    }

    public PortConfig ReadSerialPortConfig()
    {
        return JsonConvert.DeserializeObject<PortConfig>(File.ReadAllText(ConfigFilePath(Config.PORT_CONFIG_JSON_FILE_NAME)));
    }

    public Texture2D ReadLogoTexture()
    {
        return ReadTexture("logo.png");
    }

    public Texture2D ReadContactUsTexture()
    {
        return ReadTexture("contact.png");
    }

    private static Texture2D ReadTexture(string fileName)
    {
        string path = ConfigFilePath(fileName);
        // Returns null when the image file is absent.
        if (!File.Exists(path))
        {
            return null;
        }
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(File.ReadAllBytes(path));
        return texture;
    }
    #endregion

    #region 服务器状态
    private string deviceId;
    private bool isDeviceValid;
    private string qrCodeUrl;
    /// <summary>
    /// Online starts true, so no offline message is sent before the first failed connection.
    /// </summary>
    private bool online = true;
    private HashSet<int> invalidGames = new HashSet<int>();
    private Texture2D headTexture;
    private UserInfo user;

    public string DeviceId
    {
        get
        {
            return deviceId;
        }
        set
        {
            deviceId = value;
            // Notifies on every assignment, even if the id is unchanged.
            UpdateModel("DEVICE_ID_UPDATE");
        }
    }

    public bool IsDeviceValid
    {
        get
        {
            return isDeviceValid;
        }
        set
        {
            Set(ref isDeviceValid, value, "DEVICE_ID_UPDATE");
        }
    }

    public string QRCodeUrl
    {
        get
        {
            return qrCodeUrl;
        }
        set
        {
            Set(ref qrCodeUrl, value, "QRCODE_URL_UPDATE");
        }
    }

    // The last request reached the server.
    public bool Online
    {
        get
        {
            return online;
        }
        set
        {
            Set(ref online, value, "QRCODE_ONLINE_STATE_UPDATE");
        }
    }

    public HashSet<int> InvalidGames
    {
        get
        {
            return invalidGames;
        }
        set
        {
            // SetEquals compares contents only, so a new set holding the same ids sends nothing.
            // On a change, PlayerRefUtils and CheckUpdate.Instance.DeleteGames get the set before
            // DELETE_GAME is sent. The value must not be null.
            if (invalidGames.SetEquals(value))
            {
                return;
            }
            invalidGames = value;
            PlayerRefUtils.SetInvalidGames(new List<int>(value));
            CheckUpdate.Instance.DeleteGames(value);
            UpdateModel("DELETE_GAME");
        }
    }

    public Texture2D HeadTexture
    {
        get
        {
            return headTexture;
        }
        set
        {
            Set(ref headTexture, value, "USER_HEAD_LOADED");
        }
    }

    public UserInfo User
    {
        get
        {
            return user;
        }
        set
        {
            UserInfo old = user;
            // Sign-in example: old is null and value.saveTime is 0. The seat time is reset, the
            // countdown starts at Time.time, and the messages are USER_INFO_UPDATE, then
            // USER_COST_TIME, then SEAT_STATE_UPDATE.
            if (old == null && value == null)
            {
                return;
            }
            if (value == null)
            {
                // USER_LOGOUT_BEFORE is sent while user still holds the outgoing user, so handlers
                // can still read it.
                UpdateModel("USER_LOGOUT_BEFORE");
            }
            user = value;
            // Only a change between signed out and signed in counts as a seat change. One user
            // replacing another does not reset the seat time.
            bool seatChanged = (old == null) != (value == null);
            if (seatChanged)
            {
                seatStateTime = Time.time;
            }
            // The payment countdown runs from the moment a signed-in user's time reached 0.
            float countdownStart = 0;
            if (value != null && value.saveTime == 0)
            {
                // An existing start is kept, so repeated replies with saveTime 0 do not restart
                // the countdown. If time reached 0 at t=100, a reply at t=130 still leaves the
                // start at 100. Signing out, or a saveTime above 0, sets it back to 0.
                countdownStart = UserLogoutCountdownStartTime > 0 ? UserLogoutCountdownStartTime : Time.time;
            }
            bool countdownChanged = countdownStart != UserLogoutCountdownStartTime;
            UserLogoutCountdownStartTime = countdownStart;

            if (value == null)
            {
                UpdateModel("USER_LOGOUT");
            }
            else if (old == null || old.openid != value.openid)
            {
                // A new openid discards the unreported cost time and re-enables the renew help.
                WaitingCostTime = 0;
                RenewHelpDisplayEnable = true;
                UpdateModel("USER_INFO_UPDATE");
            }
            else if (value.saveTime > old.saveTime)
            {
                // Added time sends USER_ADD_TIME after USER_INFO_UPDATE. Less time sends only
                // USER_INFO_UPDATE, and an unchanged saveTime sends neither.
                RenewHelpDisplayEnable = true;
                UpdateModel("USER_INFO_UPDATE");
                UpdateModel("USER_ADD_TIME");
            }
            else if (value.saveTime < old.saveTime)
            {
                UpdateModel("USER_INFO_UPDATE");
            }
            if (countdownChanged)
            {
                UpdateModel("USER_COST_TIME");
            }
            if (seatChanged)
            {
                UpdateModel("SEAT_STATE_UPDATE");
            }
        }
    }

    public bool UserRequesting { get; set; }

    public float UserRequestTime { get; set; }
    #endregion

    #region 派生
    private float seatStateTime;

    public int SaveTime
    {
        get
        {
            // For example, saveTime 300 with WaitingCostTime 45.7 gives 300 - 45 = 255. The result
            // never goes below 0, and it is 0 when nobody is signed in.
            return user == null ? 0 : Mathf.Max(0, user.saveTime - (int)WaitingCostTime);
        }
    }

    public bool SeatBusy
    {
        get
        {
            return user != null;
        }
    }

    public float SeatStateKeepDuration
    {
        get
        {
            // Seconds since the seat last changed between free and taken, or since
            // ClearSeatStateKeepDuration.
            return Time.time - seatStateTime;
        }
    }

    public void ClearSeatStateKeepDuration()
    {
        seatStateTime = Time.time;
    }

    /// <summary>
    /// A value of 0 means no payment countdown is running.
    /// </summary>
    public float UserLogoutCountdownStartTime { get; private set; }

    public bool UserLoginTimeoutCheckable
    {
        get
        {
            // True only when no user request is pending and at least 5 seconds have passed since
            // the last one started.
            return !UserRequesting && Time.time - UserRequestTime >= 5;
        }
    }
    #endregion

    #region 状态
    private bool bgVideoPlayable = true;

    public GameSetting SelectGameData { get; private set; }

    public void SelectGame(GameSetting game)
    {
        SelectGameData = game;
    }

    public GameHelpMode HelpMode { get; set; }

    public bool RenewHelpDisplayEnable { get; set; } = true;

    /// <summary>
    /// Seconds played but not yet confirmed by the server. HttpRequest lowers it after a successful
    /// cost report, and SaveTime subtracts it.
    /// </summary>
    public float WaitingCostTime { get; set; }

    public bool BgVideoPlayable
    {
        get
        {
            return bgVideoPlayable;
        }
        set
        {
            Set(ref bgVideoPlayable, value, "BG_VIDEO_PLAYABLE");
        }
    }

    public string UpdateText { get; private set; }

    public void SetUpdateText(string text)
    {
        UpdateText = text;
        // Notifies even when the text is unchanged.
        UpdateModel("AUTO_UPDATE_STATE");
    }
    #endregion
}
