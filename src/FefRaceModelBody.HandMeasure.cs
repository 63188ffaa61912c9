using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        Vector2 MeasureHand(HandSide h, string side)
        {
            // defaults: the robust values
            Vector2 result = new Vector2(0.008f, 0.014f);
            SkinnedMeshRenderer skin = GripHost != null ? GripHost.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (skin == null || skin.sharedMesh == null || !skin.sharedMesh.isReadable) return result;
            Transform[] bones = skin.bones;
            Matrix4x4[] binds = skin.sharedMesh.bindposes;
            Func<Transform, int> idx = t => t == null ? -1 : Array.IndexOf(bones, t);
            int hi = idx(h.Hand), f1 = idx(h.F[3]), f2 = idx(h.F[4]), kn = idx(h.F[GaNA]);
            // If any of the four bones is absent from the skin's bone list, the defaults are
            // returned unchanged.
            if (hi < 0 || f1 < 0 || f2 < 0 || kn < 0) return result;
            // The inverse bind pose maps mesh space into bone space, so its translation column is
            // the bone's origin in mesh space.
            Func<int, Vector3> bind = i => (Vector3)(binds[i].inverse.GetColumn(3)); // bone pose at bind (rest) time, model space
            // the small-finger check: if the ring metacarpal heads the same way
            // as the pinky's, the hand's phalanx hierarchy is the reduced kind
            // (everything translated along the vein) and there is no separate
            // knuckle joint
            int pinkyMC = idx(h.F[9]), ringMC = idx(h.F[6]);
            bool noKnuckles = pinkyMC >= 0 && ringMC >= 0 && PinkyCopiesRing(bind(ringMC), bind(pinkyMC), bind(kn));
            // hand center: centroid of the bones that share the hand region; when
            // the small finger has no metacarpal of its own, its first phalanx is
            // what belongs there instead of the base joint
            Vector3 center = Vector3.zero;
            int n = 0;
            // This reads F[3], F[6], F[9] and F[12], or stops before F[12] when noKnuckles is set.
            // F[3] is f1, which was checked above, so n is at least 1 and the division below is
            // defined.
            for (int fi = 1; fi < (noKnuckles ? 4 : 5); fi++)
            {
                int bi = idx(h.F[fi * 3]);
                if (bi < 0) continue;
                center += bind(bi); n++;
            }
            center /= n;
            Vector3 wrist = bind(hi);
            Vector3 towardFingers = (center - wrist).normalized;
            Vector3 acrossFists = (bind(f1) - bind(kn)).normalized;
            Vector3 normal = Vector3.Cross(towardFingers, acrossFists).normalized;
            // left hand points the other way in Valheim's hierarchy, so "above
            // the back of the hand" is on the opposite side of the plane
            if (side == "Left") normal = -normal;
            float palmLen = (center - wrist).magnitude;
            // index finger exists in both hand kinds; its first phalanx is the
            // hand's hinge bone either way
            Vector3 metaAt = bind(f1);
            Vector3 phalDir = (bind(f2) - metaAt).normalized;
            float phalLen = (bind(f2) - metaAt).magnitude;
            float stripeLen = (bind(f1) - bind(kn)).magnitude;
            List<float> fingerRad = new List<float>();
            List<float> palmRad = new List<float>();
            Vector3[] verts = skin.sharedMesh.vertices;
            BoneWeight[] tw = skin.sharedMesh.boneWeights;
            for (int vi = 0; vi < verts.Length && vi < tw.Length; vi++)
            {
                BoneWeight wdef = tw[vi];
                int b0 = wdef.boneIndex0;
                // Only vertices that are at least half owned by their first bone slot are counted.
                // Blended seam vertices would skew the radii.
                if (wdef.weight0 < 0.5f) continue;
                if (b0 == f1)
                {
                    // off to the side of index1's own axis, in the hinge joint's
                    // span: a finger half, not the end of the row it's in
                    Vector3 rel = verts[vi] - metaAt;
                    float along = Vector3.Dot(rel, phalDir);
                    // Only the middle 60% of the phalanx is kept. For example, with phalLen 0.04
                    // the accepted span is 0.008 to 0.032, which keeps both joints out.
                    if (along <= 0.2f * phalLen || along >= 0.8f * phalLen) continue;
                    fingerRad.Add((rel - phalDir * along).magnitude);
                }
                else if (b0 == hi)
                {
                    Vector3 rel = verts[vi] - wrist;
                    if (Vector3.Dot(rel, towardFingers) <= 0.55f * palmLen) continue; // wrist region, not palm
                    float across = Vector3.Dot(verts[vi] - bind(kn), acrossFists);
                    if (across < 0f || across > stripeLen) continue; // past the knuckle row
                    float above = Vector3.Dot(verts[vi] - center, normal);
                    if (above > 0f) palmRad.Add(above);
                }
            }
            // Scale is treated as uniform, and only the x component is read.
            float skinScale = skin.transform.lossyScale.x;
            if (fingerRad.Count >= 3)
            {
                fingerRad.Sort();
                // This takes the median, so a few stray vertices can't move it. With 6 samples it
                // is the upper middle one, at index 3.
                result.x = fingerRad[fingerRad.Count / 2] * skinScale;
            }
            // the bar's own length is the bridge between the fists; an outlier
            // vertex must never widen it past that
            result.x = Mathf.Min(result.x, stripeLen * skinScale / 8f);
            if (palmRad.Count >= 3)
            {
                palmRad.Sort();
                result.y = palmRad[palmRad.Count / 2] * skinScale;
            }
            Jotunn.Logger.LogInfo($"RaceModel grip hinge {side}: index first phalanx {phalLen * skinScale * 1000f:0.0} mm, palm length {palmLen * skinScale * 1000f:0.0} mm, knuckle row {stripeLen * skinScale * 1000f:0.0} mm");
            Jotunn.Logger.LogInfo($"RaceModel grip hinge {side}: finger half thickness {result.x * 1000f:0.0} mm ({fingerRad.Count} verts), palm half thickness {result.y * 1000f:0.0} mm ({palmRad.Count} verts)");
            return result;
        }

        /// <summary>
        /// This returns the median distance from the axis line of the visible mesh vertices in a
        /// slice across the axis at 'at'. With fewer than 4 vertices it returns 'fallback'
        /// unclamped. Otherwise the result lies in 0.005..0.05. 'axis' must be unit length for the
        /// slice test to measure distance.
        /// </summary>
        static float GripRadiusAt(GameObject inst, Vector3 c, Vector3 axis, Vector3 at, float fallback)
        {
            List<float> rads = new List<float>();
            float axAt = Vector3.Dot(at - c, axis);
            foreach (var f in inst.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f == null || f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
                var mr = f.GetComponent<MeshRenderer>();
                if (mr != null && !mr.enabled) continue;
                Vector3[] v = f.sharedMesh.vertices;
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 p = f.transform.TransformPoint(v[i]);
                    // the slice is a disc a finger-ish thick on the hinge's own axis
                    if (Mathf.Abs(Vector3.Dot(p - c, axis) - axAt) > 0.025f) continue;
                    rads.Add(LineDist(p, c, axis));
                }
            }
            if (rads.Count < 4) return fallback;
            rads.Sort();
            return Mathf.Clamp(rads[rads.Count / 2], 0.005f, 0.05f);
        }

        // A vertex weighted to bones of more than one finger is given wholly to
        // the finger holding most of its weight, so the fingers move
        // independently. Done once per mesh.
        void CleanFingerWeights()
        {
            SkinnedMeshRenderer skin = GripHost != null ? GripHost.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (skin == null || skin.sharedMesh == null || !skin.sharedMesh.isReadable) return;
            // A mesh this method already replaced is not copied again.
            if (m_ghCleanMesh != null && skin.sharedMesh == m_ghCleanMesh) return;
            Transform[] bones = skin.bones;
            int[] fingerOf = new int[bones.Length];
            for (int bi = 0; bi < bones.Length; bi++)
            {
                fingerOf[bi] = -1;
                if (bones[bi] == null) continue;
                string bn = bones[bi].name;
                for (int f = 0; f < FistFingers.Length; f++)
                    if (bn.Contains("Hand" + FistFingers[f])) fingerOf[bi] = (bn.StartsWith("Left") ? 5 : 0) + f;
            }
            // The edit goes on a copy, so the shared asset keeps its weights.
            Mesh clean = UnityEngine.Object.Instantiate(skin.sharedMesh);
            BoneWeight[] wa = clean.boneWeights;
            int fixes = 0;
            float[] fw = new float[10];
            for (int v = 0; v < wa.Length; v++)
            {
                BoneWeight w = wa[v];
                int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                float[] wt = { w.weight0, w.weight1, w.weight2, w.weight3 };
                Array.Clear(fw, 0, fw.Length);
                int distinct = 0;
                for (int k = 0; k < 4; k++)
                {
                    if (wt[k] <= 0f || idx[k] < 0 || idx[k] >= fingerOf.Length || fingerOf[idx[k]] < 0) continue;
                    // A finger slot counts toward 'distinct' only on its first positive weight.
                    if (fw[fingerOf[idx[k]]] == 0f) distinct++;
                    fw[fingerOf[idx[k]]] += wt[k];
                }
                if (distinct < 2) continue;
                int best = -1;
                // On a tie, the lower slot wins.
                for (int f = 0; f < fw.Length; f++) if (best < 0 || fw[f] > fw[best]) best = f;
                float kept = 0f;
                for (int k = 0; k < 4; k++)
                {
                    // Weights on non-finger bones are kept, and the losing fingers are zeroed. For
                    // example, 0.5 on finger A, 0.3 on finger B and 0.2 on the hand becomes 0.714
                    // on A and 0.286 on the hand.
                    if (idx[k] >= 0 && idx[k] < fingerOf.Length && fingerOf[idx[k]] >= 0 && fingerOf[idx[k]] != best)
                        wt[k] = 0f;
                    kept += wt[k];
                }
                if (kept <= 1e-6f) continue; // vertex was a stray blend piece only
                w.weight0 = wt[0] / kept; w.weight1 = wt[1] / kept; w.weight2 = wt[2] / kept; w.weight3 = wt[3] / kept;
                wa[v] = w;
                fixes++;
            }
            clean.boneWeights = wa;
            skin.sharedMesh = clean;
            m_ghCleanMesh = clean;
            Jotunn.Logger.LogInfo($"RaceModel grip hinge: {fixes} finger vertices were shared between fingers; each now follows one finger");
        }

        HandSide GripSide(RestState st, string side)
        {
            // each finger's three phalanges, base to tip, in FistFingers order
            Transform[] f = new Transform[15];
            int k = 0;
            foreach (string fg in FistFingers)
                for (int j = 1; j <= 3; j++, k++)
                    f[k] = Array.Find(st.Bones, t => t != null && t.name == side + "Hand" + fg + j);
            return MakeSide(st, side, f);
        }

        static float SegLineDist(Vector3 p0, Vector3 p1, Vector3 c, Vector3 axis)
        {
            float d = float.MaxValue;
            // This is approximate: it checks five evenly spaced points, ends included.
            for (int s = 0; s <= 4; s++) d = Mathf.Min(d, LineDist(Vector3.Lerp(p0, p1, s / 4f), c, axis));
            return d;
        }

        static float SegSegDist(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1)
        {
            float d = float.MaxValue;
            // This is approximate: it checks 5×5 sample pairs along the two segments.
            for (int s = 0; s <= 4; s++)
                for (int t = 0; t <= 4; t++)
                    d = Mathf.Min(d, (Vector3.Lerp(a0, a1, s / 4f) - Vector3.Lerp(b0, b1, t / 4f)).magnitude);
            return d;
        }
    }
}
