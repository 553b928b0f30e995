/*
 * Tests the lobby's information panel and the messages CommonModel sends. Recorder subscribes to a
 * set of model message types and records each one it receives, so tests can check which changes
 * send messages and in what order. The other tests build the scene and read its texts, images and
 * idle player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ModelTests : LobbyTest
{
    class Recorder : ModelMessageCarer
    {
        public readonly List<string> Got = new List<string>();
        public override string[] CareMessages => new[] { "DEVICE_ID_UPDATE", "QRCODE_URL_UPDATE", "QRCODE_ONLINE_STATE_UPDATE",
            "USER_INFO_UPDATE", "USER_ADD_TIME", "USER_COST_TIME", "SEAT_STATE_UPDATE", "USER_LOGOUT_BEFORE", "USER_LOGOUT", "BG_VIDEO_PLAYABLE" };
        /// <summary>
        /// Appends (user) when USER_LOGOUT_BEFORE arrives while Model.User is still set, which
        /// shows the user is still readable just before logout.
        /// </summary>
        public override void UpdateData(string type) => Got.Add(type + (type == "USER_LOGOUT_BEFORE" && Model.User != null ? "(user)" : ""));
    }

    static Recorder Record() => new GameObject("Recorder").AddComponent<Recorder>();

    [Fact]
    public void InformationShowsDateVersionImagesAndStatus()
    {
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGP4DwQACfsD/fteaysAAAAASUVORK5CYII=");
        File.WriteAllBytes(Path.Combine(ConfigDir, "logo.png"), png);
        File.WriteAllBytes(Path.Combine(ConfigDir, "contact.png"), png);
        Start();
        Frames(11);
        string[] days = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };
        // DayOfWeek counts from Sunday as 0, which is why the day names start with 星期日.
        Assert.Equal(days[(int)DateTime.Now.DayOfWeek], Text("TextDate"));
        Assert.Equal(DateTime.Now.ToString("HH:mm"), Text("TextSystemTime"));
        Assert.Equal("v" + Application.version, Text("TextVersion"));
        Assert.Equal(1, Find<RawImage>("RawimageContact").texture.width);
        Assert.Equal(1, Find<RawImage>("RawimageLogo").texture.width);
        Until(() => Model.IsDeviceValid);
        Assert.Equal(DeviceId, Text("TextDeviceId"));
        Assert.Equal(Color.white, Find<Text>("TextDeviceId").color);
        // With no user signed in, the remaining time shows as zero.
        Assert.Equal("00:00:00", Text("TextRemainsTime"));
        Assert.Null(GameObject.Find("GoOffline"));
        Model.SetUpdateText("downloading...");
        Assert.Equal("downloading...", Text("TextStatus"));
    }

    [Fact]
    public void UnreachableServerShowsOfflineAndInvalidDevice()
    {
        // A fresh free port where nothing listens makes every server request fail.
        Settings("config_play.json", play => play["server"] = "http://127.0.0.1:" + FreePort() + "/");
        Start();
        Until(() => GameObject.Find("GoOffline") != null);
        Assert.Equal(Color.red, Find<Text>("TextDeviceId").color);
        Assert.Null(GameObject.Find("RawimageContact"));
    }

    [Fact]
    public void IdlePlayerComesAfterFiveMinutesAndKeyHidesIt()
    {
        for (int id = 1; id <= 6; id++)
            File.WriteAllText(Path.Combine(Dir, "GameRes", id + ".mp4"), "");
        Start();
        Frames(290, 1f);
        Assert.Null(GameObject.Find("GameIdleVideoPlayer"));
        string log = Capture(() => Frames(20, 1f));
        Assert.NotNull(GameObject.Find("GameIdleVideoPlayer"));
        Assert.Contains("播放空闲视频", log);
        Input.SetKeyDown(KeyCode.Return);
        Frames(1);
        Assert.Null(GameObject.Find("GameIdleVideoPlayer"));
    }

    [Fact]
    public void GameGcDestroysHandedAssets()
    {
        Start();
        var asset = new GameObject("Asset");
        Find<AssetsGC>("AssetsGC").AddGcAsset(asset);
        Model.UpdateModel("GAME_GC");
        Assert.True(asset == null);
    }

    [Fact]
    public void MessagesGoOutOnlyOnChange()
    {
        Recorder recorder = Record();
        // Setting Online and BgVideoPlayable to true sends nothing here, although both message
        // types are watched. The second, identical sets of QRCodeUrl and IsDeviceValid are dropped
        // too, and Online turning false is sent last.
        Model.Online = true;
        Model.BgVideoPlayable = true;
        Model.QRCodeUrl = "u";
        Model.QRCodeUrl = "u";
        Model.IsDeviceValid = true;
        Model.IsDeviceValid = true;
        Model.Online = false;
        Assert.Equal(new[] { "QRCODE_URL_UPDATE", "DEVICE_ID_UPDATE", "QRCODE_ONLINE_STATE_UPDATE" }, recorder.Got);
    }

    [Fact]
    public void UserChangesFollowTheRules()
    {
        Recorder recorder = Record();
        Frames(1);
        // A first user with no saved time sends the info, cost-time and seat messages, but no
        // add-time message.
        Model.User = new UserInfo { openid = "a", saveTime = 0 };
        Assert.Equal(new[] { "USER_INFO_UPDATE", "USER_COST_TIME", "SEAT_STATE_UPDATE" }, recorder.Got);
        recorder.Got.Clear();
        Model.RenewHelpDisplayEnable = false;
        // The same openid with more saved time sends add-time in place of the seat message and
        // turns RenewHelpDisplayEnable back on. Repeating the identical user sends nothing.
        Model.User = new UserInfo { openid = "a", saveTime = 100 };
        Model.User = new UserInfo { openid = "a", saveTime = 100 };
        Assert.Equal(new[] { "USER_INFO_UPDATE", "USER_ADD_TIME", "USER_COST_TIME" }, recorder.Got);
        Assert.True(Model.RenewHelpDisplayEnable);
        // SaveTime is the saved time minus the waiting cost, rounded up and floored at zero. So
        // 100 - 30.7 = 69.3 shows as 70, and 100 - 130 shows as 0.
        Model.WaitingCostTime = 30.7f;
        Assert.Equal(70, Model.SaveTime);
        Model.WaitingCostTime = 130;
        Assert.Equal(0, Model.SaveTime);
        // A different openid starts with no waiting cost.
        Model.User = new UserInfo { openid = "b", saveTime = 50 };
        Assert.Equal(0, Model.WaitingCostTime);
        recorder.Got.Clear();
        // Logging out sends the before-message while the user is still set, then the logout and
        // seat messages, and leaves SaveTime at zero.
        Model.User = null;
        Assert.Equal(new[] { "USER_LOGOUT_BEFORE(user)", "USER_LOGOUT", "SEAT_STATE_UPDATE" }, recorder.Got);
        Assert.Equal(0, Model.SaveTime);
    }
}
