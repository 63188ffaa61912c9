using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    // Bends a worn bow or crossbow while it's in hand.
    //
    // The mesh is instantiated, so the bending never touches the shared asset.
    public class FefBowFlex : MonoBehaviour
    {
        /// <summary>
        /// A value of -1 means no submesh holds that part.
        /// </summary>
        public int StringSub = -1;
        public int ProdSub = -1;
        public int BoltSub = -1;
        public bool Crossbow;

        // An animator bool that says the bow is being drawn; empty reads the owner's draw percentage.
        public string DrawState = "";
        /// <summary>
        /// This is -1 until the first Apply, then the bend last written.
        /// </summary>
        public float Shown = -1f;

        // For the tests: >= 0 holds the bend at that value instead of following the draw.
        public float Forced = -1f;
        public bool Flipped { get { return m_flipped; } }

        // Counts the shape changes, so a test can tell a held bow has stopped moving.
        public int Bends;

        // How many of the mesh's vertices are the string.
        public int StringVerts;
        /// <summary>
        /// Shared by every bow; it is set once a bow has had to be turned over.
        /// </summary>
        public static bool StringFlipped;
        public static string StringCheck = "";
        bool m_checked;
        bool m_flipped;

        Character m_char;
        Mesh m_mesh;
        Vector3[] m_base;
        Vector3[] m_work;

        // 0 nothing, 1 string, 2 prod, 3 a crossbow's bolt.
        byte[] m_part;

        float m_value;
        bool m_ready;

        static readonly int s_drawPercent = Animator.StringToHash("drawpercent");

        const float L = 0.85f;
        const float StringZ = -0.11f;

        void Start()
        {
            m_char = GetComponentInParent<Character>();
            if (m_char == null) { enabled = false; return; }

            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) { enabled = false; return; }

            // Bending a copy leaves the shared asset alone. OnDestroy destroys the copy, since an
            // instantiated mesh isn't freed with its object.
            m_mesh = Instantiate(mf.sharedMesh);
            m_mesh.name = mf.sharedMesh.name + "_flex";
            m_mesh.MarkDynamic();
            mf.sharedMesh = m_mesh;

            // These are the rest positions. Every bend is computed from them, so bends never
            // accumulate.
            m_base = m_mesh.vertices;
            m_work = new Vector3[m_base.Length];
            m_part = new byte[m_base.Length];
            Mark(StringSub, 1);
            Mark(ProdSub, 2);
            Mark(BoltSub, 3);
            foreach (byte p in m_part) if (p == 1) StringVerts++;
            m_value = Crossbow ? 1f : 0f;
            m_ready = true;
            // StringFlipped carries an earlier bow's result into this one. Crossbows are never
            // turned.
            if (!Crossbow && StringFlipped && InBowHand()) Flip();
            Apply(Target(), true);
        }

        void Mark(int sub, byte kind)
        {
            // A submesh index of -1, or one past the mesh's count, marks nothing.
            if (sub < 0 || sub >= m_mesh.subMeshCount) return;
            int[] tris = m_mesh.GetTriangles(sub);
            // Triangle entries are vertex indices, so a vertex shared by two submeshes keeps the
            // kind marked last: bolt over prod over string.
            for (int i = 0; i < tris.Length; i++) m_part[tris[i]] = kind;
        }

        void OnDestroy() { if (m_mesh != null) Destroy(m_mesh); }

        // How bent it should be, 0..1.
        float Target()
        {
            if (Forced >= 0f) return Mathf.Clamp01(Forced);
            if (Crossbow)
            {
                Player p = m_char as Player;
                // A crossbow is either fully bent while loaded or fully relaxed, with no
                // in-between. A character that isn't a Player reads as unloaded.
                return p != null && p.IsWeaponLoaded() ? 1f : 0f;
            }
            Animator an = m_char.m_animator;
            if (an == null) return 0f;
            bool drawing;
            if (!string.IsNullOrEmpty(DrawState))
            {
                // A failure reading the parameter counts as not drawing.
                try { drawing = an.GetBool(DrawState); } catch { drawing = false; }
            }
            else
            {
                Humanoid h = m_char as Humanoid;
                drawing = h != null && h.GetAttackDrawPercentage() > 0f;
            }
            if (!drawing) return 0f;
            float v = an.GetFloat(s_drawPercent);
            Humanoid hu = m_char as Humanoid;
            // For the local player, the higher of the animator value and the draw percentage wins.
            if (hu != null && m_char == Player.m_localPlayer) v = Mathf.Max(v, hu.GetAttackDrawPercentage());
            return Mathf.Clamp01(v);
        }

        void LateUpdate()
        {
            if (!m_ready || m_char == null) return;
            float t = Target();
            // Bend units per second. A bow draws to full in about 0.08 s and a crossbow loads in
            // 0.25 s; either relaxes in about 0.03 s. A forced value moves at 1000 so it arrives
            // within a frame.
            float rate = Forced >= 0f ? 1000f : (t > m_value ? (Crossbow ? 4f : 12f) : 30f);
            float v = Mathf.MoveTowards(m_value, t, rate * Time.deltaTime);
            Apply(v, false);
            // Once the bow is near full draw, check once that its string sits on the drawing hand's
            // side, and turn it over if not.
            if (!Crossbow && Forced < 0f && v > 0.8f && !m_checked) CheckStringSide(v);
        }

        bool InBowHand()
        {
            Humanoid h = m_char as Humanoid;
            VisEquipment v = h != null ? h.m_visEquipment : null;
            return v != null && v.m_leftHand != null && transform.IsChildOf(v.m_leftHand);
        }

        void Flip()
        {
            // This is half a turn about local Y, so flipping twice restores the bow.
            transform.localRotation = transform.localRotation * Quaternion.Euler(0f, 180f, 0f);
            m_flipped = !m_flipped;
        }

        void CheckStringSide(float v)
        {
            // This is set first, so a bow that isn't in the left hand, or has nothing to measure
            // from, is never checked again.
            m_checked = true;
            if (!InBowHand()) return;
            Humanoid h = m_char as Humanoid;
            VisEquipment visr = h.m_visEquipment;
            // Without a right hand, the head stands in as the drawing point.
            Transform grip = visr.m_rightHand != null ? visr.m_rightHand : m_char.m_head;
            if (grip == null) return;

            Vector3 gripP = grip.position;
            float near = Vector3.Distance(transform.position, gripP);
            float far = Vector3.Distance(
                transform.TransformPoint(new Vector3(0f, 0f, StringZ - 0.5f * v)), gripP);

            // The string is on the right side when the drawn string is no farther from the drawing
            // hand than the bow's origin is.
            bool ok = far <= near;
            StringCheck = "string " + far.ToString("0.00") + " m from the drawing hand, grip "
                + near.ToString("0.00") + " m" + (ok ? "" : ": on the far side, turned over");
            if (ok) return;
            Flip();
            // The result is kept statically, so bows later spawned in the left hand start turned
            // over (see Start).
            StringFlipped = m_flipped;
            Jotunn.Logger.LogInfo("Longbow: " + StringCheck);
        }

        void Apply(float v, bool force)
        {
            // Small moves under 0.002 are skipped so a held bow stops rewriting its mesh. Shown
            // starts at -1, so the first call always writes, and force writes regardless.
            if (!force && Mathf.Abs(v - m_value) < 0.002f && Shown >= 0f) return;
            m_value = v;
            Shown = v;
            Bends++;
            if (Crossbow) BendCrossbow(v);
            else BendBow(v);
            m_mesh.vertices = m_work;
            m_mesh.RecalculateBounds();
        }

        // The limbs throw back along -Z by t^2 and pull their span in a little; the string is pulled
        // back at its middle, its ends following the limb tips.
        void BendBow(float d)
        {
            float setback = -0.10f * d;  // limb backward, -Z = arrow travel
            float throwX = 0.06f * d;    // limb sheds its lateral span
            float sag = 0.50f * d;       // string pulled back at its middle

            for (int i = 0; i < m_base.Length; i++)
            {
                Vector3 v = m_base[i];
                // This is 0 at the grip and 1 at |y| >= L, where a vertex moves as a tip.
                float t = Mathf.Clamp01(Mathf.Abs(v.y) / L);
                if (m_part[i] == 1)
                {
                    float z = StringZ + setback;
                    // The string runs from StringZ - sag at its middle to the limb tips' depth at
                    // its ends. At full draw that is -0.61 in the middle and -0.21 at the ends.
                    // Adding back v.z - StringZ keeps the string's own thickness.
                    float arcZ = Mathf.Lerp(StringZ - sag, z, t);
                    v.z = arcZ + (v.z - StringZ);
                    // This is the same amount the tips pull in: at full draw a string vertex at y
                    // = L moves in by 0.06, matching a limb tip below.
                    v.y *= 1f - throwX / L;
                    m_work[i] = v;
                    continue;
                }
                float t2 = t * t;
                v.z += setback * t2;
                // Sign moves both limbs toward the grip. The t^3 factor leaves the grip still and
                // moves a tip by up to 0.06 at full draw.
                v.y -= Mathf.Sign(v.y) * throwX * t2 * t;
                m_work[i] = v;
            }
        }

        void BendCrossbow(float d)
        {
            for (int i = 0; i < m_base.Length; i++)
            {
                Vector3 v = m_base[i];
                float t = Mathf.Clamp01(Mathf.Abs(v.x) / 0.17f);
                switch (m_part[i])
                {
                    case 1:
                    {
                        float k = Mathf.Lerp(0.15f, 0.23f, t);
                        float full = 0.235f;
                        // The authored mesh is the loaded shape, so the offset is 0 at d = 1. At d
                        // = 0 the string moves +0.085 in y at its middle and +0.005 at |x| >=
                        // 0.17.
                        v.y += (Mathf.Lerp(full, k, d) - k);
                        break;
                    }
                    case 2:
                    {
                        // When unloaded, the prod tips rise 0.022 in y; when loaded, the prod
                        // keeps its authored shape.
                        v.y += 0.022f * t * t * (1f - d);
                        break;
                    }
                    // Rising at 4 per second from 0, the bolt appears about 0.15 s after the
                    // crossbow is loaded.
                    case 3:
                        // Below 0.6 the bolt's vertices collapse to one point, hiding it.
                        if (d < 0.6f) v = new Vector3(0f, 0.2000f, 0.035f);
                        break;
                }
                m_work[i] = v;
            }
        }
    }

    // Hand crossbows reload without the reload animation.
    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    public static class FefHandCrossbowReload
    {
        /// <summary>
        /// Runs after the reload is queued and clears the finishing animation of every queued
        /// reload of the hand crossbow. An empty HandCrossbowName turns this off.
        /// </summary>
        static void Postfix(Player __instance)
        {
            // Errors are logged here, so the reload stays queued.
            try
            {
                if (string.IsNullOrEmpty(FefArmory.HandCrossbowName)) return;
                foreach (Player.MinorActionData a in __instance.m_actionQueue)
                {
                    if (a.m_type != Player.MinorActionData.ActionType.Reload || a.m_item == null) continue;
                    if (a.m_item.m_shared.m_name == FefArmory.HandCrossbowName) a.m_doneAnimation = "";
                }
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Hand crossbow reload: " + ex.Message); }
        }
    }

    // A longbow's curve, sampled where the hand holds it.
    public static class FefBowProfile
    {
        // A smooth curve through a bow's stations, as the offset from the grip at t along the held
        // length, scaled down by the held scale.
        public static Func<float, float> Curve(string id, float heldScale, float halfLen, float ext)
        {
            // The id must be a key of Stations; any other id throws.
            float[] st = Stations[id];
            int n = st.Length;
            float tipV;
            bool knotted = TipKnot.TryGetValue(id, out tipV);
            var us = new List<float> { 0f };
            var vs = new List<float> { 0f };
            for (int i = 0; i < n; i++)
            {
                // The tip knots go between stations 0 and 1 and between n-2 and n-1, keeping u
                // increasing. With 12 stations, 1/12 falls between 1/24 and 3/24.
                if (knotted && i == 1) { us.Add(1f / n); vs.Add(tipV); }
                if (knotted && i == n - 1) { us.Add((n - 1f) / n); vs.Add(tipV); }
                // Stations sit at the middle of n equal cells. Both ends are pinned to 0 at u = 0
                // and u = 1.
                us.Add((i + 0.5f) / n); vs.Add(st[i]);
            }
            us.Add(1f); vs.Add(0f);
            float[] knotU = us.ToArray();
            float[] knotV = vs.ToArray();
            int nk = knotU.Length;
            float[] slope = new float[nk];
            for (int i = 0; i < nk; i++)
            {
                int j = Math.Max(0, i - 1);
                int k = Math.Min(nk - 1, i + 1);
                // The slope is a centred difference, one-sided at both ends, feeding a cubic
                // Hermite curve.
                slope[i] = (knotV[k] - knotV[j]) / (knotU[k] - knotU[j]);
            }
            Func<float, float> at = x =>
            {
                x = Math.Max(0f, Math.Min(1f, x));
                int s = 0;
                while (s < nk - 2 && x > knotU[s + 1]) s++;
                float h = knotU[s + 1] - knotU[s];
                float q = (x - knotU[s]) / h;
                float q2 = q * q;
                float q3 = q2 * q;
                return (2f * q3 - 3f * q2 + 1f) * knotV[s] + (q3 - 2f * q2 + q) * h * slope[s]
                    + (-2f * q3 + 3f * q2) * knotV[s + 1] + (q3 - q2) * h * slope[s + 1];
            };
            float grip = at(0.5f);
            // With halfLen = ext, t = -1 maps to u = 0, t = 0 to the grip at u = 0.5, and t = 1 to
            // u = 1; farther t clamps to the ends. Stations are in cm, so dividing by 100 gives
            // metres before the held scale is applied.
            return t => (at((t * halfLen + ext) / (2f * ext)) - grip) / (100f * heldScale);
        }

        // The bend per station along the bow, in cm.
        public static readonly Dictionary<string, float[]> Stations = new Dictionary<string, float[]>
        {
            { "RelicOathbow",     new[] { 0.3f, 11.7f, 19.5f, 24.5f, 27.6f, 28.8f, 28.8f, 27.6f, 24.5f, 19.5f, 11.7f, 0.3f } },
            { "RelicStormcaller", new[] { 0.3f, 15f, 24.5f, 30f, 33f, 34f, 34f, 33f, 30f, 24.5f, 15f, 0.3f } },
        };

        // Bows whose curve takes an extra knot near each end, and its value.
        public static readonly Dictionary<string, float> TipKnot = new Dictionary<string, float>
        {
            { "RelicStormcaller", 1f },
        };
    }

    // Where the bundles are read from.
    //
    // Three sources, tried in this order until one has the bundle:
    //   1. dev      BepInEx/config/FifthEditionFantasy/dev/bundles/fef* - for trying a change without
    //               rebuilding the mod.
    //   2. loose    fef* beside FairyRacePlus.dll, or in its bundles folder.
    //   3. embedded the assembly's own resources.
    // A loose or embedded bundle is a snapshot - rebuild it when the sources move.
    public static class FefBundles
    {
        public static string DevDir
        {
            get { return Path.Combine(Path.Combine(Path.Combine(Paths.ConfigPath, "FifthEditionFantasy"), "dev"), "bundles"); }
        }

        public static string DevPath(string name) { return Path.Combine(DevDir, name); }

        public static bool Embedded(string name) { return ResourceName(name) != null; }

        // The manifest's full name for a bundle, or null when it isn't embedded. Match by base name so
        // either a bare or a prefixed resource name is found.
        public static string ResourceName(string name)
        {
            // The first manifest match wins, compared without case. So "x.fefitems" matches
            // fefitems, but "fefitems2" does not.
            return typeof(FefBundles).Assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
        }

        // Whether any source has the bundle at all.
        public static bool Available(string name)
        {
            return File.Exists(DevPath(name)) || LoosePath(name) != null || Embedded(name);
        }

        // Tests point this at an empty folder to see what a build without the loose file does.
        public static string LooseDirOverride;

        public static string LooseDir { get { return LooseDirOverride ?? SafeDllDir(); } }

        // The folder holding the mod's own files. Reading Assembly.Location can throw inside a
        // dynamically loaded assembly, so that gives null.
        private static string SafeDllDir()
        {
            try { return Path.GetDirectoryName(typeof(FefBundles).Assembly.Location); }
            catch { return null; }
        }

        // The file path, or null when there isn't one on disk.
        //
        // <mod dir>/fefxxx, then <mod dir>/bundles/fefxxx.
        public static string LoosePath(string name)
        {
            string dir = LooseDir;
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name)) return null;
            // Any path error counts as no file.
            try
            {
                string p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
                string inv = Path.Combine(Path.Combine(dir, "bundles"), name);
                if (File.Exists(inv)) return inv;
            }
            catch { }
            return null;
        }

        // Where the bundle comes from, or null when nowhere.
        public static string Locate(string name)
        {
            if (File.Exists(DevPath(name))) return "dev";
            if (LoosePath(name) != null) return "loose";
            if (Embedded(name)) return "embedded";
            return null;
        }

        // A stream the bundle can be loaded from - loose file by path, else the embedded copy - or
        // null.
        public static Stream OpenShipped(string name)
        {
            // The dev copy isn't considered here. The caller owns the stream and disposes it.
            string path = LoosePath(name);
            if (path != null)
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            string resource = ResourceName(name);
            return resource == null ? null : typeof(FefBundles).Assembly.GetManifestResourceStream(resource);
        }

        // Size of the shipped copy in bytes, or -1 when there is none - for build reports.
        public static long ShippedLength(string name)
        {
            using (Stream s = OpenShipped(name))
                return s != null ? s.Length : -1L;
        }

        // The bundle names in the plugins folder - loose, not in config/dev.
        public static string[] LooseNames()
        {
            var found = new List<string>();
            string dir = LooseDir;
            if (string.IsNullOrEmpty(dir)) return found.ToArray();
            foreach (string d in new[] { dir, Path.Combine(dir, "bundles") })
            {
                if (!Directory.Exists(d)) continue;
                foreach (string f in Directory.GetFiles(d))
                {
                    string n = Path.GetFileName(f);
                    // Only names starting with fef or fairyrace count.
                    if (!n.StartsWith("fef", StringComparison.OrdinalIgnoreCase)
                        && !n.StartsWith("fairyrace", StringComparison.OrdinalIgnoreCase)) continue;
                    // Files with an extension aren't bundles.
                    if (!string.IsNullOrEmpty(Path.GetExtension(n))) continue;
                    // The same name can be in both folders; report it once.
                    if (!found.Contains(n, StringComparer.OrdinalIgnoreCase)) found.Add(n);
                }
            }
            return found.ToArray();
        }

        // Load a bundle from disk only, never from the embedded copy.
        public static AssetBundle LoadLooseOnly(string name)
        {
            string path = LoosePath(name);
            if (path == null) return null;
            // The bundle isn't kept in a slot, so the caller owns unloading it.
            try { return AssetBundle.LoadFromFile(path); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Bundles: loose " + name + ": " + e.Message); return null; }
        }

        // How long a slot took to load, and when; -1 for a slot that doesn't exist.
        public static float LoadMs(string name)
        {
            Slot s; return s_slots.TryGetValue(name, out s) ? s.LoadMs : -1f;
        }

        public static float LoadedAt(string name)
        {
            Slot s; return s_slots.TryGetValue(name, out s) ? s.LoadedAt : -1f;
        }

        // A slot's first request.
        public static string FirstFor(string name)
        {
            Slot s; return s_slots.TryGetValue(name, out s) ? s.FirstFor : null;
        }

        public static AssetBundle Get(string name)
        {
            Slot s;
            if (!s_slots.TryGetValue(name, out s)) s_slots[name] = s = new Slot();
            // Each slot gets one try: a failed load stays null until Reload.
            if (s.Tried) return s.Bundle;
            s.Tried = true;
            Load(name, s);
            return s.Bundle;
        }

        // Whether the slot has tried and kept a bundle, without loading it on demand.
        public static bool Loaded(string name)
        {
            // Unlike Get, this never creates a slot or loads anything.
            Slot s; return s_slots.TryGetValue(name, out s) && s.Bundle != null;
        }

        // Where the loaded bundle came from - dev, loose, embedded - and any error. Null for a slot
        // that was never loaded.
        public static string Source(string name)
        {
            Slot s; return s_slots.TryGetValue(name, out s) ? s.Source : null;
        }

        public static string Error(string name)
        {
            Slot s; return s_slots.TryGetValue(name, out s) ? s.Error : null;
        }

        // Which copy was loaded: 12 hex digits of the dev file's sha-1, "loose", or "embedded" - so
        // the log shows whether a build actually took.
        public static string Hash(string name)
        {
            Slot s; return s_slots.TryGetValue(name, out s) ? s.Hash : null;
        }

        // The first hex digits of a byte array's SHA-1.
        public static string Sha1Hex(byte[] bytes, int digits = 12)
        {
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
            {
                byte[] h = sha.ComputeHash(bytes);
                var z = new System.Text.StringBuilder(h.Length * 2);
                foreach (byte b in h) z.Append(b.ToString("x2"));
                // SHA-1 gives 40 hex digits, so digits is capped there; 12 digits cover the first
                // 6 bytes.
                return z.ToString(0, Math.Min(digits, z.Length));
            }
        }

        /// <summary>
        /// This returns a copy, so a caller may load bundles while walking it.
        /// </summary>
        public static IEnumerable<string> Names { get { return s_slots.Keys.ToList(); } }

        // Module-level reappliers, run after a reload swaps a bundle - keyed so a module that loads
        // more than once still keeps one entry.
        static readonly Dictionary<string, List<KeyValuePair<string, Func<string>>>> s_onReload
            = new Dictionary<string, List<KeyValuePair<string, Func<string>>>>(StringComparer.OrdinalIgnoreCase);

        public static void OnReload(string bundle, string key, Func<string> reapply)
        {
            List<KeyValuePair<string, Func<string>>> l;
            if (!s_onReload.TryGetValue(bundle, out l)) s_onReload[bundle] = l = new List<KeyValuePair<string, Func<string>>>();
            // The same key replaces its earlier entry, which moves to the end. Bundle names ignore
            // case; keys don't.
            l.RemoveAll(kv => kv.Key == key);
            l.Add(new KeyValuePair<string, Func<string>>(key, reapply));
        }

        // The loadable partitions. The content index is fefbundles.txt in the same folders.
        public static readonly string[] Known = { "fefcreatures", "fefitems", "fefgear", "fefparts", "feftrophies", "fefraces", "fefdragons", "fefbeasts" };

        public class IndexInfo
        {
            public string Source;
            public readonly Dictionary<string, long> Size = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Compression = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Where = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> Budget = new List<string>();

            public readonly List<ManifestLine> Manifest = new List<ManifestLine>();
            public long Total = -1, TotalLimit = -1;
        }

        // The tracked asset records - name, kind, bundle, prefab path, clips, flags, icon.
        public class ManifestLine
        {
            public string Name, Kind, Bundle, Prefab, Icon;
            public string[] Clips = new string[0];
            public string[] Flags = new string[0];
            public bool Has(string flag) { return Flags.Contains(flag); }
        }

        static IndexInfo s_index;

        // The content index, read once: the dev file if there is one, then the loose file beside the
        // binary, then the index embedded in the assembly.
        public static IndexInfo Index
        {
            get
            {
                // The index is cached until Reload clears it. A failed read still caches an empty
                // index.
                if (s_index != null) return s_index;
                var info = new IndexInfo();
                string text = null;
                try
                {
                    string dev = DevPath("fefbundles.txt");
                    string loose = LoosePath("fefbundles.txt");
                    // The embedded index is found by its exact resource name, not through
                    // ResourceName.
                    if (File.Exists(dev)) { text = File.ReadAllText(dev); info.Source = "dev " + dev; }
                    else if (loose != null) { text = File.ReadAllText(loose); info.Source = "loose " + loose; }
                    else using (Stream s = typeof(FefBundles).Assembly.GetManifestResourceStream("fef.bundles.index.txt"))
                        if (s != null) using (var r = new StreamReader(s)) { text = r.ReadToEnd(); info.Source = "embedded"; }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Bundles: index: " + e.Message); }
                // Trim drops a trailing \r. A "total <total> <limit>" line whose fields don't
                // parse leaves 0 in them, not -1.
                foreach (string raw in (text ?? "").Split('\n'))
                {
                    // Fields are split on single spaces, so two spaces in a row make an empty
                    // field and shift the rest.
                    string[] w = raw.Trim().Split(' ');
                    if (w.Length >= 3 && w[0] == "asset")
                    {
                        // For "asset <bundle> <asset>" lines, the first line naming an asset wins.
                        if (!info.Where.ContainsKey(w[2])) info.Where[w[2]] = w[1];
                    }
                    else if (w.Length >= 4 && w[0] == "bundle")
                    {
                        // For "bundle <name> <size> <compression>" lines, a size that doesn't
                        // parse is stored as 0. A later line for the same bundle replaces the
                        // earlier one.
                        long sz; long.TryParse(w[2], out sz);
                        info.Size[w[1]] = sz; info.Compression[w[1]] = w[3];
                    }
                    else if (w[0] == "budget") info.Budget.Add(raw.Trim());
                    else if (w.Length >= 5 && w[0] == "manifest")
                    {
                        // "manifest <name> <kind> <bundle> <prefab>" may be followed by clips=,
                        // flags= and icon= fields; an empty icon= leaves Icon null.
                        var m = new ManifestLine { Name = w[1], Kind = w[2], Bundle = w[3], Prefab = w[4] };
                        foreach (string f in w.Skip(5))
                        {
                            if (f.StartsWith("clips=")) m.Clips = f.Substring(6).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            else if (f.StartsWith("flags=")) m.Flags = f.Substring(6).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            else if (f.StartsWith("icon=") && f.Length > 5) m.Icon = f.Substring(5);
                        }
                        info.Manifest.Add(m);
                    }
                    else if (w.Length >= 3 && w[0] == "total") { long.TryParse(w[1], out info.Total); long.TryParse(w[2], out info.TotalLimit); }
                }
                return s_index = info;
            }
        }

        // The partition carrying an asset, or null when the index doesn't say.
        public static string BundleOf(string asset)
        {
            string b;
            return asset != null && Index.Where.TryGetValue(asset, out b) ? b : null;
        }

        // Find whichever loadable partition holds the asset, trying the named one first, then the one
        // the index names, then the rest.
        public static T Find<T>(string asset, string preferred, out string from) where T : UnityEngine.Object
        {
            from = null;
            if (string.IsNullOrEmpty(asset)) return null;
            asset = FefTexShare.Resolve(asset);
            var order = new List<string>();
            if (!string.IsNullOrEmpty(preferred)) order.Add(preferred);
            string indexed = BundleOf(asset);
            if (indexed != null && !order.Contains(indexed, StringComparer.OrdinalIgnoreCase)) order.Add(indexed);
            // A bundle outside Known is searched only when it is preferred or indexed.
            foreach (string k in Known)
                if (!order.Contains(k, StringComparer.OrdinalIgnoreCase)) order.Add(k);
            foreach (string bundle in order)
            {
                // A bundle that is neither loaded nor found on any source is skipped without
                // creating a slot.
                if (!Loaded(bundle) && !Available(bundle)) continue;
                Slot before;
                if (!s_slots.TryGetValue(bundle, out before) || !before.Tried)
                {
                    Get(bundle);
                    Slot s;
                    // This records the asset whose search caused the slot's first load.
                    if (s_slots.TryGetValue(bundle, out s) && s.FirstFor == null) s.FirstFor = asset;
                }
                AssetBundle b = Get(bundle);
                if (b == null) continue;
                T found = b.LoadAsset<T>(asset);
                // The first partition in order that has the asset wins.
                if (found != null) { from = bundle; return found; }
            }
            return null;
        }

        public static T Find<T>(string asset, string preferred) where T : UnityEngine.Object
        {
            string from;
            return Find<T>(asset, preferred, out from);
        }


        static readonly Dictionary<string, Slot> s_slots
            = new Dictionary<string, Slot>(StringComparer.OrdinalIgnoreCase);

        class Slot
        {
            public AssetBundle Bundle;
            public bool Tried;
            public string Source;
            public string Error;
            public float LoadMs;
            public float LoadedAt = -1f;
            public Stream Stream;
            public string FirstFor;
            public string Hash;
        }

        static void Load(string name, Slot s)
        {
            s.Error = null; s.Source = null; s.Hash = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                string devPath = DevPath(name);
                if (File.Exists(devPath))
                {
                    // ReadAllBytes closes the file, so the dev copy can be overwritten while its
                    // bundle is loaded.
                    byte[] bytes = File.ReadAllBytes(devPath);
                    s.Hash = Sha1Hex(bytes);
                    s.Bundle = AssetBundle.LoadFromMemory(bytes);
                    s.Source = "dev " + devPath;
                    if (s.Bundle == null) s.Error = "the dev copy " + devPath + " didn't load (not a bundle, or built by another Unity?)";
                }
                // The plugins folder next, then the embedded copy: a dev file that won't load must
                // fall through to the shipped bundle, not to an error.
                string loosePath = s.Bundle == null ? LoosePath(name) : null;
                if (loosePath != null)
                {
                    s.Bundle = AssetBundle.LoadFromFile(loosePath);
                    s.Source = "loose " + loosePath;
                    // An error from the dev copy stays in Error even when this load succeeds, so
                    // the log shows both.
                    if (s.Bundle != null) s.Hash = "loose";
                    else s.Error = "the loose " + loosePath + " didn't load (not a bundle, or built by another Unity?)";
                }
                if (s.Bundle == null && Embedded(name))
                {
                    // The slot holds the stream for as long as the bundle is in use.
                    Stream st = typeof(FefBundles).Assembly.GetManifestResourceStream(ResourceName(name));
                    s.Bundle = st != null ? AssetBundle.LoadFromStream(st) : null;
                    // On failure the stream is disposed here; on success it is disposed by Reload.
                    if (s.Bundle != null) s.Stream = st;
                    else if (st != null) st.Dispose();
                    s.Source = "embedded";
                    if (s.Bundle != null) s.Hash = "embedded";
                    if (s.Bundle == null) s.Error = (s.Error != null ? s.Error + "; " : "") + "the embedded " + name + " didn't load";
                }
                // Source names the last source tried, so "none" means no source existed.
                if (s.Bundle == null && s.Source == null) s.Source = "none";
            }
            catch (Exception e)
            {
                s.Error = e.GetType().Name + " " + e.Message;
                s.Bundle = null;
            }
            s.LoadMs = (float)sw.Elapsed.TotalMilliseconds;
            // LoadedAt moves only on success, so a failed reload keeps the earlier time. LoadMs is
            // timed either way.
            if (s.Bundle != null) s.LoadedAt = Time.realtimeSinceStartup;
            Jotunn.Logger.LogInfo("Bundles: " + name + " "
                + (s.Bundle != null
                    ? "loaded from " + s.Source + " in " + s.LoadMs.ToString("0") + " ms"
                    : "not loaded") + (s.Error != null ? " (" + s.Error + ")" : ""));
        }

        // Unloads a bundle, loads it again and runs its reappliers. The dev copy wins whenever it's
        // there; remove it to get the mod-dir copy back.
        public static List<string> Reload(string name)
        {
            var log = new List<string>();
            // The index is re-read on next use, so a rebuilt fefbundles.txt is picked up as well.
            s_index = null;
            Slot s;
            if (!s_slots.TryGetValue(name, out s)) s_slots[name] = s = new Slot();
            AssetBundle old = s.Bundle;
            // Unload(false) leaves assets already taken from the bundle alive.
            try { if (old != null) old.Unload(false); }
            catch (Exception e) { log.Add("unload: " + e.Message); }
            try { if (s.Stream != null) s.Stream.Dispose(); } catch { }
            // Tried stays set so Get won't load it a second time.
            s.Stream = null; s.Bundle = null; s.Tried = true;
            Load(name, s);
            if (s.Bundle == null)
            {
                // The status line goes first, ahead of any unload error.
                log.Insert(0, "FAIL " + name + ": " + (s.Error ?? "no dev copy at " + DevPath(name) + " and none embedded"));
                return log;
            }
            int count = s.Bundle.GetAllAssetNames().Length;
            log.Insert(0, "ok " + name + " from " + s.Source + " sha1 " + (s.Hash ?? "none")
                + " (" + count + " assets, " + s.LoadMs.ToString("0") + " ms)");
            List<KeyValuePair<string, Func<string>>> reapply;
            // Reappliers run only after a successful load, over a copy, so one may call OnReload.
            // A failing step is logged and the rest still run.
            if (s_onReload.TryGetValue(name, out reapply))
                foreach (KeyValuePair<string, Func<string>> step in reapply.ToList())
                {
                    try { log.Add(step.Key + ": " + step.Value()); }
                    catch (Exception e) { log.Add("FAIL " + step.Key + ": " + e.GetType().Name + " " + e.Message); Jotunn.Logger.LogWarning("Bundles: reapply " + step.Key + ": " + e); }
                }
            return log;
        }
    }
}
