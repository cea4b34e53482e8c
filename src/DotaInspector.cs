/*
 * Reads raw byte blocks and 32-bit base-128 varints from a BinaryReader, expands Snappy-compressed
 * blocks, and reads fields from a bit stream. Blocks caps raw block reads and expanded sizes with
 * one shared Limit. Bits holds its own read position over a Cursor's range and reads
 * least-significant bit first. It decodes variable-width ids, varint lengths and byte-sized
 * bodies, all from that one advancing position. Malformed or truncated input throws the exception
 * that Data.Bad builds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using NAudio.Wave;

namespace DotaInspector
{
static class Blocks
{
    /// <summary>
    /// 32 &lt;&lt; 20 is 33,554,432 bytes (32 MiB).
    /// </summary>
    internal const int Limit = 32 << 20;
    public static byte[] Exact(BinaryReader r, int n)
    {
        // Checks the bytes left in the stream before reading, so a corrupt length fails here
        // instead of allocating a large array; the stream must report Length and Position.
        if (n < 0 || n > Limit || n > r.BaseStream.Length - r.BaseStream.Position) throw Data.Bad("Truncated or oversized block.");
        byte[] b = r.ReadBytes(n);
        if (b.Length != n) throw new EndOfStreamException();
        return b;
    }
    public static uint Var(BinaryReader r)
    {
        uint n = 0;
        // Groups are read low first, at most five; the fifth byte (s == 28) may add only 4 bits,
        // so the result fits in 32 bits. For example, 0xAC 0x02 gives 0x2C | 2 << 7 = 300.
        for (int s = 0; s <= 28; s += 7)
        {
            int b = r.ReadByte();
            if (s == 28 && b > 0x0f) break;
            n |= (uint)(b & 127) << s;
            if (b < 128) return n;
        }
        throw Data.Bad("Invalid replay command header.");
    }
    public static byte[] Snappy(byte[] input)
    {
        Cursor r = new Cursor(input);
        // The block starts with its expanded length, which sizes the output exactly.
        ulong expanded = r.Var();
        if (expanded > Limit) throw Data.Bad("Expanded replay block exceeds limit.");
        byte[] o = new byte[(int)expanded];
        int w = 0;
        while (r.Left > 0)
        {
            int tag = r.Byte(), type = tag & 3, n, offset;
            if (type == 0)
            {
                // Literal tag: the upper six bits hold length minus one; values 60 to 63 mean that
                // 1 to 4 following little-endian bytes hold it. For example, tag 0x0C gives len 3
                // and copies 4 bytes.
                long len = tag >> 2;
                if (len >= 60)
                {
                    n = (int)len - 59;
                    len = 0;
                    for (int i = 0; i < n; i++) len |= (long)r.Byte() << 8 * i;
                }
                // len + 1 must fit in the space left in the output.
                if (len >= o.Length - w) throw Data.Bad("Invalid Snappy literal.");
                n = (int)len + 1;
                Cursor c = r.Take(n);
                Buffer.BlockCopy(c.B, c.P, o, w, n);
            }
            else
            {
                // Type 1 gives length 4 to 11 from tag bits 2 to 4, and an 11-bit offset from tag
                // bits 5 to 7 plus one byte. Types 2 and 3 give length 1 to 64, with a 2-byte or
                // 4-byte little-endian offset.
                if (type == 1) { n = 4 + (tag >> 2 & 7); offset = (tag & 0xe0) << 3 | r.Byte(); }
                else
                {
                    n = 1 + (tag >> 2); offset = r.Byte() | r.Byte() << 8;
                    if (type == 3) offset |= r.Byte() << 16 | r.Byte() << 24;
                }
                // A fourth offset byte of 0x80 or more makes offset negative, so offset <= 0
                // rejects it too.
                if (offset <= 0 || offset > w || n > o.Length - w) throw Data.Bad("Invalid Snappy back-reference.");
                // When the source overlaps the bytes being written, the byte-by-byte loop repeats
                // the pattern. For example, offset 1 and n 5 write the previous byte five times.
                if (offset >= n) Buffer.BlockCopy(o, w - offset, o, w, n);
                else for (int i = 0; i < n; i++) o[w + i] = o[w - offset + i];
            }
            w += n;
        }
        if (w != o.Length) throw Data.Bad("Truncated Snappy block.");
        return o;
    }
}

struct Bits
{
    byte[] b; int bit, end;
    public Bits(Cursor c) { b = c.B; bit = c.P << 3; end = c.End << 3; }
    public int Left { get { return end - bit; } }
    int Get(int n)
    {
        // The loop takes whatever bits remain in the current byte, then moves on. For example, at
        // bit 5, Get(6) takes 3 high bits of this byte and then 3 low bits of the next.
        if (n > Left) throw Data.Bad("Truncated packet bitstream.");
        int v = 0, s = 0;
        while (n > 0)
        {
            int i = bit & 7, take = Math.Min(n, 8 - i);
            v |= ((b[bit >> 3] >> i) & ((1 << take) - 1)) << s;
            s += take; n -= take; bit += take;
        }
        return v;
    }
    public int Id()
    {
        // The top two of the six bits choose how many more bits follow: 0, 4, 8 or 28. Those bits
        // are placed above the low four. For example, s = 0x15 followed by 3 gives 5 | 3 << 4 =
        // 53.
        int s = Get(6), type = s >> 4;
        return type == 0 ? s : (s & 15) | (type == 1 ? Get(4) : type == 2 ? Get(8) : Get(28)) << 4;
    }
    public int Size()
    {
        uint n = 0;
        for (int s = 0; s <= 28; s += 7)
        {
            int b = Get(8);
            // Like Blocks.Var, but the fifth group may carry only 3 bits, so the result stays a
            // non-negative int.
            if (s == 28 && b > 0x07) break;
            n |= (uint)(b & 127) << s;
            if (b < 128) return (int)n;
        }
        throw Data.Bad("Invalid packet message length.");
    }
    public Cursor Body(int n, bool extract)
    {
        // The position advances by n bytes even when extract is false, which skips the message.
        if (n < 0 || n > Left / 8) throw Data.Bad("Embedded message exceeds packet.");
        int start = bit; bit += n * 8;
        if (!extract) return new Cursor();
        int p = start >> 3, i = start & 7;
        // A byte-aligned body shares the underlying array; an unaligned one is copied with each
        // byte shifted. The bounds check ensures byte p + n exists when i > 0.
        if (i == 0) return new Cursor(b, p, n);
        byte[] d = new byte[n];
        for (int o = 0; o < n; o++, p++) d[o] = (byte)((uint)b[p] >> i | (uint)b[p + 1] << (8 - i));
        return new Cursor(d);
    }
}
}
