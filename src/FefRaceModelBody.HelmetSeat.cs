/*
 * Moves the equipped helmet socket from the vanilla head onto the smaller race head. FitHelmetSeat
 * measures both heads in one shared reference frame and builds a pivot, pitch and scale transform
 * P that carries the vanilla head onto the race head. It re-expresses P between the two Head bones
 * and writes the socket's new world pose and scale. Good vanilla measurements are kept in static
 * fields shared by all instances and reused when the vanilla mesh is too small to measure.
 * s_lastSeatA is stored before HeadDiagHelmet runs, because that method reads it; HeadDiagText and
 * Slices only build log text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        // ---------------- head seat ------------------------------------------------
        // The race model's head is smaller than the vanilla one, so the helmet socket -
        // fitted at the vanilla head's size - hangs loose in it. Both heads are measured
        // in the same Visual-local frame, the race head is fitted onto the vanilla one
        // and the socket is carried from the vanilla Head bone onto the race Head bone.

        /// <returns>diagnostic line</returns>
        private string FitHelmetSeat(Transform socket, SkinnedMeshRenderer vanilla, SkinnedMeshRenderer race, string prefab)
        {
            // A null socket returns at once, before any cache, diagnostic or LastHeadSeat is
            // touched.
            if (socket == null)
            {
                return "none";
            }
            // Every measurement, pivot and P are expressed in this frame: the Visual transform
            // when it exists, else this component's own transform.
            Transform reference = m_vis != null && m_vis.m_visual != null ? m_vis.m_visual.transform : transform;
            // A and B map each renderer's mesh-local space into the reference frame, so that
            // vertices from both meshes can be compared.
            Matrix4x4 A = reference.worldToLocalMatrix * vanilla.transform.localToWorldMatrix;
            Matrix4x4 B = reference.worldToLocalMatrix * race.transform.localToWorldMatrix;
            // boneA and boneB are the Head bone poses in the reference frame; the out flags report
            // whether BoneToVisual could build them.
            Matrix4x4 boneA = BoneToVisual(vanilla, reference, "Head", out var okA);
            Matrix4x4 boneB = BoneToVisual(race, reference, "Head", out var okB);
            // These are the live Head transforms, matched by the exact name "Head"; they are used
            // at the end to carry the socket from one bone to the other.
            Transform headA = vanilla.bones.FirstOrDefault((Transform t) => t != null && t.name == "Head");
            Transform headB = race.bones.FirstOrDefault((Transform t) => t != null && t.name == "Head");
            if (!okA || !okB || headA == null || headB == null)
            {
                return "seat skipped (no Head bone/bind)";
            }
            // Each translation column is a head-bone origin in the reference frame; a FINAL row
            // later uses these origins directly as the pivots.
            Vector3 pivotA = boneA.GetColumn(3);
            Vector3 pivotB = boneB.GetColumn(3);
            // pivot each frame at its own head bone
            HeadSeatStat hvan, hrac;
            // The vanilla head is measured only when its mesh has more than 3000 vertices, and an
            // Ok result is cached. For a smaller mesh the cached value is used if it is Ok;
            // otherwise that smaller mesh is measured as a fallback.
            if (vanilla.sharedMesh != null && vanilla.sharedMesh.vertexCount > 3000)
            {
                hvan = RaceModel.MeasureHead(vanilla.sharedMesh, vanilla.bones, A, pivotA);
                if (hvan.Ok)
                {
                    s_vanillaRef = hvan;
                }
            }
            else
            {
                hvan = s_vanillaRef.Ok ? s_vanillaRef : RaceModel.MeasureHead(vanilla.sharedMesh, vanilla.bones, A, pivotA);
            }
            hrac = RaceModel.MeasureHead(race.sharedMesh, race.bones, B, pivotB);
            // LastHeadDiag is assigned here and appended to later, so it holds only this call's
            // text; a failing diagnostic is caught and cannot stop the seat.
            if (RaceModel.HeadDiag)
            {
                try
                {
                    RaceModel.LastHeadDiag = HeadDiagText(reference, vanilla);
                }
                catch (Exception de)
                {
                    RaceModel.LastHeadDiag = "diag failed: " + de.Message;
                }
            }
            // Both measurements must be Ok; otherwise the socket is left as it is.
            if (!hvan.Ok || !hrac.Ok)
            {
                return "seat skipped (vanilla " + hvan + "; race " + hrac + ")";
            }
            HeadRow r = RaceModel.HeadRowFor(prefab);
            // Mode 1 needs all four Cu and Fz values positive, so the ratios below never divide by
            // zero; in the other case sH and sD stay 0 and are not used.
            bool fit = RaceModel.HeadMode == 1 && hvan.Cu > 0f && hrac.Cu > 0f && hvan.Fz > 0f && hrac.Fz > 0f;
            float sH = fit ? hrac.Cu / hvan.Cu : 0f;
            float sD = fit ? hrac.Fz / hvan.Fz : 0f;
            // In mode 1, sH=0.8 with sD=0.7 gives sqrt(0.8*0.8)=0.8, and with sD=1.0 it gives
            // sqrt(0.8)≈0.894, so the depth ratio can only raise k. Otherwise, H and HalfD ratios
            // of 0.9 and 0.8 give sqrt(0.72)≈0.849; either result is then multiplied by
            // HeadClearance and the row's Scale.
            float k = (fit
                ? Mathf.Sqrt(sH * Mathf.Max(sD, sH))
                : Mathf.Sqrt(hrac.H / hvan.H * (hrac.HalfD / hvan.HalfD))) * RaceModel.HeadClearance * r.Scale;
            // A result of 5 becomes 4 and 0.2 becomes 0.3.
            k = Mathf.Clamp(k, 0.3f, 4f);
            // P will map the vanilla pivot px onto the race pivot py; the row's Mm, divided by
            // 1000, is added as an offset on the race side only.
            Vector3 px = new Vector3(hvan.Cx, hvan.CrownY, hvan.Cz);
            Vector3 py = new Vector3(hrac.Cx, hrac.CrownY, hrac.Cz) + r.Mm / 1000f;
            // Mode 1 swaps both heights for BoneY, and only the y part of the row offset is
            // re-added, because py.y is overwritten.
            if (fit)
            {
                px.y = hvan.BoneY;
                py.y = hrac.BoneY + r.Mm.y / 1000f;
            }
            // The pitch turns about the reference frame's x axis by r.Pitch degrees.
            Quaternion R = Quaternion.AngleAxis(r.Pitch, Vector3.right);
            Vector3 S = new Vector3(k, k, k);
            // mode 2: the race head's skull box fitted onto the vanilla skull box;
            // per-axis scale from the clamped x/z span ratios
            string tag = "";
            // Mode 2 replaces S, px, py, R and k only when both skull boxes are Ok; otherwise the
            // mode 0/1 values stay and the tag says "old fit".
            if (RaceModel.HeadMode == 2)
            {
                // The same caching rule as for MeasureHead applies, through s_vanillaSkull; the
                // vanilla skull is measured unmasked and the race skull with SkinMask.
                SkullStat sv;
                if (vanilla.sharedMesh != null && vanilla.sharedMesh.vertexCount > 3000)
                {
                    sv = RaceModel.MeasureSkull(vanilla.sharedMesh, vanilla.bones, A, null);
                    if (sv.Ok)
                    {
                        s_vanillaSkull = sv;
                    }
                }
                else
                {
                    sv = s_vanillaSkull.Ok ? s_vanillaSkull : RaceModel.MeasureSkull(vanilla.sharedMesh, vanilla.bones, A, null);
                }
                SkullStat sr = RaceModel.MeasureSkull(race.sharedMesh, race.bones, B, RaceModel.SkinMask(race, "race"));
                Logger.LogInfo("RaceModel skinmask " + prefab + ": " + RaceModel.LastSkinMask);
                // A failure anywhere in the face step only logs a warning, and sr keeps the
                // head-skull measurement.
                try
                {
                    // Unlike the head and skull, a small vanilla mesh takes the cached face as it
                    // is, even when that cached value is not Ok.
                    FaceStat ev = s_vanillaFace;
                    if (vanilla.sharedMesh != null && vanilla.sharedMesh.vertexCount > 3000)
                    {
                        ev = RaceModel.MeasureFace(vanilla.sharedMesh, vanilla.bones, A, null);
                        if (ev.Ok)
                        {
                            s_vanillaFace = ev;
                        }
                    }
                    FaceStat er = RaceModel.MeasureFace(race.sharedMesh, race.bones, B, RaceModel.SkinMaskAny(race, "race"));
                    SkullStat fs = RaceModel.FaceSkull(sv, ev, er);
                    RaceModel.LastFaceDiag = "face v " + ev + " | face r " + er + " | head skull v [" + sv + "] r [" + sr
                        + "] | face skull r [" + fs + "] on " + RaceModel.FaceSkullOn + " | mask " + RaceModel.LastSkinMask;
                    Logger.LogInfo("RaceModel facebox " + prefab + ": " + RaceModel.LastFaceDiag
                        + "\n  vprof" + ev.Prof + "\n  rprof" + er.Prof);
                    // The face-derived skull replaces sr only when FaceSkullOn is set and fs is
                    // Ok.
                    if (RaceModel.FaceSkullOn && fs.Ok)
                    {
                        sr = fs;
                    }
                }
                catch (Exception ef)
                {
                    Logger.LogWarning("RaceModel facebox failed: " + ef.Message);
                }
                RaceModel.LastSkullKr = sr; RaceModel.LastSkullKv = sv;
                try
                {
                    Logger.LogInfo("RaceModel hdiag " + prefab + " skull: " + RaceModel.SkullDiagText("race", race, B, sr)
                        + RaceModel.SkullDiagText("vanilla", vanilla, A, sv));
                }
                catch (Exception eg) { Logger.LogWarning("RaceModel hdiag skull failed: " + eg.Message); }
                // wR=0.6 and dR=1.0 give hM≈0.775; with cap 1.2 both are clamped into
                // 0.645..0.930, so wR becomes 0.645 and dR becomes 0.930.
                if (sv.Ok && sr.Ok)
                {
                    float wR = sr.HalfW / sv.HalfW;
                    float dR = sr.HalfD / sv.HalfD;
                    float hM = Mathf.Sqrt(wR * dR);
                    float cap = RaceModel.SkullSkew;
                    wR = Mathf.Clamp(wR, hM / cap, hM * cap);
                    dR = Mathf.Clamp(dR, hM / cap, hM * cap);
                    // yR is a weighted geometric mean: SkullYMix 0 gives wR, 1 gives dR and 0.5
                    // gives sqrt(0.645*0.930)≈0.775.
                    float yR = Mathf.Pow(wR, 1f - RaceModel.SkullYMix) * Mathf.Pow(dR, RaceModel.SkullYMix);
                    // A prefab listed in HeadLive always gets its row; any other prefab gets it
                    // only while SkullRows is on, and HeadRow.None otherwise.
                    HeadRow rw = RaceModel.SkullRows ? r : HeadRow.None;
                    HeadRow fin = RaceModel.HeadLive.ContainsKey(prefab) ? r : rw;
                    float kk = RaceModel.SkullClear * fin.Scale;
                    S = new Vector3(wR * kk, yR * kk, dR * kk);
                    // pivot: each skull box's centre at its crown
                    px = new Vector3(sv.Cx, sv.CrownY, sv.Cz);
                    py = new Vector3(sr.Cx, sr.CrownY, sr.Cz) + fin.Mm / 1000f;
                    R = Quaternion.AngleAxis(fin.Pitch, Vector3.right);
                    // k is kept as the y scale only for the log line.
                    k = yR * kk;
                    string facex = "front off; ";
                    // fz and rz keep the skull-centre depths from before any front measurement,
                    // for HelmetEnclose.
                    float fz = px.z, rz = py.z;
                    if (RaceModel.SkullFront)
                    {
                        // front = the frontmost skin in a slab at the rim-plane height;
                        // the last good vanilla value is reused when it can't be measured
                        float a1 = vanilla.sharedMesh != null && vanilla.sharedMesh.vertexCount > 3000
                            ? RaceModel.FrontAt(vanilla.sharedMesh, vanilla.bones, A,
                                sv.CrownY - RaceModel.SkullRimBelow, RaceModel.SkullRimWin * sv.Hs)
                            : float.NaN;
                        if (!float.IsNaN(a1)) { s_vanillaFront = a1; }
                        else { a1 = s_vanillaFront; }
                        float rimy = sr.CrownY - S.y * RaceModel.SkullRimBelow;
                        float a2 = RaceModel.FrontAt(race.sharedMesh, race.bones, B, rimy, RaceModel.SkullRimWin * sr.Hs);
                        // Only when both fronts exist are the z pivots moved from box centres to
                        // the fronts, so P lines up the faces in depth; only the row's z offset is
                        // re-added.
                        if (!float.IsNaN(a1) && !float.IsNaN(a2))
                        {
                            px.z = a1;
                            py.z = a2 + fin.Mm.z / 1000f;
                            facex = "front v/r " + a1.ToString("0.000", CultureInfo.InvariantCulture) + "/" + a2.ToString("0.000", CultureInfo.InvariantCulture)
                                + " at rim y " + rimy.ToString("0.000", CultureInfo.InvariantCulture) + "; ";
                        }
                        else
                        {
                            facex = "front not measured (v " + a1 + " r " + a2 + "); ";
                        }
                    }
                    try
                    {
                        // HelmetEnclose may change px, py and S through ref, and a throw is
                        // recorded in LastEnclose, which is appended to the tag either way.
                        HelmetEnclose(headA, boneA, race, B, ref px, ref py, ref S, fin.Mm.z / 1000f, fz, rz);
                    }
                    catch (Exception ew) { LastEnclose = "enclose failed: " + ew.Message; }
                    facex += LastEnclose + "; ";
                    tag = facex + "skull w/d/y " + wR.ToString("0.00", CultureInfo.InvariantCulture) + "/"
                        + dR.ToString("0.00", CultureInfo.InvariantCulture) + "/" + yR.ToString("0.00", CultureInfo.InvariantCulture)
                        + " [vanilla " + sv + "; race " + sr + "] row " + fin + "; ";
                }
                else
                {
                    tag = "skull not measured (vanilla " + sv + "; race " + sr + "), old fit; ";
                }
            }
            string fin2 = "";
            // A HeadLive entry sets rf, but it is applied only while HeadFinalTry is on; other
            // prefabs use a HeadFinal entry if there is one. An applied row discards every fit
            // above in favour of bone-origin pivots and a uniform rf.Scale.
            if (RaceModel.HeadLive.TryGetValue(prefab, out var rf) ? RaceModel.HeadFinalTry : RaceModel.HeadFinal.TryGetValue(prefab, out rf))
            {
                px = pivotA; py = pivotB + rf.Mm / 1000f;
                S = new Vector3(rf.Scale, rf.Scale, rf.Scale); R = Quaternion.AngleAxis(rf.Pitch, Vector3.right); k = rf.Scale;
                fin2 = "FINAL row " + rf + "; ";
            }
            // P moves px to the origin, scales, pitches, then places it at py. With px=(0,1.7,0),
            // S=0.8, no pitch and py=(0,1.5,0.01), the point (0,1.8,0) goes to (0,0.1,0), then
            // (0,0.08,0), then (0,1.58,0.01).
            Matrix4x4 P = Matrix4x4.Translate(py) * Matrix4x4.Rotate(R) * Matrix4x4.Scale(S) * Matrix4x4.Translate(-px);
            // boneA lifts a point from vanilla head-bone space into the reference frame, P moves
            // it there, and boneB.inverse takes it into race head-bone space.
            Matrix4x4 seat = boneB.inverse * P * boneA; // vanilla head-bone frame -> race head-bone frame
            RememberSocket(socket);
            // HeadDiagHelmet inverts this to carry helmet vertices back into the vanilla frame.
            s_lastSeatA = P; // measured solution
            Matrix4x4 frame = headA.worldToLocalMatrix * socket.localToWorldMatrix; // the helmet's own frame
            // The socket's pose relative to the vanilla Head goes through seat and is then placed
            // in world space under the race Head.
            Matrix4x4 dest = headB.localToWorldMatrix * (seat * frame);
            // A non-finite or degenerate result leaves the socket untouched.
            if (!ValidTrs(dest))
            {
                return "seat skipped (matrix)";
            }
            // The new world axis lengths are compared with the current world scale, and the ratio
            // is applied to localScale so any parent scale is kept; a near-zero old x scale gives
            // factor 1.
            Vector3 oldScale = socket.lossyScale;
            Vector3 newScale = new Vector3(dest.GetColumn(0).magnitude, dest.GetColumn(1).magnitude, dest.GetColumn(2).magnitude);
            socket.position = dest.GetColumn(3);
            socket.rotation = dest.rotation;
            float factor = oldScale.x > 1e-6f ? newScale.x / oldScale.x : 1f;
            // mode 2 carries the per-axis ratios into the socket scale;
            // the other modes scale it uniformly
            if (RaceModel.HeadMode == 2 && oldScale.y > 1e-6f && oldScale.z > 1e-6f)
            {
                socket.localScale = Vector3.Scale(socket.localScale, new Vector3(factor, newScale.y / oldScale.y, newScale.z / oldScale.z));
            }
            else
            {
                socket.localScale *= factor;
            }
            string mBounds = "";
            // The printed mode is 1 only for the mode-1 fit and 0 in every other case, including
            // mode 2.
            string seatStat = "seat s " + k.ToString("0.00", CultureInfo.InvariantCulture)
                + " mode " + (fit ? 1 : 0) + " (bone: cu v/r " + hvan.Cu.ToString("0.000", CultureInfo.InvariantCulture) + "/"
                + hrac.Cu.ToString("0.000", CultureInfo.InvariantCulture) + " fz v/r "
                + hvan.Fz.ToString("0.000", CultureInfo.InvariantCulture) + "/"
                + hrac.Fz.ToString("0.000", CultureInfo.InvariantCulture) + " boneY v/r "
                + hvan.BoneY.ToString("0.000", CultureInfo.InvariantCulture) + "/"
                + hrac.BoneY.ToString("0.000", CultureInfo.InvariantCulture) + " boneZ v/r "
                + hvan.BoneZ.ToString("0.000", CultureInfo.InvariantCulture) + "/"
                + hrac.BoneZ.ToString("0.000", CultureInfo.InvariantCulture)
                + (hvan.Cu > 0f && hrac.Cu > 0f && hvan.Fz > 0f && hrac.Fz > 0f
                    ? " sH " + (hrac.Cu / hvan.Cu).ToString("0.00", CultureInfo.InvariantCulture)
                      + " sD " + (hrac.Fz / hvan.Fz).ToString("0.00", CultureInfo.InvariantCulture)
                    : "") + ") [vanilla " + hvan + "; race " + hrac + "], row " + r
                + (headA == headB ? ", same Head bone" : ", DIFFERENT Head bones");
            string stat = seatStat + " | " + fin2 + tag + mBounds;
            // The measurement runs after the socket has been moved, and its failure only logs a
            // warning.
            if (HeadMeasOn)
            {
                try { HelmetMeasure(prefab, reference, vanilla, A, race, B, headB, boneB, S, px, py); }
                catch (Exception ehm) { Logger.LogWarning("RaceModel hmeas failed: " + ehm.Message); }
            }
            if (RaceModel.HeadDiag)
            {
                try
                {
                    // This part is appended after the socket is placed, so it shows the result of
                    // this call.
                    RaceModel.LastHeadDiag += HeadDiagHelmet(reference, race, headB, boneB, pivotB.y, vanilla, pivotA.y);
                }
                catch (Exception de)
                {
                    RaceModel.LastHeadDiag += "diag helmet failed: " + de.Message + "\n";
                }
            }
            // Only this path sets LastHeadSeat; the early returns leave the previous value.
            RaceModel.LastHeadSeat = stat;
            return stat;
        }

        /// <summary>
        /// Valid only when all 16 entries are finite and the first column is longer than 1e-6.
        /// </summary>
        static bool ValidTrs(Matrix4x4 m)
        {
            for (int i = 0; i < 16; i++)
            {
                if (float.IsNaN(m[i]) || float.IsInfinity(m[i]))
                {
                    return false;
                }
            }
            return m.GetColumn(0).sqrMagnitude > 1e-12f;
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal mark in every log, whatever the locale.
        /// </summary>
        static string F3(float f) => f.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// The vanilla renderer comes first, then each race renderer with a mesh under m_inst,
        /// inactive ones included.
        /// </summary>
        string HeadDiagText(Transform visual, SkinnedMeshRenderer vanilla)
        {
            var sb = new StringBuilder();
            DiagOne(sb, "vanilla", vanilla, visual);
            foreach (SkinnedMeshRenderer s in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (s != null && s.sharedMesh != null)
                {
                    DiagOne(sb, "race", s, visual);
                }
            }
            return sb.ToString();
        }

        /// <summary>X and z ranges of a point set per 3cm height slab, relative to a
        /// bone height.</summary>
        static void Slices(StringBuilder sb, string tag, List<Vector3> pts, float y0)
        {
            sb.Append("SLICE ").Append(tag).Append(" n ").Append(pts.Count)
              .Append(" bone y ").Append(F3(y0)).Append('\n');
            // Slabs start from b=-0.09 in 0.03 steps while b is below 0.42, each covering [y0+b,
            // y0+b+0.03).
            for (float b = -0.09f; b < 0.42f; b += 0.03f)
            {
                List<Vector3> col = pts.Where(p => p.y >= y0 + b && p.y < y0 + b + 0.03f).ToList();
                // Slabs with fewer than 6 points are left out of the text.
                if (col.Count < 6)
                {
                    continue;
                }
                List<float> xs = col.Select(p => p.x).OrderBy(v => v).ToList(), zs = col.Select(p => p.z).OrderBy(v => v).ToList();
                // n=100 picks indices 2 and 98, and n=6 picks 0 and 5, so both stay within the
                // list.
                int n = col.Count; // q2..q98 by index
                sb.Append("  dy ").Append(F3(b)).Append(" n ").Append(n).Append(" x ").Append(F3(xs[n / 50]))
                  .Append("..").Append(F3(xs[n * 49 / 50])).Append(" z ").Append(F3(zs[n / 50]))
                  .Append("..").Append(F3(zs[n * 49 / 50])).Append('\n');
            }
        }

        /// <summary>DIAG: where the equipped helmet's vertices land - on the race
        /// head and mapped back into the vanilla frame - next to slices of the race
        /// and vanilla head meshes. Reads the already-built socket world transform.</summary>
        string HeadDiagHelmet(Transform visual, SkinnedMeshRenderer race, Transform rHead,
            Matrix4x4 br, float raceBoneY, SkinnedMeshRenderer vanilla, float vanBoneY)
        {
            var sb = new StringBuilder();
            // Without a helmet instance, nothing else is logged.
            GameObject helm = m_vis != null ? m_vis.m_helmetItemInstance : null;
            if (helm == null)
            {
                return "DIAG no helmet instance\n";
            }
            List<Vector3> onRace = new List<Vector3>(), inVan = new List<Vector3>();
            Matrix4x4 seatInv = s_lastSeatA.inverse;
            // Only active children with an enabled MeshRenderer and a readable mesh add vertices.
            foreach (MeshFilter mf in helm.GetComponentsInChildren<MeshFilter>(false))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
                {
                    continue;
                }
                Material[] hm = mr.sharedMaterials;
                Bounds b = mf.sharedMesh.bounds;
                sb.Append("DIAG helmet part ").Append(mf.name).Append(" verts ")
                  .Append(mf.sharedMesh.vertexCount).Append(" mats ")
                  .Append(string.Join("/", hm.Where(x => x != null).Select(x => x.name).ToArray()))
                  .Append(" size ").Append(b.size.ToString("F3")).Append('\n');
                // Vertices go from helmet mesh space to world, then into race Head local space,
                // then through br, so they land where the race head's bind pose puts them.
                Matrix4x4 toRender = br * rHead.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                foreach (Vector3 p in mf.sharedMesh.vertices)
                {
                    Vector3 r = toRender.MultiplyPoint3x4(p);
                    onRace.Add(r);
                    // Each point is also carried back through the inverse of the last P, for
                    // comparison with the vanilla head.
                    inVan.Add(seatInv.MultiplyPoint3x4(r));
                }
            }
            Slices(sb, "helmet on race (Visual bind)", onRace, raceBoneY);
            Slices(sb, "helmet in vanilla frame (how it sits on the vanilla head)", inVan, vanBoneY);
            // same slices for the body's own head mesh, so the two are directly comparable
            Mesh rm = race.sharedMesh;
            Transform[] rb2 = race.bones;
            var under = new HashSet<int>();
            // The set holds the indices of bones that UnderHeadBone accepts, so vertices can be
            // tested by their first bone index.
            for (int i = 0; i < rb2.Length; i++)
            {
                if (rb2[i] != null && RaceModel.UnderHeadBone(rb2[i]))
                {
                    under.Add(i);
                }
            }
            Vector3[] rv = rm.vertices;
            BoneWeight[] rw = rm.boneWeights;
            Matrix4x4 rToVis = visual.worldToLocalMatrix * race.transform.localToWorldMatrix;
            Material[] rMats = race.sharedMaterials;
            // The race mesh is sliced per submesh, and a HashSet takes each vertex only once per
            // submesh.
            for (int sm = 0; sm < rm.subMeshCount; sm++)
            {
                var pts = new List<Vector3>();
                foreach (int ti in new HashSet<int>(rm.GetTriangles(sm)))
                {
                    if (under.Contains(rw[ti].boneIndex0))
                    {
                        pts.Add(rToVis.MultiplyPoint3x4(rv[ti]));
                    }
                }
                // Submeshes with fewer than 40 head vertices are skipped.
                if (pts.Count >= 40)
                {
                    Slices(sb, "race sub " + sm + " " + (sm < rMats.Length && rMats[sm] != null ? rMats[sm].name : "?"), pts, raceBoneY);
                }
            }
            Mesh vm = vanilla.sharedMesh;
            var vUnder = new HashSet<int>();
            Transform[] vb3 = vanilla.bones;
            for (int i = 0; i < vb3.Length; i++)
            {
                if (vb3[i] != null && RaceModel.UnderHeadBone(vb3[i]))
                {
                    vUnder.Add(i);
                }
            }
            Vector3[] vv = vm.vertices;
            BoneWeight[] vw = vm.boneWeights;
            Matrix4x4 vToVis = visual.worldToLocalMatrix * vanilla.transform.localToWorldMatrix;
            var vp = new List<Vector3>();
            // The vanilla mesh is sliced as a whole, with every vertex whose first bone index is
            // under the head.
            for (int vi = 0; vi < vv.Length; vi++)
            {
                if (vUnder.Contains(vw[vi].boneIndex0))
                {
                    vp.Add(vToVis.MultiplyPoint3x4(vv[vi]));
                }
            }
            Slices(sb, "vanilla head", vp, vanBoneY);
            return sb.ToString();
        }
    }
}
