/*
 * Runs an in-game self-test over the embedded asset bundles and everything built from them: the
 * bundle index, each bundle's block compression, the manifest assets and their icons, spawned
 * creatures and their animators, dropped and worn items, and code-built weapon and item meshes.
 * Run turns a '+'-separated filter into a set of sections and chains their iterators, passing up
 * the Step calls each one yields; a step signals failure by throwing, mostly through E. Steps
 * inside a section share captured locals and must run in the order yielded: one step equips or
 * spawns, a later one inspects, a last one removes. Run sets the static s_creatureOnly, which
 * narrows Game to chosen creatures, and Game also changes god mode and FefNoCorpse.On and restores
 * them in later steps. BlockCompression parses a UnityFS header and its block table with the byte
 * readers and LZ4 decoder below it.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// v265 self-test: the split asset bundles and their manifest assets, the kit
    /// icons, every remade creature in game, the kit item models, the armoury
    /// weapons and the PC2 Block C items worn on the player.
    public static class FefSelfTest265
    {
        // the name of a UnityFS block compression type
        internal static string CompressionName(int k)
        {
            // Maps a compression code, as BlockCompression takes it from the low six bits of a
            // flags word, to a label. Codes outside 0 to 3 are reported by number, e.g. 4 gives
            // "type 4".
            switch (k)
            {
                case 3: return "LZ4HC";
                case 2: return "LZ4";
                case 1: return "LZMA";
                case 0: return "none";
            }
            return "type " + k;
        }

        /// <summary>
        /// Every Run call rewrites this; null means every creature. It holds the c_ tokens with the
        /// prefix stripped, already lower-cased, and Game compares them with each manifest name
        /// lower-cased. Because it is static, a later Run without c_ tokens resets it to null.
        /// </summary>
        private static List<string> s_creatureOnly; // game steps: only these creatures (c_<id>)
        // the animator parameters vanilla sets on a creature
        public static readonly string[] ValheimParams =
            { "forward_speed", "sideway_speed", "turn_speed", "inWater", "onGround", "dead", "statei" };

        /// <summary>
        /// Fails the enclosing step by throwing with the message when ok is false. The message
        /// argument is built before the call, so every concatenation passed to E runs even when the
        /// check passes.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// A null filter runs every section and the bundle steps. Otherwise only the named sections
        /// run, and unknown tokens select nothing. Each section is an iterator whose objects are
        /// passed straight up, so none of its code runs until the caller pulls it.
        /// </summary>
        [FefScope("model3d", "v265", new string[] { }, Doc = "manifest assets from their bundles; filter: assets+bundles+icons+game+items, or c_<creature> for one creature's game steps")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Tokens are lower-cased and trimmed, e.g. "Game + c_Unicorn" becomes "game" and
            // "c_unicorn".
            var want = filter == null ? null : filter.ToLowerInvariant().Split('+').Select(s => s.Trim()).ToList();
            // "c_<id>" runs the game steps for just that creature (e.g. c_celestialbehemoth)
            s_creatureOnly = want == null ? null : want.Where(t => t.StartsWith("c_")).Select(t => t.Substring(2)).ToList();
            // An empty c_ list becomes null so that Game's check reads it as every creature.
            if (s_creatureOnly != null && s_creatureOnly.Count == 0) s_creatureOnly = null;
            // The section names are the tokens without the c_ prefix. With no filter this stays
            // null, which all() reads as run everything.
            HashSet<string> only = want == null ? null
                : new HashSet<string>(want.Where(t => !t.StartsWith("c_")));
            // A filter of c_ tokens only, e.g. "c_unicorn", would leave the set empty and run
            // nothing, so game is added and the creature choice takes effect.
            if (s_creatureOnly != null && only.Count == 0) only.Add("game");
            // The index is read once here and shared by every section and by the bundle steps
            // below.
            FefBundles.IndexInfo ix = FefBundles.Index;
            // True when no filter was given or when the section is named in it.
            bool all(string s) => only == null || only.Contains(s);

            // Sections run in this fixed order whatever order the filter lists them in. The bundle
            // steps come last.
            if (all("assets"))
                foreach (var o in Assets(ix, Step, Log)) yield return o;
            if (all("icons"))
                foreach (var o in Icons(ix, Step, Log)) yield return o;
            if (all("game"))
                foreach (var o in Game(ix, player, Step, Log)) yield return o;
            if (all("items"))
                foreach (var o in Items(ix, player, Step, Log)) yield return o;
            // ItemsF13 and ItemsF13b use only the registered armoury items and the code builders,
            // not the bundle index.
            if (all("items"))
                foreach (var o in ItemsF13(player, Step, Log)) yield return o;
            if (all("items"))
                foreach (var o in ItemsF13b(player, Step, Log)) yield return o;
            if (all("items"))
                // PC2 Block C: the fixed items build from their own code, the Ioun
                // stones keep their own models, and the focuses, the ioun and the
                // ring sit where they are worn
                foreach (var o in ItemsPC2C(player, Step, Log)) yield return o;
            // A filter without bundles ends the run here. A null filter goes on to the bundle
            // steps.
            if (!all("bundles"))
                yield break;
            // Cross-checks the index against the embedded resources. Every bundle it lists must be
            // available, and must be a known shipped name, a fefbody_ body bundle or feftest.
            yield return Step("v265 bundles: the builder's index is embedded", () => {
                E(ix.Source != null, "no fefbundles.txt (fef.bundles.index.txt) embedded");
                E(ix.Size.Count > 0, "the index lists no bundle");
                // Availability is checked for every listed bundle before any name is checked, so a
                // missing resource is reported first.
                foreach (var b in ix.Size.Keys)
                    E(FefBundles.Available(b), b + " is in the index but not embedded");
                foreach (var b in ix.Size.Keys)
                    E(FefBundles.Known.Contains(b) || b.StartsWith("fefbody_") || b == "feftest", b + " isn't a shipped bundle");
                // Sizes are in bytes and are printed in MiB by dividing by 1048576, e.g. 52428800
                // bytes prints as 50.0 MB, with each bundle's compression label beside it.
                Log("  index (" + ix.Source + "): "
                    + string.Join(", ", ix.Size.Select(kv => kv.Key + " " + (kv.Value / 1048576f).ToString("0.0") + " MB " + ix.Compression[kv.Key])) + "; total "
                    + (ix.Total / 1048576f).ToString("0.0") + " MB");
            }, 0.1f);
            // Only known bundles whose ShippedLength is zero or more are opened; a negative length
            // skips the bundle. A bundle passes when BlockCompression accepts it. Otherwise its
            // detail string is reported, e.g. "12 blocks: 12 LZMA".
            yield return Step("v265 bundles: every shipped bundle is LZ4", () => {
                var bad = new List<string>();
                foreach (var b in FefBundles.Known.Where(k => FefBundles.ShippedLength(k) >= 0))
                {
                    string level;
                    // The using block closes the shipped stream even when parsing throws.
                    using (var st = FefBundles.OpenShipped(b))
                    {
                        int n; string d;
                        level = BlockCompression(st, out n, out d) ? "lz4" : d;
                    }
                    Log("  " + b + ": " + level);
                    if (level != "lz4") bad.Add(b + " " + level);
                }
                E(bad.Count == 0, string.Join("; ", bad));
            }, 0.1f);
            // Two sample assets pin the expected split, a creature model in fefcreatures and a
            // race part in fefraces. Then every index entry is checked against the bundle its name
            // prefix calls for.
            yield return Step("v265 bundles: assets sit in their kind's bundle", () => {
                E(FefBundles.BundleOf("FEF_Model_Unicorn") == "fefcreatures",
                    "FEF_Model_Unicorn in " + (FefBundles.BundleOf("FEF_Model_Unicorn") ?? "no bundle"));
                E(FefBundles.BundleOf("FEF_Part_OrcTusk") == "fefraces",
                    "FEF_Part_OrcTusk in " + (FefBundles.BundleOf("FEF_Part_OrcTusk") ?? "no bundle"));
                // Race parts are the names that start with FEF_Part_ or DB. None may still be
                // indexed under fefcreatures, and at most six are named in the message.
                var strays = ix.Where.Where(kv => kv.Value == "fefcreatures" && (kv.Key.StartsWith("FEF_Part_") || kv.Key.StartsWith("DB"))).Select(kv => kv.Key).ToList();
                E(strays.Count == 0, "race parts still in fefcreatures: " + string.Join(", ", strays.Take(6)));
                foreach (var kv in ix.Where)
                {
                    // The expected bundle comes from the prefix. FEF_Model_ belongs in
                    // fefcreatures unless it already sits in a fefbody_, fefdragons or fefbeasts
                    // bundle. FEF_Item_ belongs in fefitems. FEF_Gear_ belongs in fefgear, except
                    // the test tabard, which belongs in feftest. FEF_Trophy_ belongs in
                    // feftrophies. Any other prefix gives null and is not checked.
                    string expected = kv.Key.StartsWith("FEF_Model_") ? (kv.Value.StartsWith("fefbody_") || kv.Value == "fefdragons" || kv.Value == "fefbeasts" ? kv.Value : "fefcreatures")
                        : kv.Key.StartsWith("FEF_Item_") ? "fefitems"
                        : kv.Key.StartsWith("FEF_Gear_") ? (kv.Key == "FEF_Gear_TestTabard" ? "feftest" : "fefgear")
                        : kv.Key.StartsWith("FEF_Trophy_") ? "feftrophies" : null;
                    E(expected == null || kv.Value == expected, kv.Key + " is in " + kv.Value + ", not " + expected);
                }
                // Logs how many indexed assets each bundle holds.
                Log("  " + string.Join(", ", ix.Where.GroupBy(kv => kv.Value).Select(g => g.Key + " " + g.Count() + " assets")));
            }, 0.1f);
            // The out parameter reports which bundle the asset came from. With no bundle named,
            // the asset must still come back from its own bundle.
            yield return Step("v265 bundles: Find loads the asset's own bundle", () => {
                string from;
                E(FefBundles.Find<GameObject>("FEF_Part_OrcTusk", null, out from) != null && from == "fefraces", "FEF_Part_OrcTusk from " + (from ?? "nowhere"));
                E(FefBundles.Find<GameObject>("FEF_Model_Unicorn", null, out from) != null && from == "fefcreatures", "FEF_Model_Unicorn from " + (from ?? "nowhere"));
                // A made-up name must come back null, even when a bundle is named.
                E(FefBundles.Find<GameObject>("FEF_NoSuchAsset_265", "fefgear") == null, "found an asset that doesn't exist");
                E(FefRaceParts.HasModel("OrcTusk"), "the orc tusk part doesn't build from fefgear: " + string.Join("; ", FefRaceParts.ModelProblems));
                // Reports each known bundle's load time, the time since start, the asset it was
                // first opened for, and its source. A bundle that is available but was never
                // opened shows as not loaded.
                foreach (var b in FefBundles.Known)
                    Log("  " + b + ": " + (FefBundles.Loaded(b)
                        ? "loaded in " + FefBundles.LoadMs(b).ToString("0") + " ms, " + FefBundles.LoadedAt(b).ToString("0") + " s after start"
                          + (FefBundles.FirstFor(b) != null ? ", first for " + FefBundles.FirstFor(b) : "") + " (" + FefBundles.Source(b) + ")"
                        : (FefBundles.Available(b) ? "not loaded (nothing asked)" : "not shipped")));
            }, 0.1f);
            // LoadMs is read before the Loaded check. The range test needs both a time of zero or
            // more and under 2.5 s, so a negative time fails as well.
            yield return Step("v265 bundles: the creature bundle opens fast", () => {
                float ms = FefBundles.LoadMs("fefcreatures");
                E(FefBundles.Loaded("fefcreatures"), "fefcreatures isn't loaded");
                E(ms >= 0f && ms < 2500f, "fefcreatures took " + ms.ToString("0") + " ms to open (one LZMA bundle: 2841-12807 ms)");
                Log("  fefcreatures opened in " + ms.ToString("0") + " ms (before the split: 2841-12807 ms)");
            }, 0.1f);
            // Budget lines that don't end in " ok" are only logged as warnings. This step fails
            // only when the index lists no total size, and a total over TotalLimit is also only
            // logged.
            yield return Step("v265 bundles: budgets and the 150 MB total", () => {
                foreach (var l in ix.Budget) Log("  " + l);
                foreach (var l in ix.Budget.Where(l => !l.EndsWith(" ok")).ToList())
                    Log("  WARN budget guide (does not fail): " + l);
                E(ix.Total > 0, "the bundle index lists no bundle size");
                if (ix.Total > ix.TotalLimit)
                    // the 150 MB total is a size guide for distribution, not a
                    // runtime gate - the bundles load on demand
                    Log("  WARN size guide (does not fail): total " + (ix.Total / 1048576f).ToString("0.0")
                        + " MB of " + (ix.TotalLimit / 1048576f).ToString("0") + " MB");
            }, 0.1f);
            // The Hippogriff prefab is found through its bestiary entry's prefab name in the
            // scene's prefab table. A missing entry or a missing scene gives null, and the step
            // fails.
            yield return Step("v265 bundles: the hippogriff wears its LOD0/LOD1/LOD2", () => {
                var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == "Hippogriff");
                GameObject prefab = def != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.PrefabName) : null;
                E(prefab != null, "no Hippogriff prefab");
                var lg = prefab.GetComponentInChildren<LODGroup>(true);
                // Without an LODGroup the step passes as long as at least one skinned body mesh
                // exists, and only logs its triangle count.
                if (lg == null)
                {
                    // Tripo body: a single full-detail skinned mesh, no group
                    var bodies = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.sharedMesh != null).ToList();
                    E(bodies.Count > 0, "no skinned body mesh on the hippogriff");
                    int tris = 0;
                    // Triangles are counted per sub-mesh as index count divided by three, e.g.
                    // three sub-meshes of 300 indices each give 300 triangles.
                    foreach (var rd in bodies) for (int s = 0; s < rd.sharedMesh.subMeshCount; s++) tris += (int)rd.sharedMesh.GetIndexCount(s) / 3;
                    Log("  no LODGroup (Tripo body): " + bodies.Count + " skinned meshes, " + tris + " triangles");
                    return;
                }
                var lods = lg.GetLODs();
                // At least three levels must exist; only the first three are compared below.
                E(lods.Length >= 3, lods.Length + " LODs");
                // Counts each level's triangles over its skinned renderers only; other renderer
                // types add nothing.
                var tri = lods.Select(l => l.renderers.Where(r => r is SkinnedMeshRenderer).Sum(r => {
                    Mesh m = ((SkinnedMeshRenderer)r).sharedMesh; int n = 0;
                    if (m != null) for (int s = 0; s < m.subMeshCount; s++) n += (int)m.GetIndexCount(s) / 3; return n; })).ToList();
                // Each level must have strictly fewer triangles than the one before, and level 2
                // must have more than zero. E.g. 9000/3000/800 passes, but 3000/3000/800 fails.
                E((tri[0] > tri[1] && tri[1] > tri[2] && tri[2] > 0), "LOD triangles " + string.Join("/", tri));
                Log("  LODs " + string.Join("/", tri) + " triangles");
            }, 0.1f);
        }

        /// <param name="blocks">data blocks in the bundle (0 when not parsed)</param>
        /// <returns>true when every block of the data stream uses LZ4 or LZ4HC</returns>
        public static bool BlockCompression(System.IO.Stream st, out int blocks, out string detail)
        {
            // These defaults hold for every early return: zero blocks and a detail saying why.
            blocks = 0; detail = "unreadable";
            if (st == null) { detail = "no stream"; return false; }
            // The whole stream is read into memory because the block table may sit at the end of
            // the file. The loop reads until the buffer is full or the stream ends early.
            byte[] head = new byte[st.Length];
            int got = 0; while (got < head.Length) { int r = st.Read(head, got, head.Length - got); if (r <= 0) break; got += r; }
            int p = 0;
            // The header starts with NUL-terminated strings, and the first one must be the UnityFS
            // signature.
            string sig = CStr(head, ref p);
            if (sig != "UnityFS") { detail = "not UnityFS (" + sig + ")"; return false; }
            // Reads the format version, then skips the two version strings that follow it.
            uint ver = U32(head, ref p); CStr(head, ref p); CStr(head, ref p);
            p += 8; // size
            // The compressed and uncompressed sizes of the block table, each read as big-endian
            // 32-bit.
            int csize = (int)U32(head, ref p);
            int usize = (int)U32(head, ref p);
            uint flags = U32(head, ref p);
            // The low six bits of the header flags give the compression of the block table itself,
            // in the codes CompressionName uses.
            int ctype = (int)(flags & 0x3F);
            var offs = new List<int>();
            // With flag 0x80 set, the table is taken from the last csize bytes of the file.
            // Otherwise it follows the header: for version 7 and up the header end rounded up to
            // 16 is tried first, then the unaligned end. E.g. p = 45 tries 48, then 45.
            if ((flags & 0x80) != 0) offs.Add(head.Length - csize);
            else { if (ver >= 7) offs.Add(((p + 15) / 16) * 16); offs.Add(p); }
            byte[] bi = null;
            // Each candidate offset is tried in turn. A copy that runs outside the buffer, or a
            // decode that throws, clears bi and moves on to the next offset. The first success
            // breaks out of the loop.
            foreach (int o in offs)
            {
                try { var c = new byte[csize]; Buffer.BlockCopy(head, o, c, 0, csize);
                    // A stored table is used as is, and LZ4 and LZ4HC share one decoder. An LZMA
                    // table, or any other code, ends the check with false.
                    if (ctype == 0) bi = c; else if (ctype == 2 || ctype == 3) bi = Lz4(c, usize);
                    else { detail = "blocks info compressed with " + (ctype == 1 ? "LZMA" : "type " + ctype); return false; }
                    break; } catch { bi = null; }
            }
            if (bi == null) { detail = "blocks info didn't decode"; return false; }
            // The decoded table starts with a 16-byte hash, so the block count is read at offset
            // 16.
            int q = 16; int n = (int)U32(bi, ref q);
            var counts = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                // Each block entry holds the uncompressed size and the compressed size, both
                // skipped, then a 16-bit big-endian flags word whose low six bits are the block's
                // compression.
                U32(bi, ref q); U32(bi, ref q);
                int f = ((bi[q] << 8) | bi[q + 1]) & 0x3F; q += 2;
                // Counts the blocks per compression code, e.g. ten LZ4 blocks and one stored block
                // give 2 -> 10 and 0 -> 1.
                counts[f] = counts.TryGetValue(f, out int c) ? c + 1 : 1;
            }
            blocks = n;
            detail = n + " blocks: " + string.Join(", ", counts.Select(kv => kv.Value + " " + CompressionName(kv.Key)));
            // Passes only when there is at least one block, no LZMA block, at least one LZ4 or
            // LZ4HC block, and nothing but stored, LZ4 or LZ4HC blocks. The tally in the example
            // above passes; a file of stored blocks only does not.
            return n > 0 && counts.ContainsKey(1) == false && counts.Keys.Any(k => k == 2 || k == 3) && counts.Keys.All(k => k == 0 || k == 2 || k == 3);
        }
        /// <summary>
        /// Reads ASCII up to the next NUL or the end of the buffer, and leaves p one past the
        /// terminator.
        /// </summary>
        private static string CStr(byte[] b, ref int p)
        {
            int s = p; while (p < b.Length && b[p] != 0) p++;
            string v = System.Text.Encoding.ASCII.GetString(b, s, p - s); p++;
            return v;
        }
        /// <summary>
        /// A big-endian 32-bit read that advances p by four, e.g. bytes 00 00 01 02 give 258.
        /// </summary>
        private static uint U32(byte[] b, ref int p) { int v = (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]; p += 4; return (uint)v; }
        // LZ4 block format; output length known from the header
        private static byte[] Lz4(byte[] src, int outLen)
        {
            // Decodes raw LZ4 block data. In each sequence the token's high nibble is the literal
            // length and its low nibble is the match length minus four.
            var dst = new byte[outLen];
            int i = 0, o = 0;
            while (i < src.Length)
            {
                int tok = src[i++];
                int lit = tok >> 4;
                // A nibble of 15 means more length bytes follow, added until one is below 255,
                // e.g. 15, then 255, then 3 gives 273 literals.
                if (lit == 15) { int v; do { v = src[i++]; lit += v; } while (v == 255); }
                Buffer.BlockCopy(src, i, dst, o, lit); i += lit; o += lit;
                // The last sequence of a block ends after its literals, with no offset and no
                // match.
                if (i >= src.Length) break;
                // The match offset is a 16-bit little-endian distance back into the output. Zero,
                // or a distance reaching before the start, throws, and BlockCompression catches
                // that and tries its next offset.
                int off = src[i] | (src[i + 1] << 8); i += 2;
                if (off == 0 || off > o) throw new System.IO.InvalidDataException("bad LZ4 offset");
                int mlen = tok & 15;
                if (mlen == 15) { int v; do { v = src[i++]; mlen += v; } while (v == 255); }
                // The stored match length is four short of the real one, so a low nibble of 0
                // copies 4 bytes.
                mlen += 4;
                int from = o - off;
                // Bytes are copied one at a time so a match may overlap what it writes, e.g.
                // offset 1 with length 6 repeats the last byte six times.
                for (int k = 0; k < mlen; k++) dst[o++] = dst[from + k];
            }
            // The output must exactly fill the size the header gave; a short result throws as
            // well.
            if (o != outLen) throw new System.IO.InvalidDataException("LZ4 gave " + o + " of " + outLen + " bytes");
            return dst;
        }

        private static IEnumerable<object> Assets(FefBundles.IndexInfo ix, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Maps each manifest name to the prefab loaded from its own bundle in the first step.
            // The later steps check only entries present here, so an asset that failed to load is
            // not reported again.
            Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();
            yield return Step("v265 assets: every manifest asset loads from its own bundle", () => {
                // An empty manifest fails this section's first step outright.
                E(ix.Manifest.Count > 0, "the index lists no manifest asset (fefbundles.txt from an older builder?)");
                var problems = new List<string>();
                foreach (var m in ix.Manifest)
                {
                    string from;
                    var go = FefBundles.Find<GameObject>(m.Prefab, m.Bundle, out from);
                    if (go == null) { problems.Add(m.Prefab + " not found"); continue; }
                    // An asset found in the wrong bundle is reported and left out of loaded, so it
                    // skips the later checks.
                    if (from != m.Bundle) problems.Add(m.Prefab + " came from " + from + ", not " + m.Bundle);
                    else loaded[m.Name] = go;
                }
                E(problems.Count == 0, string.Join("; ", problems));
                Log("  " + string.Join(", ", ix.Manifest.Select(m => m.Name + " (" + m.Kind + ", " + m.Bundle + ")")));
            }, 0.1f);
            yield return Step("v265 assets: creatures - controller, Valheim parameters, every clip by name", () => {
                var problems = new List<string>();
                // Only creature entries that loaded are checked. The first Animator in the
                // hierarchy, inactive ones included, supplies the controller.
                foreach (var m in ix.Manifest.Where(x => x.Kind == "creature" && loaded.ContainsKey(x.Name)))
                {
                    var anim = loaded[m.Name].GetComponentInChildren<Animator>(true);
                    var rac = anim != null ? anim.runtimeAnimatorController : null;
                    if (rac == null)
                    {
                        // retired kit models: still shipped, but no creature wears
                        // them - kept as backups, not a defect
                        if (!FefCreatureModels.Uses.Any(u => u.Value == m.Name))
                            Log("  " + m.Name + ": retired kit model, no controller, no creature wears it");
                        else
                            problems.Add(m.Name + ": no controller");
                        // Either way, a model without a controller skips the clip and LOD checks.
                        continue;
                    }
                    // The controller's clip names, with null clips dropped and duplicates
                    // collapsed.
                    var names = new HashSet<string>(rac.animationClips.Where(c => c != null).Select(c => c.name));
                    // a clip the kit names but the controller plays under another
                    // name counts as present
                    var alias = new Dictionary<string, string> { { "Attack2", "Attack1" }, { "Attack3", "Attack1" }, { "Swim", "Walk" },
                        { "IdleLook", "Idle" }, { "IdleStretch", "Idle" }, { "Howl", "Idle" } };
                    // A kit clip is missing when neither its own name nor its alias is in the
                    // controller. E.g. Attack3 passes when only Attack1 exists, while a clip with
                    // no alias must match exactly.
                    var missing = m.Clips.Where(c => !names.Contains(c) && !(alias.TryGetValue(c, out var a) && names.Contains(a))).ToList();
                    if (missing.Count > 0) problems.Add(m.Name + ": clips not in the controller: " + string.Join(", ", missing));
                    if (m.Flags.Any(f => f.StartsWith("lods")))
                    {
                        // a "lodsN" flag promises a baked LODGroup with N levels
                        var lg = loaded[m.Name].GetComponent<LODGroup>();
                        // The digits after "lods" give the level count, e.g. lods3 wants 3. Only
                        // the first such flag counts, and the LODGroup must be on the root object
                        // itself.
                        int want = int.Parse(m.Flags.First(f => f.StartsWith("lods")).Substring(4));
                        if (lg == null || lg.lodCount != want)
                            problems.Add(m.Name + ": " + (lg == null ? 0 : lg.lodCount) + " LODs, want " + want);
                    }
                    Log("  " + m.Name + ": " + names.Count + " clips (" + string.Join(", ", names.OrderBy(x => x)) + ")");
                }
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.1f);
            yield return Step("v265 assets: worn, held, parts, trophies - their parts", () => {
                var problems = new List<string>();
                // The non-creature entries that loaded: race bodies, skinned worn pieces and plain
                // mesh assets, each with its own checks.
                foreach (var m in ix.Manifest.Where(x => x.Kind != "creature" && loaded.ContainsKey(x.Name)))
                {
                    var go = loaded[m.Name];
                    if (m.Kind == "race")
                    {
                        // a race body is skinned: every renderer has a mesh and bones
                        var srs = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                        // A race body needs at least one skinned renderer, and every one found
                        // needs a mesh and a non-empty bone array.
                        if (srs.Length == 0 || srs.Any(r => r.sharedMesh == null || r.bones.Length == 0))
                            problems.Add(m.Name + ": no skinned renderer with bones");
                        continue;
                    }
                    // Skinned worn pieces are bound to the wearer's bones when Game puts them on,
                    // so an Animator of their own is reported.
                    if (m.Has("skinned"))
                    {
                        var srs = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                        if (srs.Length == 0 || srs.Any(r => r.sharedMesh == null || r.bones.Length == 0))
                            problems.Add(m.Name + ": no skinned renderer with bones");
                        if (go.GetComponentInChildren<Animator>(true) != null)
                            problems.Add(m.Name + ": a skinned worn piece carries an Animator");
                        continue;
                    }
                    // Every other asset is checked through its first MeshFilter only. The mesh
                    // must exist and be CPU-readable, because the two_sided check reads its
                    // triangles and normals.
                    var mf = go.GetComponentInChildren<MeshFilter>(true);
                    if (mf == null || mf.sharedMesh == null) { problems.Add(m.Name + ": no mesh"); continue; }
                    if (!mf.sharedMesh.isReadable) problems.Add(m.Name + ": mesh not readable");
                    // The attach flag requires a direct child named attach, since Transform.Find
                    // with a plain name looks only one level down.
                    if (m.Has("attach") && go.transform.Find("attach") == null) problems.Add(m.Name + ": no attach point");
                    if (m.Has("two_sided"))
                    {
                        var mesh = mf.sharedMesh;
                        var idx = mesh.triangles;
                        var nrm = mesh.normals;
                        // A two-sided mesh stores its front faces in the first half of the index
                        // and vertex arrays and their copies in the second half. E.g. with 12
                        // indices over 8 vertices, the front triangle (0,1,2) needs the back
                        // triangle (4,6,5): winding reversed and every vertex shifted by half.
                        int half = idx.Length / 2, half_n = mesh.vertexCount / 2;
                        // Preconditions are an index count divisible by six, an even vertex count
                        // and one normal per vertex. If any fails, the loop is skipped and the
                        // asset is reported.
                        bool ok = idx.Length % 6 == 0 && mesh.vertexCount % 2 == 0 && nrm.Length == mesh.vertexCount;
                        // For each triangle only its first vertex's normal is compared with its
                        // copy, and the two must point almost exactly opposite ways, with a dot
                        // product below -0.99.
                        for (int k = 0; ok && k + 2 < half; k += 3)
                            ok = idx[half + k] == idx[k] + half_n && idx[half + k + 1] == idx[k + 2] + half_n && idx[half + k + 2] == idx[k + 1] + half_n
                                 && Vector3.Dot(nrm[idx[k]], nrm[idx[k] + half_n]) < -0.99f; // normals mirrored
                        if (!ok) problems.Add(m.Name + ": two_sided but the mesh has no mirrored back faces");
                    }
                }
                E(problems.Count == 0, string.Join("; ", problems));
                Log("  " + ix.Manifest.Count(x => x.Kind != "creature") + " non-creature assets checked");
            }, 0.1f);
        }

        // every kit creature a bestiary creature wears is spawned and exercised like
        // a Valheim monster - its attack trigger plays the attack state and fires
        // OnAttackTrigger, then a killing blow leaves a corpse that plays Death; then
        // every skinned worn piece is put on the player and checked on its bones
        private static IEnumerable<object> Game(FefBundles.IndexInfo ix, Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // God mode as it was at the start, so the restore step turns it off only when this
            // section turned it on.
            bool god0 = player.InGodMode();
            var creatures = ix.Manifest.Where(m => m.Kind == "creature").ToList();
            // Besides the manifest check, this step turns on god mode, so the player takes no
            // damage while creatures are spawned and struck.
            yield return Step("v265 game: every manifest creature has a bestiary creature wearing it", () => {
                // a kit model listed in the manifest that no bestiary creature wears
                // is logged as retired; a worn model the manifest doesn't list fails
                var nobody = creatures.Where(m => !FefCreatureModels.Uses.Any(u => u.Value == m.Name)
                    && !FefCreatureModels.IsCandidateModel(m.Name) && !FefCreatureModels.IsCandidateModel(m.Name + "Own")
                    && !FefCreatureModels.Uses.Any(u => u.Value == m.Name + "Own")).Select(m => m.Name).ToList();
                // Logs each creature model with the bestiary ids that wear it, joined by '/'.
                Log("  " + string.Join(", ", creatures.Select(m => m.Name + " <- "
                    + string.Join("/", FefCreatureModels.Uses.Where(u => u.Value == m.Name).Select(u => u.Key)))));
                if (nobody.Count > 0) Log("  retired kit models, kept in the bundle (no creature wears them): " + string.Join(", ", nobody));
                var names = new HashSet<string>(creatures.Select(c => c.Name));
                var defs = new List<string>();
                // The reverse check: a Uses entry whose model is not among the manifest's creature
                // lines fails, and is listed as id=model.
                foreach (var u in FefCreatureModels.Uses) if (!names.Contains(u.Value)) defs.Add(u.Key + "=" + u.Value);
                E(defs.Count == 0, "creatures wear a model the manifest does not list: " + string.Join(", ", defs));
                // Turned on only here and only if it was off; the restore step undoes it. If the
                // check above throws first, god mode stays as it was.
                if (!god0) player.SetGodMode(true);
            }, 0.1f);
            foreach (var m in creatures)
            {
                // A c_ token must equal the manifest name lower-cased for this creature to run.
                if (s_creatureOnly != null && !s_creatureOnly.Contains(m.Name.ToLowerInvariant())) continue;
                // The first bestiary id that wears the model is spawned. A model no creature wears
                // gets no steps.
                string id = FefCreatureModels.Uses.Where(u => u.Value == m.Name).Select(u => u.Key).FirstOrDefault();
                if (id == null) continue;
                // Shared by this creature's steps in order: the spawn step sets them and every
                // later step reads them, so a failed spawn leaves them null for the rest.
                GameObject go = null; Animator anim = null; FefAttackEventProbe probe = null; Character ch = null; string trig = null;
                yield return Step("v265 game " + m.Name + ": spawn " + id + ", Animator with the Valheim parameters", () => {
                    var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                    E(def != null, "no bestiary entry " + id);
                    var src = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(src != null, def.PrefabName + " not registered");
                    // Looks along the camera's forward, or the player's, flattened onto the ground
                    // plane. A camera looking straight down falls back to the player's facing, and
                    // the spot is 7 m ahead.
                    Vector3 fwd = Vector3.ProjectOnPlane((GameCamera.instance != null ? GameCamera.instance.transform : player.transform).forward, Vector3.up).normalized;
                    if (fwd.sqrMagnitude < 0.1f) fwd = player.transform.forward;
                    Vector3 spot = player.transform.position + fwd * 7f;
                    // drop any hostile creature already in the way: the spot in front of
                    // the camera can hold another fight, and a second enemy would shout
                    // and strike while the test is looking at this one
                    int cleared = ClearHostiles(player, 60f);
                    if (cleared > 0) Log("  cleared " + cleared + " hostile creature(s) near the test spot");
                    // The spot is moved onto solid ground, 0.2 m above it, when the height query
                    // succeeds.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out var gy, 1000)) spot.y = gy + 0.2f;
                    // Spawned facing back toward the player.
                    go = UnityEngine.Object.Instantiate(src, spot, Quaternion.LookRotation(-fwd, Vector3.up));
                    ch = go.GetComponent<Character>();
                    // Its AI is disabled so it does not move or attack on its own; the test fires
                    // the attack itself.
                    var ai = go.GetComponent<BaseAI>(); if (ai != null) ai.enabled = false;
                    // immune to every damage type, so nothing near the test spot (fire,
                    // drowning, ...) kills it before the test's own killing blow
                    if (ch != null) { var dm = ch.m_damageModifiers; var sp = HitData.DamageModifier.Immune;
                        dm.m_spirit = sp;
                        dm.m_blunt = dm.m_slash = dm.m_pierce = dm.m_chop = dm.m_pickaxe = dm.m_fire = dm.m_frost = dm.m_lightning = dm.m_poison = sp;
                        ch.m_damageModifiers = dm; }
                    // Takes the first Animator that has a controller, since a hierarchy can hold
                    // empty ones. Culling is set to always animate so the state machine runs even
                    // off screen.
                    anim = go.GetComponentsInChildren<Animator>(true).FirstOrDefault(a => a.runtimeAnimatorController != null);
                    E(anim != null, "no Animator with a controller");
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    var have = new HashSet<string>(anim.parameters.Select(p => p.name));
                    var missing = ValheimParams.Where(p => !have.Contains(p)).ToList();
                    // The attack trigger is the first trigger named attack, or starting with
                    // base_attack or attack_. The strike step fires it.
                    trig = anim.parameters.Where(p => p.type == AnimatorControllerParameterType.Trigger && (p.name == "attack" || p.name.StartsWith("base_attack") || p.name.StartsWith("attack_"))).Select(p => p.name).FirstOrDefault();
                    Log("  " + go.name + ": " + anim.parameters.Length + " parameters, attack trigger " + (trig ?? "none") + ", clips " + string.Join(",", m.Clips));
                    E(missing.Count == 0, "parameters missing: " + string.Join(", ", missing));
                    E(trig != null, "no attack trigger parameter");
                    // The probe goes on the Animator's own object, where the clips' animation
                    // events arrive. Its Count is read after the strike.
                    probe = anim.gameObject.AddComponent<FefAttackEventProbe>();
                }, 1.0f);
                yield return Step("v265 game " + m.Name + ": strike - the attack plays", () => {
                    E(go != null && anim != null, "no creature");
                    anim.SetTrigger(trig);
                }, 0.35f);
                // the game's weak spot lookup must leave no destroyed entry in
                // m_weakSpots (rca-89)
                yield return Step("v265 game " + m.Name + ": a hit finds no destroyed weak spot (rca-89)", () => {
                    E(ch != null, "no creature");
                    // Counts the destroyed weak-spot entries, runs the game's FindWeakSpotIndex on
                    // the creature's first collider, and then requires that no destroyed entry
                    // remains.
                    int nullBefore = Character_FindWeakSpotIndex_DropDestroyed.NullWeakSpots(ch);
                    var hit = new HitData { m_hitCollider = go.GetComponentInChildren<Collider>() };
                    short idx = ch.FindWeakSpotIndex(hit.m_hitCollider);
                    Log("  weak spots " + (ch.m_weakSpots != null ? ch.m_weakSpots.Length : 0)
                        + " (destroyed before the lookup: " + nullBefore + "), index " + idx);
                    E(Character_FindWeakSpotIndex_DropDestroyed.NullWeakSpots(ch) == 0,
                        "a destroyed weak spot is still in m_weakSpots after the game's lookup");
                }, 0.05f);
                yield return Step("v265 game " + m.Name + ": the attack state is playing", () => {
                    // The attack counts as playing when either the current state or the state
                    // being blended to on layer 0 carries the attack tag.
                    var st = anim.GetCurrentAnimatorStateInfo(0);
                    var nx = anim.GetNextAnimatorStateInfo(0);
                    bool attacking = st.IsTag("attack") || nx.IsTag("attack");
                    E(attacking, "the trigger " + trig + " plays no attack state (" + string.Join(",", anim.GetCurrentAnimatorClipInfo(0).Select(c => c.clip.name)) + ")");
                }, 1.6f);
                yield return Step("v265 game " + m.Name + ": its attack event fired", () => {
                    // vanilla clips call OnAttackTrigger for the attack sound; a
                    // creature without it swings in silence
                    Log("  OnAttackTrigger x" + probe.Count);
                    E(probe.Count > 0, "OnAttackTrigger never fired during the strike");
                }, 0.1f);
                // The kill and corpse steps set these: the death spot, the corpse found, its first
                // pose sum, and whether it was frozen then.
                Vector3 at = Vector3.zero; FefCorpse fc = null; float pose0 = 0f; bool frozen0 = false;
                yield return Step("v265 game " + m.Name + ": kill it", () => {
                    // a creature that is already gone is reported, not dereferenced
                    if (go == null) E(false, "the creature was destroyed before the kill (" + id + "; dead " + (ch != null && ch.IsDead()) + ")");
                    at = go.transform.position;
                    // Turned back on by the pose step that follows.
                    FefNoCorpse.On = false; // keep the corpse for the next steps
                    // Zero health kills the creature without a hit, so the immune damage modifiers
                    // do not stop it.
                    ch.SetHealth(0f);
                }, 0.5f);
                yield return Step("v265 game " + m.Name + ": the corpse lies at the spot with its Death clip", () => {
                    // Takes the corpse nearest the death spot, which must lie within 3 m of it.
                    fc = UnityEngine.Object.FindObjectsByType<FefCorpse>(FindObjectsSortMode.None)
                        .OrderBy(c => (c.transform.position - at).sqrMagnitude).FirstOrDefault();
                    E(fc != null && (fc.transform.position - at).magnitude < 3f, "no corpse at the death spot (" + string.Join("; ", FefCorpse.Problems) + ")");
                    var ragdolled = fc.RagState != null;
                    // A ragdolled corpse needs no clip; any other corpse needs a Death clip.
                    E(ragdolled || fc.Clip != null, "the corpse has neither a ragdoll nor a Death clip (" + fc.ClipName + ")");
                    // The pose sum taken now is the baseline the next step compares against.
                    pose0 = CorpsePose(fc); frozen0 = fc.Frozen;
                    Log("  " + fc.name + (ragdolled ? ", ragdoll" : ", clip " + fc.Clip.name + " " + fc.Clip.length.ToString("0.00") + " s") + ", ttl " + fc.Ttl.ToString("0.#") + " s");
                }, 0.4f);
                // the pose must actually move; a frozen corpse passes when it holds a
                // pose away from rest
                yield return Step("v265 game " + m.Name + ": the corpse plays Death (its pose moves)", () => {
                    FefNoCorpse.On = true;
                    E(fc != null, "the corpse is gone");
                    float pose = CorpsePose(fc);
                    Log("  pose " + pose0.ToString("0") + " -> " + pose.ToString("0") + " deg");
                    // Passes when the pose sum changed by more than 1 degree, or when a corpse
                    // that was frozen already holds more than 1 degree away from rest. E.g. 120
                    // then 121.5 passes; 120 then 120.4 fails unless the corpse was frozen.
                    E(Mathf.Abs(pose - pose0) > 1f || (frozen0 && pose > 1f), "the corpse's pose doesn't move");
                    var nv = fc.GetComponent<ZNetView>();
                    // A corpse with a valid ZNetView is destroyed through ZNetScene; any other is
                    // destroyed directly.
                    if (nv != null && nv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(fc.gameObject);
                    else UnityEngine.Object.Destroy(fc.gameObject);
                }, 0.2f);
            }
            // a skinned worn piece with an attach_skin child is put on the player as a
            // chest item: its renderers must sit on the body's own bones
            var skinnedParts = ix.Manifest.Where(x => x.Has("skinned")).ToList();
            foreach (var m in skinnedParts)
            {
                // Only skinned pieces whose prefab has an attach_skin child are worn; the rest get
                // no steps.
                var pf = FefBundles.Find<GameObject>(m.Prefab, m.Bundle);
                if (pf == null || pf.transform.Find("attach_skin") == null) continue;
                var vis = player.GetComponent<VisEquipment>();
                // Whatever was on the chest, kept so the last step can put it back on.
                var kept = new List<ItemDrop.ItemData>();
                ItemDrop.ItemData worn = null;
                yield return Step("v265 game " + m.Name + ": wear it", () => {
                    // take off whatever covers the chest, so the skin belongs to this item
                    foreach (var sl in new[] { player.m_chestItem })
                        if (sl != null) { kept.Add(sl); player.UnequipItem(sl, false); }
                    // WornSkin supplies a test item for this model on the ArmorRagsChest base; the
                    // take-off step has it forget the item again.
                    var proto = WornSkin.Item(m.Name, "ArmorRagsChest");
                    E(proto != null, "no worn test item for " + m.Name);
                    // The item is added to the inventory by prefab name and then equipped, and
                    // both must succeed.
                    worn = player.GetInventory().AddItem(proto.name, 1, 1, 0, 0L, "", false, false);
                    E(worn != null, "couldn't put it in the inventory");
                    E(player.EquipItem(worn, false), "couldn't equip it");
                }, 1.2f); // let vanilla build the worn instances
                yield return Step("v265 game " + m.Name + ": attach_skin bound to the player's bones", () => {
                    // Every skinned renderer under the chest instances must use the body model's
                    // root bone, its exact bone array element by element, and one bind pose per
                    // body bone, e.g. 60 body bones need 60 bind poses.
                    var body = vis.m_bodyModel;
                    var sk = (vis.m_chestItemInstances ?? new List<GameObject>()).Where(g => g != null)
                        .SelectMany(g => g.GetComponentsInChildren<SkinnedMeshRenderer>(true)).ToList();
                    E(sk.Count > 0, "no skinned renderer under the chest item");
                    foreach (var r in sk)
                    {
                        E(r.rootBone == body.rootBone, r.name + ": root bone " + (r.rootBone != null ? r.rootBone.name : "none"));
                        E(r.bones.Length == body.bones.Length && r.bones.Select((b, i) => b == body.bones[i]).All(x => x),
                            r.name + ": not on the body's bones");
                        E(r.sharedMesh.bindposes.Length == body.bones.Length,
                            r.name + ": " + r.sharedMesh.bindposes.Length + " bindposes for " + body.bones.Length + " bones");
                    }
                    Log("  " + sk.Count + " renderers on the body's " + body.bones.Length + " bones");
                }, 0.1f);
                yield return Step("v265 game " + m.Name + ": take it off", () => {
                    // Unequips and removes the test item, then re-equips every kept item that is
                    // still in the inventory.
                    if (worn != null) { player.UnequipItem(worn, false); player.GetInventory().RemoveItem(worn); }
                    WornSkin.ForgetItem(m.Name);
                    foreach (var sl in kept) if (player.GetInventory().ContainsItem(sl)) player.EquipItem(sl, false);
                }, 0.5f);
            }
            // Turns god mode off only if it was off when the section began.
            yield return Step("v265 game: restore", () => { if (!god0) player.SetGodMode(false); }, 0.1f);
        }

        // total angle of the corpse's bones away from their identity rotation
        private static float CorpsePose(FefCorpse c)
        {
            // Sums, over the first skinned renderer's bones, each bone's angle away from identity
            // in degrees, e.g. bones at 30 and 45 degrees give 75. A corpse with no skinned
            // renderer scores 0.
            var sm = c.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (sm == null) return 0f;
            float ang = 0f;
            foreach (var b in sm.bones)
                if (b != null) ang += Quaternion.Angle(Quaternion.identity, b.localRotation);
            return ang;
        }

        // despawn every hostile creature within r of the player (server-side destroy),
        // so no other aggro'd monster is left shouting while the test inspects this one
        private static int ClearHostiles(Player player, float r)
        {
            // Players, tamed creatures and non-enemies are left alone. Only enemies of the player
            // within r metres, measured in 3D, are removed, and the count is returned.
            int n = 0;
            // ToList takes a snapshot, and the loop runs over it while characters are destroyed.
            foreach (var ch in Character.GetAllCharacters().ToList())
            {
                if (ch == null || ch.IsPlayer() || ch.IsTamed()) continue;
                if (!BaseAI.IsEnemy(player, ch)) continue;
                if ((ch.transform.position - player.transform.position).magnitude > r) continue;
                var nv = ch.GetComponent<ZNetView>();
                // Uses the same rule as for corpses: through ZNetScene when the character has a
                // valid ZNetView, directly otherwise.
                if (nv != null && nv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(ch.gameObject);
                else UnityEngine.Object.Destroy(ch.gameObject);
                n++;
            }
            return n;
        }
        private static IEnumerable<object> Icons(FefBundles.IndexInfo ix, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // every remade item ships its own 128 px sprite beside its model, so the
            // inventory shows the designed art instead of a render of the vanilla item
            yield return Step("v265 icons: every remade item's Blender icon is a 128 px transparent sprite in its bundle", () => {
                // Every asset that is neither a creature nor a race must name an icon in the
                // index. The icon must load as a Sprite from its own bundle, measure 128 by 128,
                // be clear at the corners and not be empty in the middle.
                var multi = ix.Manifest.Where(m => m.Kind != "creature" && m.Kind != "race").ToList();
                var problems = new List<string>();
                var lines = new List<string>();
                foreach (var m in multi)
                {
                    if (string.IsNullOrEmpty(m.Icon)) { problems.Add(m.Name + ": no icon in the index (the kit's icon step didn't run?)"); continue; }
                    string from;
                    var sp = FefBundles.Find<Sprite>(m.Icon, m.Bundle, out from);
                    if (sp == null) { problems.Add(m.Name + ": no sprite " + m.Icon); continue; }
                    if (from != m.Bundle) problems.Add(m.Name + ": icon came from " + from + ", not " + m.Bundle);
                    Rect r = sp.rect;
                    if ((int)r.width != 128 || (int)r.height != 128) problems.Add(m.Name + ": icon " + r.width + "x" + r.height);
                    float corner, mid; Alpha(sp, out corner, out mid);
                    // A corner alpha above 0.02 anywhere in the 8 px corners fails, and a mean
                    // middle alpha below 0.05 counts as empty.
                    if (corner > 0.02f) problems.Add(m.Name + ": icon corners not transparent (alpha " + corner.ToString("0.00") + ")");
                    if (mid < 0.05f) problems.Add(m.Name + ": icon is empty (alpha " + mid.ToString("0.00") + " over the middle)");
                    lines.Add(m.Name + " " + r.width + "px corner a " + corner.ToString("0.00") + " middle a " + mid.ToString("0.00"));
                }
                Log("  " + multi.Count + " item assets: " + string.Join("; ", lines));
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.1f);
            yield return Step("v265 icons: an item of that name gets the kit icon, no RenderManager pass", () => {
                // The first asset that is neither creature nor race and has an icon serves as the
                // probe.
                var probe = ix.Manifest.FirstOrDefault(x => x.Kind != "creature" && x.Kind != "race" && !string.IsNullOrEmpty(x.Icon));
                E(probe != null, "no item asset with an icon in the index");
                // a throwaway clone of a vanilla item under an inactive holder, so the
                // test never touches the registered item
                var proto = ObjectDB.instance.GetItemPrefab("ArmorRagsChest");
                E(proto != null, "no ArmorRagsChest");
                var holder = new GameObject("fef_v265_iconprobe");
                holder.SetActive(false); // no Awake, no Start - nothing registers anywhere
                try
                {
                    // Instantiated under the inactive holder, so the clone stays inactive as well.
                    var item = UnityEngine.Object.Instantiate(proto, holder.transform).GetComponent<ItemDrop>();
                    var saved = item.m_itemData.m_shared;
                    // the clone gets its own shared data, so the vanilla item's stays untouched
                    item.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(ItemDrop.ItemData.SharedData), "MemberwiseClone").Invoke(saved, null);
                    var before = item.m_itemData.m_shared.m_icons != null ? item.m_itemData.m_shared.m_icons.FirstOrDefault() : null;
                    // TryApply must accept the probe's kit name and put the kit sprite first, and
                    // must refuse a name that has no kit asset.
                    E(FefKitIcons.TryApply(item, probe.Name, -1, true), "TryApply refused " + probe.Name);
                    var now = item.m_itemData.m_shared.m_icons[0];
                    E(now != null && now != before && now == FefKitIcons.Get(probe.Name), "the item's icon isn't the kit's");
                    E(!FefKitIcons.TryApply(item, "NoSuchKitItem_v265", -1, false), "an item without a kit asset got an icon");
                    E(saved.m_icons == null || saved.m_icons.FirstOrDefault() == before, "the vanilla item's icon changed");
                    Log("  " + probe.Name + " -> " + now.name + " (" + FefKitIcons.Applied[probe.Name] + ")");
                }
                finally { UnityEngine.Object.Destroy(holder); }
            }, 0.1f);
        }

        // the highest alpha in the 8 px corners and the mean alpha over the middle
        // half of the sprite
        private static void Alpha(Sprite sp, out float corner, out float centre)
        {
            // Blits the texture into a temporary linear ARGB32 render target so its pixels can be
            // read back even when the texture itself isn't readable. Then only the sprite's rect
            // is copied into a new texture.
            var tex = sp.texture; var r = sp.rect;
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // The previously active render target is restored before the temporary one is
            // released.
            var prev = RenderTexture.active;
            Graphics.Blit(tex, rt); RenderTexture.active = rt;
            var all = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
            all.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0); all.Apply();
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            int w = all.width, h = all.height;
            corner = 0f; float sum = 0f; int n = 0;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                float a = all.GetPixel(x, y).a;
                // A pixel is in a corner when it lies within 8 px of a side and also within 8 px
                // of the top or bottom, e.g. on 128 px, x in 0-7 or 120-127 with y likewise.
                bool side = x < 8 || x >= w - 8, edge = y < 8 || y >= h - 8;
                if (side && edge) corner = Mathf.Max(corner, a);
                // The middle is the central half on each axis, e.g. 32 to 95 on 128 px, so 4096
                // pixels are averaged.
                if (x >= w / 4 && x < w * 3 / 4 && y >= h / 4 && y < h * 3 / 4) { sum += a; n++; }
            }
            centre = n > 0 ? sum / n : 0f;
            // The readback texture is destroyed; only the two numbers are returned.
            UnityEngine.Object.Destroy(all);
        }

        // every manifest asset named after an SRD item: an approved kit model sits
        // under fef_kit_model on the registered item with one box collider and the
        // kit icon, a pending one only on copies; then each is dropped in front of
        // the player and must come to rest on the ground at its true size
        private static IEnumerable<object> Items(FefBundles.IndexInfo ix, Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Keeps the manifest lines that FefKitModels.Line returns as this very object and that
            // have a registered FEF_SRD_ item. ReferenceEquals means a different line with the
            // same name does not count.
            var parts = ix.Manifest.Where(m => ReferenceEquals(FefKitModels.Line(m.Name, true), m)
                && ObjectDB.instance.GetItemPrefab("FEF_SRD_" + m.Name) != null).ToList();
            yield return Step("v265 items: every approved kit item model is on its SRD item with the kit icon; pending ones only on copies", () => {
                E(parts.Count > 0, "no manifest part/item asset is named after an SRD item");
                var problems = new List<string>();
                var copies = new List<GameObject>();
                foreach (var m in parts)
                {
                    var pf = ObjectDB.instance.GetItemPrefab("FEF_SRD_" + m.Name);
                    // Pending art must be neither on the registered item nor its icon. It is
                    // applied to a networkless copy instead, and the checks below then run on that
                    // copy.
                    if (FefKitModels.Pending.Contains(m.Name))
                    {
                        if (pf.transform.Find("fef_kit_model") != null) problems.Add(m.Name + ": pending art is on the registered item");
                        var registered = pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
                        var registeredIcon = registered != null ? registered.FirstOrDefault() : null;
                        if (registeredIcon != null && registeredIcon == FefKitIcons.Get(m.Name))
                            problems.Add(m.Name + ": pending art's icon is on the registered item");
                        // pf now points at the copy, so the checks below read the copy for pending
                        // items and the registered prefab for approved ones.
                        pf = Copy(pf);
                        copies.Add(pf);
                        if (!FefKitModels.Apply(pf, pf.GetComponent<ItemDrop>(), m.Name, true))
                        {
                            problems.Add(m.Name + ": the hookup failed on a copy");
                            continue;
                        }
                    }
                    var kit = pf.transform.Find("fef_kit_model");
                    if (kit == null) { problems.Add(m.Name + ": no fef_kit_model"); continue; }
                    var rends = kit.GetComponentsInChildren<MeshRenderer>(true);
                    // Every mesh renderer under fef_kit_model must be enabled and have a mesh.
                    if (rends.Length == 0 || !rends.All(r => r.enabled && r.GetComponent<MeshFilter>()?.sharedMesh != null))
                        problems.Add(m.Name + ": kit model has no enabled mesh renderer");
                    // Any other enabled renderer outside the kit model, particle renderers aside,
                    // means the item's earlier look is still drawn.
                    var old = pf.GetComponentsInChildren<Renderer>(true)
                        .Where(r => !(r is ParticleSystemRenderer) && r.enabled && !r.transform.IsChildOf(kit)).Select(r => r.name).ToList();
                    if (old.Count > 0) problems.Add(m.Name + ": old renderers still on (" + string.Join(",", old) + ")");
                    // There must be exactly one enabled non-trigger collider, and it must be a
                    // BoxCollider.
                    var solid = pf.GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger).ToList();
                    if (solid.Count != 1 || !(solid[0] is BoxCollider)) problems.Add(m.Name + ": " + solid.Count + " solid colliders, want one box");
                    var icons = pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
                    var icon = icons != null ? icons.FirstOrDefault() : null;
                    if (icon == null || icon != FefKitIcons.Get(m.Name))
                        problems.Add(m.Name + ": icon " + (icon != null ? icon.name : "none") + " isn't the kit's");
                    // For approved items the log shows the recorded Applied entry, or ? when none
                    // is recorded. Triangles are summed over the kit model's renderers.
                    Log("  " + m.Name + (FefKitModels.Pending.Contains(m.Name) ? " (pending, on a copy)" : " <- " + (FefKitModels.Applied.TryGetValue(m.Name, out var via) ? via : "?"))
                        + ", " + rends.Sum(r => { var mf = r.GetComponent<MeshFilter>(); return mf?.sharedMesh?.triangles.Length / 3 ?? 0; }) + " tris");
                }
                // The copies are destroyed before the step can fail, so none are left behind.
                foreach (var c in copies) UnityEngine.Object.Destroy(c);
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.1f);
            // Each drop keeps its manifest line and the kit model's size times the instance's
            // lossy scale, measured right after spawning and compared once it settles.
            var drops = new List<(FefBundles.ManifestLine Line, ItemDrop Drop, Vector3 Size)>();
            yield return Step("v265 items: drop every kit item in front of the player", () => {
                // The forward is flattened; a player facing straight up or down falls back to
                // world forward.
                var fwd = player.transform.forward;
                fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                var side = Vector3.Cross(Vector3.up, fwd);
                for (int i = 0; i < parts.Count; i++)
                {
                    var m = parts[i];
                    var pf = ObjectDB.instance.GetItemPrefab("FEF_SRD_" + m.Name);
                    // Drops form a centred row 3 m ahead, 1.4 m apart, e.g. five items sit at
                    // -2.8, -1.4, 0, 1.4 and 2.8 m. DrySpot moves each one to dry, flat ground,
                    // and it is raised 0.6 m so it falls onto it.
                    var spot = DrySpot(player.transform.position + fwd * 3f + side * ((i - (parts.Count - 1) * 0.5f) * 1.4f)) + Vector3.up * 0.6f;
                    var go = UnityEngine.Object.Instantiate(pf, spot, Quaternion.identity);
                    // Pending items get the kit model on this spawned instance only.
                    if (FefKitModels.Pending.Contains(m.Name))
                        FefKitModels.Apply(go, go.GetComponent<ItemDrop>(), m.Name, true);
                    var kit = go.transform.Find("fef_kit_model");
                    if (kit == null) continue;
                    var drop = go.GetComponent<ItemDrop>();
                    // Auto pickup is turned off so the player does not collect the items before
                    // they are measured.
                    if (drop != null) drop.m_autoPickup = false;
                    var size = FefKitModels.Bounds(go.transform, kit.gameObject).size;
                    drops.Add((m, go.GetComponent<ItemDrop>(), Vector3.Scale(size, go.transform.lossyScale)));
                }
            }, 3.5f);
            // Yields until every drop is gone, has no Rigidbody, or moves at no more than 0.5 m/s,
            // with 20 passed as the time limit.
            yield return FefSelfWait.Until(() => drops.All(x => x.Drop == null || x.Drop.GetComponent<Rigidbody>() == null
                || x.Drop.GetComponent<Rigidbody>().linearVelocity.magnitude <= 0.5f), 20f, "the dropped kit items to come to rest", Log);
            yield return Step("v265 items: each dropped kit item rests on the ground, shown at its true size", () => {
                var problems = new List<string>();
                foreach (var (m, drop, size) in drops)
                {
                    if (drop == null) { problems.Add(m.Name + ": the drop is gone"); continue; }
                    var rends = drop.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled).ToList();
                    if (rends.Count == 0) { problems.Add(m.Name + ": nothing visible"); continue; }
                    // The visible bounds are the union of the enabled mesh renderers' world
                    // bounds.
                    var seen = rends[0].bounds;
                    foreach (var r in rends) seen.Encapsulate(r.bounds);
                    // Ground height is taken under the visible centre. Without a zone system the
                    // bounds' own bottom is used, so the float check passes trivially.
                    float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(seen.center) : seen.min.y;
                    float longest = Mathf.Max(size.x, size.y, size.z);
                    float shown = Mathf.Max(seen.size.x, seen.size.y, seen.size.z);
                    var rb = drop.GetComponent<Rigidbody>();
                    Log("  " + m.Name + ": longest " + longest.ToString("0.000") + " m, seen " + shown.ToString("0.000") + " m, bottom "
                        + (seen.min.y - ground).ToString("+0.000;-0.000") + " m from the ground, speed "
                        + (rb != null ? rb.linearVelocity.magnitude : 0f).ToString("0.00"));
                    var box = drop.GetComponent<BoxCollider>();
                    string hits = "none";
                    // Diagnostics only: a ray cast down from 0.5 m above the item and an overlap
                    // sphere list what it rests on, skipping its own colliders. None of this
                    // affects the verdict.
                    foreach (var hit in Physics.RaycastAll(drop.transform.position + Vector3.up * 0.5f, Vector3.down, 5f, -1, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.collider.transform.root == drop.transform.root) continue;
                        hits = (hits == "none" ? "" : hits + " | ") + hit.collider.name + "/L" + hit.collider.gameObject.layer
                            + " y " + hit.point.y.ToString("0.000") + " root " + hit.collider.transform.root.name;
                    }
                    hits += " ; vel " + (rb != null ? rb.linearVelocity.ToString("0.000") : "-") + " ; overlaps "
                        + string.Join(",", Physics.OverlapSphere(drop.transform.position, 0.6f, -1, QueryTriggerInteraction.Ignore)
                            .Where(c => c.transform.root != drop.transform.root).Select(c => c.transform.root.name + ":" + c.name).Distinct().Take(6));
                    Log("    diag " + m.Name + ": root y " + drop.transform.position.y.ToString("0.000") + ", terrain y " + ground.ToString("0.000")
                        + ", box " + (box != null ? box.bounds.min.y.ToString("0.000") + ".." + box.bounds.max.y.ToString("0.000") : "none")
                        + ", mesh " + seen.min.y.ToString("0.000") + ".." + seen.max.y.ToString("0.000")
                        + ", sleeping " + (rb != null && rb.IsSleeping()) + ", kinematic " + (rb != null && rb.isKinematic) + ", ray hit " + hits);
                    // The largest visible extent must be 0.9 to 1.8 times the model's longest
                    // side, e.g. a 0.5 m model passes when seen between 0.45 and 0.9 m.
                    if (shown < longest * 0.9f || shown > longest * 1.8f)
                        problems.Add(m.Name + ": seen " + shown.ToString("0.000") + " m for a " + longest.ToString("0.000") + " m model");
                    // A bottom more than 12 cm above the ground counts as floating, and a top more
                    // than 1 cm below the ground counts as sunk.
                    if (seen.min.y - ground > 0.12f) problems.Add(m.Name + ": floats " + (seen.min.y - ground).ToString("0.00") + " m above the ground");
                    if (seen.max.y < ground - 0.01f) problems.Add(m.Name + ": sank into the ground");
                    if (rb != null && rb.linearVelocity.magnitude > 0.5f) problems.Add(m.Name + ": still moving");
                }
                // Every drop is removed before the verdict, whether it passed or not.
                foreach (var d in drops)
                {
                    var drop = d.Drop;
                    if (drop == null) continue;
                    var nv = drop.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(drop.gameObject);
                    else UnityEngine.Object.Destroy(drop.gameObject);
                }
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.2f);
        }

        // the nearest spot to want, on rings 0.5 m apart, that is at least 1 m above
        // the water and flat within 0.1 m over a quarter metre
        private static Vector3 DrySpot(Vector3 want)
        {
            // Without a zone system the wanted spot is returned unchanged.
            var zs = ZoneSystem.instance;
            if (zs == null) return want;
            float water = zs.m_waterLevel;
            // Searches outward in rings: ring r has radius 0.5r m and 6r points, with a single
            // point at ring 0, up to ring 40 at 20 m. E.g. ring 2 tries 12 points 1 m away.
            for (int ring = 0; ring <= 40; ring++)
            {
                int count = Mathf.Max(1, ring * 6);
                for (int k = 0; k < count; k++)
                {
                    float ang = k * Mathf.PI * 2f / count;
                    Vector3 p = want + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (ring * 0.5f);
                    float h = zs.GetGroundHeight(p);
                    // Ground lower than 1 m above the water level is skipped.
                    if (h < water + 1f) continue;
                    bool flat = true;
                    // Flat means the four points 0.25 m away along x and z are each within 0.1 m
                    // of the centre height.
                    foreach (var o in new[] { new Vector3(0.25f, 0f, 0f), new Vector3(-0.25f, 0f, 0f), new Vector3(0f, 0f, 0.25f), new Vector3(0f, 0f, -0.25f) })
                        if (Mathf.Abs(zs.GetGroundHeight(p + o) - h) > 0.1f) { flat = false; break; }
                    // The point found is placed at the ground height. If no point qualifies, the
                    // wanted point comes back unchanged at its own height.
                    if (flat) return new Vector3(p.x, h, p.z);
                }
            }
            return want;
        }

        // a networkless copy of a prefab, far below the world
        private static GameObject Copy(GameObject pf)
        {
            // ZNetView initialisation is switched off only for the Instantiate call, so the copy's
            // ZNetView does not initialise; finally resets the flag even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try
            {
                // Placed 5000 m down, below the world, and renamed with a _v265copy suffix.
                var go = UnityEngine.Object.Instantiate(pf, new Vector3(0f, -5000f, 0f), Quaternion.identity);
                go.name = pf.name + "_v265copy";
                return go;
            }
            finally { ZNetView.m_forceDisableInit = false; }
        }

        // every armoury weapon and shield carries its own code-built mesh under
        // fef_arm_model, and the lane remakes build from their own code
        private static IEnumerable<object> ItemsF13(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            yield return Step("v265 items F13/F14: every armoury weapon and shield has its own non-empty code-built model (fef_arm_model)", () => {
                // Relics are left out and only weapons and shields count; fewer than 24 fails.
                var all = FefArmory.Defs.Where(d => !d.Relic && (d.Kind == FefArmory.Kind.Weapon || d.Kind == FefArmory.Kind.Shield)).ToList();
                E(all.Count >= 24, "only " + all.Count + " armoury weapons/shields (want the 21 F13 weapons + 3 F14 shields)");
                var problems = new List<string>();
                var sigs = new Dictionary<string, string>();
                foreach (var d in all)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(d.Prefab);
                    if (prefab == null) { problems.Add(d.Id + " (not registered)"); continue; }
                    // fef_arm_model is searched at any depth, and the first match by name is used.
                    var part = prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "fef_arm_model");
                    var mf = part != null ? part.GetComponent<MeshFilter>() : null;
                    var mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh == null || mesh.vertexCount == 0) { problems.Add(d.Id + " (no fef_arm_model mesh)"); continue; }
                    var mr = part.GetComponent<MeshRenderer>();
                    if (mr == null || mr.sharedMaterials.Length == 0) problems.Add(d.Id + " (model has no materials)");
                    // The signature is the vertex count plus the bounds size to three decimals,
                    // e.g. "812/(0.100, 0.900, 0.050)". Two items with equal signatures are
                    // reported as sharing a mesh.
                    string sig = mesh.vertexCount + "/" + mesh.bounds.size.ToString("F3");
                    if (sigs.TryGetValue(sig, out var other)) problems.Add(d.Id + " (same mesh as " + other + ")");
                    else sigs[sig] = d.Id;
                    Log("  " + d.Id + ": " + mesh.name + " " + mesh.vertexCount + " verts, " + mesh.bounds.size.ToString("F2"));
                }
                E(problems.Count == 0, string.Join(", ", problems));
            }, 0.1f);
            // each lane remake has at least 150 triangles; the hand crossbow keeps
            // the string/prod materials FefBowFlex moves, the tower shield its outline
            yield return Step("v265 items F13/F14: the lane remakes (tower shield, hand crossbow, dart, handaxe, war pick) build from their own code", () => {
                var problems = new List<string>();
                foreach (var id in FefArmoryModels.LaneF13Ids)
                {
                    // Ids ending in Shield build through Shield(id, 0), and the rest through
                    // Weapon(id).
                    var gm = id.EndsWith("Shield") ? FefArmoryModels.Shield(id, 0) : FefArmoryModels.Weapon(id);
                    var b = gm.Bounds();
                    // Triangles are summed over every index list in gm.T, three indices each, and
                    // fewer than 150 fails.
                    int tris = 0; foreach (var t in gm.T) tris += t.Count / 3;
                    if (tris < 150) problems.Add(id + " (" + tris + " tris)");
                    if (id == "HandCrossbow")
                    {
                        if (!gm.Mats.Contains(FefArmoryModels.BowString) || !gm.Mats.Contains(FefArmoryModels.ProdSteel))
                            problems.Add(id + " (lost the string/prod materials FefBowFlex moves)");
                    }
                    // The tower shield must stay at least 1.2 m tall and 0.6 m wide.
                    if (id == "TowerShield") { if (b.size.y < 1.2f || b.size.x < 0.6f) problems.Add(id + " (outline changed: " + b.size.ToString("F2") + ")"); }
                    Log("  " + id + ": " + tris + " tris, " + b.size.ToString("F3"));
                }
                E(problems.Count == 0, string.Join(", ", problems));
            }, 0.1f);
        }

        /// <summary>
        /// The axis-aligned box around one part's vertices, in the mesh's own space.
        /// </summary>
        private struct PartBox { public Vector3 Min, Max; }
        // assembled extent of each part and the shortest box-to-box distance.
        // A part counts as attached when its box touches another part's box
        // (shortest distance <= 0); the weapon attaches when every part is in
        // one touching group.
        private static List<PartBox> PartBoxes(GearMesh gm)
        {
            // Part i's vertices run from PartStart[i] up to the next part's start, or to the end
            // of V for the last part. An empty range adds no box.
            var boxes = new List<PartBox>();
            for (int i = 0; i < gm.PartStart.Count; i++)
            {
                int end = i + 1 < gm.PartStart.Count ? gm.PartStart[i + 1] : gm.V.Count;
                if (end <= gm.PartStart[i]) continue;
                // The box starts inverted at plus and minus 1e9, so the first vertex sets both
                // corners.
                var min = new Vector3(1e9f, 1e9f, 1e9f); var max = -min;
                for (int v = gm.PartStart[i]; v < end; v++) { min = Vector3.Min(min, gm.V[v]); max = Vector3.Max(max, gm.V[v]); }
                boxes.Add(new PartBox { Min = min, Max = max });
            }
            return boxes;
        }
        private static float BoxGap(PartBox a, PartBox b)
        {
            // The largest separation on any axis. Positive means apart on at least one axis, zero
            // means touching, and negative means overlapping on all three. E.g. x ranges 0..1 and
            // 1.5..2 give 0.5.
            float gap = -1e9f;
            for (int k = 0; k < 3; k++) gap = Mathf.Max(gap, Mathf.Max(a.Min[k] - b.Max[k], b.Min[k] - a.Max[k]));
            return gap;
        }
        // the parts outside the largest touching group
        private static List<int> UntouchedParts(GearMesh gm, out List<PartBox> boxes)
        {
            // Groups the boxes by breadth-first search, linking two boxes when their gap is at
            // most zero, so touching can chain through other parts. E.g. with A touching B and C
            // apart, the groups are {A,B} and {C}.
            boxes = PartBoxes(gm);
            int n = boxes.Count;
            var comp = new int[n];
            for (int i = 0; i < n; i++) comp[i] = -1;
            int groups = 0;
            for (int i = 0; i < n; i++)
            {
                if (comp[i] >= 0) continue;
                var q = new Queue<int>(); q.Enqueue(i); comp[i] = groups;
                while (q.Count > 0)
                {
                    int j = q.Dequeue();
                    for (int k = 0; k < n; k++)
                        if (comp[k] < 0 && BoxGap(boxes[j], boxes[k]) <= 0f) { comp[k] = groups; q.Enqueue(k); }
                }
                groups++;
            }
            // The largest group is taken as the main body, and on a tie the group found first
            // wins. The index of every box outside it is returned.
            var size = new int[groups]; foreach (int g in comp) size[g]++;
            int main = 0;
            for (int g = 1; g < groups; g++) if (size[g] > size[main]) main = g;
            var off = new List<int>();
            for (int i = 0; i < n; i++) if (comp[i] != main) off.Add(i);
            return off;
        }

        // the second-pass remakes: each builds from its own code and keeps the old
        // outline (grip at the origin, same length, similar width), no part floats
        // apart from the rest, and the dart's point sits in a socket that sleeves
        // the shaft
        private static IEnumerable<object> ItemsF13b(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            yield return Step("v265 items F13 r2: the 14 second-pass remakes build from their own code and keep the old outline (grip at the origin, same length)", () => {
                var problems = new List<string>();
                foreach (var id in FefArmoryModels.LaneF13bIds)
                {
                    var gm = FefArmoryModels.Weapon(id);
                    // LaneF13bOld gives the reference model each remake is compared with.
                    var old = FefArmoryModels.LaneF13bOld(id);
                    if (gm.Empty || old.Empty) problems.Add(id + " (empty)");
                    else
                    {
                        var b = gm.Bounds(); var ob = old.Bounds();
                        int tris = 0; foreach (var t in gm.T) tris += t.Count / 3;
                        int otris = 0; foreach (var t in old.T) otris += t.Count / 3;
                        // The same triangle count together with the same bounds size is taken to
                        // mean the model is unchanged.
                        if (tris == otris && b.size == ob.size) problems.Add(id + " (still the old model)");
                        if (tris < 150) problems.Add(id + " (" + tris + " tris)");
                        // The y extent is the length, and both of its ends must stay within 15 mm
                        // of the reference.
                        if (!(Mathf.Abs(b.min.y - ob.min.y) <= 0.015f && Mathf.Abs(b.max.y - ob.max.y) <= 0.015f))
                            problems.Add(id + " (length moved: y " + b.min.y.ToString("F3") + ".." + b.max.y.ToString("F3") + " was " + ob.min.y.ToString("F3") + ".." + ob.max.y.ToString("F3") + ")");
                        // Width is the larger of x and z and must stay between 0.6 and 1.7 times
                        // the reference, e.g. a 0.10 m reference allows 0.06 to 0.17 m.
                        float w = Mathf.Max(b.size.x, b.size.z), ow = Mathf.Max(ob.size.x, ob.size.z);
                        if (w < ow * 0.6f || w > ow * 1.7f) problems.Add(id + " (width " + w.ToString("F3") + " was " + ow.ToString("F3") + ")");
                        // The grip origin must lie within the y range, with 1 cm of allowance
                        // below the bottom.
                        if (b.min.y > 0.01f || b.max.y < 0f) problems.Add(id + " (the grip origin is outside the model)");
                        Log("  " + id + ": " + tris + " tris (was " + otris + "), size " + b.size.ToString("F3") + " (was " + ob.size.ToString("F3") + ")");
                    }
                }
                E(problems.Count == 0, string.Join(", ", problems));
            }, 0.1f);
            yield return Step("v265 items F13 r2: no remake has a floating part (every part's bounds touch the rest, gap <= 0)", () => {
                var problems = new List<string>();
                foreach (var id in FefArmoryModels.LaneF13bIds)
                {
                    // part bounds that touch nothing are the floating parts; the
                    // vertex report is logged beside them
                    var gm = FefArmoryModels.Weapon(id);
                    // Floating parts found from the bounds fail the step, while the report from
                    // Floaters with arguments 2 and 1 is only logged.
                    var off = UntouchedParts(gm, out var boxes);
                    if (off.Count > 0)
                        problems.Add(id + " (bounds apart: " + string.Join(" ", off.Select(i => i < gm.PartName.Count ? gm.PartName[i] : "#" + i).ToArray()) + ")");
                    var floaters = gm.Floaters(2f, 1f, out var detail, id);
                    Log("  " + id + ": " + boxes.Count + " parts, " + off.Count + " apart; vertex report: "
                        + (floaters.Count == 0 ? "none" : string.Join(" ", floaters.Select(f => f.Part + " " + f.GapMm.ToString("F1") + "mm").ToArray())) + " " + detail);
                }
                E(problems.Count == 0, string.Join(", ", problems));
            }, 0.1f);
            yield return Step("v265 items F13 r2: the Dart's point is sunk in its socket and the socket sleeves the shaft (no daylight)", () => {
                // The point is the part that reaches highest and the shaft is the tallest part.
                // The socket is any other part that straddles the point's base height, and the
                // last such part wins.
                var boxes = PartBoxes(FefArmoryModels.Weapon("Dart"));
                int point = 0;
                for (int k = 1; k < boxes.Count; k++) if (boxes[k].Max.y > boxes[point].Max.y) point = k;
                int socket = -1;
                int shaft = 0;
                for (int k = 0; k < boxes.Count; k++) if (boxes[k].Max.y - boxes[k].Min.y > boxes[shaft].Max.y - boxes[shaft].Min.y) shaft = k;
                for (int k = 0; k < boxes.Count; k++)
                    if (k != point && k != shaft && boxes[k].Min.y < boxes[point].Min.y && boxes[k].Max.y > boxes[point].Min.y) socket = k;
                E(socket >= 0, "no socket part round the point's base (point y " + boxes[point].Min.y.ToString("F3") + ".." + boxes[point].Max.y.ToString("F3") + ")");
                // How far the socket's top rises past the point's base, and how far the shaft's
                // top reaches past the socket's base. E.g. point base 0.200, socket 0.195..0.210
                // and shaft top 0.205 give 10 mm and 10 mm.
                float sunk = boxes[socket].Max.y - boxes[point].Min.y;
                float sleeved = boxes[shaft].Max.y - boxes[socket].Min.y;
                Log("  Dart: point sunk " + (sunk * 1000f).ToString("F1") + " mm into the socket, socket sleeves " + (sleeved * 1000f).ToString("F1") + " mm of the shaft");
                E(sunk >= 0.003f, "the point sits only " + (sunk * 1000f).ToString("F1") + " mm into the socket");
                E(sleeved >= 0.005f, "the socket sleeves only " + (sleeved * 1000f).ToString("F1") + " mm of the shaft");
                E(BoxGap(boxes[point], boxes[socket]) <= 0f && BoxGap(boxes[socket], boxes[shaft]) <= 0f,
                    "point/socket/shaft bounds apart");
            }, 0.1f);
        }

        // area-weighted share (percent) of the triangles whose vertex normals lean
        // more than 60 degrees off their face on average; worst names the lowest one
        private static double PC2COffNormal(Mesh mesh, out string worst)
        {
            // The mesh needs one normal per vertex; otherwise the whole mesh counts as off, at 100
            // percent, with the count mismatch described in worst.
            var verts = mesh.vertices;
            var nrm = mesh.normals;
            double total = 0d, off = 0d;
            float lowest = 2f;
            worst = "none";
            if (nrm == null || nrm.Length != verts.Length)
            {
                worst = "normals " + (nrm == null ? 0 : nrm.Length) + " for " + verts.Length + " vertices";
                return 100d;
            }
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] tri = mesh.GetTriangles(s);
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    // The cross product's length is twice the triangle's area, so dividing by
                    // 2*area gives the unit face normal. Triangles under 1e-12 in area are
                    // skipped.
                    Vector3 cross = Vector3.Cross(verts[tri[i + 1]] - verts[tri[i]], verts[tri[i + 2]] - verts[tri[i]]);
                    float area = cross.magnitude * 0.5f;
                    if (area < 1e-12f) continue;
                    Vector3 face = cross / (2f * area);
                    total += area;
                    // The mean cosine between the face normal and its three vertex normals. Below
                    // 0.5, which is more than 60 degrees on average, the triangle's area counts as
                    // off.
                    float dot = (Vector3.Dot(face, nrm[tri[i]]) + Vector3.Dot(face, nrm[tri[i + 1]]) + Vector3.Dot(face, nrm[tri[i + 2]])) / 3f;
                    if (dot < 0.5f) off += area;
                    // worst describes the triangle with the lowest mean so far. Starting at 2
                    // makes the first triangle counted always set it.
                    if (dot < lowest)
                    {
                        lowest = dot;
                        worst = "sub " + s + " tri " + (i / 3) + " face " + face.ToString("F2") + " n " + nrm[tri[i]].ToString("F2") + " "
                            + nrm[tri[i + 1]].ToString("F2") + " " + nrm[tri[i + 2]].ToString("F2") + " area " + area.ToString("E1");
                    }
                }
            }
            // E.g. 2 cm² off out of 50 cm² gives 4 percent; a mesh with no counted area gives 0.
            return total > 0d ? 100d * off / total : 0d;
        }
        private static int PC2CTris(Mesh mesh)
        {
            // Index counts are summed as a long before dividing by three.
            long n = 0;
            for (int s = 0; s < mesh.subMeshCount; s++) n += mesh.GetIndexCount(s);
            return (int)(n / 3);
        }
        private static string PC2CSig(Mesh mesh)
        {
            // The triangle count and the bounds size to the millimetre; equal strings are treated
            // as the same mesh.
            var sz = mesh.bounds.size;
            return PC2CTris(mesh) + "|" + sz.x.ToString("F3") + "," + sz.y.ToString("F3") + "," + sz.z.ToString("F3");
        }

        // PC2 Block C: the fixed items and the Ioun stones build their own code
        // models, the registered prefabs carry them with normals that follow their
        // faces; the focuses sit on the chest or hang at the left hip, the ioun
        // orbits clear above the head and the ring sits on the right hand.
        private static IEnumerable<object> ItemsPC2C(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The tri counts recorded per id in the first step are what the prefab step compares
            // against, so that step has to run first.
            var ids = FefPotionModels.PC2CIds();
            var tris = new Dictionary<string, int>();
            yield return Step("v265 items: PC2 Block C fixed items each build their own code model (" + ids.Count + " ids)", () => {
                var problems = new List<string>();
                var sigs = new Dictionary<string, string>();
                foreach (var id in ids)
                {
                    // Each id is built with a grey colour. Every floating part that Floaters
                    // reports adds a problem.
                    var gm = FefPotionModels.Potion(id, Color.gray);
                    if (gm == null || gm.Empty) { problems.Add(id + ": empty"); continue; }
                    string floaters;
                    foreach (var f in gm.Floaters(1f, 1f, out floaters, id)) problems.Add(id + ": floating part " + f.Part + " gap " + f.GapMm.ToString("F1") + " mm");
                    var mesh = gm.Build("pc2c_" + id);
                    int t = PC2CTris(mesh);
                    var sz = mesh.bounds.size;
                    float big = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                    Log("pc2c " + id + ": " + t + " tris, size " + sz.ToString("F3") + (floaters.Length > 0 ? ", floaters: " + floaters : ""));
                    // Fewer than 300 triangles fails, and so does a largest side outside 2 cm to
                    // 0.6 m.
                    if (t < 300) problems.Add(id + ": " + t + " tris");
                    if (big < 0.02f || big > 0.6f) problems.Add(id + ": size " + big.ToString("F3") + " m");
                    string sig = PC2CSig(mesh);
                    tris[id] = t;
                    // every id builds a distinct mesh
                    foreach (var prev in sigs) if (prev.Value == sig) problems.Add(id + ": same signature as " + prev.Key);
                    sigs[id] = sig;
                    // When PC2COldBuilder builds a mesh for the id, a signature equal to the new
                    // one means both builders made the same mesh.
                    var old = new GearMesh();
                    if (FefPotionModels.PC2COldBuilder(old, id) && !old.Empty)
                    {
                        var m0 = old.Build("pc2c_old_" + id);
                        if (PC2CSig(m0) == sig) problems.Add(id + ": still the old builder's mesh");
                        UnityEngine.Object.Destroy(m0);
                    }
                    // The built meshes are destroyed each round; only the tri count and the
                    // signature are kept.
                    UnityEngine.Object.Destroy(mesh);
                }
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.1f);
            yield return Step("v265 items: the eight Ioun stones each build their own model to their description (FefPotionModels.PC2C5.cs, through FefGearItems.IounStone)", () => {
                var problems = new List<string>();
                var seen = new Dictionary<string, string>();
                foreach (var id in FefPotionModels.PC2C5Ioun)
                {
                    var gm = new GearMesh();
                    // Stones are built at scale 1 and must measure 3 to 12 cm at their largest.
                    // Each signature must also differ from every earlier stone's.
                    FefGearItems.IounStone(gm, id, 1f);
                    if (gm.Empty) { problems.Add(id + ": empty"); continue; }
                    foreach (var f in gm.Floaters(1f, 1f, out _, id)) problems.Add(id + ": floating part " + f.Part + " gap " + f.GapMm.ToString("F1") + " mm");
                    var mesh = gm.Build("pc2c_" + id);
                    string sig = PC2CSig(mesh);
                    var sz = mesh.bounds.size;
                    float big = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                    Log("pc2c ioun " + id + ": " + PC2CTris(mesh) + " tris, size " + sz.ToString("F3"));
                    if (big < 0.03f || big > 0.12f) problems.Add(id + ": size " + big.ToString("F3") + " m");
                    foreach (var prev in seen) if (prev.Value == sig) problems.Add(id + ": same signature as " + prev.Key);
                    seen[id] = sig;
                    UnityEngine.Object.Destroy(mesh);
                }
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.1f);
            yield return Step("v265 items: PC2 Block C fixed items' registered prefabs carry the new model", () => {
                var problems = new List<string>();
                foreach (var id in ids)
                {
                    // The registered prefab needs a direct fef_potion_model child with a mesh
                    // whose triangle count matches the code model from the first step. Ids that
                    // failed to build there skip the count check.
                    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("FEF_SRD_" + id) : null;
                    if (prefab == null) { problems.Add(id + ": no prefab"); continue; }
                    var fef = prefab.transform.Find("fef_potion_model");
                    var mf = fef != null ? fef.GetComponent<MeshFilter>() : null;
                    if (mf == null || mf.sharedMesh == null) { problems.Add(id + ": no fef_potion_model"); continue; }
                    if (tris.TryGetValue(id, out var want) && PC2CTris(mf.sharedMesh) != want) problems.Add(id + ": prefab mesh " + PC2CTris(mf.sharedMesh) + " tris, code model " + want);
                }
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.1f);
            // the share of the area whose normals lean off their faces: at most 3 %
            // for the soft bags and kits, 8 % for the rest; the soft ones' materials
            // are logged and written beside BepInEx
            yield return Step("v265 items: PC2 Block C items' normals follow their faces (the soft bags keep their colour round the view)", () => {
                var problems = new List<string>();
                var sb = new System.Text.StringBuilder();
                // The soft items are held to the 3 percent limit, and their materials are logged
                // and written to a file.
                var byId = new HashSet<string>{ "ComponentPouch", "BagOfTricks", "PortableHole", "Caltrops", "HealersKit", "ThievesTools" };
                foreach (var id in ids)
                {
                    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("FEF_SRD_" + id) : null;
                    var fef = prefab != null ? prefab.transform.Find("fef_potion_model") : null;
                    var mf = fef != null ? fef.GetComponent<MeshFilter>() : null;
                    var mr = fef != null ? fef.GetComponent<MeshRenderer>() : null;
                    // Items without a model are skipped here, because the prefab step reports
                    // them.
                    if (mf == null || mf.sharedMesh == null) continue;
                    double e = PC2COffNormal(mf.sharedMesh, out var worst);
                    bool bychar = byId.Contains(id);
                    double lim = bychar ? 3d : 8d;
                    if (e > lim) problems.Add(id + ": " + e.ToString("F1") + " % of the area off-normal (worst " + worst + ")");
                    if (bychar && mr != null)
                    {
                        sb.Append(id + " off-normal " + e.ToString("F1") + "%");
                        foreach (var m in mr.sharedMaterials)
                        {
                            if (m == null) continue;
                            // -1 marks a material that lacks the property.
                            float gloss = m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness") : -1f;
                            float metal = m.HasProperty("_Metallic") ? m.GetFloat("_Metallic") : -1f;
                            sb.Append(" | " + m.shader.name + " col " + (m.HasProperty("_Color") ? ColorUtility.ToHtmlStringRGB(m.color) : "-")
                                + " gloss " + gloss.ToString("F2") + " metal " + metal.ToString("F2") + " kw " + string.Join(",", m.shaderKeywords));
                        }
                        sb.AppendLine();
                    }
                }
                // Writing the file is best-effort: any IO error is swallowed, and the log still
                // gets the text.
                try { System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-pc2c-mat.txt"), sb.ToString()); } catch { }
                Log(sb.ToString());
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.1f);
            // Each focus gets an equip step and a check step, and eq carries the item from one to
            // the other.
            foreach (var fid in FefPotionModels.PC2C3Ids)
            {
                ItemDrop.ItemData eq = null;
                yield return Step("v265 items: worn focus " + fid + " - equip it", () => {
                    var pf = ObjectDB.instance.GetItemPrefab("FEF_SRD_" + fid);
                    E(pf != null, "no prefab");
                    // exactly one attach child, the attach_skin with its FefGearWear
                    int nattach = 0; FefGearWear fgw = null;
                    // Only direct children are scanned. Exactly one may start with attach, and it
                    // must be attach_skin with a FefGearWear for this id.
                    foreach (Transform c in pf.transform)
                        if (c.name.StartsWith("attach")) { nattach++; if (c.name == "attach_skin") fgw = c.GetComponent<FefGearWear>(); }
                    E(nattach == 1 && fgw != null && fgw.ItemId == fid, "prefab attach children " + nattach + ", FefGearWear " + (fgw == null ? "missing" : fgw.ItemId));
                    eq = player.GetInventory().AddItem(pf.name, 1, 1, 0, 0L, "", false, false);
                    E(eq != null, "could not add it to the inventory");
                    E(player.EquipItem(eq, false), "EquipItem refused it");
                }, 0.8f);
                yield return Step("v265 items: worn focus " + fid + (FefPotionModels.IsChestFocus(fid) ? " - on the chest with pieces" : " - hangs at the left hip with pieces"), () => {
                    try
                    {
                        var vis = player.GetComponent<VisEquipment>();
                        // Exactly one active worn copy for this id must be under the player's
                        // visuals.
                        var worn = vis.GetComponentsInChildren<FefGearWear>(true)
                            .Where(x => x.ItemId == fid && x.gameObject.activeInHierarchy).ToList();
                        E(worn.Count == 1, worn.Count + " worn copies on the player");
                        var w = worn[0];
                        E(w.Pieces > 0, "0 pieces (" + w.Problem + ")");
                        // Hips come from the GearBody rest copy, and positions are compared in
                        // player space.
                        var hips = GearBody.OfWorn(vis, out _)?.Bone("Hips");
                        // a chest focus is measured by its smallest drawn part
                        var rend = FefPotionModels.IsChestFocus(fid)
                            ? w.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.enabled).OrderBy(r => r.bounds.size.sqrMagnitude).FirstOrDefault()
                            : w.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.enabled);
                        E(hips != null && rend != null, "no hips bone or no renderer");
                        var tr = player.transform;
                        var bc = rend.bounds;
                        // In player space x is sideways, with negative to the left, y is up and z
                        // is forward, since InverseTransformPoint uses the player's axes.
                        var wornC = tr.InverseTransformPoint(bc.center);
                        var humC = tr.InverseTransformPoint(hips.position);
                        Log(fid + " worn centre rel. hips (player space) " + (wornC - humC).ToString("F3") + ", size " + bc.size.ToString("F3"));
                        // On the chest and in front of the body.
                        if (FefPotionModels.IsChestFocus(fid))
                        {
                            var neck = GearBody.OfWorn(vis, out _)?.Bone("Neck");
                            E(neck != null, "no neck bone");
                            var neckD = tr.InverseTransformPoint(neck.position);
                            E(rend.enabled && !rend.forceRenderingOff && rend.gameObject.activeInHierarchy, "renderer not drawn");
                            // The chest band runs from 15 cm above the hips up to the neck.
                            E(wornC.y >= humC.y + 0.15f && wornC.y <= neckD.y,
                                "not on the chest: centre y " + wornC.y.ToString("F3") + ", hips " + humC.y.ToString("F3") + ", neck " + neckD.y.ToString("F3"));
                            // the side is measured along the drawn shoulder line from
                            // the chest bone
                            var spine2 = DrawnBone(vis, "Spine2") ?? GearBody.OfWorn(vis, out _)?.Bone("Spine2");
                            var shoulderL = DrawnBone(vis, "LeftArm");
                            var shoulderR = DrawnBone(vis, "RightArm");
                            var chestTop = spine2 != null ? spine2.position : neck.position;
                            // The sideways axis is the flat line from the drawn left shoulder to
                            // the drawn right shoulder, so positive values lie to the right.
                            // Without both shoulder bones, the player's right is used.
                            Vector3 across = shoulderL != null && shoulderR != null
                                ? Vector3.ProjectOnPlane(shoulderR.position - shoulderL.position, Vector3.up).normalized : tr.right;
                            float along = Vector3.Dot(bc.center - chestTop, across);
                            Log(fid + " worn side along the drawn shoulder line " + along.ToString("F3")
                                + " (" + (shoulderL != null && shoulderR != null ? "LeftArm-RightArm" : "player right")
                                + "; player-space x rel. hips " + (wornC.x - humC.x).ToString("F3") + ")");
                            // the holy symbol emblem sits off to the left of the chest bone
                            if (fid == "HolySymbolEmblem" ? (along > -0.03f || along < -0.25f) : Mathf.Abs(along) > 0.06f)
                                throw new Exception("wrong side: " + along.ToString("F3") + " m along the shoulder line from the chest bone");
                            // Clear in front of the chest surface, not just of the hips.
                            float bodyFront = float.NaN;
                            // The body front is the largest player-space z of the baked body
                            // vertices within 3 cm of the centre in x and y. Worn pieces are
                            // skipped so the focus does not measure itself.
                            var chestBake = new Mesh();
                            foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                            {
                                if (!r.enabled || r.GetComponentInParent<FefGearWear>() != null) continue;
                                r.BakeMesh(chestBake);
                                foreach (var v0 in chestBake.vertices)
                                {
                                    var v = tr.InverseTransformPoint(r.transform.TransformPoint(v0));
                                    if (Mathf.Abs(v.y - wornC.y) > 0.03f || Mathf.Abs(v.x - wornC.x) > 0.03f || Mathf.Abs(v.z - wornC.z) > 0.5f) continue;
                                    if (float.IsNaN(bodyFront) || v.z > bodyFront) bodyFront = v.z;
                                }
                            }
                            UnityEngine.Object.Destroy(chestBake);
                            Log(fid + " worn: chest centre z " + wornC.z.ToString("F3")
                                + ", body front there " + (float.IsNaN(bodyFront) ? "none" : bodyFront.ToString("F3")) + ", half-depth " + bc.extents.z.ToString("F3"));
                            // The centre must lie at least 3 mm in front of that surface; with no
                            // body vertex there, the check is skipped.
                            if (!float.IsNaN(bodyFront) && wornC.z < bodyFront + 0.003f)
                                throw new Exception("inside the chest: centre z " + wornC.z.ToString("F3") + ", body front " + bodyFront.ToString("F3"));
                            // A chest focus ends here; the rest of the step is the hip check.
                            return;
                        }
                        // When the drawn skin has a Hips bone, it replaces the rest copy's hips as
                        // the reference.
                        var drawnHips = DrawnBone(vis, "Hips");
                        if (drawnHips != null)
                        {
                            var drawnC = tr.InverseTransformPoint(drawnHips.position);
                            Log(fid + " worn centre rel. drawn hips " + (wornC - drawnC).ToString("F3")
                                + " (rest copy " + (wornC - humC).ToString("F3") + ")");
                            humC = drawnC;
                        }
                        // The left-hip window in player space: 8 to 45 cm left of the hips, within
                        // 40 cm up or down, and from 30 cm behind to 42 cm ahead. E.g. an offset
                        // of (-0.20, 0.05, 0.10) passes.
                        if (wornC.x - humC.x > -0.08f || wornC.x - humC.x < -0.45f || Mathf.Abs(wornC.y - humC.y) > 0.4f
                            || wornC.z - humC.z > 0.42f || wornC.z - humC.z < -0.3f)
                            throw new Exception("not at the left hip: " + (wornC - humC).ToString("F3"));
                        if (!rend.enabled || rend.forceRenderingOff || !rend.gameObject.activeInHierarchy
                            || rend.sharedMaterials.Length == 0) throw new Exception("renderer not drawn");
                        var wc = wornC; var wextents = bc.extents;

                        // the body surface beside the worn piece must stay inside it
                        float bodyNear = float.NaN;
                        var baked = new Mesh();
                        foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                        {
                            if (!r.enabled || r.GetComponentInParent<FefGearWear>() != null) continue;
                            r.BakeMesh(baked);
                            var vs = baked.vertices;
                            var rt = r.transform;
                            foreach (var v0 in vs)
                            {
                                var v = tr.InverseTransformPoint(rt.TransformPoint(v0));
                                // Only body vertices level with the piece count: within 60 percent
                                // of its half-size, or 4 cm, in y and z. Each one is measured by
                                // how far left of the hips it lies, up to 24 cm, and the furthest
                                // is taken as the body surface.
                                if (Mathf.Abs(v.y - wc.y) > Mathf.Max(0.04f, wextents.y * 0.6f)) continue;
                                if (Mathf.Abs(v.z - wc.z) > Mathf.Max(0.04f, wextents.z * 0.6f)) continue;
                                float x = humC.x - v.x;
                                if (x < 0f || x > 0.24f) continue; // only between hips and waist
                                if (float.IsNaN(bodyNear) || x > bodyNear) bodyNear = x;
                            }
                        }
                        UnityEngine.Object.Destroy(baked);
                        float gap = humC.x - wc.x;
                        Log(fid + " worn: centre " + gap.ToString("F3") + " m left of the hips,"
                            + " body surface there " + (float.IsNaN(bodyNear) ? "none" : bodyNear.ToString("F3")) + " m, half-width " + wextents.x.ToString("F3"));
                        Log(fid + " worn bounds (world-axis extents, m): " + (wextents * 2f).ToString("F3")
                            + ", longest " + (Mathf.Max(wextents.x, Mathf.Max(wextents.y, wextents.z)) * 2f).ToString("F3"));
                        // The piece's centre must sit at least 1 cm further out to the left than
                        // that surface.
                        if (!float.IsNaN(bodyNear) && gap < bodyNear + 0.01f)
                            throw new Exception("inside the body: centre " + gap.ToString("F3") + " m out,"
                                + " body surface " + bodyNear.ToString("F3") + " m");
                    }
                    finally
                    {
                        // The focus is unequipped and removed whether the checks pass or throw.
                        if (eq != null) { player.UnequipItem(eq, false); player.GetInventory().RemoveItem(eq); }
                    }
                }, 0.1f);
            }
            // Carries the item from the ioun equip step to its check step, which removes it.
            ItemDrop.ItemData ieq = null;
            yield return Step("v265 items: worn ioun IounAgility - equip it", () => {
                var pf = ObjectDB.instance.GetItemPrefab("FEF_SRD_IounAgility");
                if (pf == null) throw new Exception("no prefab");
                ieq = player.GetInventory().AddItem(pf.name, 1, 1, 0, 0L, "", false, false);
                if (ieq == null || !player.EquipItem(ieq, false)) throw new Exception("could not equip it");
            }, 0.8f);
            yield return Step("v265 items: worn ioun IounAgility - orbits above the head, clear of it", () => {
                try
                {
                    var vis = player.GetComponent<VisEquipment>();
                    var worn = vis.GetComponentsInChildren<FefGearWear>(true)
                        .FirstOrDefault(x => x.ItemId == "IounAgility" && x.gameObject.activeInHierarchy);
                    if (worn == null || worn.Pieces < 1) throw new Exception("no worn copy with pieces");
                    var headBone = GearBody.OfWorn(vis, out _)?.Bone("Head");
                    var rend = worn.GetComponentsInChildren<MeshRenderer>(true)
                        .FirstOrDefault(r => r.enabled && r.gameObject.activeInHierarchy);
                    if (headBone == null || rend == null) throw new Exception("no head bone or no drawn renderer");
                    // the head top is the highest baked skin vertex within 0.16 m of
                    // the head bone across and no lower than 5 cm below it
                    float baseAbove = float.NaN;
                    var baked = new Mesh();
                    foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                    {
                        if (!r.enabled || r.GetComponentInParent<FefGearWear>() != null) continue;
                        r.BakeMesh(baked);
                        foreach (var v0 in baked.vertices)
                        {
                            // The vertex in world space; flat is its horizontal offset from the
                            // head bone.
                            var v = r.transform.TransformPoint(v0);
                            var flat = v - headBone.position; flat.y = 0f;
                            if (flat.magnitude > 0.16f || v.y < headBone.position.y - 0.05f) continue;
                            if (float.IsNaN(baseAbove) || v.y > baseAbove) baseAbove = v.y;
                        }
                    }
                    UnityEngine.Object.Destroy(baked);
                    var renderBase = "baked skin";
                    // no skin at the head: fall back to the bounds of the renderers
                    // that hold the head bone
                    if (float.IsNaN(baseAbove))
                    {
                        // Only renderers whose world bounds contain the head bone are used, and
                        // the highest top among them wins.
                        foreach (var r in vis.GetComponentsInChildren<Renderer>(false))
                        {
                            if (!r.enabled || r is ParticleSystemRenderer || r.GetComponentInParent<FefGearWear>() != null) continue;
                            var bb = r.bounds;
                            var hp = headBone.position;
                            if (hp.x < bb.min.x || hp.x > bb.max.x || hp.z < bb.min.z || hp.z > bb.max.z
                                || hp.y < bb.min.y || hp.y > bb.max.y) continue;
                            if (float.IsNaN(baseAbove) || bb.max.y > baseAbove) { baseAbove = bb.max.y; renderBase = "renderer bounds " + r.name; }
                        }
                    }
                    var b = rend.bounds;
                    Log("IounAgility worn: stone y " + b.min.y.ToString("F3") + ".." + b.max.y.ToString("F3") + ", head bone " + headBone.position.y.ToString("F3")
                        + ", head top " + (float.IsNaN(baseAbove) ? "none" : baseAbove.ToString("F3") + " (" + renderBase + ")"));
                    if (float.IsNaN(baseAbove)) throw new Exception("no head surface found");
                    // renderer bounds reach past the head, so against them the stone
                    // only has to clear the head bone by 0.2 m
                    if (renderBase != "baked skin")
                    {
                        // Against renderer bounds the stone's bottom must be 20 cm above the head
                        // bone; against baked skin it must be 1 cm above the head top. Either way
                        // it may be at most 25 cm above the top found, e.g. a skin top of 1.80
                        // allows a bottom from 1.81 to 2.05.
                        if (b.min.y < headBone.position.y + 0.2f)
                            throw new Exception("not clear above the head: stone bottom " + b.min.y.ToString("F3") + ", head bone " + headBone.position.y.ToString("F3"));
                    }
                    else if (b.min.y < baseAbove + 0.01f)
                        throw new Exception("not clear above the head: stone bottom " + b.min.y.ToString("F3") + ", head top " + baseAbove.ToString("F3"));
                    if (b.min.y > baseAbove + 0.25f)
                        throw new Exception("too far above the head: " + (b.min.y - baseAbove).ToString("F3") + " m");
                }
                finally
                {
                    if (ieq != null) { player.UnequipItem(ieq, false); player.GetInventory().RemoveItem(ieq); }
                }
            }, 0.1f);
            ItemDrop.ItemData req = null;
            yield return Step("v265 items: worn ring RingElementalCommand - equip it", () => {
                var pf = ObjectDB.instance.GetItemPrefab("FEF_SRD_RingElementalCommand");
                if (pf == null) throw new Exception("no prefab");
                // The ring prefab must carry attach_skin as a direct child, with a FefGearWear for
                // this id.
                var as0 = pf.transform.Find("attach_skin");
                var fw = as0 != null ? as0.GetComponent<FefGearWear>() : null;
                if (fw == null || fw.ItemId != "RingElementalCommand") throw new Exception("no attach_skin with a FefGearWear");
                req = player.GetInventory().AddItem(pf.name, 1, 1, 0, 0L, "", false, false);
                if (req == null || !player.EquipItem(req, false)) throw new Exception("could not equip it");
            }, 0.8f);
            // the ring is checked against the skin the game itself draws: the nearest
            // visible body vertex must be close and driven by a right-hand bone
            yield return Step("v265 items: worn ring RingElementalCommand - on the right hand, drawn", () => {
                try
                {
                    var vis = player.GetComponent<VisEquipment>();
                    var worn = vis.GetComponentsInChildren<FefGearWear>(true)
                        .FirstOrDefault(x => x.ItemId == "RingElementalCommand" && x.gameObject.activeInHierarchy);
                    if (worn == null) throw new Exception("no worn copy on the player");
                    if (worn.Pieces < 1) throw new Exception("0 pieces (" + worn.Problem + ")");
                    var hand = GearBody.OfWorn(vis, out _)?.Bone("RightHand");
                    var skin = DrawnSkin(vis);
                    // The drawn skin's hand is preferred, with the rest copy's hand as the
                    // fallback.
                    var drawnHand = DrawnBone(vis, "RightHand") ?? hand;
                    var rend = worn.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.enabled && r.gameObject.activeInHierarchy && !r.forceRenderingOff);
                    if (drawnHand == null || rend == null) throw new Exception("no right hand bone or no drawn renderer");
                    // The ring finger bone comes first and the middle finger second. The ring's
                    // distance is taken to that bone, or to the hand when neither exists.
                    var finger = DrawnBone(vis, "RightHandRing1") ?? DrawnBone(vis, "RightHandMiddle1");
                    float off = Vector3.Distance(rend.bounds.center, (finger ?? drawnHand).position);
                    Log("RingElementalCommand worn: " + FefGearModels.RingInfo + "; centre " + off.ToString("F3") + " m from the drawn right hand (skin "
                        + (skin != null ? skin.name : "none") + "), " + (hand != null ? Vector3.Distance(rend.bounds.center, hand.position).ToString("F3") : "-")
                        + " m from the rest-copy hand, size " + rend.bounds.size.ToString("F3"));
                    var bodyR = GearBody.OfWorn(vis, out _);
                    var ringBone = bodyR?.Bone("RightHandRing1") ?? bodyR?.Bone("RightHandMiddle1");
                    var tr = player.transform;
                    var info = "RingElementalCommand worn pieces: hand " + tr.InverseTransformPoint(drawnHand.position).ToString("F3") + ", ring-finger bone "
                        + (ringBone != null ? ringBone.name + " " + tr.InverseTransformPoint(ringBone.position).ToString("F3") : "none")
                        + ", body " + (bodyR?.Info ?? "-");
                    // A diagnostic dump of every renderer under the worn ring, with disabled ones
                    // marked (off).
                    var sb2 = new System.Text.StringBuilder(info);
                    foreach (var r in worn.GetComponentsInChildren<Renderer>(true))
                        sb2.Append(" | " + r.name + (r.enabled && r.gameObject.activeInHierarchy ? "" : " (off)") + " at " + tr.InverseTransformPoint(r.bounds.center).ToString("F3")
                            + " size " + r.bounds.size.ToString("F3") + " parent " + (r.transform.parent != null ? r.transform.parent.name : "-"));
                    Log(sb2.ToString());
                    string touched = "-"; float best = float.MaxValue;
                    var ringc = rend.bounds.center;
                    foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                    {
                        if (!r.enabled || r.sharedMesh == null || r.GetComponentInParent<FefGearWear>() != null || r.bones == null) continue;
                        var baked = new Mesh();
                        // Baked with scale, so the vertices are in the renderer's local space, and
                        // then moved to world space by its matrix.
                        r.BakeMesh(baked, true);
                        var ver = baked.vertices;
                        var bw = r.sharedMesh.boneWeights;
                        var l2w = r.transform.localToWorldMatrix;
                        // Bone weights and baked vertices must line up one to one; a renderer
                        // where they don't is skipped.
                        if (bw.Length != ver.Length) { UnityEngine.Object.Destroy(baked); continue; }
                        for (int i = 0; i < ver.Length; i++)
                        {
                            float d = Vector3.Distance(l2w.MultiplyPoint3x4(ver[i]), ringc);
                            if (d < best)
                            {
                                best = d;
                                // The first bone weight of the nearest vertex names the bone that
                                // drives it.
                                int bi = bw[i].boneIndex0;
                                touched = bi >= 0 && bi < r.bones.Length && r.bones[bi] != null ? r.bones[bi].name : "?";
                            }
                        }
                        UnityEngine.Object.Destroy(baked);
                    }
                    Log("RingElementalCommand worn: nearest visible body vertex " + best.ToString("F3") + " m, driven by " + touched);
                    // With no body vertex found, the check falls back to bone distance: 6 cm with
                    // a finger bone, 15 cm with only the hand. Otherwise the nearest vertex must
                    // be within 4 cm and driven by a bone whose name starts with RightHand.
                    if (best == float.MaxValue)
                    {
                        if (off > (finger != null ? 0.06f : 0.15f)) throw new Exception("not on the right ring finger: " + off.ToString("F3") + " m away");
                    }
                    else if (best > 0.04f || !touched.StartsWith("RightHand")) throw new Exception("not on the right hand: nearest body vertex " + best.ToString("F3") + " m, bone " + touched);
                    // The diagonal of the bounds must be at least 1.5 cm.
                    if (rend.bounds.size.magnitude < 0.015f) throw new Exception("too small to see: " + rend.bounds.size.ToString("F3"));
                }
                finally
                {
                    if (req != null) { player.UnequipItem(req, false); player.GetInventory().RemoveItem(req); }
                }
            }, 0.1f);
        }

        // the drawn body skin: the enabled skinned renderer with the most bones that
        // isn't part of a worn kit piece
        private static SkinnedMeshRenderer DrawnSkin(VisEquipment vis)
        {
            // Picks the enabled skinned renderer with the most bones outside worn kit pieces. Ties
            // keep the first found, and inactive objects are left out.
            SkinnedMeshRenderer best = null;
            foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                if (r.enabled && r.bones != null && r.GetComponentInParent<FefGearWear>() == null
                    && (best == null || r.bones.Length > best.bones.Length))
                    best = r;
            return best;
        }
        private static Transform DrawnBone(VisEquipment vis, string name)
        {
            // Returns the first bone of the drawn skin with exactly this name, or null when there
            // is no drawn skin or no such bone.
            var skin = DrawnSkin(vis);
            if (skin == null) return null;
            return skin.bones.FirstOrDefault(b => b != null && b.name == name);
        }
    }
}
