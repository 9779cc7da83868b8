/*
 * Serializes values into one growable byte array that callers read through Buffer and Length, or
 * copy out with ToArray. Reset rewinds the cursor for reuse without freeing memory. Each write
 * first calls Ensure for its byte count, then stores bytes low byte first at the cursor, in the
 * layout PacketReader reads.
 */
using System;
using System.Text;
using UnityEngine;

namespace PapersCoop.Net;

// Packet building into a growable byte[] - multi-byte numbers are little-endian.
public sealed class ByteWriter
{
    private byte[] m_buf;
    private int m_pos;

    /// <summary>
    /// Capacity is at least 16 bytes, so the doubling in Ensure always grows from a non-zero size.
    /// </summary>
    public ByteWriter(int capacity = 1024) { m_buf = new byte[Math.Max(16, capacity)]; }

    public byte[] Buffer => m_buf;
    public int Length => m_pos;
    public int Position { get => m_pos; set { Ensure(value); m_pos = value; } }

    public void Reset() { m_pos = 0; }

    private void Ensure(int needed)
    {
        if (needed <= m_buf.Length)
            return;
        // Doubles until the need fits: a 16-byte buffer asked for 40 goes to 32, then 64. Only the
        // first m_pos bytes are carried over.
        int cap = m_buf.Length * 2;
        while (cap < needed) cap *= 2;
        var nb = new byte[cap];
        System.Buffer.BlockCopy(m_buf, 0, nb, 0, m_pos);
        m_buf = nb;
    }

    public void U8(int v) { Ensure(m_pos + 1); m_buf[m_pos++] = (byte)v; }
    public void Bool(bool v) => U8(v ? 1 : 0);
    public void U16(int v) { Ensure(m_pos + 2); m_buf[m_pos++] = (byte)v; m_buf[m_pos++] = (byte)(v >> 8); }
    public void U32(uint v)
    {
        Ensure(m_pos + 4);
        m_buf[m_pos++] = (byte)v;
        m_buf[m_pos++] = (byte)(v >> 8);
        m_buf[m_pos++] = (byte)(v >> 16);
        m_buf[m_pos++] = (byte)(v >> 24);
    }
    public void I32(int v) => U32((uint)v);
    public void U64(ulong v) { U32((uint)v); U32((uint)(v >> 32)); }
    public void F32(float f) { var fb = new FloatBits { F = f }; U32(fb.U); }

    // LEB128-style varint, zigzag for signed - keeps coordinates and small ids compact
    public void VarU(uint v)
    {
        // Five bytes is the most a 32-bit value needs at seven bits per byte. For example, 300 is
        // written as 0xAC then 0x02.
        Ensure(m_pos + 5);
        while (v >= 0x80) { m_buf[m_pos++] = (byte)(v | 0x80); v >>= 7; }
        m_buf[m_pos++] = (byte)v;
    }
    /// <summary>
    /// Zigzag maps 0, -1, 1, -2 to 0, 1, 2, 3, so small negatives also stay short.
    /// </summary>
    public void VarI(int v) => VarU((uint)((v << 1) ^ (v >> 31)));

    public void Str(string s)
    {
        if (s == null) { VarU(0); return; }
        int n = Encoding.UTF8.GetByteCount(s);
        // The length prefix is the byte count plus one, so 0 marks null and 1 marks an empty
        // string.
        VarU((uint)(n + 1));
        Ensure(m_pos + n);
        Encoding.UTF8.GetBytes(s, 0, s.Length, m_buf, m_pos);
        m_pos += n;
    }

    public void Bytes(byte[] data, int offset, int count)
    {
        Ensure(m_pos + count);
        System.Buffer.BlockCopy(data, offset, m_buf, m_pos, count);
        m_pos += count;
    }

    public void Vec2(Vector2 v) { F32(v.x); F32(v.y); }
    public void Vec3(Vector3 v) { F32(v.x); F32(v.y); F32(v.z); }
    public void Vec4(Vector4 v) { F32(v.x); F32(v.y); F32(v.z); F32(v.w); }
    public void Quat(Quaternion q) { F32(q.x); F32(q.y); F32(q.z); F32(q.w); }
    public void Col(Color c) { F32(c.r); F32(c.g); F32(c.b); F32(c.a); }
    public void Rect(Rect r) { F32(r.x); F32(r.y); F32(r.width); F32(r.height); }

    public byte[] ToArray()
    {
        var a = new byte[m_pos];
        System.Buffer.BlockCopy(m_buf, 0, a, 0, m_pos);
        return a;
    }
}
