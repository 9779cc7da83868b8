/*
 * Reads the values ByteWriter produces, in the same order and little-endian layout, from a window
 * of a caller's byte array. Set points the reader at a new window without copying, so one instance
 * can be reused per packet. Every read checks Need first and throws on underflow instead of
 * reading past the window.
 */
using System;
using System.Text;
using UnityEngine;

namespace PapersCoop.Net;

public sealed class PacketReader
{
    private byte[] m_buf;
    private int m_pos;
    private int m_end;

    public PacketReader() { }

    public PacketReader(byte[] buf, int offset, int count) { Set(buf, offset, count); }

    public void Set(byte[] buf, int offset, int count)
    {
        m_buf = buf;
        m_pos = offset;
        m_end = offset + count;
    }

    public int Remaining => m_end - m_pos;
    public int Position => m_pos;
    public byte[] Buffer => m_buf;

    /// <summary>
    /// Compares against m_end, not the array length, so bytes after the window count as
    /// unavailable.
    /// </summary>
    private void Need(int n) { if (m_pos + n > m_end) throw new IndexOutOfRangeException("PacketReader underflow"); }

    public int U8() { Need(1); return m_buf[m_pos++]; }
    public bool Bool() => U8() != 0;
    public int U16() { Need(2); int v = m_buf[m_pos] | (m_buf[m_pos + 1] << 8); m_pos += 2; return v; }
    public uint U32()
    {
        Need(4);
        int v = m_buf[m_pos] | (m_buf[m_pos + 1] << 8) | (m_buf[m_pos + 2] << 16) | (m_buf[m_pos + 3] << 24);
        m_pos += 4;
        return (uint)v;
    }
    public int I32() => (int)U32();
    public ulong U64() { ulong lo = U32(), hi = U32(); return lo | (hi << 32); }
    public float F32() { var fb = new FloatBits(); fb.U = U32(); return fb.F; }

    public uint VarU()
    {
        uint result = 0;
        int shift = 0;
        while (true)
        {
            int b = U8();
            result |= (uint)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
            // Bounds a malformed varint: a continuation bit still set on the sixth byte throws
            // rather than looping on.
            if (shift > 35) throw new FormatException("VarU too long");
        }
        return result;
    }
    /// <summary>
    /// Undoes the zigzag: 1 gives 0 xor all-ones, which is -1, and 2 gives 1.
    /// </summary>
    public int VarI() { uint zz = VarU(); return (int)((zz >> 1) ^ (uint)-(int)(zz & 1)); }

    public string Str()
    {
        uint tag = VarU();
        // Tag 0 is null; tag 1 gives an empty string, since the length is the tag minus one.
        if (tag == 0) return null;
        int n = (int)tag - 1;
        Need(n);
        string s = Encoding.UTF8.GetString(m_buf, m_pos, n);
        m_pos += n;
        return s;
    }

    public void Bytes(byte[] dst, int offset, int count)
    {
        Need(count);
        System.Buffer.BlockCopy(m_buf, m_pos, dst, offset, count);
        m_pos += count;
    }

    public void Skip(int n) { Need(n); m_pos += n; }

    /// <summary>
    /// C# evaluates arguments left to right, so components come back in the order the writer sent
    /// them.
    /// </summary>
    public Vector2 Vec2() => new Vector2(F32(), F32());
    public Vector3 Vec3() => new Vector3(F32(), F32(), F32());
    public Vector4 Vec4() => new Vector4(F32(), F32(), F32(), F32());
    public Quaternion Quat() => new Quaternion(F32(), F32(), F32(), F32());
    public Color Col() => new Color(F32(), F32(), F32(), F32());
    public UnityEngine.Rect Rect() => new UnityEngine.Rect(F32(), F32(), F32(), F32());
}
