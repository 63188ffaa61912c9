/*
 * Shapes the player's weapon hand into a fixed fist around the held item, sizes that item to the
 * hand, and builds text reports on finger poses. ApplyGripHinge checks the settings and the held
 * items, builds the per-side hand state on demand, and hinges one or both hands on the right-hand
 * item instance. The hand sizes come from mesh bind poses. HandSizeK compares the race and vanilla
 * hand lengths and caches the result per hand state; ScaleToHand combines that ratio with the
 * handle span from HandleSpanLocal to rescale the weapon. FistReport and RestReport read the same
 * state for diagnostics, and DropHands clears it so it is read again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        // Applies the fixed fist to the weapon hand: one-handed weapons and tools
        // in the right hand, and both hands for a two-handed weapon with the left
        // hand free.
        void ApplyGripHinge(RestState st)
        {
            // fistLab is true when the current race and model prefab has a fist spec, which lets
            // the fist run even with the GripHinge setting off.
            bool fistLab = RaceModel.FistSpecFor(RaceModel.PrefabFor(m_race, m_model)) != null;
            // This exit leaves GripHingeWhy untouched, unlike the exits below.
            if (!(RaceModel.GripHinge || fistLab) ||
                m_player == null || m_vis == null) return;
            ItemDrop.ItemData ir = m_player.GetRightItem();
            ItemDrop.ItemData il = m_player.GetLeftItem();
            if (ir == null || ir.m_shared == null)
            {
                // GripHingeWhy holds the reason for the latest early exit, for diagnostics.
                RaceModel.GripHingeWhy = "no right item";
                return;
            }
            ItemDrop.ItemData.ItemType t = ir.m_shared.m_itemType;
            // One-handed weapons and tools take the right-hand grip and two-handed weapons take
            // both hands; any other item type exits with its type recorded.
            bool grip = t == ItemDrop.ItemData.ItemType.OneHandedWeapon
                     || t == ItemDrop.ItemData.ItemType.Tool;
            bool twoLeft = t == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            if (!grip && !twoLeft)
            {
                RaceModel.GripHingeWhy = "item type " + t;
                return;
            }
            // When only the fist spec enables the fist, a two-handed weapon is skipped and only
            // the one-handed grip goes on.
            if (fistLab && !RaceModel.GripHinge && !grip)
            {
                RaceModel.GripHingeWhy = "listed body, one-handed weapons only";
                return;
            }
            // Both sides are built together, once. They are rebuilt when the right state is
            // missing or its hand transform has become null, for example after DropHands.
            if (m_ghR == null || m_ghR.Hand == null)
            {
                m_ghR = GripSide(st, "Right");
                m_ghL = GripSide(st, "Left");
            }
            // This runs on every call while GripOwnFinger is set, always before any hinging.
            if (RaceModel.GripOwnFinger) CleanFingerWeights();
            System.Collections.Generic.List<string> log =
                new System.Collections.Generic.List<string>();
            // The left hand also closes on the right item instance, so a two-handed weapon is held
            // by both fists; this only happens when the left hand holds nothing.
            HingeHand(m_ghR, "Right", m_vis.m_rightItemInstance, log);
            if (twoLeft && il == null)
                HingeHand(m_ghL, "Left", m_vis.m_rightItemInstance, log);
            // When no hand logged anything, the previous hinge line is kept rather than cleared.
            if (log.Count > 0) RaceModel.LastGripHinge = string.Join("; ", log);
        }

        // The pose actually applied this frame for the right hand: every finger
        // bone's rest and applied rotation, its distances to the wrist and the
        // palm centre, the hand size and weapon scale, the curl circle and the
        // last hinge line.
        public System.Collections.Generic.List<string> FistReport()
        {
            System.Collections.Generic.List<string> r = new System.Collections.Generic.List<string>();
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            // With GripHinge on, the report uses the fixed-fist state; otherwise it prefers m_hsR
            // and falls back to m_ghR.
            HandSide h = RaceModel.GripHinge ? m_ghR : (m_hsR ?? m_ghR);
            if (h == null || h.Hand == null || h.F == null)
            {
                r.Add("  no right-hand state");
                return r;
            }
            r.Add("  mode: GripHinge " + RaceModel.GripHinge + " (false = the vanilla clip's finger curl plus the hold row; true = the fixed fist)");
            Transform[] f = h.F;
            string prefab = RaceModel.PrefabFor(m_race, m_model);
            // The palm centre is the mean of the bones at indices 3, 6, 9 and GaNA; distances are
            // in metres, so multiplying by 1000 prints millimetres.
            Vector3 palm = (f[3].position + f[6].position + f[9].position + f[GaNA].position) * 0.25f;
            Vector3 wrist = h.Hand.position;
            r.Add("  fistreport " + prefab + " frame " + Time.frameCount +
                  " wrist to palm centre " + ((palm - wrist).magnitude * 1000f).ToString("F0", ic) +
                  " mm, knuckle row (index to little knuckle bone) " +
                  ((f[3].position - f[GaNA].position).magnitude * 1000f).ToString("F0", ic) + " mm");
            // Bones are laid out as finger times three plus bone, so finger 2, bone 2 is index 8.
            for (int fi = 0; fi < 5; fi++)
                for (int bi = 0; bi < 3; bi++)
                {
                    int i = fi * 3 + bi;
                    Transform bd = f[i];
                    if (bd == null) continue;
                    // A rest that couldn't be read prints as zero euler angles and a move of -1
                    // degrees.
                    Vector3 prEul = Valid(h.Bind[i]) ? h.Bind[i].eulerAngles : Vector3.zero;
                    float turn = Valid(h.Bind[i])
                        ? Quaternion.Angle(bd.localRotation, h.Bind[i]) : -1f;
                    // Only a finger's last bone gets a tip, extended by its segment vector when
                    // that segment is known.
                    Vector3 tip = bi == 2 && h.SegOk[i] ? bd.position + Seg(h, i) : bd.position;
                    r.Add("  " + FistFingers[fi] + (bi + 1) +
                          " rest euler (" + prEul.x.ToString("F0", ic) + "," + prEul.y.ToString("F0", ic) + "," + prEul.z.ToString("F0", ic) + ")" +
                          " applied euler (" + bd.localEulerAngles.x.ToString("F0", ic) + "," + bd.localEulerAngles.y.ToString("F0", ic) + "," + bd.localEulerAngles.z.ToString("F0", ic) + ")" +
                          " moved " + turn.ToString("F0", ic) + " deg, joint to wrist " + ((bd.position - wrist).magnitude * 1000f).ToString("F0", ic) +
                          " mm to palm " + ((bd.position - palm).magnitude * 1000f).ToString("F0", ic) + " mm" +
                          (bi == 2 ? ", TIP to palm " + ((tip - palm).magnitude * 1000f).ToString("F0", ic) +
                                     " mm to wrist " + ((tip - wrist).magnitude * 1000f).ToString("F0", ic) + " mm" : ""));
                }
            // Index 8 is the third bone of the third finger.
            Transform pm = f[8];
            if (pm != null && h.SegOk[8])
                r.Add("  middle fingertip to wrist now " +
                      ((pm.position + Seg(h, 8) - wrist).magnitude * 1000f).ToString("F0", ic) + " mm");
            // The vector packs the weapon scale in x, the race hand length in y and the vanilla
            // hand length in z.
            Vector3 k = HandSizeK(h, "Right");
            r.Add("  hand size (race wrist to middle tip chain at bind) " +
                  (k.y * 1000f).ToString("F0", ic) + " mm, vanilla " +
                  (k.z * 1000f).ToString("F0", ic) + " mm, scale used x" + k.x.ToString("F2", ic));
            // The curl circle fitted to the finger joints and tips, seen along the knuckle row.
            int curlEnd = 5;
            // The circle is centred on the mean of bones 3, 6, 9 and 12, the first bone of each
            // finger past the thumb. Its axes are the wrist-to-knuckles direction and the
            // direction across it from Lat.
            Vector3 cc = Vector3.zero;
            for (int i = 1; i < curlEnd; i++) cc += f[i * 3].position;
            cc /= (curlEnd - 1);
            Vector3 lat = Lat(f);
            Vector3 pax = (cc - wrist).normalized;
            Vector3 ph = Vector3.Cross(pax, lat).normalized;
            // The result is the centre offset along pax and ph plus the radius; a failed fit
            // returns radius -1, which prints as -1000 mm.
            Vector3 cfit = CurlCircle(f, h, curlEnd, cc, pax, ph);
            r.Add("  curl circle (finger joints and tips seen along the knuckle row): centre toward tips " +
                  (cfit.x * 1000f).ToString("F0", ic) + " palmward " + (cfit.y * 1000f).ToString("F0", ic) +
                  " radius " + (cfit.z * 1000f).ToString("F0", ic) + " mm (a closed fist around a handle: radius should be about handle radius + finger half width)");
            // GripLastSize is the summary string that ScaleToHand writes.
            r.Add("  " + RaceModel.GripLastSize);
            r.Add("  last hinge line: " + RaceModel.LastGripHinge);
            return r;
        }

        // The first local rest pose a mesh carries for a child bone, as a rotation relative
        // to its parent (the mesh's own bind of the child against the inverse bind of the
        // parent maps one rest onto the other).
        private static Quaternion RestLocalOf(Mesh mesh, Transform[] bs,
            string childName, string parentName)
        {
            // An all-zero quaternion is the "unreadable" sentinel, tested by Valid.
            Matrix4x4[] pb = mesh != null ? mesh.bindposes : null;
            if (bs == null || pb == null) return new Quaternion(0f, 0f, 0f, 0f);
            // Bones are matched by name and the first match wins; bindposes follow the bones array
            // order, so the same index addresses both.
            int ci = Array.FindIndex(bs, t => t != null && t.name == childName);
            int pi = Array.FindIndex(bs, t => t != null && t.name == parentName);
            if (ci < 0 || pi < 0 || ci >= pb.Length || pi >= pb.Length)
                return new Quaternion(0f, 0f, 0f, 0f);
            // A bind pose maps world space into bone space, so the parent's bind times the inverse
            // of the child's bind gives the child's frame in parent space. The rotation is rebuilt
            // from the normalised z and y columns, which drops translation and scale.
            Matrix4x4 m = pb[pi] * pb[ci].inverse;
            UnityEngine.Vector4 zc = m.GetColumn(2);
            UnityEngine.Vector4 yc = m.GetColumn(1);
            return Quaternion.LookRotation(
                new Vector3(zc.x, zc.y, zc.z).normalized,
                new Vector3(yc.x, yc.y, yc.z).normalized);
        }

        // Compares the finger rest poses of the race mesh with those of the vanilla mesh,
        // and the current pose against either rest.
        public System.Collections.Generic.List<string> RestReport()
        {
            System.Collections.Generic.List<string> r =
                new System.Collections.Generic.List<string>();
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            // The race body is taken to be the renderer under GripHost with the most vertices,
            // skipping FEF_Skin, FEF_Lining and wing pieces.
            SkinnedMeshRenderer sr = null;
            if (GripHost != null)
                foreach (SkinnedMeshRenderer q in GripHost.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (q.sharedMesh != null && q.name != "FEF_Skin" && q.name != "FEF_Lining"
                        && !RaceModel.IsWingPiece(q.name)
                        && (sr == null || q.sharedMesh.vertexCount > sr.sharedMesh.vertexCount)) sr = q;
            // The vanilla mesh is the model entry at m_model; any index outside the array gives
            // null and ends the report.
            Mesh vm = m_vis != null && m_vis.m_models != null && m_model >= 0
                   && m_model < m_vis.m_models.Length && m_vis.m_models[m_model] != null
                ? m_vis.m_models[m_model].m_mesh : null;
            if (sr == null || vm == null || m_body == null)
            {
                r.Add("  holdrest: no race renderer or vanilla mesh");
                return r;
            }
            r.Add("  holdrest " + RaceModel.PrefabFor(m_race, m_model)
                + " (race mesh " + sr.sharedMesh.name + ", vanilla mesh " + vm.name
                + "): deg apart; rest race-vs-vanilla | now-vs-race rest | now-vs-vanilla rest");
            System.Collections.Generic.List<string> names =
                new System.Collections.Generic.List<string>();
            // This produces fifteen names, three per finger.
            foreach (string fn in FistFingers)
                for (int i = 1; i <= 3; i++) names.Add("RightHand" + fn + i);
            double tot = 0; int n = 0;
            foreach (string nm in names)
            {
                Transform t = Array.Find(sr.bones, bone => bone != null && bone.name == nm);
                if (t == null || t.parent == null)
                {
                    r.Add("  " + nm + ": bone missing");
                    continue;
                }
                // Both rests are read against the parent name of the race bone; the vanilla rest
                // is looked up among m_body's bones.
                Quaternion a = RestLocalOf(sr.sharedMesh, sr.bones, nm, t.parent.name);
                Quaternion b = RestLocalOf(vm, m_body.bones, nm, t.parent.name);
                // Bones with an unreadable rest on either mesh are left out of the mean.
                if (Valid(a) && Valid(b))
                {
                    float d = Quaternion.Angle(a, b);
                    tot += d; n++;
                    r.Add("  " + nm + " " + d.ToString("F0", ic) +
                          " | " + Quaternion.Angle(t.localRotation, a).ToString("F0", ic) +
                          " | " + Quaternion.Angle(t.localRotation, b).ToString("F0", ic) +
                          "   race rest euler " + a.eulerAngles.ToString("F0") +
                          " vanilla rest euler " + b.eulerAngles.ToString("F0") +
                          " now " + t.localEulerAngles.ToString("F0"));
                }
                else r.Add("  " + nm + ": rest unreadable");
            }
            // Prints "-" when no bone could be compared.
            r.Add("  mean rest difference " + (n > 0 ? (tot / n).ToString("F1", ic) : "-") + " deg over " + n + " bones");
            return r;
        }

        public bool HasRest { get { return m_rest != null; } }
        /// <summary>
        /// Returns the bind-pose length of the hand: wrist to Middle1, Middle1 to Middle2, and
        /// twice Middle2 to Middle3 to stand in for the segment past the last bone, times the
        /// renderer's world x scale. It returns -1 when something can't be read. For example, 80 +
        /// 40 + 2 × 25 gives 170 mm at scale 1.
        /// </summary>
        private static float HandLength(SkinnedMeshRenderer r, string side,
            Mesh mesh = null)
        {
            // The optional mesh lets vanilla bind poses be read against another renderer's bones.
            if (mesh == null && r != null) mesh = r.sharedMesh;
            if (r == null || mesh == null) return -1f;
            Transform[] bones = r.bones;
            Matrix4x4[] bind = mesh.bindposes;
            if (bones == null || bind == null) return -1f;
            Vector3[] p = new Vector3[4];
            string[] names = new string[] { side + "Hand", side + "HandMiddle1",
                side + "HandMiddle2", side + "HandMiddle3" };
            for (int i = 0; i < 4; i++)
            {
                int idx = Array.FindIndex(bones, t => t != null && t.name == names[i]);
                if (idx < 0 || idx >= bind.Length) return -1f;
                // The inverse bind pose's translation column is the bone's position in mesh space
                // at bind.
                p[i] = (Vector3)bind[idx].inverse.GetColumn(3);
            }
            return ((p[1] - p[0]).magnitude + (p[2] - p[1]).magnitude
                  + 2f * (p[3] - p[2]).magnitude) * Mathf.Abs(r.transform.lossyScale.x);
        }

        // The multiplier the weapon is scaled by so the race hand grips it as the vanilla
        // hand does, with the race hand and vanilla hand lengths behind it; cached per hand.
        Vector3 HandSizeK(HandSide h, string side)
        {
            // After the first computation, a hand state keeps its cached result until the cache is
            // cleared.
            Vector3 c; if (m_ghHandK.TryGetValue(h, out c)) return c;
            SkinnedMeshRenderer raceSkin = null;
            if (GripHost != null)
                foreach (SkinnedMeshRenderer q in GripHost.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (q.sharedMesh != null && q.name != "FEF_Skin" && q.name != "FEF_Lining"
                        && !RaceModel.IsWingPiece(q.name)
                        && (raceSkin == null || q.sharedMesh.vertexCount > raceSkin.sharedMesh.vertexCount))
                        raceSkin = q;
            Mesh vanillaMesh = m_vis != null && m_vis.m_models != null && m_model >= 0
                   && m_model < m_vis.m_models.Length && m_vis.m_models[m_model] != null
                ? m_vis.m_models[m_model].m_mesh : null;
            float raceHand = HandLength(raceSkin, side);
            float vanHand = HandLength(m_body, side, vanillaMesh);
            // The mesh's rest-pose span with the visual's own scale divided out, so a scaled-down
            // visual doesn't read as a shorter vanilla hand.
            Transform vis = m_body != null ? m_body.transform : null;
            while (vis != null && vis.name != "Visual") vis = vis.parent;
            // The length is divided by the Visual's scale relative to its parent. For example, 160
            // mm under a Visual scaled 0.8 against its parent reads as 200 mm.
            if (vis != null && vis.parent != null && vanHand > 0.0001f)
                vanHand /= Mathf.Max(Mathf.Abs(vis.lossyScale.x)
                    / Mathf.Max(Mathf.Abs(vis.parent.lossyScale.x), 0.0001f), 0.001f);
            // The ratio falls back to 1 when either length is unreadable; for example, 120 mm
            // against 180 mm gives 0.67, which is then clamped to the band.
            float ratio = raceHand > 0.0001f && vanHand > 0.0001f ? raceHand / vanHand : 1f;
            c = new Vector3(Mathf.Clamp(ratio, RaceModel.GripHandScaleLo, RaceModel.GripHandScaleHi),
                            raceHand, vanHand);
            // Whole-cache clearing bounds the dictionary, since rebuilt hands bring new HandSide
            // keys.
            if (m_ghHandK.Count > 8) m_ghHandK.Clear();
            m_ghHandK[h] = c;
            // This logs once per cache miss, not per frame.
            Jotunn.Logger.LogInfo("RaceModel grip size " + side + " " + RaceModel.PrefabFor(m_race, m_model)
                + ": hand " + (raceHand * 1000f).ToString("0") + " mm, vanilla hand "
                + (vanHand * 1000f).ToString("0") + " mm, ratio " + ratio.ToString("0.00")
                + " -> weapon x" + c.x.ToString("0.00")
                + " (band " + RaceModel.GripHandScaleLo.ToString("0.00") + ".."
                + RaceModel.GripHandScaleHi.ToString("0.00") + ")");
            return c;
        }

        // The weapon's scale: at least the hand-size ratio, raised so the handle spans the
        // knuckle row plus a margin on each side, capped at GripHandScaleMax.
        string ScaleToHand(HandSide h, string side, GameObject inst,
            float knuckleW, Vector3 c0, Vector3 a0, Vector3 kc)
        {
            // inst is dereferenced directly, so a null instance throws here.
            Transform t = inst.transform;
            Vector3 s = HandSizeK(h, side);
            // Destroyed Unity objects compare equal to null. They are collected first and removed
            // afterwards because a dictionary can't change while it is enumerated.
            if (m_ghBase.Count > 16)   // drop destroyed instances from the cache
            {
                System.Collections.Generic.List<GameObject> gone =
                    new System.Collections.Generic.List<GameObject>();
                foreach (GameObject q in m_ghBase.Keys)
                    if (q == null) gone.Add(q);
                foreach (GameObject q in gone) m_ghBase.Remove(q);
            }
            System.Collections.Generic.KeyValuePair<Vector3, float> baseEntry;
            // Each instance stores its original localScale and the factor applied so far, which is
            // 1 at first sight.
            if (!m_ghBase.TryGetValue(inst, out baseEntry))
            {
                baseEntry = new System.Collections.Generic.KeyValuePair<Vector3, float>(t.localScale, 1f);
                m_ghBase[inst] = baseEntry;
            }
            float appliedK = baseEntry.Value;
            // curScale is the world scale without this code's factor; for example, lossy 1.2 with
            // an applied factor of 1.5 gives 0.8.
            float curScale = Mathf.Abs(t.lossyScale.x) / Mathf.Max(appliedK, 1e-4f);
            string prefab = inst.name.Replace("(Clone)", "").Trim();
            // The handle's measured span along its axis, else the last value measured for this prefab.
            float handleM = HandleSpanLocal(inst, c0, a0, kc);
            if (handleM > 1e-4f)
                RaceModel.s_handleSpan[prefab] = handleM;
            else
            {
                float prev; if (RaceModel.s_handleSpan.TryGetValue(prefab, out prev)) handleM = prev;
            }
            // The needed handle length is the knuckle row plus, on each side, the larger of
            // GripPommelMargin and 12% of the row. For example, a 0.08 m row with a 0.015 m margin
            // needs 0.11 m, so a 0.1 m handle needs x1.1.
            float needM = knuckleW > 0f ? knuckleW + 2f * Mathf.Max(RaceModel.GripPommelMargin, 0.12f * knuckleW) : -1f;
            float reqScale = handleM > 1e-4f && needM > 0f ? needM / handleM : 0f;
            // For example, a held scale of 1.1 over a curScale of 0.8 gives wantK 1.375, so the
            // world scale lands on 1.1.
            float heldScale = Mathf.Min(Mathf.Max(s.x, reqScale), RaceModel.GripHandScaleMax);
            float wantK = curScale > 1e-5f ? heldScale / curScale : 1f;
            // localScale is only rewritten when the factor moves by more than 0.005. It is always
            // set from the stored base, so repeated calls never compound.
            if (Mathf.Abs(wantK - baseEntry.Value) > 0.005f)
            {
                t.localScale = baseEntry.Key * wantK;
                m_ghBase[inst] = new System.Collections.Generic.KeyValuePair<Vector3, float>(baseEntry.Key, wantK);
            }
            // The summary is rebuilt and logged on every call.
            RaceModel.GripLastSize = " size: hand " + (s.y * 1000f).ToString("0")
                + " mm / vanilla " + (s.z * 1000f).ToString("0")
                + " mm -> x" + s.x.ToString("0.00")
                + "; knuckle row " + (knuckleW * 1000f).ToString("0") + " mm + 2 x "
                + (RaceModel.GripPommelMargin * 1000f).ToString("0") + " mm needs a handle of "
                + (needM * 1000f).ToString("0") + " mm, handle at x1 "
                + (handleM * 1000f).ToString("0") + " mm -> at least x"
                + reqScale.ToString("0.00") + "; weapon world x" + heldScale.ToString("0.00")
                + (heldScale >= RaceModel.GripHandScaleMax - 0.001f ? " (at the cap)" : "") + ";";
            Jotunn.Logger.LogInfo("RaceModel grip size2 " + RaceModel.PrefabFor(m_race, m_model) + ":" + RaceModel.GripLastSize);
            return RaceModel.GripLastSize;
        }

        // The handle's length along its axis at unit scale: from the thinnest profile bin near
        // the knuckle row, the run of bins no thicker than the threshold.
        float HandleSpanLocal(GameObject inst, Vector3 c0, Vector3 a0, Vector3 kc)
        {
            // Key is the profile's start along the axis; Value is the per-bin thickness, where
            // negative bins count as gaps that don't stop the run.
            KeyValuePair<float, float[]> prof = ItemProfile(inst, c0, a0);
            if (prof.Value == null) return -1f;
            Transform t = inst.transform;
            // ampA converts the 6 mm world margin into local units.
            float ampA = Mathf.Abs(t.lossyScale.x);
            if (ampA < 1e-5f) return -1f;
            float[] span = prof.Value;
            int sn = span.Length;
            // The knuckle centre is projected onto the handle axis in local space and turned into
            // a bin index, clamped into the array.
            int sI = Mathf.Clamp((int)((Vector3.Dot(t.InverseTransformPoint(kc) - c0, a0) - prof.Key) / GripBin),
                                 0, sn - 1);
            const int sW = 5;   // search half-width around the knuckle row, in bins
            float sLo = float.MaxValue;
            int sS = sI;
            // The search looks for the thinnest non-negative bin within five bins of the knuckle
            // row.
            for (int q = Mathf.Max(0, sI - sW); q <= Mathf.Min(sn - 1, sI + sW); q++)
                if (span[q] >= 0f && span[q] < sLo) { sLo = span[q]; sS = q; }
            if (sLo == float.MaxValue) return -1f;
            // The threshold is the larger of 1.5 times the thinnest bin and the thinnest bin plus
            // 6 mm of world size; for example, 0.02 at scale 1 gives max(0.03, 0.026) = 0.03.
            float sThr = Mathf.Max(sLo * 1.5f, sLo + 0.006f / ampA);
            // The run grows both ways from the thinnest bin, and its length is the bin count times
            // GripBin.
            int sA = sS, sB = sS;
            while (sA + 1 < sn && (span[sA + 1] < 0f || span[sA + 1] <= sThr)) sA++;
            while (sB - 1 >= 0 && (span[sB - 1] < 0f || span[sB - 1] <= sThr)) sB--;
            return (sA - sB + 1) * GripBin;
        }

        // The least-squares circle through the fingers' joints, each finger taken with its
        // segment tip, in the plane of palmAx and palmar: the centre along palmAx and palmar,
        // and the radius, negative when the fit lacks enough points or is degenerate.
        private static Vector3 CurlCircle(
            Transform[] f, HandSide h, int kEnd,
            Vector3 kc, Vector3 palmAx, Vector3 palmar)
        {
            // These are the sums for the algebraic circle fit u² + v² + E u + F v + G = 0, with w2
            // = u² + v².
            double su = 0, sv = 0, su2 = 0, sv2 = 0, suv = 0, su3 = 0, suv2 = 0, su2v = 0;
            int q = 0;
            // The thumb at index 0 is skipped. Each other finger adds four points, its three
            // joints and its tip, and is skipped when a later bone or the segment is missing.
            for (int i = 1; i < kEnd; i++)
            {
                int j = i * 3 + 2;
                if (f[i * 3 + 1] == null || f[j] == null || !h.SegOk[j]) continue;
                Vector3 tip = f[j].position + Seg(h, j);
                if (f[i * 3] == null) continue;
                Vector3[] joints = new Vector3[] { f[i * 3].position, f[i * 3 + 1].position,
                                                   f[i * 3 + 2].position, tip };
                foreach (Vector3 pt in joints)
                {
                    double u = Vector3.Dot(pt - kc, palmAx);
                    double v = Vector3.Dot(pt - kc, palmar);
                    double w2 = u * u + v * v;
                    su += u; sv += v; su2 += u * u; sv2 += v * v; suv += u * v;
                    su3 += u * w2; suv2 += v * w2; su2v += w2;
                    q++;
                }
            }
            // At least six points, so at least two fingers, are needed.
            if (q < 6) return new Vector3(0, 0, -1);
            // Solve the least squares system for the centre.
            double[,] a = new double[3, 3] { { su2, suv, su }, { suv, sv2, sv }, { su, sv, q } };
            double[] b = new double[3] { -su3, -suv2, -su2v };
            double det = a[0, 0] * (a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1])
                       - a[0, 1] * (a[1, 0] * a[2, 2] - a[1, 2] * a[2, 0])
                       + a[0, 2] * (a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0]);
            // A near-zero determinant, as with collinear points, counts as a failed fit.
            if (System.Math.Abs(det) < 1e-18) return new Vector3(0, 0, -1);
            // Cramer's rule: column c is replaced by b and the determinant is taken again.
            System.Func<int, double> repl = delegate(int c) {
                double[,] m = (double[,])a.Clone();
                for (int i = 0; i < 3; i++) m[i, c] = b[i];
                return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                     - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                     + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            };
            double E = repl(0) / det, F = repl(1) / det;
            double G = repl(2) / det;
            // The centre is (-E/2, -F/2) and the radius squared is E²/4 + F²/4 - G. For example,
            // centre (0.01, 0.02) and radius 0.03 give E = -0.02, F = -0.04 and G = -0.0004, so
            // disc = 0.0009 and r = 0.03.
            double disc = E * E / 4 + F * F / 4 - G;
            if (disc <= 0) return new Vector3(0, 0, -1);
            return new Vector3((float)(-E / 2), (float)(-F / 2),
                               (float)System.Math.Sqrt(disc));
        }

        // The fixed fist's closure from the settings (0 none, 1 fully closed), with a note for the log.
        float FixedFist(out string note)
        {
            // Settings outside 0..1 are clamped; for example, 1.3 reports 100 percent.
            float c = UnityEngine.Mathf.Clamp01(RaceModel.GripFistFixed);
            note = " fist close " + (c * 100f).ToString("0") + " percent (the fixed fist);";
            return c;
        }

        // Drops every hand read (bones, binds, signs and hand states) so the next
        // build reads them again.
        void DropHands()
        {
            // The sign array is replaced by fifteen fresh zeros rather than left null.
            m_fistR = m_fistL = null; m_fistBind = null; m_fistSign = new float[15];
            m_armR = m_armL = null;
            // Nulling m_ghR makes the next ApplyGripHinge rebuild both sides through GripSide.
            m_hsR = m_hsL = null; m_ghR = m_ghL = null;
        }

        // The parent-local rest rotation of a bone, read from the grip host's mesh bind poses;
        // all zero when it can't be read.
        Quaternion BindLocal(Transform child)
        {
            // This reads the first renderer found under GripHost, not the largest one chosen in
            // RestReport, and matches bones by transform identity rather than by name.
            SkinnedMeshRenderer r = GripHost != null ? GripHost.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (r == null || r.sharedMesh == null || child == null || child.parent == null) return new Quaternion(0f, 0f, 0f, 0f);
            Transform[] bones = r.bones;
            Matrix4x4[]  bind = r.sharedMesh.bindposes;
            int ci = System.Array.IndexOf(bones, child), pi = System.Array.IndexOf(bones, child.parent);
            if (ci < 0 || pi < 0 || ci >= bind.Length || pi >= bind.Length) return new Quaternion(0f, 0f, 0f, 0f);
            Matrix4x4 m = bind[pi] * bind[ci].inverse;
            Vector4 zcol = m.GetColumn(2), ycol = m.GetColumn(1);
            return Quaternion.LookRotation(new Vector3(zcol.x, zcol.y, zcol.z).normalized,
                                           new Vector3(ycol.x, ycol.y, ycol.z).normalized);
        }
        /// <summary>
        /// The all-zero quaternion is the sentinel for an unreadable rest; a real rotation has unit
        /// length and so is never all zero.
        /// </summary>
        static bool Valid(Quaternion q) { return q.x != 0f || q.y != 0f || q.z != 0f || q.w != 0f; }
        /// <summary>
        /// Builds one hand's state from the fifteen finger bones: the wrist and forearm are found
        /// by name in st.Bones, then the per-bone rests are read and MeshAxes runs.
        /// </summary>
        HandSide MakeSide(RestState st, string side, Transform[] f)
        {
            HandSide h = new HandSide();
            h.F = f;
            h.Hand = Array.Find(st.Bones, t => t != null && t.name == side + "Hand");
            h.Fore = Array.Find(st.Bones, t => t != null && t.name == side + "ForeArm");
            // A null finger bone gets the all-zero rest.
            for (int i = 0; i < 15; i++) h.Bind[i] = BindLocal(f[i]);
            MeshAxes(h);   // live finger axes, for the live hinge
            // KeepThumb is set when the prefab is listed in KeepBindThumb; a null prefab is looked
            // up as an empty string.
            h.KeepThumb = KeepBindThumb.Contains(RaceModel.PrefabFor(m_race, m_model) ?? "");
            return h;
        }
    }
}
