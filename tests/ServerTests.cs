/*
 * Drives sign-in, paid time and game flags through the shared operator server, timing the lobby's
 * countdowns with whole-second frames. The last test runs the lobby host as a separate process in
 * test mode. It feeds that process commands on standard input and checks what it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ServerTests : LobbyTest
{
    static readonly HttpClient Http = new HttpClient();

    [Fact]
    public void UnpaidSignInShowsPlayerThenEndsAfterCountdown()
    {
        Start();
        // The QR code texture exists only once the device has a QR URL that can be fetched.
        Until(() => Find<RawImage>("QrCode").texture != null);
        Http.GetAsync(Model.QRCodeUrl).Result.EnsureSuccessStatusCode();
        Until(() => GameObject.Find("TextPlayerName") != null);
        // Time.time follows the ticked frames, so the ranges below measure game seconds.
        float since = Time.time;
        Assert.Equal(Model.User.nickname, Text("TextPlayerName"));
        Assert.Null(GameObject.Find("GoLoginTip"));
        Until(() => Find<RawImage>("RawimageHead").texture != null);
        Assert.Contains("完成支付", Text("TextLogoutCountdown"));
        // 160 one-second frames leave the user signed in, and must play the payment hint at least
        // 7 times.
        string log = Capture(() => Frames(160, 1f));
        Assert.True(log.Split("AudioSource: play hint").Length - 1 >= 7);
        Assert.NotNull(Model.User);
        Until(() => Model.User == null);
        // An unpaid sign-in ends about 175 s after the player name appears; one-second frames
        // allow a few seconds of slack.
        Assert.InRange(Time.time - since, 175, 185);
        Assert.NotNull(GameObject.Find("GoLoginTip"));
    }

    [Fact]
    public void PaidSignInEndsAfterThreeIdleMinutes()
    {
        Start();
        SignIn();
        Server.GiveTime(DeviceId, 3600);
        Until(() => Model.SaveTime > 0);
        float since = Time.time;
        Frames(170, 1f);
        Assert.NotNull(Model.User);
        Until(() => Model.User == null);
        // A paid sign-in with no play ends 180 to 190 s after the time arrives, so the idle limit
        // is three minutes.
        Assert.InRange(Time.time - since, 180, 190);
    }

    [Fact]
    public void PaidTimeCountsDownIsChargedAndClosesTheGame()
    {
        // A folder literally named D: inside the test folder gives the launch path a drive part on
        // Linux.
        string exe = Path.Combine(Dir, "D:", "paid.sh");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        // The script never exits on its own, so only the lobby closing the game can end it.
        File.WriteAllText(exe, "#!/bin/sh\nwhile true; do sleep 1; done\n");
        File.SetUnixFileMode(exe, (UnixFileMode)0x1ed);
        Settings("config_setting.json", games => { games[0]["exe"] = exe; games[0]["gameData"] = ""; games[0]["time"] = 1; });
        Start();
        SignIn();
        Server.GiveTime(DeviceId, 70);
        Until(() => Model.SaveTime > 0);
        PlayerLoop.Click("GameItem");
        Assert.NotNull(GameObject.Find("GameInfo"));
        Input.SetKeyDown(KeyCode.Return);
        Frames(1);
        Assert.NotNull(GameObject.Find("GameLoading"));
        Until(() => GameObject.Find("GameLoading") == null);
        // Fifteen game seconds after loading ends, the help overlay is up in renew mode.
        Frames(30, 0.5f);
        Assert.NotNull(GameObject.Find("GameHelp"));
        Assert.Equal(GameHelpMode.renew, Model.HelpMode);
        // The server's saveTime for this user is expected to pass 40 on its way from 70 to 0. At
        // that point the local SaveTime lies between 30 and 40.
        Until(() => Model.User.saveTime == 40);
        Assert.InRange(Model.SaveTime, 30, 40);
        Assert.StartsWith("00:00:", Text("TextRemainsTime"));
        Until(() => Model.User.saveTime == 0);
        Assert.Null(GameObject.Find("GameLoading"));
        Assert.Null(GameObject.Find("GameHelp"));
        Assert.Equal("00:00:00", Text("TextRemainsTime"));
        // No process named paid.sh is left once the paid time runs out.
        Assert.Empty(Process.GetProcessesByName("paid.sh"));
    }

    [Fact]
    public void FlaggedGamesLeaveTheListAndTheirFiles()
    {
        string icon = Path.Combine(Dir, "GameRes", "2.jpg");
        File.WriteAllText(icon, "");
        Start();
        Until(() => Model.IsDeviceValid);
        Assert.Contains("街头篮球", PlayerLoop.Dump());
        // The server's invalid endpoint flags game 2 for this device.
        Http.GetAsync(Server.BaseUrl + "invalid?id=" + DeviceId + "&ids=2").Result.EnsureSuccessStatusCode();
        Until(() => Model.InvalidGames.Contains(2));
        Assert.DoesNotContain("街头篮球", PlayerLoop.Dump());
        // The flagged id is also saved in the player preferences, as a string.
        Assert.Equal(new[] { "2" }, PlayerRefUtils.GetInvalidGames());
        Until(() => !File.Exists(icon));
    }

    [Fact]
    public void TestButtonAsksToBuyTimeThatStaysUnpaid()
    {
        string host = Path.Combine(AppContext.BaseDirectory, "GameCenter.dll");
        // GameCenter.dll runs in its own process with the test argument. It inherits the
        // environment set earlier, such as PATH and SHUTDOWN_LOG, and XDG_CONFIG_HOME points it at
        // this test's config and device id.
        var info = new ProcessStartInfo("dotnet", host + " test") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.Environment["XDG_CONFIG_HOME"] = Dir;
        string output = Capture(() =>
        {
            using Process lobby = Process.Start(info);
            // Standard output is read from the start so the child cannot block on a full pipe
            // while the test sleeps.
            var read = lobby.StandardOutput.ReadToEndAsync();
            Thread.Sleep(3000);
            // The child runs on its own, so real sleeps stand in for ticking. The test waits about
            // 3 s for it to come up, signs the device in through the login endpoint, then waits
            // again before clicking.
            Http.GetAsync(Server.BaseUrl + "login?id=" + DeviceId).Result.EnsureSuccessStatusCode();
            Thread.Sleep(6000);
            lobby.StandardInput.WriteLine("click BtnTestAddTime");
            Thread.Sleep(1000);
            lobby.StandardInput.WriteLine("dump");
            lobby.StandardInput.WriteLine("quit");
            Assert.True(lobby.WaitForExit(10000));
            // Writing the child's output to Console lets Capture return it.
            Console.Write(read.Result);
        });
        Assert.Contains("BtnTestAddTime", output);
        Assert.Contains("/buy?id=" + DeviceId, output);
        Assert.Contains("TextRemainsTime text=\"00:00:00\"", output);
    }
}
