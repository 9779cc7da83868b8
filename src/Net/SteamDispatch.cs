using System.Runtime.InteropServices;
using HarmonyLib;
using Steamworks;

namespace PapersCoop.Net;

// The game's RunFrame is replaced by manual dispatch: callbacks are read off the pipe here, results of
// our own calls are told apart from the game's by call handle, and everything else goes to the game's
// own registry.
internal static class SteamDispatch
{
    const string Dll = "steam_api64";
    /// <summary>
    /// Completion messages with this id carry a record read in CallResult: call handle at offset 0,
    /// callback id at 8, result size at 12.
    /// </summary>
    const int CallCompleted = 703;

    /// <summary>
    /// Must match the native message layout. With Pack = 8 the fields sit at offsets 0, 4, 8 and
    /// 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    struct CallbackMsg
    {
        public int user;
        public int callback;
        public nint param;
        public int size;
    }

    [DllImport(Dll)] static extern int   SteamAPI_GetHSteamPipe();
    [DllImport(Dll)] static extern void  SteamAPI_ManualDispatch_RunFrame(int pipe);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool  SteamAPI_ManualDispatch_GetNextCallback(int pipe, out CallbackMsg msg);
    [DllImport(Dll)] static extern void  SteamAPI_ManualDispatch_FreeLastCallback(int pipe);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool  SteamAPI_ManualDispatch_GetAPICallResult(int pipe, ulong call, nint result, int size, int callbackId, [MarshalAs(UnmanagedType.I1)] out bool failed);

    /// <summary>
    /// Never reset, so after one exception the game's own RunFrame runs for the rest of the
    /// process.
    /// </summary>
    static bool failedOnce;

    [HarmonyPatch(typeof(CallbackDispatcher), nameof(CallbackDispatcher.RunFrame))]
    static class Replace
    {
        private static bool Prefix(bool isGameServer)
        {
            // Returning true lets the game's original RunFrame run.
            if (isGameServer || failedOnce) return true;   // the game's own server pump, if anyone ever uses one
            // Returning false skips the original. Active is set only after a frame was dispatched
            // without an exception.
            try { RunFrame(); Active = true; return false; }
            catch (System.Exception ex)
            {
                failedOnce = true;
                Plugin.L.LogError("[Steam] own dispatch failed, back to the game's: " + ex);
                return true;
            }
        }
    }

    // our own calls -- handled here, never touched by the game's routing
    static readonly System.Collections.Generic.HashSet<ulong> ours = new System.Collections.Generic.HashSet<ulong>();
    static readonly System.Collections.Generic.Dictionary<ulong, byte[]> results = new System.Collections.Generic.Dictionary<ulong, byte[]>();

    // every callback other than a call result is offered here before the game's registry sees it
    public static event System.Action<int, nint, int> OnCallback;

    public static bool Active { get; private set; }
    /// <summary>
    /// A zero handle is never recorded. Adding the same handle twice is harmless.
    /// </summary>
    public static void Expect(ulong call) { if (call != 0) ours.Add(call); }
    /// <summary>
    /// Null while pending or unknown, and an empty array when the call failed. The result leaves
    /// with its handle, so a second take gives null.
    /// </summary>
    public static byte[] TakeResult(ulong call)
    {
        if (!results.TryGetValue(call, out var r)) return null;
        results.Remove(call);
        ours.Remove(call);
        return r;
    }

    private static void RunFrame()
    {
        var pipe = SteamAPI_GetHSteamPipe();
        // Without a pipe there is nothing to read.
        if (pipe == 0) return;
        // Runs before the read loop so this frame's callbacks are already queued.
        SteamAPI_ManualDispatch_RunFrame(pipe);
        while (SteamAPI_ManualDispatch_GetNextCallback(pipe, out var m))
        {
            try
            {
                if (m.callback == CallCompleted) CallResult(pipe, m.param);
                else
                {
                    // Subscriber exceptions are caught here so the game's callbacks still run.
                    try { OnCallback?.Invoke(m.callback, m.param, m.size); }
                    catch (System.Exception ex) { Plugin.L.LogError("[Steam] callback " + m.callback + ": " + ex); }
                    GameCallbacks(m.callback, m.param);
                }
            }
            catch (System.Exception ex) { Plugin.L.LogError("[Steam] dispatching " + m.callback + ": " + ex); }
            finally { SteamAPI_ManualDispatch_FreeLastCallback(pipe); }   // once, at the end -- never inside
        }
    }

    // a result of a call we made is parked for TakeResult; anything else is a call the game
    // registered itself and is handed to the game's registered call results
    private static void CallResult(int pipe, nint p)
    {
        var call = (ulong)Marshal.ReadInt64(p, 0);
        var callbackId = Marshal.ReadInt32(p, 8);
        var size = Marshal.ReadInt32(p, 12);
        // At least one byte, so a zero-size result still gets a buffer.
        var buf = Marshal.AllocHGlobal(System.Math.Max(size, 1));
        try
        {
            if (!SteamAPI_ManualDispatch_GetAPICallResult(pipe, call, buf, size, callbackId, out var failed)) return;

            if (ours.Contains(call))
            {
                // A failed call parks an empty array rather than nothing, so the poller sees it
                // finish.
                var r = new byte[failed ? 0 : size];
                if (!failed) Marshal.Copy(buf, r, 0, size);
                results[call] = r;
                return;
            }

            var map = Steamworks.CallbackDispatcher.m_registeredCallResults;
            if (map == null || !map.ContainsKey(call)) return;
            var list = map[call];
            // Removed before the results run, so each registered call result fires at most once
            // per handle.
            map.Remove(call);
            for (var i = 0; i < list.Count; i++)
            {
                var c = list[i];
                // One throwing result doesn't stop the rest, but that one is not marked
                // unregistered.
                try { c.OnRunCallResult(buf, failed, call); c.SetUnregistered(); }
                catch (System.Exception ex) { Plugin.L.LogError("[Steam] game call result " + callbackId + ": " + ex); }
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // the game's own callbacks, run from a copy of the list in registration order
    private static void GameCallbacks(int id, nint param)
    {
        var map = Steamworks.CallbackDispatcher.m_registeredCallbacks;
        if (map == null || !map.ContainsKey(id)) return;
        var list = map[id];
        // Iterating a copy keeps registrations made during a callback from changing the list being
        // walked.
        var copy = new System.Collections.Generic.List<Steamworks.Callback>();
        for (var i = 0; i < list.Count; i++) copy.Add(list[i]);
        foreach (var cb in copy)
        {
            try { cb.OnRunCallback(param); }
            catch (System.Exception ex) { Plugin.L.LogError("[Steam] game callback " + id + ": " + ex); }
        }
    }
}
