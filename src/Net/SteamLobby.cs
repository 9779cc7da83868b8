/*
 * Runs a two-member Steam lobby for a session. Host and Join first leave any old lobby; Host, Join
 * and Refresh each start an async Steam call and register its handle with SteamDispatch. Tick,
 * called regularly, polls each pending handle through SteamFlat.Result and acts once bytes arrive.
 * A handle of 0 means nothing is pending, and each handle is cleared as soon as its result is
 * taken. Host and Join return a fresh SteamTransport whose Allowed filter limits peers to lobby
 * members or to the owner, while invites arrive through the Init handler or a command-line
 * argument read on the first ready Tick.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace PapersCoop.Net;

// Steam lobbies for hosting and joining a session: calls go straight to flat entry points and their
// results are polled in Tick.
internal static class SteamLobby
{
    /// <summary>
    /// Lobby data key that the host sets to "2" and Refresh filters on, so searches list only
    /// lobbies created by this code.
    /// </summary>
    public const string Key = "paperscoop";

    public static ulong Lobby { get; private set; }
    public static bool Searching => listCall != 0;
    /// <summary>
    /// Needs a nonzero own Steam ID, which SteamFlat.MySteamId gives only after its interfaces
    /// load.
    /// </summary>
    public static bool Ready => SteamFlat.Ready && SteamFlat.MySteamId != 0;

    // pending call handles, 0 when none
    static ulong createCall, joinCall, listCall;

    // an accepted invite arrives as a GameLobbyJoinRequested callback
    public static void Init()
    {
        // Each call to Init adds one more handler. The callback data holds the lobby id in its
        // first eight bytes, and a zero id is logged but not joined.
        SteamDispatch.OnCallback += (id, p, size) =>
        {
            if (id != GameLobbyJoinRequested) return;
            var lobby = (ulong)Marshal.ReadInt64(p, 0);
            Plugin.L.LogInfo("[Steam] invite accepted: lobby " + lobby);
            if (lobby != 0) Session.JoinSteam(lobby);
        };
    }

    public static SteamTransport Host(int type)
    {
        Leave();
        // The host accepts any peer that IsMember finds in the current lobby. The check runs on
        // each call, so members who leave lose access.
        transport = new SteamTransport { Allowed = IsMember };
        createCall = SteamFlat.CreateLobby(type);
        // Registering at once keeps the result from being dropped, because SteamDispatch discards
        // completed calls that are neither ours nor in the game's registry.
        SteamDispatch.Expect(createCall);
        Plugin.L.LogInfo("[Steam] creating a lobby: call " + createCall + ", me " + SteamFlat.MySteamId + " (" + SteamFlat.MyName + ")");
        return transport;
    }

    static SteamTransport transport;
    static System.Action<ulong> onJoined;

    public static SteamTransport Join(ulong lobby, System.Action<ulong> joinedOwner)
    {
        Leave();
        // A client accepts only whoever owns Lobby at the moment of the check.
        transport = new SteamTransport { Allowed = id => id == SteamFlat.Owner(Lobby) };
        onJoined = joinedOwner;
        joinCall = SteamFlat.JoinLobby(lobby);
        SteamDispatch.Expect(joinCall);
        Plugin.L.LogInfo("[Steam] joining lobby " + lobby);
        return transport;
    }

    public static void Refresh()
    {
        // Only one list request runs at a time; calling Refresh again while listCall is set does
        // nothing.
        if (!Ready || listCall != 0) return;
        listCall = SteamFlat.RequestLobbies(Key, "2");
        SteamDispatch.Expect(listCall);
    }

    public static void Leave()
    {
        if (Lobby != 0) { SteamFlat.LeaveLobby(Lobby); Plugin.L.LogInfo("[Steam] left the lobby"); }
        Lobby = 0;
        // listCall is left alone, so a search started before Leave still completes and fills
        // Found.
        createCall = joinCall = 0;
        transport = null;
        onJoined = null;
    }

    public static void Invite()
    {
        if (Lobby != 0) SteamFlat.InviteDialog(Lobby);
    }

    /// <summary>
    /// Scans the member list in order; returns false while no lobby is set.
    /// </summary>
    static bool IsMember(ulong id)
    {
        if (Lobby == 0) return false;
        var n = SteamFlat.Members(Lobby);
        for (var i = 0; i < n; i++)
            if (SteamFlat.Member(Lobby, i) == id) return true;
        return false;
    }

    static float nextMembers;
    static bool launched;

    public static ulong FromCommandLine()
    {
        var args = System.Environment.GetCommandLineArgs();
        // Stops one short of the end so that args[i + 1] always exists. The first "+connect_lobby"
        // followed by a numeric argument wins; otherwise the result is 0.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out var id)) return id;
        return 0;
    }

    const int GameLobbyJoinRequested = 333;

    public struct Entry { public ulong id; public string name; public int members; }
    public static readonly System.Collections.Generic.List<Entry> Found = new System.Collections.Generic.List<Entry>();

    // polls pending call results; the host also opens sessions to lobby members twice a second
    public static void Tick()
    {
        // Nothing here runs until Steam is ready, including the launch check, so a lobby named on
        // the command line waits instead of being lost.
        if (!SteamFlat.Ready) return;
        // a game that Steam started from an invite joins the lobby it names, once Steam is ready
        if (!launched) { launched = true; var launch = FromCommandLine(); if (launch != 0) Session.JoinSteam(launch); }

        if (createCall != 0)
        {
            var r = SteamFlat.Result(createCall, 16, SteamFlat.LobbyCreatedId);
            if (r != null)
            {
                createCall = 0;
                // The create result holds the EResult at offset 0 and the lobby id at offset 8. An
                // empty, failed result yields 0 for both and takes the failure branch.
                var res = r.Length >= 16 ? System.BitConverter.ToInt32(r, 0) : 0;
                var lobby = r.Length >= 16 ? System.BitConverter.ToUInt64(r, 8) : 0;
                if (res == 1 && lobby != 0)                 // EResult k_EResultOK
                {
                    Lobby = lobby;
                    // Setting Key to "2" is what lets other players' Refresh find this lobby, and
                    // the host's persona name is stored for their list.
                    SteamFlat.SetData(lobby, Key, "2");
                    SteamFlat.SetData(lobby, "name", SteamFlat.MyName);
                    Plugin.L.LogInfo("[Steam] lobby " + lobby + " is open");
                    Session.SetStatus("ждём игрока (лобби Steam)");
                }
                else { Plugin.L.LogWarning("[Steam] lobby not created (result " + res + ")"); Session.Stop("не удалось создать лобби Steam"); }
            }
        }

        if (joinCall != 0)
        {
            var r = SteamFlat.Result(joinCall, 24, SteamFlat.LobbyEnterId);
            if (r != null)
            {
                joinCall = 0;
                // The enter result holds the lobby id at offset 0 and the response at offset 16.
                // The session to the owner opens before onJoined runs.
                var lobby = r.Length >= 24 ? System.BitConverter.ToUInt64(r, 0) : 0;
                var response = r.Length >= 24 ? System.BitConverter.ToUInt32(r, 16) : 0;
                if (lobby != 0 && response == 1)            // EChatRoomEnterResponse k_EChatRoomEnterResponseSuccess
                {
                    Lobby = lobby;
                    var owner = SteamFlat.Owner(lobby);
                    Plugin.L.LogInfo("[Steam] in lobby " + lobby + ", host " + SteamFlat.NameOf(owner));
                    transport?.Open(owner);
                    onJoined?.Invoke(owner);
                }
                else { Plugin.L.LogWarning("[Steam] could not join the lobby (response " + response + ")"); Session.Stop("не удалось войти в лобби"); }
            }
        }

        if (listCall != 0)
        {
            var r = SteamFlat.Result(listCall, 4, SteamFlat.LobbyMatchListId);
            if (r != null)
            {
                listCall = 0;
                Found.Clear();
                // friends playing this game in a lobby come first, then the matched lobbies not listed yet
                foreach (var (id, lobby) in SteamFlat.FriendLobbies())
                    Found.Add(new Entry { id = lobby, name = SteamFlat.NameOf(id), members = 1 });
                // The first four bytes of the list result hold the match count. Lobbies already
                // added from a friend are skipped, so such a lobby keeps the friend's name and a
                // member count of 1.
                var n = r.Length >= 4 ? (int)System.BitConverter.ToUInt32(r, 0) : 0;
                for (var i = 0; i < n; i++)
                {
                    var id = SteamFlat.LobbyByIndex(i);
                    if (id == 0 || Found.Exists(e => e.id == id)) continue;
                    Found.Add(new Entry { id = id, name = SteamFlat.GetData(id, "name"), members = SteamFlat.Members(id) });
                }
                Plugin.L.LogInfo("[Steam] " + Found.Count + " lobbies");
            }
        }

        if (Lobby != 0 && transport != null && Session.IsHost && Time.realtimeSinceStartup >= nextMembers)
        {
            // Reschedules the next pass half a second ahead, measured in real time.
            nextMembers = Time.realtimeSinceStartup + 0.5f;
            var me = SteamFlat.MySteamId;
            var n = SteamFlat.Members(Lobby);
            for (var i = 0; i < n; i++)
            {
                var id = SteamFlat.Member(Lobby, i);
                if (id != me) transport.Open(id);
            }
            // The lobby is joinable only while Session reports no connection, and this is applied
            // again on each pass.
            SteamFlat.SetJoinable(Lobby, !Session.Connected);
        }
    }
}
