/*
 * Runs co-op over Steam between whole game processes, and inside this test process. User launches
 * an example game whose Steam layer takes its folder, user id and name from environment variables,
 * so games given the same folder see each other's lobbies, invites and packets. OpenLobby and
 * Playing wait on the games' logs. SteamDispatchTests makes this process a Steam user too, and
 * drives the frame pump by hand to check how results and callbacks are handed out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using PapersCoop.Net;
using Steamworks;
using Xunit;

namespace PapersCoop.Tests;

/// <summary>Two or more example games as users of one Steam stand-in.</summary>
[Collection("game")]
public class SteamTests
{
    private static readonly string Dir = Path.Combine(World.Folder, "steam-games");

    internal static GameProcess User(string dir, string name, ulong id, params string[] args)
        => new(name, "", System.Array.Empty<(string, string)>(), args,
            new Dictionary<string, string> { ["STEAM_STUB_DIR"] = dir, ["STEAM_STUB_ID"] = id.ToString(), ["STEAM_STUB_NAME"] = name });

    /// <summary>Waits for the host's lobby number count and gives its id.</summary>
    internal static ulong OpenLobby(GameProcess host, int count = 1)
    {
        // The count lets a host that opens a second lobby wait for that lobby's line instead of
        // matching the first line again.
        Assert.True(World.RunUntil(() => Regex.Matches(host.Log, @"lobby \d+ is open").Count >= count, 20));
        return ulong.Parse(Regex.Matches(host.Log, @"lobby (\d+) is open")[count - 1].Groups[1].Value);
    }

    private static void Playing(GameProcess host, GameProcess guest)
    {
        host.WaitFor("[Lockstep] started");
        guest.WaitFor("[Lockstep] started");
        Assert.Contains("[Net] " + guest.Name + " joined", host.Log);
        Assert.Contains("[Net] joined " + host.Name, guest.Log);
    }

    [Fact]
    public void APublicGameIsFoundByNameAndJoinedFromTheList()
    {
        using var anna = User(Dir, "Anna", 76561190000000011);
        using var boris = User(Dir, "Boris", 76561190000000012);
        boris.WaitFor("coop  CO-OP");
        boris.Play("click coop", "click coop:find");
        // The guest searches before any lobby exists, so the first answer is empty; the host shows
        // up in the listing only after a later rescan.
        boris.WaitFor("NO GAMES FOUND");   // the search that started with the page found none
        anna.WaitFor("coop  CO-OP");
        anna.Play("click coop", "click coop:hostp");
        OpenLobby(anna);
        boris.WaitFor("coop:join:0  ANNA");   // the next rescan
        boris.Play("click coop:join:0");
        Playing(anna, boris);
    }

    [Fact]
    public void AnInvitedFriendJoins()
    {
        using var anna = User(Dir, "Anna", 76561190000000013);
        using var boris = User(Dir, "Boris", 76561190000000014);
        anna.WaitFor("coop  CO-OP");
        // After hosting with coop:hostf and clicking invite, the guest's log shows it accepting an
        // invite to that same lobby.
        anna.Play("click coop", "click coop:hostf");
        ulong lobby = OpenLobby(anna);
        anna.Play("click coop:invite");
        Assert.Contains("[Steam] invite accepted: lobby " + lobby, boris.WaitFor("[Steam] invite accepted"));
        Playing(anna, boris);
    }

    [Fact]
    public void TheCommandsHostListAndJoinAndAGameStartedWithConnectLobbyJoinsIt()
    {
        using var anna = User(Dir, "Anna", 76561190000000015);
        using var boris = User(Dir, "Boris", 76561190000000016);
        anna.Commands("hoststeam");
        ulong lobby = OpenLobby(anna);
        boris.Commands("lobbies", "wait 1", "joinsteam " + lobby);
        boris.WaitFor("[Steam] joining lobby " + lobby);
        Assert.Contains("[Steam] 1 lobbies", boris.Log);   // the friend's lobby
        Playing(anna, boris);
        // The guest's stop command ends the host's session with "the partner left". The host can
        // then open a second lobby, which a third game joins by being started with +connect_lobby
        // and the lobby id.
        boris.Commands("stop");
        anna.WaitFor("[Net] stopped: the partner left");

        anna.Commands("hoststeam");
        lobby = OpenLobby(anna, 2);
        using var carla = User(Dir, "Carla", 76561190000000017, "+connect_lobby", lobby.ToString());
        Assert.Contains("[Steam] joining lobby " + lobby, carla.WaitFor("[Steam] joining lobby"));
        anna.WaitFor("[Net] Carla joined");
    }
}

/// <summary>This test process as a Steam user, for the dispatch rules and the joiner's transport.</summary>
[Collection("game")]
public class SteamDispatchTests : IDisposable
{
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    private const ulong Me = 76561190000000021;
    private static readonly string Dir = Path.Combine(World.Folder, "steam-here");

    /// <summary>
    /// Counts how often the dispatcher runs it and records whether it was unregistered, as a call
    /// result registered by the game itself would be.
    /// </summary>
    private sealed class GameCallResult : CallResult
    {
        public int Runs;
        public bool Unregistered;
        public override void OnRunCallResult(IntPtr param, bool failed, ulong call) => Runs++;
        public override void SetUnregistered() => Unregistered = true;
    }

    private sealed class GameCallback : Callback
    {
        public ulong Lobby = 1;
        /// <summary>
        /// The callback payload starts with the lobby id, read here as eight bytes; the field
        /// starts at 1, so a 0 shows that the callback ran.
        /// </summary>
        public override void OnRunCallback(IntPtr param) => Lobby = (ulong)Marshal.ReadInt64(param);
    }

    public SteamDispatchTests()
    {
        setenv("STEAM_STUB_DIR", Dir, 1);
        setenv("STEAM_STUB_ID", Me.ToString(), 1);
        setenv("STEAM_STUB_NAME", "Tess", 1);
        Assert.True(SteamFlat.Ready);
    }

    public void Dispose() => unsetenv("STEAM_STUB_ID");

    /// <summary>The game's pump, as HostUnity runs it every frame.</summary>
    private static void Pump() => CallbackDispatcher.RunFrame(false);

    [Fact]
    public void OurCallsResultIsParkedAndTakenOnceAndAFailedCallGivesAnEmptyResult()
    {
        ulong call = SteamFlat.RequestLobbies(SteamLobby.Key, "none");
        // Expect marks the call as ours, so the pump parks its result for TakeResult instead of
        // passing it to the game, and a second take finds nothing.
        SteamDispatch.Expect(call);
        Pump();
        Assert.Equal(new byte[4], SteamDispatch.TakeResult(call));   // no lobby matches
        Assert.Null(SteamDispatch.TakeResult(call));

        // Replacing the lobbies folder with a file makes the request fail, and a failed expected
        // call parks an empty result; the finally puts the folder back.
        string lobbies = Path.Combine(Dir, "lobbies");   // a broken Steam folder fails the call
        Directory.Delete(lobbies, true);
        File.WriteAllText(lobbies, "");
        try
        {
            call = SteamFlat.RequestLobbies(SteamLobby.Key, "none");
            SteamDispatch.Expect(call);
            Pump();
            Assert.Empty(SteamDispatch.TakeResult(call)!);
        }
        finally { File.Delete(lobbies); Directory.CreateDirectory(lobbies); }
    }

    [Fact]
    public void TheGamesCallResultRunsOnceAndIsUnregistered()
    {
        ulong call = SteamFlat.RequestLobbies(SteamLobby.Key, "none");   // a call the game made itself
        var result = new GameCallResult();
        // Registering in the game's own table leaves the call unexpected, so the pump runs the
        // game's result once, unregisters and removes it, and parks nothing.
        CallbackDispatcher.m_registeredCallResults[call] = new List<CallResult> { result };
        Pump();
        Pump();
        Assert.Equal((1, true), (result.Runs, result.Unregistered));
        Assert.False(CallbackDispatcher.m_registeredCallResults.ContainsKey(call));
        Assert.Null(SteamDispatch.TakeResult(call));
    }

    [Fact]
    public void AThrowingSubscriberDoesNotStopTheGamesCallbacks()
    {
        Action<int, nint, int> thrower = (_, _, _) => throw new InvalidOperationException("subscriber");
        var callback = new GameCallback();
        // The subscriber throws on every callback; the pump must log the exception with the
        // callback id and still deliver the invite to the game's registered callback.
        SteamDispatch.OnCallback += thrower;
        CallbackDispatcher.m_registeredCallbacks[333] = new List<Callback> { callback };
        // a friend's invite to a lobby 0, as the overlay leaves it for this user
        File.WriteAllText(Path.Combine(Dir, "invites", Me.ToString()), "0 76561190000000099\n");
        int mark = World.Mark();
        try { Pump(); }
        finally { SteamDispatch.OnCallback -= thrower; CallbackDispatcher.m_registeredCallbacks.Remove(333); }
        Assert.Equal(0ul, callback.Lobby);
        Assert.Contains("[Steam] callback 333: System.InvalidOperationException: subscriber", World.Log(mark));
    }

    [Fact]
    public void AJoinerTakesPacketsFromTheLobbyOwnerOnly()
    {
        using var olga = SteamTests.User(Dir, "Olga", 76561190000000022);
        olga.Commands("hoststeam");
        ulong lobby = SteamTests.OpenLobby(olga), owner = 0;
        var transport = SteamLobby.Join(lobby, o => owner = o);
        var got = new List<(ulong from, byte msg)>();
        try
        {
            Assert.True(World.RunUntil(() => { Pump(); SteamLobby.Tick(); return owner != 0; }, 5));
            // A packet this process sends to itself comes from a peer other than the lobby owner,
            // so the joining transport must drop it.
            SteamFlat.Send(Me, new byte[] { 4 }, 1, false);    // somebody else's packet: here our own
            var hello = new ByteWriter();
            hello.U8(1); hello.I32(2); hello.Str("0.1.2"); hello.Str("Tess");
            transport.Send(owner, hello.Buffer, hello.Length, false);
            // Polls until the owner answers the hello with message 2; every message taken, that
            // answer included, must come from the owner.
            Assert.True(World.RunUntil(() => { transport.Poll((from, buf, off, len, rel) => got.Add((from, buf[off]))); return got.Exists(g => g.msg == 2); }, 5));
        }
        finally { SteamLobby.Leave(); }
        Assert.All(got, g => Assert.Equal(owner, g.from));
        Assert.Equal(76561190000000022ul, owner);
    }
}
