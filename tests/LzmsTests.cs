/*
 * Round-trips bytes through Lzms.Pack and Unpack and a directory tree through Bundle and Unbundle,
 * checking the length header and that paths come back relative to the bundled root.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class LzmsTests
{
    [Fact]
    public void PackThenUnpackGivesTheBytesBack()
    {
        var text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("The door is locked. الباب مقفل. ", 500)));
        var random = new byte[20000];
        new Random(7).NextBytes(random);
        foreach (var data in new[] { text, random })
        {
            var packed = Lzms.Pack(data);
            // The first four bytes of the packed array hold the unpacked length as an Int32 in
            // host byte order.
            Assert.Equal(data.Length, BitConverter.ToInt32(packed, 0));
            Assert.Equal(data, Lzms.Unpack(packed));
        }
        // Text repeated 500 times must pack to under a tenth of its size; the random bytes have no
        // such bound.
        Assert.True(Lzms.Pack(text).Length < text.Length / 10);
    }

    [Fact]
    public void BundleThenUnbundleGivesRelativePathsAndBytes()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "Pl0", "Rdu"));
            File.WriteAllBytes(Path.Combine(root, "a.txt"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(root, "Pl0", "Rdu", "b.msg"), new byte[] { 0, 255 });
            var files = Lzms.Unbundle(Lzms.Bundle(root)).OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
            // The ordinal sort puts "Pl0/..." before "a.txt" because 'P' sorts below 'a';
            // backslashes are mapped so either separator passes.
            Assert.Equal(new[] { "Pl0/Rdu/b.msg", "a.txt" }, files.Select(p => p.Key.Replace('\\', '/')));
            Assert.Equal(new byte[] { 0, 255 }, files[0].Value);
            Assert.Equal(new byte[] { 1, 2, 3 }, files[1].Value);
        }
        finally { Directory.Delete(root, true); }
    }
}
