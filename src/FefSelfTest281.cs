/*
 * Runs a self-test that checks the compressed resource packs embedded in the assembly: icons,
 * language tables, head shapes and model files. For each group chosen by the filter, Run yields
 * one or more Step calls. Each step reads a build-time hash list of "name hash" lines with Shas
 * and rebuilds every packed item through FefEmbedPacks or FefHeadShapePack. It then compares the
 * truncated SHA-256 from Sha against that list, and uses Loose to confirm that no uncompressed
 * copy of the item is still embedded. Checks fail by throwing through E, and a last step times the
 * full decode of each pack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    // v281 lean embedding. The raw arrays of icons, language entries, head shapes and
    // model/texture files ride in LZMA-compressed block containers and FefLzStream
    // decodes them.
    //   - lean-embedded: every icon, language table, head shape and model file gives back
    //     its exact original bytes, FairyEmbeddedIcons / FefLoc / FefHeadShapePack / the
    //     Lich model all find and use the packed copies, no loose embedded file is left
    //   - icons: every packed icon unpacks to its original 65,536 bytes (hash against the
    //     build list)
    //   - lang: every language table rebuilds its exact JSON bytes and parses
    //   - heads: every head shape rebuilds its exact text and parses
    //   - files: every packed model file matches its build hash and produces its asset
    //   - speed: the packs are LZMA block containers, sequential reads are fast, the
    //     language pack decodes whole under 1.5s and the decoder runs at 6 MB/s or more
    public static class FefSelfTest281
    {
        /// <summary>
        /// Every check fails by throwing an Exception that carries the message, so a step lambda
        /// stops at its first failed condition.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Reads a manifest resource of lines shaped "name hash" into an ordinal map. If the
        /// resource is missing, the map comes back empty, and the callers' minimum-count checks
        /// then fail. When a name appears twice, the later line wins.
        /// </summary>
        private static Dictionary<string, string> Shas(string res)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            using (Stream resStream = typeof(FefSelfTest281).Assembly.GetManifestResourceStream(res))
            {
                if (resStream == null) return map;
                using (var r = new StreamReader(resStream, new UTF8Encoding(false)))
                    foreach (var line in r.ReadToEnd().Split('\n'))
                    {
                        // The split is at the last space, so names may contain spaces: "a b c"
                        // gives key "a b" and value "c". Lines with no space, or whose only space
                        // is at index 0, are skipped. Trim removes a trailing '\r' from CRLF
                        // files.
                        int sp = line.LastIndexOf(' ');
                        if (sp > 0) map[line.Substring(0, sp)] = line.Substring(sp + 1).Trim();
                    }
            }
            return map;
        }

        /// <summary>
        /// Keeps only the first 8 of the 32 hash bytes. BitConverter gives "AB-CD-…", so the dashes
        /// are removed and the text lowercased to 16 hex characters. The hash lists must use the
        /// same format.
        /// </summary>
        private static string Sha(byte[] b)
        {
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(b), 0, 8).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first embedded resource name that ends with the suffix, ignoring case, or
        /// null if there is none.
        /// </summary>
        private static string Loose(string suffix)
        {
            return typeof(FefSelfTest281).Assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        }

        [FefScope("leanpacks", "v281",
            Doc = "lean-embedded: the build-time packs of icons, language tables, head shapes "
                + "and model files give back the exact original bytes, and their "
                + "LZMA blocks decode fast enough; filter: icons+lang+heads+files+speed")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // A null filter runs every group. Otherwise "Icons + lang" becomes {"icons","lang"},
            // and an empty string selects nothing.
            HashSet<string> want = filter == null ? null
                : new HashSet<string>(filter.ToLowerInvariant().Split('+').Select(s => s.Trim()));
            Func<string, bool> wanted = s => want == null || want.Contains(s);

            // ---- every packed icon unpacks to its original bytes -----------------------
            if (wanted("icons"))
            {
                yield return Step("v281 icons: every packed icon unpacks to its original bytes", () =>
                {
                    var shas = Shas("fef.icons.pack.sha");
                    // More than 400 entries are required, which also catches a missing hash
                    // resource.
                    E(shas.Count > 400, "fef.icons.pack.sha lists " + shas.Count + " icons");
                    var names = FefEmbedPacks.IconNames.ToList();
                    // Equal counts mean the pack and the build list cover the same number of
                    // icons. Missing names are then caught below by TryGetValue.
                    E(names.Count == shas.Count, "pack has " + names.Count + " icons, the build hashed " + shas.Count);
                    int bad = 0; string first = null;
                    foreach (var n in names)
                    {
                        byte[] raw = FefEmbedPacks.IconRaw(n);
                        string expected;
                        // An icon must be exactly 128 × 128 × 4 = 65,536 bytes. Failures are
                        // counted instead of thrown, so every icon is checked and the first bad
                        // name is reported.
                        if (raw == null || raw.Length != 128 * 128 * 4 || !shas.TryGetValue(n, out expected)
                            || Sha(raw) != expected) { bad++; if (first == null) first = n; }
                    }
                    E(bad == 0, bad + " icons differ, first " + first);
                    Log("v281 icons: " + names.Count + " icons identical");
                }, 0.10f);

                yield return Step("v281 icons: FairyEmbeddedIcons finds and draws packed icons, no loose icon resource left", () =>
                {
                    // Any resource whose name contains ".icons.icon_" counts as a leftover
                    // uncompressed icon.
                    string loose = typeof(FefSelfTest281).Assembly.GetManifestResourceNames()
                        .FirstOrDefault(r => r.IndexOf(".icons.icon_", StringComparison.OrdinalIgnoreCase) >= 0);
                    E(loose == null, "a loose icon resource is still embedded: " + loose);
                    int drawn = 0;
                    // Only the first 40 "icon_" names are turned into sprites, which keeps this
                    // step short. The drawn counter proves at least one such name exists.
                    foreach (var n in FefEmbedPacks.IconNames.Where(x => x.StartsWith("icon_")).Take(40))
                    {
                        E(FairyEmbeddedIcons.Has(n), "Has(" + n + ") false");
                        Sprite s = FairyEmbeddedIcons.GetSprite(n);
                        E(s != null && s.texture != null && s.texture.width == 128, "no sprite for " + n);
                        drawn++;
                    }
                    E(drawn > 0, "no icon_ names in the pack");
                }, 0.10f);
            }

            // ---- every packed language table matches its .json.deflate origin ---------
            if (wanted("lang"))
            {
                yield return Step("v281 lang: every language table rebuilds its exact JSON and parses", () =>
                {
                    var shas = Shas("fef.lang.pack.sha");
                    E(shas.Count >= 12, "fef.lang.pack.sha lists " + shas.Count + " languages");
                    // ".json.deflate" resources were the previous form of the tables, so none may
                    // remain.
                    E(Loose(".json.deflate") == null, "a loose language table is still embedded: " + Loose(".json.deflate"));
                    var counts = new List<string>();
                    foreach (var kv in shas)
                    {
                        string json = FefEmbedPacks.LangJson(kv.Key);
                        E(json != null, "no table for " + kv.Key);
                        // The decoded string is re-encoded as UTF-8 without a BOM before hashing,
                        // so it must round-trip to the exact original bytes.
                        E(Sha(new UTF8Encoding(false).GetBytes(json)) == kv.Value, kv.Key + " differs from its .json.deflate");
                        var parsed = FefLoc.ParseJson(json);
                        // A table that parses but holds 1000 entries or fewer is treated as
                        // damaged.
                        E(parsed.Count > 1000, kv.Key + " has only " + parsed.Count + " entries");
                        counts.Add(kv.Key + " " + parsed.Count);
                    }
                    Log("v281 lang: " + string.Join(", ", counts));
                }, 0.10f);
            }

            // ---- every packed head shape matches its .txt origin -----------------------
            if (wanted("heads"))
            {
                yield return Step("v281 heads: every head shape rebuilds its exact text and parses", () =>
                {
                    var shas = Shas("fef.headshapes.pack.sha");
                    E(shas.Count >= 50, "fef.headshapes.pack.sha lists " + shas.Count + " head shapes");
                    // Only one file name is probed, as the sign that loose head shape files are
                    // still present.
                    E(Loose("headshape_orc.txt") == null, "loose head shape files are still embedded");
                    foreach (var kv in shas)
                    {
                        string txt = FefHeadShapePack.Text(kv.Key);
                        E(txt != null, "no text for " + kv.Key);
                        E(Sha(new UTF8Encoding(false).GetBytes(txt)) == kv.Value, kv.Key + " differs from the source file");
                    }
                    // These four names go through HeadShape.Get, so the consumer must also find
                    // the packed text. Each shape needs more than 100 points at index 0.
                    foreach (var n in new[] { "Orc", "DragonbornRed", "Kobold", "Fairy" })
                    {
                        var sg = HeadShape.Get(n);
                        E(sg != null && sg.Points(0) > 100, n + ": no head shape (" + (sg == null ? "null" : sg.Points(0) + " points") + ")");
                    }
                    Log("v281 heads: " + shas.Count + " head shapes identical");
                }, 0.10f);
            }

            // ---- every packed model/texture file matches its build hash and loads ------
            if (wanted("files"))
            {
                yield return Step("v281 files: every packed model file matches its build hash and loads", () =>
                {
                    var shas = Shas("fef.files.pack.sha");
                    E(shas.Count >= 4, "fef.files.pack.sha lists " + shas.Count + " files");
                    var names = FefEmbedPacks.PackedFileNames.ToList();
                    E(names.Count == shas.Count, "pack has " + names.Count + " files, the build hashed " + shas.Count);
                    foreach (var n in names)
                    {
                        byte fileKind;
                        // The kind byte is read but not checked here.
                        byte[] raw = FefEmbedPacks.PackedFile(n, out fileKind);
                        string expected;
                        E(raw != null && shas.TryGetValue(n, out expected) && Sha(raw) == expected, n + " differs from the build's hash");
                        // A resource ending with the file name is allowed only when it is the pack
                        // itself, whose name starts with "fef.files.pack".
                        E(Loose(n) == null || Loose(n).StartsWith("fef.files.pack"), "a loose copy of " + n + " is still embedded: " + Loose(n));
                    }
                    // the Lich model: mesh, albedo texture and normal map
                    var lich = FefLichModel.Load();
                    // The Lich albedo must decode at 2048 pixels wide. FefLichModel.Status
                    // supplies the failure detail.
                    E(lich != null && lich.Mesh != null && lich.Albedo != null && lich.Albedo.width == 2048 && lich.Normal != null,
                        "Lich did not load: " + FefLichModel.Status);
                    // the owlbear head mesh and the SRD model pack
                    byte[] head = FefEmbedPacks.InflatedFile("owlbear_head.bin");
                    // The first Int32 of the inflated head mesh is read as its vertex count and
                    // must exceed 100.
                    E(head != null && BitConverter.ToInt32(head, 0) > 100, "owlbear_head.bin: " + (head == null ? "missing" : BitConverter.ToInt32(head, 0) + " vertices"));
                    byte kind;
                    byte[] pack = FefEmbedPacks.RawFile("srd_models.pack", out kind);
                    // The raw SRD pack must be stored as kind 2, and its leading Int32 record
                    // count must exceed 10.
                    E(pack != null && kind == 2 && BitConverter.ToInt32(pack, 0) > 10, "srd_models.pack: " + (pack == null ? "missing" : "kind " + kind));
                    // The layout is Int32 count, then per record Int32 name length, UTF-8 name,
                    // Int32 body length and body. For a name "a" and a 20-byte body, p advances
                    // 4+1 and then 4+20, 29 bytes in all.
                    int count = BitConverter.ToInt32(pack, 0); int p = 4; int parsed = 0; string first = null;
                    for (int i = 0; i < count; i++)
                    {
                        int nl = BitConverter.ToInt32(pack, p); string nm = Encoding.UTF8.GetString(pack, p + 4, nl);
                        p += 4 + nl; int bl = BitConverter.ToInt32(pack, p); p += 4 + bl;
                        // Bodies longer than 12 bytes count as parsed records.
                        if (bl > 12) parsed++;
                        if (first == null) first = nm;
                    }
                    // p must land exactly on the pack's end, so truncated or trailing bytes fail
                    // the check.
                    E(p == pack.Length && parsed == count, "srd_models.pack records do not parse (" + parsed + "/" + count + ")");
                    // The first record's name must also be known to FefSrdItemModels, which checks
                    // the consumer side.
                    E(FefSrdItemModels.Has(first), "FefSrdItemModels.Has(" + first + ") false");
                    Log("v281 files: " + names.Count + " files identical; " + FefLichModel.Status + "; " + count + " SRD meshes");
                }, 0.10f);
            }

            // ---- LZMA block containers decode whole and fast ---------------------------
            if (wanted("speed"))
            {
                yield return Step("v281 speed: the packs are LZMA block containers, decode whole, the language pack under 1.5 s", () =>
                {
                    var asm = typeof(FefSelfTest281).Assembly;
                    var notes = new List<string>();
                    double mbIfSeq = 0, msIfSeq = 0, msLang = 0;
                    foreach (var r in new[] { "fef.icons.pack", "fef.lang.pack", "fef.headshapes.pack", "fef.files.pack" })
                    {
                        // OpenResource's result is cast, so anything other than a FefLzStream
                        // becomes null and fails as "not an FLZ1 container".
                        var s = FefLzStream.OpenResource(asm, r) as FefLzStream;
                        E(s != null, r + " is not an FLZ1 container");
                        // Each pack is read to the end in 1 MiB chunks, and only the read loop is
                        // timed.
                        byte[] buf = new byte[1 << 20]; long tot = 0;
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        int k; while ((k = s.Read(buf, 0, buf.Length)) > 0) tot += k;
                        double ms = sw.Elapsed.TotalMilliseconds;
                        // The decoded total must equal the stream's declared Length and must not
                        // be zero.
                        E(tot == s.Length && tot > 0, r + " decoded " + tot + " of " + s.Length + " bytes");
                        if (r == "fef.lang.pack") msLang = ms;
                        // Throughput adds up all packs: for example, 12 MB decoded in 2000 ms
                        // gives 12 / 2.0 = 6.0 MB/s, exactly the budget. tot >> 10 converts bytes
                        // to KB for the note.
                        msIfSeq += ms; mbIfSeq += tot / 1048576.0;
                        notes.Add(r + " " + (tot >> 10) + " KB in " + ms.ToString("0") + " ms");
                    }
                    Log("v281 speed: " + string.Join(", ", notes) + "; " + (mbIfSeq / (msIfSeq / 1000.0)).ToString("0.0") + " MB/s");
                    // The language pack has its own limit of 1500 ms, apart from the overall 6
                    // MB/s rate checked next.
                    E(msLang < 1500, "decoding the language pack took " + msLang.ToString("0") + " ms (budget 1500)");
                    E(mbIfSeq / (msIfSeq / 1000.0) >= 6, "the LZMA decoder runs at " + (mbIfSeq / (msIfSeq / 1000.0)).ToString("0.0") + " MB/s (budget 6)");
                }, 0.10f);
            }
        }
    }
}
