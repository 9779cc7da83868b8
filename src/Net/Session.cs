/*
 * Runs a single host-to-client co-op link over a pluggable transport and sends each incoming
 * packet, by its first byte, to a handler registered with On. The host waits for a hello, while
 * the client repeats hellos from Tick until a welcome sets Connected. Tick must run every frame:
 * it polls the transport, sends hellos and pings, and stops the session after long silence. All
 * outgoing messages are built in one shared writer, so each must be sent before the next Begin.
 */
using System;
using UnityEngine;
using PapersCoop.UI;

namespace PapersCoop.Net;

// One co-op session between a host and a client, over plain UDP or a Steam lobby.
internal static class Session
{
    public enum Mode { Off, Host, Client }

    private static ITransport transport;
    /// <summary>
    /// The 256 slots cover every possible first byte, so Receive indexes this array without a range
    /// check.
    /// </summary>
    private static readonly Handler[] handlers = new Handler[256];
    private static readonly PacketReader reader = new PacketReader();
    private static readonly ByteWriter writer = new ByteWriter(2048);
    /// <summary>
    /// Zero means no partner yet; while it is zero, Send drops messages and Tick sends no hello.
    /// </summary>
    private static ulong peer;
    /// <summary>
    /// Updated on every accepted packet; Tick compares it against the silence timeouts.
    /// </summary>
    private static float lastHeard;
    private static float nextHello;
    private static float nextPing;

    public static Mode Current { get; private set; } = Mode.Off;
    public static bool Connected { get; private set; }
    public static bool IsHost => Current == Mode.Host;
    public static bool IsClient => Current == Mode.Client;
    public static float Rtt { get; private set; } // seconds, round trip

    public static event Action OnConnected;
    public static event Action OnDisconnected;
    public static string Status { get; private set; } = "";
    public static string PartnerName { get; private set; } = "";

    public static void On(byte msg, Handler h) { handlers[msg] = h; }

    // picks the Russian or the English text for the player's language
    private static string T(string ru, string en) => CoopMenu.T(ru, en);

    /// <summary>
    /// Registers the built-in handlers; Receive silently drops any message that has no handler.
    /// </summary>
    public static void Init()
    {
        On(Proto.MsgHello, OnHello);
        On(Proto.MsgWelcome, OnWelcome);
        On(Proto.MsgReject, (r, _) => { var why = r.Str(); Plugin.L.LogWarning("[Net] rejected: " + why); Stop(why); });
        On(Proto.MsgBye, (r, _) => Stop(T("напарник вышел", "the partner left")));
        // Echoes the sender's own timestamp back, so the sender can measure the round trip.
        On(Proto.MsgPing, (r, _) => { var w = Begin(Proto.MsgPong); w.F32(r.F32()); Send(w, false); });
        // Moves the estimate 20 percent toward each sample: a stored 0.1 s and a new 0.2 s give
        // 0.12 s. The first sample starts from 0.05 s.
        On(Proto.MsgPong, (r, _) => Rtt = Mathf.Lerp(Rtt <= 0 ? 0.05f : Rtt,
            Time.realtimeSinceStartup - r.F32(), 0.2f));
    }

    // the local player's Steam name, else the system user name
    public static string LocalName()
    {
        try
        {
            string n = SteamFlat.Ready ? SteamFlat.MyName : "";
            if (!string.IsNullOrEmpty(n))
                return n;
        }
        catch { }
        try { return Environment.UserName; } catch { return "player"; }
    }

    public static bool HostUdp(int port)
    {
        // Tears down any earlier session first; Stop with a null reason leaves Status as it was.
        Stop(null);
        try { transport = new UdpTransport(port, null, 0); }
        catch (Exception e)
        {
            Status = T("не удалось открыть порт ", "cannot open port ") + port + ": " + e.Message;
            Plugin.L.LogError("[Net] " + Status);
            return false;
        }
        Current = Mode.Host;
        Status = T("ждём игрока (UDP ", "waiting for a player (UDP ") + port + ")";
        Plugin.L.LogInfo("[Net] " + Status);
        return true;
    }

    public static bool Steam => transport is SteamTransport;

    public static void SetStatus(string s) { Status = s; }

    // Steam hosting: opens a lobby of the given type
    public static bool HostSteam(int lobbyType = SteamFlat.LobbyFriendsOnly)
    {
        Stop(null);
        if (!SteamLobby.Ready) { Status = "Steam недоступен"; return false; }
        transport = SteamLobby.Host(lobbyType);
        Current = Mode.Host;
        Status = "создаём лобби Steam…";
        return true;
    }

    // join a Steam lobby - the peer is its owner, known once the lobby is entered
    public static bool JoinSteam(ulong lobby)
    {
        Stop(null);
        if (!SteamLobby.Ready) { Status = "Steam недоступен"; return false; }
        Current = Mode.Client;
        lastHeard = Time.realtimeSinceStartup;
        Status = "входим в лобби…";
        // Peer stays zero until the lobby callback gives the owner, so no hello goes out before
        // that. The callback resets nextHello and lastHeard, so the first hello is sent on the
        // next Tick and the 15 s timeout counts from then.
        transport = SteamLobby.Join(lobby, owner =>
        {
            peer = owner;
            nextHello = 0;
            lastHeard = Time.realtimeSinceStartup;
            Status = "подключаемся к " + SteamFlat.NameOf(owner) + "…";
        });
        return true;
    }

    public static bool JoinUdp(string address, int port)
    {
        Stop(null);
        try { transport = new UdpTransport(0, address, port); }
        catch (Exception e)
        {
            Status = T("не удалось подключиться к ", "cannot join ") + address + ": " + e.Message;
            Plugin.L.LogError("[Net] " + Status);
            return false;
        }
        Current = Mode.Client;
        peer = UdpTransport.HostPeerId; // the transport's id for the host it was opened to
        nextHello = 0f;
        lastHeard = Time.realtimeSinceStartup;
        Status = T("подключаемся к ", "joining ") + address + ":" + port + "…";
        Plugin.L.LogInfo("[Net] " + Status);
        return true;
    }

    public static void Stop(string reason)
    {
        // Only a user-requested stop while connected tells the partner with a bye.
        if (transport != null && Connected && reason == "user")
            Send(Begin(Proto.MsgBye), false);
        // Captured before Connected is cleared, so OnDisconnected fires only when a connection had
        // been up.
        bool was = Connected;
        if (transport is SteamTransport)
            SteamLobby.Leave();
        transport?.Shutdown();
        transport = null;
        Connected = false;
        Current = Mode.Off;
        peer = 0;
        if (reason != null)
        {
            Status = reason;
            Plugin.L.LogInfo("[Net] stopped: " + reason);
        }
        if (was)
            OnDisconnected?.Invoke();
    }

    public static ByteWriter Begin(byte msg)
    {
        // Reuses the one static writer, so any message still being built is discarded.
        writer.Reset();
        writer.U8(msg);
        return writer;
    }

    public static void Send(ByteWriter m, bool reliable)
    {
        if (transport == null || peer == 0)
            return;
        // The writer's position is the message length: the type byte plus everything written after
        // it.
        transport.Send(peer, m.Buffer, m.Position, reliable);
    }

    public static void Tick()
    {
        SteamLobby.Tick();
        if (transport == null)
            return;
        transport.Poll(Receive);
        // Handlers can call Stop, which nulls the transport.
        if (transport == null) // a handler stopped the session while polling
            return;
        float now = Time.realtimeSinceStartup;
        if (IsClient && !Connected && peer != 0 && now >= nextHello)
        {
            nextHello = now + 0.5f;
            var w = Begin(Proto.MsgHello);
            // Protocol number; OnHello rejects anything other than its own.
            w.I32(Proto.Version);
            w.Str(Plugin.Version);
            w.Str(LocalName());
            Send(w, false);
            // This check sits inside the hello branch, so the 15 s limit applies only while a
            // known host has not yet answered.
            if (now - lastHeard > 15f)
                Stop(T("хост не отвечает", "no answer from the host"));
        }
        if (Connected)
        {
            if (now >= nextPing)
            {
                nextPing = now + 1f;
                var w = Begin(Proto.MsgPing);
                w.F32(now);
                Send(w, false);
            }
            // Pings go out each second, and any reply refreshes lastHeard; 10 s of silence ends
            // the session.
            if (now - lastHeard > 10f)
                Stop(T("потеряна связь с ", "lost the connection to ") + PartnerName);
        }
    }

    // routes a packet to the handler for its first byte; a host takes a new peer only
    // through a hello and then listens to that peer alone
    private static void Receive(ulong from, byte[] buf, int off, int len, bool reliable)
    {
        if (len < 1)
            return;
        // A host binds to the first sender of a hello and ignores everyone else until Stop resets
        // peer.
        if (IsHost && peer != 0 && from != peer)
            return; // a session already runs with somebody else
        byte msg = buf[off];
        if (IsHost && peer == 0 && msg != Proto.MsgHello)
            return; // somebody who never joined properly
        if (IsHost && peer == 0)
            peer = from;
        lastHeard = Time.realtimeSinceStartup;
        var h = handlers[msg];
        if (h == null)
            return;
        // The handler sees only the payload after the type byte.
        reader.Set(buf, off + 1, len - 1);
        // A throwing handler is logged instead of propagating out of Poll.
        try { h(reader, reliable); }
        catch (Exception e) { Plugin.L.LogError("[Net] message " + msg + ": " + e); }
    }

    private static void OnHello(PacketReader r, bool reliable)
    {
        if (!IsHost)
            return;
        int proto = r.I32();
        string version = r.Str();
        string who = r.Str();
        if (proto != Proto.Version)
        {
            var w = Begin(Proto.MsgReject);
            w.Str("different mod version (host " + Plugin.Version + ", yours " + version + ") / разные версии мода");
            Send(w, true);
            // Receive had already bound peer to this sender so the reject could be sent; clearing
            // it lets the next hello from anyone be considered.
            peer = 0;
            return;
        }
        if (Connected)
            return; // already connected, repeated hellos are ignored
        PartnerName = who;
        Connected = true;
        Status = T("играем с ", "playing with ") + who;
        Plugin.L.LogInfo("[Net] " + who + " joined");
        OnConnected?.Invoke();
    }

    private static void OnWelcome(PacketReader r, bool reliable)
    {
        if (!IsClient || Connected)
            return;
        PartnerName = r.Str();
        Connected = true;
        Status = T("играем с ", "playing with ") + PartnerName;
        Plugin.L.LogInfo("[Net] joined " + PartnerName);
        OnConnected?.Invoke();
        // Coop.Sync reads the rest of the welcome payload after the partner name, once OnConnected
        // subscribers have run.
        Coop.Sync.OnWelcome(r);
    }

    public delegate void Handler(PacketReader r, bool reliable);
}
