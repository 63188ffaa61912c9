/*
 * Recolours armour items by piece id, replacing their renderer materials, worn armour material and
 * inventory icons with tinted copies. Apply is the entry point: it clones each material, and each
 * texture property goes through Recolour. Recolour reads pixels back through the GPU and runs them
 * through an ordered HSV rule list, either the id's Skins list or a per-texture override. For
 * pieces listed in StudSkins, bright studs are found before shading and repainted afterwards.
 * Outputs are cached per id and source texture, and results are recorded in Applied or Failed.
 * WornSkinHits finds these clones on a player by their "fef_skin_<id>_" name prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ItemConfig = Jotunn.Configs.ItemConfig;

namespace FairyRace
{
    public static class FefArmorySkin
    {
        /// <summary>
        /// Paints hand-placed studs: for each (x, y) pair it covers a 4x4 block from -1 to +2
        /// around the point. The central 2x2 gets StudCore and the ring gets StudRim, with the four
        /// ring corners skipped so the dot looks round. Pixels with alpha under 200 are left alone,
        /// and each pixel keeps its own alpha. The return value counts the pairs processed, even
        /// those that fall fully off the texture; a trailing odd value is ignored.
        /// </summary>
        static int PaintDots(Color32[] px, int[] xy, int w, int h)
        {
            int drawn = 0;
            for (int i = 0; i + 1 < xy.Length; i += 2)
            {
                for (int ry = -1; ry <= 2; ry++)
                for (int rx = -1; rx <= 2; rx++)
                {
                    int x = xy[i] + rx, y = xy[i + 1] + ry;
                    if (x < 0 || x >= w || y < 0 || y >= h) continue;
                    // Pixel arrays start at the bottom row, so y is flipped: with h = 512, y = 0
                    // maps to row 511.
                    int j = (h - 1 - y) * w + x; // xy counts rows down from the top
                    if (px[j].a < 200) continue;
                    bool inner = rx >= 0 && rx <= 1 && ry >= 0 && ry <= 1;
                    // Corners are the four cells where both rx and ry sit at -1 or 2.
                    if (!inner && (rx == -1 || rx == 2) && (ry == -1 || ry == 2)) continue; // clip the corners
                    Color32 c = inner ? StudCore : StudRim;
                    px[j] = new Color32(c.r, c.g, c.b, px[j].a);
                }
                drawn++;
            }
            return drawn;
        }

        // Leather/cloth base: red to brown hues with some saturation.
        static bool Leather(float h, float s) { return ((h >= 0.88f || h <= 0.16f) && s >= 0.25f); }

        // A stud is a pixel clearly brighter and less saturated than the leather in its 7x7 neighbourhood.
        public static bool[] StudMask(Color32[] px, int w, int h)
        {
            // Hue, saturation and value are computed once per opaque pixel. Pixels with alpha
            // under 200 keep false flags, so they are never a candidate or a neighbour.
            float[] hue = new float[px.Length], sat = new float[px.Length], val = new float[px.Length];
            bool[] leather = new bool[px.Length], light = new bool[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                if (px[i].a < 200) continue;
                Color.RGBToHSV(px[i], out hue[i], out sat[i], out val[i]);
                // A candidate only needs a red-to-brown hue, with no saturation floor, so pale
                // studs on leather still qualify.
                light[i] = hue[i] >= 0.88f || hue[i] <= 0.16f;
                leather[i] = Leather(hue[i], sat[i]);
            }
            bool[] core = new bool[px.Length];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (!light[i]) continue;
                // Averages value and saturation over leather pixels in the 7x7 window around the
                // candidate, clipped at the texture edges.
                float mv = 0f, ms = 0f; int n = 0;
                for (int dy = -3; dy <= 3; dy++) { int yy = y + dy; if (yy < 0 || yy >= h) continue;
                    for (int dx = -3; dx <= 3; dx++) { int xx = x + dx; if (xx < 0 || xx >= w) continue;
                        int ni = yy * w + xx; if (!leather[ni]) continue;
                        mv += val[ni]; ms += sat[ni]; n++;
                    } }
                // At least 34 of the up to 49 window pixels must be leather, which rejects edges
                // and sparse areas. For example, with a window mean value of 0.5 and mean
                // saturation of 0.4, the pixel needs v ≥ 0.59 and s ≤ 0.36.
                if (n < 34 || val[i] < 1.18f * mv / n || sat[i] > 0.90f * ms / n) continue;
                core[i] = true;
            }
            return core;
        }

        // Studs stay light metal with a dark rim; everything else in the layer goes through the ruleset.
        static int PaintStuds(Color32[] px, Color32[] before, bool[] core, int w, int h)
        {
            // Runs after Shade, so px already holds shaded colours. The neighbour tests use
            // `before`, the pre-shade copy, so they judge the original leather rather than
            // recoloured pixels.
            int drawn = 0;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (!core[i]) continue;
                drawn++;
                px[i] = new Color32(StudCore.r, StudCore.g, StudCore.b, before[i].a);
                // Rim only where the neighbour is plain leather.
                for (int d = 0; d < 4; d++)
                {
                    // The four neighbours in order: d = 0 is right, 1 is left, 2 is one row up in
                    // array order, 3 is one row down.
                    int nx = x + (d == 0 ? 1 : d == 1 ? -1 : 0), ny = y + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (nx < 0 || nx >= w || ny < 0 || ny >= h) continue;
                    int j = ny * w + nx;
                    // Skipping core neighbours keeps a rim from overwriting stud pixels. A rim
                    // pixel shared by two studs is simply written twice.
                    if (core[j] || before[j].a < 200) continue;
                    float nh, ns, nv; Color.RGBToHSV(before[j], out nh, out ns, out nv);
                    if (!Leather(nh, ns)) continue;
                    px[j] = new Color32(StudRim.r, StudRim.g, StudRim.b, before[j].a);
                }
            }
            return drawn;
        }

        /// <summary>
        /// The null check comes first because Dictionary.ContainsKey throws on a null key.
        /// </summary>
        public static bool Has(string id) { return id != null && Skins.ContainsKey(id); }

        // Lists the player's renderers whose material or textures are the skinned clones for this id.
        public static List<string> WornSkinHits(Component player, string id, List<string> all = null)
        {
            // Returns only matches for this id. The optional `all` list gets one line per non-null
            // material, covering every id's skin textures, which makes it useful for logging.
            List<string> hits = new List<string>();
            string prefix = "fef_skin_" + id + "_";
            foreach (Renderer r in player.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    string one = r.GetType().Name + " " + r.name + " / " + m.name;
                    // Materials cloned by Recolour carry this prefix, so a prefix match means the
                    // clone itself is bound to the renderer.
                    if (m.name.StartsWith(prefix, StringComparison.Ordinal)) hits.Add("mat:" + r.name + "/" + m.name);
                    foreach (string prop in m.GetTexturePropertyNames())
                    {
                        Texture tx = m.GetTexture(prop);
                        // Only textures named with the shared "fef_skin_" prefix are appended to
                        // the descriptive line. Any id counts here; the id-specific prefix decides
                        // whether it is also a hit.
                        if (tx == null || !tx.name.StartsWith("fef_skin_", StringComparison.Ordinal)) continue;
                        one += " [" + prop + "=" + tx.name + "]";
                        if (tx.name.StartsWith(prefix, StringComparison.Ordinal)) hits.Add("tex:" + m.name + "." + prop + "=" + tx.name);
                    }
                    all?.Add(one);
                }
            }
            return hits;
        }

        public static void Apply(CustomItem item, string id)
        {
            try
            {
                // An id missing from Skins throws here; the catch below logs it and records it in
                // Failed instead of propagating.
                Rule[] skin = Skins[id];
                ItemDrop.ItemData.SharedData data = item.ItemDrop.m_itemData.m_shared;

                foreach (Renderer r in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    // sharedMaterials returns an array copy, so it must be assigned back for the
                    // replacements to take effect.
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                        mats[i] = Recolour(mats[i], id, skin, "_MainTex", "_ChestTex", "_LegsTex");
                    r.sharedMaterials = mats;
                }
                // The armour material is what the player's body textures are bound from when the piece is worn.
                if (data.m_armorMaterial != null)
                    data.m_armorMaterial = Recolour(data.m_armorMaterial, id, skin, SkinTex);
                // Icons are recoloured in place with the same rules. The first one, if any, is
                // also stored in FefGear.Icons under this id.
                if (data.m_icons != null)
                    for (int i = 0; i < data.m_icons.Length; i++)
                        if (data.m_icons[i] != null) data.m_icons[i] = RecolourIcon(data.m_icons[i], id, skin);

                if (data.m_icons != null && data.m_icons.Length > 0) FefGear.Icons[id] = data.m_icons[0];
                Applied.Add(id);
            }
            catch (Exception ex) { Failed.Add(id + " (" + ex.GetType().Name + ": " + ex.Message + ")"); Jotunn.Logger.LogWarning("Armour skin: " + id + ": " + ex); }
        }

        /// <summary>
        /// Keyed by piece id: source texture names listed here are left untouched by material
        /// recolouring for that id.
        /// </summary>
        static readonly Dictionary<string, string[]> SkipTex = new Dictionary<string, string[]>();

        // The cloth pair from PlateChest and PlateLegs.
        static readonly Rule[] PadClothRules = new Rule[]
        {
            new Rule { HueMin=0.00f, HueMax=0.14f, SatMin=0.35f, ValMin=0.40f, SatMul=0.08f, Gain=1.9f, Lift=0.15f, Tint=new Color(0.92f, 0.96f, 1f) },
            new Rule { SatMax=0.15f, ValMin=0.25f, Gain=1.3f, Lift=0.05f, Tint=new Color(0.92f, 0.96f, 1f) },
            new Rule { HueMin=0.40f, HueMax=0.72f, SatMin=0.20f, Hue=0.07f, SatMul=0.05f, Gain=0.35f }, // indigo
            new Rule { HueMin=0.00f, HueMax=0.14f, SatMin=0.15f, ValMax=0.39f, Hue=0.06f, SatMul=0.35f, Gain=0.3f },
        };

        /// <summary>
        /// One array instance is shared by PlateChest, PlateLegs and PlateHelm, so editing it
        /// changes all three.
        /// </summary>
        static readonly Rule[] PadPlateRules = new Rule[]
        {
            new Rule { SatMax=0.15f, ValMin=0.25f, Gain=1.3f, Lift=0.05f, Tint=new Color(0.92f, 0.96f, 1f) },
            new Rule { HueMin=0.00f, HueMax=0.14f, SatMin=0.15f, Hue=0.06f, SatMul=0.15f, Gain=0.2f },
            new Rule { HueMin=0.40f, HueMax=0.72f, SatMin=0.20f, Hue=0.07f, SatMul=0.05f, Gain=0.35f },
        };

        // Per-texture ruleset overrides, keyed "PieceId/source texture name".
        static readonly Dictionary<string, Rule[]> TexRules = new Dictionary<string, Rule[]>()
        {
            ["PlateChest/PaddedArmorChest_d"] = PadClothRules,
            ["PlateLegs/Padded_Grieves_d"] = PadClothRules,
        };

        /// <summary>
        /// A cool white tint that multiplies the shaded colour, pulling warm metal toward a
        /// blue-grey steel.
        /// </summary>
        static readonly Color Steel = new Color(0.92f, 0.96f, 1f);
        /// <summary>
        /// Maps piece id to its ordered rule list. Hue ranges with HueMin above HueMax wrap through
        /// red, so 0.88 to 0.16 covers both pinks and oranges.
        /// </summary>
        public static readonly Dictionary<string, Rule[]> Skins = new Dictionary<string, Rule[]>
        {
            ["StuddedLeatherChest"] = new[] { new Rule { HueMin=0.88f, HueMax=0.16f, SatMin=0.25f, SatMul=1.15f, Gain=0.6f } },
            ["BreastplateChest"] = new[]
            {
                new Rule { HueMin=0.03f, HueMax=0.17f, SatMin=0.60f, ValMin=0.30f, SatMul=0.08f, Gain=0.88f, Tint=Steel },
                new Rule { HueMin=0.03f, HueMax=0.17f, SatMin=0.40f, ValMin=0.60f, SatMul=0.08f, Gain=0.88f, Tint=Steel },
            },
            ["HalfPlateChest"] = new[]
            {
                new Rule { HueMin=0.93f, HueMax=0.04f, SatMin=0.35f, Hue=0.07f, SatMul=0.75f, Gain=0.8f }, // strap
                new Rule { HueMin=0.50f, HueMax=0.75f, SatMul=0.15f, Gain=1.9f, Lift=0.06f, Tint=Steel },
                new Rule { SatMax=0.25f, Gain=1.55f, Lift=0.06f, Tint=Steel },
            },
            ["PlateChest"] = PadPlateRules,
            ["StuddedLeatherLegs"] = new[] { new Rule { HueMin=0.88f, HueMax=0.16f, SatMin=0.25f, SatMul=1.15f, Gain=0.6f } },
            ["StuddedLeatherHelm"] = new[] { new Rule { HueMin=0.88f, HueMax=0.16f, SatMin=0.25f, SatMul=1.15f, Gain=0.6f } },
            ["ChainShirtChest"] = new[]
            {
                new Rule { SatMax=0.25f, Gain=1.2f, Lift=0.05f, Tint=Steel },
                new Rule { HueMin=0.02f, HueMax=0.14f, SatMin=0.25f, SatMul=0.8f, Gain=0.5f },
            },
            ["ChainShirtLegs"] = new[]
            {
                new Rule { SatMax=0.25f, Gain=1.2f, Lift=0.05f, ValMin=0.45f, Tint=Steel },
                new Rule { HueMin=0.02f, HueMax=0.14f, SatMin=0.25f, SatMul=0.8f, Gain=0.5f },
            },
            ["ChainShirtHelm"] = new[]
            {
                new Rule { SatMax=0.25f, ValMax=0.40f, Gain=1.9f, Lift=0.05f, Tint=Steel }, // dark metal
                new Rule { SatMax=0.25f, Gain=1.2f, Lift=0.05f, Tint=Steel }, // light mail
                new Rule { HueMin=0.02f, HueMax=0.14f, SatMin=0.25f, SatMul=0.8f, Gain=0.5f }, // leather band
            },
            ["BreastplateLegs"] = new[]
            {
                new Rule { HueMin=0.03f, HueMax=0.17f, SatMin=0.60f, ValMin=0.30f, SatMul=0.08f, Gain=0.88f, Tint=Steel },
                new Rule { HueMin=0.03f, HueMax=0.17f, SatMin=0.40f, ValMin=0.60f, SatMul=0.08f, Gain=0.88f, Tint=Steel },
            },
            ["BreastplateHelm"] = new[]
            {
                new Rule { HueMin=0.03f, HueMax=0.17f, SatMin=0.60f, ValMin=0.30f, SatMul=0.08f, Gain=0.88f, Tint=Steel },
                new Rule { HueMin=0.03f, HueMax=0.17f, SatMin=0.40f, ValMin=0.60f, SatMul=0.08f, Gain=0.88f, Tint=Steel },
                new Rule { HueMin=0.00f, HueMax=0.12f, SatMin=0.20f, ValMin=0.70f, SatMul=0.08f, Gain=0.88f, Tint=Steel },
                new Rule { HueMin=0.00f, HueMax=0.12f, SatMin=0.20f, SatMax=0.50f, ValMin=0.40f, ValMax=0.70f, SatMul=0.08f, Gain=1.25f, Tint=Steel },
            },
            ["PlateLegs"] = PadPlateRules,
            ["HalfPlateLegs"] = new[]
            {
                new Rule { HueMin=0.93f, HueMax=0.04f, SatMin=0.35f, Hue=0.07f, SatMul=0.75f, Gain=0.8f },
                new Rule { HueMin=0.50f, HueMax=0.75f, SatMul=0.15f, Gain=1.9f, Lift=0.06f, Tint=Steel },
                new Rule { SatMax=0.25f, Gain=1.55f, Lift=0.06f, Tint=Steel },
            },
            ["HalfPlateHelm"] = new[]
            {
                new Rule { HueMin=0.93f, HueMax=0.04f, SatMin=0.35f, Hue=0.07f, SatMul=0.75f, Gain=0.8f },
                new Rule { HueMin=0.50f, HueMax=0.75f, SatMul=0.15f, Gain=1.9f, Lift=0.06f, Tint=Steel },
                new Rule { SatMax=0.25f, Gain=1.55f, Lift=0.06f, Tint=Steel },
            },
            ["PlateHelm"] = PadPlateRules,
        };

        // Pieces whose textures get their studs found and repainted.
        public static readonly HashSet<string> StudSkins = new HashSet<string>
        {
            "StuddedLeatherChest",
        };
        /// <summary>
        /// StudCore and StudRim are opaque here, but the painters only take their RGB and keep each
        /// target pixel's own alpha.
        /// </summary>
        static readonly Color32 StudCore = new Color32(215, 224, 235, 255);
        static readonly Color32 StudRim = new Color32(110, 118, 128, 255);
        /// <summary>
        /// Keyed "id/source texture name"; each value is a flat list of x, y texel pairs for
        /// PaintDots.
        /// </summary>
        static readonly Dictionary<string, int[]> StudDots = new Dictionary<string, int[]>();
        /// <summary>
        /// Applied collects ids that finished Apply without throwing; Failed collects ids with the
        /// exception type and message.
        /// </summary>
        public static readonly List<string> Applied = new List<string>();
        public static readonly List<string> Failed = new List<string>();
        /// <summary>
        /// Keyed "id/source instance id". A texture shared by several renderers or materials is
        /// recoloured once per id. A destroyed cached texture compares equal to null and gets
        /// rebuilt.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Only the body texture slots are recoloured on the worn armour material.
        /// </summary>
        static readonly string[] SkinTex = new string[] { "_ChestTex", "_LegsTex" };

        /// <summary>
        /// Returns a new material copied from src, with each listed texture property replaced by
        /// its recoloured version. Properties the shader lacks, null textures and textures in
        /// SkipTex are kept as they were.
        /// </summary>
        static Material Recolour(Material src, string id, Rule[] skin, params string[] props)
        {
            if (src == null) return null;
            Material m = new Material(src) { name = "fef_skin_" + id + "_" + src.name };
            foreach (string p in props)
            {
                if (!m.HasProperty(p)) continue;
                Texture t = m.GetTexture(p);
                string[] skip;
                if (t != null && SkipTex.TryGetValue(id, out skip) && Array.IndexOf(skip, t.name) >= 0) continue;
                if (t != null) m.SetTexture(p, Recolour(t, id, skin));
            }
            return m;
        }

        static Texture2D Recolour(Texture src, string id, Rule[] skin)
        {
            // The instance id rather than the name goes into the key, so two different textures
            // that share a name stay distinct.
            string key = id + "/" + src.GetInstanceID();
            Texture2D cached; if (Cache.TryGetValue(key, out cached) && cached != null) return cached;
            Color32[] px = ReadPixels(src, new Rect(0, 0, src.width, src.height));
            Rule[] per;
            // A per-texture override replaces the id's rules for this texture only. For example,
            // PlateChest shades PaddedArmorChest_d with PadClothRules instead of PadPlateRules.
            if (TexRules.TryGetValue(id + "/" + src.name, out per)) skin = per;
            LogHistogram(id, src.name, px);
            // The stud mask and the histogram are taken from unshaded pixels, because Shade
            // overwrites px in place.
            bool[] studs = StudSkins.Contains(id) ? StudMask(px, src.width, src.height) : null;
            Color32[] preStud = studs != null ? (Color32[])px.Clone() : null;
            Shade(px, skin);
            if (studs != null) Jotunn.Logger.LogInfo("armortris skinstuds " + id + " " + src.name + " stud pixels " + PaintStuds(px, preStud, studs, src.width, src.height));
            // Metal studs placed by hand in the template's unwrapped space: xy texel pairs, origin top left.
            int[] dots;
            if (StudDots.TryGetValue(id + "/" + src.name, out dots))
                Jotunn.Logger.LogInfo("armortris skindots " + id + " " + src.name + " studs " + PaintDots(px, dots, src.width, src.height));
            // The output is built with mipmaps. Apply(true, true) regenerates them and releases
            // the CPU copy, so the result cannot be read back with GetPixels.
            Texture2D tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { name = "fef_skin_" + id + "_" + src.name };
            tex.wrapMode = src.wrapMode; tex.filterMode = src.filterMode; tex.anisoLevel = src.anisoLevel;
            tex.SetPixels32(px); tex.Apply(true, true);
            Cache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Reads only the sprite's rect from its possibly shared atlas into a standalone texture.
        /// The new sprite covers that texture fully, with a centred pivot and the original
        /// pixelsPerUnit.
        /// </summary>
        static Sprite RecolourIcon(Sprite sp, string id, Rule[] skin)
        {
            Rect r = sp.textureRect;
            Color32[] px = ReadPixels(sp.texture, r);
            Shade(px, skin);
            Texture2D t = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false) { name = "fef_skin_icon_" + id };
            t.SetPixels32(px); t.Apply(false, false);
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), sp.pixelsPerUnit);
        }

        static Color32[] ReadPixels(Texture src, Rect rect)
        {
            // Blitting into a temporary render texture lets pixels be read even when the source is
            // not CPU-readable. The sRGB read/write setting keeps the values in the same colour
            // space as Color32 pixel data.
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            // ReadPixels copies from whatever render texture is active, so rt is made active for
            // the copy and the previous one is restored right after.
            RenderTexture.active = rt;
            Texture2D read = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            read.ReadPixels(rect, 0, 0); read.Apply(false, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = read.GetPixels32();
            // The pixel array is already copied out, so the scratch texture can be released.
            UnityEngine.Object.Destroy(read);
            return px;
        }

        // Hue x saturation x value histogram of the texture, bucketed 0.1 x 0.1 x 0.1; logs the 14 largest buckets.
        static void LogHistogram(string id, string tex, Color32[] px)
        {
            var b = new Dictionary<int, int>();
            int n = 0;
            foreach (Color32 c in px)
            {
                // Nearly transparent pixels are left out of both the buckets and the total n.
                if (c.a < 8) continue;
                float h, s, v; Color.RGBToHSV(c, out h, out s, out v);
                // The key packs three tenths digits as hsv, and Min(9, …) folds 1.0 into bucket 9.
                // For example, h = 0.05, s = 0.62, v = 1.0 gives key 69 and prints as "h0s6v9".
                int k = Mathf.Min(9, (int)(h * 10)) * 100 + Mathf.Min(9, (int)(s * 10)) * 10 + Mathf.Min(9, (int)(v * 10));
                int have; b.TryGetValue(k, out have); b[k] = have + 1; n++;
            }
            var top = new List<KeyValuePair<int, int>>(b);
            // Sorts by count, largest first; each bucket is logged as a percentage of counted
            // pixels.
            top.Sort((a, w) => w.Value.CompareTo(a.Value));
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < top.Count && i < 14; i++)
                sb.Append(" h").Append(top[i].Key / 100).Append("s").Append(top[i].Key / 10 % 10).Append("v").Append(top[i].Key % 10)
                  .Append("=").Append((100f * top[i].Value / Mathf.Max(1, n)).ToString("0.0"));
            Jotunn.Logger.LogInfo("armortris skinhist " + id + " " + tex + " px " + n + ":" + sb);
        }

        public static void Shade(Color32[] px, Rule[] rules)
        {
            // Value floors per rule: the quantile ValPctMin of the values the rule matches.
            float[] floor = new float[rules.Length];
            for (int i = 0; i < rules.Length; i++)
            {
                // Rules with ValPctMin of 0 keep a floor of 0, which imposes no extra limit.
                if (rules[i].ValPctMin <= 0) continue;
                var vals = new List<float>();
                for (int j = 0; j < px.Length; j++)
                {
                    if (px[j].a < 8) continue;
                    float h, s, v; Color.RGBToHSV(px[j], out h, out s, out v);
                    if (rules[i].Matches(h, s, v)) vals.Add(v);
                }
                vals.Sort();
                // The floor is the value at fraction ValPctMin of the sorted matches; with 200
                // matches and 0.25 it is vals[50]. With no matches the floor is 2, above any HSV
                // value, so that rule cannot fire.
                floor[i] = vals.Count == 0 ? 2f : vals[Mathf.Min(vals.Count - 1, (int)(vals.Count * rules[i].ValPctMin))];
            }
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                float h, s, v;
                Color.RGBToHSV(c, out h, out s, out v);
                Rule m = null;
                // The first rule that matches and clears its floor is used; later rules never see
                // that pixel.
                for (int k = 0; k < rules.Length && m == null; k++)
                    if (rules[k].Matches(h, s, v) && v >= floor[k]) m = rules[k];
                if (m == null) continue;
                // The lift term 4v(1-v) peaks at 1 when v = 0.5 and is 0 at black and white. For
                // example, v = 0.6 with Gain 1.9 and Lift 0.15 gives 1.14 + 0.144, which clamps to
                // 1.
                float v2 = Mathf.Clamp01(v * m.Gain + m.Lift * v * 4f * (1f - v));
                // A Hue of 0 or more replaces the pixel's hue; the default of -1 keeps it.
                // Saturation is scaled by SatMul and clamped to 0..1.
                Color n = Color.HSVToRGB(m.Hue >= 0 ? m.Hue : h, Mathf.Clamp01(s * m.SatMul), v2);
                n.r *= m.Tint.r; n.g *= m.Tint.g; n.b *= m.Tint.b;
                n.a = c.a / 255f;
                // The Color is converted back to Color32, with the original alpha kept from c.
                px[i] = n;
            }
        }

        /// <summary>
        /// Each Rule is an HSV band plus a colour change. Default fields match every pixel and
        /// leave it unchanged, so each entry sets only what it needs.
        /// </summary>
        public class Rule
        {
            /// <summary>
            /// ValPctMin is a fraction from 0 to 1, used by Shade to raise the value floor to a
            /// quantile of the matched pixels.
            /// </summary>
            public float HueMin, HueMax = 1f, SatMin, SatMax = 1f, ValMin, ValPctMin, ValMax = 1f;
            // Lift: a brightness boost scaled by value*(1-value), strongest in the mid tones.
            public float Hue = -1f, SatMul = 1f, Gain = 1f, Lift;
            public Color Tint = Color.white;
            public bool Matches(float h, float s, float v)
            {
                if (s < SatMin || s > SatMax || v < ValMin || v > ValMax) return false;
                // A minimum above the maximum means the hue range wraps around 0: HueMin 0.93 and
                // HueMax 0.04 match h ≥ 0.93 or h ≤ 0.04.
                if (HueMin > HueMax) return h >= HueMin || h <= HueMax;
                return h >= HueMin && h <= HueMax;
            }
        }
    }
}
