using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace PapersCoop.Example;

/// <summary>Does the host's part: loads the plug-in as BepInEx does, boots the game stand-in and
/// runs Unity's frame loop at about 60 frames a second. Standard input plays the player:
/// <c>click &lt;button id&gt;</c>, <c>key</c>, <c>mouse &lt;x&gt; &lt;y&gt; [down]</c>, <c>quit</c>.</summary>
public static class Program
{
    private const float FrameTime = 1f / 60;
    private static HostUnity host = null!;
    private static string shownMenu = "";

    public static int Main(string[] args)
    {
        // the first argument is the game folder; the rest (such as "+connect_lobby <id>") is the plug-in's
        string folder = args.Length > 0 && !args[0].StartsWith("+") ? args[0] : "game";
        Boot(folder);
        var lines = new BlockingCollection<string>();
        // The background reader lets the process exit while ReadLine blocks; at end of input it
        // queues "quit", so the loop stops.
        new Thread(() => { string? l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.Add("quit"); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            while (lines.TryTake(out var line))
                if (!Play(line)) return 0;
            double now = clock.Elapsed.TotalSeconds;
            // Delta is real time since the previous frame's start; the clock starts after Boot, so
            // loading time stays out of the first delta.
            Frame((float)(now - last));
            last = now;
            PrintMenu();
            // Sleeps until 1/60 s after this frame began: a frame taking 5 ms waits about 11.7 ms,
            // and an overlong frame does not sleep.
            double wait = last + FrameTime - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
    }

    /// <summary>Loads the plug-in from folder/BepInEx and builds the game on folder/saves.</summary>
    public static HostUnity Boot(string folder)
    {
        // Must come before new Plugin(), because the BasePlugin constructor builds the config path
        // from this root.
        Paths.BepInExRootPath = Path.GetFullPath(Path.Combine(folder, "BepInEx"));
        new Plugin().Load();
        Console.WriteLine("pid " + Environment.ProcessId);
        host = new GameObject("HostUnity").AddComponent<HostUnity>();
        host.platformDisk = new HostUnity.UnityPlatformDisk(Path.GetFullPath(Path.Combine(folder, "saves")));
        // A null seed gives a random game; the full command line goes along so the plug-in can
        // read its own arguments.
        host.gameParams = new GameParams(new app.plat.Platform(host.platformDisk, host.platformAudio), Environment.CommandLine, null, null, null);
        host.game = new IGame(new Game(host.gameParams).Pointer);
        host.input = new app.ent.Input(new app.vis.Rect(0, 0, Game.WIDTH, Game.HEIGHT));
        return host;
    }

    /// <summary>One of Unity's frames: Update, then LateUpdate, on every component.</summary>
    public static void Frame(float delta)
    {
        Time.unscaledDeltaTime = delta;
        // Smooths with factor 0.2: from 0 with a delta of 0.016 it becomes 0.0032.
        Time.smoothDeltaTime += (delta - Time.smoothDeltaTime) * 0.2f;
        // A component created during Update is not in this array, so its first call comes next
        // frame.
        var all = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
        foreach (var c in all) Call(c, "Update");
        foreach (var c in all) Call(c, "LateUpdate");
        UnityEngine.Input.anyKeyDown = false;
        UnityEngine.Input.mousePressed = false;
    }

    private static void Call(MonoBehaviour c, string name)
    {
        // A component without the method is skipped; an exception inside it is printed and the
        // frame goes on.
        try { c.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null); }
        catch (TargetInvocationException e) { Console.WriteLine("[Unity] " + c.GetType().Name + "." + name + ": " + e.InnerException); }
    }

    /// <summary>Plays one line of standard input; false on quit.</summary>
    public static bool Play(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (a.Length > 0 ? a[0] : "")
        {
            case "quit": return false;
            case "key": UnityEngine.Input.anyKeyDown = true; break;
            // With fewer than two coordinates this falls to the usage line.
            case "mouse" when a.Length >= 3:
                UnityEngine.Input.mousePosition = new Vector3(float.Parse(a[1], CultureInfo.InvariantCulture), float.Parse(a[2], CultureInfo.InvariantCulture), 0);
                // The button stays held until a later mouse line without "down".
                UnityEngine.Input.mouseHeld = a.Length > 3 && a[3] == "down";
                break;
            case "click" when a.Length >= 2:
                var b = Shown(a[1]);
                if (b == null) { Console.WriteLine("no button " + a[1]); break; }
                UnityEngine.Input.mousePressed = true;
                // Bypasses the pointer position; the menu still ignores inactive, disabled or
                // detached buttons.
                b.parent.TryCast<play.screen.Menu>()!.onButtonClick(b);
                break;
            default: Console.WriteLine("? click <id> | key | mouse <x> <y> [down] | quit"); break;
        }
        return true;
    }

    /// <summary>The shown button with that id, or with id null the text of every shown button.</summary>
    public static play.ui.Button? Shown(string? id, System.Text.StringBuilder? list = null)
    {
        // Off the title screen nothing is shown, so during the flash a click reports no button.
        var title = host.game.TryCast<Game>()!.gameScreen as play.screen.TitleScreen;
        if (title == null) return null;
        foreach (var v in title.container.children)
        {
            if (v is not play.screen.Menu m) continue;
            for (int i = 0; i < m.centerButtons.length; i++)
            {
                var b = m.centerButtons.__a[i]!.TryCast<play.ui.Button>()!;
                if (!b.active || b.parent != m) continue;
                if (b.id == id) return b;
                list?.Append("  ").Append(b.id).Append("  ").Append(b.text.text).Append(b.enabled ? "" : "  (disabled)").Append('\n');
            }
        }
        return null;
    }

    private static void PrintMenu()
    {
        var list = new System.Text.StringBuilder();
        Shown(null, list);
        var text = list.ToString();
        // The text starts empty, so nothing prints until the title menu appears, then only on
        // changes.
        if (text == shownMenu) return;
        shownMenu = text;
        Console.Write("menu:\n" + text);
    }
}
