// Stand-in for the game's Steamworks.NET: its callback dispatcher and the registered callbacks and
// call results that the plug-in's own dispatch hands on to. The game's RunFrame reads the same
// manual-dispatch pipe of steam_api64 (stubs/native) and runs what the game registered.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public abstract class Callback
    {
        public abstract void OnRunCallback(IntPtr param);
    }

    public abstract class CallResult
    {
        public abstract void OnRunCallResult(IntPtr param, bool failed, ulong hSteamAPICall);

        public abstract void SetUnregistered();
    }

    public static class CallbackDispatcher
    {
        private const string Dll = "steam_api64";
        private const int CallCompleted = 703;

        /// <summary>The game's call results by call handle, and its callbacks by callback id.</summary>
        public static Dictionary<ulong, List<CallResult>> m_registeredCallResults = new();
        public static Dictionary<int, List<Callback>> m_registeredCallbacks = new();

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct CallbackMsg { public int user; public int callback; public IntPtr param; public int size; }

        [DllImport(Dll)] private static extern int SteamAPI_GetHSteamPipe();
        [DllImport(Dll)] private static extern void SteamAPI_ManualDispatch_RunFrame(int pipe);
        [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ManualDispatch_GetNextCallback(int pipe, out CallbackMsg msg);
        [DllImport(Dll)] private static extern void SteamAPI_ManualDispatch_FreeLastCallback(int pipe);
        [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SteamAPI_ManualDispatch_GetAPICallResult(int pipe, ulong call, IntPtr result, int size, int callbackId, [MarshalAs(UnmanagedType.I1)] out bool failed);

        /// <summary>Pumps Steam once a frame: each waiting callback goes to the game's registered
        /// callbacks, each finished call to its registered call results.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunFrame(bool isGameServer)
        {
            int pipe;
            try { pipe = SteamAPI_GetHSteamPipe(); }
            catch (DllNotFoundException) { return; }
            if (pipe == 0) return;
            SteamAPI_ManualDispatch_RunFrame(pipe);
            while (SteamAPI_ManualDispatch_GetNextCallback(pipe, out var m))
            {
                try
                {
                    if (m.callback == CallCompleted) RunCallResult(pipe, m.param);
                    else if (m_registeredCallbacks.TryGetValue(m.callback, out var list))
                        foreach (var cb in list.ToArray()) cb.OnRunCallback(m.param);
                }
                finally { SteamAPI_ManualDispatch_FreeLastCallback(pipe); }
            }
        }

        private static void RunCallResult(int pipe, IntPtr p)
        {
            var call = (ulong)Marshal.ReadInt64(p, 0);
            int id = Marshal.ReadInt32(p, 8), size = Marshal.ReadInt32(p, 12);
            if (!m_registeredCallResults.Remove(call, out var list)) return;
            var buf = Marshal.AllocHGlobal(Math.Max(size, 1));
            try
            {
                if (!SteamAPI_ManualDispatch_GetAPICallResult(pipe, call, buf, size, id, out var failed)) return;
                foreach (var c in list) { c.OnRunCallResult(buf, failed, call); c.SetUnregistered(); }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
    }
}
