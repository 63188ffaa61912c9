using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Builds one twist helper per forearm: a child of the ForeArm at its origin, named
        /// FEF_ForeArmTwist_Left/Right. The forearm skin of every renderer bound to that ForeArm
        /// hands a share of its weight to the helper, growing from none at the elbow to all of it
        /// at the wrist, so the twist the helper takes spreads along the forearm.
        /// </summary>
        private void FaSetup()
        {
            m_faTried = true;
            m_fa = new List<FaArm>();
            FaDroppedWeights = 0;
            RaceModel.ForearmTwistProblem = "";
            SkinnedMeshRenderer body = RaceBodyRenderer();
            if (m_inst == null || body == null || body.sharedMesh == null)
            {
                RaceModel.ForearmTwistProblem = "no race body";
                return;
            }
            Transform[] bones = body.bones;
            Matrix4x4[] bp = body.sharedMesh.bindposes;
            foreach (string side in new[] { "Left", "Right" })
            {
                int fi = Array.FindIndex(bones, b => b != null && b.name == side + "ForeArm");
                int hi = Array.FindIndex(bones, b => b != null && b.name == side + "Hand");
                if (fi < 0 || hi < 0)
                {
                    RaceModel.ForearmTwistProblem = "no " + side + "ForeArm/" + side + "Hand bone";
                    continue;
                }
                Transform fore = bones[fi];
                // The bind local rotation: the parent's bind pose times the forearm's inverse bind
                // pose. Without the parent in the skin the current local rotation stands in.
                int pi = Array.IndexOf(bones, fore.parent);
                Quaternion qb = pi >= 0 && pi < bp.Length && fi < bp.Length
                    ? (bp[pi] * bp[fi].inverse).rotation : fore.localRotation;
                Transform helper = new GameObject("FEF_ForeArmTwist_" + side).transform;
                helper.SetParent(fore, false);
                m_fa.Add(new FaArm { Side = side, R = body, Fore = fore, Hand = bones[hi], Helper = helper, Qb = qb });
            }
            foreach (SkinnedMeshRenderer r in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (FaArm a in m_fa)
                    FaSkin(r, a);
        }

        // Moves the elbow-to-wrist share of r's ForeArm weight onto the arm's helper. A vertex
        // already holding four influences loses its smallest one (counted in FaDroppedWeights).
        private void FaSkin(SkinnedMeshRenderer r, FaArm a)
        {
            Mesh m = r != null ? r.sharedMesh : null;
            if (m == null || !m.isReadable) return;
            Transform[] bones = r.bones;
            Matrix4x4[] bp = m.bindposes;
            BoneWeight[] w = m.boneWeights;
            int fi = Array.IndexOf(bones, a.Fore);
            int hi = Array.IndexOf(bones, a.Hand);
            // A mesh whose bind poses already outnumber its bones carries slots this renderer
            // cannot fill, so it is left as it is.
            if (fi < 0 || bp.Length != bones.Length || w.Length != m.vertexCount) return;
            Vector3 elbow = bp[fi].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 wrist = hi >= 0 ? bp[hi].inverse.MultiplyPoint3x4(Vector3.zero)
                : bp[fi].inverse.MultiplyPoint3x4(a.Hand.localPosition);
            Vector3 span = wrist - elbow;
            if (span.sqrMagnitude < 1e-10f) return;
            Vector3[] v = m.vertices;
            int nh = bones.Length;
            bool any = false;
            var inf = new List<KeyValuePair<int, float>>(5);
            for (int i = 0; i < w.Length; i++)
            {
                BoneWeight b = w[i];
                inf.Clear();
                if (b.weight0 > 0f) inf.Add(new KeyValuePair<int, float>(b.boneIndex0, b.weight0));
                if (b.weight1 > 0f) inf.Add(new KeyValuePair<int, float>(b.boneIndex1, b.weight1));
                if (b.weight2 > 0f) inf.Add(new KeyValuePair<int, float>(b.boneIndex2, b.weight2));
                if (b.weight3 > 0f) inf.Add(new KeyValuePair<int, float>(b.boneIndex3, b.weight3));
                int k = inf.FindIndex(x => x.Key == fi);
                if (k < 0) continue;
                float t = Mathf.Clamp01(Vector3.Dot(v[i] - elbow, span) / span.sqrMagnitude);
                if (t <= 0f) continue;
                float wf = inf[k].Value;
                inf[k] = new KeyValuePair<int, float>(fi, wf * (1f - t));
                inf.Add(new KeyValuePair<int, float>(nh, wf * t));
                inf.RemoveAll(x => x.Value <= 0f);
                inf.Sort((x, y) => y.Value.CompareTo(x.Value));
                if (inf.Count > 4) { FaDroppedWeights += inf.Count - 4; inf.RemoveRange(4, inf.Count - 4); }
                float sum = 0f;
                foreach (var x in inf) sum += x.Value;
                var nb = new BoneWeight();
                for (int s = 0; s < inf.Count; s++)
                {
                    float ws = inf[s].Value / sum;
                    if (s == 0) { nb.boneIndex0 = inf[s].Key; nb.weight0 = ws; }
                    else if (s == 1) { nb.boneIndex1 = inf[s].Key; nb.weight1 = ws; }
                    else if (s == 2) { nb.boneIndex2 = inf[s].Key; nb.weight2 = ws; }
                    else { nb.boneIndex3 = inf[s].Key; nb.weight3 = ws; }
                }
                w[i] = nb;
                any = true;
            }
            if (!any) return;
            // The helper sits at the forearm's origin with no turn of its own, so it binds with the
            // forearm's bind pose.
            var bp2 = new Matrix4x4[nh + 1];
            var bones2 = new Transform[nh + 1];
            Array.Copy(bp, bp2, nh);
            Array.Copy(bones, bones2, nh);
            bp2[nh] = bp[fi];
            bones2[nh] = a.Helper;
            m.bindposes = bp2;
            m.boneWeights = w;
            r.bones = bones2;
        }

        /// <summary>
        /// The twist part of q about the unit axis, and its signed angle in degrees (-180..180).
        /// q = swing * twist, where the twist turns about the axis and the swing moves the axis.
        /// </summary>
        private static Quaternion FaTwistOf(Quaternion q, Vector3 axis, out float deg)
        {
            q = FaCanon(q);
            float d = q.x * axis.x + q.y * axis.y + q.z * axis.z;
            Vector3 p = axis * d;
            var twist = new Quaternion(p.x, p.y, p.z, q.w);
            float len = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            deg = 2f * Mathf.Atan2(d, q.w) * Mathf.Rad2Deg;
            if (len < 1e-9f)
            {
                // A half turn of pure swing has no twist part.
                deg = 0f;
                return Quaternion.identity;
            }
            return new Quaternion(twist.x / len, twist.y / len, twist.z / len, twist.w / len);
        }

        /// <summary>The same rotation with w >= 0, so q and -q give one angle.</summary>
        private static Quaternion FaCanon(Quaternion q)
        {
            return q.w < 0f ? new Quaternion(-q.x, -q.y, -q.z, -q.w) : q;
        }
    }
}
