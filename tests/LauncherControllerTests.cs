using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ralvalia;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Runs the launcher through the engine stand-in against the stand-in server that ./run.sh test starts.</summary>
public sealed class LauncherControllerTests
{
    static void RunUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Fails the test after 60 seconds; each pass runs one frame, then sleeps 10 ms so
            // background work can progress.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "The launcher did not get there in time.");
            PlayerLoop.Step();
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void InstallsTheClientRegistersAndPlays()
    {
        var data = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        PlayerLoop.Start();
        var launcher = new GameObject("Launcher").AddComponent<LauncherController>();
        var root = launcher.GetComponent<UIDocument>().rootVisualElement;
        RunUntil(() => root.Q<Label>("update-status").text == "Jocul este la zi.");
        Assert.Equal("INSTALAT   1.0.0", root.Q<Label>("installed").text);

        root.Q<TextField>("username").value = "x";
        root.Q<TextField>("password").value = "secret123";
        root.Q<Button>("sign-in").Click();
        Assert.Equal("Nume: 2–24 caractere, litere, cifre, . _ -", root.Q<Label>("auth-status").text);

        var name = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
        root.Q<Button>("switch-auth").Click();
        root.Q<TextField>("username").value = name;
        root.Q<TextField>("confirm").value = "secret123";
        root.Q<Button>("sign-in").Click();
        RunUntil(() => launcher.Ready);
        root.Q<Button>("play").Click();
        var log = Path.Combine(data, "NomadRanger", "versions", File.ReadAllText(Path.Combine(data, "NomadRanger", "current.txt")), "RangerClient.log");
        RunUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("invertY"));
        Assert.Matches("^user=" + name + " ticket=[0-9A-F]{64} invertY=0", File.ReadAllText(log));
        Assert.Equal("Register", root.Q<Label>("auth-title").text);
        Assert.False(launcher.Ready);
        UnityEngine.Object.Destroy(launcher.gameObject);
    }
}
