/*
 * Message type bytes and the protocol version for the co-op link, plus a struct that reads a
 * float's bits as a uint.
 */
using System.Runtime.InteropServices;

namespace PapersCoop.Net
{
    internal static class Proto
    {
        /// <summary>
        /// Version 2.
        /// </summary>
        public const int Version = 2;

        public const byte MsgHello = 1;
        public const byte MsgWelcome = 2;
        public const byte MsgReject = 3;
        public const byte MsgBye = 4;
        public const byte MsgReady = 5;
        public const byte MsgInput = 6;
        public const byte MsgHash = 7;
        public const byte MsgPing = 8;
        public const byte MsgPong = 9;
    }

    /// <summary>
    /// Both fields share offset 0, so writing F = 1.0f makes U read 0x3F800000.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FloatBits
    {
        [FieldOffset(0)] public float F;
        [FieldOffset(0)] public uint U;
    }
}
