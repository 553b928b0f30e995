/*
 * Exchanges data with the lobby server over HTTP through coroutines run on this behaviour. Every
 * GET goes through Send, and its JSON reply is written into CommonModel in this order: device
 * validity, QR code URL, invalid games and user. Each of those setters notifies the model's
 * listeners. PUT requests upload a game save or the log file, and their replies are not parsed.
 * Start copies the configured device id into the model and asks for the user at once. Every URL is
 * the configured server prefix plus a path, the escaped device id and, where needed, the escaped
 * openid of the signed-in user.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public enum LogUploadMode
{
    update_fail
}

public class HttpRequest : MonoBehaviour
{
    public static HttpRequest Instance;
    public static bool LocalTest = false;

    /// <summary>
    /// Keeps at most one cost report in flight. A call made while one is pending is dropped, not
    /// queued, and the flag clears when the reply arrives, whether it succeeded or failed.
    /// </summary>
    private bool costRequesting;

    private class DeviceState
    {
        public bool valid;
        public string qrcodeUrl;
        public List<int> invalidGames;
        public UserInfo user;
    }

    /// <summary>
    /// Paths such as "device?id=" are appended directly to this value, so the configured server
    /// must already end with its separator.
    /// </summary>
    private string Server
    {
        get
        {
            return CommonModel.getInstance().PlayConfig.server;
        }
    }

    private string Id
    {
        get
        {
            return Uri.EscapeDataString(CommonModel.getInstance().DeviceId);
        }
    }

    /// <summary>
    /// With no signed-in user this is empty, so the query carries "openid=" with no value.
    /// </summary>
    private string OpenId
    {
        get
        {
            UserInfo user = CommonModel.getInstance().User;
            return user == null ? "" : Uri.EscapeDataString(user.openid);
        }
    }

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        CommonModel.getInstance().DeviceId = CommonModel.getInstance().PlayConfig.deviceId;
        RequestGetUserInfo();
    }

    public void RequestGetUserInfo()
    {
        // UserRequesting is cleared in onDone, which runs before Send applies the reply.
        // CommonModel.UserLoginTimeoutCheckable stays false until 5 seconds after UserRequestTime.
        CommonModel.getInstance().UserRequesting = true;
        CommonModel.getInstance().UserRequestTime = Time.time;
        StartCoroutine(Send(Server + "device?id=" + Id, null, success => CommonModel.getInstance().UserRequesting = false));
    }

    public void RequestCostTime(int gameId, int seconds)
    {
        if (costRequesting)
        {
            return;
        }
        costRequesting = true;
        // For example, gameId 3 and seconds 60 give
        // "<server>cost?id=<id>&openid=<openid>&game=3&seconds=60".
        string url = string.Format("{0}cost?id={1}&openid={2}&game={3}&seconds={4}", Server, Id, OpenId, gameId, seconds);
        StartCoroutine(Send(url, null, success =>
        {
            costRequesting = false;
            if (success)
            {
                // This runs before Send applies the reply's user. WaitingCostTime drops by the
                // reported seconds first, and then the new saveTime arrives through the User
                // setter.
                CommonModel.getInstance().WaitingCostTime -= seconds;
            }
        }));
    }

    public void RequestBuyTime(int seconds)
    {
        // This and the logout request below are GETs, so their replies also refresh the device and
        // user state in the model.
        StartCoroutine(Send(string.Format("{0}buy?id={1}&openid={2}&seconds={3}", Server, Id, OpenId, seconds), null, null));
    }

    public void RequestSaveTime()
    {
        StartCoroutine(Send(string.Format("{0}logout?id={1}&openid={2}", Server, Id, OpenId), null, null));
    }

    /// <summary>
    /// Returns false for a null or empty URL without loading anything. True only means the download
    /// has started.
    /// </summary>
    public bool RequestPlayerHead(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }
        StartCoroutine(LoadHead(url));
        return true;
    }

    public void RequestUploadGameSave(string openid, int gameId)
    {
        string gameData = LocalDataUtil.GetGameSettingById(gameId).gameData;
        if (!File.Exists(gameData))
        {
            return;
        }
        // The save is copied to persistentDataPath/Game/<saveName> first, creating any folders
        // saveName needs, and that copy is the file uploaded. If the game's save file is missing,
        // nothing happens.
        string savePath = Path.Combine(Application.persistentDataPath, "Game", GameModel.getInstance().GetSaveGameName(gameId).saveName);
        Directory.CreateDirectory(Path.GetDirectoryName(savePath));
        File.Copy(gameData, savePath, true);
        string url = string.Format("{0}save?openid={1}&game={2}", Server, Uri.EscapeDataString(openid), gameId);
        StartCoroutine(Send(url, File.ReadAllBytes(savePath), null));
    }

    public void RequestUploadLogFile(LogUploadMode mode)
    {
        string logFile = Log.Instance.LogFilePath;
        if (!File.Exists(logFile))
        {
            return;
        }
        // The enum member's name goes into the query, for example "mode=update_fail".
        StartCoroutine(Send(string.Format("{0}log?id={1}&mode={2}", Server, Id, mode), File.ReadAllBytes(logFile), null));
    }

    // GET (upload null) replies with the device's state, applied to the model; PUT is an upload.
    // onDone(success) runs before the state is applied.
    private IEnumerator Send(string url, byte[] upload, Action<bool> onDone)
    {
        UnityWebRequest request = upload == null ? UnityWebRequest.Get(url) : UnityWebRequest.Put(url, upload);
        yield return request.SendWebRequest();
        CommonModel model = CommonModel.getInstance();
        bool success = request.result == UnityWebRequest.Result.Success;
        // Only a connection error counts as offline; an HTTP error status still leaves Online
        // true.
        model.Online = request.result != UnityWebRequest.Result.ConnectionError;
        if (!success)
        {
            Log.Instance.Info(string.Format("请求失败 {0} : {1}", url, request.error));
        }
        if (onDone != null)
        {
            onDone(success);
        }
        if (success && upload == null)
        {
            // The reply's JSON fields are valid, qrcodeUrl, invalidGames and user, matched to
            // DeviceState.
            DeviceState state = JsonConvert.DeserializeObject<DeviceState>(request.downloadHandler.text);
            model.IsDeviceValid = state.valid;
            model.QRCodeUrl = state.qrcodeUrl;
            model.InvalidGames = new HashSet<int>(state.invalidGames);
            model.User = state.user;
        }
        request.Dispose();
    }

    private IEnumerator LoadHead(string url)
    {
        UnityWebRequest request = UnityWebRequest.Get(url);
        yield return request.SendWebRequest();
        // LoadImage replaces the 2x2 placeholder with the decoded image's size. On any failure,
        // HeadTexture keeps its previous value and the URL is logged.
        Texture2D texture = new Texture2D(2, 2);
        if (request.result == UnityWebRequest.Result.Success && texture.LoadImage(request.downloadHandler.data))
        {
            CommonModel.getInstance().HeadTexture = texture;
        }
        else
        {
            Log.Instance.Info(string.Format("头像加载失败 {0} : {1}", url, request.error));
        }
        request.Dispose();
    }
}
