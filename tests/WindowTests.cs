/*
 * Tests the lobby's window, input and launch behaviour, watching native calls through file
 * descriptor 2. NativeStderr redirects that descriptor through libc, GameScript turns game 1 into
 * a shell script, and SignInWithTime builds the scene and signs in a user with paid time. The
 * tests then tick frames and check what is shown, written or sent to the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class WindowTests : LobbyTest
{
    /// <summary>
    /// libc's dup, dup2 and close redirect fd 2 itself, which reaches native writes that
    /// Console.SetError would miss.
    /// </summary>
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int fd2);
    [DllImport("libc")] static extern int close(int fd);

    /// <summary> What native code (the user32 stand-in) writes on fd 2 during the action. </summary>
    string NativeStderr(Action action)
    {
        string path = Path.Combine(Dir, "stderr.txt");
        using (FileStream file = File.Create(path))
        {
            // Keeps a copy of the current fd 2 and points fd 2 at the file for the action. In
            // finally it puts the copy back and closes it; the file is read only after being
            // closed.
            int saved = dup(2);
            dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
            try { action(); }
            finally { dup2(saved, 2); close(saved); }
        }
        return File.ReadAllText(path);
    }

    static UIGameCenter Ui => Find<UIGameCenter>("UIGameCenter");

    static void Key(KeyCode key)
    {
        Input.SetKeyDown(key);
        Frames(1);
    }

    /// <summary> Game 1 becomes a shell script in a folder named "D:" (PlayGame wants a drive in the path); returns its save file. </summary>
    string GameScript(string body)
    {
        string exe = Path.Combine(Dir, "D:", "game.sh"), save = Path.Combine(Dir, "D:", "save.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        // The script writes save.dat by a relative path, so the asserts rely on the game starting
        // in the script's folder.
        File.WriteAllText(exe, "#!/bin/sh\n" + body + "\n");
        // Octal 755: the owner may write, and everyone may read and run the file.
        File.SetUnixFileMode(exe, (UnixFileMode)Convert.ToInt32("755", 8));
        // Game 1 in the config now runs this script and uses the save file beside it.
        Settings("config_setting.json", games => { games[0]["exe"] = exe; games[0]["gameData"] = save; });
        return save;
    }

    void SignInWithTime()
    {
        Start();
        SignIn();
        // 600 seconds of paid time for this device.
        Server.GiveTime(DeviceId, 600);
        // Small steps: a slow reply must not let the 175 s unpaid countdown end the sign-in first.
        Until(() => Model.SaveTime > 0);
    }

    [Fact]
    public void LaunchPutsSaveInPlaceAndUploadsItWhenTheGameExits()
    {
        string save = GameScript("echo played >> save.dat");
        File.WriteAllText(save, "other player\n");
        SignInWithTime();
        // Saves are keyed on the user's openid and the game id, both on the server and in local
        // storage.
        string key = Model.User.openid + "_1";
        string stored = Path.Combine(Application.persistentDataPath, "Game", key);
        // Round 1: no stored copy, so the other player's save is removed; round 2: the stored copy replaces it.
        foreach (string expected in new[] { "played\n", "played\nplayed\n" })
        {
            // The other player's save is put back before each round.
            File.WriteAllText(save, "other player\n");
            Frames(10);
            string log = Capture(() =>
            {
                // The first Return opens the game info, and the second launches the game, swapping
                // the info panel for the loading screen.
                Key(KeyCode.Return);
                Assert.True(Ui.GameInfo.activeSelf);
                Key(KeyCode.Return);
                Assert.True(Ui.GameLoading.activeSelf);
                Assert.False(Ui.GameInfo.activeSelf);
                Until(() => !Ui.GameLoading.activeSelf);
                // Waits until the server holds a save of the expected length, which is the upload
                // made after the game exits.
                Until(() => Server.Saves.TryGetValue(key, out byte[] b) && b.Length == expected.Length);
            });
            Assert.Contains("PlayGame id=1", log);
            Assert.Contains("CloseGame", log);
            Assert.Equal(expected, System.Text.Encoding.UTF8.GetString(Server.Saves[key]));
            Assert.Equal(expected, File.ReadAllText(stored));
            // The selected game data is cleared once the game has closed.
            Assert.Null(Model.SelectGameData);
        }
    }

    [Fact]
    public void HelpOverlayShowsOverSeeThroughWindowAndCloseGameKillsIt()
    {
        string pidFile = Path.Combine(Dir, "D:", "pid");
        // The script records its pid and stays alive for about 60 s unless it is killed.
        GameScript("echo $$ > pid; for i in $(seq 600); do sleep 0.1; done");
        SignInWithTime();
        Key(KeyCode.Return);
        Key(KeyCode.Return);
        // Waiting for the newline means the pid is fully written before it is read.
        Until(() => File.Exists(pidFile) && File.ReadAllText(pidFile).EndsWith("\n"));
        string proc = "/proc/" + File.ReadAllText(pidFile).Trim();
        Canvas main = Find<Canvas>("Canvas");
        var transparency = Find<TransparencyCamera>("Main Camera");
        ScreenHelper.ShowWindow();
        string err = NativeStderr(() =>
        {
            // After 21 game seconds the loading screen is gone.
            Frames(21, 1f);
            Assert.False(Ui.GameLoading.activeSelf);
            // Sending HookCatchHelp to UIGameCenter opens the help over the game. The main canvas
            // turns off, the transparency camera turns on, and the window gets the layered
            // extended style.
            PlayerLoop.Command("send UIGameCenter HookCatchHelp");
            Frames(1);
            Assert.True(Ui.GameHelp.activeSelf);
            Assert.False(main.enabled);
            Assert.True(transparency.enabled);
            Assert.NotEqual(0, ScreenHelper.GetWindowLong(ScreenHelper.Handle, ScreenHelper.GWL_EXSTYLE) & ScreenHelper.WS_EX_LAYERED);
            // Six frames of 0.1 s later the help is closed and all three changes are reversed,
            // while the game still runs.
            Frames(6);
            Assert.False(Ui.GameHelp.activeSelf);
            Assert.True(main.enabled);
            Assert.False(transparency.enabled);
            Assert.Equal(0, ScreenHelper.GetWindowLong(ScreenHelper.Handle, ScreenHelper.GWL_EXSTYLE) & ScreenHelper.WS_EX_LAYERED);
            Assert.True(Directory.Exists(proc));
            CommonModel.getInstance().UpdateModel("CLOSE_GAME");
            Frames(5);
        });
        Until(() => !Directory.Exists(proc));
        // Hidden behind the game after loading, shown for the help, hidden again, shown when the game is closed.
        string[] shows = err.Split('\n').Where(l => l.Contains("ShowWindow")).Select(l => l.Split(' ')[3]).ToArray();
        // The fourth space-separated word of each ShowWindow line is its on/off state.
        Assert.Equal(new[] { "off", "on", "off", "on" }, shows);
    }

    [Fact]
    public void ReturnWithoutPlayerPlaysHintAtMostEveryThreeSeconds()
    {
        Start();
        Frames(20);
        // The first Return, about 2.1 s after start, plays no hint, so the three-second gap also
        // counts from the start.
        Assert.DoesNotContain("play hint", Capture(() => Key(KeyCode.Return)));
        Frames(10);
        // A further 1.1 s brings the total to about 3.2 s, which is enough for the hint.
        Assert.Contains("AudioSource: play hint", Capture(() => Key(KeyCode.Return)));
        Frames(10);
        // Only about 1.1 s has passed since that hint, so none plays.
        Assert.DoesNotContain("play hint", Capture(() => Key(KeyCode.Return)));
        Frames(20);
        // Another 2.1 s makes about 3.2 s since the last hint. Without a player, Return still
        // never opens the game info.
        Assert.Contains("AudioSource: play hint", Capture(() => Key(KeyCode.Return)));
        Assert.False(Ui.GameInfo.activeSelf);
    }

    [Fact]
    public void LtrtAxisPressesVolumeKeysAtMostEveryTenthSecond()
    {
        Start();
        Frames(5);
        string err = NativeStderr(() =>
        {
            Input.SetAxis("LTRT", 1);
            // Three frames of 0.06 s span 0.18 s, so the tenth-second limit allows two 0xAF
            // presses, not three.
            Frames(3, 0.06f);
            Input.SetAxis("LTRT", -1);
            // The opposite direction gives one 0xAE press, and releasing the axis sends its
            // key-up.
            Frames(1, 0.2f);
            Input.SetAxis("LTRT", 0);
            Frames(3);
        });
        Assert.Equal(2, err.Split("keybd_event vk=0xAF down").Length - 1);
        Assert.Equal(1, err.Split("keybd_event vk=0xAE down").Length - 1);
        Assert.Contains("keybd_event vk=0xAE up", err);
    }

    [Fact]
    public void IdlePlayerShowsDeviceIdAndQrCode()
    {
        Start();
        Until(() => Model.IsDeviceValid && Model.QRCodeUrl != null);
        // 301 one-second frames pass the five-minute idle mark.
        Frames(301, 1f);
        GameIdleVideoPlayer idle = GameIdleVideoPlayer.Instance;
        Assert.True(idle.gameObject.activeSelf);
        Assert.Equal(DeviceId, idle.TextDeviceId.text);
        Assert.True(idle.GoQrcode.activeSelf);
        Texture qr = idle.QRCode.GetComponent<RawImage>().texture, lobbyQr = Ui.QrCode.GetComponent<RawImage>().texture;
        Assert.NotNull(qr);
        Assert.True(qr.width > 100);
        // The idle player's QR code matches the lobby's in size.
        Assert.Equal((lobbyQr.width, lobbyQr.height), (qr.width, qr.height));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void TemporaryLicenceQuitsBetween30And60MinutesOrAtOnceWhenDisabled(bool disable)
    {
        Start();
        Frames(1);
        if (disable)
        {
            // Disabling TestRuntime makes the app quit on the next frame.
            Find<TestRuntime>("TestRuntime").enabled = false;
            Frames(1);
            Assert.True(Application.HasQuit);
            return;
        }
        // The app is still running after 30 minutes. 1805 more seconds, 3605 in all, passes the
        // hour.
        Frames(1800, 1f);
        Assert.False(Application.HasQuit);
        Frames(1805, 1f);
        Assert.True(Application.HasQuit);
    }

    [Fact]
    public void SceneLoadingMovesHbdLinearlyAndArrivesAfterTwoSeconds()
    {
        Start();
        var loading = Find<SceneLoading>("SceneLoading");
        // After 1.5 of the 2 s, HBD has not arrived and sits at x = 600.
        Frames(3, 0.5f);
        Assert.False(loading.Arrival);
        Assert.Equal(600f, loading.HBD.position.x, 2);
        // At 2 s it has arrived exactly at Destination.
        Frames(1, 0.5f);
        Assert.True(loading.Arrival);
        Assert.Equal(loading.Destination.position.ToString(), loading.HBD.position.ToString());
    }

    [Fact]
    public void BackgroundCoversItsParentUniformly()
    {
        Start();
        Frames(1);
        var fill = Find<BgUniformFill>("Background");
        Rect rect = ((RectTransform)fill.transform).rect;
        Assert.Equal((1920f, 1080f), (rect.width, rect.height));
        // The scale is the larger of the two ratios. max(1920/3000, 1080/1000) = 1.08 gives 3240 x
        // 1080, and max(1920/1000, 1080/3000) = 1.92 gives 1920 x 5760.
        fill.UniformScaleUp(3000, 1000, 1920, 1080, out float w, out float h);
        Assert.Equal((3240f, 1080f), (w, h));
        fill.UniformScaleUp(1000, 3000, 1920, 1080, out w, out h);
        Assert.Equal((1920f, 5760f), (w, h));
        // A 4000 x 3000 image already covers 1920 x 1080, so it is not scaled down.
        fill.UniformScaleUp(4000, 3000, 1920, 1080, out w, out h);
        Assert.Equal((4000f, 3000f), (w, h));
    }
}
