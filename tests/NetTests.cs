/*
 * Runs the co-op session against bare UDP peers on the loopback address. Peer is one endpoint: it
 * binds a port to listen as a host, or binds 0 to send to a host port as a client, and it keeps
 * every polled message in Got with its sender and reliability. Until runs the game's frames while
 * polling the given peers. Heard moves the session's private last-heard time back to feign
 * silence. The first byte of a message is its kind: 1 is a hello, 2 the host's accept, 3 a reject
 * with a reason and 4 a bye.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using PapersCoop.Net;
using Xunit;

namespace PapersCoop.Tests;

/// <summary>The other side of a session: a bare UDP transport that sends and collects messages.</summary>
internal sealed class Peer : IDisposable
{
    public readonly UdpTransport Transport;
    public readonly List<(ulong from, byte[] data, bool reliable)> Got = new();

    public Peer(int bindPort, int hostPort) { Transport = new UdpTransport(bindPort, bindPort == 0 ? "127.0.0.1" : null, hostPort); }

    public void Send(ulong to, bool reliable, Action<ByteWriter> write)
    {
        var w = new ByteWriter();
        write(w);
        Transport.Send(to, w.Buffer, w.Length, reliable);
    }

    public void Hello(int proto, string version, string name)
        => Send(UdpTransport.HostPeerId, false, w => { w.U8(1); w.I32(proto); w.Str(version); w.Str(name); });

    /// <summary>
    /// Copies each message out of the buffer, offset and length that the transport hands over, so
    /// Got keeps bytes of its own.
    /// </summary>
    public void Poll() => Transport.Poll((from, buf, off, len, rel) => Got.Add((from, buf.AsSpan(off, len).ToArray(), rel)));

    /// <summary>The first message of that kind, reader past its id byte; null when none came.</summary>
    public PacketReader? Message(byte msg)
    {
        var m = Got.FirstOrDefault(g => g.data[0] == msg);
        // When no message matches, the tuple is left at its default and its data is null; the
        // reader starts at offset 1, so its first read is the payload.
        return m.data == null ? null : new PacketReader(m.data, 1, m.data.Length - 1);
    }

    public void Dispose() => Transport.Shutdown();
}

[Collection("game")]
public class SessionTests
{
    /// <summary>Runs the game's frames, polling the peers, until the condition holds.</summary>
    private static bool Until(Func<bool> done, double seconds, params Peer[] peers)
        => World.RunUntil(() => { foreach (var p in peers) p.Poll(); return done(); }, seconds);

    /// <summary>
    /// Sets the session's static lastHeard to now minus secondsAgo, so the next frame sees that
    /// much silence without the test waiting for it.
    /// </summary>
    private static void Heard(float secondsAgo)
        => typeof(Session).GetField("lastHeard", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, UnityEngine.Time.realtimeSinceStartup - secondsAgo);

    [Fact]
    public void TheHostRejectsOtherVersionsTakesOneHelloAndIgnoresStrangers()
    {
        Assert.True(Session.HostUdp(27241));
        using var carol = new Peer(0, 27241);
        using var alice = new Peer(0, 27241);
        using var bob = new Peer(0, 27241);
        try
        {
            carol.Hello(3, "9.9", "carol");
            Assert.True(Until(() => carol.Message(3) != null, 3, carol));
            Assert.Equal("different mod version (host 0.1.2, yours 9.9) / разные версии мода", carol.Message(3)!.Str());
            Assert.False(Session.Connected);

            int mark = World.Mark();
            alice.Hello(2, "0.1.2", "alice");
            Assert.True(Until(() => alice.Message(2) != null, 3, alice));
            Assert.Equal("alice", Session.PartnerName);
            // A second hello from the partner and one from a third peer must change nothing: the
            // join is logged once, the partner name stays, and the newcomer gets no reply.
            alice.Hello(2, "0.1.2", "alice");
            bob.Hello(2, "0.1.2", "bob");
            Until(() => false, 0.3, alice, bob);
            Assert.Single(Regex.Matches(World.Log(mark), @"\[Net\] alice joined"));
            Assert.Equal("alice", Session.PartnerName);
            Assert.Empty(bob.Got);

            Session.Stop("user");
            Assert.True(Until(() => alice.Message(4) != null, 2, alice));
        }
        finally { Session.Stop(null); }
    }

    [Fact]
    public void OnlyAStopByTheUserSaysByeToThePartner()
    {
        Assert.True(Session.HostUdp(27242));
        using var alice = new Peer(0, 27242);
        try
        {
            alice.Hello(2, "0.1.2", "alice");
            Assert.True(Until(() => Session.Connected, 3, alice));
            // Any reason other than "user" stops the session without sending a bye and becomes its
            // status.
            Session.Stop("a timeout");
            Until(() => false, 0.3, alice);
            Assert.Null(alice.Message(4));
            Assert.Equal("a timeout", Session.Status);
        }
        finally { Session.Stop(null); }
    }

    [Fact]
    public void AClientGivesUpOnSilenceAndStopsOnAReject()
    {
        using var host = new Peer(27243, 0);
        // Clears what the host got, waits for the client's next hello and returns the peer id it
        // came from, which the host must use to answer.
        ulong HelloFrom() { host.Got.Clear(); Assert.True(Until(() => host.Message(1) != null, 3, host)); return host.Got.First(g => g.data[0] == 1).from; }
        try
        {
            Assert.True(Session.JoinUdp("127.0.0.1", 27243));
            HelloFrom();
            var hello = host.Message(1)!;
            Assert.Equal((2, "0.1.2"), (hello.I32(), hello.Str()));
            // Sixteen seconds of silence before any accept ends the attempt; after the accept
            // below, eleven seconds of silence ends the connection and the status names the host.
            Heard(16);
            Until(() => Session.Current == Session.Mode.Off, 2, host);
            Assert.Equal("no answer from the host", Session.Status);

            Assert.True(Session.JoinUdp("127.0.0.1", 27243));
            var guest = HelloFrom();
            host.Send(guest, true, w => { w.U8(2); w.Str("hostess"); w.I32(5); w.VarU(0); });
            Assert.True(Until(() => Session.Connected, 3, host));
            Heard(11);
            Until(() => Session.Current == Session.Mode.Off, 2, host);
            Assert.Equal("lost the connection to hostess", Session.Status);

            Assert.True(Session.JoinUdp("127.0.0.1", 27243));
            guest = HelloFrom();
            host.Send(guest, true, w => { w.U8(3); w.Str("nope"); });
            Assert.True(Until(() => Session.Current == Session.Mode.Off, 3, host));
            Assert.Equal("nope", Session.Status);
        }
        finally { Session.Stop(null); }
    }
}
