/*
 * Runs the lobby's version updater against a local HTTP server. Serve fills that server with
 * version.json, a hash.json listing one new file and, optionally, the file's zip. Each test gets
 * its own web folder and a uniquely named file. Dispose stops the server, empties the installed
 * hash.json, removes the installed file and then runs the base cleanup. StatusRecorder copies the
 * status text on each update-state message, giving the order of steps the user sees.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Listing IDisposable again makes the public Dispose below the one xUnit calls through the
/// interface, even though it hides the base method. That Dispose calls base.Dispose itself.
/// </summary>
public class UpdateTests : LobbyTest, IDisposable
{
    readonly string web = Directory.CreateTempSubdirectory("web").FullName;
    /// <summary>
    /// A GUID in the name keeps the installed file apart from every other file.
    /// </summary>
    readonly string file = "UpdateTests-" + Guid.NewGuid().ToString("N") + ".txt";
    readonly byte[] content = new byte[3000];
    Process server;
    /// <summary>
    /// One major version above the app's, for example 1.4.2 becomes 2.0.0.
    /// </summary>
    static string Ver => new Version(Application.version).Major + 1 + ".0.0";
    static string HashJson => Path.Combine(Application.streamingAssetsPath, "hash.json");
    /// <summary>
    /// The updater installs files relative to the folder above the data path, so the test looks for
    /// the new file there.
    /// </summary>
    string Installed => Path.Combine(Directory.GetParent(Application.dataPath).FullName, file);
    static string Md5(byte[] bytes) => Convert.ToHexString(MD5.HashData(bytes)).ToLower();
    static string Logged() => File.Exists(Log.Instance.LogFilePath) ? File.ReadAllText(Log.Instance.LogFilePath) : "";

    class StatusRecorder : ModelMessageCarer
    {
        public readonly List<string> Texts = new List<string>();
        public override string[] CareMessages => new[] { "AUTO_UPDATE_STATE" };
        public override void UpdateData(string type) => Texts.Add(Text("TextStatus"));
    }

    /// <summary> Serves version.json, the new version's hash.json for one changed file and (with zip) its {path}.zip on 127.0.0.1:8888. </summary>
    void Serve(object version, bool zip = true)
    {
        string verDir = Directory.CreateDirectory(Path.Combine(web, "Common", "UpdateVersion", Ver, "Update")).Parent.FullName;
        // version.json sits beside the version folders, in Common/UpdateVersion, and is rewritten
        // on every call.
        File.WriteAllText(Path.Combine(verDir, "..", "version.json"), JsonConvert.SerializeObject(version));
        // Later calls change only version.json; the hash list, the zip and the server from the
        // first call stay in place.
        if (server != null)
            return;
        // One entry naming the file, its lowercase MD5 and its 3000-byte size.
        File.WriteAllText(Path.Combine(verDir, "hash.json"), JsonConvert.SerializeObject(new[] { new { path = file, hash = Md5(content), size = content.Length } }));
        if (zip)
            using (ZipArchive archive = ZipFile.Open(Path.Combine(verDir, "Update", file + ".zip"), ZipArchiveMode.Create))
            using (Stream entry = archive.CreateEntry(file).Open())
                entry.Write(content);
        // Python's built-in http.server serves the web folder on loopback port 8888, and its
        // stderr is drained asynchronously.
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server 8888 --bind 127.0.0.1 --directory " + web) { RedirectStandardError = true, RedirectStandardOutput = true });
        server.BeginErrorReadLine();
        // Waits up to 10 s for a TCP connection to succeed, and fails the test if the server never
        // listens.
        Assert.True(System.Threading.SpinWait.SpinUntil(() =>
        {
            try { new System.Net.Sockets.TcpClient("127.0.0.1", 8888).Dispose(); return true; } catch { return false; }
        }, 10000));
    }

    /// <summary> Starts the lobby and lets its own start-up check (of the real update host) pass, then checks against the test's server. </summary>
    void StartAndCheck(UpdateMode mode)
    {
        Start();
        Frames(40);
        CheckUpdate.Instance.CheckAndUpdateVersion(mode, "127.0.0.1");
    }

    public new void Dispose()
    {
        server?.Kill();
        server?.WaitForExit();
        // Resets the installed hash list to empty for the next test.
        File.WriteAllText(HashJson, "[]");
        File.Delete(Installed);
        Directory.Delete(web, true);
        base.Dispose();
    }

    [Fact]
    public void ForcedNewVersionIsDownloadedUnzippedCopiedInAndRestarts()
    {
        // Random content makes the byte-for-byte check below meaningful.
        new System.Random().NextBytes(content);
        Serve(new { version = Ver, force = true });
        Start();
        var recorder = new GameObject("recorder").AddComponent<StatusRecorder>();
        Frames(40);
        CheckUpdate.Instance.CheckAndUpdateVersion(UpdateMode.lazyUpdate, "127.0.0.1");
        Until(() => recorder.Texts.Contains("finish"));
        // Distinct folds together repeated frames of the same status. The file's 3000 bytes are
        // about 0.003 MB, which prints as 0.00M.
        Assert.Equal(new[] { "downloading...", "downloading:100% 0.00M", "unziping..", "unziping:1/1", "updating...", "updating:1/1", "finish" },
            recorder.Texts.Distinct());
        Assert.Equal(content, File.ReadAllBytes(Installed));
        Assert.Contains(JArray.Parse(File.ReadAllText(HashJson)), f => (string)f["path"] == file && (string)f["hash"] == Md5(content));
        Assert.False(Directory.Exists(UpdateUtil.GetDownloadLocalSaveDirectory(Ver)));
        Frames(1);
        // The frame after the update finishes quits the app.
        Assert.True(Application.HasQuit);
    }

    [Fact]
    public void DeviceOutsideEnablesOrInExceptsStopsBeforeDownloading()
    {
        // An enables list without this device stops the update with a log line.
        Serve(new { version = Ver, force = true, enables = "OTHER1,OTHER2" });
        StartAndCheck(UpdateMode.forceUpdate);
        Until(() => Logged().Contains("当前设备" + DeviceId + "不在允许更新列表中"));
        // Only version.json changes now: an excepts list that holds this device also stops the
        // update.
        Serve(new { version = Ver, force = true, excepts = "OTHER1," + DeviceId });
        CheckUpdate.Instance.CheckAndUpdateVersion(UpdateMode.forceUpdate, "127.0.0.1");
        Until(() => Logged().Contains("当前设备" + DeviceId + "在禁止更新列表中"));
        Frames(10);
        // Neither case reaches the new-version step, sizes the update or installs anything.
        Assert.DoesNotContain("发现新版本", Logged());
        Assert.Equal(0f, CheckUpdate.Instance.NewVersionSize);
        Assert.False(File.Exists(Installed));
    }

    [Fact]
    public void LazyModeOnlyReportsSizeAndAMissingZipIsReported()
    {
        // Lazy mode, with this device in the enables list but no zip on the server.
        Serve(new { version = Ver, force = false, enables = "OTHER1," + DeviceId }, zip: false);
        StartAndCheck(UpdateMode.lazyUpdate);
        // Lazy mode learns the size from hash.json but creates no download folder and shows no
        // status.
        Until(() => CheckUpdate.Instance.NewVersionSize > 0);
        Frames(10);
        Assert.False(Directory.Exists(UpdateUtil.GetDownloadLocalSaveDirectory(Ver)));
        Assert.True(string.IsNullOrEmpty(Text("TextStatus")));

        // Forcing the update then fails on the missing zip. The server receives an update_fail log
        // for this device, the status names the file, and the updater goes idle with nothing
        // installed.
        CheckUpdate.Instance.CheckAndUpdateVersion(UpdateMode.forceUpdate, "127.0.0.1");
        Until(() => Server.Logs.ContainsKey(DeviceId + "_update_fail"));
        Assert.StartsWith("download " + file + " fail:", Text("TextStatus"));
        Assert.False(UpdateUtil.Updating);
        Assert.False(File.Exists(Installed));
        Assert.Equal("[]", File.ReadAllText(HashJson).Trim());
    }

    static JObject Game(int id, string exe, string appData = "") =>
        new JObject { ["id"] = id, ["name"] = "game" + id, ["type"] = 1, ["recommend"] = true, ["exe"] = exe, ["appData"] = appData };

    [Fact]
    public void SavedInvalidGamesAreDeletedAtStartAndFailuresSavedAgain()
    {
        string games = Path.Combine(Dir, "games"), appData = Path.Combine(Dir, "appData1"), res = Path.Combine(Dir, "GameRes");
        foreach (string d in new[] { Path.Combine(games, "g1", "one"), Path.Combine(games, "g1", "five"), Path.Combine(games, "g2"), appData })
            Directory.CreateDirectory(d);
        foreach (string f in new[] { Path.Combine(games, "g1", "one", "g1.exe"), Path.Combine(appData, "a"), Path.Combine(res, "1.jpg"), Path.Combine(res, "1.mp4"), Path.Combine(res, "2.jpg") })
            File.WriteAllText(f, "");
        // Game 3's folder resolves to /proc/self, which nobody (root included) can delete; game 4 only makes /proc a shared folder.
        // Every exe shares its folders with another game's, so no game folder resolves above the test's folder.
        // Game 5's exe, written with backslashes, makes g1 a shared folder.
        File.WriteAllText(Path.Combine(ConfigDir, "config_setting.json"), new JArray(Game(1, games + "/g1/one/g1.exe", appData),
            Game(2, games + "/g2/g2.exe"), Game(3, "/proc/self/g3.exe"), Game(4, "/proc/shared/g4.exe"),
            Game(5, (games + "/g1/five/g5.exe").Replace("/", "\\"))).ToString());
        // Games 1 and 3 are saved as invalid before Start, so the start-up cleanup finds them.
        PlayerRefUtils.SetInvalidGames(new List<int> { 1, 3 });
        Start();
        Frames(80);
        Assert.False(File.Exists(Path.Combine(res, "1.jpg")) || File.Exists(Path.Combine(res, "1.mp4")));
        Assert.False(Directory.Exists(appData) || Directory.Exists(Path.Combine(games, "g1", "one")));
        Assert.True(Directory.Exists(Path.Combine(games, "g1", "five")));
        Assert.True(Directory.Exists(Path.Combine(games, "g2")) && File.Exists(Path.Combine(res, "2.jpg")));
        // Game 1 is fully removed and leaves the saved list. Game 3's failed delete is logged, and
        // it is saved again as the only invalid id.
        Assert.Contains("Delete Game Fail:3", Logged());
        Assert.Equal(new[] { "3" }, PlayerRefUtils.GetInvalidGames());
    }
}
