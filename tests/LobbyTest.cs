/*
 * Sets up each lobby test with one operator server, started once for the whole run, and a
 * temporary config home per test. The config home is copied from the repository's config folder
 * and given this test's device id and the server's address. Tests call Start to build the scene,
 * then move it on with Frames or Until, which tick the player loop. Until also sleeps briefly so
 * server replies from other threads can land. The constructor wipes the lobby assembly's static
 * singletons and caches, and Dispose resets the player loop. Parallel test runs are turned off,
 * which the shared environment variables and statics require.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary> Each test builds the lobby scene from the host in its own settings folder and drives it through Tick. </summary>
public abstract class LobbyTest : IDisposable
{
    /// <summary>
    /// Two directory levels above this source file's compile-time path, so the repository root when
    /// the file sits in tests/. It must stay declared before Server, because static initializers
    /// run in textual order and StartServer reads Repo.
    /// </summary>
    public static readonly string Repo = RepoDir();
    /// <summary>
    /// One server for the whole run: every test's lobby talks to it, and only the device ids keep
    /// the tests apart.
    /// </summary>
    public static readonly OperatorServer Server = StartServer();
    static int deviceCount;
    protected readonly string Dir = Directory.CreateTempSubdirectory("lobby").FullName;
    /// <summary>
    /// Each test instance takes the next number, for example DEV1, then DEV2, so granted time,
    /// saves and flags on the server never mix between tests.
    /// </summary>
    protected readonly string DeviceId = "DEV" + Interlocked.Increment(ref deviceCount);
    protected string ConfigDir => Path.Combine(Dir, "bullfight");

    static string RepoDir([System.Runtime.CompilerServices.CallerFilePath] string path = "") => Path.GetDirectoryName(Path.GetDirectoryName(path));

    /// <summary>
    /// Asks the OS for an unused loopback port by binding port 0 and releasing it at once. Tests
    /// use it for the server and also for an address where nothing listens.
    /// </summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static OperatorServer StartServer()
    {
        // Puts the repository's stubs folder first on PATH, with the Unix separator, so commands
        // are found there before system ones. As part of a static initializer this runs once per
        // run.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        var server = new OperatorServer(FreePort());
        server.Start();
        return server;
    }

    /// <summary>
    /// Each instance points XDG_CONFIG_HOME and SHUTDOWN_LOG into its own folder, copies the
    /// repository config there and edits it. It then looks at every static field of the lobby
    /// assembly that is neither readonly nor const. If the field's type is its own declaring type,
    /// a Unity object or a delegate, the field is set to null. Any other static field that holds a
    /// dictionary, readonly ones included, is cleared instead.
    /// </summary>
    protected LobbyTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        Environment.SetEnvironmentVariable("SHUTDOWN_LOG", Path.Combine(Dir, "shutdown.log"));
        Directory.CreateDirectory(ConfigDir);
        foreach (string file in Directory.GetFiles(Path.Combine(Repo, "config")))
            File.Copy(file, Path.Combine(ConfigDir, Path.GetFileName(file)));
        Settings("config_play.json", play => { play["deviceId"] = DeviceId; play["server"] = Server.BaseUrl; });
        Settings("port.json", port => port["GameRes"] = Path.Combine(Dir, "GameRes"));
        Directory.CreateDirectory(Path.Combine(Dir, "GameRes"));
        // Singletons of the lobby's code start again with each scene.
        foreach (Type type in typeof(CommonModel).Assembly.GetTypes())
            foreach (FieldInfo f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsInitOnly && !f.IsLiteral && (f.FieldType == type || typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) || typeof(Delegate).IsAssignableFrom(f.FieldType)))
                    f.SetValue(null, null);
                else if (f.GetValue(null) is System.Collections.IDictionary cache)
                    cache.Clear();
    }

    /// <summary>
    /// Reads one JSON settings file from the test's config folder, lets the change edit the parsed
    /// token in place, and writes the whole token back indented.
    /// </summary>
    protected void Settings(string file, Action<JToken> change)
    {
        string path = Path.Combine(ConfigDir, file);
        JToken json = JToken.Parse(File.ReadAllText(path));
        change(json);
        File.WriteAllText(path, json.ToString());
    }

    protected void Start() => Lobby.Build();

    protected static void Frames(int count, float deltaTime = 0.1f)
    {
        for (int i = 0; i < count; i++)
            PlayerLoop.Tick(deltaTime);
    }

    /// <summary> Ticks frames of deltaTime, with a little real time for replies from the server, until the condition holds. </summary>
    protected static void Until(Func<bool> condition, float deltaTime = 0.1f, int maxFrames = 3000)
    {
        // The condition is checked before each tick, so a condition that already holds costs no
        // frame. The cap of 3000 frames at 0.1 s is 300 s of game time.
        for (int i = 0; i < maxFrames && !condition(); i++)
        {
            PlayerLoop.Tick(deltaTime);
            // Two real milliseconds per frame give HTTP replies time to arrive, since game time
            // alone does not wait for them.
            Thread.Sleep(2);
        }
        // Checks the condition once more so that a timed-out wait fails the test.
        Assert.True(condition());
    }

    protected static T Find<T>(string name) => GameObject.Find(name).GetComponent<T>();
    protected static string Text(string name) => Find<UnityEngine.UI.Text>(name).text;
    protected static CommonModel Model => CommonModel.getInstance();

    protected void SignIn()
    {
        Until(() => Model.IsDeviceValid);
        // Fetching the QR code URL, as a phone would, makes the server sign a user in for this
        // device; the next wait sees that user arrive.
        new System.Net.Http.HttpClient().GetAsync(Model.QRCodeUrl).Result.EnsureSuccessStatusCode();
        Until(() => Model.User != null);
    }

    protected static string Capture(Action action)
    {
        // Console.Out is swapped only for the action and is restored in finally, even if an assert
        // inside the action fails. Console.SetOut is process-wide, so output from other threads
        // during the action is captured too.
        TextWriter old = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(old);
        }
        return writer.ToString();
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
    }
}
