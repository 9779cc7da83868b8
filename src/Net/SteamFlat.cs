/*
 * Wraps the Steam flat C API as static helpers that take and return raw 64-bit Steam IDs, call
 * handles and UTF-8 strings. Ready must succeed first, because it fetches the interface pointers
 * that every wrapper passes as its self argument; before that those pointers are zero. Async
 * requests such as CreateLobby, JoinLobby and RequestLobbies return only a call handle. Result
 * then polls SteamDispatch for the bytes it has parked, so results appear only while
 * SteamDispatch's own frame pump runs. String arguments go through Z and returned strings through
 * S.
 */
using System.Runtime.InteropServices;

namespace PapersCoop.Net;

// Steam's flat C entry points, called directly with 64-bit Steam IDs instead of going through the
// game's Steamworks.NET wrappers.
//
// Interface version suffixes follow steam_api.json (SteamMatchmaking009, SteamNetworking006,
// SteamUser021, SteamUtils010, SteamFriends017).
internal static partial class SteamFlat
{
    const string Dll = "steam_api64";

    /// <summary>
    /// Send uses P2PReliable on channel 0 for reliable packets and P2PUnreliableNoDelay on channel
    /// 1 otherwise, so the two kinds never share a channel.
    /// </summary>
    public const int P2PUnreliableNoDelay = 1;
    public const int P2PReliable = 2;
    public const int LobbyPrivate = 0, LobbyFriendsOnly = 1, LobbyPublic = 2, LobbyInvisible = 3;
    /// <summary>
    /// Callback ids passed to Result along with each call handle; SteamLobby uses them when polling
    /// create, join and lobby-list results.
    /// </summary>
    public const int LobbyCreatedId = 513, LobbyEnterId = 504, LobbyMatchListId = 510;

    /// <summary>
    /// Interface pointers filled by Ready and passed as self to the flat calls; they stay zero
    /// until Ready runs. friends is fetched too but is not part of the ok check, so FriendLobbies
    /// tests it separately.
    /// </summary>
    static nint net, mm, user, utils, friends;
    /// <summary>
    /// ok caches success; tried is set only when the library or an entry point is missing, and that
    /// stops further attempts.
    /// </summary>
    static bool tried, ok;

    /// <summary>
    /// True once the networking, matchmaking, user and utils interfaces are there; read every
    /// frame, so a true answer is kept. A missing library or entry point is logged once, and Ready
    /// then stays false without trying again.
    /// </summary>
    public static bool Ready
    {
        get
        {
            // If every getter ran but one returned zero, tried stays false, so the next read
            // fetches all five pointers again; only a load failure ends the retries.
            if (ok || tried) return ok;
            try
            {
                net = SteamAPI_SteamNetworking_v006(); mm = SteamAPI_SteamMatchmaking_v009();
                user = SteamAPI_SteamUser_v021(); utils = SteamAPI_SteamUtils_v010(); friends = SteamAPI_SteamFriends_v017();
                // A zero pointer from any of the four required getters leaves ok false without
                // logging anything.
                ok = net != 0 && mm != 0 && user != 0 && utils != 0;
            }
            catch (System.Exception e) when (e is System.DllNotFoundException || e is System.EntryPointNotFoundException)
            {
                tried = true;
                Plugin.L.LogWarning("[Steam] not available: " + e.Message);
            }
            return ok;
        }
    }

    /// <summary>
    /// Persona names come back as native UTF-8 pointers; S turns a zero pointer into an empty
    /// string.
    /// </summary>
    public static string MyName => S(SteamAPI_ISteamFriends_GetPersonaName(friends));
    public static string NameOf(ulong id) => S(SteamAPI_ISteamFriends_GetFriendPersonaName(friends, id));
    public static void InviteDialog(ulong lobby) => SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(friends, lobby);

    [DllImport(Dll)] static extern nint       SteamAPI_SteamNetworking_v006();
    [DllImport(Dll)] static extern nint       SteamAPI_SteamMatchmaking_v009();
    [DllImport(Dll)] static extern nint       SteamAPI_SteamUser_v021();
    [DllImport(Dll)] static extern nint       SteamAPI_SteamUtils_v010();

    [DllImport(Dll)] static extern nint       SteamAPI_SteamFriends_v017();

    // networking -- 64-bit Steam IDs throughout
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamNetworking_SendP2PPacket(nint self, ulong steamIDRemote, byte[] data, uint cubData, int sendType, int channel);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamNetworking_IsP2PPacketAvailable(nint self, out uint size, int channel);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamNetworking_ReadP2PPacket(nint self, byte[] dest, uint cubDest, out uint size, out ulong steamIDRemote, int channel);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(nint self, ulong steamIDRemote);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(nint self, ulong steamIDRemote);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamNetworking_AllowP2PPacketRelay(nint self, [MarshalAs(UnmanagedType.I1)] bool allow);

    // matchmaking
    [DllImport(Dll)] static extern ulong      SteamAPI_ISteamMatchmaking_CreateLobby(nint self, int type, int maxMembers);
    [DllImport(Dll)] static extern ulong      SteamAPI_ISteamMatchmaking_JoinLobby(nint self, ulong lobby);
    [DllImport(Dll)] static extern void       SteamAPI_ISteamMatchmaking_LeaveLobby(nint self, ulong lobby);
    [DllImport(Dll)] static extern ulong      SteamAPI_ISteamMatchmaking_RequestLobbyList(nint self);
    [DllImport(Dll)] static extern void       SteamAPI_ISteamMatchmaking_AddRequestLobbyListStringFilter(nint self, byte[] key, byte[] value, int cmp);
    [DllImport(Dll)] static extern void       SteamAPI_ISteamMatchmaking_AddRequestLobbyListDistanceFilter(nint self, int filter);
    [DllImport(Dll)] static extern ulong      SteamAPI_ISteamMatchmaking_GetLobbyByIndex(nint self, int i);
    [DllImport(Dll)] static extern int        SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(nint self, ulong lobby);
    [DllImport(Dll)] static extern ulong      SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(nint self, ulong lobby, int i);
    [DllImport(Dll)] static extern ulong      SteamAPI_ISteamMatchmaking_GetLobbyOwner(nint self, ulong lobby);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamMatchmaking_SetLobbyData(nint self, ulong lobby, byte[] key, byte[] value);
    [DllImport(Dll)] static extern nint       SteamAPI_ISteamMatchmaking_GetLobbyData(nint self, ulong lobby, byte[] key);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamMatchmaking_SetLobbyJoinable(nint self, ulong lobby, [MarshalAs(UnmanagedType.I1)] bool joinable);

    // user
    [DllImport(Dll)] static extern ulong      SteamAPI_ISteamUser_GetSteamID(nint self);

    // calls
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamUtils_IsAPICallCompleted(nint self, ulong call, [MarshalAs(UnmanagedType.I1)] out bool failed);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ISteamUtils_GetAPICallResult(nint self, ulong call, byte[] result, int size, int callbackId, [MarshalAs(UnmanagedType.I1)] out bool failed);
    // the pipe our own dispatch reads from
    [DllImport(Dll)] static extern int        SteamAPI_GetHSteamPipe();
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool        SteamAPI_ManualDispatch_GetAPICallResult(int pipe, ulong call, byte[] result, int size, int callbackId, [MarshalAs(UnmanagedType.I1)] out bool failed);

    /// <summary>
    /// Steam reads keys and values as C strings, so the UTF-8 bytes get a trailing zero byte; for
    /// example "name" becomes five bytes.
    /// </summary>
    static byte[] Z(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");
    /// <summary>
    /// A zero pointer maps to "", so the getters built on S never return null.
    /// </summary>
    static string S(nint p) => p == nint.Zero ? "" : Marshal.PtrToStringUTF8(p);

    /// <summary>
    /// Reading Ready here also triggers the interface lookup; while it is false the ID is 0, which
    /// keeps SteamLobby.Ready false.
    /// </summary>
    public static ulong  MySteamId  => Ready ? SteamAPI_ISteamUser_GetSteamID(user) : 0;

    /// <summary>
    /// len is passed as the byte count, so only the first len bytes of data are sent even if the
    /// array is larger.
    /// </summary>
    public static bool Send(ulong to, byte[] data, int len, bool reliable) =>
        SteamAPI_ISteamNetworking_SendP2PPacket(net, to, data, (uint)len, reliable ? P2PReliable : P2PUnreliableNoDelay, reliable ? 0 : 1);
    public static bool Available(int channel, out uint size) => SteamAPI_ISteamNetworking_IsP2PPacketAvailable(net, out size, channel);
    /// <summary>
    /// The whole buffer length is the read limit and size reports the bytes actually read.
    /// Available reports the size of the waiting packet, so buf can be sized before reading.
    /// </summary>
    public static bool Read(int channel, byte[] buf, out uint size, out ulong from) =>
        SteamAPI_ISteamNetworking_ReadP2PPacket(net, buf, (uint)buf.Length, out size, out from, channel);
    public static void Accept(ulong id) => SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(net, id);
    public static void Close(ulong id) => SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(net, id);

    /// <summary>
    /// Every lobby is created with room for two members; the returned call handle completes with a
    /// LobbyCreatedId result.
    /// </summary>
    public static ulong CreateLobby(int type) => SteamAPI_ISteamMatchmaking_CreateLobby(mm, type, 2);
    public static ulong JoinLobby(ulong lobby) => SteamAPI_ISteamMatchmaking_JoinLobby(mm, lobby);
    public static void LeaveLobby(ulong lobby) => SteamAPI_ISteamMatchmaking_LeaveLobby(mm, lobby);
    /// <summary>
    /// Lobby list filters apply to the next RequestLobbyList call, so both filters are added first.
    /// The key must equal the value exactly, and the distance filter widens the search to
    /// worldwide. The returned handle completes later with a LobbyMatchListId result.
    /// </summary>
    public static ulong RequestLobbies(string key, string value)
    {
        const int equal = 0, worldwide = 3;
        SteamAPI_ISteamMatchmaking_AddRequestLobbyListStringFilter(mm, Z(key), Z(value), equal);
        SteamAPI_ISteamMatchmaking_AddRequestLobbyListDistanceFilter(mm, worldwide);
        return SteamAPI_ISteamMatchmaking_RequestLobbyList(mm);
    }
    /// <summary>
    /// Indexes into the lobbies from the last completed list request; SteamLobby reads their count
    /// from the LobbyMatchListId result.
    /// </summary>
    public static ulong LobbyByIndex(int i) => SteamAPI_ISteamMatchmaking_GetLobbyByIndex(mm, i);
    public static int Members(ulong lobby) => SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(mm, lobby);
    public static ulong Member(ulong lobby, int i) => SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(mm, lobby, i);
    public static ulong Owner(ulong lobby) => SteamAPI_ISteamMatchmaking_GetLobbyOwner(mm, lobby);
    /// <summary>
    /// SetData and GetData share the Z and S conversions, so GetData yields an empty string when
    /// Steam returns no pointer.
    /// </summary>
    public static void SetData(ulong lobby, string k, string v) => SteamAPI_ISteamMatchmaking_SetLobbyData(mm, lobby, Z(k), Z(v));
    public static string GetData(ulong lobby, string k) => S(SteamAPI_ISteamMatchmaking_GetLobbyData(mm, lobby, Z(k)));
    public static void SetJoinable(ulong lobby, bool j) => SteamAPI_ISteamMatchmaking_SetLobbyJoinable(mm, lobby, j);

    // friends
    [DllImport(Dll)] static extern nint SteamAPI_ISteamFriends_GetPersonaName(nint self);
    [DllImport(Dll)] static extern nint SteamAPI_ISteamFriends_GetFriendPersonaName(nint self, ulong steamID);
    [DllImport(Dll)] static extern void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(nint self, ulong lobby);
    [DllImport(Dll)] static extern int  SteamAPI_ISteamFriends_GetFriendCount(nint self, int flags);
    [DllImport(Dll)] static extern ulong SteamAPI_ISteamFriends_GetFriendByIndex(nint self, int i, int flags);
    [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool SteamAPI_ISteamFriends_GetFriendGamePlayed(nint self, ulong id, byte[] info);

    // friends playing this game in a lobby: the app id sits in the low 24 bits of the game id
    [DllImport(Dll)] static extern uint SteamAPI_ISteamUtils_GetAppID(nint self);
    /// <summary>
    /// Walks every friend in the flagAll set, asks which game each is playing, and keeps those who
    /// are in a lobby of this app. The 24-byte info buffer is reused for each friend, with the game
    /// id read from offset 0 and the lobby id from offset 16. Example: with app 12345, a game id
    /// whose masked value is 12345 and a nonzero lobby adds (friendId, lobby). The list is empty
    /// when Steam or the friends interface is missing.
    /// </summary>
    public static System.Collections.Generic.List<(ulong id, ulong lobby)> FriendLobbies()
    {
        var r = new System.Collections.Generic.List<(ulong, ulong)>();
        if (!Ready || friends == nint.Zero) return r;
        var app = SteamAPI_ISteamUtils_GetAppID(utils);
        const int flagAll = 0x04;
        var n = SteamAPI_ISteamFriends_GetFriendCount(friends, flagAll);
        var info = new byte[24];
        for (var i = 0; i < n; i++)
        {
            var id = SteamAPI_ISteamFriends_GetFriendByIndex(friends, i, flagAll);
            // A false return skips the friend, so bytes left in info by the previous friend are
            // never read.
            if (!SteamAPI_ISteamFriends_GetFriendGamePlayed(friends, id, info)) continue;
            var gameId = System.BitConverter.ToUInt64(info, 0);
            var lobby = System.BitConverter.ToUInt64(info, 16);
            if ((gameId & 0xFFFFFF) != app) continue;   // appId in the low 24 bits
            if (lobby == 0) continue;
            r.Add((id, lobby));
        }
        return r;
    }

    // the finished result of one of our calls, padded to the expected size; null while pending
    public static byte[] Result(ulong call, int size, int callbackId)
    {
        // Registering the handle here does no harm when Host, Join or Refresh already did, since
        // the set ignores duplicates and a zero handle is skipped.
        SteamDispatch.Expect(call);
        var b = SteamDispatch.TakeResult(call);
        // A failed call comes back as an empty array and is left empty, so callers' length checks
        // take their failure path. A short result is zero-padded: 12 bytes requested as 16 becomes
        // 16 bytes with four trailing zeros, which keeps fixed-offset reads in range.
        if (b != null && b.Length != 0 && b.Length < size) System.Array.Resize(ref b, size);
        return b;
    }
}
