using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Build step: writes payload.lzms, the patch records Install reads, from the game's english
/// folder and its translated copy. Usage: PayloadBuilder gameEnglish translationEnglish out
/// </summary>
internal static class PayloadBuilder
{
    static void Main(string[] args)
    {
        string game = args[0], translation = args[1];
        var files = Directory.GetFiles(translation, "*", SearchOption.AllDirectories);
        var ms = new MemoryStream(); var bw = new BinaryWriter(ms);
        bw.Write(files.Length);
        foreach (var f in files)
        {
            string rel = f.Substring(translation.Length).TrimStart('\\', '/');
            string orig = Path.Combine(game, rel);
            byte[] o = File.Exists(orig) ? File.ReadAllBytes(orig) : new byte[0], t = File.ReadAllBytes(f);
            var name = Encoding.UTF8.GetBytes(rel);
            bw.Write((ushort)name.Length); bw.Write(name);
            bw.Write(o.Length); bw.Write(t.Length); bw.Write(SetupForm.Crc(o));
            // Each run of bytes that differ from the original or lie past its end is one chunk.
            var runs = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < t.Length; i++)
            {
                if (i < o.Length && o[i] == t[i]) continue;
                int start = i;
                while (i < t.Length && (i >= o.Length || o[i] != t[i])) i++;
                runs.Add(new KeyValuePair<int, int>(start, i - start));
            }
            bw.Write(runs.Count);
            foreach (var r in runs) { bw.Write(r.Key); bw.Write(r.Value); bw.Write(t, r.Key, r.Value); }
        }
        File.WriteAllBytes(args[2], Lzms.Pack(ms.ToArray()));
    }
}
