/*
 * Fits a character's hand to a held item and tunes girth settings. GirthOpt writes one setting on
 * the static FefGearSqueezeMath and then empties the squeeze and girth caches. ApplyGripCurl
 * checks the right-hand item type and calls CurlHand once per hand, and CurlHand uses LineDist and
 * ItemRadius to rotate finger joints about the item axis. SeatAlongHandle reads a per-instance
 * radius profile from ItemProfile, finds the guard edge and moves the item transform, adding each
 * move to m_ghAlong and m_ghSlid. GripOnlyFairy keeps m_gripExt and m_gripSt while the fairy
 * body's grip renderer drives the hinge, and DropGripOnly clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Takes the option name from a[2] and the value from a[3], and a missing entry becomes
        /// empty. An empty value leaves a setting unchanged. For on/off keys only the exact value
        /// "on" sets true, and any other non-empty text sets false. An unknown key changes nothing
        /// but still clears the caches. A malformed number makes float.Parse or int.Parse throw, so
        /// the caches are not cleared.
        /// </summary>
        internal static string GirthOpt(string[] a)
        {
            // Invariant culture makes "0.5" parse with a dot as the decimal mark on any machine
            // locale.
            CultureInfo inv = CultureInfo.InvariantCulture;
            string key = a.Length > 2 ? a[2] : "";
            string val = a.Length > 3 ? a[3] : "";
            switch (key)
            {
                case "waist":       if (val != "") FefGearSqueezeMath.GirthWaist = val == "on"; break;
                case "shoulder":    if (val != "") FefGearSqueezeMath.GirthShoulder = val == "on"; break;
                case "bracer":      if (val != "") FefGearSqueezeMath.GirthBracer = val == "on"; break;
                // Unlike the other keys, "variant" always writes all three flags. For example "ac"
                // turns waist and bracer on and shoulder off, and an empty value turns all three
                // off.
                case "variant":     FefGearSqueezeMath.GirthWaist = val.Contains("a");
                    FefGearSqueezeMath.GirthShoulder = val.Contains("b");
                    FefGearSqueezeMath.GirthBracer = val.Contains("c"); break;
                case "measure":     if (val != "") FefGearSqueezeMath.GirthMeasure = val == "on"; break;
                case "radial":      if (val != "") FefGearSqueezeMath.GirthRadial = val == "on"; break;
                case "plateaff":    if (val != "") FefGearSqueezeMath.GirthPlateAffine = val == "on"; break;
                case "assemblypush":if (val != "") FefGearSqueezeMath.AssemblyPush = val == "on"; break;
                case "assembly":    if (val != "") FefGearSqueezeMath.GirthAssembly = val == "on"; break;
                case "armfit":      if (val != "") FefGearSqueezeMath.GirthArmFit = val == "on"; break;
                case "shoulderlift": if (val != "") FefGearSqueezeMath.GirthShoulderLift = val == "on"; break;
                case "beltfit":     if (val != "") FefGearSqueezeMath.GirthBeltFit = val == "on"; break;
                case "beltmin":     if (val != "") FefGearSqueezeMath.BeltMinCm = float.Parse(val, inv); break;
                case "beltmax":     if (val != "") FefGearSqueezeMath.BeltMaxCm = float.Parse(val, inv); break;
                case "beltsmooth":  if (val != "") FefGearSqueezeMath.BeltSmooth = int.Parse(val, inv); break;
                case "strapfit":    if (val != "") FefGearSqueezeMath.GirthStrapFit = val == "on"; break;
                case "strapframe":  if (val != "") FefGearSqueezeMath.StrapFramePieces = val == "on"; break;
                case "strapseg":    if (val != "") FefGearSqueezeMath.StrapSegCm = float.Parse(val, inv); break;
                case "strapscale":  if (val != "") FefGearSqueezeMath.StrapScaleMax = float.Parse(val, inv); break;
                case "strapcap":    if (val != "") FefGearSqueezeMath.StrapCapCm = float.Parse(val, inv); break;
                case "strapmax":    if (val != "") FefGearSqueezeMath.StrapMaxSeg = int.Parse(val, inv); break;
                case "shlstack":    if (val != "") FefGearSqueezeMath.ShlStack = val == "on"; break;
                case "shlmin":      if (val != "") FefGearSqueezeMath.ShlMinCm = float.Parse(val, inv); break;
                case "shlmax":      if (val != "") FefGearSqueezeMath.ShlMaxCm = float.Parse(val, inv); break;
                case "shlmix":      if (val != "") FefGearSqueezeMath.ShlMix = float.Parse(val, inv); break;
                case "shlcap":      if (val != "") FefGearSqueezeMath.ShlCapCm = float.Parse(val, inv); break;
                case "shlsmooth":   if (val != "") FefGearSqueezeMath.ShlSmooth = int.Parse(val, inv); break;
                case "armmix":      if (val != "") FefGearSqueezeMath.ArmRadiusMix = float.Parse(val, inv); break;
                case "stripr":      if (val != "") FefGearSqueezeMath.GirthStripRigid = val == "on"; break;
                case "radial2":     if (val != "") FefGearSqueezeMath.GirthRadial2 = val == "on"; break;
                case "r2cap":       if (val != "") FefGearSqueezeMath.Radial2ClrCapCm = float.Parse(val, inv); break;
                case "r2ramp0":     if (val != "") FefGearSqueezeMath.Radial2RampStartCm = float.Parse(val, inv); break;
                case "r2ramp1":     if (val != "") FefGearSqueezeMath.Radial2RampEndCm = float.Parse(val, inv); break;
                case "r2passes":    if (val != "") FefGearSqueezeMath.Radial2SmoothPasses = int.Parse(val, inv); break;
                case "r2lam":       if (val != "") FefGearSqueezeMath.Radial2SmoothLam = float.Parse(val, inv); break;
                case "radialsurf":  if (val != "") FefGearSqueezeMath.GirthRadialSurf = val == "on"; break;
                case "radialclr":   if (val != "") FefGearSqueezeMath.GirthRadialClr = float.Parse(val, inv); break;
                case "radialaniso": if (val != "") FefGearSqueezeMath.GirthRadialAniso = val == "on"; break;
                case "radialmix":   if (val != "") FefGearSqueezeMath.GirthRadialMix = float.Parse(val, inv); break;
                case "radialmax":   if (val != "") FefGearSqueezeMath.GirthRadialMax = float.Parse(val, inv); break;
                case "armt0":       if (val != "") FefGearSqueezeMath.GirthArmT0 = float.Parse(val, inv); break;
                case "armt1":       if (val != "") FefGearSqueezeMath.GirthArmT1 = float.Parse(val, inv); break;
                case "clavt0":      if (val != "") FefGearSqueezeMath.GirthClavT0 = float.Parse(val, inv); break;
                case "clavt1":      if (val != "") FefGearSqueezeMath.GirthClavT1 = float.Parse(val, inv); break;
                case "clear":       if (val != "") FefGearSqueezeMath.GirthClear = val == "on"; break;
                case "clearmix":    if (val != "") FefGearSqueezeMath.GirthClearMix = float.Parse(val, inv); break;
                case "strapcm":    if (val != "") FefGearSqueezeMath.GirthStrapCm = float.Parse(val, inv); break;
                case "clearmaxcm":  if (val != "") FefGearSqueezeMath.GirthClearMaxCm = float.Parse(val, inv); break;
                case "bracermix":   if (val != "") FefGearSqueezeMath.GirthBracerMix = float.Parse(val, inv); break;
                case "platemix":    if (val != "") FefGearSqueezeMath.GirthPlateMix = float.Parse(val, inv); break;
                case "spine1f":     if (val != "") FefGearSqueezeMath.GirthSpine1F = float.Parse(val, inv); break;
                case "spine2f":     if (val != "") FefGearSqueezeMath.GirthSpine2F = float.Parse(val, inv); break;
                case "plates":      if (val != "") FefGearSqueezeMath.GirthPlateS = float.Parse(val, inv); break;
                case "clustercm":   if (val != "") FefGearSqueezeMath.GirthClusterCm = float.Parse(val, inv); break;
                case "slab":        if (val != "") FefGearSqueezeMath.GirthSlab = float.Parse(val, inv); break;
                case "smax":        if (val != "") FefGearSqueezeMath.GirthSMax = float.Parse(val, inv); break;
                case "unitcm":      if (val != "") FefGearSqueezeMath.GirthUnitCm = float.Parse(val, inv); break;
                case "ringmin":     if (val != "") FefGearSqueezeMath.GirthRingMin = int.Parse(val, inv); break;
                case "mix":         if (val != "") FefGearSqueezeMath.GirthMix = float.Parse(val, inv); break;
                case "dmix":        if (val != "") FefGearSqueezeMath.GirthDMix = float.Parse(val, inv); break;
                case "axial":       if (val != "") FefGearSqueezeMath.GirthUnitAxial = float.Parse(val, inv); break;
                case "torsow":      if (val != "") FefGearSqueezeMath.GirthTorsoW = float.Parse(val, inv); break;
                case "trunk":       if (val != "") FefGearSqueezeMath.GirthTrunk = val == "on"; break;
                case "torso":       if (val != "") FefGearSqueezeMath.GirthTorsoWeights = val == "on"; break;
                case "aniso":       if (val != "") FefGearSqueezeMath.GirthAniso = val == "on"; break;
                case "unit":        if (val != "") FefGearSqueezeMath.GirthUnit = val == "on"; break;
            }
            // Cached squeeze and girth results were built from the old settings, so they are
            // dropped here and rebuilt on next use. The reply string reports only a subset of the
            // settings.
            RaceModel.SqueezeCache.Clear();
            ClearGirthCache();
            ClearGirthPairCache();
            s_girthSurf.Clear();
            return "ok girthopt slab " + FefGearSqueezeMath.GirthSlab + " smax " + FefGearSqueezeMath.GirthSMax
                + " unitcm " + FefGearSqueezeMath.GirthUnitCm + " ringmin " + FefGearSqueezeMath.GirthRingMin
                + " aniso " + FefGearSqueezeMath.GirthAniso + " unit " + FefGearSqueezeMath.GirthUnit
                + " mix " + FefGearSqueezeMath.GirthMix + " dmix " + FefGearSqueezeMath.GirthDMix
                + " axial " + FefGearSqueezeMath.GirthUnitAxial + " torso " + FefGearSqueezeMath.GirthTorsoWeights
                + " torsow " + FefGearSqueezeMath.GirthTorsoW
                + " mode " + FefGearSqueezeMath.GirthMode
                + " waist " + FefGearSqueezeMath.GirthWaist + " shoulder " + FefGearSqueezeMath.GirthShoulder
                + " bracer " + FefGearSqueezeMath.GirthBracer;
        }

        // Distance from point p to the line through c along unit axis.
        private static float LineDist(Vector3 p, Vector3 c, Vector3 axis)
        {
            // Takes the offset from c and removes its component along the axis, leaving the
            // perpendicular part. The axis must be unit length. For example p=(1,2,0), c=origin
            // and axis=(0,1,0) leave (1,0,0), a distance of 1.
            Vector3 d = p - c;
            return (d - Vector3.Dot(d, axis) * axis).magnitude;
        }

        // Shaft radius: half the smallest dimension of the combined mesh bounds,
        // scaled, clamped to 8-40 mm.
        private static float ItemRadius(GameObject inst, float scl)
        {
            // The bounds are the meshes' own local bounds, merged without applying child
            // transforms. Only scl scales the result.
            var mrs = inst.GetComponentsInChildren<MeshRenderer>(true);
            // With no renderers at all, the radius falls back to 15 mm.
            if (mrs.Length == 0) return 0.015f;
            Bounds b = new Bounds();
            // The first usable mesh seeds the bounds, because Encapsulate on a default Bounds
            // would also take in the origin. If no renderer has a mesh, the size stays zero and
            // the clamp returns 8 mm.
            bool first = true;
            foreach (var mr in mrs)
            {
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                if (first) { b = mf.sharedMesh.bounds; first = false; }
                else b.Encapsulate(mf.sharedMesh.bounds);
            }
            Vector3 s = b.size;
            // Example: a size of (0.05, 0.6, 0.04) at scale 1 gives min 0.04 × 0.5 = 0.02 m.
            float r = Mathf.Min(s.x, Mathf.Min(s.y, s.z)) * 0.5f * scl;
            return Mathf.Clamp(r, 0.008f, 0.04f);
        }

        // Rotates each finger joint about the item's axis so the fingertips come to rest on the shaft surface.
        private void CurlHand(RestState st, string side, GameObject inst, List<string> log)
        {
            if (inst == null) return;
            Vector3 center, axis;
            float axisLo, axisHi;
            // When ItemAxis fails, no bone is touched and no log line is added.
            if (!ItemAxis(inst, out center, out axis, out axisLo, out axisHi)) return;
            Transform tr = inst.transform;
            Vector3 c = tr.TransformPoint(center);
            Vector3 dir = tr.TransformDirection(axis).normalized;
            // Only the x component of lossy scale is used, so the radius fits uniformly scaled
            // items.
            float rad = ItemRadius(inst, tr.lossyScale.x);
            Transform[] bones = st.Bones;
            // A linear search by bone name, so a missing bone yields null.
            Transform Find(string name) => Array.Find(bones, t => t != null && t.name == name);
            int curled = 0;
            float worst = 0f;
            foreach (string finger in GripFingers)
            {
                Transform[] chain = new Transform[]
                {
                    Find(side + "Hand" + finger + "1"),
                    Find(side + "Hand" + finger + "2"),
                    Find(side + "Hand" + finger + "3")
                };
                // Skips a finger if any of its three joints is missing, or if its base joint lies
                // more than 12 cm from the item axis.
                if (chain.Any(x => x == null) || LineDist(chain[0].position, c, dir) > 0.12f) continue;
                // Joints go from base to tip. Each search therefore sees the rotations already
                // chosen for the joints above it, since children move with their parents.
                for (int q = 0; q < 3; q++)
                {
                    Transform bone = chain[q];
                    // Rest is the current world rotation, so every candidate angle is applied on
                    // top of the pose as it stands.
                    Quaternion rest = bone.rotation;
                    float bestAngle = 0f;
                    float bestErr = float.MaxValue;
                    // Tries 0 to 90 degrees in 10-degree steps, first negative and then positive.
                    // Zero is tried twice.
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        for (int deg = 0; deg <= 90; deg += 10)
                        {
                            bone.rotation = Quaternion.AngleAxis(sign * deg, dir) * rest;
                            // Extends the last segment past the third joint, by 0.9 of its length
                            // for the third joint. The extended point is used only when q is 2,
                            // and the other joints are scored by the third joint's position.
                            Vector3 tip = chain[2].position + (chain[2].position - chain[1].position) * (q == 2 ? 0.9f : 0.5f);
                            // The error is how far the measured point sits from the shaft surface.
                            // For example, 2.5 cm from the axis with a 1.5 cm radius gives 1 cm.
                            float err = Mathf.Abs(LineDist(q == 2 ? tip : chain[2].position, c, dir) - rad);
                            // A candidate must beat the best so far by 1e-5 m, so ties keep the
                            // earliest one tried. Zero rotation on the negative pass comes first.
                            if (err < bestErr - 1e-05f)
                            {
                                bestErr = err;
                                bestAngle = sign * deg;
                            }
                        }
                    }
                    bone.rotation = Quaternion.AngleAxis(bestAngle, dir) * rest;
                    // Only the third joints feed the worst error reported in the log.
                    if (q == 2) worst = Mathf.Max(worst, bestErr);
                    if (bestAngle != 0f) curled++;
                }
            }
            log.Add(side + ": " + curled + " joints curled, worst tip-to-grip error "
                + (worst * 100f).ToString("0.0") + " cm (shaft radius " + (rad * 100f).ToString("0.0") + " cm)");
        }

        private void ApplyGripCurl(RestState st)
        {
            // Does nothing unless grip curling is enabled and both the player and the visual
            // component exist.
            if (!RaceModel.GripCurl || m_player == null || m_vis == null) return;
            ItemDrop.ItemData right = m_player.GetRightItem();
            ItemDrop.ItemData left = m_player.GetLeftItem();
            if (right == null || right.m_shared == null) return;
            ItemDrop.ItemData.ItemType type = right.m_shared.m_itemType;
            // Only one-handed weapons, tools and two-handed weapons get curled fingers.
            bool oneHanded = type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Tool;
            bool twoHanded = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            if (!oneHanded && !twoHanded) return;
            var log = new List<string>();
            CurlHand(st, "Right", m_vis.m_rightItemInstance, log);
            // The left hand curls around the same right-hand item instance, and only when the
            // weapon is two-handed and the left slot is empty.
            if (twoHanded && left == null)
                CurlHand(st, "Left", m_vis.m_rightItemInstance, log);
            // CurlHand adds a line only when it runs to the end. When neither hand produced one,
            // LastGrip keeps its previous text.
            if (log.Count > 0)
                RaceModel.LastGrip = string.Join("; ", log);
        }

        // Radius profile of the item along its axis, in GripBin-wide bins: key is the lowest
        // axial coordinate, value holds the largest radius per bin (-1 where the bin is empty).
        private KeyValuePair<float, float[]> ItemProfile(GameObject inst, Vector3 c0, Vector3 a0)
        {
            KeyValuePair<float, float[]> profile;
            // The cache is keyed by the instance alone, so the c0 and a0 of the first call define
            // the profile for all later calls.
            if (m_ghProfile.TryGetValue(inst, out profile)) return profile;
            var along = new List<float>();
            var radial = new List<float>();
            foreach (MeshFilter mf in inst.GetComponentsInChildren<MeshFilter>(true))
            {
                // Unreadable meshes cannot return their vertices and are skipped, as are renderers
                // that are switched off.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr != null && !mr.enabled) continue;
                Vector3[] verts = mf.sharedMesh.vertices;
                for (int i = 0; i < verts.Length; i++)
                {
                    // Moves each vertex from its own mesh space into the item root's local space,
                    // then makes it relative to c0. The profile is therefore in item-local units
                    // and does not depend on scale.
                    Vector3 v = inst.transform.InverseTransformPoint(mf.transform.TransformPoint(verts[i])) - c0;
                    float t = Vector3.Dot(v, a0);
                    along.Add(t);
                    radial.Add((v - a0 * t).magnitude);
                }
            }
            // Fewer than 8 sampled vertices give a null radius array. That result is cached too,
            // so later calls also report the mesh as unreadable.
            if (along.Count < 8)
            {
                profile = new KeyValuePair<float, float[]>(0f, null);
            }
            else
            {
                float min = float.MaxValue;
                float max = float.MinValue;
                foreach (float t in along)
                {
                    min = Mathf.Min(min, t);
                    max = Mathf.Max(max, t);
                }
                // One bin covers each GripBin of axial span, plus one. For example a span of 0.9
                // with a bin width of 0.01 gives ceil(90)+1 = 91 bins, capped at 4000.
                int bins = Mathf.Clamp(Mathf.CeilToInt((max - min) / GripBin) + 1, 1, 4000);
                float[] radii = new float[bins];
                // A value of -1 marks a bin with no vertices, so later scans can tell an empty bin
                // from a zero radius.
                for (int i = 0; i < bins; i++) radii[i] = -1f;
                for (int i = 0; i < along.Count; i++)
                {
                    // The clamp keeps the vertex at the top end inside the last bin, despite
                    // rounding.
                    int bin = Mathf.Clamp((int)((along[i] - min) / GripBin), 0, bins - 1);
                    radii[bin] = Mathf.Max(radii[bin], radial[i]);
                }
                profile = new KeyValuePair<float, float[]>(min, radii);
            }
            // Past 16 entries, keys for destroyed items, which compare equal to null in Unity, are
            // removed. Live entries are never evicted.
            if (m_ghProfile.Count > 16)
            {
                var dead = new List<GameObject>();
                foreach (GameObject key in m_ghProfile.Keys)
                    if (key == null) dead.Add(key);
                foreach (GameObject key in dead)
                    m_ghProfile.Remove(key);
            }
            m_ghProfile[inst] = profile;
            return profile;
        }

        // Slides the item along its axis so the index side of the fist sits GripGuardGap short of the guard.
        // Returns the distance moved this frame.
        private float SeatAlongHandle(HandSide h, GameObject inst, Vector3 c0, Vector3 a0, ref Vector3 c, Vector3 axis, Vector3 kc, int kEnd, float half, float rad, float hollowR, out string note)
        {
            note = "";
            // Bones are laid out three per finger, with slot fi*3+j, and finger slot 0 is not
            // scanned below.
            Transform[] bones = h.F;
            Transform tr = inst.transform;
            // Distances in world space are divided by this scale to get item-local profile
            // coordinates.
            float sc = Mathf.Abs(tr.lossyScale.x);
            if (sc < 1e-05f) return 0f;
            KeyValuePair<float, float[]> profile = ItemProfile(inst, c0, a0);
            if (profile.Value == null)
            {
                note = " along: item mesh unreadable;";
                return 0f;
            }
            Vector3 axisW = tr.TransformDirection(a0).normalized;
            // Gives the knuckle centre's position along the item axis, in item-local units,
            // relative to the current centre c.
            float knuckle = Vector3.Dot(kc - c, axisW) / sc;
            float profLo = profile.Key;
            float profHi = profile.Key + profile.Value.Length * GripBin;
            // Points the search toward whichever end of the profile has more length beyond the
            // knuckles. For example, a profile from -0.1 to 0.7 with the knuckles at 0.1 leaves
            // 0.6 ahead and 0.2 behind, so the sign is +1.
            float sgn = profHi - knuckle >= knuckle - profLo ? 1f : -1f;
            Vector3 dir = axisW * sgn;
            float fistHi = float.MinValue;
            float fistLo = float.MaxValue;
            float rowHi = float.MinValue;
            float rowLo = float.MaxValue;
            int count = 0;
            for (int fi = 1; fi < kEnd; fi++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int idx = fi * 3 + j;
                    if (bones[idx] == null) continue;
                    // Each t is a signed world distance from c along the chosen direction. The
                    // base joints (j == 0) also give the extent of the knuckle row.
                    float t = Vector3.Dot(bones[idx].position - c, dir);
                    if (j == 0)
                    {
                        rowHi = Mathf.Max(rowHi, t);
                        rowLo = Mathf.Min(rowLo, t);
                    }
                    fistHi = Mathf.Max(fistHi, t);
                    fistLo = Mathf.Min(fistLo, t);
                    count++;
                    // Where a segment vector is valid, the fingertip point past the third joint
                    // also widens the fist's extent.
                    if (j == 2 && h.SegOk[idx])
                    {
                        float tip = Vector3.Dot(bones[idx].position + Seg(h, idx) - c, dir);
                        fistHi = Mathf.Max(fistHi, tip);
                        fistLo = Mathf.Min(fistLo, tip);
                    }
                }
            }
            if (count < 6)
            {
                note = " along: too few finger bones;";
                return 0f;
            }
            // Pads both ends of the fist by half, which the caller supplies.
            fistHi += half;
            fistLo -= half;
            float mid = (fistHi + fistLo) * 0.5f;
            // A bin counts as guard-wide when its radius exceeds both 1.5 × grip radius and the
            // grip radius plus 6 mm. For example a radius of 15 mm gives max(22.5, 21) = 22.5 mm.
            float thr = Mathf.Max(rad * 1.5f, rad + 0.006f);
            float lo = profile.Key;
            float[] radii = profile.Value;
            int bins = radii.Length;
            // Gives a bin centre as a signed world distance along dir, so both directions of
            // travel share one frame.
            Func<int, float> binPos = b => sgn * ((lo + (b + 0.5f) * GripBin) * sc);
            // The scan starts at the bin under the middle of the fist, converted back to
            // item-local axial units.
            int start = Mathf.Clamp((int)((sgn * mid / sc - lo) / GripBin), 0, bins - 1);
            int step = sgn > 0f ? 1 : -1;
            float guard = float.NaN;
            float pommel = float.NaN;
            // Walks toward dir for the first wide bin. The guard is that bin's near edge, half a
            // bin before its centre.
            for (int i = start; i >= 0 && i < bins; i += step)
            {
                if (radii[i] >= 0f && radii[i] * sc > thr)
                {
                    guard = binPos(i) - GripBin * sc * 0.5f;
                    break;
                }
            }
            // Walks the other way for a wide bin that marks the pommel, at that bin's far edge.
            for (int i = start; i >= 0 && i < bins; i -= step)
            {
                if (radii[i] >= 0f && radii[i] * sc > thr)
                {
                    pommel = binPos(i) + GripBin * sc * 0.5f;
                    break;
                }
            }
            // With no wide bin behind the fist, the pommel is placed at the profile's far end in
            // the backward direction.
            if (float.IsNaN(pommel))
                pommel = Mathf.Min(binPos(0), binPos(bins - 1)) - GripBin * sc * 0.5f;
            if (float.IsNaN(guard))
            {
                note = " along: no guard found (thr " + (thr * 1000f).ToString("0") + " mm);";
                return 0f;
            }
            // The slide puts the guard GripGuardGap beyond the fist's leading side, limited to 8
            // cm each frame. For example fistHi 0.05, gap 0.01 and guard 0.04 give 0.02, which
            // moves the guard to 0.06.
            float slide = Mathf.Clamp(fistHi + RaceModel.GripGuardGap - guard, -0.08f, 0.08f);
            float slidBefore;
            KeyValuePair<Vector3, float> baseEntry;
            // The note is built before the size check, so a frame with no move still reports the
            // measurements.
            note = " along: knuckle row " + ((rowHi - rowLo + 2f * half) * 1000f).ToString("0")
                + " mm, fist " + ((fistHi - fistLo) * 1000f).ToString("0")
                + " mm (index side " + (fistHi * 1000f).ToString("0")
                + ", little side " + (fistLo * 1000f).ToString("0")
                + "), handle " + ((guard - pommel) * 1000f).ToString("0")
                + " mm (guard " + (guard * 1000f).ToString("0")
                + ", pommel " + (pommel * 1000f).ToString("0")
                + ", grip r " + (rad * 1000f).ToString("0")
                + "), slid " + (slide * 1000f).ToString("0")
                + " mm toward the blade this frame, "
                + (((m_ghAlong.TryGetValue(inst, out slidBefore) ? slidBefore : 0f) + slide) * 1000f).ToString("0")
                + " mm in all; weapon local x"
                + (m_ghBase.TryGetValue(inst, out baseEntry) ? baseEntry.Value : 1f).ToString("0.00") + ";";
            // Moves under half a millimetre are skipped, which stops small oscillation from frame
            // to frame.
            if (Mathf.Abs(slide) < 0.0005f) return 0f;
            float total;
            m_ghAlong.TryGetValue(inst, out total);
            m_ghAlong[inst] = total + slide;
            tr.position += dir * slide;
            // Updates the caller's centre through ref so that later steps in the same frame use
            // the moved position.
            c = c + dir * slide;
            if (tr.parent != null)
            {
                Vector3 slid;
                m_ghSlid.TryGetValue(inst, out slid);
                // Stores the running offset in the parent's local space, so it stays valid if the
                // parent moves.
                m_ghSlid[inst] = slid + tr.parent.InverseTransformVector(dir * slide);
            }
            return slide;
        }

        private GameObject GripHost
        {
            // Prefers the race model instance and falls back to the external grip object.
            get { return m_inst != null ? m_inst : m_gripExt; }
        }

        private void DropGripOnly()
        {
            // Returns early when no grip-only state is held.
            if (m_gripExt == null && m_gripSt == null) return;
            m_gripExt = null;
            m_gripSt = null;
            m_ghL = m_ghR = null;
            m_hsL = m_hsR = null;
            // Body, model and race are shared with the race instance path, so they are reset only
            // when no instance is active.
            if (m_inst == null)
            {
                m_body = null;
                m_model = -1;
                m_race = null;
            }
        }

        // Drives the grip hinge on the fairy body's own grip renderer when no race model instance is in use.
        private bool GripOnlyFairy(SkinnedMeshRenderer body, string race, int model)
        {
            FefFairyBody fairy = GetComponent<FefFairyBody>();
            SkinnedMeshRenderer grip = fairy != null ? fairy.GripRenderer : null;
            // The grip-only path needs no race override, model 1, race "Fairy" in any letter case,
            // and a grip renderer that has a mesh.
            bool usable = RaceOverride == null && body != null && model == 1
                && string.Equals(race, "Fairy", StringComparison.OrdinalIgnoreCase)
                && grip != null && grip.sharedMesh != null;
            if (!usable)
            {
                DropGripOnly();
                return false;
            }
            // Rebuilds the rest state only when the grip object changes. Otherwise the existing
            // m_gripSt is reused every frame.
            if (m_gripExt != grip.gameObject)
            {
                DropGripOnly();
                m_gripExt = grip.gameObject;
                m_body = body;
                m_model = model;
                m_race = race;
                m_gripSt = new RestState { Bones = grip.bones };
            }
            try
            {
                ApplyGripHinge(m_gripSt);
            }
            catch (Exception ex)
            {
                // Logs only on frames whose count is divisible by 240, so a repeating failure
                // writes at most once per 240 frames. The method still returns true.
                if (Time.frameCount % 240 == 0)
                    Jotunn.Logger.LogWarning("RaceModel grip hinge (Fairy f): " + ex.Message);
            }
            return true;
        }

        private static bool PinkyCopiesRing(Vector3 middle1, Vector3 ring1, Vector3 pinky1)
        {
            // True when the pinky base lies within a quarter of the ring-to-middle spacing from
            // the ring base. For example, a spacing of 2 cm allows up to 5 mm.
            return (pinky1 - ring1).magnitude < 0.25f * (ring1 - middle1).magnitude;
        }
    }
}
