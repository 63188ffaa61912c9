/*
 * Measures and adjusts how the right hand holds the equipped longsword. Cmd is a coroutine that
 * picks a subcommand from its first argument and appends lines starting with "ok" or "FAIL" to the
 * caller's list. The sword's model is found under the right-hand equipment bone, the grip as a
 * mesh renderer under that bone, and finger bones by name anywhere on the player. Grip fit is
 * judged two ways: by each bone's distance from the blade axis through the grip centre, and by
 * signed distance to the grip mesh surface, found with a closest-triangle search and a ray
 * crossing count. Hold offsets are written into the model's local pose by hold and holdfit and
 * read back from it by LiveHold.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    public static class FefSwordHoldLive
    {
        /// <summary>
        /// The path is the BepInEx root, then fef-photos, then holdlive. Each read creates the
        /// folder if it is absent, so callers can write into it directly.
        /// </summary>
        public static string PhotoDir
        {
            get { string d = Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "holdlive"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same under any locale. Text that
        /// fails to parse yields the given default d.
        /// </summary>
        private static float F(string s, float d) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : d; }

        /// <summary>
        /// Returns the first active transform named fef_arm_model under the right-hand bone.
        /// Inactive copies are searched but skipped. Returns null when the player, its visual
        /// equipment or the hand is missing, and every caller treats null as no sword held.
        /// </summary>
        private static Transform Model(Player p)
        {
            Transform hand = p != null && p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
            if (hand == null) return null;
            return hand.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "fef_arm_model" && t.gameObject.activeInHierarchy);
        }

        // the held longsword's grip centre and blade axis in world space
        public static bool GripAxis(Player p, out Vector3 centre, out Vector3 dir)
        {
            // Defaults are set first because out parameters must be assigned even on the false
            // returns below.
            centre = Vector3.zero; dir = Vector3.up;
            Transform hand = p != null && p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
            Transform model = Model(p);
            if (hand == null || model == null) return false;
            // The grip is the first active renderer named FefLSB_Grip anywhere under the hand. Its
            // centre comes from the grip mesh, while the axis direction comes from the sword
            // model's local up.
            MeshRenderer grip = hand.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(r => r.name == "FefLSB_Grip" && r.gameObject.activeInHierarchy);
            if (grip == null) return false;
            centre = GripCentre(grip);
            // Normalised, so callers can project onto it with a plain dot product and get metres
            // along the grip.
            dir = model.TransformDirection(Vector3.up).normalized;
            return true;
        }

        /// <summary>
        /// Takes the centre of the mesh's own bounds and carries it into world space through the
        /// grip transform. When there is no filter or shared mesh, it falls back to the renderer's
        /// world bounds centre.
        /// </summary>
        public static Vector3 GripCentre(MeshRenderer grip)
        {
            MeshFilter mf = grip.GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? grip.transform.TransformPoint(mf.sharedMesh.bounds.center) : grip.bounds.center;
        }

        // the hold values read back from the model's current local pose
        public static FefLongswordBar.HoldOffset LiveHold(Transform model)
        {
            FefLongswordBar.HoldOffset h = FefLongswordBar.Hold;
            // Undoing the model's local rotation expresses its offset along the model's own axes,
            // the frame that hold writes in through HoldInItemFrame. Fields of h not set below
            // keep their FefLongswordBar.Hold values.
            Vector3 item = Quaternion.Inverse(model.localRotation) * model.localPosition;
            h.Blade = item.y;
            h.Finger = item.z;
            // Palm is stored as a multiple of PalmOnItemX, so the x offset is divided back. For
            // example, x = 0.02 with PalmOnItemX = 0.04 gives Palm 0.5.
            h.Palm = item.x / h.PalmOnItemX;
            return h;
        }

        // each listed finger bone's distance from the grip axis, against a per-bone limit
        public static bool Gripped(Player p, List<string> lines)
        {
            Vector3 c0, u;
            if (!GripAxis(p, out c0, out u)) { lines.Add("no held longsword grip"); return false; }
            // Includes inactive transforms under the player, so finger bones are found by name
            // wherever the rig puts them.
            Transform[] all = p.GetComponentsInChildren<Transform>(true);
            bool ok = true;
            (string n, float max)[] spec =
            {
                ("Index2", 38f), ("Middle2", 38f), ("Ring2", 38f), ("Pinky2", 38f),
                ("Index3", 32f), ("Middle3", 32f),
                ("Index3_end", 24f), ("Middle3_end", 24f), ("Ring3_end", 24f),
            };
            // Limits are in millimetres: 38 for the 2 joints, 32 for the 3 joints and 24 for
            // fingertips. Every listed bone is checked and reported, even after one has failed.
            foreach (var s in spec)
            {
                Transform b = all.FirstOrDefault(t => t.name == "RightHand" + s.n);
                // A missing bone fails the whole check, but the loop continues so the remaining
                // bones are still reported.
                if (b == null) { lines.Add("  no bone " + s.n); ok = false; continue; }
                Vector3 d = b.position - c0;
                float along = Vector3.Dot(d, u);
                // along is the signed offset in metres along the blade axis from the grip centre.
                // off is the perpendicular distance to the axis, in millimetres.
                float off = (d - u * along).magnitude * 1000f;
                // A bone passes when off is within its limit and it lies within 70 mm of the grip
                // centre along the axis. The 2 joints must also be at least 12 mm off the axis.
                // Names ending 3_end do not end with 3, so tips pass only through the explicit
                // 3_end test. Example: Index2 at 10 mm fails, while Index3 at 10 mm passes.
                bool g = off <= s.max && Mathf.Abs(along) * 1000f <= 70f &&
                    (off >= 12f || s.n.EndsWith("3") || s.n.EndsWith("3_end"));
                lines.Add("  " + s.n + " " + off.ToString("0") + " mm from the grip axis (limit " + s.max.ToString("0") + "), along grip " +
                    (along * 1000f).ToString("0") + " mm " + (g ? "" : "FAIL"));
                if (!g) ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Finds the closest point on triangle abc to p. It tests, in turn, the regions nearest
        /// vertex a, vertex b, edge ab, vertex c, edge ac and edge bc, using dot products with the
        /// edge vectors. If none match, it uses the interior point given by the barycentric
        /// weights.
        /// </summary>
        private static Vector3 ClosestOnTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // p lies behind both edges leaving a, so a itself is nearest.
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            // vc is the unnormalised barycentric weight of c. When it is non-positive and p falls
            // between a and b, p projects onto edge ab at fraction d1/(d1-d3) from a.
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            // Edge bc region; the fraction is measured from b toward c.
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            // Interior case: the weights vb and vc, divided by the sum of all three, give the
            // barycentric coordinates of the projection.
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // signed distance, in metres, from a world point to the grip mesh surface; negative
        // means the point is inside. Closest point on a triangle, plus a ray count for the
        // sign. The mesh verts are in grip-local object space, so the point is brought in
        // with the grip's inverse matrix.
        public static bool SurfaceDist(MeshRenderer grip, Vector3 world, out float signed)
        {
            signed = 0f;
            MeshFilter mf = grip.GetComponent<MeshFilter>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            // The mesh must be CPU-readable for its vertex and triangle arrays to be copied.
            // Otherwise the method returns false and signed stays 0.
            if (m == null || !m.isReadable) return false;
            Vector3[] v = m.vertices;
            int[] t = m.triangles;
            Transform g = grip.transform;
            Vector3 lp = g.InverseTransformPoint(world);
            float best = float.MaxValue;
            // Brute-force pass over every triangle, keeping the smallest squared distance. Cost
            // grows linearly with triangle count, and each call copies the vertex and index arrays
            // again.
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                Vector3 q = ClosestOnTri(lp, a, b, c);
                float d = (lp - q).sqrMagnitude;
                if (d < best) { best = d; }
            }
            // The distance is in grip-local units and is scaled to metres by the absolute x scale
            // alone, so it equals the world distance only when the grip's scale is uniform. With
            // no triangles, best stays at float.MaxValue and the point reads as far outside.
            float dist = Mathf.Sqrt(best) * Mathf.Abs(g.lossyScale.x);
            int hits = 0;
            // A fixed, nearly diagonal ray direction is shared by every call. The parity of
            // crossings along it decides inside or outside.
            Vector3 dir = new Vector3(0.5773f, 0.5774f, 0.5771f).normalized;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a;
                Vector3 h = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, h);
                // Skips triangles whose plane is almost parallel to the ray, where dividing by the
                // determinant would blow up.
                if (Mathf.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s = lp - a;
                float u = Vector3.Dot(s, h) * inv;
                // u and vv are the barycentric coordinates of the crossing point; outside the
                // triangle's range there is no hit.
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float vv = Vector3.Dot(dir, q) * inv;
                if (vv < 0f || u + vv > 1f) continue;
                // Counts only crossings ahead of the point, where the ray parameter is positive.
                if (Vector3.Dot(e2, q) * inv > 0f) hits++;
            }
            // An odd number of crossings means the point is inside. This parity rule holds only
            // for a closed mesh.
            bool inside = (hits & 1) == 1;
            signed = inside ? -dist : dist;
            return true;
        }

        // grip wrap by surface distance: each distal finger bone and its tip against the
        // actual grip mesh. clip_min is the closest point, joint_max the farthest of the
        // two knuckle joints
        public static bool GrippedSurface(Player p, List<string> lines, float clipMinLimit = 2.5f, float jointMaxLimit = 20f)
        {
            Transform hand = p != null && p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
            if (hand == null) { lines.Add("no right hand"); return false; }
            MeshRenderer grip = hand.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(r => r.name == "FefLSB_Grip" && r.gameObject.activeInHierarchy);
            if (grip == null) { lines.Add("no held longsword grip"); return false; }
            Transform[] all = p.GetComponentsInChildren<Transform>(true);
            // clipMin takes every point, tips included. jointMax starts at zero, so points inside
            // the grip never raise it.
            float clipMin = float.MaxValue, jointMax = 0f;
            bool ok = true;
            foreach (string fn in new[] { "Index", "Middle", "Ring", "Pinky" })
            {
                foreach (string sfx in new[] { "2", "3", "3_end" })
                {
                    Transform b = all.FirstOrDefault(x => x.name == "RightHand" + fn + sfx);
                    float d;
                    // A missing bone or an unreadable mesh marks the run as unmeasured, but the
                    // remaining points are still listed.
                    if (b == null || !SurfaceDist(grip, b.position, out d)) { ok = false; continue; }
                    d *= 1000f;
                    if (d < clipMin) clipMin = d;
                    if (sfx != "3_end" && d > jointMax) jointMax = d;
                    lines.Add("  " + fn + sfx + " surface " + d.ToString("0.0") + " mm" + (d < 0f ? " (INSIDE the grip)" : ""));
                }
            }
            // An unmeasured run fails outright rather than being judged on partial data.
            if (!ok) { lines.Add("  surface summary: NOT MEASURED"); return false; }
            // Example at the default limits: a fingertip at 1.2 mm gives clipMin 1.2, below 2.5,
            // and fails. A Ring2 joint at 22 mm fails the 20 mm joint limit. Any point inside the
            // grip is negative and so fails clipMin.
            bool g = clipMin >= clipMinLimit && jointMax <= jointMaxLimit;
            lines.Add("  surface summary: finger_clip_min " + clipMin.ToString("0.0") + " mm (>= " + clipMinLimit.ToString("0.0") + "), joint_surface_max " +
                jointMax.ToString("0.0") + " mm (<= " + jointMaxLimit.ToString("0.0") + ") " + (g ? "" : "FAIL"));
            return g;
        }

        /// <summary>
        /// Computes the circumcentre of the 2D triangle abc from the determinant formula. d is near
        /// zero for collinear points, and then the centroid is returned instead. Example: (0.01,0),
        /// (0,0.01) and (-0.01,0) give centre (0,0). A centre more than 0.05 from the origin also
        /// falls back to the centroid; in holdfit the origin is the grip centre and the units are
        /// metres, so that threshold is 50 mm.
        /// </summary>
        private static Vector2 Circum(Vector2 a, Vector2 b, Vector2 c)
        {
            float d = 2f * (a.x * (b.y - c.y) + b.x * (c.y - a.y) + c.x * (a.y - b.y));
            if (Mathf.Abs(d) < 1e-7f) return (a + b + c) / 3f;
            float aa = a.sqrMagnitude, bb = b.sqrMagnitude, cc = c.sqrMagnitude;
            Vector2 u = new Vector2(
                (aa * (b.y - c.y) + bb * (c.y - a.y) + cc * (a.y - b.y)) / d,
                (aa * (c.x - b.x) + bb * (a.x - c.x) + cc * (b.x - a.x)) / d);
            return u.magnitude > 0.05f ? (a + b + c) / 3f : u;
        }

        /// <summary>
        /// a[0] selects the subcommand case-insensitively and must exist. Every case ends with
        /// yield break, so the trailing FAIL line is reached only for an unrecognised name. Output
        /// and errors are appended to res as each case runs.
        /// </summary>
        public static IEnumerator Cmd(string[] a, Player p, List<string> res)
        {
            switch (a[0].ToLowerInvariant())
            {
                case "hold":
                {
                    Transform model = Model(p);
                    // Needs all three numbers. Any number that fails to parse keeps its current
                    // FefLongswordBar.Hold value.
                    if (model == null || a.Length < 4) { res.Add("FAIL hold <blade> <finger> <palm> with the longsword equipped"); yield break; }
                    FefLongswordBar.HoldOffset h = FefLongswordBar.Hold;
                    h.Blade = F(a[1], h.Blade);
                    h.Finger = F(a[2], h.Finger);
                    h.Palm = F(a[3], h.Palm);
                    // Only the live model's localPosition is assigned. The offset is built in the
                    // model's item frame and rotated by its local rotation, which is the form
                    // LiveHold reads back.
                    model.localPosition = model.localRotation * FefLongswordBar.HoldInItemFrame(h);
                    yield return new WaitForSeconds(0.3f);
                    res.Add("ok hold b/f/p " + h.Blade.ToString("0.0000", CultureInfo.InvariantCulture) + "/" +
                        h.Finger.ToString("0.0000", CultureInfo.InvariantCulture) + "/" + h.Palm.ToString("0.0000", CultureInfo.InvariantCulture));
                    yield break;
                }
                case "holdinfo":
                {
                    Vector3 c0, u;
                    if (!GripAxis(p, out c0, out u)) { res.Add("FAIL no held longsword grip"); yield break; }
                    // Yields the holdpose subcommand first, with the same result list.
                    yield return Cmd(new[] { "holdpose" }, p, res);
                    Transform rightHand = p.m_visEquipment.m_rightHand;
                    res.Add("  player ground=" + p.IsOnGround() + " swimming=" + p.IsSwimming() + " flying=" + p.IsFlying() +
                        " vel=" + p.GetVelocity().ToString("F1") + " y=" + p.transform.position.y.ToString("F1"));
                    // Keeps bones whose names start with RightHand and are longer than that
                    // nine-character prefix. The hand itself and RightHandEquip attachments are
                    // excluded.
                    List<Transform> fingers = p.GetComponentsInChildren<Transform>(true)
                        .Where(t => t != rightHand && t.name.StartsWith("RightHand") && t.name.Length > 9 && !t.name.StartsWith("RightHandEquip")).ToList();
                    res.Add("  hand bone " + rightHand.name + ", " + fingers.Count + " finger bones: " + string.Join(",", fingers.Select(b => b.name).ToArray()));
                    int within = 0, total = 0;
                    foreach (Transform b in fingers)
                    {
                        Vector3 rel = b.position - c0;
                        float along = Vector3.Dot(rel, u);
                        Vector3 axisDist = rel - u * along;
                        float ax = axisDist.magnitude;
                        res.Add("  " + b.name + " axis dist " + (ax * 1000f).ToString("0") + " mm, along grip " + (along * 1000f).ToString("0") + " mm");
                        // The within count covers only joints ending 2 or 3 that lie inside 32 mm
                        // of the axis and 50 mm along it. It is reported but does not decide the
                        // verdict.
                        if (b.name.EndsWith("2") || b.name.EndsWith("3")) { total++; if (ax < 0.032f && Mathf.Abs(along) < 0.05f) within++; }
                    }
                    // surface measure: the distal segment points' signed distance to the
                    // real grip mesh, in mm; negative means inside the grip
                    bool surfaceOk = false, surfaceGrip = false;
                    MeshRenderer grip = rightHand.GetComponentsInChildren<MeshRenderer>()
                        .FirstOrDefault(r => r.name == "FefLSB_Grip" && r.gameObject.activeInHierarchy);
                    if (grip != null)
                    {
                        float clipMax = 0f, clipMin = float.MaxValue, jointMax = 0f;
                        bool all = true;
                        foreach (string fn in new[] { "Index", "Middle", "Ring", "Pinky" })
                        {
                            // Per finger, j3 is the nearest of its three points and tipD is its
                            // tip distance. clipMax ends as the largest tip distance, clipMin as
                            // the nearest point over all fingers, and jointMax as the farthest
                            // non-tip point.
                            float tipD = 0f, j3 = float.MaxValue;
                            foreach (string sfx in new[] { "2", "3", "3_end" })
                            {
                                Transform b = fingers.FirstOrDefault(x => x.name == "RightHand" + fn + sfx);
                                float d;
                                if (b == null || !SurfaceDist(grip, b.position, out d)) { all = false; continue; }
                                d *= 1000f;
                                if (d < j3) j3 = d;
                                if (sfx == "3_end") tipD = d; else if (d > jointMax) jointMax = d;
                                res.Add("  " + fn + sfx + " surface " + d.ToString("0.0") + " mm" + (d < 0f ? " (INSIDE the grip)" : ""));
                            }
                            if (tipD > clipMax) clipMax = tipD;
                            if (j3 < clipMin) clipMin = j3;
                        }
                        if (all)
                        {
                            surfaceOk = true;
                            // Uses the same thresholds as the GrippedSurface defaults.
                            surfaceGrip = clipMin >= 2.5f && jointMax <= 20f;
                        }
                        if (all) res.Add("  surface summary: tip_surface_max " + clipMax.ToString("0.0") +
                            " mm, finger_clip_min " + clipMin.ToString("0.0") + " mm, joint_surface_max " + jointMax.ToString("0.0") + " mm");
                        else res.Add("  surface summary: NOT MEASURED (grip mesh not readable or a finger bone is missing)");
                    }
                    List<string> gr = new List<string>();
                    bool gripped = Gripped(p, gr);
                    res.AddRange(gr);
                    // Gripped runs and its lines are listed either way, but a measured surface
                    // result replaces its verdict.
                    if (surfaceOk) gripped = surfaceGrip;
                    res.Add((gripped ? "ok " : "FAIL ") + "gripped by the hand (" + within + " of " + total + " joints within 32 mm)");
                    yield break;
                }
                case "holdpose":
                {
                    Transform model = Model(p);
                    Transform hand = p != null && p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
                    if (model == null || hand == null) { res.Add("FAIL no held longsword"); yield break; }
                    // Counts models including inactive ones, so extra copies under the hand show
                    // up here even though Model picks a single one.
                    int models = hand.GetComponentsInChildren<Transform>(true).Count(t => t.name == "fef_arm_model");
                    res.Add("  models " + models + ", model local pos " + model.localPosition.ToString("F4") + " rot " + model.localEulerAngles.ToString("F1") +
                        " scale " + model.localScale.ToString("F2") + ", parent " + model.parent.name + " local " + model.parent.localPosition.ToString("F4") +
                        " " + model.parent.localEulerAngles.ToString("F1"));
                    res.Add("  hand " + hand.name + " parent " + (hand.parent != null ? hand.parent.name : "-") + " local " + hand.localPosition.ToString("F4") +
                        " rot " + hand.localEulerAngles.ToString("F1"));
                    // Lists finger joints 1, 2, 3 and the tips in the hand bone's local frame, in
                    // millimetres, excluding equipment attachments.
                    foreach (Transform b in p.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("RightHand") && !t.name.StartsWith("RightHandEquip") &&
                        t != hand && (t.name.EndsWith("1") || t.name.EndsWith("2") || t.name.EndsWith("3") || t.name.EndsWith("3_end"))))
                        res.Add("  " + b.name + " in hand frame " + (hand.InverseTransformPoint(b.position) * 1000f).ToString("F0") + " mm");
                    MeshRenderer grip = hand.GetComponentsInChildren<MeshRenderer>()
                        .FirstOrDefault(r => r.name == "FefLSB_Grip" && r.gameObject.activeInHierarchy);
                    if (grip != null)
                    {
                        MeshFilter mf = grip.GetComponent<MeshFilter>();
                        // Compares the renderer's world bounds centre with the mesh-bounds centre
                        // that GripCentre uses, both expressed in the hand frame.
                        res.Add("  grip centre in hand frame: renderer.bounds " + (hand.InverseTransformPoint(grip.bounds.center) * 1000f).ToString("F1") +
                            " vs mesh bounds via transform " + (hand.InverseTransformPoint(grip.transform.TransformPoint(mf.sharedMesh.bounds.center)) * 1000f).ToString("F1") +
                            " mm; renderer enabled " + grip.enabled + " visible " + grip.isVisible);
                    }
                    Animator anim = p.GetComponentInChildren<Animator>();
                    if (anim != null)
                    {
                        // Reports the short name hash and normalized time of the current state on
                        // animator layers 1 and 0.
                        AnimatorStateInfo layer1 = anim.GetCurrentAnimatorStateInfo(1);
                        res.Add("  animator layer1 hash " + layer1.shortNameHash + " t " + layer1.normalizedTime.ToString("F2") +
                            " layer0 hash " + anim.GetCurrentAnimatorStateInfo(0).shortNameHash + " t " + anim.GetCurrentAnimatorStateInfo(0).normalizedTime.ToString("F2"));
                    }
                    yield break;
                }
                case "holdopt":
                {
                    Transform model = Model(p);
                    Transform hand = p != null && p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
                    MeshRenderer grip = hand == null ? null : hand.GetComponentsInChildren<MeshRenderer>()
                        .FirstOrDefault(r => r.name == "FefLSB_Grip" && r.gameObject.activeInHierarchy);
                    if (model == null || grip == null) { res.Add("FAIL holdopt: no held longsword"); yield break; }
                    // the distal segments of each finger: bones 2, 3 and the tips 3_end
                    List<Transform> joints = new List<Transform>();
                    // tipOf records the index in joints of each fingertip. With three entries per
                    // finger in Index, Middle, Ring, Pinky order, those indices are 2, 5, 8 and
                    // 11.
                    List<int> tipOf = new List<int>();
                    foreach (string fn in new[] { "Index", "Middle", "Ring", "Pinky" })
                        foreach (string sfx in new[] { "2", "3", "3_end" })
                        {
                            // Any missing bone aborts before the search starts.
                            Transform b = p.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "RightHand" + fn + sfx);
                            if (b == null) { res.Add("FAIL holdopt: no bone " + fn + sfx); yield break; }
                            if (sfx == "3_end") tipOf.Add(joints.Count);
                            joints.Add(b);
                        }
                    // grid search over lateral shifts in the hand frame, 2 mm steps up to 40 mm.
                    // Cost is the shift length plus a penalty for any segment nearer the surface
                    // than 2.5 mm and for a knuckle farther than 10 mm from it.
                    float best = float.MaxValue, bsx = 0f, bsz = 0f;
                    // Tries 41 by 41 candidates from -40 to +40 mm along the hand's local x and y.
                    // Rather than moving the sword, each joint is sampled at its position minus
                    // the shift, which gives the same relative placement as moving the grip by the
                    // shift.
                    for (int gx = -20; gx <= 20; gx++)
                        for (int gz = -20; gz <= 20; gz++)
                        {
                            Vector3 shift = hand.TransformVector(new Vector3(gx * 2f, gz * 2f, 0f) / 1000f);
                            float mn = float.MaxValue;
                            bool ok = true;
                            for (int i = 0; i < joints.Count; i++)
                            {
                                float d;
                                // mn is the nearest of all twelve points to the grip surface, tips
                                // included.
                                if (!SurfaceDist(grip, joints[i].position - shift, out d)) { ok = false; break; }
                                d *= 1000f;
                                if (d < mn) mn = d;
                            }
                            if (!ok) { res.Add("FAIL holdopt: grip mesh not readable"); yield break; }
                            // The knuckle pass re-measures the eight non-tip points. Its return
                            // value is ignored because the first pass has already shown the mesh
                            // is readable.
                            float knuckleWorst = 0f;
                            for (int i = 0; i < joints.Count; i++)
                                if (!tipOf.Contains(i))
                                {
                                    float d;
                                    SurfaceDist(grip, joints[i].position - shift, out d);
                                    d *= 1000f;
                                    if (d > knuckleWorst) knuckleWorst = d;
                                }
                            // Example: a 4 mm shift with mn 1.5 costs 4 + 100 × 1.0 = 104, which
                            // beats no shift with mn 0.5 at a cost of 200. The knuckle limit here
                            // is 10 mm, tighter than the 20 mm used by the surface verdict. Ties
                            // keep the first candidate found.
                            float cost = Mathf.Sqrt(gx * gx + gz * gz) * 2f
                                + (mn < 2.5f ? 100f * (2.5f - mn) : 0f)
                                + (knuckleWorst > 10f ? 20f * (knuckleWorst - 10f) : 0f);
                            if (cost < best) { best = cost; bsx = gx * 2f; bsz = gz * 2f; }
                        }
                    // Uses hand.TransformVector, the same conversion as the search, so the move
                    // includes the hand's scale.
                    Vector3 move = hand.TransformVector(new Vector3(bsx, bsz, 0f) / 1000f);
                    // 'apply' is compared case-insensitively here.
                    bool apply = a.Length > 1 && a[1].ToLowerInvariant() == "apply";
                    if (apply) model.position += move;
                    // Without apply the model has not moved, so the hold printed is the current
                    // one. With apply, it is the hold after the world-space move.
                    FefLongswordBar.HoldOffset got = LiveHold(model);
                    res.Add("ok holdopt: shift " + bsx.ToString("0") + "," + bsz.ToString("0") + " mm in the hand frame; cost " + best.ToString("0.0") +
                        "; hold " + got.Blade.ToString("0.0000", CultureInfo.InvariantCulture) + " " +
                        got.Finger.ToString("0.0000", CultureInfo.InvariantCulture) + " " +
                        got.Palm.ToString("0.0000", CultureInfo.InvariantCulture) + (apply ? " (applied live)" : " (add 'apply' to move it)"));
                    yield break;
                }
                case "holdfit":
                {
                    Transform model = Model(p);
                    Vector3 c0, u;
                    if (model == null || !GripAxis(p, out c0, out u)) { res.Add("FAIL no held longsword"); yield break; }
                    Transform[] all = p.GetComponentsInChildren<Transform>(true);
                    // the grip's side axis: any unit vector across the mesh axis will do, every
                    // bone is measured in that same plane
                    Vector3 uu = Vector3.Cross(u, Vector3.up);
                    // Falls back to world right when the blade is within about half a degree of
                    // vertical, where the cross product is too short to normalise reliably.
                    if (uu.sqrMagnitude < 1e-4f) uu = Vector3.right;
                    uu.Normalize();
                    // vv completes an orthonormal pair with uu in the plane across the blade.
                    Vector3 vv = Vector3.Cross(u, uu).normalized;
                    Vector2 sum = Vector2.zero;
                    int n = 0;
                    foreach (string fn in new[] { "Index", "Middle", "Ring", "Pinky" })
                    {
                        Transform b2 = FindBone("RightHand" + fn + "2", all);
                        Transform b3 = FindBone("RightHand" + fn + "3", all);
                        Transform bt = FindBone("RightHand" + fn + "3_end", all);
                        // Fingers missing any of their three bones are skipped, and the mean
                        // covers the rest.
                        if (b2 == null || b3 == null || bt == null) continue;
                        Vector2 p2 = InPlane(b2.position, c0, uu, vv), p3 = InPlane(b3.position, c0, uu, vv), pt = InPlane(bt.position, c0, uu, vv);
                        // The circle through a finger's three joints, projected across the grip,
                        // stands for the centre that finger curls around. Circum replaces it with
                        // the centroid when the circle is undefined or lies more than 50 mm from
                        // the grip centre.
                        Vector2 center = Circum(p2, p3, pt);
                        sum += center; n++;
                        res.Add("  " + fn + " curl centre " + (center.x * 1000f).ToString("0") + "," + (center.y * 1000f).ToString("0") + " mm across the grip");
                    }
                    if (n == 0) { res.Add("FAIL no finger bones"); yield break; }
                    Vector2 mean = sum / n;
                    // want is the world offset from the grip centre to the mean curl centre.
                    Vector3 want = uu * mean.x + vv * mean.y;
                    // Expressed along the model's axes, so its x and z line up with Palm and
                    // Finger as LiveHold reads them. Blade is left unchanged.
                    Vector3 corr = Quaternion.Inverse(model.rotation) * want;
                    FefLongswordBar.HoldOffset h = LiveHold(model);
                    float blade = h.Blade, finger = h.Finger + corr.z, pal = h.Palm + corr.x / h.PalmOnItemX;
                    res.Add("ok fit: shift " + (want.magnitude * 1000f).ToString("0") + " mm; hold " +
                        blade.ToString("0.0000", CultureInfo.InvariantCulture) + " " + finger.ToString("0.0000", CultureInfo.InvariantCulture) + " " +
                        pal.ToString("0.0000", CultureInfo.InvariantCulture) + (a.Length > 1 && a[1] == "apply" ? " (applied)" : " (add 'apply' to move it)"));
                    // Here 'apply' must be lowercase. Only Finger and Palm change before the pose
                    // is rewritten the same way hold does it.
                    if (a.Length > 1 && a[1] == "apply")
                    {
                        h.Finger = finger; h.Palm = pal;
                        model.localPosition = model.localRotation * FefLongswordBar.HoldInItemFrame(h);
                        yield return new WaitForSeconds(0.3f);
                    }
                    yield break;
                }
                case "holdfist":
                    yield return FefHoldFist.Run(a, p, res);
                    yield break;
                case "holdsmr":
                    yield return FefHoldFist.Smr(p, res);
                    yield break;
                case "holdrest":
                {
                    FefRaceModelBody body = p.GetComponent<FefRaceModelBody>();
                    if (body == null) { res.Add("FAIL holdrest: no race body worn"); yield break; }
                    // Waits one frame and then for the end of a frame, so the report reads bones
                    // after that frame's animation has run.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    foreach (string r in body.RestReport()) res.Add(r);
                    res.Add("ok holdrest");
                    yield break;
                }
                case "holdfingers":
                {
                    FefRaceModelBody body = p.GetComponent<FefRaceModelBody>();
                    if (body == null) { res.Add("FAIL holdfingers: no race body worn"); yield break; }
                    if (a.Length > 1 && (a[1] == "hide" || a[1] == "show"))
                    {
                        GameObject wi = p.m_visEquipment != null ? p.m_visEquipment.m_rightItemInstance : null;
                        if (wi == null) { res.Add("FAIL holdfingers: no right item instance"); yield break; }
                        int changed = 0;
                        // Toggles every renderer under the right item instance, inactive ones
                        // included, and counts them. Nothing in this file turns them back on.
                        foreach (Renderer r in wi.GetComponentsInChildren<Renderer>(true)) { r.enabled = a[1] == "show"; changed++; }
                        res.Add("ok holdfingers " + a[1] + " (" + changed + " renderers; re-equip restores them)");
                        yield break;
                    }
                    // Same one-frame, then end-of-frame wait as holdrest, before reading
                    // FistReport.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    foreach (string r in body.FistReport()) res.Add(r);
                    res.Add("ok holdfingers");
                    yield break;
                }
                case "holdframes":
                    yield return FefHoldFist.Frames(a, p, res);
                    yield break;
                case "holdshot":
                {
                    if (a.Length < 2) { res.Add("FAIL holdshot <tag>"); yield break; }
                    // Waits for the end of a frame unless the third argument is upd.
                    if (a.Length <= 2 || a[2] != "upd") yield return new WaitForEndOfFrame();
                    Vector3 c0, u;
                    if (!GripAxis(p, out c0, out u)) { res.Add("FAIL no held longsword grip"); yield break; }
                    Transform item = p.m_visEquipment.m_rightHand;
                    Transform root = p.transform;
                    // Shot directions follow the player's facing and world up rather than the
                    // sword, so the framing does not tilt with the blade.
                    Vector3 long0 = root.forward, side0 = root.right, up0 = Vector3.up;
                    float scale = 1f;
                    bool views = false;
                    // Options from a[2] onward: 'x<number>' scales the shot offsets, with an
                    // unparseable number giving 1, and 'views' adds five shots around the grip.
                    // Example: x1.5 places the side and back views 0.675 m from the grip centre.
                    for (int i = 2; i < a.Length; i++)
                    {
                        if (a[i].Length > 1 && a[i][0] == 'x') scale = F(a[i].Substring(1), 1f);
                        if (a[i] == "views") views = true;
                    }
                    // two close shots of the hand on the grip, plus one of the whole body
                    FefSelfTest180.Shot(a[1] + "_hand_close.jpg", item.position + (long0 * 0.25f + side0 * 0.25f + up0 * 0.2f) * scale, c0, 30f, 720, PhotoDir);
                    FefSelfTest180.Shot(a[1] + "_hand_close2.jpg", item.position + (-long0 * 0.25f + side0 * 0.35f + up0 * 0.1f) * scale, c0, 30f, 720, PhotoDir);
                    if (views)
                    {
                        // the grip from every side, for reading how tight it sits
                        float dd = 0.45f * scale;
                        FefSelfTest180.Shot(a[1] + "_v_front.jpg", c0 + long0 * dd + up0 * 0.04f * scale, c0, 30f, 720, PhotoDir);
                        FefSelfTest180.Shot(a[1] + "_v_side.jpg", c0 + side0 * dd + up0 * 0.04f * scale, c0, 30f, 720, PhotoDir);
                        FefSelfTest180.Shot(a[1] + "_v_sideL.jpg", c0 - side0 * dd + up0 * 0.04f * scale, c0, 30f, 720, PhotoDir);
                        FefSelfTest180.Shot(a[1] + "_v_back.jpg", c0 - long0 * dd + up0 * 0.04f * scale, c0, 30f, 720, PhotoDir);
                        FefSelfTest180.Shot(a[1] + "_v_top.jpg", c0 + up0 * dd + long0 * 0.05f * scale, c0, 30f, 720, PhotoDir);
                    }
                    // The body shot is placed relative to a point 1.1 m above the player's root
                    // rather than the grip, and ignores the scale option.
                    Vector3 body = root.position + Vector3.up * 1.1f;
                    FefSelfTest180.Shot(a[1] + "_body.jpg", body + long0 * 2.6f + side0 * 1.3f + up0 * 0.3f, body + Vector3.up * 0.1f, 42f, 720, PhotoDir);
                    yield return new WaitForSeconds(0.6f);
                    res.Add("ok photos " + PhotoDir + " " + a[1] + "_*");
                    yield break;
                }
            }
            res.Add("FAIL unknown hold command");
            yield break;
        }

        /// <summary>
        /// Returns the first transform named exactly n, or null if there is none.
        /// </summary>
        private static Transform FindBone(string n, Transform[] all)
        {
            return all.FirstOrDefault(t => t.name == n);
        }

        /// <summary>
        /// Gives the offsets of w from c0 along uu and vv; any component along the blade axis is
        /// dropped when both lie across it.
        /// </summary>
        private static Vector2 InPlane(Vector3 w, Vector3 c0, Vector3 uu, Vector3 vv)
        {
            Vector3 d = w - c0;
            return new Vector2(Vector3.Dot(d, uu), Vector3.Dot(d, vv));
        }
    }
}
