using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace FairyRace
{
    /// <summary>
    /// The plug-in's embedded packs: icons (128 × 128 RGBA), language tables (JSON) and model or
    /// texture files, each an FLZ1 container (see FefLzStream) holding a directory: int32 count,
    /// then per entry a name (BinaryWriter string), a kind byte and an int32-length body. A file's
    /// kind is 0 when its body is the file as built (a .deflate stays deflated) and 2 when it is
    /// stored inflated. A pack that is not embedded gives no entries.
    /// </summary>
    public static class FefEmbedPacks
    {
        class Entry { public byte Kind; public long Off; public int Len; }

        class Pack
        {
            public Stream S;
            public readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
            public readonly List<string> Order = new List<string>();

            public byte[] Bytes(string name, out byte kind)
            {
                kind = 1;
                if (S == null || name == null || !Entries.TryGetValue(name, out Entry e)) return null;
                kind = e.Kind;
                lock (this) return FefLzStream.ReadAt(S, e.Off, e.Len);
            }
        }

        static readonly Dictionary<string, Pack> s_packs = new Dictionary<string, Pack>();

        static Pack Open(string resource)
        {
            lock (s_packs)
            {
                if (s_packs.TryGetValue(resource, out Pack p)) return p;
                p = new Pack();
                s_packs[resource] = p;
                try
                {
                    p.S = FefLzStream.OpenResource(typeof(FefEmbedPacks).Assembly, resource);
                    if (p.S == null) return p;
                    var r = new BinaryReader(p.S, new UTF8Encoding(false));
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        string name = r.ReadString();
                        var e = new Entry { Kind = r.ReadByte(), Len = r.ReadInt32() };
                        e.Off = p.S.Position;
                        p.S.Seek(e.Len, SeekOrigin.Current);
                        if (!p.Entries.ContainsKey(name)) p.Order.Add(name);
                        p.Entries[name] = e;
                    }
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("FefEmbedPacks: " + resource + " unreadable: " + ex.Message);
                    p.Entries.Clear(); p.Order.Clear();
                }
                return p;
            }
        }

        public static IEnumerable<string> IconNames => Open("fef.icons.pack").Order;

        /// <summary>An icon's 128 × 128 × 4 RGBA bytes, or null.</summary>
        public static byte[] IconRaw(string name) => Open("fef.icons.pack").Bytes(name, out _);

        /// <summary>A language table's JSON, or null.</summary>
        public static string LangJson(string lang)
        {
            byte[] b = Open("fef.lang.pack").Bytes(lang, out _);
            return b == null ? null : new UTF8Encoding(false).GetString(b);
        }

        public static IEnumerable<string> PackedFileNames => Open("fef.files.pack").Order;

        /// <summary>A packed file's body and kind (1 with null when it is not packed).</summary>
        public static byte[] PackedFile(string name, out byte kind) => Open("fef.files.pack").Bytes(name, out kind);

        /// <summary>
        /// A file as embedded: a loose resource ending in the name (kind 0), else the packed copy
        /// and its kind, else null with kind 1.
        /// </summary>
        public static byte[] RawFile(string name, out byte kind)
        {
            byte[] loose = Loose(name);
            if (loose != null) { kind = 0; return loose; }
            return PackedFile(name, out kind);
        }

        /// <summary>A file's inflated bytes, from the pack or from a loose name(.deflate) resource; null when neither has it.</summary>
        public static byte[] InflatedFile(string name)
        {
            byte kind;
            byte[] b = PackedFile(name, out kind) ?? PackedFile(name + ".deflate", out kind);
            if (b != null) return kind == 2 ? b : Inflate(b);
            byte[] z = Loose(name + ".deflate");
            return z != null ? Inflate(z) : Loose(name);
        }

        static byte[] Loose(string name)
        {
            var asm = typeof(FefEmbedPacks).Assembly;
            string res = asm.GetManifestResourceNames().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)
                || n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            if (res == null) return null;
            using (Stream s = asm.GetManifestResourceStream(res))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        static byte[] Inflate(byte[] z)
        {
            using (var ds = new DeflateStream(new MemoryStream(z), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                ds.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
