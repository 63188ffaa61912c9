/*
 * Poses a character's hand around a held item and writes a diagnostic line about the result; two
 * further methods build text reports of finger angles and skinned bone positions. HingeHand checks
 * that the item's long axis passes within 200 mm (as logged) of the knuckles and resets the
 * fifteen finger bones to bind. It then closes the four fingers on hinges built from each segment
 * and the hand's lateral line, and turns and flexes the thumb. On the right side it can also
 * rescale the item to the knuckle width, seat its axis in the hollow the curled fingers leave, and
 * slide it along the handle. m_ghMeas caches each hand's measurements, and m_ghSlid keeps each
 * item's seating shift across calls so every pass measures from where the item sat before seating.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Writes to bone and item transforms in place, so step order matters: fingers close before
        /// the hollow is measured, and the item is rescaled before it is seated, so seating uses
        /// the rescaled axis. Early exits leave their reason in RaceModel.GripHingeWhy, except a
        /// missing knuckle bone, which is reported through log.
        /// </summary>
        private void HingeHand(
            HandSide h, string side, GameObject inst, List<string> log)
        {
            if (h == null || h.Hand == null || inst == null)
            {
                RaceModel.GripHingeWhy = side + ": no hand or no item instance";
                return;
            }
            // f is read as finger*3 + joint over fifteen slots: slots 0–2 are the joints the thumb
            // block poses, and each finger's proximal joint sits at a multiple of three.
            var f = h.F;
            if (f[3] == null || f[GaNA] == null)
            {
                log.Add(side + ": no knuckle bones");
                return;
            }
            // fc and bp come back in the item's local space; they are turned to world space here
            // and again after any rescaling.
            if (!ItemAxis(inst, out var fc, out var bp, out var scl, out var rlen))
            {
                RaceModel.GripHingeWhy = side + ": the item has no readable long axis";
                return;
            }
            string qa = "";
            Transform it = inst.transform;
            Vector3 bf = it.TransformPoint(fc);
            Vector3 ii = it.TransformDirection(bp);
            Vector3 ax = ii.normalized;
            Vector3 origin = bf;
            // m_ghSlid holds the sideways shift the seating step applied, in the parent's frame.
            // Subtracting it tests the axis where it lay before seating, so repeated calls compare
            // against the same unseated position.
            if (m_ghSlid.TryGetValue(inst, out var slid) && it.parent != null)
                origin = bf - it.parent.TransformVector(slid);
            Vector3 kc = (f[3].position + f[GaNA].position) * 0.5f;
            // The item's axis has to pass near the knuckles
            if (LineDist(kc, origin, ax) > 0.200f)
            {
                RaceModel.GripHingeWhy = side + $": knuckles {LineDist(kc, origin, ax) * 1000f:0} mm from the item axis";
                return;
            }
            // Measured once per hand object; meas.x is used and logged as the finger half width
            // and meas.y as the palm half.
            if (!m_ghMeas.TryGetValue(h, out var meas))
                m_ghMeas[h] = meas = MeasureHand(h, side);
            // The hand back to its bind posture
            for (int i = 0; i < 15; i++)
            {
                // Every call starts from bind, so angles below are measured from a known posture
                // and repeated calls do not compound. A missing bone or an invalid bind quaternion
                // keeps its current rotation.
                if (f[i] != null && Valid(h.Bind[i]))
                    f[i].localRotation = h.Bind[i];
            }
            // On the right only, opt in: tilt the wrist by up to thirty degrees
            if (side == "Right" && RaceModel.GripWristDrop > 0f)
            {
                // The tilt axis is the normal of the plane holding the knuckle line and the
                // wrist-to-knuckle-midpoint line. It is skipped when the two are parallel.
                // GripWristDrop 45 gives a 30° tilt.
                Vector3 cs = f[3].position - f[GaNA].position;
                Vector3 ss = cs.normalized;
                Vector3 ws = (f[3].position + f[GaNA].position) * 0.5f - h.Hand.position;
                Vector3 msc = ws.normalized;
                Vector3 rn = Vector3.Cross(ss, msc);
                if (rn.sqrMagnitude > 1e-6f)
                    h.Hand.rotation = Quaternion.AngleAxis(Mathf.Min(RaceModel.GripWristDrop, 30f), rn.normalized) * h.Hand.rotation;
            }
            // The lateral line from Lat serves as the hinge reference for every finger and as one
            // axis of the thumb's opposition angle.
            Vector3 mx = Lat(f);
            Vector3 avk = Vector3.zero;
            int yk = 0;
            // The mean knuckle; when the Pinky copies the Ring it is left out
            bool hasPinky = f[6] != null && f[9] != null && PinkyCopiesRing(
                f[6].position,
                f[9].position,
                f[GaNA].position);
            // When PinkyCopiesRing is true (held in hasPinky), kEnd is 4 and only f[3], f[6] and
            // f[9] are averaged; otherwise f[12] joins them. Both the reach step and the hollow
            // measure use this bound.
            int kEnd = hasPinky ? 4 : 5;
            for (int k = 1; k < kEnd; k++)
            {
                if (f[k * 3] != null)
                {
                    avk += f[k * 3].position;
                    yk++;
                }
            }
            // yk is at least one, because f[3] was checked for null above.
            avk /= yk;
            Vector3 gwd = avk - h.Hand.position;
            Vector3 ggj = gwd.normalized;
            // awr is perpendicular to both the wrist-to-knuckle line and the lateral line. It is
            // negated on the left to mirror the cross product, and the roll, the hinge signs, the
            // hollow centre and the logged palmward offsets all read it.
            Vector3 nb = Vector3.Cross(ggj, mx);
            Vector3 awr = nb.normalized;
            if (side == "Left")
                awr = -awr;
            float ajp = meas.x;
            float axs = GripRadiusAt(inst, bf, ax, avk, ItemRadius(inst, it.lossyScale.x));
            // Each finger's hinge sign
            float[] csm = new float[5];
            // A measured fist for this prefab overrules the close on the right
            FistSpec specf = RaceModel.FistSpecFor(RaceModel.PrefabFor(m_race, m_model));
            // fx is true only on the right with a measured fist; it replaces the close share and
            // skips rescaling, seating and sliding.
            bool fx = specf != null && side == "Right";
            // Closes the four fingers by the given share of their limits
            Action<float> pose = (arm) =>
            {
                // Hinge signs are found afresh from the bones on each call, so the old ones are
                // cleared.
                Array.Clear(csm, 0, 5);
                for (int i = 1; i < 5; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        int s = i * 3 + j;
                        Transform b = f[s];
                        if (b == null || !Valid(h.Bind[s]))
                            continue;
                        // Each bone returns to bind just before its own turn, after its parent has
                        // been posed, so the angle read below is relative to the already bent
                        // parent segment.
                        b.localRotation = h.Bind[s];
                        // A bone whose segment is flagged bad stays at bind and gets no flexion.
                        if (!h.SegOk[s])
                            continue;
                        Vector3 di = Seg(h, s);
                        if (di.sqrMagnitude < 1e-8f)
                            continue;
                        Vector3 ed = di.normalized;
                        // The proximal joint first rolls toward the palm axis, by at most twenty-five degrees
                        if (j == 0)
                        {
                            Vector3 df = ed - awr * Vector3.Dot(ed, awr);
                            if (df.sqrMagnitude > 1e-6f)
                            {
                                float roll = Vector3.SignedAngle(df.normalized, ggj, awr);
                                // A worked case: at arm 0.25 a measured roll of 40° clamps to 25°
                                // and scales by 0.5, giving 12.5°. From arm 0.5 upward the full
                                // clamped roll applies.
                                float rolla = Mathf.Clamp(roll, -25f, 25f) * Mathf.Clamp01(arm / 0.50f);
                                b.rotation = Quaternion.AngleAxis(rolla, awr) * b.rotation;
                                // The segment is read again, because the roll moved it.
                                ed = Seg(h, s).normalized;      // the segment that followed the roll
                            }
                        }
                        // Perpendicular to that segment, in the traced lateral line
                        Vector3 dk = mx - ed * Vector3.Dot(mx, ed);
                        if (dk.sqrMagnitude < 1e-6f)
                            continue;
                        dk.Normalize();
                        // The hinge sign, taken at each finger's first joint
                        if (j == 0 || csm[i] == 0f)
                            csm[i] = Vector3.Dot(Vector3.Cross(dk, ed), awr) > 0f
                                ? +1f : -1f;
                        float dmax = RaceModel.FingerFlexMax[j];
                        // The current flexion is taken against the parent segment, or against the
                        // wrist-to-knuckle line for the proximal joint, and signed so that closing
                        // counts as positive.
                        float ang = Vector3.SignedAngle(
                            j == 0 ? ggj : Seg(h, s - 1).normalized, ed, dk)
                            * csm[i];
                        // Closes toward the share of the joint's limit, never opening it
                        float wmax = specf != null
                            ? specf.Finger[(i - 1) * 3 + j]
                            : arm * RaceModel.GripFistShape[j];
                        // A worked case: limit 90 and share 0.5 give a 45° target. A joint already
                        // bent 10° turns 35° more. A joint bent 50° gets zero, so it is left as it
                        // is.
                        float lim = Mathf.Max(0f, wmax * dmax - ang);
                        b.rotation = Quaternion.AngleAxis(csm[i] * lim, dk) * b.rotation;
                    }
                }
            };
            // The hollow of the closed fist: its centre toward the tips and palmward from the knuckles, its mean radius in z
            Func<Vector3> reach = () =>
            {
                // Each complete finger adds its knuckle, middle, distal and tip points to ap, and
                // the same points without the knuckle to tp.
                var ap = new List<Vector3>();
                var tp = new List<Vector3>();
                for (int i = 1; i < kEnd; i++)
                {
                    if (f[i * 3] == null || f[i * 3 + 1] == null || f[i * 3 + 2] == null || !h.SegOk[i * 3 + 2])
                        continue;
                    // The fingertip is the distal joint plus its segment
                    Vector3 p = f[i * 3 + 2].position + Seg(h, i * 3 + 2);
                    ap.Add(f[i * 3 + 0].position);
                    ap.Add(f[i * 3 + 1].position);
                    ap.Add(f[i * 3 + 2].position);
                    ap.Add(p);
                    tp.Add(f[i * 3 + 1].position);
                    tp.Add(f[i * 3 + 2].position);
                    tp.Add(p);
                }
                // Fewer than eight points means fewer than two complete fingers. z = -1 marks no
                // hollow, and callers test z > 0.
                if (ap.Count < 8)
                    return new Vector3(0f, 0f, -1f);
                // The centre of all joints and tips
                float ku = 0f;
                float hu = 0f;
                foreach (var p in ap)
                {
                    ku += Vector3.Dot(p - avk, ggj);
                    hu += Vector3.Dot(p - avk, awr);
                }
                ku /= ap.Count;
                hu /= ap.Count;
                // The radius of the circle the joints fill, in the plane they fill it in
                float rs = 0f;
                foreach (var p in tp)
                {
                    float a = Vector3.Dot(p - avk, ggj) - ku;
                    float b2 = Vector3.Dot(p - avk, awr) - hu;
                    rs += Mathf.Sqrt(a * a + b2 * b2);
                }
                return new Vector3(ku, hu, rs / tp.Count);
            };
            // A negative per-prefab close means none is set. The close then comes from FixedFist
            // on the right when scaling to the hand, and otherwise from the global GripFistClose.
            float hinged = RaceModel.GripCloseFor(RaceModel.PrefabFor(m_race, m_model));
            string qgx = "";
            float wtb;
            if (hinged >= 0f)
                wtb = Mathf.Clamp01(hinged);
            else if (RaceModel.GripScaleToHand && side == "Right")
                wtb = FixedFist(out qgx);
            else
                wtb = Mathf.Clamp01(RaceModel.GripFistClose);
            // With a fist spec the argument is 1. That only sets the proximal roll to full, since
            // the shares come from the spec.
            pose(fx ? 1f : wtb);
            // Scales the item to the hand's width across the knuckles
            if (side == "Right" && RaceModel.GripScaleToHand && !fx)
            {
                // Slot 9 stands in when the Pinky copies the Ring. eec is the knuckle span plus a
                // finger half width on each side: a 70 mm span with ajp 9 mm gives 88 mm. It is -1
                // when a bone is missing.
                int mj = hasPinky ? 9 : GaNA;
                float eec = f[3] != null && f[mj] != null
                    ? (f[3].position - f[mj].position).magnitude + 2f * ajp : -1f;
                qa = ScaleToHand(
                    h, side, inst, eec, fc, bp, avk);
                // ScaleToHand may change the item's transform, so the world grip point, the axis
                // and the grip radius are rebuilt from the same local fc and bp.
                bf = it.TransformPoint(fc);
                ii = it.TransformDirection(bp);
                ax = ii.normalized;
                axs = GripRadiusAt(inst, bf, ax, avk,
                    ItemRadius(inst, it.lossyScale.x));
            }
            // The hollow from the curled fingers, else from the joints themselves
            Vector3 qk = RaceModel.GripScaleToHand
                ? CurlCircle(f, h, kEnd, avk, ggj, awr)
                : new Vector3(0f, 0f, -1f);
            if (qk.z <= 0f) qk = reach();
            // Which bone each finger joint resolved to, logged once per side and prefab
            try
            {
                // The key is kept in the set shared on RaceModel, so each side and prefab pair is
                // logged once. Any exception while logging is discarded, so posing still
                // completes.
                string fksLog = side + RaceModel.PrefabFor(m_race, m_model);
                if (!RaceModel.s_gripBoneLogged.Contains(fksLog))
                {
                    RaceModel.s_gripBoneLogged.Add(fksLog);
                    for (int ml = 0; ml < 15; ml++)
                    {
                        Jotunn.Logger.LogInfo(
                            "RaceModel grip bone " + fksLog + " " + FistFingers[ml / 3] + (ml % 3 + 1)
                            + ": looked for " + side + "Hand" + FistFingers[ml / 3]
                            + (ml % 3 + 1) + " found "
                            + (f[ml] != null ? f[ml].name : "NO") + " segOk " + h.SegOk[ml]
                            + " bindEuler "
                            + (Valid(h.Bind[ml])
                                ? h.Bind[ml].eulerAngles.ToString("0.0") : "invalid")
                            + " afterEuler "
                            + (f[ml] != null
                                ? f[ml].localEulerAngles.ToString("0.0") : "-"));
                    }
                }
            }
            catch (Exception)
            {
            }
            float ake = 0f;
            if (side == "Right" && RaceModel.GripSeat && qk.z > 0f && !fx)
            {
                // The item's axis moved into the hollow, with this prefab's seat offset
                Vector2 seat = RaceModel.GripSeatFor(RaceModel.PrefabFor(m_race, m_model));
                // A worked case: hollow (0.020, 0.015) with a seat offset (0.005, -0.003) gives a
                // target 0.025 toward the tips and 0.012 palmward of the mean knuckle.
                Vector3 tgt = avk + ggj * (qk.x + seat.x) + awr * (qk.y + seat.y);
                // at is the point on the item's axis line nearest the target.
                Vector3 at = bf + ax * Vector3.Dot(tgt - bf, ax);
                // The blade follows the line from the Pinky knuckle to the Index knuckle, tilted toward the palm axis
                Vector3 av = f[3].position - f[GaNA].position;
                Vector3 axy = av.normalized;
                Vector3 awa = Quaternion.AngleAxis(
                    RaceModel.GripBladeTilt, Vector3.Cross(axy, ggj)) * axy;
                Vector3 rf = awa.normalized;
                // rf is used when bf lies at or beyond at along ax, otherwise -rf.
                Vector3 awz = Vector3.Dot(bf - at, ax) >= 0f ? rf : -rf;
                if (RaceModel.GripSeatTurn)
                {
                    // Turned onto that line, keeping the point nearest the target in place
                    it.rotation = Quaternion.FromToRotation(ax, awz) * it.rotation;
                    it.position += at - (it.TransformPoint(fc)
                        + awz * Vector3.Dot(at - it.TransformPoint(fc), awz));
                    bf = it.TransformPoint(fc);
                    ax = awz;
                }
                // Only the part of the offset across the axis is kept, so the item moves sideways
                // onto the target without sliding along its length. ake records how far.
                Vector3 fz = tgt - bf;
                fz -= ax * Vector3.Dot(fz, ax);
                it.position += fz;
                bf += fz;
                ake = fz.magnitude;
                // Its displacement, kept in the parent's frame, so the next pass measures from where the item sat before
                if (it.parent != null)
                {
                    // A missing entry reads as zero, so shifts from successive passes add up.
                    m_ghSlid.TryGetValue(inst, out var prior);
                    m_ghSlid[inst] = prior + it.parent.InverseTransformVector(fz);
                    // Past sixteen entries, keys that compare equal to null are dropped, which for
                    // Unity objects includes destroyed ones.
                    if (m_ghSlid.Count > 16)
                    {
                        var dead = new List<GameObject>();
                        foreach (var k in m_ghSlid.Keys)
                            if (k == null) dead.Add(k);
                        foreach (var k in dead) m_ghSlid.Remove(k);
                    }
                }
            }
            string ext = "";
            // Expresses a vector in this component's forward, right and up, for the log.
            Func<Vector3, string> dir = v => "(fwd " + Vector3.Dot(v, transform.forward).ToString("0.00")
                + " right "
                + Vector3.Dot(v, transform.right).ToString("0.00") + " up "
                + Vector3.Dot(v, transform.up).ToString("0.00") + ")";
            // nc is the axis direction pointing from the mean knuckle toward the grip point.
            Vector3 nc = Vector3.Dot(bf - avk, ax) >= 0f ? ax : -ax;
            ext = " blade " + dir(nc) + " hand " + dir(ggj) + " thumb side " + dir((f[3].position - f[GaNA].position).normalized) + ";";
            // The degrees logged are wtb × FingerFlexMax × GripFistShape per joint.
            var sb = new StringBuilder(
                side
                + $": fingers closed {wtb * 100f:0} percent of the human limits ({wtb * RaceModel.FingerFlexMax[0] * RaceModel.GripFistShape[0]:0}/{wtb * RaceModel.FingerFlexMax[1] * RaceModel.GripFistShape[1]:0}/{wtb * RaceModel.FingerFlexMax[2] * RaceModel.GripFistShape[2]:0} deg)," + qa + qgx + $" {ext}"
                + $"{(hasPinky ? " three fingers (the Pinky copies the Ring, counted once);" : "")} hollow radius {qk.z * 1000f:0} mm at {qk.x * 1000f:0} mm toward the tips, {qk.y * 1000f:0} mm palmward;");
            sb.Append(" Th");
            // The thumb: turned about the palm axis to its opposition angle, then flexed on hinges across its own segments
            if (f[0] != null && f[1] != null
                && f[2] != null && h.SegOk[0] && h.SegOk[1] && h.SegOk[2]
                && Valid(h.Bind[0]) && Valid(h.Bind[1]) && Valid(h.Bind[2]))
            {
                // itt holds each hinge in its bone's own frame, taken at bind so it turns with the
                // bone; cet holds the same hinges in world space.
                Vector3[] itt = new Vector3[3];
                Vector3[] cet = new Vector3[3];
                bool flexOk = true;
                for (int ai = 0; ai < 3; ai++)
                {
                    Vector3 haa = Seg(h, ai); Vector3 iel = haa.normalized;
                    // The hinge is awr with its part along the segment removed. If it vanishes,
                    // flexOk is false and neither the opposition nor the flexion is applied, so
                    // the thumb stays at bind.
                    Vector3 cla = awr - iel * Vector3.Dot(awr, iel);
                    if (cla.sqrMagnitude < 1e-6f) { flexOk = false; break; }
                    cla.Normalize();
                    // A positive turn about cla moves a vector v toward cla × v. Flipping cla so
                    // that this cross product points at f[GaNA] makes positive angles close the
                    // thumb toward that side.
                    if (Vector3.Dot(Vector3.Cross(cla, iel), f[GaNA].position - f[ai].position) < 0f)
                        cla = -cla;          // the hinge has to close the thumb toward the Pinky side
                    itt[ai] = Quaternion.Inverse(f[ai].rotation) * cla;
                    cet[ai] = cla;
                }
                // The opposition: the thumb's angle around the palm axis, turned to the asked one
                float ezm = Vector3.Dot(Vector3.Cross(mx, awr), ggj) > 0f ? 1f : -1f;
                Vector3 xh0 = Seg(h, 0); Vector3 ahj = xh0.normalized;
                Vector3 uhv = ahj - ggj * Vector3.Dot(ahj, ggj);
                // mlu is the proximal segment's angle around ggj: 0° along mx and 90° along awr.
                // With mlu 20 and a target of 60, DeltaAngle gives a 40° turn.
                float mlu = Mathf.Atan2(Vector3.Dot(uhv, awr), Vector3.Dot(uhv, mx)) * Mathf.Rad2Deg;
                Quaternion cqs = Quaternion.AngleAxis(
                    Mathf.DeltaAngle(mlu, specf != null ? specf.ThumbPhi : RaceModel.GripThumbPhi) * ezm, ggj);
                Quaternion gnz = cqs;
                // clt and ald are the distal segment and its hinge as they would be after the
                // turn; no bone has moved yet.
                Vector3 clt = gnz * Seg(h, 2).normalized;
                Vector3 ald = cqs * cet[2];
                float qot = (specf != null ? specf.ThumbBeta : RaceModel.GripThumbBeta) * Mathf.Deg2Rad;
                // The target direction is ggj at beta 0 and -mx at beta 90.
                Vector3 anf = Mathf.Cos(qot) * ggj - Mathf.Sin(qot) * mx;
                clt -= ald * Vector3.Dot(clt, ald);
                anf -= ald * Vector3.Dot(anf, ald);
                // Both vectors are taken in the plane of the distal hinge and the angle is wrapped
                // to [0, 360), so the thumb only flexes forward.
                float aey = Vector3.SignedAngle(clt, anf, ald);
                if (aey < 0f) aey += 360f;
                // The flexion needed, as a share of the thumb's whole range, spread over its joints by their own limits
                float sweep = Mathf.Clamp01(aey / (RaceModel.ThumbFlexMax[0] + RaceModel.ThumbFlexMax[1] + RaceModel.ThumbFlexMax[2]));
                Action<float> euo = (anc) =>
                {
                    // Resets the thumb to bind, applies the opposition to the base bone in world
                    // space, then turns each joint about its stored local hinge by anc × sweep ×
                    // its own limit; child joints inherit the parent's turn.
                    for (int bdg = 0; bdg < 3; bdg++) f[bdg].localRotation = h.Bind[bdg];
                    f[0].rotation = gnz * f[0].rotation;
                    for (int ec = 0; ec < 3; ec++) f[ec].localRotation
                        = f[ec].localRotation * Quaternion.AngleAxis(anc * sweep * RaceModel.ThumbFlexMax[ec], itt[ec]);
                };
                float angc = Mathf.Clamp01(specf != null ? specf.ThumbClose : RaceModel.GripThumbClose);
                if (flexOk) euo(angc);
                sb.Append(flexOk
                    ? $" closed {angc * 100f:0} percent (opposition {RaceModel.GripThumbOpp * angc:0}, flex {angc * RaceModel.ThumbFlexMax[0]:0}/{angc * RaceModel.ThumbFlexMax[1]:0}/{angc * RaceModel.ThumbFlexMax[2]:0} deg, hinges only)"
                    : " no flex axis");
            }
            if (side == "Right" && RaceModel.GripSeat && RaceModel.GripAlongHandle && qk.z > 0f && !fx)
            {
                // bf is passed by reference so that the final log uses the point SeatAlongHandle
                // leaves it at.
                SeatAlongHandle(
                    h, inst, fc, bp, ref bf, ax, avk,
                    kEnd, ajp, axs, qk.z, out var along);
                sb.Append(along);
            }
            Vector2 seatF = RaceModel.GripSeatFor(RaceModel.PrefabFor(m_race, m_model));
            if (hinged >= 0f || seatF != Vector2.zero)
                sb.Append(" body datum: close "
                    + (hinged >= 0f ? hinged.ToString("0.00") : "none")
                    + ", seat offset " + (seatF.x * 1000f).ToString("0") + "/" + (seatF.y * 1000f).ToString("0") + " mm (tips/palmward);");
            // Palm side is the awr offset, from the mean knuckle, of the axis point nearest it; a
            // positive value means palmward along awr.
            sb.Append(" (seat moved " + (ake * 1000f).ToString("0") + " mm, palm half " + (meas.y * 1000f).ToString("0")
                + " mm, grip radius " + (axs * 1000f).ToString("0") + " mm, finger half width " + (ajp * 1000f).ToString("0") + " mm, grip to knuckles "
                + (LineDist(avk, bf, ax) * 1000f).ToString("0") + " mm, palm side "
                + (Vector3.Dot(bf + ax * Vector3.Dot(avk - bf, ax) - avk, awr) * 1000f).ToString("0") + " mm)");
            log.Add(sb.ToString());
            RaceModel.GripHingeWhy = side + ": posed";
            // The frame stamps let other code see when this hand was last posed.
            RaceModel.GripHingeFrame = Time.frameCount;
            if (side == "Right") RightHeldFrame = Time.frameCount;
        }

        // Each finger joint's angle from its bind rotation, in degrees
        public string HandReport()
        {
            // Without a rest state there are no bones to compare.
            var rs = m_rest;
            if (rs == null)
                return "no rest state";
            // m_ghR is preferred when set; otherwise the right hand is looked up from the rest
            // state.
            var hs = m_ghR != null ? m_ghR : GripSide(rs, "Right");
            if (hs == null)
                return "no hand";
            var sb = new StringBuilder("from bind:");
            for (int i = 0; i < 5; i++)
            {
                sb.Append(" " + FistFingers[i].Substring(0, 2));
                for (int j = 0; j < 3; j++)
                {
                    // Quaternion.Angle gives 0–180 whole degrees from bind per joint. A missing
                    // bone or an invalid bind prints "-".
                    var t = hs.F[i * 3 + j];
                    sb.Append(
                        (j == 0 ? " " : "/") +
                        (t == null || !Valid(hs.Bind[i * 3 + j])
                            ? "-"
                            : Quaternion.Angle(t.localRotation, hs.Bind[i * 3 + j])
                                .ToString("0")));
                }
            }
            return sb.ToString();
        }

        // Where every copy of a skinned bone really sits, with the vertices it owns, so we can tell a bone from a decoy one
        public string BindDump(string boneName)
        {
            var sb = new StringBuilder();
            if (m_player == null)
                return "no player";
            // The true argument includes renderers on inactive objects.
            foreach (var smr in m_player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null)
                    continue;
                var bones = smr.bones;
                var binds = smr.sharedMesh.bindposes;
                // Bounded by the shorter of the bone and bindpose arrays, so a mismatched renderer
                // cannot index past either.
                for (int i = 0; i < bones.Length && i < binds.Length; i++)
                {
                    if (bones[i] == null || bones[i].name != boneName)
                        continue;
                    // The inverse bindpose maps the bone's origin into mesh space, and the
                    // renderer's current transform carries that into world space. The logged "off"
                    // is the current bone's distance from this point.
                    var boneAt =
                        smr.transform.localToWorldMatrix.MultiplyPoint3x4(
                            binds[i].inverse.MultiplyPoint3x4(Vector3.zero));
                    string owned = "";
                    try
                    {
                        var bw = smr.sharedMesh.boneWeights;
                        var v = smr.sharedMesh.vertices;
                        Vector3 sum = Vector3.zero;
                        int n = 0;
                        Matrix4x4 bindImg = binds[i].inverse;
                        Vector3 boneRest = bindImg.MultiplyPoint3x4(Vector3.zero);
                        for (int j = 0; j < bw.Length && j < v.Length; j++)
                        {
                            // The bone's weight is found among the four influences, and is zero
                            // when the bone is not among them.
                            float wgt = bw[j].boneIndex0 == i ? bw[j].weight0
                                : bw[j].boneIndex1 == i ? bw[j].weight1
                                : bw[j].boneIndex2 == i ? bw[j].weight2
                                : bw[j].boneIndex3 == i ? bw[j].weight3
                                : 0f;
                            // Only vertices weighted above half to this bone count as owned.
                            if (wgt > 0.5f)
                            {
                                sum += v[j];
                                n++;
                            }
                        }
                        // The mean owned vertex and the bone's rest point are both in mesh space,
                        // so their gap is in mesh units times 1000.
                        if (n > 0)
                            owned =
                                $" owned verts {n} mean {(sum / n).ToString("0.000")} bone {boneRest.ToString("0.000")} apart {(sum / n - boneRest).magnitude * 1000f:0} mm (mesh units)";
                        else
                            owned = " no vertex owned";
                    }
                    catch (Exception e)
                    {
                        // A failure while reading the mesh data is reported by its exception type,
                        // and the bone's positions are still appended.
                        owned = " verts unreadable " + e.GetType().Name;
                    }
                    sb.Append(
                        owned
                        + $" [smr {smr.name} mesh {smr.sharedMesh.name} bone {i} now {bones[i].position.ToString("0.000")} bindpose {boneAt.ToString("0.000")} off "
                        + $"{(bones[i].position - boneAt).magnitude * 1000f:0} mm smrScale "
                        + $"{smr.transform.lossyScale.x:0.000} root {(smr.rootBone != null ? smr.rootBone.name : "-")}]");
                }
            }
            // Every matching bone slot on every renderer adds its own bracketed entry.
            return boneName + ":" + (sb.Length == 0 ? " no skinned bone of that name" : sb.ToString());
        }
    }
}
