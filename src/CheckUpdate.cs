/*
 * Checks a server for a newer application version, downloads the changed files through UpdateUtil,
 * and restarts the application when the update completes. It also removes the files of games
 * stored as invalid. A check fetches version.json, applies the device allow and deny lists, then
 * fetches that version's hash.json and compares it with the local copy to find the files to
 * download. The first check starts shortly after launch, and later checks are started by a
 * countdown with a random interval. UpdateUtil events set the update text shown to the user, and a
 * completed update quits and relaunches through a command script next to the executable.
 */
using UnityEngine;
using System.Collections;
using Newtonsoft.Json;
using System;
using UnityEngine.Networking;
using System.IO;
using UpdateFilesConfig = System.Collections.Generic.List<UpdateFileConfig>;
using System.Collections.Generic;
using common;
using lo;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

/// <summary>
/// Shape of version.json. version is the released number and testVersion replaces it in test mode.
/// enables and excepts are device id lists, and force turns a lazy check into a forced update.
/// </summary>
public class UpdateVersion {
    public string version;
    public string testVersion;
    public string excepts;
    public string enables;
    public bool force;
}

public class CheckUpdate : MonoBehaviour {
    public static CheckUpdate Instance { get; private set; }
    public const string HTTP_BASE_URL = "http://www.update-host.example:8888/Common/";
    public const string FTP_BASE_URL = "ftp://www.update-host.example/Common/";

    protected void Awake() {
        Instance = this;
    }


    string SpecifyDomain;
    /// <summary>
    /// Matches the host after the scheme and stops at a colon or slash, so the replacement swaps
    /// only the host and keeps the scheme, port and path.
    /// </summary>
    Regex DomainReg = new Regex(@"://([\w.-]+)");

    public string BaseHttpUrl {
        get {
            if (string.IsNullOrEmpty(SpecifyDomain)) {
                return HTTP_BASE_URL;
            }
            return DomainReg.Replace(HTTP_BASE_URL, "://" + SpecifyDomain);
        }
    }
    public string BaseFtpUrl {
        get {
            if (string.IsNullOrEmpty(SpecifyDomain)) {
                return FTP_BASE_URL;
            }
            return DomainReg.Replace(FTP_BASE_URL, "://" + SpecifyDomain);
        }
    }
    public string NewVersion {
        get; private set;
    }
    public float NewVersionSize {
        get; private set;
    }
    public string UpdateVersionBaseUrl {
        get {
            return BaseHttpUrl + "UpdateVersion";
        }
    }

    UpdateState CurrentUpdateState = UpdateState.none;
    bool restartGame = false;
    private int TimerId;

    /// <summary>
    /// Nothing runs when HttpRequest.LocalTest is set. Otherwise the first check waits three
    /// seconds, a countdown is armed now, and the invalid-game cleanup starts after one second.
    /// </summary>
    void Start() {
        if (HttpRequest.LocalTest) {
            return;
        }
        StartCoroutine(DelayToCheckVersion());
        AddTimer();
        StartCoroutine(DelayToCheckDeleteGame());
    }

    IEnumerator DelayToCheckVersion() {
        yield return new WaitForSeconds(3f);
        CheckAndUpdateVersion(UpdateMode.lazyUpdate);
    }

    /// <summary>
    /// 检查更新，安静模式
    /// </summary>
    public void CheckAndUpdateVersion(UpdateMode mode, string domain = null) {
        // The domain is stored even while an update is running, so it also applies to later
        // checks. The previous NewVersion and size are cleared so that they reflect only this
        // check.
        this.SpecifyDomain = domain;
        if (UpdateUtil.Updating) {
            return;
        }
        if (!string.IsNullOrEmpty(NewVersion)) {
            NewVersion = null;
            NewVersionSize = 0f;
        }
        StartCoroutine(LoopCheckUpdateVersion(mode));
    }

    IEnumerator LoopCheckUpdateVersion(UpdateMode mode) {
        var checkVerUrl = Path.Combine(UpdateVersionBaseUrl, "version.json");
        Log.Instance.Info("当前版本:v" + UpdateUtil.CurrentVersion);
        using var requestVersion = UnityWebRequest.Get(checkVerUrl);
        yield return requestVersion.SendWebRequest();
        UpdateVersion updateVersion = null;
        if (requestVersion.result == UnityWebRequest.Result.Success) {
            var jsonText = requestVersion.downloadHandler.text;
            Log.Instance.Info(jsonText);
            try {
                updateVersion = JsonConvert.DeserializeObject<UpdateVersion>(jsonText);
            } catch (Exception ex) {
                Log.Instance.Info("更新版本配置格式出错:" + ex.Message);
            }
        } else if (!string.IsNullOrEmpty(requestVersion.error)) {
            Log.Instance.Info("检查版本出错:" + requestVersion.error);
        }
        // A failed download, unparsable JSON or an unreadable version number ends the check and
        // re-arms the countdown; AddTimer does nothing while one is pending.
        if (updateVersion == null || !Version.TryParse(updateVersion.version, out Version remoteVer)) {
            AddTimer();
            yield break;
        }
        var currVer = new Version(UpdateUtil.CurrentVersion);
        var checkVer = remoteVer;
        // In test mode, a non-empty testVersion replaces the released version as the target.
        if (mode == UpdateMode.testUpdate && !string.IsNullOrEmpty(updateVersion.testVersion)) {
            checkVer = new Version(updateVersion.testVersion);
        }
        // Set before the comparison, so it holds the server's version after any successful version
        // read, even when that version is not newer.
        NewVersion = checkVer.ToString();

        if (checkVer <= currVer) {
            NewVersionSize = 0f;
            Log.Instance.Info("检查版本:已经是最新版本v" + UpdateUtil.CurrentVersion);
            AddTimer();
            yield break;
        }
        // Device filtering applies only when a list is present. A missing device id is polled
        // three times, five seconds apart, before the check is abandoned.
        if (!string.IsNullOrEmpty(updateVersion.enables) || !string.IsNullOrEmpty(updateVersion.excepts)) {
            var devId = CommonModel.getInstance().DeviceId;
            if (string.IsNullOrEmpty(devId)) {
                for (int cycle = 0; cycle < 3; cycle++) {
                    yield return new WaitForSeconds(5f);
                    devId = CommonModel.getInstance().DeviceId;
                    if (!string.IsNullOrEmpty(devId)) {
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(devId)) {
                Log.Instance.Info("未获取到维码器设备id,取消更新检查");
                yield break;
            }
            // enables takes precedence, so excepts is ignored when both are given; a list that
            // yields no tokens filters nothing.
            if (!string.IsNullOrEmpty(updateVersion.enables)) {
                var devList = SplitDeviceList(updateVersion.enables);
                if (devList.Count > 0) {
                    if (!devList.Contains(devId)) {
                        Log.Instance.Info(string.Format("当前设备{0}不在允许更新列表中,取消更新检查", devId));
                        yield break;
                    }
                }
            } else if (!string.IsNullOrEmpty(updateVersion.excepts)) {
                var devList = SplitDeviceList(updateVersion.excepts);
                if (devList.Count > 0) {
                    if (devList.Contains(devId)) {
                        Log.Instance.Info(string.Format("当前设备{0}在禁止更新列表中,取消更新检查", devId));
                        yield break;
                    }
                }
            }
        }
        // force upgrades only a lazy check; test and forced modes keep their mode.
        if (updateVersion.force) {
            if (mode == UpdateMode.lazyUpdate) {
                mode = UpdateMode.forceUpdate;
            }
        }
        Log.Instance.Info(string.Format("发现新版本v{0},检查更新包...", checkVer.ToString()));
        var checkUpdateUrl = Path.Combine(UpdateVersionBaseUrl, string.Format("{0}/hash.json", checkVer.ToString()));
        using var requestHash = UnityWebRequest.Get(checkUpdateUrl);
        string hashFileName = "hash.json";
        // The remote hash list is saved to the temporary cache and compared with the hash.json in
        // StreamingAssets; UpdateUtil.Compare returns the entries to download.
        string tempHashLocalPath = Path.Combine(Application.temporaryCachePath, hashFileName);
        requestHash.downloadHandler = new DownloadHandlerFile(tempHashLocalPath);
        yield return requestHash.SendWebRequest();
        if (requestHash.result == UnityWebRequest.Result.Success) {
            string remoteHashText = File.ReadAllText(tempHashLocalPath);
            UpdateFileConfig[] localUpdateFileList = JsonConvert.DeserializeObject<UpdateFileConfig[]>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, hashFileName)));
            UpdateFileConfig[] requestUpdateFileList = JsonConvert.DeserializeObject<UpdateFileConfig[]>(remoteHashText);

            var diffList = UpdateUtil.Compare(localUpdateFileList, requestUpdateFileList);
            if (diffList.Count > 0) {
                var updateFileBaseUrl = Path.Combine(UpdateVersionBaseUrl, string.Format("{0}/Update", checkVer.ToString()));
                //计算总大小
                var totalSize = CalculateUpdateFileTotalSize(checkVer.ToString(), diffList);
                NewVersionSize = totalSize;
                //是否已经开始在更新，检查下载目录是否存在来判断
                if (mode != UpdateMode.forceUpdate) {
                    var localDownloadDir = UpdateUtil.GetDownloadLocalSaveDirectory(checkVer.ToString());
                    if (Directory.Exists(localDownloadDir)) {
                        mode = UpdateMode.forceUpdate;
                        Log.Instance.Info(string.Format("发现正在更新的新版本v{0},继续更新", checkVer.ToString()));
                    }
                }
                // A lazy check stops here after publishing NewVersion and NewVersionSize, so
                // nothing is downloaded.
                if (mode == UpdateMode.lazyUpdate) {
                    yield break;
                }
                // Above 10 MB, only forced and test modes download, and any other mode shows a
                // waiting message and stops. Smaller updates proceed in every mode that reaches
                // this point.
                if (totalSize > 10f) {
                    if (mode != UpdateMode.forceUpdate && mode != UpdateMode.testUpdate) {
                        CommonModel.getInstance().SetUpdateText("waiting for update");
                        yield break;
                    }
                }

                // Removing before adding keeps each handler registered once across repeated
                // checks.
                RemoveUpdateVersionListener();
                AddUpdateVersionListener();
                UpdateUtil.DoUpdateVersion(checkVer.ToString(), updateFileBaseUrl, diffList);
            } else {
                Log.Instance.Info(string.Format("发现新版本v{0},但未检测到有文件需要更新", checkVer.ToString()));
            }
        } else {
            // Only a failure that carries error text resets the size and re-arms the countdown.
            if (!string.IsNullOrEmpty(requestHash.error)) {
                NewVersionSize = 0f;
                Log.Instance.Info(string.Format("检查v{0}版本文件hash出错:", checkVer.ToString()) + requestHash.error);
                AddTimer();
                yield break;
            }
        }
    }
    /// <summary>
    /// Splits on anything that is not a letter, digit or underscore and upper-cases each token, so
    /// "ab12, cd34;ef" gives AB12, CD34 and EF. Contains then matches only a device id written in
    /// upper case.
    /// </summary>
    List<string> SplitDeviceList(string str) {
        var names = new List<string>();
        var matches = new Regex(@"\w+", RegexOptions.IgnoreCase).Matches(str);
        for (int i = 0; i < matches.Count; i++) {
            var match = matches[i];
            names.Add(match.Groups[0].Value.Trim().ToUpper());
        }
        return names;
    }
    private float CalculateUpdateFileTotalSize(string newVersion, UpdateFilesConfig updateFileList) {
        long totalBytes = 0;
        foreach (var file in updateFileList) {
            totalBytes += file.size;
        }
        // Converts bytes to mebibytes; for example, 15728640 bytes gives 15.00, which is above the
        // caller's 10 threshold.
        var totalSize = totalBytes * 1f / 1024 / 1024;
        Log.Instance.Info(string.Format("发现新版本v{0},有{1}个文件需要更新,共{2}M", newVersion, updateFileList.Count, totalSize.ToString("f2")));
        return totalSize;
    }

    private void AddUpdateVersionListener() {
        UpdateUtil.onUpdateError += OnUpdateVersionError;
        UpdateUtil.onDownloadProgress += OnUpdateVersionDownloadProgress;
        UpdateUtil.onUpdateProgress += OnUpdateVersionProgress;
        UpdateUtil.onUpdateState += OnUpdateVersionState;
    }

    private void RemoveUpdateVersionListener() {
        UpdateUtil.onUpdateError -= OnUpdateVersionError;
        UpdateUtil.onDownloadProgress -= OnUpdateVersionDownloadProgress;
        UpdateUtil.onUpdateProgress -= OnUpdateVersionProgress;
        UpdateUtil.onUpdateState -= OnUpdateVersionState;
    }

    /// <summary>
    /// current is zero-based, so the first of 12 files shows as 1/12; text is set only in the unzip
    /// and update states.
    /// </summary>
    private void OnUpdateVersionProgress(int current, int total) {
        if (CurrentUpdateState == UpdateState.unzip) {
            CommonModel.getInstance().SetUpdateText(string.Format("unziping:{0}/{1}", current + 1, total));
        } else if (CurrentUpdateState == UpdateState.update) {
            CommonModel.getInstance().SetUpdateText(string.Format("updating:{0}/{1}", current + 1, total));
        }
    }

    private void OnUpdateVersionError(string error) {
        CommonModel.getInstance().SetUpdateText(error);
        // Each update error also requests a log upload tagged as an update failure.
        HttpRequest.Instance.RequestUploadLogFile(LogUploadMode.update_fail);
    }

    private void OnUpdateVersionFailureCanfirm(int flags) {
    }

    private void OnUpdateVersionState(UpdateState state) {
        CurrentUpdateState = state;
        switch (state) {
            case UpdateState.download:
                CommonModel.getInstance().SetUpdateText("downloading...");
                break;
            case UpdateState.unzip:
                CommonModel.getInstance().SetUpdateText("unziping..");
                break;
            case UpdateState.update:
                CommonModel.getInstance().SetUpdateText("updating...");
                break;
            case UpdateState.complete:
                CommonModel.getInstance().SetUpdateText("finish");
                // Completion restarts the application unless CommonModel holds a User and force is
                // not given.
                RestartGame();
                break;
        }
    }

    /// <summary>
    /// restartGame is set before Application.Quit so that OnApplicationQuit can tell a restart from
    /// a normal quit.
    /// </summary>
    public void RestartGame(bool force = false) {
        //在线状态就不自动重启游戏
        if (!force) {
            if (CommonModel.getInstance().User != null) {
                return;
            }
        }
        Log.Instance.Info("重启游戏大厅");
        restartGame = true;
        Application.Quit();
    }

    private void OnUpdateVersionDownloadProgress(float progress, ulong downloadBytes) {
        var str = UpdateUtil.GetDownloadProgressText(progress, downloadBytes);
        CommonModel.getInstance().SetUpdateText(str);
    }

    void OnApplicationQuit() {
        // The flag is cleared before use so the script is started at most once per quit.
        if (restartGame) {
            restartGame = false;
            DelayToStartGameByCmd();
        }
    }

    #region Start Game By Cmd
    /// <summary>
    /// 延迟启动游戏大厅并退出当前进程
    /// </summary>
    void DelayToStartGameByCmd() {
        // The script must sit beside the running executable; if it is missing, the application
        // quits without relaunching.
        var exeName = "delay2start.cmd";
        string exePath = Process.GetCurrentProcess().MainModule.FileName;
        string exeDir = Path.GetDirectoryName(exePath);
        var localCmdPath = Path.Combine(exeDir, exeName);
        if (!File.Exists(localCmdPath)) {
            return;
        }
        ProcessStartInfo info = new ProcessStartInfo {
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            FileName = localCmdPath,
        };
        Process.Start(info);
        ProcessGuard.Kill();
    }
    #endregion

    #region Update Check Timer
    /// <summary>
    /// 添加定时更新
    /// </summary>
    void AddTimer() {
        // Integer Random.Range excludes its upper bound, so the factor is 5 to 59 and the interval
        // is 300 to 3540. A countdown is armed only when none is pending.
        var interval = UnityEngine.Random.Range(5, 60) * 60;
        if (TimerId == 0) {
            TimerId = TimerUtils.getInstance().setCountdown(interval, TimerOverHandler, null, 1f, 1);
        }
    }

    void RemoveTimer() {
        if (TimerId > 0) {
            TimerUtils.getInstance().removeTimer(TimerId);
            TimerId = 0;
        }
    }

    void TimerOverHandler() {
        // TimerId is cleared first so that a check ending in AddTimer can arm the next countdown.
        TimerId = 0;
        CheckAndUpdateVersion(UpdateMode.lazyUpdate);
    }
    #endregion

    #region 游戏清理
    /// <summary>
    /// Turns the stored invalid game ids into distinct positive integers, dropping blank,
    /// non-numeric or non-positive entries, then deletes those games.
    /// </summary>
    IEnumerator DelayToCheckDeleteGame() {
        yield return new WaitForSeconds(1f);
        var invalidGameIdList = PlayerRefUtils.GetInvalidGames();
        if (invalidGameIdList.Count > 0) {
            var checkedGameIdList = new HashSet<int>();
            for (int i = 0; i < invalidGameIdList.Count; i++) {
                int gameId = 0;
                string idStr = invalidGameIdList[i].Trim();
                if (!string.IsNullOrEmpty(idStr)) {
                    int.TryParse(idStr, out gameId);
                    if (gameId > 0) {
                        checkedGameIdList.Add(gameId);
                    }
                }
            }
            if (checkedGameIdList.Count > 0) {
                Log.Instance.Info("Check Delete Game");
                DeleteGames(checkedGameIdList);
            }
        }
    }

    Coroutine CoroutineDeleteGame;
    /// <summary>
    /// 尝试删除掉已经无效的游戏
    /// </summary>
    /// <param name="idList"></param>
    public void DeleteGames(HashSet<int> idList) {
        // A running deletion is stopped before a new one starts, and the stopped run never reaches
        // SetInvalidGames. Ids without a local game setting are dropped.
        if (CoroutineDeleteGame != null) {
            StopCoroutine(CoroutineDeleteGame);
        }
        var gameLoList = new List<GameSetting>();
        foreach (var id in idList) {
            var gameLo = LocalDataUtil.GetGameSettingById(id);
            if (gameLo != null) {
                gameLoList.Add(gameLo);
            }
        }
        CoroutineDeleteGame = StartCoroutine(LoopToDeleteGames(gameLoList));
    }

    /// <summary>
    /// After three seconds, deletes each game's icon and video, its AppData folder and its install
    /// folder, yielding a frame between steps. Only install-folder failures are collected, and they
    /// replace the stored invalid list at the end.
    /// </summary>
    IEnumerator LoopToDeleteGames(List<GameSetting> gameList) {
        yield return new WaitForSeconds(3f);
        Regex reg = new Regex("\\n", RegexOptions.Multiline);
        var failDeleteGames = new List<int>();
        for (int gameIndex = 0; gameIndex < gameList.Count; gameIndex++) {
            var gameLo = gameList[gameIndex];
            //删除游戏图片视频
            var imgPath = Path.Combine(GameIconCache.GameResPath, string.Format("{0}.jpg", gameLo.id));
            var videoPath = Path.Combine(GameIconCache.GameResPath, string.Format("{0}.mp4", gameLo.id));
            Log.Instance.Info("Delete Game:" + gameLo.id.ToString());
            try {
                if (File.Exists(imgPath)) {
                    File.Delete(imgPath);
                }
                if (File.Exists(videoPath)) {
                    File.Delete(videoPath);
                }
            } catch {

            }
            yield return 0;
            //尝试删除AppData
            string appData = gameLo.appData.Trim();
            if (!string.IsNullOrEmpty(appData)) {
                Log.Instance.Info("Del:" + appData);
                try {
                    if (Directory.Exists(appData)) {
                        Directory.Delete(appData, true);
                    }
                } catch (Exception ex) {
                    Log.Instance.Info("Delete Game AppData Fail:" + gameLo.id.ToString());
                    Log.Instance.Info(ex.Message);
                }
                yield return 0;
            }
            // Removes line breaks and turns backslashes into slashes, also writing the result back
            // into the game setting, so the prefix tests below compare forward-slash paths.
            string exePath = gameLo.exe = reg.Replace(gameLo.exe.Trim(), "").Replace("\\", "/");
            string gameFolder = GetGameFolder(gameLo.id, exePath);
            Log.Instance.Info("Del:" + gameFolder);
            try {
                if (Directory.Exists(gameFolder)) {
                    Directory.Delete(gameFolder, true);
                }
            } catch (Exception ex) {
                failDeleteGames.Add(gameLo.id);
                Log.Instance.Info("Delete Game Fail:" + gameLo.id.ToString());
                Log.Instance.Info(ex.Message);
            }
            yield return 0;
        }
        CoroutineDeleteGame = null;
        PlayerRefUtils.SetInvalidGames(failDeleteGames);
    }

    /// <summary>
    /// Walks the exe path one folder deeper at each slash, starting at the second slash, and
    /// returns the first folder that no other game's exe lies under. Example: D:/Games/Foo/foo.exe
    /// next to D:/Games/Bar/bar.exe tries D:/Games, which is shared, then returns D:/Games/Foo. The
    /// result is null when every prefix is shared or the path has fewer than two slashes;
    /// Directory.Exists then returns false, so nothing is deleted.
    /// </summary>
    string GetGameFolder(int gameId, string exePath) {
        var allGames = LocalDataUtil.GetAllGameSetting();
        var slashIndex = exePath.IndexOf("/");
        string folder = null;
        while (slashIndex > -1) {
            slashIndex = exePath.IndexOf("/", slashIndex + 1);
            if (slashIndex == -1) {
                break;
            }
            if (!IsCommonGameFolder(gameId, exePath.Substring(0, slashIndex), allGames)) {
                folder = exePath.Substring(0, slashIndex);
                break;
            }
        }
        return folder;
    }

    /// <summary>
    /// A plain string prefix test that skips the game's own entry. D:/Games/Foo therefore also
    /// counts as shared with D:/Games/FooBar/x.exe, and a deeper folder is tried.
    /// </summary>
    bool IsCommonGameFolder(int gameId, string path, List<GameSetting> allGameList) {
        for (int i = 0; i < allGameList.Count; i++) {
            if (allGameList[i].id != gameId) {
                if (allGameList[i].exe.Replace("\\", "/").StartsWith(path)) {
                    return true;
                }
            }
        }
        return false;
    }
    #endregion
}
