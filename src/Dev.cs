using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using PapersCoop.Coop;
using UnityEngine;

namespace PapersCoop;

internal static class Dev
{
    private static readonly Dictionary<string, Action<string[]>> commands = new();
    private static readonly List<string> queued = new();
    // Random-walk position and target of the "wander" test pointer (local pixels)
    private static float wx = 300, wy = 200, wtx = 300, wty = 200;

    public static void Register(string name, Action<string[]> run) => commands[name] = run;

    /// <summary>While a "wander" command runs, pointer 0 moves slowly toward random
    /// targets and now and then holds a press for a while.</summary>
    public static Lockstep.In? Wander()
    {
        if (Time.realtimeSinceStartup >= wanderUntil || wanderRand == null) return null;
        if (Math.Abs(wx - wtx) < 3 && Math.Abs(wy - wty) < 3)
        {
            // Next excludes the upper bound, so targets span x 60 to 559 and y 20 to 314.
            wtx = wanderRand.Next(60, 560); wty = wanderRand.Next(20, 315);
            if (wanderRand.Next(3) == 0) wDown = wanderRand.Next(5, 60);   // hovering a while
        }
        float step = 4 + (float)wanderRand.NextDouble() * (wanderRand.Next(10) == 0 ? 40 : 8);
        // Min clamps the step to the distance left, so the walk lands on the target instead of
        // overshooting it: 2 px left with a step of 7 moves 2.
        wx += Math.Sign(wtx - wx) * Math.Min(step, Math.Abs(wtx - wx));
        wy += Math.Sign(wty - wy) * Math.Min(step, Math.Abs(wty - wy));
        // The press lasts wDown - 1 calls, so a draw of 5 gives 4 pressed calls.
        if (wDown > 0) wDown--;
        return new Lockstep.In { x = wx, y = wy, down = wDown > 0 };
    }

    private static float wanderUntil, waitUntil;
    private static System.Random? wanderRand;
    private static int wDown;
    private static float nextCheck;   // scan for commands once per 250 ms

    public static void Init()
    {
        Register("log", a => Plugin.L.LogInfo("[cmd] " + string.Join(" ", a)));
        // capture the screen to a file (default BepInEx/shot.png)
        Register("shot", a => ScreenCapture.CaptureScreenshot(a.Length > 1 ? a[1]
            : Path.Combine(BepInEx.Paths.BepInExRootPath, "shot.png")));
        Register("wander", a =>
        {
            // The seed defaults to 1, but the walk resumes from wherever the previous one stopped.
            wanderUntil = Time.realtimeSinceStartup + float.Parse(a[1], CultureInfo.InvariantCulture);
            wanderRand = new System.Random(a.Length > 2 ? int.Parse(a[2]) : 1);
        });
        Register("wait", a => waitUntil = Time.realtimeSinceStartup + float.Parse(a[1], CultureInfo.InvariantCulture));
    }

    /// <summary>Reads command files so a script can drive a game without the menu:
    /// <c>BepInEx/paperscoop_cmd_&lt;pid&gt;.txt</c> for this process, then the shared
    /// <c>BepInEx/paperscoop_cmd.txt</c>. Files are deleted on read; queued lines
    /// run until a "wait" holds the rest.</summary>
    public static void Tick()
    {
        if (!Plugin.CfgDev.Value) return;
        float now = Time.realtimeSinceStartup;
        if (now >= nextCheck)
        {
            nextCheck = now + 0.25f;
            // The per-process file is read first, so its lines queue ahead of shared lines read in
            // the same round.
            Read(Path.Combine(BepInEx.Paths.BepInExRootPath,
                "paperscoop_cmd_" + Process.GetCurrentProcess().Id + ".txt"));
            Read(Path.Combine(BepInEx.Paths.BepInExRootPath, "paperscoop_cmd.txt"));
        }
        // "wait N" holds the rest of the queue without losing lines
        while (queued.Count > 0 && now >= waitUntil)
        {
            var line = queued[0];
            queued.RemoveAt(0);
            Run(line);
        }
    }

    private static void Read(string path)
    {
        if (!File.Exists(path)) return;
        string[] lines;
        // Deleting right after reading makes each line run once. If the delete throws, nothing is
        // queued and the file is read again next round.
        try { lines = File.ReadAllLines(path); File.Delete(path); }
        catch { return; }   // another instance grabbed it - skip our lines this round
        foreach (var raw in lines)
        {
            var l = raw.Trim().TrimStart('\uFEFF');
            if (l.Length > 0 && !l.StartsWith("#")) queued.Add(l);
        }
    }

    private static void Run(string line)
    {
        Plugin.L.LogInfo("> " + line);
        // Queued lines are non-empty after trimming, so p[0] exists. Only spaces separate
        // arguments.
        var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (!commands.TryGetValue(p[0], out var run)) { Plugin.L.LogWarning("unknown command " + p[0]); return; }
        try { run(p); }
        catch (Exception e) { Plugin.L.LogError(line + ": " + e); }
    }
}
