/*
 * Tests the UDP transport and the packet encoding directly. TransportTests runs a host Peer and a
 * client Peer, and reads the client's private per-peer resend list through reflection. One test
 * turns on the transport's static loss and jitter simulation and resets it in a finally.
 * PacketTests writes every value type with ByteWriter and reads it back with PacketReader, then
 * checks varint lengths, zigzag signs and the errors for bad input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using PapersCoop.Net;
using Xunit;

namespace PapersCoop.Tests;

[Collection("game")]
public class TransportTests
{
    /// <summary>
    /// i*7 alone repeats every 256 bytes; the i/251 term shifts later runs, so byte 256 is 1 rather
    /// than 0 and a misplaced fragment shows.
    /// </summary>
    private static byte[] Pattern(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + i / 251)).ToArray();

    /// <summary>How many reliable fragments to the host wait for an ack.</summary>
    private static int Unacked(UdpTransport t)
    {
        // m_peers is keyed by peer id; the client's only peer is the host, and its Unacked
        // collection holds the reliable fragments still waiting for an ack.
        var peer = ((IDictionary)typeof(UdpTransport).GetField("m_peers", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(t)!)[UdpTransport.HostPeerId]!;
        return ((ICollection)peer.GetType().GetField("Unacked")!.GetValue(peer)!).Count;
    }

    [Fact]
    public void AReliableMessageLargerThanAFragmentArrivesWholeAndInOrderThroughLossAndReordering()
    {
        using var host = new Peer(27251, 0);
        using var client = new Peer(0, 27251);
        byte[] big = Pattern(5000), small = { 9, 8, 7 };
        // With 30 percent of packets dropped and 40 ms of jitter, both messages must still arrive
        // whole, once each and in sending order.
        UdpTransport.SimLossPercent = 30; UdpTransport.SimJitterMs = 40;
        try
        {
            client.Transport.Send(UdpTransport.HostPeerId, big, big.Length, true);
            client.Transport.Send(UdpTransport.HostPeerId, small, small.Length, true);
            Assert.True(World.RunUntil(() => { host.Poll(); client.Poll(); return host.Got.Count >= 2; }, 15));
        }
        finally { UdpTransport.SimLossPercent = UdpTransport.SimJitterMs = 0; }
        Assert.Equal(2, host.Got.Count);
        Assert.Equal(big, host.Got[0].data);
        Assert.Equal(small, host.Got[1].data);
        Assert.True(host.Got.All(g => g.reliable));
    }

    [Fact]
    public void AnAckTakesTheFragmentsOffTheResendList()
    {
        using var host = new Peer(27252, 0);
        using var client = new Peer(0, 27252);
        client.Transport.Send(UdpTransport.HostPeerId, Pattern(3000), 3000, true);
        // A reliable send of 3000 bytes is cut into three fragments, and all of them stay on the
        // resend list until the host acks them.
        Assert.Equal(3, Unacked(client.Transport));
        Assert.True(World.RunUntil(() => { host.Poll(); client.Poll(); return Unacked(client.Transport) == 0; }, 3));
        Assert.Single(host.Got);
    }
}

public class PacketTests
{
    [Fact]
    public void EveryTypeRoundTrips()
    {
        // A starting capacity of 4 makes the writer grow several times along the way.
        var w = new ByteWriter(4);
        w.U8(250); w.Bool(true); w.U16(65535); w.U32(uint.MaxValue); w.I32(-5); w.U64(ulong.MaxValue - 1); w.F32(-1.5f);
        // Str keeps null apart from the empty string, and Bytes writes only the two bytes from
        // offset 1, so 2 and 3 come back.
        w.Str(null); w.Str(""); w.Str("пограничник ✓"); w.Bytes(new byte[] { 1, 2, 3, 4 }, 1, 2);
        w.Vec2(new UnityEngine.Vector2(1, 2)); w.Vec3(new UnityEngine.Vector3(3, 4, 5)); w.Vec4(new UnityEngine.Vector4(6, 7, 8, 9));
        w.Quat(new UnityEngine.Quaternion(0.5f, 0, 0, 1)); w.Col(new UnityEngine.Color(1, 0.5f, 0, 1)); w.Rect(new UnityEngine.Rect(1, 2, 30, 40));
        var r = new PacketReader(w.ToArray(), 0, w.Length);
        Assert.Equal((250, true, 65535, uint.MaxValue, -5, ulong.MaxValue - 1, -1.5f), (r.U8(), r.Bool(), r.U16(), r.U32(), r.I32(), r.U64(), r.F32()));
        Assert.Equal(((string?)null, "", "пограничник ✓"), (r.Str(), r.Str(), r.Str()));
        var two = new byte[2]; r.Bytes(two, 0, 2);
        Assert.Equal(new byte[] { 2, 3 }, two);
        Assert.Equal((2f, 5f, 9f, 1f), (r.Vec2().y, r.Vec3().z, r.Vec4().w, r.Quat().w));
        Assert.Equal((0.5f, 40f), (r.Col().g, r.Rect().height));
        Assert.Equal(0, r.Remaining);
        Assert.Throws<IndexOutOfRangeException>(() => r.U8());
    }

    [Theory]
    [InlineData(127u, 1)] [InlineData(128u, 2)] [InlineData(uint.MaxValue, 5)]
    public void VarintsTakeTheirLength(uint v, int bytes)
    {
        var w = new ByteWriter();
        w.VarU(v);
        Assert.Equal(bytes, w.Length);
        Assert.Equal(v, new PacketReader(w.Buffer, 0, w.Length).VarU());
    }

    [Fact]
    public void ZigzagKeepsSmallNegativesShortAndTheEdgesWhole()
    {
        var w = new ByteWriter();
        // Zigzag encoding turns -1 into 1, which fits in a single byte.
        w.VarI(-1);
        Assert.Equal(new byte[] { 1 }, w.ToArray());
        foreach (int v in new[] { int.MinValue, int.MaxValue, -64, 64 })
        {
            w.Reset(); w.VarI(v);
            Assert.Equal(v, new PacketReader(w.Buffer, 0, w.Length).VarI());
        }
        // Varints carry 7 bits per byte, low bits first: the low bits of 300 are 0x2C, sent as
        // 0xAC with the continue bit set, followed by 300 >> 7 = 2.
        Assert.Equal(new byte[] { 0xAC, 0x02 }, Bytes(300));
        // Seven bytes that keep the value going are too long for a uint and raise FormatException;
        // a string whose length runs past the buffer raises IndexOutOfRangeException.
        Assert.Throws<FormatException>(() => new PacketReader(new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x01 }, 0, 7).VarU());
        Assert.Throws<IndexOutOfRangeException>(() => new PacketReader(new byte[] { 0x05, 0x61 }, 0, 2).Str());
    }

    private static byte[] Bytes(uint v) { var w = new ByteWriter(); w.VarU(v); return w.ToArray(); }
}
