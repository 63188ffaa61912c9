using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Point-cloud helpers of the dev command that hangs a part's points in a hand (auhand in
    /// FefDevLoop): the race body, the hand bones and the beard line of the body's head.
    /// </summary>
    public static class FefRaceModel
    {
        /// <summary>The player's race body component while it shows a race body, else null.</summary>
        public static FefRaceModelBody SetupFor(Player p)
        {
            FefRaceModelBody b = p != null ? p.GetComponent<FefRaceModelBody>() : null;
            return b != null && b.RaceBodyRenderer() != null ? b : null;
        }

        /// <summary>The body's hand bone, 0 the left and 1 the right; the body itself without one.</summary>
        public static Transform BeardParentFor(SkinnedMeshRenderer body, int hand)
        {
            string name = hand == 0 ? "LeftHand" : "RightHand";
            Transform t = System.Array.Find(body.bones, b => b != null && b.name == name);
            return t != null ? t : body.transform;
        }

        /// <summary>
        /// The point t (0..1) along the beard line in world space: from the Head bone down past the
        /// Neck by reach of their distance, held out in front by depth.
        /// </summary>
        public static Vector3 BeardPoint(SkinnedMeshRenderer body, float t, float depth, float reach)
        {
            Transform head = System.Array.Find(body.bones, b => b != null && b.name == "Head");
            Transform neck = System.Array.Find(body.bones, b => b != null && b.name == "Neck");
            if (head == null) return body.transform.position;
            Vector3 a = head.position;
            Vector3 b2 = neck != null ? a + (neck.position - a) * (1f + reach) : a - body.transform.up * reach;
            return Vector3.Lerp(a, b2, t) + body.transform.forward * depth;
        }

        /// <summary>
        /// Marks each point with a named empty under one new object (under root when given) and
        /// adds a line per point to lines. Returns the new object.
        /// </summary>
        public static GameObject DumpParts(Transform root, List<Vector3> pts, List<string> names, List<string> lines)
        {
            var go = new GameObject("FEF_DumpParts");
            if (root != null) go.transform.SetParent(root, false);
            for (int i = 0; i < pts.Count; i++)
            {
                string n = i < names.Count ? names[i] : "point" + i;
                var m = new GameObject(n);
                m.transform.SetParent(go.transform, false);
                m.transform.localPosition = pts[i];
                lines.Add(n + " " + pts[i].ToString("F4"));
            }
            return go;
        }

        /// <summary>Up to n of the points picked at random without repeats, the same for the same seed.</summary>
        public static List<Vector3> PickRandom(List<Vector3> pts, int n, int seed)
        {
            var rnd = new System.Random(seed);
            var idx = new List<int>();
            for (int i = 0; i < pts.Count; i++) idx.Add(i);
            var o = new List<Vector3>();
            for (int k = 0; k < n && idx.Count > 0; k++)
            {
                int j = rnd.Next(idx.Count);
                o.Add(pts[idx[j]]);
                idx[j] = idx[idx.Count - 1];
                idx.RemoveAt(idx.Count - 1);
            }
            return o;
        }
    }
}
