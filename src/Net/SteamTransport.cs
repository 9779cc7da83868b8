/*
 * Moves packets through the SteamFlat calls on channels 0 and 1 and hands each one to the caller's
 * handler. Senders are filtered by Allowed. The open set makes sure a peer's session is accepted
 * only once, whether the peer first shows up by sending to us or by being sent to. ClosePeer and
 * Shutdown clear that set so a later contact accepts the session again.
 */
using System;
using System.Collections.Generic;

namespace PapersCoop.Net
{
    /// <summary>
    /// Steam P2P transport on top of the flat Steam calls in SteamFlat.
    /// </summary>
    internal sealed class SteamTransport : ITransport
    {
        byte[] recv = new byte[65536];
        readonly HashSet<ulong> open = new HashSet<ulong>();

        public Func<ulong, bool> Allowed = id => true;

        public string Name { get { return "Steam P2P"; } }
        public int MaxUnreliableSize { get { return 1200; } }

        public void Poll(PacketHandler onReceive)
        {
            // Read both channels; channel 0 carries the reliable traffic.
            for (int ch = 0; ch <= 1; ch++) Drain(ch, onReceive);
        }

        void Drain(int channel, PacketHandler onReceive)
        {
            // Caps reads at 4096 packets per channel per Poll, which bounds one frame's work;
            // anything left waits for the next Poll.
            int budget = 4096;
            while (true)
            {
                uint size;
                if (!SteamFlat.Available(channel, out size)) break;
                if (budget-- <= 0) break;
                // Grows the buffer to fit, at least doubling: a 70000-byte packet with a
                // 65536-byte buffer gives max(70000, 131072) = 131072.
                if (size > recv.Length) recv = new byte[Math.Max((int)size, recv.Length * 2)];

                uint outSize;
                ulong peer;
                if (!SteamFlat.Read(channel, recv, out outSize, out peer)) break;
                if (outSize == 0) continue;
                if (!Allowed(peer)) continue;

                // HashSet.Add is true only the first time, so Accept runs once per peer until
                // ClosePeer removes it.
                if (open.Add(peer)) SteamFlat.Accept(peer);
                // The handler sees the shared recv buffer, which the next Read overwrites. A
                // throwing handler is logged so the remaining packets still drain.
                try { onReceive(peer, recv, 0, (int)outSize, channel == 0); }
                catch (Exception ex) { Plugin.L.LogError("[Steam] packet handling failed: " + ex); }
            }
        }

        public void Open(ulong peer)
        {
            if (open.Add(peer)) SteamFlat.Accept(peer);
        }

        public bool Send(ulong peer, byte[] data, int length, bool reliable)
        {
            Open(peer);
            return SteamFlat.Send(peer, data, length, reliable);
        }

        public void ClosePeer(ulong peer)
        {
            open.Remove(peer);
            try { SteamFlat.Close(peer); }
            catch { }
        }

        public void Shutdown()
        {
            // Iterates a copy because ClosePeer removes entries from open.
            foreach (ulong p in new List<ulong>(open)) ClosePeer(p);
        }

        public LinkInfo GetLinkInfo(ulong peer) { return default(LinkInfo); }

        public string DescribePeer(ulong peer)
        {
            string name = SteamFlat.NameOf(peer);
            if (!string.IsNullOrEmpty(name) && name != "[unknown]") return name;
            return peer.ToString();
        }
    }
}
