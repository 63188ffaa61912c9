using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FairyRace;

public partial class FefRaceModelBody : MonoBehaviour
{
    // The wrist is rotated onto the local hand rest axis, and each finger keeps its own
    // wrist-to-finger shape. The first axis is the palm width, the second the third knuckle line,
    // so the two are never nearly parallel and the rotation cannot be singular.
    private static void RestHandAlign(Transform[] bones, bool[] mapped, Vector3[] P, Vector3[] NP0, Vector3[] NP, Quaternion[] A, int n, List<RestTwist> twists, Vector3[] NQ)
    {
        // Returns the first mapped bone with exactly this name, or -1, so an unmapped bone counts
        // as missing.
        Func<string, int> index = (string nm) => {
            for (int i = 0; i < n; i++)
            {
                if (bones[i] != null && bones[i].name == nm && mapped[i])
                {
                    return i;
                }
            }
            return -1;
        };
        string info = "";
        foreach (string side in new[] { "Left", "Right" })
        {
            int li = index(side + "Hand");
            int bi = index(side + "HandMiddle1");
            int ci = index(side + "HandIndex1");
            int di = index(side + "HandPinky1");
            // A side missing any of the four reference bones gets no correction and no twist; its
            // entries in A, NP and NQ keep their old values.
            if (li < 0 || bi < 0 || ci < 0 || di < 0)
            {
                info = info + side + " hand bones missing; ";
                continue;
            }
            Quaternion loc = Quaternion.LookRotation((NP0[bi] - NP0[li]).normalized, Vector3.Cross(NP0[bi] - NP0[li], NP0[di] - NP0[ci]).normalized);
            Quaternion mine = Quaternion.LookRotation((P[bi] - P[li]).normalized, Vector3.Cross(P[bi] - P[li], P[di] - P[ci]).normalized);
            // With the middle direction turned onto the body's, a knuckle line pointing nearly the
            // opposite way (dot below -0.7, about 134 degrees apart) means index and pinky are
            // swapped. The up axis is then flipped so the correction does not carry a half turn of
            // roll.
            if (Vector3.Dot(Quaternion.FromToRotation((NP0[bi] - NP0[li]).normalized, (P[bi] - P[li]).normalized) * (NP0[di] - NP0[ci]).normalized, (P[di] - P[ci]).normalized) < -0.7f)
            {
                loc = Quaternion.LookRotation((NP0[bi] - NP0[li]).normalized, Vector3.Cross(NP0[bi] - NP0[li], NP0[ci] - NP0[di]).normalized);
                info = info + side + " finger order reversed in the body (knuckle line read the other way); ";
            }
            // corr turns the NP0 hand frame onto the P frame, so corr * loc equals mine.
            Quaternion corr = mine * Quaternion.Inverse(loc);
            Quaternion appliedWrist = corr;
            int fa0 = index(side + "ForeArm");
            // The roll about the forearm line is read off the rotation and removed from this correction,
            // so the one roll of the whole limb goes to the forearm, and the wrist adds only the bend out of that line.
            if (RaceModel.RestHandFix >= 3 && fa0 >= 0)
            {
                Vector3 fdir = (NP0[li] - NP0[fa0]).normalized;
                // Swing-twist split. The twist keeps the vector part of the rotation projected
                // onto the forearm line, together with its scalar part, and is then renormalised.
                // Since corr = bend * twist, the bend is corr times the inverse twist.
                Vector3 fv = Vector3.Dot(new Vector3(corr.x, corr.y, corr.z), fdir) * fdir;
                Quaternion twist = new Quaternion(fv.x, fv.y, fv.z, corr.w);
                float tm = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
                // The norm is near zero when corr is a half turn about an axis square to the
                // forearm. No twist is defined then, so the wrist keeps the whole correction, and
                // no twist entry or NQ positions are written.
                if (tm > 1e-6f)
                {
                    twist = new Quaternion(twist.x / tm, twist.y / tm, twist.z / tm, twist.w / tm);
                    appliedWrist = corr * Quaternion.Inverse(twist);
                    // The length is clamped so that a wrist sitting on its forearm gives no zero
                    // divisor.
                    RestTwist rt = new RestTwist { Origin = NP0[fa0], Axis = fdir, Twist = twist, Len = Mathf.Max(1e-6f, (NP0[li] - NP0[fa0]).magnitude) };
                    rt.Bones.Add(fa0);
                    for (int j = 0; j < n; j++)
                    {
                        // Matching by prefix puts the wrist itself and every finger bone in the
                        // list beside the forearm.
                        if (bones[j] != null && bones[j].name.StartsWith(side + "Hand"))
                        {
                            rt.Bones.Add(j);
                        }
                    }
                    twists.Add(rt);
                    // The roll must carry every hand bone as well, so each tracks about the same line.
                    for (int j = 0; j < n; j++)
                    {
                        if (j != li && bones[j] != null && bones[j].name.StartsWith(side + "Hand"))
                        {
                            // Turning about the wrist equals turning about the forearm line,
                            // because the wrist lies on that line.
                            NQ[j] = NP0[li] + twist * (NP0[j] - NP0[li]);
                        }
                    }
                    info = info + side + " roll " + Quaternion.Angle(Quaternion.identity, twist).ToString("0") + " along the forearm, bend " + Quaternion.Angle(Quaternion.identity, appliedWrist).ToString("0") + " at the wrist; ";
                }
            }
            A[li] = appliedWrist;
            info = info + side + " wrist " + Quaternion.Angle(Quaternion.identity, corr).ToString("0") + " deg";
            foreach (string digit in new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" })
            {
                int b1 = index(side + "Hand" + digit + "1");
                int b2 = index(side + "Hand" + digit + "2");
                int b3 = index(side + "Hand" + digit + "3");
                if (b1 >= 0)
                {
                    // Finger positions take the full correction, roll included. Their rotations
                    // take appliedWrist, which at level 3 and up leaves the forearm roll out.
                    NP[b1] = NP0[li] + corr * (NP0[b1] - NP0[li]);
                    A[b1] = appliedWrist;
                    if (b2 >= 0)
                    {
                        // At fix level 2 each joint is turned onto its own child's direction.
                        if (RaceModel.RestHandFix == 2)
                        {
                            A[b1] = Quaternion.FromToRotation((corr * (NP0[b2] - NP0[b1])).normalized, (P[b2] - P[b1]).normalized) * corr;
                            info = info + " " + digit + "1 " + Quaternion.Angle(corr, A[b1]).ToString("0");
                        }
                        // Level 2 carries each knuckle by its parent's own joint rotation; other
                        // levels move the whole chain by the wrist correction.
                        NP[b2] = NP[b1] + (RaceModel.RestHandFix == 2 ? A[b1] : corr) * (NP0[b2] - NP0[b1]);
                        A[b2] = A[b1];
                        if (b3 >= 0)
                        {
                            if (RaceModel.RestHandFix == 2)
                            {
                                A[b2] = Quaternion.FromToRotation((A[b1] * (NP0[b3] - NP0[b2])).normalized, (P[b3] - P[b2]).normalized) * A[b1];
                                info = info + " " + digit + "2 " + Quaternion.Angle(A[b1], A[b2]).ToString("0");
                            }
                            NP[b3] = NP[b2] + (RaceModel.RestHandFix == 2 ? A[b2] : corr) * (NP0[b3] - NP0[b2]);
                            A[b3] = A[b2];
                        }
                    }
                }
            }
            info += "; ";
        }
        RaceModel.LastHandFix = "RaceModel hand rest fix level " + RaceModel.RestHandFix + ": " + info;
        Jotunn.Logger.LogInfo(RaceModel.LastHandFix);
    }

    private void ApplyRest()
    {
        RestState st = m_rest;
        if (st == null || m_inst == null)
        {
            return;
        }
        Transform[] bones = st.Bones;
        // Diagnostics run on frames 0 to 5, then on every 240th frame below 2000, that is 240 to
        // 1920.
        bool diag = st.Frames < 6 || (st.Frames % 240 == 0 && st.Frames < 2000);
        string dmsg = "";
        if (diag)
        {
            string[] watch = new[] { "LeftLeg", "LeftArm", "Spine1", "LeftHand" };
            foreach (string w in watch)
            {
                int wi = Array.FindIndex(bones, (Transform t) => t != null && t.name == w);
                if (wi >= 0)
                {
                    Vector3 now = bones[wi].localPosition;
                    dmsg = dmsg + w + " local " + now.ToString("F4") + " (last written " + st.Written[wi].ToString("F4") + (st.Frames > 0 ? (now == st.Written[wi] ? ", unchanged: clips do not key it" : ", CHANGED by the animator") : "") + ") ";
                }
            }
        }
        for (int i = 0; i < bones.Length && i < st.NewLocal.Length; i++)
        {
            // Root bones and the hips are left out here; the hips get their own placement below,
            // in the parent's space.
            if (bones[i] != null && st.Mapped[i] && st.Parent[i] >= 0 && i != st.Hips)
            {
                bones[i].localPosition = st.NewLocal[i];
                st.Written[i] = st.NewLocal[i];
            }
        }
        // Where the hips are still has to be the race's own rest, not anyone's animation frame.
        if (st.Hips >= 0 && bones[st.Hips] != null)
        {
            Transform hb = bones[st.Hips];
            // The bone moved since the last write means the animator wrote it again, so the
            // rest goes back over the clip's pelvis.
            Vector3 hipsNow = hb.position;
            // Only an animator write can change the local position between frames. Comparing it
            // with the value stored after our own write stops the offset, scale and lift from
            // being applied again, every frame, to a pelvis that is already shifted. The threshold
            // is 1e-7 units of distance.
            bool moved = !st.HipsLastSet || (hb.localPosition - st.HipsLast).sqrMagnitude > 1e-14f;
            if (moved)
            {
                Transform rr = m_inst.transform.parent;
                Vector3 sc = rr.InverseTransformPoint(hipsNow);
                // Height is scaled before the lift is added: y 1.0 with scale 0.6 and lift 0.05
                // gives 0.65. x and z are only offset.
                sc = new Vector3(sc.x + st.HipsOffset.x, sc.y * st.HipsScale + st.Lift, sc.z + st.HipsOffset.z);
                hb.position = rr.TransformPoint(sc);
                if (RaceOverride != null)
                {
                    CreatureFootFloor(hb);
                }
                if (diag)
                {
                    dmsg = dmsg + "Hips mesh y " + rr.InverseTransformPoint(hipsNow).y.ToString("F3") + " -> " + sc.y.ToString("F3") + " ";
                }
            }
            // This is stored after the write, and also when nothing moved, so the next frame
            // compares against the rest-shifted position and not the clip's.
            st.HipsLast = hb.localPosition;
            st.HipsLastSet = true;
        }
        // Whether a worn piece would take this rest shift at all, not only whether it did: a cloth piece is
        // refused and keeps its original mesh, and either way the piece stays behind while the body under it is somewhere else.
        int scan = st.ArmourScan++;
        if (scan % 15 == 0 && RaceOverride == null)
        {
            ShiftWorn(st);
        }
        // A Hand bone keyed at its held grip pose carries the fingers into a curl, so the mirroring runs
        // after every writer it must win against.
        try { MirrorFists(st); } catch (Exception e) { if (st.Frames % 240 == 0) Jotunn.Logger.LogWarning("RaceModel fists: " + e.Message); }
        try { ApplyOffHandIk(st); } catch (Exception e) { if (st.Frames % 240 == 0) Jotunn.Logger.LogWarning("RaceModel IK: " + e.Message); }
        try { ApplyGripCurl(st); } catch (Exception e) { if (st.Frames % 240 == 0) Jotunn.Logger.LogWarning("RaceModel grip: " + e.Message); }
        try { ApplyGripHinge(st); } catch (Exception e) { if (st.Frames % 240 == 0) Jotunn.Logger.LogWarning("RaceModel grip hinge: " + e.Message); }
        if (RaceOverride != null)
        {
            try { CreatureHandFloor(); } catch (Exception e) { if (st.Frames % 240 == 0) Jotunn.Logger.LogWarning("RaceModel hand floor: " + e.Message); }
        }
        // The roll of the wrist about the forearm line, taken out of the hand above and carried here in the same frame,
        // after the animator and every other writer: a turn about the line's own direction leaves the
        // line and length as they are, so neither the elbow nor the bend above it moves.
        try { ApplyForearmTwist(); } catch (Exception e) { if (st.Frames % 240 == 0) Jotunn.Logger.LogWarning("RaceModel forearm twist: " + e.Message); }
        if (diag)
        {
            Jotunn.Logger.LogInfo("RaceModel rest frame " + st.Frames + ": " + dmsg);
        }
        // This is incremented last, so the diagnostics above see this pass's frame count.
        st.Frames++;
    }

    private void ShiftWorn(RestState st)
    {
        // Pending arm fits are rebuilt on every scan from the pieces cloned below.
        m_armPending.Clear();
        try { FitRigidHelmet(); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel helmet fit failed: " + e.Message); }
        try { HeadHideSync(); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel head hide failed: " + e.Message); }
        // The shell tracks the bones above, so it goes first; the other pieces follow its new surface below.
        try { SyncShell(st); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel shell failed: " + e.Message); }
        foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            try { HelmDiag(st, smr); } catch (Exception) { }
            if (smr == null || smr.sharedMesh == null)
            {
                continue;
            }
            // Every piece handled once is recorded in Worn, cloned or not, so later scans skip it.
            if (smr == m_body || st.Worn.ContainsKey(smr))
            {
                continue;
            }
            if (m_inst != null && smr.transform.IsChildOf(m_inst.transform))
            {
                continue; // the duplicate body, already in rest
            }
            if (IsClothPiece(smr))
            {
                // The piece keeps its own mesh: its bake is its deployed pose, not reshapeable data.
                st.Worn[smr] = new KeyValuePair<Mesh, Mesh>(smr.sharedMesh, null);
                string how;
                try { how = FitClothColliders(); }
                catch (Exception e) { how = "cloth fit failed: " + e.Message; }
                string attach;
                // A mesh whose name carries "_rest" is already a clone made further down.
                try { attach = smr.sharedMesh.name.Contains("_rest") ? "carried before its cloth build" : ReattachCloth(smr); }
                catch (Exception e) { attach = "re-attach failed: " + e.Message; }
                Jotunn.Logger.LogInfo("RaceModel rest: worn piece " + smr.name + " (mesh " + smr.sharedMesh.name + ") is MagicaCloth: left on its own mesh, " + attach + "; " + how);
                continue;
            }
            Mesh orig = smr.sharedMesh;
            Transform[] cb = smr.bones;
            Matrix4x4[] bp = orig.bindposes;
            // A piece whose bones do not pair one to one with its bindposes is left untouched and
            // unrecorded, so it is tried again on every scan.
            if (cb == null || bp.Length != cb.Length)
            {
                continue;
            }
            // Write the clone into a fresh mesh, not into the original: the original is
            // the piece's own deployed prefab, and rewriting it re-poses the vanilla
            // preview, which is the same prefab wearing its own rig.
            Matrix4x4[] newBp = new Matrix4x4[bp.Length];
            int shifted = 0;
            float worstFit = 0f;
            for (int i = 0; i < bp.Length; i++)
            {
                newBp[i] = bp[i];
                if (cb[i] == null || !st.Delta.TryGetValue(cb[i].name, out Vector3 d))
                {
                    continue;
                }
                // The inverse bindpose maps bone space into mesh space; its fourth column is the
                // bone's position in the mesh's bind space.
                Matrix4x4 wb = bp[i].inverse; // the bone, where the clip poses it
                // How exactly the rest pose this piece was baked in agrees with the rest it
                // will be fitted in, bone by bone in the race's own body space.
                worstFit = UnityEngine.Mathf.Max(worstFit, ((Vector3)wb.GetColumn(3) - st.RestPos[cb[i].name]).magnitude);
                // A w of 0 moves only the translation, leaving the bone's baked rotation and scale
                // as they were.
                wb.SetColumn(3, wb.GetColumn(3) + new Vector4(d.x, d.y, d.z, 0));
                newBp[i] = wb.inverse;
                shifted++;
            }
            Mesh m = UnityEngine.Object.Instantiate(ReadableSourceFor(st, orig, smr.name));
            // This suffix is what marks the mesh as a clone on a later pass.
            m.name = orig.name + "_rest";
            m.bindposes = newBp;
            FefFitTrace.Snap(m, "rest");
            string carried = CarryWornVertices(st, m, cb);
            // The gear bake restates the rest directly; where it does not apply, the worn piece is fitted instead.
            bool baked = false;
            try
            {
                string bakeInfo;
                baked = ApplyGearBake(smr, m, out bakeInfo);
                if (bakeInfo.Length > 0)
                {
                    RaceModel.LastBake = bakeInfo;
                    Jotunn.Logger.LogInfo("RaceModel " + smr.name + " " + bakeInfo);
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("RaceModel gearbake " + smr.name + " failed: " + e.Message);
            }
            if (!baked)
            {
                try
                {
                    Stopwatch gfSw = Stopwatch.StartNew();
                    FitWornPiece(st, smr, orig, m, newBp);
                    if (RaceModel.GfRay && smr.name != "FEF_Shell")
                    {
                        RaceModel.GfRayLog.Add("gftime " + (m_race ?? "?") + " " + smr.name + ": " + gfSw.ElapsedMilliseconds + " ms (" + orig.vertexCount + " vertices, local " + RaceModel.GfRayLocal + ", diag " + RaceModel.GfRayDiag + ")");
                    }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel gearfit " + smr.name + " failed: " + e.Message); }
            }
            // The shell gets its own wrap on the fitted mesh, where the standoff is thickness again.
            if (smr.name == "FEF_Shell")
            {
                try { Jotunn.Logger.LogInfo("RaceModel " + WrapShellOutside(smr, m, newBp, 0.12f, -1, -1, "shell", null)); }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel shell wrap failed: " + e.Message); }
            }
            else if (RaceModel.CapeWrap && IsCape(smr))
            {
                // A wrap-worn cape is wrapped round the torso, so its outside keeps the signed standoff
                // to the shape its bones are weighted against, instead of the clearance pass.
                try { Jotunn.Logger.LogInfo("RaceModel " + WrapShellOutside(smr, m, newBp, RaceModel.CapeReach, RaceModel.CapeMarginCm, RaceModel.CapeMarginMaxCm, "cape " + smr.name, null)); }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel cape wrap failed: " + e.Message); }
            }
            else if (RaceModel.ClearanceRule && smr.name != "FEF_Shell" && !baked)
            {
                try { Jotunn.Logger.LogInfo("RaceModel " + ClearanceFit(smr, orig, m, newBp)); }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel clearance " + smr.name + " failed: " + e.Message); }
            }
            // The arm bones of a piece are fitted to where the arm runs, along the actual bone axes in this same frame.
            if (RaceModel.GearArms && !baked && smr.name != "FEF_Shell" && !IsCape(smr))
            {
                try
                {
                    // The vertex array is a copy taken before the arm fit changes the mesh.
                    m_armPending.Add(new KeyValuePair<SkinnedMeshRenderer, object[]>(smr, new object[] { m, m.vertices, newBp, cb }));
                    RaceModel.LastArmFit = ArmFit(smr, m, newBp, cb);
                    RaceModel.ArmFitLog.Add(RaceModel.LastArmFit);
                    Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastArmFit);
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel armfit " + smr.name + " failed: " + e.Message); }
            }
            // This is recorded before the swap. Key keeps the original for WornOriginal, and Value
            // the clone that RestCheck counts while it is still on the renderer.
            st.Worn[smr] = new KeyValuePair<Mesh, Mesh>(orig, m);
            smr.sharedMesh = m;
            // A worn piece that carries a painted texture of the race body is not drawn: the paint on the
            // race body replaces it. Otherwise its hide is built.
            string capeTex = PaintTwin(smr);
            if (capeTex != null)
            {
                // The piece is removed from m_hideBy so that no hide is kept for a piece that is
                // not drawn.
                smr.enabled = false;
                m_hideBy.Remove(smr);
                Jotunn.Logger.LogInfo("RaceModel skin shell: worn piece " + smr.name + " carries the painted texture " + capeTex + ", not drawn (the paint on the race body replaces it)");
            }
            else
            {
                try { BuildHide(smr); }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel gearhide " + smr.name + " failed: " + e.Message); }
            }
            Jotunn.Logger.LogInfo("RaceModel rest: worn piece " + smr.name + " (mesh " + orig.name + ") " + shifted + "/" + bp.Length + " bones shifted; its rest space vs the body's: worst " + (worstFit * 10000f).ToString("0.00") + " cm; " + carried);
        }
        try { HideSync(st); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel gearhide sync failed: " + e.Message); }
        try { SqueezeSync(st); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel gearsqueeze sync failed: " + e.Message); }
        try { ShellFollowSync(); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel shellfollow failed: " + e.Message); }
        try { CoverSync(st); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel cover failed: " + e.Message); }
        try { LiningSync(); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel lining failed: " + e.Message); }
        ArmRefit();
        try { TrunkReachSync(st); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel trunkreach failed: " + e.Message); }
    }

    public void ApplyRestNow()
    {
        ApplyRest();
    }

    public Mesh WornOriginal(SkinnedMeshRenderer r)
    {
        RestState st = m_rest;
        if (st == null || r == null || !st.Worn.TryGetValue(r, out var ins))
        {
            return null;
        }
        return ins.Key;
    }

    // The silhouette of one kind of worn piece on this instance: its mesh name starts with the
    // given prefix and it is active in the hierarchy.
    public bool WornSpan(string meshPrefix, out float minY, out float maxY, out float headY, out string found)
    {
        minY = maxY = headY = 0f;
        found = "-";
        RestState st = m_rest;
        if (st == null)
        {
            return false;
        }
        // Heights are relative to this object's origin, so the span does not depend on where the
        // character stands.
        float root = transform.position.y;
        Transform head = Utils.FindChild(transform, "Head", Utils.IterativeSearchType.DepthFirst);
        if (head != null)
        {
            headY = head.position.y - root;
        }
        foreach (var kv in st.Worn)
        {
            SkinnedMeshRenderer smr = kv.Key;
            if (smr == null || smr.sharedMesh == null)
            {
                continue;
            }
            if (!smr.sharedMesh.name.StartsWith(meshPrefix, StringComparison.Ordinal))
            {
                continue;
            }
            if (!smr.gameObject.activeInHierarchy)
            {
                continue;
            }
            Mesh baked = new Mesh();
            bool uoo = smr.updateWhenOffscreen;
            smr.updateWhenOffscreen = true; // an offscreen skinned mesh without this may read back stale bone matrices
            smr.BakeMesh(baked, true);
            smr.updateWhenOffscreen = uoo;
            List<Vector3> vs = new List<Vector3>();
            baked.GetVertices(vs);
            int[] tris = baked.triangles;
            UnityEngine.Object.Destroy(baked);
            if (vs.Count == 0 || tris.Length == 0)
            {
                continue;
            }
            // Only vertices referenced by a triangle count, so unreferenced vertices do not
            // stretch the span.
            bool[] used = new bool[vs.Count];
            foreach (int ix in tris)
            {
                if (ix >= 0 && ix < used.Length)
                {
                    used[ix] = true;
                }
            }
            // These are reset for each piece. The outs are only meaningful when the method returns
            // true: a piece with no usable vertex leaves them at the float limits.
            minY = float.MaxValue;
            maxY = float.MinValue;
            int usedCount = 0;
            for (int i = 0; i < vs.Count; i++)
            {
                if (!used[i])
                {
                    continue;
                }
                usedCount++;
                float y = smr.transform.TransformPoint(vs[i]).y - root;
                if (y < minY)
                {
                    minY = y;
                }
                if (y > maxY)
                {
                    maxY = y;
                }
            }
            if (usedCount == 0)
            {
                continue;
            }
            found = smr.name + " (" + smr.sharedMesh.name + ", " + usedCount + " used verts)";
            // The first matching active piece wins; when there are several, which one depends on
            // the enumeration order of Worn.
            return true;
        }
        return false;
    }

    // Poses the rest and measures how far each mapped bone is from it.
    public bool RestCheck(out float worstCm, out string worstBone, out int wornClones, out float hipsY)
    {
        worstCm = 0f;
        worstBone = "-";
        wornClones = 0;
        hipsY = 0f;
        RestState st = m_rest;
        if (st == null || m_inst == null)
        {
            return false;
        }
        // This runs a full rest pass, which advances the frame counter and may start a worn scan.
        // The measurement follows every later writer of that pass, so any of them moving a bone's
        // local position shows up here.
        ApplyRest();
        Transform[] bones = st.Bones;
        for (int i = 0; i < bones.Length && i < st.NewLocal.Length; i++)
        {
            if (bones[i] == null || !st.Mapped[i] || st.Parent[i] < 0 || i == st.Hips)
            {
                continue;
            }
            // Local offsets in Unity units times 100: 0.012 reads as 1.2.
            float cm = (bones[i].localPosition - st.NewLocal[i]).magnitude * 100f;
            if (cm > worstCm)
            {
                worstCm = cm;
                worstBone = bones[i].name;
            }
        }
        if (st.Hips >= 0 && bones[st.Hips] != null)
        {
            // This is the same space the hips are placed in, the parent of the instance.
            hipsY = m_inst.transform.parent.InverseTransformPoint(bones[st.Hips].position).y;
        }
        foreach (var kv in st.Worn)
        {
            if (kv.Key != null && kv.Key.sharedMesh == kv.Value.Value)
            {
                wornClones++;
            }
        }
        return true;
    }

    // The rest shift of the bone, or of its nearest ancestor that has one.
    private static bool DeltaOrAncestor(RestState st, Transform b, out Vector3 d)
    {
        // TryGetValue resets d to zero on a miss, so a false result always leaves d at zero. The
        // search starts at the bone itself.
        d = Vector3.zero;
        for (Transform t = b; t != null; t = t.parent)
        {
            if (st.Delta.TryGetValue(t.name, out d))
            {
                return true;
            }
        }
        return false;
    }
}
