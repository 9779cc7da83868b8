/*
 * Runs a small reliable-UDP protocol over one non-blocking socket. Byte 0 of each datagram is its
 * type. Reliable fragments carry a little-endian sequence in bytes 1-2, begin/end flags in byte 3
 * and payload from byte 4. Acks carry the receiver's next expected sequence and a 32-bit mask.
 * Poll drains incoming datagrams, releases simulated delays, resends overdue fragments and sends
 * at most one ack per peer. Send splits reliable messages, queues them in Unacked and sends them
 * once at once. A client knows only the host, registered as peer 1 at construction; a host
 * registers every new endpoint it hears from.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace PapersCoop.Net
{
    /// <summary>
    /// UDP transport. Unreliable packets go out as single datagrams; reliable
    /// messages are split into fragments of up to FragmentSize bytes,
    /// sequenced, acknowledged with a cumulative ack plus a 32-bit selective
    /// ack mask, and retransmitted on an RTT-paced timeout.
    /// </summary>
    public sealed class UdpTransport : ITransport
    {
        const byte PktUnreliable = 1;
        const byte PktReliable = 2;
        const byte PktAck = 3;

        const int FragmentSize = 1100;
        /// <summary>Receive window, in packets. Reliable packets further ahead
        /// than this are dropped.</summary>
        const int Window = 1024;

        sealed class Peer
        {
            public ulong Id;
            public EndPoint EndPoint;
            public ushort NextSendSeq;
            public ushort NextRecvSeq;

            public readonly LinkedList<Pending> Unacked = new LinkedList<Pending>();
            public readonly Dictionary<ushort, byte[]> OutOfOrder = new Dictionary<ushort, byte[]>();

            /// <summary>Reassembly buffer for the fragmented reliable message
            /// being delivered. Fragments are delivered in sequence order, so
            /// Begin/End arrive contiguously.</summary>
            public byte[] Assembly = new byte[4096];
            public int AssemblyLen;

            public bool AckPending;

            /// <summary>Round-trip estimate (seconds) that paces retransmits.
            /// Pulled toward the measured send-to-ack time of fragments that
            /// needed exactly one send.</summary>
            public float Rtt = 0.1f;
        }

        sealed class Pending
        {
            public ushort Seq;
            public byte[] Data;
            public int Length;
            public float LastSend;
            /// <summary>Times sent. Acks for a retransmitted fragment are
            /// ignored for Rtt -- they can't be attributed to either copy.</summary>
            public int Sends;
        }

        readonly Socket m_socket;
        readonly bool m_isHost;
        bool m_closed;
        readonly byte[] m_recv = new byte[2048];
        readonly byte[] m_send = new byte[2048];

        readonly Dictionary<ulong, Peer> m_peers = new Dictionary<ulong, Peer>();
        readonly Dictionary<string, ulong> m_peerByEndpoint = new Dictionary<string, ulong>();
        public const ulong HostPeerId = 1;
        /// <summary>
        /// Ids start at HostPeerId, so on a client the host becomes peer 1, and on a host the first
        /// guest heard from also gets id 1.
        /// </summary>
        ulong m_nextPeerId = HostPeerId;

        public string Name { get { return "UDP"; } }
        public int MaxUnreliableSize { get { return 1200; } }

        public int LocalPort { get; private set; }

        // Test knobs: artificial latency, jitter, and packet loss applied to
        // every outgoing datagram.
        public static float SimLatencyMs;
        public static float SimJitterMs;
        public static float SimLossPercent;
        readonly List<Delayed> m_delayed = new List<Delayed>();
        readonly System.Random m_simRandom = new System.Random();
        struct Delayed { public float Due; public EndPoint To; public byte[] Data; }

        public UdpTransport(int bindPort, string hostAddress, int hostPort)
        {
            // A null host address means we are the host and accept any sender.
            m_isHost = hostAddress == null;
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_socket.Blocking = false;
            try { m_socket.IOControl(unchecked((int)0x9800000C), new byte[4], null); }
            catch { /* not supported everywhere */ }
            m_socket.ReceiveBufferSize = 1 << 20;
            m_socket.SendBufferSize = 1 << 20;
            m_socket.Bind(new IPEndPoint(IPAddress.Any, bindPort));
            LocalPort = ((IPEndPoint)m_socket.LocalEndPoint).Port;

            if (!m_isHost)
            {
                IPAddress ip;
                if (!IPAddress.TryParse(hostAddress, out ip))
                {
                    // Takes the first IPv4 address, since the socket is InterNetwork only.
                    IPAddress[] addrs = Dns.GetHostAddresses(hostAddress);
                    ip = null;
                    foreach (IPAddress a in addrs)
                        if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; break; }
                    if (ip == null) throw new Exception("Cannot resolve " + hostAddress);
                }
                GetOrAddPeer(new IPEndPoint(ip, hostPort));
            }
        }

        void FlushDelayed(float now)
        {
            // RemoveAt(i--) steps the index back so the entry that slides into slot i is still
            // checked.
            for (int i = 0; i < m_delayed.Count; i++)
            {
                Delayed d = m_delayed[i];
                if (d.Due > now) continue;
                try { m_socket.SendTo(d.Data, 0, d.Data.Length, SocketFlags.None, d.To); } catch (SocketException) { }
                m_delayed.RemoveAt(i--);
            }
        }

        Peer GetOrAddPeer(EndPoint ep)
        {
            string key = ep.ToString();
            ulong id;
            if (m_peerByEndpoint.TryGetValue(key, out id)) return m_peers[id];
            Peer p = new Peer { Id = m_nextPeerId++, EndPoint = ep };
            m_peers[p.Id] = p;
            m_peerByEndpoint[key] = p.Id;
            return p;
        }

        public void Poll(PacketHandler onReceive)
        {
            if (m_closed) return;
            float now = Time.realtimeSinceStartup;
            if (m_delayed.Count > 0) FlushDelayed(now);

            int budget = 4096;
            while (budget-- > 0)
            {
                // A fresh endpoint each pass, because ReceiveFrom writes the sender into it by
                // ref.
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    if (m_closed || m_socket.Available <= 0) break;
                    n = m_socket.ReceiveFrom(m_recv, ref from);
                }
                catch (SocketException) { continue; }

                if (n <= 0) continue;
                // Client: accept datagrams from the host alone.
                Peer peer;
                // A client drops any datagram whose endpoint string differs from the host's.
                if (!m_isHost && !(m_peers.TryGetValue(HostPeerId, out peer)
                    && peer.EndPoint.ToString() == from.ToString())) continue;
                peer = GetOrAddPeer(from);

                try { HandlePacket(peer, m_recv, n, now, onReceive); }
                catch (Exception ex) { Plugin.L.LogError("[UDP] packet handling failed: " + ex); }
            }
            if (m_closed) return;

            foreach (Peer p in m_peers.Values)
            {
                // The retransmit timeout is 1.5 Rtt plus 30 ms, clamped to 60 ms-1 s. Rtt 0.1
                // gives 0.18 s; Rtt 0.01 gives 0.045, raised to 0.06.
                float timeout = Mathf.Clamp(p.Rtt * 1.5f + 0.03f, 0.06f, 1.0f);
                foreach (Pending pk in p.Unacked)
                {
                    if (now - pk.LastSend < timeout) continue;
                    // Bumping Sends past 1 takes this fragment's later ack out of the Rtt
                    // estimate.
                    pk.LastSend = now;
                    pk.Sends++;
                    RawSend(p, pk.Data, pk.Length);
                }
                // One ack per Poll covers every reliable fragment received since the last one.
                if (p.AckPending) SendAck(p);
            }
        }

        void HandlePacket(Peer p, byte[] buf, int n, float now, PacketHandler onReceive)
        {
            byte pktType = buf[0];

            if (pktType == PktUnreliable)
            {
                onReceive(p.Id, buf, 1, n - 1, false);
                return;
            }

            if (pktType == PktReliable)
            {
                if (n < 4) return;
                // In-order fragments are delivered at once; later ones are held
                // until the gap before them is filled.
                ushort seq = (ushort)(buf[1] | buf[2] << 8);
                // The short cast makes the gap wrap-safe: with NextRecvSeq 65535 and seq 1, 1 -
                // 65535 = -65534 becomes 2.
                int gap = (short)(seq - p.NextRecvSeq);
                // Duplicates and out-of-window fragments also trigger an ack, so a sender whose
                // earlier ack was lost stops resending.
                p.AckPending = true;
                // A negative gap means already delivered. A gap of 1024 or more is dropped and
                // left to retransmission.
                if (gap < 0 || gap >= Window) return;
                byte[] held;
                if (gap > 0)
                {
                    if (!p.OutOfOrder.ContainsKey(seq))
                    {
                        // Copies the datagram because m_recv is reused by the next ReceiveFrom.
                        byte[] copy = new byte[n];
                        System.Buffer.BlockCopy(buf, 0, copy, 0, n);
                        p.OutOfOrder[seq] = copy;
                    }
                    return;
                }
                DeliverFragment(p, buf, n, onReceive);
                p.NextRecvSeq++;
                // Delivers any held fragments that now follow in sequence, one after another.
                while (p.OutOfOrder.TryGetValue(p.NextRecvSeq, out held))
                {
                    p.OutOfOrder.Remove(p.NextRecvSeq);
                    DeliverFragment(p, held, held.Length, onReceive);
                    p.NextRecvSeq++;
                }
                return;
            }

            if (pktType == PktAck)
            {
                // Everything before ackedThrough is acknowledged, plus each
                // later sequence whose bit is set in the selective-ack mask.
                if (n < 7) return;
                ushort ackedThrough = (ushort)(buf[1] | buf[2] << 8);
                uint sack = (uint)(buf[3] | buf[4] << 8 | buf[5] << 16 | buf[6] << 24);
                LinkedListNode<Pending> node = p.Unacked.First;
                while (node != null)
                {
                    LinkedListNode<Pending> next = node.Next;
                    // Here delta < 0 means the fragment precedes ackedThrough and was delivered.
                    // Otherwise bit delta-1 marks it. With ackedThrough 10 and mask 0b101,
                    // fragments below 10, 11 and 13 are removed, while 10 and 12 stay.
                    int delta = (short)(node.Value.Seq - ackedThrough);
                    if (delta < 0 || (delta > 0 && delta <= 32 && (sack & (1u << (delta - 1))) != 0))
                    {
                        // Karn's algorithm: only a fragment sent exactly once
                        // gives an unambiguous round trip.
                        if (node.Value.Sends == 1) p.Rtt = Mathf.Lerp(p.Rtt, now - node.Value.LastSend, 0.2f);
                        p.Unacked.Remove(node);
                    }
                    node = next;
                }
            }
        }

        void DeliverFragment(Peer p, byte[] buf, int n, PacketHandler onReceive)
        {
            byte flags = buf[3];
            int payload = n - 4;
            // Flag bit 1 (begin) discards any partial message and starts a new one.
            if ((flags & 1) != 0) p.AssemblyLen = 0;
            if (p.AssemblyLen + payload > p.Assembly.Length)
            {
                // Grows at least twofold, keeping the bytes assembled so far.
                byte[] bigger = new byte[Math.Max(p.Assembly.Length * 2, p.AssemblyLen + payload)];
                System.Buffer.BlockCopy(p.Assembly, 0, bigger, 0, p.AssemblyLen);
                p.Assembly = bigger;
            }
            System.Buffer.BlockCopy(buf, 4, p.Assembly, p.AssemblyLen, payload);
            p.AssemblyLen += payload;
            if ((flags & 2) != 0)
            {
                int len = p.AssemblyLen;
                p.AssemblyLen = 0;
                // The handler gets the shared Assembly buffer, which the next message overwrites.
                onReceive(p.Id, p.Assembly, 0, len, true);
            }
        }

        void SendAck(Peer p)
        {
            p.AckPending = false;
            uint sack = 0;
            // Bit i-1 is set when sequence NextRecvSeq + i is held out of order.
            for (int i = 1; i <= 32; i++)
            {
                ushort seq = (ushort)(p.NextRecvSeq + i);
                if (p.OutOfOrder.ContainsKey(seq)) sack |= (1u << (i - 1));
            }
            m_send[0] = PktAck;
            // The ack sends NextRecvSeq, the first sequence not yet delivered. The sender treats
            // everything before it as acknowledged.
            m_send[1] = (byte)p.NextRecvSeq;
            m_send[2] = (byte)(p.NextRecvSeq >> 8);
            m_send[3] = (byte)sack;
            m_send[4] = (byte)(sack >> 8);
            m_send[5] = (byte)(sack >> 16);
            m_send[6] = (byte)(sack >> 24);
            RawSend(p, m_send, 7);
        }

        void RawSend(Peer p, byte[] data, int len)
        {
            if (SimLatencyMs > 0 || SimJitterMs > 0 || SimLossPercent > 0)
            {
                // Simulated loss drops the datagram before any delay is applied.
                if (SimLossPercent > 0 && m_simRandom.NextDouble() * 100.0 < SimLossPercent) return;
                // The copy is needed because callers pass m_send, which the next send overwrites.
                byte[] copy = new byte[len];
                System.Buffer.BlockCopy(data, 0, copy, 0, len);
                // The delay is the latency plus a uniform share of the jitter: 50 ms latency and
                // 20 ms jitter give 50-70 ms.
                float delay = (SimLatencyMs + (float)m_simRandom.NextDouble() * SimJitterMs) / 1000f;
                m_delayed.Add(new Delayed { Due = Time.realtimeSinceStartup + delay, To = p.EndPoint, Data = copy });
                return;
            }
            try { m_socket.SendTo(data, 0, len, SocketFlags.None, p.EndPoint); }
            catch (SocketException) { }
        }

        public bool Send(ulong peerId, byte[] data, int length, bool reliable)
        {
            if (m_closed) return false;
            Peer p;
            if (!m_peers.TryGetValue(peerId, out p)) return false;
            if (!reliable)
            {
                // The unreliable path fits type byte plus payload in the 2048-byte m_send buffer.
                if (length + 1 > m_send.Length) return false; // too big for one unreliable datagram
                m_send[0] = PktUnreliable;
                System.Buffer.BlockCopy(data, 0, m_send, 1, length);
                RawSend(p, m_send, length + 1);
                return true;
            }

            float now = Time.realtimeSinceStartup;
            int offset = 0;
            bool begin = true;
            do
            {
                // A 2500-byte message becomes fragments of 1100, 1100 and 300 bytes, flagged
                // begin, none and end. A zero-length message still sends one empty fragment
                // flagged both begin and end.
                int payload = Math.Min(FragmentSize, length - offset);
                // Each fragment gets its own buffer, because Unacked keeps it for retransmission.
                byte[] buf = new byte[payload + 4];
                // One sequence number per fragment, wrapping after 65535.
                ushort seq = p.NextSendSeq++;
                buf[0] = PktReliable;
                buf[1] = (byte)seq;
                buf[2] = (byte)(seq >> 8);
                byte flags = 0;
                if (begin) flags |= 1;
                if (offset + payload >= length) flags |= 2;
                buf[3] = flags;
                System.Buffer.BlockCopy(data, offset, buf, 4, payload);

                Pending pending = new Pending
                {
                    Seq = seq,
                    Data = buf,
                    Length = buf.Length,
                    LastSend = now,
                    Sends = 1 // the immediate send below
                };
                p.Unacked.AddLast(pending);
                RawSend(p, buf, buf.Length);
                offset += payload;
                begin = false;
            }
            while (offset < length);
            return true;
        }

        /// <summary>
        /// Forget one peer entirely; a later datagram from its endpoint
        /// registers it again as a new peer.
        /// </summary>
        public void ClosePeer(ulong peerId)
        {
            Peer p;
            // Removing the peer also drops its unacked fragments and held out-of-order data.
            if (!m_peers.TryGetValue(peerId, out p)) return;
            m_peers.Remove(peerId);
            m_peerByEndpoint.Remove(p.EndPoint.ToString());
        }

        public void Shutdown()
        {
            if (m_closed) return;
            // Send every pending reliable fragment once more before closing.
            foreach (Peer p in m_peers.Values)
            {
                foreach (Pending pk in p.Unacked)
                {
                    // Use the pending buffer, which still holds this
                    // fragment's PktReliable header.
                    RawSend(p, pk.Data, pk.Length);
                }
            }
            // Once closed, Poll and Send return at once.
            m_closed = true;
            try { m_socket.Close(); } catch { }
            m_peers.Clear();
            m_peerByEndpoint.Clear();
        }

        public LinkInfo GetLinkInfo(ulong peerId) { return default(LinkInfo); }

        public string DescribePeer(ulong peerId)
        {
            Peer p;
            // Unknown ids are described by their number.
            if (!m_peers.TryGetValue(peerId, out p)) return peerId.ToString();
            return p.EndPoint.ToString();
        }
    }
}
