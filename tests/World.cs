using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using PapersCoop.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PapersCoop.Tests;

/// <summary>One game per test process, booted by the example as a user starts it: the plug-in is
/// static and patches the game once. Its log is kept for the tests to read.</summary>
public sealed class World
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "paperscoop-tests-" + Environment.ProcessId);
    private static readonly StringWriter log = new();
    public static HostUnity Host = null!;

    public World()
    {
        if (Host != null) return;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"),
            "[Dev]\nCommands = true\n\n[Network]\n# test port\nUdpPort = 27111\nJoinAddress = 127.0.0.1\n");
        Console.SetOut(TextWriter.Synchronized(log));
        Host = Program.Boot(Folder);
    }

    public static Game Game => Host.game.TryCast<Game>()!;

    /// <summary>Everything logged since the given mark (a length of the log).</summary>
    public static string Log(int since = 0) { lock (log) return log.ToString()[since..]; }
    public static int Mark() { lock (log) return log.ToString().Length; }

    /// <summary>Runs frames at about 60 a second until the condition holds; false after the time.</summary>
    public static bool RunUntil(Func<bool> done, double seconds = 5)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Program.Frame(1f / 60);
            Thread.Sleep(15);
        }
        return true;
    }

    public static void Run(double seconds) => RunUntil(() => false, seconds);

    /// <summary>Writes the lines to this process's command file and runs frames until they have run.</summary>
    public static string Commands(params string[] lines)
    {
        int mark = Mark();
        string path = Path.Combine(Folder, "BepInEx", "paperscoop_cmd_" + Environment.ProcessId + ".txt");
        File.WriteAllLines(path, lines);
        Assert.True(RunUntil(() => !File.Exists(path) && Log(mark).Contains("> " + lines[^1].Trim() + "\n")), "commands did not run");
        Program.Frame(1f / 60);
        return Log(mark);
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<World> { }
