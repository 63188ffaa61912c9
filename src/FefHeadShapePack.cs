/*
 * Serves head-shape text by file name, preferring an embedded resource whose name ends with that
 * file and otherwise rebuilding an entry from the packed resource. Load reads the pack header
 * once, under s_lock, into s_entries. It either keeps deflated bytes in memory or records offsets
 * into s_stream so that text is read later. In the feed text, point lines are marked by a leading
 * character code 1 or 2. Text expands them from the rest head's number tables or from its text
 * lines. HeadMorph.Parse turns one tokenised morph line into a region with move, scale and mirror
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn;

namespace FairyRace
{
    /// <summary>One head-morph line: a region (<see cref="At"/>, <see cref="R"/>) that is moved,
    /// scaled or mirrored; <see cref="Core"/> is clamped to 0..0.9.</summary>
    public class HeadMorph
    {
        public UnityEngine.Vector3 At;
        /// <summary>
        /// Default radius used when a line has no r= token.
        /// </summary>
        public UnityEngine.Vector3 R = new UnityEngine.Vector3(0.03f, 0.03f, 0.03f);
        public UnityEngine.Vector3 Scale = UnityEngine.Vector3.one;
        public UnityEngine.Vector3 Move;
        public float Core;
        public bool Mirror;
        public string Text = "";

        /// <summary>
        /// Token 0 is skipped. Each later token is either "mirror" or key=values, and tokens
        /// without '=' are ignored. One value fills all three axes ("r=0.05" gives 0.05,0.05,0.05),
        /// while three or more use the first three. Unknown keys are parsed and then dropped, and a
        /// value that is empty or not a number throws FormatException.
        /// </summary>
        public static HeadMorph Parse(string[] tok)
        {
            var m = new HeadMorph();
            for (int i = 1; i < tok.Length; i++)
            {
                if (tok[i] == "mirror") { m.Mirror = true; continue; }
                int eq = tok[i].IndexOf('=');
                if (eq < 0) continue;
                string key = tok[i].Substring(0, eq).ToLowerInvariant();
                float[] n = tok[i].Substring(eq + 1).Split(',')
                    .Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                var v = n.Length >= 3 ? new UnityEngine.Vector3(n[0], n[1], n[2]) :
                        new UnityEngine.Vector3(n[0], n[0], n[0]);
                switch (key) { case "at": m.At = v; break; case "r": m.R = v; break; case "move": m.Move = v; break;
                    case "scale": m.Scale = v; break;
                    case "core": m.Core = UnityEngine.Mathf.Clamp(n[0], 0f, .9f); break; }
            }
            // Keeps the whole line, token 0 included, rejoined with single spaces.
            m.Text = string.Join(" ", tok);
            return m;
        }
    }

    /// <summary>Head-shape text from one packed resource. Entries are either deflated or
    /// stored text; point lines are rebuilt from the rest-head data of the entry.</summary>
    public static class FefHeadShapePack
    {
        public const string Resource = "fef.headshapes.pack";

        class Part
        {
            public byte[] Z;        // deflated text
            public long Off;        // stored: offset in the stream
            public int Len;         // stored: byte count
            /// <summary>
            /// Deflated parts inflate from memory. Stored parts read Len bytes at Off from the
            /// shared stream, so they need Load to have opened s_stream.
            /// </summary>
            public string Text() => Z != null ? Inflate(Z)
                : new UTF8Encoding(false).GetString(FefLzStream.ReadAt(s_stream, Off, Len));

            /// <summary>
            /// Reads an Int32 length, then either copies that many bytes or records the position
            /// and seeks past them, so the reader stays aligned with the next field either way.
            /// </summary>
            public static Part Read(BinaryReader r, bool stored)
            {
                int n = r.ReadInt32();
                if (!stored) return new Part { Z = r.ReadBytes(n) };
                var p = new Part { Off = s_stream.Position, Len = n };
                s_stream.Seek(n, SeekOrigin.Current);
                return p;
            }
        }
        /// <summary>
        /// Rest indexes the rest-head tables, and a negative value means the feed is returned
        /// unchanged. Nums is set only by the third pack format.
        /// </summary>
        class Entry { public int Rest; public Part Z, Nums; }

        /// <summary>
        /// Each table is read as three equal blocks (x, then y, then z) indexed by the entry's
        /// point count.
        /// </summary>
        static List<int[]> s_restNums;
        /// <summary>
        /// Writes v as fixed point with five decimals, for example 123456 as "1.23456" and -5 as
        /// "-0.00005". int.MinValue is handled first because negating it overflows.
        /// </summary>
        static void Num(StringBuilder o, int v)
        {
            if (v == int.MinValue) { o.Append("-0.00000"); return; }
            if (v < 0) { o.Append('-'); v = -v; }
            o.Append(v / 100000).Append('.');
            int f = v % 100000;
            // Emits exactly five fraction digits from 10000 down to 1, keeping leading zeros: f =
            // 5 gives "00005".
            for (int d = 10000; d > 0; d /= 10) { o.Append((char)('0' + f / d)); f %= d; }
        }
        /// <summary>
        /// Reinterprets the bytes as ints in machine byte order, and any trailing bytes beyond a
        /// multiple of four are dropped.
        /// </summary>
        static int[] Ints(byte[] b) { int[] a = new int[b.Length / 4]; Buffer.BlockCopy(b, 0, a, 0, a.Length * 4); return a; }

        /// <summary>
        /// Lazily filled cache of split rest-head text lines, used only by the older pack formats.
        /// </summary>
        static readonly Dictionary<int, string[]> s_rest = new Dictionary<int, string[]>();
        static Dictionary<string, Entry> s_entries;
        static List<Part> s_restZ;
        static Stream s_stream;
        /// <summary>
        /// Guards the one-time Load, the shared stream and the s_rest cache.
        /// </summary>
        static readonly object s_lock = new object();

        public static IEnumerable<string> Names
        {
            // Returns a copy so callers never enumerate the dictionary outside the lock.
            get { lock (s_lock) { Load(); return s_entries.Keys.ToList(); } }
        }

        /// <summary>One head file's text. An embedded resource whose name ends with the file
        /// wins; otherwise the packed entry is rebuilt.</summary>
        public static string Text(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            var asm = typeof(FefHeadShapePack).Assembly;
            // Checked on every call before the pack is touched, matching the name suffix
            // case-insensitively.
            string disk = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(file, StringComparison.OrdinalIgnoreCase));
            if (disk != null)
                using (var st = asm.GetManifestResourceStream(disk))
                using (var sr = new System.IO.StreamReader(st))
                    return sr.ReadToEnd();
            lock (s_lock)
            {
                Load();
                // The lookup lower-cases the name, so only pack keys stored in lower case can
                // match.
                if (!s_entries.TryGetValue(file.ToLowerInvariant(), out Entry en)) return null;
                string feed = en.Z.Text();
                if (en.Rest < 0) return feed;
                if (en.Nums != null)
                {
                    int[] total = s_restNums[en.Rest];
                    int[] deltas = Ints(FefLzStream.ReadAt(s_stream, en.Nums.Off, en.Nums.Len));
                    // deltas holds three blocks of n values, and the same n is used to index
                    // total.
                    int n = deltas.Length / 3;
                    int idx = 0;
                    string[] flines = feed.Split('\n');
                    var o = new StringBuilder(feed.Length + n * 60);
                    for (int li = 0; li < flines.Length; li++)
                    {
                        // Code 1 marks a full point line: "p x y z dx dy dz", followed by the rest
                        // of the feed line after the marker, and it consumes one point index.
                        if (flines[li].Length > 0 && flines[li][0] == 1)
                        {
                            o.Append("p ");
                            Num(o, total[idx]); o.Append(' ');
                            Num(o, total[n + idx]); o.Append(' ');
                            Num(o, total[2 * n + idx]); o.Append(' ');
                            Num(o, deltas[idx]); o.Append(' ');
                            Num(o, deltas[n + idx]); o.Append(' ');
                            Num(o, deltas[2 * n + idx]); idx++; o.Append(flines[li], 1, flines[li].Length - 1);
                        }
                        else if (flines[li].Length > 0 && flines[li][0] == 2)
                        {
                            o.Append("p ");
                            Num(o, total[idx]); o.Append(' ');
                            Num(o, total[n + idx]); o.Append(' ');
                            Num(o, total[2 * n + idx]); o.Append(' ').Append(flines[li], 1, flines[li].Length - 1); idx++;
                        }
                        else { o.Append(flines[li]); }
                        // The newline is re-added between lines only, so a trailing empty feed
                        // line survives as a final '\n'.
                        if (li < flines.Length - 1) o.Append('\n');
                    }
                    return o.ToString();
                }
                if (!s_rest.TryGetValue(en.Rest, out string[] rlines))
                    s_rest[en.Rest] = rlines = s_restZ[en.Rest].Text().Split('\n');
                string[] flines2 = feed.Split('\n');
                var sb = new StringBuilder(feed.Length * 2);
                int ri = 0;
                for (int li = 0; li < flines2.Length; li++)
                {
                    string fl = flines2[li];
                    if (fl.Length > 0 && fl[0] == 1) sb.Append("p ").Append(rlines[ri++]).Append(' ').Append(fl, 1, fl.Length - 1);
                    else sb.Append(fl);
                    if (li < flines2.Length - 1) sb.Append('\n');
                }
                return sb.ToString();
            }
        }

        static string Inflate(byte[] z)
        {
            using (var o = new MemoryStream())
            {
                // Raw deflate data, decoded to UTF-8 text.
                using (var ds = new System.IO.Compression.DeflateStream(new MemoryStream(z), System.IO.Compression.CompressionMode.Decompress))
                    ds.CopyTo(o);
                return new UTF8Encoding(false).GetString(o.ToArray());
            }
        }

        static void Load()
        {
            // s_entries is created before the stream opens, so a missing resource or bad header
            // leaves an empty map and Load never retries.
            if (s_entries != null) return;
            s_entries = new Dictionary<string, Entry>();
            s_restZ = new List<Part>();
            s_stream = FefLzStream.OpenResource(typeof(FefHeadShapePack).Assembly, Resource);
            if (s_stream is FefLzStream fz) fz.CacheBudget = 16 * 1024 * 1024;
            if (s_stream == null) return; // resource missing
            var r = new BinaryReader(s_stream, new UTF8Encoding(false));
            int magic = r.ReadInt32();
            // Only these three header values are accepted, and anything else logs a warning and
            // leaves no entries.
            if (magic != 0x31534846 && magic != 0x32534846 && magic != 0x33534846)
            { Jotunn.Logger.LogWarning("FefHeadShapePack: bad magic"); return; }
            bool stored = magic != 0x31534846; // stored packs skip the inflater: the fields are read in place
            // The third format carries per-rest number tables rather than rest text, and every
            // part is stored.
            if (magic == 0x33534846)
            {
                // Number tables per rest head, then entries with their own number tables.
                s_restNums = new List<int[]>();
                int NumN = r.ReadInt32();
                for (int i = 0; i < NumN; i++)
                { int n = r.ReadInt32(); s_restNums.Add(Ints(r.ReadBytes(n * 4))); }
                int KeyN = r.ReadInt32();
                for (int i = 0; i < KeyN; i++)
                {
                    string k = r.ReadString(); int rest = r.ReadInt32();
                    var e = new Entry { Rest = rest, Z = Part.Read(r, true) };
                    int n = r.ReadInt32();
                    // Records where the entry's table sits and seeks past it, so later reads go
                    // through ReadAt.
                    e.Nums = new Part { Off = s_stream.Position, Len = n * 4 };
                    s_stream.Seek(n * 4L, SeekOrigin.Current);
                    // The table is still skipped when dropped, so the stream stays aligned for the
                    // next key.
                    if (rest < 0) e.Nums = null; // rest heads keep the full feed
                    s_entries[k] = e;
                }
            }
            else
            {
                int RestN = r.ReadInt32();
                // The older formats store rest-head text parts, which are read deflated or stored
                // depending on the header.
                for (int i = 0; i < RestN; i++) s_restZ.Add(Part.Read(r, stored));
                int KeyN = r.ReadInt32();
                for (int i = 0; i < KeyN; i++)
                {
                    string k = r.ReadString(); int rest = r.ReadInt32();
                    s_entries[k] = new Entry { Rest = rest, Z = Part.Read(r, stored) };
                }
            }
        }
    }
}
