/*
 * A packet transport addressed by numeric peer id: Poll hands received packets to a PacketHandler,
 * and Send sends a byte count, reliably or not.
 */
namespace PapersCoop.Net
{
    /// <summary>
    /// The packet is buffer[offset .. offset + length), not the whole array.
    /// </summary>
    public delegate void PacketHandler(ulong peer, byte[] buffer, int offset, int length, bool reliable);

    public interface ITransport
    {
        string Name
        {
            get;
        }

        int MaxUnreliableSize
        {
            get;
        }

        void Poll(PacketHandler onReceive);

        /// <summary>
        /// Only the first length bytes of data are sent.
        /// </summary>
        bool Send(ulong peer, byte[] data, int length, bool reliable);

        void ClosePeer(ulong peer);

        void Shutdown();

        string DescribePeer(ulong peer);

        LinkInfo GetLinkInfo(ulong peer);
    }

    /// <summary>
    /// A snapshot of one peer's link: whether it goes through a relay and how much is still queued.
    /// </summary>
    public struct LinkInfo
    {
        public bool Relay;

        public int QueuedBytes;

        public int QueuedPackets;
    }
}
