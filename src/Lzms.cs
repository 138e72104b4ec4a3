/*
 * Compresses and decompresses whole byte arrays through the Windows Compression API in
 * cabinet.dll, and packs a directory tree into one length-prefixed byte array. Pack puts the
 * original length in front of the compressed bytes so that Unpack can size its output exactly.
 * Each call opens its own compressor or decompressor handle and closes it in a finally block.
 * Bundle and Unbundle write and read the same record layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class Lzms
{
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateCompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)]
    static extern bool Compress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")] static extern bool CloseCompressor(IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateDecompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)]
    static extern bool Decompress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")] static extern bool CloseDecompressor(IntPtr h);

    /// <summary>
    /// Algorithm id passed to both CreateCompressor and CreateDecompressor; the two must match or
    /// Unpack cannot read what Pack wrote.
    /// </summary>
    const uint LZMS = 5;

    public static byte[] Pack(byte[] data)
    {
        if (!CreateCompressor(LZMS, IntPtr.Zero, out IntPtr h)) throw new Exception("compressor " + Marshal.GetLastWin32Error());
        try
        {
            // The destination gets 64 KiB of slack over the input size; if the compressed form
            // still does not fit, Compress returns false and the method throws.
            var dst = new byte[data.Length + 65536];
            if (!Compress(h, data, (UIntPtr)(uint)data.Length, dst, (UIntPtr)(uint)dst.Length, out UIntPtr outLen))
                throw new Exception("compress " + Marshal.GetLastWin32Error());
            // The result is a 4-byte original length in machine byte order followed by the
            // compressed bytes; for example, 1000 bytes that compress to 300 give a 304-byte
            // array.
            var result = new byte[(int)(uint)outLen + 4];
            Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, result, 0, 4);
            Buffer.BlockCopy(dst, 0, result, 4, (int)(uint)outLen);
            return result;
        }
        finally { CloseCompressor(h); }
    }

    /// <summary>[int origLen][bytes...] -> original bytes.</summary>
    public static byte[] Unpack(byte[] packed)
    {
        // Expects at least the 4-byte header written by Pack; origLen sizes the destination
        // exactly, so the decompressed data must fit in that many bytes.
        int origLen = BitConverter.ToInt32(packed, 0);
        var src = new byte[packed.Length - 4];
        Buffer.BlockCopy(packed, 4, src, 0, src.Length);
        if (!CreateDecompressor(LZMS, IntPtr.Zero, out IntPtr h)) throw new Exception("decompressor " + Marshal.GetLastWin32Error());
        try
        {
            var dst = new byte[origLen];
            if (!Decompress(h, src, (UIntPtr)(uint)src.Length, dst, (UIntPtr)(uint)origLen, out UIntPtr _))
                throw new Exception("decompress " + Marshal.GetLastWin32Error());
            return dst;
        }
        finally { CloseDecompressor(h); }
    }

    /// <summary>bundle = [int count][repeat: u16 pathLen][path][int byteLen][bytes]</summary>
    public static byte[] Bundle(string root)
    {
        var ms = new MemoryStream(); var bw = new BinaryWriter(ms);
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        bw.Write(files.Length);
        foreach (var f in files)
        {
            // Stored names are relative to root with the leading separator removed, so a file at
            // C:\data\a\b.txt under root C:\data is written as a\b.txt.
            var rel = Encoding.UTF8.GetBytes(f.Substring(root.Length).TrimStart('\\', Path.DirectorySeparatorChar));
            bw.Write((ushort)rel.Length); bw.Write(rel);
            var d = File.ReadAllBytes(f);
            bw.Write(d.Length); bw.Write(d);
        }
        return ms.ToArray();
    }

    public static List<KeyValuePair<string, byte[]>> Unbundle(byte[] d)
    {
        var list = new List<KeyValuePair<string, byte[]>>();
        var br = new BinaryReader(new MemoryStream(d));
        int n = br.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            // Each record is read in the order Bundle wrote it: a ushort name length, the UTF-8
            // name, an int content length, then the content.
            string rel = Encoding.UTF8.GetString(br.ReadBytes(br.ReadUInt16()));
            list.Add(new KeyValuePair<string, byte[]>(rel, br.ReadBytes(br.ReadInt32())));
        }
        return list;
    }
}
