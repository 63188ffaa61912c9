/*
 * Provides developer commands that write image and text evidence about item icons and item models
 * to PhotoDir and report the results as reply lines in `res`. `icondark` and `iconthin` each do
 * the same work: they read the current icon of every FEF item (excluding `_Bite` items) into a
 * 128-pixel-wide pixel array and pick the items to show. They pair each item's current icon with
 * its stored before-copy from FefIconFrame, downsample both onto one PNG sheet and write per-item
 * figures beside it. `itemshot` is a coroutine. It spawns one frozen item on the photo stage and
 * lifts it onto the floor. For each view, ItemShotDir gives the direction and ItemShotDistance
 * bisects over ItemShotSpan to find the camera distance; a stamp file is written next to each
 * photo. Only the last spawned instance is kept in ItemShotLast, and the next shot removes it
 * first.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace FairyRace
{
    /// <summary>
    /// Developer commands: before/after icon comparison sheets (icondark,
    /// iconthin) and item photographs at the photo stage (itemshot), each
    /// written to PhotoDir and reported as reply lines.
    /// </summary>
    public static partial class FefDevLoop
    {
        /// <summary>`icondark &lt;tag&gt; &lt;ids,comma&gt; [dark=6]` - a sheet of the
        /// listed FEF item icons plus the N dimmest others, each shown as its
        /// before-copy (top row) over its current icon (bottom row), downsampled
        /// 2x2 onto a dark board, with the luma before/after and rim strength of
        /// every item written beside it.</summary>
        static void IconDarkCmd(string[] a, List<string> res)
        {
            // Strips one naming prefix from a full prefab name, with the longer prefixes tested
            // first. For example, "FEF_SRD_X" becomes "X"; if "FEF_" were tested first, the result
            // would be "SRD_X".
            string Bare(string full) { return full.StartsWith("FEF_SRD_", StringComparison.Ordinal) ? full.Substring(8) : full.StartsWith("FEF_ARM_", StringComparison.Ordinal) ? full.Substring(8) : full.StartsWith("FEF_", StringComparison.Ordinal) ? full.Substring(4) : full; }
            #region Arguments
            ObjectDB odb = ObjectDB.instance;
            if (odb == null || a.Length < 3) { res.Add("FAIL icondark <tag> <ids,comma> [dark=6]"); return; }
            string tag = a[1];
            // The optional fourth word sets how many of the dimmest unlisted items are appended;
            // it defaults to 6.
            int dark = (a.Length > 3) ? (int)F(a[3], 6f) : 6;
            List<string> items = a[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            #endregion
            #region Pre-rendering/caching
            var after = new Dictionary<string, Color32[]>();
            var luma = new Dictionary<string, float>();
            // Caches the current icon pixels and luma of every FEF item. An icon that fails to
            // read is skipped, and that item later shows as MISSING.
            foreach (GameObject p in odb.m_items)
            {
                if (p == null || !p.name.StartsWith("FEF_", StringComparison.Ordinal) || p.name.Contains("_Bite")) { continue; }
                ItemDrop d = p.GetComponent<ItemDrop>();
                Sprite sp = d != null ? d.m_itemData.GetIcon() : null;
                if (sp == null || sp.texture == null) { continue; }
                Color32[] px; try { px = IconPixels128(sp); } catch { continue; }
                after[p.name] = px;
                luma[p.name] = IconLuma(px);
            }
            #endregion
            #region Selection
            var listed = new HashSet<string>(items.Select(ogn));
            // Walks items from dimmest to brightest luma and appends names not yet in `listed`
            // until `dark` of them are added. A `dark` of zero or less adds none.
            foreach (KeyValuePair<string, float> kv in luma.OrderBy(x => x.Value))
            {
                if (dark <= 0) { break; }
                if (!listed.Contains(kv.Key)) { items.Add(kv.Key); listed.Add(kv.Key); dark--; }
            }
            #endregion
            #region Rendering pixels
            Color32 board = new Color32(54, 46, 40, 255);
            // Each tile is 64 pixels with a 4-pixel gap, so a column takes 68 pixels. The height
            // is 4+64+4+64+4 = 140 for two rows. With 3 items, W = 3*68+4 = 208.
            int n = items.Count, W = n * 68 + 4, H = 140;
            Color32[] sheet = new Color32[W * H];
            for (int j = 0; j < sheet.Length; j++) { sheet[j] = new Color32(30, 26, 22, 255); }
            var lines = new List<string>();
            for (int i = 0; i < n; i++)
            {
                string key = ogn(items[i]), bare = Bare(key);
                // A missing item keeps its column slot, which stays the plain background, so the
                // sheet order still matches the reply order.
                if (!after.TryGetValue(key, out Color32[] ai)) { res.Add("icondark: no icon for " + items[i]); lines.Add(items[i] + " MISSING"); continue; }
                // Looks up the before-copy by bare name, then by full name, and falls back to the
                // current icon. The reference check on the next line then marks the item "(no
                // before copy)".
                Color32[] aa = FefIconFrame.Before.TryGetValue(bare, out Color32[] ba) ? ba : FefIconFrame.Before.TryGetValue(key, out ba) ? ba : ai;
                // An item with no recorded strength leaves `rim` at its default of 0.
                FefIconFrame.Strength.TryGetValue(bare, out float rim);
                lines.Add(bare + " lumaBefore " + IconLuma(aa).ToString("0.000", CultureInfo.InvariantCulture) + " lumaAfter " + IconLuma(ai).ToString("0.000", CultureInfo.InvariantCulture) + " rimK " + rim.ToString("0.00", CultureInfo.InvariantCulture) + (aa == ai ? " (no before copy)" : ""));
                for (int row = 0; row < 2; row++)
                {
                    Color32[] px = row == 0 ? aa : ai;
                    // Texture rows count from the bottom, so row 0 (before) at oy = 72 lands above
                    // row 1 (after) at oy = 4.
                    int ox = 4 + i * 68, oy = 4 + (1 - row) * 68;
                    for (int yy = 0; yy < 64; yy++)
                    {
                        for (int xx = 0; xx < 64; xx++)
                        {
                            float sr = 0, sg = 0, sb = 0, w = 0;
                            for (int dy = 0; dy < 2; dy++)
                            {
                                for (int dx = 0; dx < 2; dx++)
                                {
                                    // Reads the source as 128 rows of 128 pixels. Each output
                                    // pixel averages one 2x2 block.
                                    Color32 c = px[(yy * 2 + dy) * 128 + (xx * 2 + dx)];
                                    float wt = c.a / 255f;
                                    sr += c.r * wt; sg += c.g * wt; sb += c.b * wt; w += wt;
                                }
                            }
                            // Colours are summed weighted by alpha and divided by the full 4
                            // samples, then the board fills the uncovered share. For example, two
                            // opaque white and two clear samples give sr = 510/4 = 127.5 and cov =
                            // 0.5, so the result is 127.5 + 54*0.5 = 154.5, which becomes byte
                            // 154.
                            float cov = w / 4f; sr /= 4f; sg /= 4f; sb /= 4f;
                            sheet[(oy + yy) * W + ox + xx] = new Color32((byte)Mathf.Min(255f, sr + board.r * (1f - cov)), (byte)Mathf.Min(255f, sg + board.g * (1f - cov)), (byte)Mathf.Min(255f, sb + board.b * (1f - cov)), 255);
                        }
                    }
                }
            }
            #endregion
            #region Writing sheet output
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.SetPixels32(sheet);
            tex.Apply();
            Directory.CreateDirectory(PhotoDir);
            string shot = Path.Combine(PhotoDir, tag + "_sheet.png");
            File.WriteAllBytes(shot, tex.EncodeToPNG());
            // The texture is only needed for encoding, so it is destroyed right after the PNG
            // bytes are written.
            UnityEngine.Object.Destroy(tex);
            // Both sheet commands use the same tag_sheet.png and tag_sheet.txt names, so reusing a
            // tag replaces the earlier sheet.
            File.WriteAllLines(Path.Combine(PhotoDir, tag + "_sheet.txt"), lines.ToArray());
            #endregion
            #region Reporting
            res.Add("photo " + shot);
            res.Add("icondark order: " + string.Join(",", items));
            foreach (string line in lines) { res.Add("icondark " + line); }
            res.Add("ok icondark " + items.Count + " items");
            #endregion
        }

        /// <summary>`iconthin &lt;tag&gt; &lt;ids,comma|auto&gt; [controlN=4]` - the
        /// thin-stroke sibling of `icondark`: the same before-over-after sheet,
        /// with each item's stroke coverage and width before -> after and its k.
        /// `auto` takes every FEF item whose k exceeds 0.01 (optionally skip/take
        /// from the 5th and 6th words); controlN evenly spaced control items are
        /// appended.</summary>
        static void IconThinCmd(string[] a, List<string> res)
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null || a.Length < 3) { res.Add("FAIL iconthin <tag> <ids,comma|auto> [controlN=4]"); return; }
            string tag = a[1];
            // The optional fourth word is the number of control items; it defaults to 4.
            int controlN = a.Length > 3 ? (int)F(a[3], 4f) : 4;
            var after = new Dictionary<string, Color32[]>();
            foreach (GameObject p in odb.m_items)
            {
                if (p == null || !p.name.StartsWith("FEF_", StringComparison.Ordinal) || p.name.Contains("_Bite")) { continue; }
                ItemDrop d = p.GetComponent<ItemDrop>();
                Sprite sp = d != null ? d.m_itemData.GetIcon() : null;
                if (sp == null || sp.texture == null) { continue; }
                // An icon that fails to read is left out of the cache, and that item later shows
                // as MISSING.
                try { after[p.name] = IconPixels128(sp); } catch { }
            }

            var items = new List<string>();
            foreach (string raw in a[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (raw == "auto")
                {
                    // "auto" expands in place into the sorted, filtered names. The skip and take
                    // counts come from the fifth and sixth words, so giving them also requires the
                    // controlN word.
                    List<string> survivors = after.Keys.OrderBy(x => x, StringComparer.Ordinal).Where(f => gmc(f) > 0.01f).Select(gmb).ToList();
                    int skip = a.Length > 4 ? (int)F(a[4], 0f) : 0;
                    int take = a.Length > 5 ? (int)F(a[5], 999f) : 999;
                    items.AddRange(survivors.Skip(skip).Take(take));
                }
                else { items.Add(raw); }
            }
            // Distinct keeps the first occurrence of each name, so listed order is preserved.
            items = items.Distinct().ToList();
            List<string> ascending = after.Keys.Where(ogp).OrderBy(x => x, StringComparer.Ordinal).ToList();
            // Control items are spread evenly over the ordinal-sorted candidates at index
            // k*count/controlN, computed in long. For example, with 10 candidates and controlN 4,
            // the indices are 0, 2, 5 and 7. Controls are appended after the Distinct pass, so a
            // control may repeat an item already listed.
            for (int k = 0; k < controlN && ascending.Count > 0; k++) { items.Add(gmb(ascending[(int)((long)k * ascending.Count / controlN)])); }

            Color32 board = new Color32(54, 46, 40, 255);
            // With no items, the width still covers one empty column (72 pixels), so the texture
            // is never zero-sized.
            int n = Math.Max(1, items.Count), W = n * 68 + 4, H = 140;
            Color32[] sheet = new Color32[W * H];
            for (int j = 0; j < sheet.Length; j++) { sheet[j] = new Color32(30, 26, 22, 255); }
            var lines = new List<string>();
            CultureInfo ci = CultureInfo.InvariantCulture;
            for (int i = 0; i < items.Count; i++)
            {
                string key = ogo(items[i]), bare = gmb(key);
                if (!after.TryGetValue(key, out Color32[] ai)) { res.Add("iconthin: no icon for " + items[i]); lines.Add(items[i] + " MISSING"); continue; }
                // Without a thin before-copy, both rows show the current icon.
                Color32[] aa = FefIconFrame.ThinBefore.TryGetValue(bare, out Color32[] ba) ? ba : ai;
                FefIconFrame.ThinStats.TryGetValue(bare, out float[] stats);
                // The stats are read as coverage before at index 0, width before at 1, coverage
                // after at 2 and width after at 3. Missing stats print as "?".
                string coverage = stats != null ? stats[0].ToString("0.000", ci) + " -> " + stats[2].ToString("0.000", ci) : "?";
                string wid = stats != null ? stats[1].ToString("0.0", ci) + " -> " + stats[3].ToString("0.0", ci) : "?";
                lines.Add(bare + " coverage " + coverage + " width " + wid + " k " + gmc(key).ToString("0.00", ci));
                for (int row = 0; row < 2; row++)
                {
                    Color32[] px = row == 0 ? aa : ai;
                    // Uses the same layout and alpha-weighted 2x2 downsampling as the icondark
                    // sheet: before on top, after below, composited over the board colour.
                    int ox = 4 + i * 68, oy = 4 + (1 - row) * 68;
                    for (int yy = 0; yy < 64; yy++)
                    {
                        for (int xx = 0; xx < 64; xx++)
                        {
                            float sr = 0, sg = 0, sb = 0, w = 0;
                            for (int dy = 0; dy < 2; dy++)
                            {
                                for (int dx = 0; dx < 2; dx++)
                                {
                                    Color32 c = px[(yy * 2 + dy) * 128 + (xx * 2 + dx)];
                                    float wt = c.a / 255f;
                                    sr += c.r * wt; sg += c.g * wt; sb += c.b * wt; w += wt;
                                }
                            }
                            float cov = w / 4f; sr /= 4f; sg /= 4f; sb /= 4f;
                            sheet[(oy + yy) * W + ox + xx] = new Color32((byte)Mathf.Min(255f, sr + board.r * (1f - cov)), (byte)Mathf.Min(255f, sg + board.g * (1f - cov)), (byte)Mathf.Min(255f, sb + board.b * (1f - cov)), 255);
                        }
                    }
                }
            }

            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.SetPixels32(sheet);
            tex.Apply();
            Directory.CreateDirectory(PhotoDir);
            string shot = Path.Combine(PhotoDir, tag + "_sheet.png");
            File.WriteAllBytes(shot, tex.EncodeToPNG());
            UnityEngine.Object.Destroy(tex);
            File.WriteAllLines(Path.Combine(PhotoDir, tag + "_sheet.txt"), lines.ToArray());
            res.Add("photo " + shot);
            res.Add("iconthin order: " + string.Join(",", items));
            foreach (string line in lines) { res.Add("iconthin " + line); }
            res.Add("ok iconthin " + items.Count + " items");
        }

        /// <summary>Direction from the subject to the camera for a view:
        /// q34 (the default), side or top; upHint is the camera's up reference.</summary>
        public static Vector3 ItemShotDir(string view, out Vector3 upHint)
        {
            // Every view except top keeps world up as the camera's up reference.
            upHint = Vector3.up;
            switch (view)
            {
                case "side":
                    // Side view: almost level, raised 5 degrees, looking from the -z side.
                    return new Vector3(0f, Mathf.Sin(0.0872664602f), -Mathf.Cos(0.0872664602f));
                case "top":
                    // Looking straight down, world up is nearly parallel to the view direction and
                    // could not define a right axis, so forward serves as the up reference
                    // instead. The small -z tilt keeps the two from being exactly parallel.
                    upHint = Vector3.forward;
                    return new Vector3(0f, 1f, -0.02f).normalized;
                default:
                    const float yaw = 0.5235988f;
                    const float pitch = 0.61086524f;
                    // Default three-quarter view: 30 degrees of yaw toward +x and 35 degrees of
                    // pitch above the horizon.
                    return new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), -Mathf.Cos(yaw) * Mathf.Cos(pitch)).normalized;
            }
        }

        /// <summary>Half the larger extent of the bounds' projection seen from
        /// `dist` along the shot direction, in units of the half-frame tangent
        /// (1 fills the frame); 10 if a corner lies behind the camera.</summary>
        public static float ItemShotSpan(Bounds b, Vector3 dir, Vector3 upHint, float fovDeg, float dist)
        {
            Vector3 cam = b.center + dir * dist;
            Vector3 backward = (b.center - cam).normalized;
            // Builds a camera basis from the view direction and the up hint. The hint must not be
            // parallel to the direction, or `right` collapses to zero.
            Vector3 right = Vector3.Cross(upHint, backward).normalized;
            Vector3 up = Vector3.Cross(backward, right);
            float half = Mathf.Tan(fovDeg * 0.5f * Mathf.Deg2Rad);
            float minR = float.MaxValue, maxR = float.MinValue, minU = float.MaxValue, maxU = float.MinValue;
            for (int k = 0; k < 8; k++)
            {
                // Bits 0, 1 and 2 of k choose the sign of the x, y and z extent, so k = 0..7
                // visits all eight box corners.
                Vector3 corner = b.center + new Vector3((k & 1) == 0 ? -b.extents.x : b.extents.x,
                    (k & 2) == 0 ? -b.extents.y : b.extents.y,
                    (k & 4) == 0 ? -b.extents.z : b.extents.z) - cam;
                float depth = Vector3.Dot(corner, backward);
                // A corner at or behind the camera plane makes the projection meaningless.
                // Returning a large span makes the distance search move the camera farther out.
                if (depth < 0.0001f) { return 10f; }
                // Dividing by depth times the half-frame tangent maps a corner at the frame edge
                // to ±1.
                float r = Vector3.Dot(corner, right) / (depth * half);
                float u = Vector3.Dot(corner, up) / (depth * half);
                minR = Mathf.Min(minR, r); maxR = Mathf.Max(maxR, r);
                minU = Mathf.Min(minU, u); maxU = Mathf.Max(maxU, u);
            }
            // Half of the wider projected range. For example, corners spanning -0.4..0.4 across
            // and -0.2..0.3 up give max(0.8, 0.5)*0.5 = 0.4.
            return Mathf.Max(maxR - minR, maxU - minU) * 0.5f;
        }

        /// <summary>Distance at which the silhouette covers `fill` of the
        /// frame; the focused span shrinks monotonically with distance.</summary>
        public static float ItemShotDistance(Bounds b, Vector3 dir, Vector3 upHint, float fovDeg, float fill)
        {
            // The half-diagonal sets the search range and is kept positive, so an empty bounds
            // still gives a finite interval.
            float diag = Mathf.Max(b.extents.magnitude, 0.0001f);
            float near = diag * ItemShotFill, far = diag * 400f;
            // Bisects on distance: a span larger than `fill` means the camera is too close, so the
            // lower end moves up. After 60 halvings the interval is negligibly small.
            for (int k = 0; k < 60; k++)
            {
                float mid = 0.5f * (near + far);
                if (ItemShotSpan(b, dir, upHint, fovDeg, mid) > fill) { near = mid; } else { far = mid; }
            }
            return 0.5f * (near + far);
        }

        static void ItemShotRemovePrevious()
        {
            // The field is cleared before destroying, so a failed destroy never leaves a stale
            // reference behind.
            GameObject g = ItemShotLast;
            ItemShotLast = null;
            if (g == null) { return; }
            ZNetView v = g.GetComponent<ZNetView>();
            // A networked instance with a valid view is destroyed through ZNetScene; anything else
            // is destroyed as a plain Unity object.
            if (v != null && v.IsValid() && ZNetScene.instance != null) { ZNetScene.instance.Destroy(g); }
            else { UnityEngine.Object.Destroy(g); }
        }

        /// <summary>Writes a text stamp beside a photo: the shot parameters,
        /// the DLL's path, hash and time, the game data path and the hash and
        /// source of every known bundle.</summary>
        static string ItemShotStamp(string photo, string prefab, string view, Bounds b, float dist)
        {
            string dll = typeof(FefDevLoop).Assembly.Location;
            string code = "-", day = "-";
            try
            {
                // The first 12 hex digits of the DLL's SHA-1 identify the build. If hashing or the
                // time lookup fails, the fields stay "-".
                using (SHA1 sha = SHA1.Create())
                using (FileStream fs = File.OpenRead(dll)) { code = string.Concat(sha.ComputeHash(fs).Select(x => x.ToString("x2"))).Substring(0, 12); }
                day = File.GetLastWriteTime(dll).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch { }
            var txt = new StringBuilder();
            txt.Append("photo=").Append(Path.GetFileName(photo)).Append(" written=").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
            txt.Append("prefab=").Append(prefab).Append(" view=").Append(view).Append(" fov=").Append(ItemShotFov).Append(" fill=").Append(ItemShotFill).Append(" dist_m=").Append(dist.ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');
            txt.Append("dll=").Append(dll).Append(" dll_sha1_12=").Append(code).Append(" dll_time=").Append(day).Append('\n');
            txt.Append("slot=").Append(Application.dataPath).Append('\n');
            foreach (string bundle in FefBundles.Known)
            {
                string h = FefBundles.Hash(bundle);
                // Bundles whose hash comes back null are left out of the stamp.
                if (h != null) { txt.Append("bundle ").Append(bundle).Append(" source=").Append(FefBundles.Source(bundle)).Append(" sha1_12=").Append(h).Append('\n'); }
            }
            string file = photo + ".stamp.txt";
            File.WriteAllText(file, txt.ToString());
            return file;
        }

        /// <summary>`itemshot &lt;item id&gt; &lt;tag&gt; [q34|side|top|all]` - spawn
        /// the item at the photo stage (turning the stage on if needed), freeze
        /// it (no pickup, particles stopped and hidden, rigidbodies kinematic
        /// without gravity, colliders off), set it on the stage floor and
        /// photograph each requested view as &lt;tag&gt;_&lt;view&gt;.jpg in
        /// PhotoDir, each with its stamp file.</summary>
        /// <param name="a">The command words, command first</param>
        /// <param name="res">The reply lines</param>
        internal static IEnumerator ItemShotCmd(string[] a, List<string> res)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (a.Length < 3) { res.Add("FAIL itemshot <item id> <tag> [q34|side|top|all] (too few words)"); yield break; }
            string view = a.Length > 3 ? a[3].ToLowerInvariant() : "q34";
            if (view != "q34" && view != "side" && view != "top" && view != "all") { res.Add("FAIL itemshot: unknown view " + a[3] + " (q34, side, top or all)"); yield break; }
            ObjectDB odb = ObjectDB.instance;
            // Tries the id as given, then with the FEF_SRD_ prefix added.
            GameObject prefab = odb != null ? odb.GetItemPrefab(a[1]) ?? odb.GetItemPrefab("FEF_SRD_" + a[1]) : null;
            if (prefab == null) { res.Add("FAIL itemshot: no ObjectDB item " + a[1] + " (nor FEF_SRD_" + a[1] + ")"); yield break; }
            if (!StageOn)
            {
                yield return One("stage on", res); // raises the photo stage
                // Checks the stage again after the command runs, because the command may not have
                // turned it on.
                if (!StageOn) { res.Add("FAIL itemshot: the photo stage would not turn on"); yield break; }
            }
            // Removes the previous instance before spawning, so at most one photographed item
            // exists at a time.
            ItemShotRemovePrevious();
            float floor = StagePos.y;
            // Spawns 4 m along +z from the stage point and 5 cm above its floor. The instance is
            // lifted onto the floor exactly once its bounds are known.
            GameObject go = UnityEngine.Object.Instantiate(prefab, new Vector3(StagePos.x, floor + 0.05f, StagePos.z + 4f), Quaternion.identity);
            ItemShotLast = go;
            // Freezing is best-effort: an exception is reported, and the shot continues with
            // whatever was already frozen.
            try
            {
                ItemDrop itemDrop = go.GetComponent<ItemDrop>();
                if (itemDrop != null) { itemDrop.m_autoPickup = false; }
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    Renderer pr = ps.GetComponent<Renderer>();
                    if (pr != null) { pr.forceRenderingOff = true; }
                }
                foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.useGravity = false;
                    body.isKinematic = true;
                }
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                {
                    col.enabled = false;
                }
            }
            catch (Exception e) { res.Add("itemshot freeze: " + e.Message); }
            // Waits half a second before measuring; the check below catches an instance that was
            // destroyed during the wait.
            yield return new WaitForSeconds(0.5f);
            if (go == null) { res.Add("FAIL itemshot: the instance of " + prefab.name + " vanished"); yield break; }
            // Only enabled, non-particle renderers count toward the bounds, so hidden effects do
            // not widen the framing.
            Renderer[] rs = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToArray();
            if (rs.Length == 0) { ItemShotRemovePrevious(); res.Add("FAIL itemshot: no renderer on " + prefab.name); yield break; }
            Bounds b = rs[0].bounds;
            foreach (Renderer r in rs) { b.Encapsulate(r.bounds); }
            // Moves the instance so its lowest point sits on the floor. For example, a min.y 0.1 m
            // below the floor lifts it by 0.1 m.
            go.transform.position += Vector3.up * (floor - b.min.y);
            yield return null; // one frame at the settled transform, bounds re-read
            // Renderer bounds reflect the moved transform only after the frame, so the union is
            // rebuilt here.
            b = rs[0].bounds;
            foreach (Renderer r in rs) { b.Encapsulate(r.bounds); }
            yield return new WaitForEndOfFrame();
            Directory.CreateDirectory(PhotoDir);
            string[] views = view == "all" ? new[] { "q34", "side", "top" } : new[] { view };
            foreach (string v in views)
            {
                Vector3 hint;
                Vector3 dir = ItemShotDir(v, out hint);
                // The distance is computed per view, because the projected size depends on the
                // direction.
                float dist = ItemShotDistance(b, dir, hint, ItemShotFov, ItemShotFill);
                string name = a[2] + "_" + v + ".jpg";
                // The camera sits `dist` along the view direction from the bounds centre and aims
                // at that centre.
                FefSelfTest180.Shot(name, b.center + dir * dist, b.center, ItemShotFov, PhotoPx, PhotoDir, hint);
                string jpg = Path.Combine(PhotoDir, name);
                string stamp = ItemShotStamp(jpg, prefab.name, v, b, dist);
                res.Add("photo " + jpg + " (stamp " + stamp + ")");
            }
            // The size reported is the final bounds' extent in metres on each axis.
            res.Add("ok itemshot " + a[1] + " (" + prefab.name + ") size " + b.size.x.ToString("0.###", ci) + "x" + b.size.y.ToString("0.###", ci) + "x" + b.size.z.ToString("0.###", ci) + " m, views " + string.Join("+", views));
        }

        /// <summary>The active FEF body renderer as parent/mesh name (an
        /// enabled, active SkinnedMeshRenderer under a FEF_*Body parent), or
        /// the vanilla body model's name.</summary>
        public static string ActiveBodyName(Player p)
        {
            VisEquipment ve = p != null ? p.GetComponent<VisEquipment>() : null;
            // Takes the first renderer that is enabled, active in the hierarchy, has a mesh and
            // sits directly under a parent whose name starts with "FEF_" and ends with "Body".
            // Inactive children are included in the search but then filtered out.
            SkinnedMeshRenderer r = p == null ? null : p.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(x => x != null && x.enabled && x.gameObject.activeInHierarchy && x.sharedMesh != null
                    && x.transform.parent != null && x.transform.parent.name.StartsWith("FEF_") && x.transform.parent.name.EndsWith("Body"));
            // Returns parent/mesh for an FEF body. Otherwise it returns the vanilla body model's
            // name, or "none" when the player, VisEquipment or model is missing.
            return r != null ? r.transform.parent.name + "/" + r.sharedMesh.name : "VANILLA body (" + (ve != null && ve.m_bodyModel != null ? ve.m_bodyModel.name : "none") + ")";
        }
    }
}
