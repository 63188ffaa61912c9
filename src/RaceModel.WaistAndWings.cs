/*
 * Supplies per-prefab lookups and geometry for a race body model: which chest pieces hide the
 * waist or tuck a skirt, how wing fold poses are pitched and shifted, and which body triangles
 * near the waist go to the mail layer or get cut. Wing tables are parsed once from text lines and
 * cached per prefab; ApplyDihedral and ApplyFoldPitch then overwrite some of their fields. Waist
 * work first builds a body frame from rig bind poses of hips, neck, legs and feet. Each triangle
 * is then measured by height and forward offset scaled to body size: WaistTris marks triangles,
 * and WaistBoundary reports open edges and height bands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using SoftReferenceableAssets;

namespace FairyRace
{
    public static partial class RaceModel
    {
        /// <summary>The hide row for prefab name <paramref name="key"/>, or null when the chest
        /// hides nothing: rows off, or mode 2 without a row for this prefab.</summary>
        public static WaistHideRow WaistHideRowFor(string key)
        {
            // WaistHideDev works as a mode: 0 disables all rows, 1 falls back to the dev row for
            // unlisted prefabs, and any other value returns listed rows only.
            if (WaistHideDev == 0) return null; // rows off
            WaistHideRow row;
            // A null key skips the table and goes straight to the mode fallback.
            if (key != null && WaistHideRows.TryGetValue(key, out row)) return row;
            return WaistHideDev == 1 ? WaistHideDevRow : null; // mode 1 falls back to the dev row
        }

        static string SqSetNorm(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            // The last two characters are always dropped, and the flag is 1 only for an "_f"
            // ending, so "Body_f" becomes FitKeyOf("Body", 1) and "Body_m" becomes
            // FitKeyOf("Body", 0). Math.Max keeps keys shorter than two characters from going
            // negative: "a" gives FitKeyOf("", 0).
            return FitKeyOf(key.Substring(0, Math.Max(0, key.Length - 2)), key.EndsWith("_f") ? 1 : 0); // base = body key minus its fit suffix
        }

        /// <summary>Is the skirt/pants-tuck rule on for this chest piece on this body?</summary>
        public static bool SqSetOff(string bodyKey, string chestItem, out string rule)
        {
            rule = null;
            // rule stays null on every false return.
            if (!SqSetOn || string.IsNullOrEmpty(bodyKey) || string.IsNullOrEmpty(chestItem)) return false; // table off, or nothing told
            var bn = SqSetNorm(bodyKey);
            // Each row holds a body key followed by chest-name prefixes. The first matching row
            // and prefix wins, and the match is a case-insensitive prefix: a row {"Body_f",
            // "Tunic"} matches "TunicLong" and sets rule to "Body_f Tunic*".
            foreach (var row in SqSetRows)
            {
                // Both sides are normalized, so fit variants of the same base body share one row.
                if (SqSetNorm(row[0]) != bn) continue; // not this body (normalized)
                for (int i = 1; i < row.Length; i++)
                    if (chestItem.StartsWith(row[i], StringComparison.OrdinalIgnoreCase)) // listed piece
                    { rule = row[0] + " " + row[i] + "*"; return true; }
            }
            return false;
        }

        public static int SqSetRowCount { get { return SqSetRows.Length; } }

        public static bool FoldFixFor(string prefab, out float pitchDeg, out float fwdM)
        {
            // If only one dev value is set, the other becomes 0 rather than the preset value:
            // FoldPitchDev 10 with FoldFwdDev NaN gives (10, 0, true).
            if (!float.IsNaN(FoldPitchDev) || !float.IsNaN(FoldFwdDev)) // dev step overrides the preset
            { pitchDeg = float.IsNaN(FoldPitchDev) ? 0f : FoldPitchDev; fwdM = float.IsNaN(FoldFwdDev) ? 0f : FoldFwdDev; return true; }
            float[] row;
            // Preset rows hold pitch in degrees, then forward offset; an unknown or null prefab
            // yields zeros and false.
            if (prefab == null || !WingFoldFix.TryGetValue(prefab, out row)) { pitchDeg = fwdM = 0f; return false; }
            pitchDeg = row[0]; fwdM = row[1]; return true;
        }

        public static Vector3 FoldPitch(Vector3 v, float deg)
        {
            // This rotates about the local X axis and leaves x unchanged; with deg 90, (0,1,0)
            // becomes (0,0,-1).
            float a = deg * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a); // local Y-Z rotation
            return new Vector3(v.x, v.y * c + v.z * s, -v.y * s + v.z * c);
        }

        public static void ApplyFoldPitch(WingTable t, float deg) // pitch both segment directions of Folded
        {
            if (t == null) return;
            // Snapshotting before the first pitch makes later calls absolute, not cumulative:
            // pitching by 10 and then by 20 leaves 20, and 0 restores the measured vectors. Null
            // entries stay untouched.
            if (t.FoldedBase == null) // first application: remember the measured vectors
            { t.FoldedBase = new Vector3[t.Folded.Length][]; for (int i = 0; i < t.Folded.Length; i++) if (t.Folded[i] != null) t.FoldedBase[i] = (Vector3[])t.Folded[i].Clone(); }
            // Each entry is replaced by a new two-vector array, so the base arrays are never
            // modified.
            for (int i = 0; i < t.Folded.Length; i++) // always pitched from the measured base
                if (t.FoldedBase[i] != null) t.Folded[i] = new[] { FoldPitch(t.FoldedBase[i][0], deg), FoldPitch(t.FoldedBase[i][1], deg) };
        }

        public static float FoldFwdWeight(float w)
        {
            // w is clamped to [0,1] first: 0.25 gives 0.75, anything at or below 0 gives 1, and
            // anything at or above 1 gives 0.
            return 1f - Mathf.Clamp01(w); // the last point moves fwd by this much
        }

        public static bool IsWingBone(string n)
        {
            // Matching is an exact name or a case-sensitive prefix; null is never a wing bone.
            return n != null && (n == WingRestBone || n.StartsWith("WingL_", StringComparison.Ordinal) || n.StartsWith("WingR_", StringComparison.Ordinal));
        }

        static WaistFrame MakeWaistFrame(Vector3[] rv, Matrix4x4[] rbp, Dictionary<string, int> rIdx, float unit, Component race)
        {
            var f = new WaistFrame();
            Func<string, Vector3?> anchor = nm => // shape→mesh-local anchor bones
            {
                // Returns null when the name is absent or its index is past the bind pose array,
                // and any null anchor aborts the frame.
                int bi; if (!rIdx.TryGetValue(nm, out bi) || bi >= rbp.Length) return null; // tail bone or not a rig bone
                // A bind pose maps mesh space to bone space, so its inverse applied to the origin
                // gives the bone's position in mesh space.
                return (Vector3?)rbp[bi].inverse.MultiplyPoint3x4(Vector3.zero); // shape→mesh-local anchor
            };
            var hips = anchor("Hips"); var neck = anchor("Neck"); var lUp = anchor("LeftUpLeg"); var rUp = anchor("RightUpLeg");
            var lFoot = anchor("LeftFoot"); var lToe = anchor("LeftToeBase"); var rFoot = anchor("RightFoot"); var rToe = anchor("RightToeBase");
            if (hips == null || neck == null || lUp == null || rUp == null || lFoot == null || lToe == null || rFoot == null || rToe == null)
                return f; // frame missing: the flag is stuck false
            var u = (neck.Value - hips.Value).normalized; // body-up (shape axes)
            // Removing the component along u makes the hip axis exactly perpendicular to body-up
            // before it is normalized.
            var fw = lUp.Value - rUp.Value; fw = (fw - u * Vector3.Dot(fw, u)).normalized; // hip axis, perpendicular to u
            var left = Vector3.Cross(fw, u).normalized; // flipped so feet → toes is forward
            // The cross product of hip axis and up is horizontal; its sign is chosen so the summed
            // foot-to-toe vectors point along it.
            if (Vector3.Dot(left, (lToe.Value - lFoot.Value) + (rToe.Value - rFoot.Value)) < 0) left = -left;
            var pl = race != null ? race.GetComponentInParent<Player>() : null;
            if (pl != null) // wearer's real facing
            { var act = race.transform.InverseTransformDirection(pl.transform.forward); act -= u * Vector3.Dot(act, u); if (act.magnitude > 0.2f) { act.Normalize(); left = act; } }
            float uMin = float.MaxValue, uMax = float.MinValue;
            for (int i = 0; i < rv.Length; i++) { var d = Vector3.Dot(rv[i], u); uMin = Mathf.Min(uMin, d); uMax = Mathf.Max(uMax, d); } // extent of the shape mesh along u
            f.pH = hips.Value; f.u = u; f.fw = left;
            // As a worked case, an extent of 1.044 with unit 1 gives ks 0.5, and ks never drops
            // below 0.2.
            f.ks = Mathf.Max(0.2f, (uMax - uMin) * unit / 2.088f); // body scale from the extent along u
            f.ok = true;
            return f;
        }

        static void WaistCoords(WaistFrame f, Vector3 p, float unit, out float hn, out float fn) // height along the line / forward from the center line, normalized
        {
            var d = p - f.pH;
            // A point 0.3 above the hips along u, with unit 1 and ks 1.5, gives hn 0.2.
            hn = Vector3.Dot(d, f.u) * unit / f.ks; fn = Vector3.Dot(d, f.fw) * unit / f.ks; // normalized by the body scale
        }

        internal static void WaistTris(Vector3[] rv, int[] rtri, int nRT, Matrix4x4[] rbp, Dictionary<string, int> rIdx, float unit, Component race, bool[] tTail, out bool[] ext, out bool[] cut)
        {
            // Both arrays are allocated before any early return, so callers always get arrays of
            // length nRT, all false when the waist is off or the frame fails.
            ext = new bool[nRT]; cut = new bool[nRT];
            if (!ShellWaist) return;
            var fr = MakeWaistFrame(rv, rbp, rIdx, unit, race);
            if (!fr.ok) { LastWaist = "waist: frame missing"; return; }
            // 12 cm becomes 0.12, the same scale as hn.
            float cen = ShellWaistCm / 100f; // the level line, normalized
            int nE = 0, nC = 0;
            var hn = new float[3]; var fn = new float[3];
            for (int t = 0; t < nRT; t++)
            {
                if (tTail != null && tTail[t]) continue; // the tail body stays linked
                float mean = 0f; bool front = true;
                // A triangle counts as front only if every corner has fn above -0.02, and mean is
                // the average of the three corner heights.
                for (int k = 0; k < 3; k++) { WaistCoords(fr, rv[rtri[t * 3 + k]], unit, out hn[k], out fn[k]); mean += hn[k] / 3; if (fn[k] <= -0.02f) front = false; }
                if (!front) continue; // back/side skin stays on the body
                // A straddling triangle whose mean is at or above the line is neither forced nor
                // cut: heights 0.10, 0.14 and 0.15 against 0.12 give mean 0.13.
                if (hn[0] >= cen && hn[1] >= cen && hn[2] >= cen) { ext[t] = true; nE++; } // fully above the line
                else if (ShellWaistCut && mean < cen) { cut[t] = true; nC++; } // cut 1: mean below the line
            }
            LastWaist = "waist: level line +" + ShellWaistCm.ToString("0.0", CultureInfo.InvariantCulture) + " cm (vanilla scale, ks " + fr.ks.ToString("0.00", CultureInfo.InvariantCulture) + "), "
                + nE + " triangles forced to mail, " + nC + " cut; ";
        }

        internal static string WaistBoundary(Mesh m, Vector3[] rv, Matrix4x4[] rbp, Dictionary<string, int> rIdx, float unit, Component race) // diagnostic: open edges and height bands around the waist line
        {
            var fr = MakeWaistFrame(rv, rbp, rIdx, unit, race);
            if (!fr.ok) return "boundary: frame missing";
            var ci = CultureInfo.InvariantCulture;
            var verts = m.vertices; var tri = m.GetTriangles(0);
            int[] canon = new int[verts.Length]; var seen = new Dictionary<long, int>();
            for (int i = 0; i < verts.Length; i++)
            {
                // Positions are quantized to 1/2000 units and hashed with three multipliers, so
                // split vertices at the same spot share one canonical index, assigned in
                // first-seen order.
                long k = (long)Mathf.RoundToInt(verts[i].x * 2000) * 73856093 ^ (long)Mathf.RoundToInt(verts[i].y * 2000) * 19349663 ^ (long)Mathf.RoundToInt(verts[i].z * 2000) * 83492791;
                int c; if (!seen.TryGetValue(k, out c)) { c = seen.Count; seen[k] = c; } canon[i] = c;
            }
            // Edges are keyed by their unordered canonical pair packed into a long, and edgeA and
            // edgeB keep the original endpoints of the last triangle seen.
            var cnt = new Dictionary<long, int>(); var edgeA = new Dictionary<long, int>(); var edgeB = new Dictionary<long, int>();
            for (int t = 0; t + 2 < tri.Length; t += 3) for (int e = 0; e < 3; e++)
            {
                int a = tri[t + e], b = tri[t + (e + 1) % 3], ca = canon[a], cb = canon[b];
                // Edges collapsed by welding are skipped.
                if (ca == cb) continue;
                long k = ca < cb ? (long)ca << 32 | (uint)cb : (long)cb << 32 | (uint)ca;
                int c0; cnt.TryGetValue(k, out c0); cnt[k] = c0 + 1; edgeA[k] = a; edgeB[k] = b;
            }
            var hGood = new List<float>(); int nBoundary = 0, nFrontB = 0;
            // An edge used by exactly one triangle is open.
            foreach (var kv in cnt) if (kv.Value == 1)
            {
                nBoundary++;
                int a = edgeA[kv.Key], b = edgeB[kv.Key];
                float hn, fn; WaistCoords(fr, (verts[a] + verts[b]) * 0.5f, unit, out hn, out fn);
                // Midpoints with fn at or below -0.02 are only tallied as nFrontB. The rest are
                // kept as heights in cm only inside the window -0.35 to 0.45.
                if (fn <= -0.02f) { nFrontB++; continue; }
                if (hn <= -0.35f || hn >= 0.45f) continue;
                hGood.Add(hn * 100f);
            }
            var nrm = m.normals;
            var band = new int[14]; var badN = new int[14]; var longE = new int[14]; var el = new List<float>();
            for (int t = 0; t + 2 < tri.Length; t += 3) for (int e = 0; e < 3; e++) el.Add((verts[tri[t + e]] - verts[tri[t + (e + 1) % 3]]).magnitude);
            // This is the upper median edge length for an even count, or 1 when there are no
            // triangles.
            el.Sort(); float med = el.Count > 0 ? el[el.Count / 2] : 1f;
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                var cn = (verts[tri[t]] + verts[tri[t + 1]] + verts[tri[t + 2]]) / 3f;
                float hn, fn; WaistCoords(fr, cn, unit, out hn, out fn);
                if (fn <= -0.02f) continue;
                // Band index: height in cm shifted by SqueezeT6Limit and divided into 4 cm steps;
                // anything outside 0..13 is dropped.
                int bd = Mathf.FloorToInt((hn * 100f + SqueezeT6Limit) / 4f);
                if (bd < 0 || bd >= 14) continue;
                band[bd]++;
                var g = Vector3.Cross(verts[tri[t + 1]] - verts[tri[t]], verts[tri[t + 2]] - verts[tri[t]]);
                // A triangle is flipped when its winding normal opposes its summed vertex normals;
                // this is checked only when there is one normal per vertex.
                if (nrm != null && nrm.Length == verts.Length && Vector3.Dot(g, nrm[tri[t]] + nrm[tri[t + 1]] + nrm[tri[t + 2]]) < 0) badN[bd]++;
                float le = Mathf.Max((verts[tri[t]] - verts[tri[t + 1]]).magnitude, Mathf.Max((verts[tri[t + 1]] - verts[tri[t + 2]]).magnitude, (verts[tri[t + 2]] - verts[tri[t]]).magnitude));
                // Longest side over three times the median edge.
                if (le > 3f * med) longE[bd]++; // stretched triangles
            }
            var band2 = new StringBuilder(" | bands (from cm: n/flipped/stretched):");
            // Band labels are b*4-12 cm.
            for (int b = 0; b < 14; b++) band2.Append(' ').Append(b * 4 - 12).Append(':').Append(band[b]).Append('/').Append(badN[b]).Append('/').Append(longE[b]);
            hGood.Sort();
            // Quantiles use truncated rank: with 11 heights, q(0.5) reads index 5 and q(0.1) index
            // 1; an empty list prints "-".
            Func<float, string> q = p => hGood.Count == 0 ? "-" : hGood[Mathf.Clamp((int)(p * (hGood.Count - 1)), 0, hGood.Count - 1)].ToString("0.0", ci);
            return "boundary edges " + nBoundary + " (front " + nFrontB + "), back/side waist-zone " + hGood.Count
                + ", height cm over Hips min/q10/q50/q90/max " + q(0f) + "/" + q(0.1f) + "/" + q(0.5f) + "/" + q(0.9f) + "/" + q(1f) + band2;
        }

        public static bool HasWingPiece(Player p)
        {
            var b = p != null ? p.GetComponent<FefRaceModelBody>() : null;
            // A wing piece is present when the body component reports at least one wing bone.
            return b != null && b.WingBoneCount > 0;
        }

        public static void ApplyDihedral(string prefab, WingTable t)
        {
            float[] d;
            // A prefab without a dihedral row leaves the table untouched, and Fore and Hand change
            // only when the row has at least four values.
            if (t == null || prefab == null || !WingDihedral.TryGetValue(prefab, out d)) return;
            t.Bias = d[0]; t.Upper = d[1];
            if (d.Length >= 4) { t.Fore = d[2]; t.Hand = d[3]; }
        }

        public static WingTable WingsFor(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            WingTable cached;
            // Null results are cached too, so a missing or unreadable line is never parsed again.
            if (WingCache.TryGetValue(prefab, out cached)) return cached;
            RestFor(prefab); // ensures the line is parsed
            string line; WingLines.TryGetValue(prefab, out line);
            WingTable parsed = null;
            // A malformed number throws inside ParseWings; it is logged here and null is cached.
            try { parsed = ParseWings(line); } catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel wings: table of " + prefab + " unreadable: " + e.Message); }
            WingCache[prefab] = parsed;
            return parsed;
        }

        public static WingTable ParseWings(string line)
        {
            // Entries are separated by ';' and fields by spaces.
            if (string.IsNullOrEmpty(line)) return null;
            var ci = CultureInfo.InvariantCulture;
            var t = new WingTable();
            bool hasFlap = false; int poses = 0;
            foreach (var wsv in line.Split(';'))
            {
                var w = wsv.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                Func<int, float> F = i => float.Parse(w[i], ci);
                // A flap entry needs eight numbers after the keyword, and Blend is floored at
                // 0.05. A later flap entry overwrites an earlier one.
                if (w[0] == "flap" && w.Length >= 9)
                {
                    t.Hz = F(1); t.Upper = F(2); t.Fore = F(3); t.Hand = F(4);
                    t.ForeLag = F(5); t.HandLag = F(6); t.Bias = F(7); t.Blend = Mathf.Max(0.05f, F(8));
                    hasFlap = true;
                    if (w.Length >= 13) { t.SweepUpper = F(9); t.SweepFore = F(10); t.SweepHand = F(11); t.Roll = F(12); } // flutter tuning
                }
                else if (w[0] == "pose" && w.Length >= 20)
                {
                    // A pose entry is a bone name plus 18 numbers, that is, 3 poses of 2 vectors
                    // of 3 floats. Unknown bone names are ignored and not counted.
                    int bi = Array.IndexOf(WingBones, w[1]);
                    if (bi >= 0)
                    {
                        // two vectors per pose: rest, folded, spread
                        Func<int, Vector3> P = i => new Vector3(F(i), F(i + 1), F(i + 2));
                        // Fields 2-7 are rest, 8-13 folded and 14-19 spread.
                        t.Rest[bi] = new[] { P(2), P(5) }; t.Folded[bi] = new[] { P(8), P(11) }; t.Spread[bi] = new[] { P(14), P(17) };
                        // Repeated entries for the same bone overwrite it but still raise the
                        // count.
                        poses++;
                    }
                }
            }
            // A table is returned only with a flap entry and at least three accepted pose entries.
            return hasFlap && poses >= 3 ? t : null;
        }
    }
}
