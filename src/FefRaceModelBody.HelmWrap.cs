using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// The helmet wrap: every helmet vertex keeps its clearance over the vanilla skull but is
        /// laid over the race skull, at least RaceModel.HelmWrapGap off it; below the skull centre
        /// the wrap fades out from m_wrapDropNow of the head's height. Mesh-filter pieces get a
        /// fitted copy (kept in m_rigid); the skinned parts in m_wrapSmrs are changed in place
        /// (their originals kept in m_rigidSmr). With the open face (m_wrapOpenNow) the skinned
        /// parts' triangles over the face are left out.
        /// </summary>
        private void FitHelmetWrap(GameObject helm, Transform socket, MeshFilter[] filters)
        {
            if (!GfHeadMaps())
            {
                RaceModel.LastHelm = "helmwrap " + helm.name + ": no head map (vanilla or race head not readable), socket fit kept";
                return;
            }
            Transform headBone = m_body.bones.FirstOrDefault(t => t != null && t.name == "Head");
            if (headBone == null) return;
            int home = m_homes.FindIndex(h => h.T == socket);
            // As in the ray fit: the socket goes back to its home pose so the wrapped mesh replaces
            // the socket fit instead of stacking on it.
            if (home >= 0 && !m_helmFitSet)
            {
                m_helmFitPos = socket.localPosition;
                m_helmFitScale = socket.localScale;
                m_helmFitSet = true;
                socket.localPosition = m_homes[home].Pos;
                socket.localScale = m_homes[home].Scale;
            }
            float unit = Mathf.Max(1e-6f, headBone.lossyScale.x);
            float gap = RaceModel.HelmWrapGap / unit;
            GfHead van = m_headVan, race = m_headRace;
            Vector3 fwd = headBone.InverseTransformDirection(transform.forward);
            fwd = (fwd - Vector3.Dot(fwd, van.Axis) * van.Axis).normalized;
            int moved = 0, left = 0, pieces = 0, skinned = 0;

            Vector3 Wrap(Vector3 p)
            {
                Vector3 d = p - van.C;
                float dist = d.magnitude;
                if (dist < 1e-7f) return p;
                Vector3 dir = d / dist;
                float rv = GfHeadSample(van, dir), rr = GfHeadSample(race, dir);
                if (float.IsNaN(rv) || float.IsNaN(rr)) return p;
                Vector3 onRace = race.C + dir * (rr + Mathf.Max(dist - rv, gap));
                float h = Vector3.Dot(d, van.Axis) / Mathf.Max(1e-6f, van.H);
                float w = 1f - Mathf.Clamp01((-m_wrapDropNow - h) / 0.25f);
                if (w > 0f) moved++;
                return Vector3.Lerp(p, onRace, w);
            }

            // Over the face: a triangle whose middle lies in front, between the brow and the chin.
            bool Face(Vector3 c)
            {
                Vector3 d = c - race.C;
                if (d.sqrMagnitude < 1e-12f) return false;
                d.Normalize();
                float lat = Mathf.Acos(Mathf.Clamp(Vector3.Dot(d, van.Axis), -1f, 1f)) * Mathf.Rad2Deg;
                return lat > 55f && lat < 135f && Vector3.Dot(d, fwd) > Mathf.Cos(50f * Mathf.Deg2Rad);
            }

            foreach (MeshFilter piece in filters)
            {
                if (m_rigid.ContainsKey(piece) || !piece.sharedMesh.isReadable) continue;
                Mesh original = piece.sharedMesh;
                Matrix4x4 toHead = headBone.worldToLocalMatrix * piece.transform.localToWorldMatrix;
                Matrix4x4 fromHead = toHead.inverse;
                Vector3[] v = original.vertices;
                for (int i = 0; i < v.Length; i++) v[i] = fromHead.MultiplyPoint3x4(Wrap(toHead.MultiplyPoint3x4(v[i])));
                Mesh fitted = Instantiate(original);
                fitted.name = original.name + "_wrap";
                fitted.vertices = v;
                fitted.RecalculateBounds();
                piece.sharedMesh = fitted;
                m_rigid[piece] = new KeyValuePair<Mesh, Mesh>(original, fitted);
                pieces++;
            }
            foreach (SkinnedMeshRenderer s in m_wrapSmrs ?? new SkinnedMeshRenderer[0])
            {
                Mesh mesh = s != null ? s.sharedMesh : null;
                if (mesh == null || !mesh.isReadable || m_rigidSmr.ContainsKey(s)) continue;
                Transform[] bones = s.bones;
                Matrix4x4[] bp = mesh.bindposes;
                int hi = System.Array.IndexOf(bones, headBone);
                BoneWeight[] bw = mesh.boneWeights;
                if (hi < 0 || hi >= bp.Length || bw.Length != mesh.vertexCount) continue;
                var save = new SmrSave { V = mesh.vertices, T = new int[mesh.subMeshCount][] };
                for (int sm = 0; sm < mesh.subMeshCount; sm++) save.T[sm] = mesh.GetTriangles(sm);
                var under = new bool[bones.Length];
                for (int b = 0; b < bones.Length; b++) under[b] = bones[b] != null && RaceModel.UnderOrIs(bones[b], headBone);
                Vector3[] v = (Vector3[])save.V.Clone();
                var q = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    q[i] = bp[hi].MultiplyPoint3x4(v[i]);
                    if (bw[i].boneIndex0 < under.Length && under[bw[i].boneIndex0])
                        v[i] = bp[hi].inverse.MultiplyPoint3x4(Wrap(q[i]));
                }
                mesh.vertices = v;
                if (m_wrapOpenNow)
                    for (int sm = 0; sm < save.T.Length; sm++)
                    {
                        var keep = new List<int>(save.T[sm].Length);
                        int[] t = save.T[sm];
                        for (int k = 0; k + 2 < t.Length; k += 3)
                        {
                            if (Face((q[t[k]] + q[t[k + 1]] + q[t[k + 2]]) / 3f)) { left++; continue; }
                            keep.Add(t[k]); keep.Add(t[k + 1]); keep.Add(t[k + 2]);
                        }
                        mesh.SetTriangles(keep, sm);
                    }
                mesh.RecalculateBounds();
                m_rigidSmr[s] = save;
                skinned++;
            }
            // Nothing readable to wrap: the last report stands, and nothing is logged again.
            if (pieces + skinned == 0) return;
            RaceModel.LastHelm = "helmwrap " + (m_race ?? "?") + " " + helm.name + ": " + pieces + " pieces, " + skinned + " skinned parts, "
                + moved + " vertices wrapped (gap " + (RaceModel.HelmWrapGap * 100f).ToString("0.0", CultureInfo.InvariantCulture)
                + " cm, drop " + m_wrapDropNow.ToString("0.00", CultureInfo.InvariantCulture) + (m_wrapOpenNow ? ", open face" : "")
                + "), faces left out " + left;
            RaceModel.GfRayLog.Add(RaceModel.LastHelm);
            Logger.LogInfo("RaceModel " + RaceModel.LastHelm);
        }
    }
}
