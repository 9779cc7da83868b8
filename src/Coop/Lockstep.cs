using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PapersCoop.Net;
using play;

namespace PapersCoop.Coop
{
    // Deterministic lockstep for co-op (prototype-level: no resync, no desync
    // recovery; desyncs are only detected and logged). Local inputs are scheduled Delay
    // frames ahead, exchanged with the partner, and written into the host's pointer and
    // key state before each fixed 60 Hz step of HostUnity.Update.
    internal static class Lockstep
    {
        /// <summary>
        /// One player's input for one frame. It is sent as two floats, a bool and a 64-bit mask,
        /// and the same values are applied on both machines.
        /// </summary>
        public struct In
        {
            public float x, y;
            public bool down;     // pointer down
            public ulong keys;   // bitmask of keyDowns (0..63)
        }
        // Scheduled inputs per player, keyed by frame.
        static readonly Dictionary<int, In>[] inputs = { new Dictionary<int, In>(), new Dictionary<int, In>() };
        /// <summary>
        /// Frames between sampling an input and applying it. AdaptDelay moves it by one step at a
        /// time and then raises it to at least RTT/2 + 1 frame.
        /// </summary>
        public static int Delay {get; private set;} = StartDelay;  // value in use now; adjusted by AdaptDelay
        const int StartDelay = 4;   // initial input delay in frames
        const int MinDelay = 3;
        const int MaxDelay = 15;   // ~0.25 s
        static int lastScheduled;
        static float nextDelayCheck;
        public static Lockstep.In LocalHand;

        static int theirFrame = -1;

        public static bool Active {get; private set;}
        public static int Frame {get; private set;}
        public static int Stalls {get; private set;}
        public static bool Waiting {get; private set;}

        const int HashEvery = 60;   // send hash every second
        const int MaxResend = 40;   // each packet contains every scheduled input from the peer's
                                    // watermark on, up to this many frames.
        public static int Me => Session.IsHost ? 0 : 1;
        static int Them => 1 - Me;
        // Newest frame the partner has sent input for.
        static int theirNewest;
        public static int Desyncs {get; private set;}
        public static int FirstDesync {get; private set;} = -1;

        static int theirNeed;        // first frame the partner still needs from us
        static float theirFrameAt;
        static int theirAdvantage;   // partner's reported frame gap
        /// <summary>
        /// Halving cancels transit lag. Our gap reads d + lag and theirs reads -d + lag. With Frame
        /// 100, theirFrame 90 and theirAdvantage 4, the result is (100 - 90 - 4) * 0.5 = 3.
        /// </summary>
        public static float Advantage()   // >0: we are ahead of the partner
        {
            if(theirFrame < 0) return 0;                        // nothing heard yet
            return (Frame - theirFrame - theirAdvantage) * 0.5f;
        }

        // ---- Fixed step clock ----
        const float Step = 1f / 60;
        static float acc;
        static bool catchUp;
        static MethodInfo updateMethod;
        static HostUnity host;

        // Dev screenshots: frame → path.
        public static readonly Dictionary<int, string> shotAt = new Dictionary<int, string>();

        public static void Init()
        {
            Dev.Register("shotat", a =>
            {
                // `shotat +N PATH` is relative to the current frame.
                shotAt[int.Parse(a[1]) + (a[1].StartsWith("+") ? Frame : 0)] = a[2];
            });
            Dev.Register("frame", a => Plugin.L.LogInfo("[frame] " + Frame));
            Session.On(Proto.MsgInput, OnInput);
            Session.On(Proto.MsgHash, OnHash);
        }

        public static void Start()
        {
            inputs[0].Clear(); inputs[1].Clear(); myHashes.Clear(); theirHashes.Clear();
            Delay = StartDelay;
            // Frames 0..Delay-1 are pre-filled so Ready holds from frame 0. Apply then schedules
            // from frame Delay onward.
            for(int i = 0; i < Delay; i++)
            {
                // The first Delay frames have no input on either side.
                inputs[0][i] = default;
                inputs[1][i] = default;
            }
            lastScheduled = Delay - 1;
            // 99 stands for "no report yet", which counts as plenty of slack.
            theirFrame = -1; theirStalls = theirStallsSeen = 0; theirSlack = 99; calm = 0; slackMin = reportSlack = 99;
            theirNewest = 0;
            Frame = 0;
            theirNeed = 0;
            Stalls = 0;
            Desyncs = 0; FirstDesync = -1;
            acc = 0;
            Cursors.Reset();
            app.Clock.fixedFrameDelta = 1.0 / 60;
            // Without this, Unity stops calling Update when the window loses focus, and the
            // partner would stall.
            UnityEngine.Application.runInBackground = true;
            Active = true;
            Plugin.L.LogInfo("[Lockstep] started");
        }

        public static void Stop()
        {
            if(!Active) return;
            Active = false;
            // Back to normal game logic.
            app.Clock.fixedFrameDelta = 0;
            UnityEngine.Cursor.visible = true;
            Plugin.L.LogInfo("[Lockstep] stopped at frame " + Frame);
        }

        static bool Ready => inputs[0].ContainsKey(Frame) && inputs[1].ContainsKey(Frame);

        static int theirStalls, theirStallsSeen;
        static int theirSlack = 99;   // partner's reported slack
        static int slackMin = 99;     // lowest slack this window
        static int reportSlack = 99;  // published in the input packet
        static int calm;              // consecutive comfortable reports not yet acted on

        // Called once per second. Deepens the delay when the partner stalled since the last
        // check, shortens it after two comfortable reports, and never goes below RTT/2 + 1 frame.
        static void AdaptDelay()
        {
            // Each window publishes the lowest slack seen during it, then starts a new window.
            reportSlack = slackMin; slackMin = 99;
            // Rtt is in seconds because it is divided by Step. For example, Rtt 0.08 gives
            // ceil(0.04 * 60) + 1 = 4 frames.
            int rttFloor = Math.Max(MinDelay, (int)Math.Ceiling(Session.Rtt * 0.5f / Step) + 1);
            // Stalls are consumed before the warm-up return, so stalls from warm-up are never
            // acted on later.
            int prevStalls = theirStalls - theirStallsSeen;
            theirStallsSeen = theirStalls;
            // 180 frames is 3 s at 60 Hz.
            if(Frame < 180) return; // connection warm-up
            if(prevStalls > 0)       { Delay = Math.Min(MaxDelay, Delay + 1); calm = 0; }
            else if(theirSlack >= 4) { if(++calm >= 2) { Delay--; calm = 0; } }
            // This floor is applied last, so it also overrides the decrease above.
            if(Delay < rttFloor) Delay = rttFloor;
        }

        // ---- Apply inputs for this frame ----
        static bool stepping;          // current Update call runs a lockstep frame
        // Test hook: a non-null result replaces the sampled local input.
        public static Func<In?> TestInput;

        public static void Apply(app.ent.HostState hs)
        {
            if(!stepping || hs == null) return;
            var ptrs = hs.hostPointers;
            var keys = hs.keyDowns;
            In l = TestInput?.Invoke() ?? Sample(ptrs, keys);
            LocalHand = l;
            // How far past our current frame the partner's input already reaches.
            int slack = theirNewest - Frame;
            if(slack < slackMin) slackMin = slack;
            int add = Frame + Delay;
            // Every frame up to Frame + Delay gets this input, so the gap left by a raised Delay
            // is filled. When Delay drops, add <= lastScheduled and frames already sent are never
            // overwritten.
            for(int f = lastScheduled + 1; f <= add; f++) inputs[Me][f] = l;
            if(add > lastScheduled) lastScheduled = add;
            // Both entries exist because Prefix only sets stepping when Ready holds.
            var a = inputs[0][Frame];
            var b = inputs[1][Frame];
            // Cursors.Step may change both inputs before they reach the host.
            Cursors.Step(ref a, ref b, Host()?.input);
            if(ptrs != null)
            {
                // Pointer 0 is the host player and pointer 1 is the guest, matching Me.
                SetPointer(ptrs, 0, a);
                SetPointer(ptrs, 1, b);
                // Any further pointers are released.
                for(int i = 2; i < ptrs.length; i++)
                {
                    var p = ptrs.__a[i]?.TryCast<app.ent.HostPointer>();
                    if(p != null) p.down = false;
                }
            }
            if(keys != null)
            {
                // A key is down if either player holds it.
                ulong all = a.keys | b.keys;
                for(int i = 0; i < keys.length && i < 64; i++) keys.__a[i] = new Il2CppSystem.Boolean { m_value = (all & (1UL << i)) != 0 }.BoxIl2CppObject();
            }
        }

        static In Sample(global::Array ptrs, global::Array keys)
        {
            var l = new In();
            var p0 = ptrs != null && ptrs.length > 0 ? ptrs.__a[0]?.TryCast<app.ent.HostPointer>() : null;
            if(p0 != null && p0.worldPos != null) { l.x = (float)p0.worldPos.x; l.y = (float)p0.worldPos.y; l.down = p0.down; }
            if(keys != null)
            {
                for(int i = 0; i < keys.length && i < 64; i++)
                {
                    var v = keys.__a[i];
                    if(v != null && v.Unbox<bool>()) l.keys |= 1UL << i;
                }
            }
            return l;
        }

        static void SetPointer(global::Array ptrs, int id, In v)
        {
            if(id >= ptrs.length) return;
            var ptr = ptrs.__a[id]?.TryCast<app.ent.HostPointer>();
            if(ptr == null) { ptr = new app.ent.HostPointer(id); ptrs.__a[id] = ptr; }
            ptr.down = v.down;
            ptr.fromTouch = false;
            if(ptr.worldPos == null) ptr.worldPos = new app.vis.PointData(v.x, v.y);
            else { ptr.worldPos.x = v.x; ptr.worldPos.y = v.y; }
        }

        // ---- Net ----

        /// All of my scheduled inputs from the partner's watermark on, up to MaxResend
        /// entries, sent in one packet every render frame. A lost packet's inputs
        /// ride along in the next one.
        static void SendInputs()
        {
            var mine = inputs[Me];
            int to = lastScheduled;
            // The send starts at the partner's watermark but reaches back no more than MaxResend
            // frames. With lastScheduled 100 and theirNeed 50, frames 61..100 are sent.
            int need = Math.Max(theirNeed, to - MaxResend + 1);
            while(need <= to && !mine.ContainsKey(need)) need++;
            int n = 0;
            // Only a contiguous run is sent. n is at most 40, so it fits in U8.
            for(int f = need; f <= to && mine.ContainsKey(f); f++) n++;
            var w = Session.Begin(Proto.MsgInput);
            w.I32(Frame);
            // My frame minus theirs, clamped.
            w.U16((ushort)(theirFrame < 0 ? 0 : Math.Max(-30000, Math.Min(30000, Frame - theirFrame))));
            w.I32(Stalls);
            w.U8(Math.Max(0, Math.Min(255, reportSlack)));
            // Our watermark, which the partner uses as its next send start.
            w.I32(NeedFrom());
            w.I32(need);
            w.U8(n);
            for(int i = 0; i < n; i++)
            {
                var v = mine[need + i];
                w.F32(v.x); w.F32(v.y);
                w.Bool(v.down);
                w.U64(v.keys);
            }
            Session.Send(w, false);
        }

        // First frame we don't yet hold from the other side.
        static int NeedFrom() { int f = Frame; while(inputs[Them].ContainsKey(f)) f++; return f; }

        static void OnInput(PacketReader r, bool reliable)
        {
            if(!Active) return;
            int f = r.I32();
            // A reordered packet never moves theirFrame back.
            if(f > theirFrame) theirFrame = f;
            theirAdvantage = (short)r.U16();
            theirFrameAt = UnityEngine.Time.realtimeSinceStartup;
            theirStalls = r.I32();
            theirSlack = r.U8();
            // Max keeps the watermark from moving back when packets arrive out of order.
            theirNeed = Math.Max(theirNeed, r.I32());
            int from = r.I32();
            int n = r.U8();
            var theirs = inputs[Them];
            for(int i = 0; i < n; i++)
            {
                var v = new In { x = r.F32(), y = r.F32(), down = r.Bool(), keys = r.U64() };
                int tf = from + i;
                // Frames already stepped are dropped. The first copy wins and later resends are
                // ignored.
                if(tf >= Frame && !theirs.ContainsKey(tf)) theirs[tf] = v;
                // Counts frames we already hold too.
                if(tf > theirNewest) theirNewest = tf;
            }
        }

        // ---- Desync detection ----

        static readonly Dictionary<int, uint> myHashes = new Dictionary<int, uint>();
        static readonly Dictionary<int, uint> theirHashes = new Dictionary<int, uint>();

        static void Hash(int frame)
        {
            uint h = StateHash();
            myHashes[frame] = h;
            var w = Session.Begin(Proto.MsgHash);
            w.I32(frame);
            w.U32(h);
            Session.Send(w, false);
            // Both Hash and OnHash compare, so whichever side arrives second triggers the check.
            Compare(frame);
        }

        static void OnHash(PacketReader r, bool reliable)
        {
            int f = r.I32();
            theirHashes[f] = r.U32();
            Compare(f);
        }

        static void Compare(int f)
        {
            if(!(myHashes.TryGetValue(f, out var a) && theirHashes.TryGetValue(f, out var b))) return;
            // Removing both entries makes each frame compare only once.
            myHashes.Remove(f); theirHashes.Remove(f);
            if(a == b) return;
            Desyncs++;
            if(FirstDesync < 0) FirstDesync = f;
            Plugin.L.LogWarning("[Lockstep] DESYNC at frame " + f + ": " + a.ToString("x8") + " / " + b.ToString("x8") + " " + StateText());
        }

        /// <summary>
        /// One FNV-1a round per 32-bit word rather than per byte. unchecked allows the multiply to
        /// wrap.
        /// </summary>
        static uint Mix(uint h, uint v) { unchecked { h ^= v; h *= 16777619; } return h; }
        /// <summary>
        /// The double's bits are mixed as low word, then high word.
        /// </summary>
        static uint Mix(uint h, double v) { long b = BitConverter.DoubleToInt64Bits(v); return Mix(Mix(h, (uint)b), (uint)(b >> 32)); }
        static uint MixRand(uint h, app.Rand r)
        {
            // A missing Rand still mixes one word, so later fields keep their positions.
            if(r == null) return Mix(h, 0);
            return Mix(Mix(Mix(Mix(h, (uint)r.a), (uint)r.b), (uint)r.c), (uint)r.d);
        }

        internal static string RandText(app.Rand r)
        {
            return r != null ? r.a + "/" + r.b : "-";
        }

        /// Hash of the day's RNG words, the story/endless seed streams, the game clock
        /// and both cursor bodies.
        public static uint StateHash()
        {
            uint h = 2166136261; // FNV-1a
            var g = Game();
            if(g == null) return h;
            var d = g.day;
            if(d != null)
            {
                h = MixRand(h, d.newsRand);
                h = MixRand(h, d.borderRand);
                h = MixRand(h, d.nightRand);
                h = MixRand(h, d.travelerRand);
            }
            var b = g.bootstrap;
            if(b != null)
            {
                h = MixRand(h, b.storySeedGenRand);
                h = MixRand(h, b.endlessSeedGenRand);
            }
            var clock = Host()?.input?.clock;
            if(clock != null) h = Mix(h, clock.time);
            for(int i = 0; i < 2; i++) { h = Mix(h, Cursors.bodies[i].x); h = Mix(h, Cursors.bodies[i].y); }
            return h;
        }

        // Summary of the current state for the desync log.
        public static string StateText()
        {
            var g = Game();
            var d = g?.day;
            string screen = "-";
            // The class name is read via the IL2CPP API. Any failure leaves "-" so that logging
            // never throws.
            try { if(g?.gameScreen is { } gs) screen = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_name(Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(gs.Pointer))); } catch {}
            return "screen=" + screen + " day=" + (d != null ? d.id.ToString() : "-")
                + (d != null ? " rands " + RandText(d.newsRand) + " " + RandText(d.borderRand) + " " + RandText(d.travelerRand) : "")
                + " time=" + (Host()?.input?.clock?.time.ToString("F3") ?? "-");
        }

        public static HostUnity Host() { return host; }

        public static Game Game() { return Host()?.game?.TryCast<Game>(); }

        // Local mouse position mapped into game coordinates (letterboxed, aspect kept).
        static In RawMouse(In prev)
        {
            float w = GameWidth, h = GameHeight;
            // Uniform scale with centred bars. A 1200x640 window over 570x320 gives scale 2, a
            // content width of 1140 and 30 px side bars, so mouse x 30 maps to 0.
            float scale = Math.Min(UnityEngine.Screen.width / w, UnityEngine.Screen.height / h);
            // A zero-sized window keeps the previous position.
            if(scale <= 0f) return prev;
            var m = UnityEngine.Input.mousePosition;
            prev.x = (m.x - (UnityEngine.Screen.width - w * scale) * 0.5f) / scale;
            // Unity's mouse y counts from the bottom, and is flipped here to top-down.
            prev.y = (UnityEngine.Screen.height - m.y - (UnityEngine.Screen.height - h * scale) * 0.5f) / scale;
            return prev;
        }

        public static float GameWidth
        {
            // 570x320 is used until a Game exists.
            get { var g = Game(); return g != null ? g.width() : 570; }
        }

        public static float GameHeight
        {
            get { var g = Game(); return g != null ? g.height() : 320; }
        }

        public static string Bodies()
        {
            string B(int i)
            {
                var b = Cursors.bodies[i];
                return "(" + b.x.ToString("F0") + "," + b.y.ToString("F0") + (b.stun > 0f ? " stun " + b.stun.ToString("F1") : "") + ")";
            }
            return "cursors " + B(0) + " " + B(1) + " hits " + Cursors.Hits;
        }

        public static string Describe()
        {
            if(!Active) return "off";
            return Bodies() + " delay " + Delay + " slack " + reportSlack + " ahead " + Advantage().ToString("F1")
                + " frame " + Frame + " stalls " + Stalls + " desyncs " + Desyncs
                + (FirstDesync >= 0 ? " (first at " + FirstDesync + ")" : "");
        }

        // ---- Frame gate: runs at most one game step per fixed Step of paced wall time,
        // and only when both players' inputs for the frame are present; up to two
        // catch-up steps follow a step when time has piled up. ----
        [HarmonyPatch(typeof(HostUnity), "Update")]
        static class GameFrame
        {
            static bool Prefix(HostUnity __instance)
            {
                host = __instance;
                // These tick once per real Update, never in nested catch-up calls.
                if(!catchUp)
                {
                    Session.Tick();
                    Dev.Tick();
                }
                // When inactive, the original Update runs unchanged.
                if(!Active) return true;
                if(!catchUp && !Plugin.CfgDev.Value) LocalHand = RawMouse(LocalHand);
                if(!catchUp && UnityEngine.Time.realtimeSinceStartup >= nextDelayCheck)
                {
                    nextDelayCheck = UnityEngine.Time.realtimeSinceStartup + 1f;
                    AdaptDelay();
                }
                if(!catchUp)
                {
                    // Slow down slightly while ahead of the partner.
                    float ahead = Advantage();
                    // No slowdown unless more than one frame ahead. Ahead 3 gives rate 0.94, and
                    // the cap at 8 keeps the rate at 0.84 or above.
                    float rate = ahead > 1f ? 1f - Math.Min(8f, ahead) * 0.02f : 1f;
                    // The cap at 0.1667 s limits backlog to 10 steps.
                    acc = Math.Min(acc + UnityEngine.Time.unscaledDeltaTime * rate, 0.16666667f);
                    // Sent every render frame, even while waiting, so the partner keeps receiving
                    // our inputs.
                    SendInputs();
                }
                // Returning false skips the game's Update for this render frame.
                if(acc < Step) return false;
                Waiting = !Ready;
                // Counts render frames spent waiting. acc is kept, so time owed piles up to the
                // cap.
                if(Waiting) { Stalls++; return false; }
                acc -= Step;
                // Lets Apply write inputs and tells Postfix a frame ran.
                stepping = true;
                return true;
            }

            static void Postfix(HostUnity __instance)
            {
                if(!stepping) return;
                stepping = false;
                // Frames 0, 60, 120 and so on are hashed before Frame advances.
                if(Frame % HashEvery == 0) Hash(Frame);
                if(shotAt.TryGetValue(Frame, out var path))
                {
                    shotAt.Remove(Frame);
                    UnityEngine.ScreenCapture.CaptureScreenshot(path);
                    Plugin.L.LogInfo("[Lockstep] shot at frame " + Frame);
                }
                // Inputs older than 120 frames are dropped.
                inputs[0].Remove(Frame - 120);
                inputs[1].Remove(Frame - 120);
                Frame++;
                // Runs at most two extra steps and only when inputs are ready. catchUp makes the
                // nested Prefix skip ticks and sends, and stops the nested Postfix from recursing.
                for(int i = 0; !catchUp && i < 2 && acc >= Step && Ready; i++)
                {
                    catchUp = true;
                    try
                    {
                        if(updateMethod == null) updateMethod = AccessTools.Method(typeof(HostUnity), "Update");
                        // Invoking the patched method runs Prefix and Postfix again.
                        updateMethod.Invoke(__instance, null);
                    }
                    catch(Exception ex)
                    {
                        // Reflection wraps the thrown exception, so the inner one carries the
                        // cause.
                        Plugin.L.LogError("[Lockstep] catch-up frame: " + ex.InnerException?.Message);
                        break;
                    }
                    finally
                    {
                        catchUp = false;
                    }
                }
            }

            static Exception Finalizer(Exception __exception)
            {
                // Clears stepping if Update throws. The exception is rethrown unchanged.
                stepping = false;
                return __exception;
            }
        }
    }
}
