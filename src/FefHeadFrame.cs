/*
 * Measures a head for camera framing: Compute turns a chin-to-top height span into a framed
 * height, centre and camera distance, and the two mesh helpers place skinned vertices in world
 * space at the current pose through Skin and Acc. LowestHeadVertexY keeps vertices weighted mostly
 * to the head bone and reports the lowest. ForwardMassBottomY slices the space below the head into
 * BucketM bands, records how far forward each band reaches, and lets ForwardMassBuckets decide how
 * many leading bands count as one mass. The class holds no state beyond its constants.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// Helpers for framing a head in a camera shot: the framed height and distance for a
    /// chin-to-top span, and measurements of the skinned head mesh in world space.
    /// </summary>
    public static class FefHeadFrame
    {
        /// <summary>
        /// Within this class it is used only by ForwardMassBottomY, as the sideways half-width
        /// along rt within which a vertex is counted.
        /// </summary>
        public const float Margin = 0.15f;
        public const float ChinWeight = 0.02f;
        /// <summary>
        /// Twelve slices of 0.05 cover 0.6 below the head, the same depth ForwardMassBottomY cuts
        /// off at.
        /// </summary>
        public const float BucketM = 0.05f;
        public const int MaxBuckets = 12;

        public static void Compute(float chinY, float topY, float fov, float margin, float distFactor,
                                   out float centerY, out float dist, out float framedHeight)
        {
            // Swapping lets callers pass the two heights in either order.
            if (topY < chinY)
            {
                float swap = topY;
                topY = chinY;
                chinY = swap;
            }
            // The 0.01 floor keeps the distance above zero when chin and top coincide.
            float span = Mathf.Max(topY - chinY, 0.01f);
            framedHeight = span * (1f + 2f * margin);
            centerY = (chinY + topY) * 0.5f;
            float halfFov = fov * Mathf.Deg2Rad * 0.5f;
            // Example: span 0.3 and margin 0.15 give framedHeight 0.39; fov 60 gives a half angle
            // of 30°, tan ≈ 0.577, so dist ≈ 0.39 / 1.155 ≈ 0.34 times distFactor.
            dist = framedHeight / (2f * Mathf.Tan(halfFov)) * distFactor;
        }

        /// <summary>
        /// Lowest world height among vertices weighted to the head bone by at least minWeight,
        /// or NaN when none can be found.
        /// </summary>
        public static float LowestHeadVertexY(SkinnedMeshRenderer smr, Transform head, float minWeight = 0.5f)
        {
            var mesh = smr != null ? smr.sharedMesh : null;
            var bones = smr != null ? smr.bones : null;
            if (mesh == null || bones == null || head == null)
                return float.NaN;

            // Bone weights index into smr.bones, so the head must be one of the renderer's own
            // bones.
            int headIx = Array.IndexOf(bones, head);
            if (headIx < 0)
                return float.NaN;

            var weights = mesh.boneWeights;
            var verts = mesh.vertices;
            var bindposes = mesh.bindposes;
            // A mesh without per-vertex weights cannot be skinned, so it yields NaN.
            if (weights == null || weights.Length != verts.Length)
                return float.NaN;

            float lowest = float.PositiveInfinity;
            for (int v = 0; v < verts.Length; v++)
            {
                var bw = weights[v];
                // The head's weight is summed from whichever of the four slots name it.
                float onHead = 0f;
                if (bw.boneIndex0 == headIx) onHead += bw.weight0;
                if (bw.boneIndex1 == headIx) onHead += bw.weight1;
                if (bw.boneIndex2 == headIx) onHead += bw.weight2;
                if (bw.boneIndex3 == headIx) onHead += bw.weight3;
                if (onHead < minWeight)
                    continue;

                var pos = Skin(bones, bindposes, bw, verts[v]);
                if (pos.y < lowest)
                    lowest = pos.y;
            }
            // Lowest stays infinite only when no vertex reached minWeight.
            return float.IsPositiveInfinity(lowest) ? float.NaN : lowest;
        }

        /// <summary>
        /// Number of leading buckets whose forward reach stays within 85% of the largest reach
        /// among the first three.
        /// </summary>
        public static int ForwardMassBuckets(float[] maxForward)
        {
            if (maxForward == null || maxForward.Length == 0)
                return 0;

            // Example: reaches [0.2, 0.18, 0.1] give top 0.2 and threshold 0.17, so the count is
            // 2.
            float top = 0f;
            for (int i = 0; i < Math.Min(3, maxForward.Length); i++)
                top = Math.Max(top, maxForward[i]);
            if (top <= 0f)
                return 0;

            int count = 0;
            // Counting stops at the first short band, so an empty band ends the run even if later
            // bands are full.
            while (count < maxForward.Length && maxForward[count] >= 0.85f * top)
                count++;
            return count;
        }

        /// <summary>
        /// World height where the mass in front of the head ends below it, measured in
        /// BucketM slices down from the head, or NaN when nothing lies in front.
        /// </summary>
        public static float ForwardMassBottomY(SkinnedMeshRenderer smr, Transform head, Vector3 fw, Vector3 rt)
        {
            var mesh = smr != null ? smr.sharedMesh : null;
            var bones = smr != null ? smr.bones : null;
            if (mesh == null || bones == null || head == null)
                return float.NaN;

            var weights = mesh.boneWeights;
            var verts = mesh.vertices;
            var bindposes = mesh.bindposes;
            if (weights == null || weights.Length != verts.Length)
                return float.NaN;

            var reach = new float[MaxBuckets];
            for (int v = 0; v < verts.Length; v++)
            {
                var rel = Skin(bones, bindposes, weights[v], verts[v]) - head.position;
                float ahead = Vector3.Dot(rel, fw);
                float side = Vector3.Dot(rel, rt);
                // A vertex counts only if it lies at least one bucket ahead, within Margin
                // sideways, and between head height and 0.6 below it.
                if (ahead < BucketM || Mathf.Abs(side) > Margin || rel.y > 0f || rel.y < -0.6f)
                    continue;

                // Example: rel.y −0.12 gives 2.4, band 2; exactly −0.6 would give 12, so the Min
                // keeps it in band 11.
                int bucket = Mathf.Min(MaxBuckets - 1, Mathf.FloorToInt(-rel.y / BucketM));
                if (ahead > reach[bucket])
                    reach[bucket] = ahead;
            }

            int filled = ForwardMassBuckets(reach);
            // Three filled bands place the bottom 0.15 below the head's height.
            return filled != 0 ? head.position.y - filled * BucketM : float.NaN;
        }

        /// <summary>
        /// Each bone's bindpose maps the vertex into bone space and the bone's localToWorldMatrix
        /// maps it to the world at the current pose; the weighted sum blends them.
        /// </summary>
        static Vector3 Skin(Transform[] bones, Matrix4x4[] bindposes, BoneWeight bw, Vector3 vertex)
        {
            var pos = Vector3.zero;
            Acc(ref pos, bones, bindposes, bw.boneIndex0, bw.weight0, vertex);
            Acc(ref pos, bones, bindposes, bw.boneIndex1, bw.weight1, vertex);
            Acc(ref pos, bones, bindposes, bw.boneIndex2, bw.weight2, vertex);
            Acc(ref pos, bones, bindposes, bw.boneIndex3, bw.weight3, vertex);
            return pos;
        }

        static void Acc(ref Vector3 pos, Transform[] bones, Matrix4x4[] bp, int bi, float w, Vector3 v)
        {
            // Zero weights and bone indices with no live transform add nothing.
            if (w <= 0f || bi < 0 || bi >= bones.Length || bones[bi] == null)
                return;
            pos += (bones[bi].localToWorldMatrix * bp[bi]).MultiplyPoint3x4(v) * w;
        }
    }
}
