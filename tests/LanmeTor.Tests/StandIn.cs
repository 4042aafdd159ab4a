using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LanmeTor.Tests;

// The stand-in servers of stubs/Servers on loopback, with the requests they printed.
internal sealed class StandIn : IDisposable {
    private readonly Process process;
    private readonly List<string> lines = new();

    public StandIn(int port, params string[] options) {
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Servers.exe"), $"port={port} " + string.Join(" ", options)) {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) => { lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        Assert.True(SpinWait.SpinUntil(() => Requests.Any(), 10000), "the stand-in servers did not start");
    }

    public StandIn(params string[] options) : this(8911, options) {
    }

    public string[] Requests {
        get { lock (lines) return lines.ToArray(); }
    }

    public void Dispose() {
        process.Kill();
        process.WaitForExit();
    }

    // Runs the launcher's program in a new folder, with this test run's config, until it exits.
    public static string Launch(Action<string> prepare = null, Action running = null) {
        string folder = Path.Combine(Path.GetTempPath(), "lanmetor-" + Guid.NewGuid().ToString("N"));
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(folder);
        foreach (string file in Directory.GetFiles(baseDirectory, "*.dll").Append(Path.Combine(baseDirectory, "LanmeTor.exe")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(folder, "LanmeTor.exe.config"));
        prepare?.Invoke(folder);
        using var launcher = Process.Start(Path.Combine(folder, "LanmeTor.exe"));
        running?.Invoke();
        if (!launcher.WaitForExit(30000)) {
            launcher.Kill();
            Assert.Fail("the launcher did not exit");
        }
        return folder;
    }

    // Clicks OK on the message box that the launcher shows, as a user would (xdotool, on the same X display).
    public static void ConfirmMessage() {
        using var xdotool = Process.Start("xdotool", "search --sync --onlyvisible --name ^OK$ mousemove --window %1 40 10 click 1");
        if (!xdotool.WaitForExit(30000)) {
            xdotool.Kill();
            Assert.Fail("the launcher showed no message");
        }
    }

    // What the stand-in game recorded of its arguments, once it has run.
    public static string GameArguments(string gameFolder) {
        string file = Path.Combine(gameFolder, "args.txt");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(file), 10000), "the game was not started");
        Thread.Sleep(200);
        return File.ReadAllText(file);
    }
}
