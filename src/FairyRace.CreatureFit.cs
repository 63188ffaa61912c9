using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // Bind-pose matrices and skin points of a creature model, keyed by bone; aliases map one bone name onto another.
    public class CreatureFit
    {
        public readonly Dictionary<string, Matrix4x4> Bind = new Dictionary<string, Matrix4x4>(); // canonical → bind matrix
        public readonly Dictionary<string, List<Vector3>> Pts = new Dictionary<string, List<Vector3>>(); // skin points by influencing bone
        public readonly List<Vector3> All = new List<Vector3>();
        public readonly List<string> Chain = new List<string>();
        public string Info = "";

        /// <summary>
        /// Shared empty result for unknown bones; callers must not add to it, or every missing bone
        /// would appear to have those points.
        /// </summary>
        private static readonly List<Vector3> s_none = new List<Vector3>();

        public bool Has(string k) { return Bind.ContainsKey(k); }

        public Vector3 P(string k)
        {
            Matrix4x4 m; return Bind.TryGetValue(k, out m) ? (Vector3)m.GetColumn(3) : Vector3.zero;
        }

        public Vector3 P(string k, Vector3 fallback)
        {
            Matrix4x4 m; return Bind.TryGetValue(k, out m) ? (Vector3)m.GetColumn(3) : fallback;
        }

        public List<Vector3> Of(string k)
        {
            List<Vector3> l; return Pts.TryGetValue(k, out l) ? l : s_none;
        }

        public void SetBone(string k, Matrix4x4 bind)
        {
            Bind[k] = bind;
            if (!Pts.ContainsKey(k)) Pts[k] = new List<Vector3>();
        }

        public void Alias(string k, string to)
        {
            if (!Bind.ContainsKey(to)) return;
            Bind[k] = Bind[to];
            // The alias shares the target's point list rather than copying it, so points added
            // under either name land in both, and Torso dedupes by list identity for this reason.
            Pts[k] = Pts[to];
        }

        public void Add(string k, Vector3 p)
        {
            List<Vector3> l; if (!Pts.TryGetValue(k, out l)) Pts[k] = l = new List<Vector3>();
            l.Add(p); All.Add(p);
        }

        public List<Vector3> Torso()
        {
            var r = new List<Vector3>();
            // Lists are tracked by reference so spine names aliased to the same bone contribute
            // their points only once.
            var seen = new HashSet<List<Vector3>>();
            foreach (string k in Chain)
                if (k.StartsWith("Spine_") && seen.Add(Of(k))) r.AddRange(Of(k));
            // Chest points are added only when the spine gave fewer than 30, and skipped if Chest
            // aliases a spine list already taken.
            if (r.Count < 30 && seen.Add(Of("Chest"))) r.AddRange(Of("Chest"));
            return r;
        }

        // Highest skin point; without skin points, just above the head bone.
        public float Top
        {
            get
            {
                float t = float.MinValue;
                foreach (Vector3 p in All) if (p.y > t) t = p.y;
                // Without skin points, t would still be float.MinValue, so the head bone height
                // plus 0.3 is used instead, and a missing head gives 0.3.
                return All.Count > 0 ? t : P("Head").y + 0.3f;
            }
        }
    }

    // One body-part mesh of a creature, kept in bind space by bone.
    public class CreaturePiece
    {
        public string Bone, Name;
        public readonly GearMesh Mesh = new GearMesh();
    }

    // One body-part fire: a volume of points in a bone's frame, at a rate.
    public class FireSpec
    {
        public string Bone, Kind = "flame";
        public Vector3 C, Box, Fwd = Vector3.forward; // bone-frame centre / torso box / flame axis
        public float Rate, Life = 0.6f, Size, Light, Rise = 0.4f;
    }

    // Skin extent for the bone rings: an axis-aligned box by centre and half-extent.
    public struct FitBlob
    {
        public Vector3 C, H; public int N;
        public Vector3 Min { get { return C - H; } }
        public Vector3 Max { get { return C + H; } }
        /// <summary>
        /// Mean half-extent, e.g. H = (0.2, 0.4, 0.3) gives R = 0.3.
        /// </summary>
        public float R { get { return (H.x + H.y + H.z) / 3f; } }
    }
}
