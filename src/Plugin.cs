/*
 * Lets test command files drive the game's pointers and start, stop or inspect co-op sessions.
 * Load sets the logger and config entries, initialises each subsystem, registers extra dev
 * commands and applies the Harmony patches last. Pointers keeps a table of forced pointer slots
 * filled by the "p" and "poff" commands. It offers slot 0, or else the wander walk, to lockstep as
 * test input. A prefix on the game's input update then either applies the lockstep tick's input or
 * writes the forced slots into the host pointer array.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using PapersCoop.Coop;
using PapersCoop.Net;
using UnityEngine;

namespace PapersCoop;

[BepInPlugin(Guid, "Papers Please Coop", Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "welteren.papersplease.coop";
    public const string Version = "0.1.2";

    /// <summary>
    /// Set at the start of Load; until then it is null despite the non-null type.
    /// </summary>
    public static ManualLogSource L = null!;
    public static ConfigEntry<bool> CfgDev = null!;
    public static ConfigEntry<int> CfgUdpPort = null!;
    public static ConfigEntry<string> CfgJoinAddress = null!;

    public override void Load()
    {
        L = Log;
        // Dev.Tick returns at once while this is false, so command files are neither read nor
        // deleted.
        CfgDev = Config.Bind("Dev", "Commands", false, "Run test commands from BepInEx/paperscoop_cmd[_<pid>].txt");
        CfgUdpPort = Config.Bind("Network", "UdpPort", 27044, "UDP port for direct (by IP) games");
        CfgJoinAddress = Config.Bind("Network", "JoinAddress", "", "Address for \"join by IP\" in the co-op menu (the host's IP)");

        L.LogInfo("Papers Please Coop " + Version + " loaded");
        Dev.Init();
        Pointers.Init();
        Session.Init();
        SteamLobby.Init();
        Sync.Init();
        Lockstep.Init();
        Overlay.Init();

        // The rate is derived from the smoothed frame time; for example 0.0166 s gives 1 / 0.0166
        // ≈ 60, printed as "60".
        Dev.Register("fps", _ => L.LogInfo("[fps] " + (1 / Time.smoothDeltaTime).ToString("F0")
            + " runInBackground=" + Application.runInBackground + " target=" + Application.targetFrameRate
            + " vsync=" + QualitySettings.vSyncCount));
        // With no argument the configured UDP port is used.
        Dev.Register("host", a => Session.HostUdp(a.Length > 1 ? int.Parse(a[1]) : CfgUdpPort.Value));
        // The address defaults to the local machine and the port to the configured one, so "join"
        // alone connects to a host on the same PC.
        Dev.Register("join", a => Session.JoinUdp(a.Length > 1 ? a[1] : "127.0.0.1", a.Length > 2 ? int.Parse(a[2]) : CfgUdpPort.Value));
        // The same lobby the "host for friends" menu button creates.
        Dev.Register("hoststeam", a => Session.HostSteam(SteamFlat.LobbyFriendsOnly));
        Dev.Register("joinsteam", a => Session.JoinSteam(ulong.Parse(a[1])));
        Dev.Register("lobbies", _ => SteamLobby.Refresh());
        // Arguments are latency, jitter and loss percent. Leaving out the optional ones sets them
        // to 0, so "lag 100" also clears any earlier jitter and loss.
        Dev.Register("lag", a => { UdpTransport.SimLatencyMs = float.Parse(a[1]); UdpTransport.SimJitterMs = a.Length > 2 ? float.Parse(a[2]) : 0; UdpTransport.SimLossPercent = a.Length > 3 ? float.Parse(a[3]) : 0; });
        Dev.Register("stop", _ => Session.Stop("user"));
        Dev.Register("status", _ => L.LogInfo("[status] " + Session.Current + " connected=" + Session.Connected
            + " '" + Session.Status + "' rtt=" + (int)(Session.Rtt * 1000) + "ms lockstep " + Lockstep.Describe()
            + " hash=" + Lockstep.StateHash().ToString("x8") + " " + Lockstep.StateText()));

        // Runs after every Init call and after L is assigned, so patched methods that log through
        // L find it set.
        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
    }
}

/// <summary>Test commands that force the game's host pointer slots:
/// <list type="bullet">
/// <item><c>p &lt;i&gt; &lt;x&gt; &lt;y&gt; [down]</c> - holds pointer i at world position x/y, pressed with "down".</item>
/// <item><c>poff &lt;i&gt;</c> - releases pointer i back to live input.</item>
/// <item><c>plog [off]</c> - logs the host pointers once per second.</item>
/// </list></summary>
internal static class Pointers
{
    /// <summary>
    /// Coordinates are held as doubles to match the game's PointData fields they are copied into.
    /// </summary>
    private struct Forced { public double x, y; public bool down; }
    private static readonly Dictionary<int, Forced> forced = new();
    public static bool LogPointers;
    private static float nextLog;

    public static void Init()
    {
        Dev.Register("p", a =>
        {
            // The press is set only when a fifth token is exactly "down". For example "p 1 100 200
            // down" holds slot 1 at (100, 200), pressed.
            forced[int.Parse(a[1])] = new Forced { x = D(a[2]), y = D(a[3]), down = a.Length > 4 && a[4] == "down" };
        });
        Dev.Register("poff", a => forced.Remove(int.Parse(a[1])));
        // A bare "plog" turns logging on; only "plog off" turns it off, and any other word also
        // turns it on.
        Dev.Register("plog", a => LogPointers = a.Length < 2 || a[1] != "off");
        // test input of pointer 0 for the lockstep tick: a forced slot, else the wander walk
        Lockstep.TestInput = () => forced.TryGetValue(0, out var f) ? new Lockstep.In { x = (float)f.x, y = (float)f.y, down = f.down } : Dev.Wander();
    }

    /// <summary>Runs before the game's input update: while lockstep is active it
    /// applies the tick's input, otherwise the forced pointers are written into the
    /// host state. With "plog" the host pointers are logged once per second.</summary>
    [HarmonyPatch(typeof(app.ent.Input), nameof(app.ent.Input.update))]
    private static class BeforeInput
    {
        private static void Prefix(app.ent.Input __instance, app.ent.HostState hostState)
        {
            var arr = hostState?.hostPointers;
            if (arr == null) return;
            // While lockstep is active the forced table is not written here, but slot 0 still
            // reaches the game through TestInput.
            if (Lockstep.Active) Lockstep.Apply(hostState);                     // canonical input (incl. virtual keys)
            else foreach (var kv in forced) Force(arr, kv.Key, kv.Value);
            if (LogPointers && Time.realtimeSinceStartup >= nextLog)
            {
                nextLog = Time.realtimeSinceStartup + 1f;
                // The value -1 marks a missing key or game pointer array.
                string s = "[Pointers] keys=" + (hostState.keyDowns?.length ?? -1) + " count=" + app.ent.Input.POINTER_COUNT
                    + " game=" + (__instance.pointers?.length ?? -1) + " host=" + arr.length + ":";
                for (int i = 0; i < arr.length; i++)
                {
                    var d = arr.__a[i]?.TryCast<app.ent.HostPointer>();
                    // Each slot prints as, for example, " #0v(120,45)": v for pressed, ^ for
                    // released, and "-" when it has no world position.
                    s += d == null ? " null" : " #" + d.id + (d.down ? "v" : "^")
                        + (d.worldPos != null ? "(" + d.worldPos.x.ToString("F0") + "," + d.worldPos.y.ToString("F0") + ")" : "-");
                }
                Plugin.L.LogInfo(s);
            }
        }
    }

    private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    private static void Force(global::Array arr, int id, Forced f)
    {
        // An id past the array's end is ignored without a message.
        if (id >= arr.length) return;
        var hp = arr.__a[id]?.TryCast<app.ent.HostPointer>();
        // An empty slot is filled with a new HostPointer that carries the same id.
        if (hp == null) { hp = new app.ent.HostPointer(id); arr.__a[id] = hp; }
        hp.down = f.down;
        // An existing PointData is updated in place rather than replaced.
        if (hp.worldPos == null) hp.worldPos = new app.vis.PointData(f.x, f.y);
        else { hp.worldPos.x = f.x; hp.worldPos.y = f.y; }
    }
}
