using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FairyRace
{
    public static partial class RaceModel
    {
        /// <summary>Prefix of the rest tables shipped as embedded resources.</summary>
        public const string RestResPrefix = "FairyRace.EmbeddedAssets.restpose.";
        /// <summary>The bone the wings rest on, parent of the WingL_/WingR_ chains.</summary>
        public const string WingRestBone = "WingRest";
        /// <summary>The grip and wing lines of the rest table read last (see SplitRest).</summary>
        public static string LastGripLine, LastWingLine;
        /// <summary>When set, the shell's read textures are written there as PNG.</summary>
        public static string ShellDumpDir;

        /// <summary>The helm wrap modes of a body: none, a full wrap, or a wrap open at the face.</summary>
        public enum WrapMode { Off, On, Open }

        /// <summary>The same three joint closes for each of the four fingers.</summary>
        static float[] Same(float a, float b, float c)
        {
            return new float[] { a, b, c, a, b, c, a, b, c, a, b, c };
        }

        /// <summary>The row of a race, matched without case, or null.</summary>
        public static Row RowOf(string race)
        {
            if (string.IsNullOrEmpty(race)) return null;
            foreach (Row r in Rows)
                if (string.Equals(r.Race, race, StringComparison.OrdinalIgnoreCase)) return r;
            return null;
        }

        /// <summary>The race body prefab of a race and model (0 male, 1 female), or null.</summary>
        public static string PrefabFor(string race, int model)
        {
            Row r = RowOf(race);
            return r == null ? null : (model == 1 ? r.Female : r.Male);
        }

        /// <summary>Does this race and model wear a race body? The Fairy female only with FemaleGen.</summary>
        public static bool Wears(string race, int model)
        {
            if (RowOf(race) == null) return false;
            return !(model == 1 && string.Equals(race, "Fairy", StringComparison.OrdinalIgnoreCase) && !FairyBody.FemaleGen);
        }

        /// <summary>The bundle a body prefab travels in: its row's, else the bundle index's.</summary>
        static string BundleOf(string prefab)
        {
            foreach (Row r in Rows)
                if (r.Male == prefab || r.Female == prefab) return r.Bundle;
            return FefBundles.BundleOf(prefab) ?? Bundle;
        }

        /// <summary>The attach_skin of the race body prefab, or null (Problem says why).</summary>
        public static Transform Source(string race, int model)
        {
            string prefab = PrefabFor(race, model);
            if (prefab == null) { Problem = "no body row for " + (race ?? "no race"); return null; }
            GameObject go;
            if (!s_src.TryGetValue(prefab, out go) || go == null)
            {
                if (s_missing.Contains(prefab)) return null;
                go = FefBundles.Find<GameObject>(prefab, BundleOf(prefab));
                if (go == null) { s_missing.Add(prefab); Problem = prefab + " is not in the " + BundleOf(prefab) + " bundle"; return null; }
                s_src[prefab] = go;
            }
            Transform skin = go.transform.Find("attach_skin");
            if (skin == null) Problem = prefab + " has no attach_skin";
            return skin;
        }

        /// <summary>Drops the loaded prefabs and misses, so the next Source looks them up again.</summary>
        public static void Forget()
        {
            s_src.Clear();
            s_missing.Clear();
        }

        public static FistSpec FistSpecFor(string prefab)
        {
            FistSpec s;
            return prefab != null && FistSpecs.TryGetValue(prefab, out s) ? s : null;
        }

        /// <summary>The per-prefab grip close (mean finger close of its fist row), or -1 for none.</summary>
        public static float GripCloseFor(string prefab)
        {
            FistSpec s = FistSpecFor(prefab);
            if (s == null || s.Finger == null || s.Finger.Length == 0) return -1f;
            float sum = 0f;
            foreach (float f in s.Finger) sum += f;
            return Mathf.Clamp01(sum / s.Finger.Length);
        }

        public static Vector2 GripSeatFor(string prefab)
        {
            Vector2 v;
            return prefab != null && GripSeatShip.TryGetValue(prefab, out v) ? v : Vector2.zero;
        }

        /// <summary>
        /// The head seat row of a body: the live dev row, then HeadFinal (when tried), then
        /// HeadSeats. Within a table the exact key wins, then the longest "prefix*" key.
        /// </summary>
        public static HeadRow HeadRowFor(string prefab)
        {
            if (prefab == null) return HeadRow.None;
            HeadRow r;
            if (RowIn(HeadLive, prefab, out r)) return r;
            if (HeadFinalTry && RowIn(HeadFinal, prefab, out r)) return r;
            if (RowIn(HeadSeats, prefab, out r)) return r;
            return HeadRow.None;
        }

        static bool RowIn(Dictionary<string, HeadRow> table, string prefab, out HeadRow row)
        {
            if (table.TryGetValue(prefab, out row)) return true;
            int best = -1;
            foreach (KeyValuePair<string, HeadRow> kv in table)
            {
                if (!kv.Key.EndsWith("*", StringComparison.Ordinal)) continue;
                string pre = kv.Key.Substring(0, kv.Key.Length - 1);
                if (pre.Length > best && prefab.StartsWith(pre, StringComparison.Ordinal)) { best = pre.Length; row = kv.Value; }
            }
            return best >= 0;
        }

        /// <summary>The wrap mode for a worn item: a circlet never wraps, other items keep the mode.</summary>
        public static int HelmWrapEffective(int mode, int itemHash)
        {
            if (itemHash == 0) return mode;
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
            if (item != null) return item.name.Contains("Circlet") ? (int)WrapMode.Off : mode;
            foreach (string id in FefGearModels.Slots.Keys)
                if (id.Contains("Circlet") && ("FEF_SRD_" + id).GetStableHashCode() == itemHash) return (int)WrapMode.Off;
            return mode;
        }

        /// <summary>The coherence group of a bone: torso, head, or a side's arm, hand, leg or foot.</summary>
        public static string GfGroup(string bone)
        {
            if (bone == null) return null;
            string side = bone.StartsWith("Left", StringComparison.Ordinal) ? "left" : bone.StartsWith("Right", StringComparison.Ordinal) ? "right" : "";
            if (bone.Contains("Hand")) return side + "hand";
            if (bone.Contains("Foot") || bone.Contains("Toe")) return side + "foot";
            if (bone.Contains("Shoulder") || bone.Contains("Arm")) return side + "arm";
            if (bone.Contains("Leg")) return side + "leg";
            if (bone.Contains("Neck") || bone.Contains("Head")) return "head";
            return "torso";
        }

        /// <summary>The fit region of a body bone (torso, neck, head, arm, leg), or null for the rest.</summary>
        public static string GfRegion(string bone)
        {
            if (bone == null || bone.Contains("Hand") || bone.Contains("Foot") || bone.Contains("Toe")) return null;
            if (bone == "Hips" || bone.StartsWith("Spine", StringComparison.Ordinal)) return "torso";
            if (bone == "Neck") return "neck";
            if (bone == "Head") return "head";
            if (bone.Contains("Shoulder") || bone.Contains("Arm")) return "arm";
            if (bone.Contains("Leg")) return "leg";
            return null;
        }

        /// <summary>Is the bone the Head or under it (jaw, eyes, ears, hair)?</summary>
        static bool UnderHead(Transform t)
        {
            for (; t != null; t = t.parent) if (t.name == "Head") return true;
            return false;
        }

        public static bool UnderHeadBone(Transform t) { return UnderHead(t); }

        public static bool UnderOrIs(Transform t, Transform head)
        {
            for (; t != null; t = t.parent) if (t == head) return true;
            return false;
        }

        /// <summary>A local rotation mirrored across the YZ plane; the finger curl (x) is kept.</summary>
        public static Quaternion MirrorLocal(Quaternion q)
        {
            return new Quaternion(q.x, -q.y, -q.z, q.w);
        }

        /// <summary>
        /// A finger joint relaxed from its bind rotation by deg about the curl axis (local x), in
        /// the direction the joint bends; the direction is found once and kept in sign.
        /// </summary>
        public static Quaternion RelaxedJoint(Quaternion bind, Quaternion now, float deg, ref float sign)
        {
            if (sign == 0f)
            {
                Quaternion d = Quaternion.Inverse(bind) * now;
                d.ToAngleAxis(out float a, out Vector3 ax);
                sign = a * ax.x >= 0f ? 1f : -1f;
            }
            return bind * Quaternion.AngleAxis(sign * deg, Vector3.right);
        }

        /// <summary>Three decimals, invariant; NaN as n/a.</summary>
        public static string P3F(float f)
        {
            return float.IsNaN(f) ? "n/a" : f.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>Percentile of an unsorted list (sorts a copy); NaN when empty.</summary>
        public static float PctF(List<float> v, float p)
        {
            if (v == null || v.Count == 0) return float.NaN;
            var s = new List<float>(v);
            s.Sort();
            return Pct(s, p);
        }

        /// <summary>Has the helmet moved enough (or its settings changed) to rebuild the head hide?</summary>
        public static bool HeadHideNeedsBuild(string oldSig, Matrix4x4 oldRel, string sig, Matrix4x4 rel, out float dmm, out float ddeg)
        {
            dmm = ((Vector3)rel.GetColumn(3) - (Vector3)oldRel.GetColumn(3)).magnitude * 1000f;
            ddeg = Quaternion.Angle(oldRel.rotation, rel.rotation);
            if (oldSig != sig) return true;
            return dmm > HeadHideTolMm || ddeg > HeadHideTolDeg;
        }

        /// <summary>
        /// The nearest and farthest hit of the ray o + t d (t ≥ 0) on the first nT triangles of
        /// tv (three points each). A miss gives tNear = float.MaxValue and tFar = -1.
        /// </summary>
        public static void ShellRay(List<Vector3> tv, int nT, Vector3 o, Vector3 d, out float tNear, out float tFar)
        {
            tNear = float.MaxValue; tFar = -1f;
            for (int i = 0; i < nT && 3 * i + 2 < tv.Count; i++)
            {
                Vector3 a = tv[3 * i], e1 = tv[3 * i + 1] - a, e2 = tv[3 * i + 2] - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(d, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t < 0f) continue;
                if (t < tNear) tNear = t;
                if (t > tFar) tFar = t;
            }
        }
    }
}
