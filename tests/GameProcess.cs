/*
 * Starts Example.dll under dotnet in a fresh game folder under World.Folder, with a config that
 * turns the dev commands on, followed by the caller's sections, and with the given save files.
 * Standard output and error go into one log under a lock. Tests poll that log with WaitFor and
 * drive the game by writing its per-process command file, or its standard input through Play.
 * Dispose asks the game to quit and kills it after 5 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace PapersCoop.Tests;

/// <summary>An example game in its own process and game folder, driven by its command file.</summary>
public sealed class GameProcess : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();
    public readonly string Folder, Name;

    public GameProcess(string name, string config, params (string name, string text)[] saves)
        : this(name, config, saves, System.Array.Empty<string>(), new()) { }

    /// <summary>A game with extra arguments and environment, such as a Steam user's.</summary>
    public GameProcess(string name, string config, (string name, string text)[] saves, string[] args, System.Collections.Generic.Dictionary<string, string> env)
    {
        Name = name;
        Folder = Path.Combine(World.Folder, name);
        // Deleting an earlier run's folder keeps its saves, config and command files out of this
        // game.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        Directory.CreateDirectory(Path.Combine(Folder, "saves"));
        // The file is named after the plug-in's Guid; the caller's config comes after the [Dev]
        // section.
        File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Dev]\nCommands = true\n" + config);
        foreach (var s in saves) File.WriteAllText(Path.Combine(Folder, "saves", s.name + ".sav"), s.text);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(Folder);
        foreach (var a in args) start.ArgumentList.Add(a);
        // The child gets a fixed locale, whatever the test machine's is, and the caller's env
        // entries may still override it.
        start.Environment["LC_ALL"] = "en_US.UTF-8";
        foreach (var e in env) start.Environment[e.Key] = e.Value;
        process = Process.Start(start)!;
        // Both streams append whole lines under the lock that Log takes, so lines from the two
        // interleave but are never split.
        process.OutputDataReceived += (_, e) => { lock (output) output.Append(e.Data).Append('\n'); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.Append(e.Data).Append('\n'); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The constructor returns only once the game has printed "pid ", so it is running before
        // the first Commands or WaitFor.
        WaitFor("pid ");
    }

    public string Log { get { lock (output) return output.ToString(); } }

    /// <summary>Waits for the text in the log and returns the log from there on.</summary>
    public string WaitFor(string text, double seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            var log = Log;
            int at = log.IndexOf(text, StringComparison.Ordinal);
            // The first match is returned, so waiting again for the same text finds the same
            // occurrence; tests wait for longer or later text to move on.
            if (at >= 0) return log[at..];
            Thread.Sleep(50);
        }
        // On timeout the whole log goes into the failure message.
        throw new Xunit.Sdk.XunitException("no '" + text + "' in:\n" + Log);
    }

    /// <summary>Plays lines of standard input, as the player does.</summary>
    public void Play(params string[] lines) { foreach (var l in lines) process.StandardInput.WriteLine(l); }

    /// <summary>
    /// The file name carries the process id, which is how this game's commands are addressed.
    /// </summary>
    public void Commands(params string[] lines)
        => File.WriteAllLines(Path.Combine(Folder, "BepInEx", "paperscoop_cmd_" + process.Id + ".txt"), lines);

    public void Dispose()
    {
        // Writing "quit" can throw IOException if the game has already exited; that case is
        // ignored, and a game that outlives 5 seconds is killed.
        try { process.StandardInput.WriteLine("quit"); process.StandardInput.Close(); } catch (IOException) { }
        if (!process.WaitForExit(5000)) process.Kill();
    }
}
