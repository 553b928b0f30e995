using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using module.role;
using module.serialport;
using UnityEngine;
using Xunit;

public class DeviceTests : LobbyTest
{
    /// <summary>
    /// The whole file is read again on each call so that Until can poll it for a message; a log
    /// file that does not exist yet reads as empty, so the check fails instead of throwing.
    /// </summary>
    static string Logged() => File.Exists(Log.Instance.LogFilePath) ? File.ReadAllText(Log.Instance.LogFilePath) : "";

    [Fact]
    public void ChargeSwitchClosesWithoutTimeAndOpensWithPaidTime()
    {
        Settings("port.json", port => port["ChargePort"] = 7);
        // System.IO.Ports opens "COM7" relative to the current directory, where the board links its pty.
        string link = Path.Combine(Environment.CurrentDirectory, "COM7");
        // The script gets the port number as its argument and runs in the current directory so
        // that its link lands at the path above; each line it prints is collected in received.
        var board = Process.Start(new ProcessStartInfo("python3", Path.Combine(Repo, "stubs", "charge_board.py") + " 7")
        { WorkingDirectory = Environment.CurrentDirectory, RedirectStandardOutput = true });
        var received = new List<string>();
        // OutputDataReceived fires on another thread, so every read or write of received, here and
        // in the asserts, holds the lock.
        board.OutputDataReceived += (s, e) => { lock (received) received.Add(e.Data); };
        board.BeginOutputReadLine();
        // SpinWait.SpinUntil returns false after 5000 ms, so a line that never comes fails the
        // Assert.True instead of hanging the test.
        bool Got(string command) => SpinWait.SpinUntil(() => { lock (received) return received.Contains(command); }, 5000);
        try
        {
            // Waits up to 10 s for the board to create the link before the lobby is started.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(link), 10000));
            Start();
            Until(() => Logged().Contains("充电口关闭成功"), 0.25f);
            Assert.True(Got("A00100A1"));
            lock (received) Assert.DoesNotContain("A00101A2", received);

            SignIn();
            Server.GiveTime(DeviceId, 600);
            Until(() => Logged().Contains("充电口开启成功"), 0.25f);
            Assert.True(Got("A00101A2"));
            int closes;
            // The count taken here means the last assertion needs one more A00100A1 line, printed
            // by the board after Application.Quit and one frame.
            lock (received) closes = received.Count(c => c == "A00100A1");
            Application.Quit();
            Frames(1);
            Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Count(c => c == "A00100A1") > closes; }, 5000));
        }
        finally
        {
            // Runs even when an assert fails, so the board never outlives the test and the next
            // run must wait for a new link.
            board.Kill();
            board.WaitForExit();
            File.Delete(link);
        }
    }

    [Fact]
    public void SilentChargePortIsReopenedAfterFiveTries()
    {
        Settings("port.json", port => port["ChargePort"] = 98); // no COM98: nothing answers
        Start();
        Frames(30, 1f);
        Assert.Contains("充电端口持续无响应,尝试重新打开端口", Logged());
        Assert.DoesNotContain("充电口关闭成功", Logged());
        // The thread count is taken after the first reopen has been logged; 150 more frames may
        // add at most five threads, so the reopens must not pile up threads.
        int threads = Process.GetCurrentProcess().Threads.Count;
        Frames(150, 1f); // twenty more reopens leave no old read thread behind
        Assert.InRange(Process.GetCurrentProcess().Threads.Count, 0, threads + 5);
    }

    [Fact]
    public void ShutdownPromptFiveMinutesBeforeAndShutdownAfter()
    {
        DateTime soon = DateTime.Now.AddMinutes(3);
        bool before = soon.Date == DateTime.Today; // near midnight only the part after the time runs
        // When the time three minutes ahead falls on the next day, "00:00" is written instead and
        // only the else branch runs.
        Settings("config_play.json", play => play["shutdownTime"] = before ? soon.ToString("HH:mm") : "00:00");
        // If this variable is unset, File.Exists(null) is false and the final wait fails after 10
        // s.
        string log = Environment.GetEnvironmentVariable("SHUTDOWN_LOG");
        Start();
        if (before)
        {
            GameObject prompt = Find<UIGameCenter>("UIGameCenter").GameShutdown;
            Frames(15, 1f); // the first check, with nobody signed in
            // The prompt stays hidden while nobody is signed in, and it must appear only after
            // SignIn.
            Assert.False(prompt.activeSelf);
            SignIn();
            Until(() => prompt.activeSelf, 1f);
            // The 200 ms pause gives a shutdown time to write its log, so the next assert shows
            // that showing the prompt alone shuts nothing down.
            Thread.Sleep(200);
            Assert.False(File.Exists(log));
            Model.PlayConfig.shutdownTime = "00:00"; // the set time has now passed
            Frames(60, 1f);
        }
        else
        {
            Frames(15, 1f);
        }
        // Both branches end here, waiting up to 10 s for the log to hold the shutdown command.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("shutdown.exe -s -t 0"), 10000));
    }

    [Fact]
    public void SerialKeysReachOnlyTheirListener()
    {
        SerialPortKeyHandler handler = SerialPortKeyHandler.getInstance();
        Assert.Same(handler, SerialPortKeyHandler.getInstance());
        var once = new List<int>();
        var interval = new List<int>();
        handler.onSerialPortOnceClickHandler = command => once.Add(command.keycode);
        handler.onSerialPortIntervalKeyDownHandler = command => interval.Add(command.keycode);
        // Each key goes through both the click and the key-down entry points; KEY_UP must reach
        // only the interval listener and 9 only the once listener, each exactly once.
        foreach (int key in new[] { SerialPortCommand.KEY_UP, 9 })
        {
            handler.onSerialPortClickHandler(key);
            handler.onSerialPortKeyDownHandler(key);
        }
        Assert.Equal(new[] { 9 }, once);
        Assert.Equal(new[] { SerialPortCommand.KEY_UP }, interval);
    }

    [Fact]
    public void RoleModuleIsOneModuleWithId11()
    {
        Assert.Same(RoleModuleController.getInstance(), RoleModuleController.getInstance());
        Assert.Equal(11, RoleModuleController.getInstance().moduleId);
    }
}
