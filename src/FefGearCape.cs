/*
 * Defines a catalogue of cloaks, mantles and robes and turns it into meshes, cloth grids and
 * textures fitted to a rigged body. Spec builds the id-keyed table on first use and registers
 * texture factories for each id. Design adds clasp, collar and hood meshes, or passes robes to
 * FefArmoryModels.RobeWorn, while ShowCloth meshes the cloth grid that RestShape returns.
 * RestShape lays out a Rows by Cols grid in chest space and, when the body has a surface, seats it
 * behind the back through BackReach, then clamps, knee-limits and re-pins it. The public statics
 * are shared mutable state: RestShape resets the counters before seating, BackReach fills them and
 * BrLog, and LastCapeFit holds the text report of the latest build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static class FefGearCape
    {
        /// <summary>
        /// Every id here gets a spec in Init, so Spec returns non-null for each of them.
        /// </summary>
        public static readonly string[] Ids = {
            "CloakProtection", "CloakDisplacement", "CloakBat", "CloakMantaRay",
            "CloakArachnida", "MantleSpellResistance", "RobeArchmagi", "CloakElvenkind",
            "RobeStars", "RobeEyes", "RobeUseful"
        };
        /// <summary>
        /// Grid points are stored row-major at row * Cols + col, with row 0 at the collar. Code
        /// below writes 12, 15 and 6 directly as the last column, the last row and the centre
        /// column, so those literals must change together with these values.
        /// </summary>
        public const int Cols = 13, Rows = 16;
        /// <summary>
        /// In k units this is both how far the top row may rise above the arm line and the
        /// half-width of the band around each row's median surface depth in RestShape.
        /// </summary>
        public const float CollarAllow = 0.06f;
        /// <summary>
        /// Selects the arm-fitted layout in RestShape and permits the outer-surface fallback in
        /// BackReach.
        /// </summary>
        public static bool CapeFit;
        /// <summary>
        /// Empty until the first Spec call runs Init.
        /// </summary>
        static readonly Dictionary<string, CapeSpec> s_specs = new Dictionary<string, CapeSpec>();
        // Rest-shape switches, reported by SwitchState.
        public static bool TailCollide = true, HemSmooth = true, RestCaps = true, SeatShell = true, TailVerts = true;
        /// <summary>
        /// In this class only SeatOuter changes a result, inside BackReach; the rest are read here
        /// only by SwitchState.
        /// </summary>
        public static bool SeatOuter = true, HemNoShin = false, TailCaps = true, Thick = false, ThickAuto = false, Feet = false;
        /// <summary>
        /// Reassigned at the start of each RestShape call and then appended to, so it describes the
        /// most recent build.
        /// </summary>
        public static string LastCapeFit = "";
        /// <summary>
        /// An outer-surface fallback in BackReach increments the torso, full and no-cut counters
        /// together, so the torso and full counts can add up to more than the number of seats.
        /// </summary>
        public static int ReachTorso, ReachFull, ReachNone, ReachNoCut; // seat counters of the last rest build: torso / full surface / none / full-surface seats that dropped the depth cut
        /// <summary>
        /// RestShape sets this to the row index while it reaches the centre column and sets it back
        /// to -1 after each reach.
        /// </summary>
        public static int BrLogRow = -1;   // row whose BackReach decisions are logged; -1 = off
        /// <summary>
        /// Cleared when RestShape reaches the centre column and copied into LastCapeFit at the end
        /// of a fitted build.
        /// </summary>
        public static System.Text.StringBuilder BrLog = new System.Text.StringBuilder();

        // Robes are worn as a whole garment, not as a back cape.
        public static bool IsRobe(string id) { return id == "RobeUseful" || id == "RobeEyes" || id == "RobeStars" || id == "RobeArchmagi"; }

        // Archmagi gets a midnight-blue starry weave; the other robes reuse the cape pattern.
        public static Texture2D RobeTexture(string id)
        {
            // Pixels are written row-major as y * 512 + x and uploaded in one SetPixels call.
            var t = GearTex.New(512, 512, "robe_" + id); var px = new Color[512 * 512];
            for (int y = 0; y < 512; y++) for (int x = 0; x < 512; x++)
            {
                // Sampling at pixel centres keeps u and v strictly inside 0..1.
                float u = (x + 0.5f) / 512f, v = (y + 0.5f) / 512f;
                if (id == "RobeArchmagi")
                {
                    // The base blue is scaled by 0.85 plus 0.3 times the tile noise, which gives a
                    // mottled weave.
                    Color c = new Color(0.06f, 0.08f, 0.24f) * (0.85f + 0.3f * GearTex.Tile(u, v, 6f, 11));
                    // The texture is split into a 40 by 56 cell grid, and a hash of each cell
                    // decides whether that cell holds a star.
                    float gx = u * 40f, gy = v * 56f; float gh = GearTex.Hash((int)gx, (int)gy, 21);
                    // fx and fy are the offset from the cell centre in the range -0.5..0.5, and fd
                    // is its squared length.
                    float fx = Mathf.Repeat(gx, 1f) - 0.5f, fy = Mathf.Repeat(gy, 1f) - 0.5f, fd = fx * fx + fy * fy;
                    // Cells hashing above 0.9 get a cream star out to fd 0.035 that fades with
                    // distance: fd 0 gives weight 1 after the clamp, fd 0.025 gives 0.6 and fd
                    // 0.035 gives 0.2. Cells hashing between 0.8 and 0.9 get a smaller silver dot
                    // out to fd 0.012.
                    if (gh > 0.9f && fd < 0.035f) c = Color.Lerp(c, new Color(1f, 0.97f, 0.82f), Mathf.Clamp01(1.6f - fd * 40f));
                    else if (gh > 0.8f && fd < 0.012f) c = Color.Lerp(c, new Color(0.7f, 0.75f, 1f), 0.8f); // silver
                    // continue skips the Pattern call below, so this robe's texture never uses its
                    // own Pattern case.
                    px[y * 512 + x] = c; continue;
                }
                // The other robes sample Pattern over u 0.07..0.93 and v 0.90..0.10, with v
                // flipped. Border bands narrower than those margins, such as RobeEyes' 0.03 edge
                // and 0.04 hem, therefore never show in the robe texture.
                px[y * 512 + x] = Pattern(id, 0.07f + 0.86f * u, 0.10f + 0.80f * (1 - v));
            }
            t.SetPixels(px); t.Apply(); return t;
        }
        /// <summary>
        /// Init runs only while the table is empty; an unknown id returns null.
        /// </summary>
        public static CapeSpec Spec(string id) { if (s_specs.Count == 0) Init(); return s_specs.TryGetValue(id, out var s) ? s : null; }

        /// <summary>
        /// Fills the spec table and registers one cape_ texture factory per spec, plus one robe_
        /// factory for each robe id.
        /// </summary>
        static void Init()
        {
            void Add(CapeSpec c)
            {
                // Indexer assignment, so re-adding an id replaces its spec instead of throwing.
                s_specs[c.Id] = c;
                string id = c.Id;
                // Only a factory is stored; the texture is built when the factory is invoked.
                GearTex.Custom["cape_" + id] = () => Texture(id);
                if (IsRobe(id)) GearTex.Custom["robe_" + id] = () => RobeTexture(id);
            }
            // These two material instances are shared by every spec that uses gold or silver.
            var gold = GearMat.Metal_(GearMat.Gold, 0.65f); var silver = GearMat.Metal_(GearMat.Silver, 0.65f);
            // Specs that set no Hem fall into HemF's default branch, which gives a straight hem at
            // full length.
            Add(new CapeSpec { Id = "CloakProtection", Len = 0.66f, WTop = 0.36f, WBot = 0.66f, HoodDown = true, Trim = silver, Clasp = silver, Gem = GearMat.Gem(new Color(0.55f, 0.75f, 1f), 0.5f) });
            Add(new CapeSpec { Id = "CloakDisplacement", Len = 0.86f, WTop = 0.38f, WBot = 0.72f, Hem = "round", HemDepth = 0.12f, Glow = 0.040f, Trim = GearMat.Metal_(new Color(0.55f, 0.40f, 0.8f), 0.65f), Clasp = GearMat.Metal_(new Color(0.55f, 0.40f, 0.8f), 0.65f), Gem = GearMat.Shine(new Color(0.5f, 1f, 0.95f), 1.1f) });
            // Five bat scallops with 0.28 depth; see the bat case in HemF for the worked shape.
            Add(new CapeSpec { Id = "CloakBat", Len = 0.70f, WTop = 0.42f, WBot = 0.95f, Hem = "bat", HemN = 5, HemDepth = 0.28f, Collar = "bat", Flare = 0.12f, Trim = GearMat.Leather(new Color(0.12f, 0.05f, 0.06f)), Clasp = GearMat.Metal_(new Color(0.25f, 0.24f, 0.26f), 0.5f), Gem = GearMat.Gem(new Color(0.8f, 0.05f, 0.08f), 0.6f) });
            Add(new CapeSpec { Id = "CloakMantaRay", Len = 0.60f, WTop = 0.44f, WBot = 1.00f, Hem = "round", HemDepth = 0.32f, HoodUp = true, Flare = 0.10f, Trim = GearMat.Leather(new Color(0.85f, 0.88f, 0.90f)), Clasp = GearMat.Metal_(new Color(0.75f, 0.92f, 0.95f), 0.65f), Gem = new GearMat(new Color(0.96f, 0.95f, 0.9f), 0.05f, 0.95f, 0.1f) });
            Add(new CapeSpec { Id = "CloakArachnida", Len = 0.80f, WTop = 0.38f, WBot = 0.70f, Hem = "tatter", HemDepth = 0.14f, Collar = "spider", Trim = GearMat.Metal_(new Color(0.12f, 0.12f, 0.13f), 0.6f), Clasp = GearMat.Metal_(new Color(0.12f, 0.12f, 0.13f), 0.6f), Gem = GearMat.Gem(new Color(0.85f, 0.05f, 0.05f), 0.7f) });
            // With HemN 3 the points case gives full-length tips at u 0, 1/3, 2/3 and 1.
            Add(new CapeSpec { Id = "MantleSpellResistance", Len = 0.34f, WTop = 0.46f, WBot = 0.62f, Hem = "points", HemN = 3, HemDepth = 0.35f, Collar = "high", Flare = 0.05f, Trim = gold, Clasp = gold, Gem = GearMat.Gem(new Color(0.6f, 0.3f, 1f), 0.8f) });
            Add(new CapeSpec { Id = "RobeArchmagi", Len = 0.96f, WTop = 0.42f, WBot = 0.86f, HoodUp = true, Collar = "mantle", Glow = 0.06f, Trim = gold, Clasp = gold, Gem = GearMat.Shine(new Color(0.75f, 0.85f, 1f), 1.2f) });
            Add(new CapeSpec { Id = "RobeStars", Len = 0.95f, WTop = 0.42f, WBot = 0.84f, HoodDown = true, Collar = "high", Trim = silver, Clasp = silver, Gem = GearMat.Shine(new Color(0.85f, 0.9f, 1f), 1.6f) });
            Add(new CapeSpec { Id = "RobeEyes", Len = 0.93f, WTop = 0.42f, WBot = 0.80f, Hem = "tatter", HemDepth = 0.06f, HoodDown = true, Collar = "mantle", Trim = GearMat.Metal_(GearMat.Bronze, 0.55f), Clasp = GearMat.Metal_(GearMat.Bronze, 0.55f), Gem = GearMat.Gem(new Color(0.95f, 0.8f, 0.2f), 0.9f) });
            Add(new CapeSpec { Id = "RobeUseful", Len = 0.93f, WTop = 0.42f, WBot = 0.82f, Hem = "tatter", HemDepth = 0.05f, HoodDown = true, Collar = "high", Trim = GearMat.Leather(new Color(0.35f, 0.24f, 0.14f)), Clasp = GearMat.Metal_(GearMat.Bronze, 0.55f), Gem = GearMat.Gem(new Color(0.9f, 0.6f, 0.2f), 0.6f) });
            // The leaf hem with HemN 9 reaches full length at each multiple of 1/9, and
            // PointedHood adds the tail in Design.
            Add(new CapeSpec { Id = "CloakElvenkind", Len = 0.72f, WTop = 0.36f, WBot = 0.66f, Hem = "leaf", HemN = 9, HemDepth = 0.08f, HoodUp = true, PointedHood = true, Trim = GearMat.Suede(new Color(0.20f, 0.30f, 0.18f)), Clasp = silver, Gem = GearMat.Gem(new Color(0.4f, 0.85f, 0.45f), 0.5f) });
        }

        /// <summary>
        /// Returns the fraction of the cape length that column position u (0 at one edge, 1 at the
        /// other) reaches, where 1 is full length. RestShape multiplies the length by this value to
        /// place each column's hem.
        /// </summary>
        public static float HemF(CapeSpec s, float u)
        {
            switch (s.Hem)
            {
                // Scallops reach full length where sin(π·HemN·u) is zero, and a second factor
                // shortens the sides by up to 22%. For CloakBat at u 0.1: 1 - 0.28·1 = 0.72, times
                // 1 - 0.22·(1 - 0.309)² ≈ 0.895, giving about 0.644.
                case "bat":    return (1f - s.HemDepth * Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.PI * s.HemN * u)), 0.6f)) * (1f - 0.22f * Mathf.Pow(1f - Mathf.Sin(Mathf.PI * u), 2f));
                // For the mantle (HemN 3, depth 0.35), u 0.5 gives 1 - 0.35 = 0.65 and u 1/3 gives
                // 1.
                case "points": return 1f - s.HemDepth * Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.PI * s.HemN * u)), 0.8f);
                // Full length at each multiple of 1/HemN, shortest by HemDepth halfway between
                // them.
                case "leaf":   return 1f - s.HemDepth * (1f - Mathf.Abs(Mathf.Cos(Mathf.PI * s.HemN * u)));
                // Full length at the centre, falling to 1 - HemDepth at both edges.
                case "ray":    return 1f - s.HemDepth * Mathf.Pow(Mathf.Abs(2f * u - 1f), 1.25f);
                // CloakMantaRay (depth 0.32) gives 1 at u 0.5 and 0.68 at the edges.
                case "round":  return 1f - s.HemDepth * (1f - Mathf.Sin(Mathf.PI * u));
                // The hash is keyed by u rounded to 1/40 steps and mixed with a sine ripple, so
                // the tatter is the same on every call for a given u.
                case "tatter": return 1f - s.HemDepth * (0.35f + 0.65f * GearTex.Hash((int)Mathf.RoundToInt(u * 40), 7, 3)) * (0.5f + 0.5f * Mathf.Abs(Mathf.Sin(u * 37f)));
                default:       return 1f;
            }
        }

        static string OnOff(bool on) { return on ? "on" : "off"; }

        /// <summary>
        /// Builds one line of "name on/off" pairs; ThickAuto only adds an "(auto)" suffix after
        /// thick.
        /// </summary>
        public static string SwitchState()
        {
            return "tailverts " + OnOff(TailVerts) + " seatouter " + OnOff(SeatOuter) + " hemnoshin " + OnOff(HemNoShin)
                + " tailcollide " + OnOff(TailCollide) + " restcaps " + OnOff(RestCaps) + " seatshell " + OnOff(SeatShell)
                + " hemsmooth " + OnOff(HemSmooth) + " tailcaps " + OnOff(TailCaps) + " thick " + OnOff(Thick) + (ThickAuto ? "(auto)" : "")
                + " feet " + OnOff(Feet);
        }

        // Radius around the start->end segment that holds ~97% of the nearby surface points (on the back side unless allDirs).
        public static float FitRadius(Vector3[] surf, Vector3 start, Vector3 end, Vector3 back, float cur, float k, out int count, bool allDirs = false)
        {
            // Points are projected onto this segment, so t is 0 at start and 1 at end.
            Vector3 axis = end - start;
            // The floor stops the division from blowing up when start equals end.
            float len2 = Mathf.Max(1e-6f, axis.sqrMagnitude);
            // Points farther than 1.8 times the current radius are ignored, and the result never
            // exceeds that value.
            float maxR = cur * 1.8f;
            var radii = new List<float>();
            foreach (var p in surf)
            {
                float t = Vector3.Dot(p - start, axis) / len2;
                // Points near either end of the segment are skipped so that surface around the
                // ends does not count.
                if (t < 0.05f || t > 0.95f) continue;
                Vector3 off = p - (start + axis * t);
                float r = off.magnitude;
                // Points on the axis are dropped as well, which also keeps the off / r division
                // below away from zero.
                if (r > maxR || r < 1e-5f) continue;
                // Unless allDirs is set, a point counts only if its direction is within 60 degrees
                // of back, taking back as unit length.
                if (allDirs || !(Vector3.Dot(off / r, back) < 0.5f)) radii.Add(r);
            }
            count = radii.Count;
            // Fewer than eight samples is too few for a percentile, so the current radius comes
            // back unchanged; count still reports how many were found.
            if (radii.Count < 8) return cur;
            radii.Sort();
            // With 40 radii the index is (int)38.8 = 38. For example, cur 0.10, a 97th-percentile
            // radius of 0.12 and k 1 give 0.132, which lies between cur and maxR (0.18).
            return Mathf.Min(Mathf.Max(cur, radii[Mathf.Min(radii.Count - 1, (int)(radii.Count * 0.97f))] + 0.012f * k), maxR);
        }

        public static float CapY(float armLineY, float headY, float k, float scale)
        {
            // The collar top sits CollarAllow above the arm line unless that would bring it within
            // 0.03 of the head. For armLine 1.40, head 1.45 and k = scale = 1, the arm cap is 1.46
            // and the head cap 1.42, so the result is 1.42.
            return Mathf.Min(armLineY + CollarAllow * k * scale, headY - 0.03f * k * scale);
        }

        public static float CapYLive(float armLineY, float headY, float k, float scale, out bool headBinds)
        {
            float armCap = armLineY + CollarAllow * k * scale;
            float headCap = headY - 0.03f * k * scale;
            // Unlike CapY, the head cap wins only when it lies between the arm line and the arm
            // cap. For armLine 1.40 and head 1.42 the head cap is 1.39, which is below the arm
            // line, so 1.46 is returned where CapY would give 1.39.
            headBinds = headCap >= armLineY && headCap < armCap;
            return headBinds ? headCap : armCap;
        }

        public static float ShoulderDrop(GearBody b)
        {
            // Unity's normalized returns a zero vector for a near-zero input, which the check
            // below catches when Neck and Spine2 coincide.
            Vector3 up = (b.P("Neck") - b.P("Spine2")).normalized;
            if (up.sqrMagnitude < 0.5f) up = Vector3.up;
            // The left shoulder's depth below the neck along the neck axis, clamped to
            // 0.03k..0.15k.
            return Mathf.Clamp(-Vector3.Dot(b.P("LeftArm") - b.P("Neck"), up), 0.03f * b.K, 0.15f * b.K);
        }

        public static Matrix4x4? LiveChest(GearBody b, out float drop, out Vector3[] arms)
        {
            // Out values start as NaN and null so that every early null return leaves them marked
            // as unset.
            drop = float.NaN;
            arms = null;
            Transform visual = b.Visual, neck = b.Bone("Neck"), spine = b.Bone("Spine2"), leftArm = b.Bone("LeftArm"), rightArm = b.Bone("RightArm");
            // All five transforms are required; a missing one returns null and the callers keep
            // the rest pose.
            if (visual == null || neck == null || spine == null || leftArm == null || rightArm == null) return null;
            // Bone positions are taken in the visual's local space, so the frame does not depend
            // on where the character stands in the world.
            Vector3 neckP = visual.InverseTransformPoint(neck.position);
            Vector3 spineP = visual.InverseTransformPoint(spine.position);
            Vector3 up = (neckP - spineP).normalized;
            if (up.sqrMagnitude < 0.5f) return null;
            Vector3 armMid = (visual.InverseTransformPoint(leftArm.position) + visual.InverseTransformPoint(rightArm.position)) * 0.5f;
            // drop is how far the midpoint of the two arms sits below the neck, measured along up.
            drop = -Vector3.Dot(armMid - neckP, up);
            // The forward axis is local +Z with its component along up removed, so it is
            // perpendicular to up.
            Matrix4x4 frame = GearBody.FrameM(neckP, Vector3.forward - Vector3.Dot(Vector3.forward, up) * up, up, 1f);
            Matrix4x4 inv = frame.inverse;
            // These arm points are in the frame's own coordinates, the form RestShape accepts as
            // liveArms.
            arms = new[] { inv.MultiplyPoint3x4(visual.InverseTransformPoint(leftArm.position)), inv.MultiplyPoint3x4(visual.InverseTransformPoint(rightArm.position)) };
            return frame;
        }

        // Seat depth behind (x, y): torso surface first, then the depth-cut full surface, retrying without the cut when the cut seat is too shallow.
        public static float BackReach(GearBody b, Matrix4x4 chest, float x, float y, float k)
        {
            // The probe starts on the chest plane (z 0) at the given x and y and is cast backward.
            var from = new Vector3(x, y, 0f);
            // The torso path is used only when more than 50 torso surface points exist.
            if (b.TorsoSurf != null && b.TorsoSurf.Length > 50)
            {
                // The caller's UseTorso value is saved and restored in the finally block, so the
                // body's flag is unchanged even after the early returns inside.
                bool useTorso = b.UseTorso;
                b.UseTorso = true;
                try
                {
                    // Each of the three passes doubles the fourth argument to Reach (0.04k, 0.08k,
                    // 0.16k), and the first pass that hits returns. If all three miss, the finally
                    // block restores the flag and control falls through to the full-surface loop.
                    for (int pass = 0; pass < 3; pass++)
                    {
                        // The depth limit here is 1.2k, the same as the uncut reach used further
                        // down.
                        float torso = b.Reach(chest, from, Vector3.back, 0.04f * k * (1 << pass), 0.98f, 1.2f * k);
                        if (float.IsNaN(torso)) continue;
                        // A torso seat shallower than 0.02k in fitted mode triggers a search on
                        // the full surface instead.
                        if (SeatOuter && CapeFit && torso < 0.02f * k)
                        {
                            b.UseTorso = false;
                            for (int outerPass = 0; outerPass < 3; outerPass++)
                            {
                                float outer = b.Reach(chest, from, Vector3.back, 0.04f * k * (1 << outerPass), 0.98f, 1.2f * k);
                                // An outer seat is taken only when it lies deeper than the torso
                                // seat; otherwise the next pass is tried.
                                if (!float.IsNaN(outer) && outer > torso)
                                {
                                    // This branch counts as a torso, a full and a no-cut seat all
                                    // at once.
                                    ReachTorso++; ReachFull++; ReachNoCut++;
                                    if (BrLogRow >= 0) BrLog.Append(BrLogRow + ":torso(" + (torso / k).ToString("0.000") + ")<thr -> OUTER(" + (outer / k).ToString("0.000") + ") ");
                                    return outer;
                                }
                            }
                            // No deeper outer seat was found, so torso mode is switched back on
                            // and the shallow torso seat is kept.
                            b.UseTorso = true;
                            if (BrLogRow >= 0) BrLog.Append(BrLogRow + ":torso(" + (torso / k).ToString("0.000") + ")<thr, no outer seat found -> kept torso | ");
                            ReachTorso++;
                            return torso;
                        }
                        ReachTorso++;
                        if (BrLogRow >= 0) BrLog.Append(BrLogRow + ":torso(" + (torso / k).ToString("0.000") + ") ");
                        return torso;
                    }
                }
                finally { b.UseTorso = useTorso; }
            }
            // This loop runs with b.UseTorso as the caller left it.
            for (int pass = 0; pass < 3; pass++)
            {
                // The first reach is limited to a depth of 0.36k, the depth cut named in the log.
                float cut = b.Reach(chest, from, Vector3.back, 0.04f * k * (1 << pass), 0.98f, 0.36f * k);
                if (float.IsNaN(cut)) continue;
                if (BrLogRow >= 0) BrLog.Append(BrLogRow + ":cutReach " + (cut / k).ToString("0.000") + " thr(k) 0.020 pass " + pass + " " + (cut < 0.02f * k ? "TESTED" : "skip(bk>=thr)") + " ");
                // A cut seat shallower than 0.02k is retried at the same pass with the 1.2k limit
                // and replaced only if the result is deeper. For k 1: cut 0.01, no-cut 0.05, so
                // 0.05 is returned.
                if (cut < 0.02f * k)
                {
                    float noCut = b.Reach(chest, from, Vector3.back, 0.04f * k * (1 << pass), 0.98f, 1.2f * k);
                    bool took = !float.IsNaN(noCut) && noCut > cut;
                    if (BrLogRow >= 0) BrLog.Append("noCutReach " + (float.IsNaN(noCut) ? "NaN" : (noCut / k).ToString("0.000")) + " " + (took ? "TOOK-NOCUT" : "kept-cut(bn<=bk)") + " | ");
                    if (took) { ReachFull++; ReachNoCut++; return noCut; }
                }
                else if (BrLogRow >= 0) BrLog.Append("| ");
                ReachFull++;
                return cut;
            }
            // Every pass missed; RestShape stores NaN for this point and leaves it unseated.
            ReachNone++;
            return float.NaN;
        }

        // Cloth rest grid (Rows x Cols, chest space), seated on the body's back surface when one is known.
        public static Vector3[] RestShape(CapeSpec s, GearBody b, Matrix4x4? liveChest = null, float liveDrop = float.NaN, Vector3[] liveArms = null)
        {
            // The cape length scales with the body's neck height, not with k.
            float k = b.K, len = s.Len * b.NeckHeight, kw = k;
            float edge = 0.07f * k;
            // edge is how far the outer top corners drop. Fitted mode takes the live drop clamped
            // to 0.03k..0.15k, or ShoulderDrop when no live drop was given.
            if (CapeFit) edge = float.IsNaN(liveDrop) ? ShoulderDrop(b) : Mathf.Clamp(liveDrop, 0.03f * k, 0.15f * k);
            // The report is reset here, and the fitted surface pass appends to it later.
            LastCapeFit = "K " + k.ToString("0.000") + " neckH " + b.NeckHeight.ToString("0.000")
                + " shoulderSep " + (b.P("LeftArm") - b.P("RightArm")).magnitude.ToString("0.000")
                + " spine2->neck " + (b.P("Neck") - b.P("Spine2")).magnitude.ToString("0.000")
                + " neck->hips " + (b.P("Neck") - b.P("Hips")).magnitude.ToString("0.000")
                + " kw " + kw.ToString("0.000") + " L " + len.ToString("0.000") + " edge " + edge.ToString("0.000")
                + " capefit " + CapeFit.ToString() + (liveChest.HasValue ? " live" : "");

            // Defaults for the unfitted layout; botWMax at MaxValue means the bottom width is not
            // capped.
            float topW = 0f, midX = 0f, dropL = edge, dropR = edge, botWMax = float.MaxValue, armY = 0f;
            if (CapeFit)
            {
                var arms = liveArms;
                if (arms == null)
                {
                    // Without live arms the rest-pose arm positions are moved into chest space. A
                    // given liveDrop still overrides both arm heights.
                    var inv = b.Chest().inverse;
                    arms = new[] { inv.MultiplyPoint3x4(b.P("LeftArm")), inv.MultiplyPoint3x4(b.P("RightArm")) };
                    if (!float.IsNaN(liveDrop)) { arms[0].y = -liveDrop; arms[1].y = -liveDrop; }
                }
                // Sorting by x makes arms[0] the arm on the column-0 side of the grid.
                if (arms[0].x > arms[1].x) { var tmp = arms[0]; arms[0] = arms[1]; arms[1] = tmp; }
                // The top width never falls below 0.1k, even when the arms nearly coincide.
                topW = Mathf.Max(0.1f * k, arms[1].x - arms[0].x);
                midX = (arms[0].x + arms[1].x) * 0.5f;
                // Each side's drop is clamped to 0.03k..0.5k; an arm at y -0.08 with k 1 gives a
                // drop of 0.08.
                dropL = Mathf.Clamp(-arms[0].y, 0.03f * k, 0.5f * k);
                dropR = Mathf.Clamp(-arms[1].y, 0.03f * k, 0.5f * k);
                // armY is the mean arm height (negative, below the chest origin), and the collar
                // cap is built from it.
                armY = -(dropL + dropR) * 0.5f;
                // Keeps the spec's bottom-to-top width ratio: WTop 0.36, WBot 0.66 and topW 0.30
                // give a cap of 0.55.
                botWMax = s.WBot / s.WTop * topW;
            }

            var rest = new Vector3[Cols * Rows];
            // capShift is taken from the centre column only, and only for the report.
            float capShift = 0f;
            for (int col = 0; col < Cols; col++)
            {
                // cu runs 0..1 across the columns; side is 0 at the centre column and 1 at both
                // edges.
                float cu = col / 12f, side = Mathf.Abs(2f * cu - 1f), hem = HemF(s, cu);
                float drop = CapeFit ? (cu < 0.5f ? dropL : dropR) : edge;
                // The centre sits 0.015k below the origin and the top edge curves down toward the
                // sides by side^1.5. With k 1 and drop 0.08, side 1 gives -0.08 and side 0.5 gives
                // about -0.038.
                float topY = CapeFit ? -0.015f * k - (drop - 0.015f * k) * Mathf.Pow(side, 1.5f) : -0.015f * k - 0.055f * k * Mathf.Pow(side, 1.5f);
                // In fitted mode the top can also be capped at armY + CollarAllow·k, which only
                // lowers it.
                float capY = CapeFit ? Mathf.Min(topY, armY + CollarAllow * k) : topY;
                float hemY = topY - len * hem;
                if (col == 6) capShift = topY - capY;
                // The top row wraps around the neck, from 0.075k behind at the centre to 0 at the
                // edges.
                float topZ = -0.075f * k + 0.075f * k * side * side;
                for (int row = 0; row < Rows; row++)
                {
                    float t = row / 15f;
                    // Width grows with t^0.75, so it widens quickly near the top and slowly toward
                    // the hem.
                    float w = Mathf.Lerp(s.WTop, s.WBot, Mathf.Pow(t, 0.75f)) * kw;
                    // Fitted width runs from the arm span to the spec's bottom width, limited by
                    // botWMax.
                    if (CapeFit) w = Mathf.Lerp(topW, Mathf.Min(s.WBot * kw, botWMax), Mathf.Pow(t, 0.75f));
                    float x = (cu - 0.5f) * w + (CapeFit ? midX : 0f);
                    // The base depth is 0.13k behind, plus Flare toward the hem, with the edges
                    // pulled forward near the top.
                    float backZ = -(0.13f * k + s.Flare * k * t) + 0.05f * k * side * side * (1f - t);
                    // The smoothstep reaches 1 once t·3.5 ≥ 1, so rows from 5 onward (t ≥ 0.333)
                    // sit at backZ, while row 4 (t 0.267) is still blending.
                    float z = Mathf.Lerp(topZ, backZ, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 3.5f)));
                    // When capY equals topY both forms are the same line; in fitted mode capY can
                    // be lower, which shortens the column slightly.
                    float y = CapeFit ? Mathf.Lerp(capY, hemY, t) : capY - t * len * hem;
                    rest[row * Cols + col] = new Vector3(x, y, z);
                }
            }

            // Without a body surface the grid is returned unseated, and the report ends after the
            // first line.
            if (!b.HasSurf) return rest;

            Matrix4x4 chest = b.Chest();
            // toLive maps rest chest space into the live chest frame, and fromLive maps back. Both
            // are identity unless the grid is fitted against a live chest.
            Matrix4x4 toLive = CapeFit && liveChest.HasValue ? chest.inverse * liveChest.Value : Matrix4x4.identity;
            Matrix4x4 fromLive = toLive.inverse;
            int noSurf = 0;
            // Centre-column surface depths for rows 1, 8 and 15, used only in the report.
            float z1 = float.NaN, zMid = float.NaN, zHem = float.NaN;
            var surfMin = new float[Rows];
            var surfMax = new float[Rows];
            for (int row = 0; row < Rows; row++) { surfMin[row] = float.MaxValue; surfMax[row] = float.MinValue; }
            var surfZ = new float[Cols * Rows];
            var seatZ = new float[Cols * Rows];
            // NaN marks a grid point where no surface was hit.
            for (int i = 0; i < surfZ.Length; i++) { surfZ[i] = float.NaN; seatZ[i] = float.NaN; }
            int clamped = 0, kneeBound = 0;
            // Counters are reset per build, so they describe this build alone.
            ReachTorso = ReachFull = ReachNone = ReachNoCut = 0;

            if (!CapeFit)
            {
                for (int col = 0; col < Cols; col++)
                {
                    float cu = col / 12f, side = Mathf.Abs(2f * cu - 1f);
                    Vector3 top = toLive.MultiplyPoint3x4(rest[col]);
                    // Only columns with side > 0.25 (columns 0-4 and 8-12) are lifted over the
                    // shoulders.
                    if (side > 0.25f)
                    {
                        // If the shoulder surface is above the top point, or less than 0.01k below
                        // it, rows 0-2 rise by up + 0.012k, scaled by 1, 2/3 and 1/3.
                        float up = b.Reach(chest, top, Vector3.up, 0.035f * k, 0.98f, float.MaxValue);
                        if (!float.IsNaN(up) && up > -0.01f * k)
                            for (int r = 0; r < 3; r++) rest[r * Cols + col].y += (up + 0.012f * k) * (1f - r / 3f);
                    }
                    for (int row = 0; row < Rows; row++)
                    {
                        float t = row / 15f;
                        Vector3 p = rest[row * Cols + col];
                        float back = b.Reach(chest, new Vector3(p.x, p.y, 0f), Vector3.back, 0.04f * k, 0.98f, float.MaxValue);
                        if (float.IsNaN(back)) { if (col == 6) noSurf++; continue; }
                        // The seat sits 0.02k behind the surface plus a Flare term that grows
                        // toward the hem; Min only pushes points backward, never forward.
                        float seat = -back - (0.02f + s.Flare * t * 0.6f) * k;
                        p.z = Mathf.Min(p.z, seat);
                        rest[row * Cols + col] = p;
                    }
                }
                return rest;
            }

            // Shoulder lift and back reach per column.
            for (int col = 0; col < Cols; col++)
            {
                float cu = col / 12f, side = Mathf.Abs(2f * cu - 1f);
                // In fitted mode the lift starts at row 1, so the top row keeps its place.
                Vector3 top = toLive.MultiplyPoint3x4(rest[col]);
                if (side > 0.25f)
                {
                    float up = b.Reach(chest, top, Vector3.up, 0.035f * k, 0.98f, float.MaxValue);
                    if (!float.IsNaN(up) && up > -0.01f * k)
                        for (int r = 1; r < 3; r++)
                        {
                            float lifted = rest[r * Cols + col].y + (up + 0.012f * k) * (1f - r / 3f);
                            // Each lifted row stays at least 0.004k·r below the top row, so rows
                            // do not cross over the collar.
                            rest[r * Cols + col].y = Mathf.Min(lifted, rest[col].y - 0.004f * k * r);
                        }
                }
                // Clearing at the centre column leaves only that column's decisions in the log.
                if (col == 6) BrLog.Length = 0;
                for (int row = 0; row < Rows; row++)
                {
                    // Reaches are cast from the live-frame position of the point.
                    Vector3 live = toLive.MultiplyPoint3x4(rest[row * Cols + col]);
                    // Only centre-column rows turn BackReach logging on.
                    BrLogRow = col == 6 ? row : -1;
                    float reach = BackReach(b, chest, live.x, live.y, k);
                    // surfZ holds the surface depth as a negative z behind the chest plane.
                    surfZ[row * Cols + col] = float.IsNaN(reach) ? float.NaN : -reach;
                    if (float.IsNaN(reach) && col == 6) noSurf++;
                    BrLogRow = -1;
                }
            }

            // Keep each row's surface depths within the collar allowance of the row median.
            for (int row = 1; row < Rows; row++)
            {
                // Rows below the top are each clamped on their own; the top row is skipped.
                var vals = new List<float>();
                for (int col = 0; col < Cols; col++) if (!float.IsNaN(surfZ[row * Cols + col])) vals.Add(surfZ[row * Cols + col]);
                // Fewer than three hits in a row give no reliable median, so that row is left as
                // is.
                if (vals.Count < 3) continue;
                vals.Sort();
                // For even counts this takes the upper median. Depths -0.10, -0.12 and -0.30 with
                // k 1 give median -0.12, so -0.30 is clamped to -0.18.
                float median = vals[vals.Count / 2];
                for (int col = 0; col < Cols; col++)
                {
                    float z = surfZ[row * Cols + col];
                    if (float.IsNaN(z)) continue;
                    float c = Mathf.Clamp(z, median - CollarAllow * k, median + CollarAllow * k);
                    if (c != z) { clamped++; surfZ[row * Cols + col] = c; }
                }
            }

            // Seat the cloth on the surface.
            for (int col = 0; col < Cols; col++)
                for (int row = 0; row < Rows; row++)
                {
                    float t = row / 15f;
                    int idx = row * Cols + col;
                    float sz = surfZ[idx];
                    if (float.IsNaN(sz)) continue;
                    Vector3 live = toLive.MultiplyPoint3x4(rest[idx]);
                    // Same gap as the unfitted seat: with k 1, Flare 0.12 and t 1 the seat is 0.02
                    // + 0.072 = 0.092 behind the surface.
                    float seat = sz - (0.02f + s.Flare * t * 0.6f) * k;
                    seatZ[idx] = seat;
                    // Unlike the unfitted branch, z is set outright, so a point can move forward
                    // as well as back onto its seat.
                    live.z = seat;
                    surfMin[row] = Mathf.Min(surfMin[row], sz);
                    surfMax[row] = Mathf.Max(surfMax[row], sz);
                    if (col == 6)
                    {
                        if (row == 1) z1 = sz;
                        else if (row == 8) zMid = sz;
                        else if (row == 15) zHem = sz;
                    }
                    // The seated point is converted back into rest chest space.
                    rest[idx] = fromLive.MultiplyPoint3x4(live);
                }

            // Below the knees the cloth does not fall back behind the knee row.
            int kneeRows = 0;
            // Stays NaN when neither leg bone is found, and the report then prints NaN.
            float kneeY = float.NaN;
            {
                Matrix4x4 chestInv = chest.inverse;
                float legY = 0f; int legs = 0;
                foreach (string leg in new[] { "LeftLeg", "RightLeg" })
                {
                    Vector3 p = b.P(leg);
                    // A zero position is treated as a missing leg bone.
                    if (p == Vector3.zero) continue;
                    // Leg positions go through the same chest-inverse and fromLive steps as the
                    // grid, so their heights compare directly with rest y.
                    legY += fromLive.MultiplyPoint3x4(chestInv.MultiplyPoint3x4(p)).y;
                    legs++;
                }
                if (legs > 0)
                {
                    legY /= legs;
                    // Kept in k units only for the report.
                    kneeY = legY / k;
                    for (int col = 0; col < Cols; col++)
                    {
                        int kneeRow = -1;
                        // Rows run downward, so this finds the lowest row whose y is still at or
                        // above knee height.
                        for (int row = 0; row < Rows; row++) if (rest[row * Cols + col].y >= legY) kneeRow = row;
                        // Columns with no knee row, a knee at row 0, or a knee at the last row
                        // have nothing to limit.
                        if (kneeRow < 1 || kneeRow >= 15) continue;
                        float kneeZ = rest[kneeRow * Cols + col].z;
                        for (int row = kneeRow + 1; row < Rows; row++)
                        {
                            int idx = row * Cols + col;
                            // Points already level with or in front of the knee row's z are left
                            // alone.
                            if (rest[idx].z >= kneeZ) continue;
                            float seat = seatZ[idx];
                            float target = kneeZ;
                            if (!float.IsNaN(seat))
                            {
                                Vector3 live = toLive.MultiplyPoint3x4(new Vector3(rest[idx].x, rest[idx].y, kneeZ));
                                // If moving to the knee depth would put the point in front of its
                                // seat in the live frame, it stops at the seat instead and
                                // kneeBound counts it.
                                if (live.z > seat)
                                {
                                    live.z = seat;
                                    target = fromLive.MultiplyPoint3x4(live).z;
                                    kneeBound++;
                                }
                            }
                            // z is only ever raised here, never pushed further back.
                            if (target > rest[idx].z) rest[idx].z = target;
                            if (col == 6) kneeRows++;
                        }
                    }
                }
            }

            // Re-pin the top row to the shoulder line; no lower row rises above it.
            for (int col = 0; col < Cols; col++)
            {
                float cu = col / 12f, side = Mathf.Abs(2f * cu - 1f);
                // Uses the same top-edge formula and collar cap as the layout loop, so seating and
                // knee steps cannot move the shoulder line.
                float top = Mathf.Min(-0.015f * k - ((cu < 0.5f ? dropL : dropR) - 0.015f * k) * Mathf.Pow(side, 1.5f), armY + CollarAllow * k);
                // x is reset too, spacing the top row evenly over the arm span.
                rest[col].x = (cu - 0.5f) * topW + midX;
                rest[col].y = top;
                // Lifted or seated lower rows that ended above the top row are pulled down to it.
                for (int row = 1; row < Rows; row++) if (rest[row * Cols + col].y > top) rest[row * Cols + col].y = top;
            }

            var seatRows = new System.Text.StringBuilder(" seatRows(row:centreRestZ/surfMin/surfMax,k units) ");
            // Rows are printed only if at least one surface hit set their min and max.
            foreach (int row in new[] { 1, 4, 8, 12, 15 })
                if (surfMin[row] <= surfMax[row])
                    seatRows.Append(row + ":" + (rest[row * Cols + 6].z / k).ToString("0.000") + "/" + (surfMin[row] / k).ToString("0.000") + "/" + (surfMax[row] / k).ToString("0.000") + " ");
            LastCapeFit += seatRows.ToString();

            var summary = new System.Text.StringBuilder(" capShiftCentre " + (capShift / k).ToString("0.000") + " kneeY(k) " + kneeY.ToString("0.000")
                + " kneeRowsClamped " + kneeRows + " kneeBoundBySeat " + kneeBound + " surfClampedToRowMedian " + clamped
                + " reach(torso/full/none) " + ReachTorso + "/" + ReachFull + "/" + ReachNone
                + " (full-surface seats that dropped the depth cut: " + ReachNoCut + ") centreReachNoCut(row:cut/none,k) ");
            foreach (int row in new[] { 1, 8, 12, 15 })
            {
                Vector3 c = toLive.MultiplyPoint3x4(rest[row * Cols + 6]);
                // These two reaches only feed the report and leave the grid unchanged.
                float cut = b.Reach(chest, new Vector3(c.x, c.y, 0f), Vector3.back, 0.04f * k, 0.98f, 0.36f * k);
                float none = b.Reach(chest, new Vector3(c.x, c.y, 0f), Vector3.back, 0.04f * k, 0.98f, float.MaxValue);
                summary.Append(row + ":" + (-cut / k).ToString("0.000") + "/" + (-none / k).ToString("0.000") + " ");
            }
            LastCapeFit = LastCapeFit + summary.ToString() + " SEAT-DECISIONS(centre col; row:cutReach k, thr, branch; bk<thr tests the no-cut retry) " + BrLog.ToString();

            float maxStep = 0f; int stepRow = -1, stepCol = -1; Vector3 step = Vector3.zero;
            for (int row = 0; row < Rows; row++)
                for (int col = 0; col + 1 < Cols; col++)
                {
                    Vector3 d = rest[row * Cols + col + 1] - rest[row * Cols + col];
                    // Depth jumps count in full and height jumps at half weight when finding the
                    // largest neighbour step in a row.
                    float m = Mathf.Abs(d.z) + Mathf.Abs(d.y) * 0.5f;
                    if (m > maxStep) { maxStep = m; stepRow = row; stepCol = col; step = d; }
                }
            LastCapeFit = LastCapeFit + " maxColStep(row,col->col+1,dz,dy,dx) " + stepRow + "," + stepCol + " " + (step.z / k).ToString("0.000") + "," + (step.y / k).ToString("0.000") + "," + (step.x / k).ToString("0.000");

            // Appends FefCapeCloth.Teeth's report for the finished grid.
            LastCapeFit = LastCapeFit + " REST-TEETH(row,col dev/k) " + FefCapeCloth.Teeth(rest, k, null);
            var edges = new System.Text.StringBuilder(" EDGE-z(k, per row, col0/colLast) ");
            for (int row = 0; row < Rows; row++)
                edges.Append((rest[row * Cols].z / k).ToString("0.00") + "/" + (rest[row * Cols + Cols - 1].z / k).ToString("0.00") + " ");
            edges.Append("EDGE-x(k) ");
            // x is sampled every third row: rows 0, 3, 6, 9, 12 and 15.
            for (int row = 0; row < Rows; row += 3)
                edges.Append((rest[row * Cols].x / k).ToString("0.00") + "/" + (rest[row * Cols + Cols - 1].x / k).ToString("0.00") + " ");
            LastCapeFit += edges.ToString();

            int extraCount = b.ExtraSurf != null ? b.ExtraSurf.Length : 0;
            var extra = new System.Text.StringBuilder(" EXTRA-surf(non-canonical bones: " + extraCount + " pts) centre z(k) extra/cloth ");
            // Extra-surface statistics need more than 50 points, the same threshold BackReach uses
            // for the torso surface.
            if (b.ExtraSurf != null && b.ExtraSurf.Length > 50)
            {
                Matrix4x4 chestInv = chest.inverse;
                var lo = new Vector3(1e9f, 1e9f, 1e9f);
                var hi = -lo;
                var pts = new Vector3[b.ExtraSurf.Length];
                for (int i = 0; i < pts.Length; i++)
                {
                    pts[i] = chestInv.MultiplyPoint3x4(b.ExtraSurf[i]);
                    lo = Vector3.Min(lo, pts[i]);
                    hi = Vector3.Max(hi, pts[i]);
                }
                for (int row = 1; row < Rows; row += 2)
                {
                    Vector3 c = toLive.MultiplyPoint3x4(rest[row * Cols + 6]);
                    int near = 0;
                    float nearZ = float.MinValue;
                    foreach (var p in pts)
                    {
                        // A point counts as near the centre column if it lies within 0.25k in x
                        // and 0.06k in y; nearZ keeps the frontmost (largest z) of them.
                        if (Mathf.Abs(p.x - c.x) < 0.25f * k && Mathf.Abs(p.y - c.y) < 0.06f * k)
                        {
                            near++;
                            if (p.z > nearZ) nearZ = p.z;
                        }
                    }
                    extra.Append(row + ":" + (near == 0 ? "none" : near + "pts nearest z " + (nearZ / k).ToString("0.00")) + "/" + (c.z / k).ToString("0.00") + " ");
                }
                extra.Append("extraBox(k) " + (lo.x / k).ToString("0.00") + "," + (lo.y / k).ToString("0.00") + "," + (lo.z / k).ToString("0.00")
                    + " .. " + (hi.x / k).ToString("0.00") + "," + (hi.y / k).ToString("0.00") + "," + (hi.z / k).ToString("0.00")
                    + " tailBones " + b.TailBones.Count + " ");
            }
            else extra.Append("(no extra surface) tailBones " + b.TailBones.Count + " ");
            LastCapeFit += extra.ToString();

            LastCapeFit = LastCapeFit + " topW " + topW.ToString("0.000") + " backSurfZ(row1/mid/hem) " + z1.ToString("0.000") + "/" + zMid.ToString("0.000") + "/" + zHem.ToString("0.000")
                + " (main fixed " + (-0.13f * k).ToString("0.000") + ") noSurfRows " + noSurf;
            return rest;
        }

        /// <summary>
        /// Does nothing for an unknown id. Robes are handed to FefArmoryModels.RobeWorn; every
        /// other cape gets the clasp, collar and hood-down meshes on Spine2, and a hood on Head
        /// when HoodUp is set.
        /// </summary>
        public static void Design(GearDesign d, GearBody b, string id)
        {
            var c = Spec(id);
            if (c == null) return;
            d.Cape = c;
            if (IsRobe(id)) { FefArmoryModels.RobeWorn(d, b, c); return; }
            float k = b.K;
            // The chest frame is adjusted by the "cape" tuning matrix before the mesh is attached.
            Matrix4x4 frame = b.Chest() * FefGearTune.Get("cape");
            var mesh = new GearMesh();
            // The clasp sits 0.075k in front of and 0.035k below the chest origin.
            var clasp = new Vector3(0f, -0.035f * k, 0.075f * k);
            // The clasp pair sits 0.03k either side of the centre; the left one gets a faceted gem
            // and the right one a cabochon.
            for (int side = -1; side <= 1; side += 2)
            {
                var p = clasp + new Vector3(side * 0.03f * k, 0f, 0f);
                mesh.Lathe(p, Vector3.forward, new[] { new Vector2(0f, 0f), new Vector2(0.012f * k, 0f), new Vector2(0.013f * k, 0.003f * k), new Vector2(0.009f * k, 0.005f * k), new Vector2(0f, 0.005f * k) }, c.Clasp, 14, 1f, 1f);
                if (side < 0) mesh.Gem(p + Vector3.forward * 0.005f * k, Vector3.forward, 0.006f * k, c.Gem, 8, 0.45f, 0.9f, 0.55f, 1f);
                else mesh.Cabochon(p + Vector3.forward * 0.005f * k, Vector3.forward, 0.005f * k, 0.005f * k, 0.003f * k, c.Gem, 10);
            }
            var chain = new List<Vector3>();
            // Eleven points that sag by up to 0.012k at the middle, following a half sine.
            for (int i = 0; i <= 10; i++)
            {
                float t = i / 10f;
                chain.Add(clasp + new Vector3(Mathf.Lerp(-0.03f, 0.03f, t) * k, -Mathf.Sin(t * Mathf.PI) * 0.012f * k, 0.004f * k));
            }
            mesh.Path(chain, u => 0.0014f * k, c.Clasp, 5, true, 1f);
            // Ties run from beside each clasp up over the shoulder and back to 0.13k out at the
            // sides.
            for (int side = -1; side <= 1; side += 2)
                mesh.Path(new[] { clasp + new Vector3(side * 0.04f * k, 0f, 0f), clasp + new Vector3(side * 0.075f * k, 0.01f * k, -0.04f * k), new Vector3(side * 0.13f * k, -0.07f * k, -0.03f * k) }, u => 0.0025f * k, c.Trim, 5, true, 1f);

            switch (c.Collar)
            {
                case "high":
                    // 3.4915926 is π + 0.35, so the shell arc runs from -0.35 to π + 0.35, a
                    // little more than a half circle.
                    mesh.Shell(new Vector3(0f, -0.03f * k, -0.005f * k), Vector3.up, Vector3.right * 0.08f * k, Vector3.back * 0.075f * k, 0f, 0.11f * k, -0.35f, 3.4915926f, 0.004f * k, c.Cloth, 16, 1.3f);
                    mesh.Torus(new Vector3(0f, 0.08f * k, -0.005f * k), Vector3.right * 0.104f * k, Vector3.back * 0.0975f * k, 0.004f * k, c.Trim, 24, 5, -0.35f, 3.4915926f, 1f);
                    break;
                case "bat":
                    // Seven leather spikes are spread over angles 0.15 to π - 0.15 behind the
                    // neck, since z = -sin(a) is negative. The middle spike is tallest: 0.07 +
                    // 0.04 = 0.11k.
                    for (int i = 0; i < 7; i++)
                    {
                        float a = Mathf.Lerp(0.15f, 2.9915926f, i / 6f);
                        var dir = new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a));
                        var root = new Vector3(0f, -0.02f * k, -0.01f * k) + dir * 0.075f * k;
                        float h = (0.07f + 0.04f * Mathf.Sin(a)) * k;
                        var outline = new List<Vector2> { new Vector2(-0.016f * k, 0f), new Vector2(0.016f * k, 0f), new Vector2(0.003f * k, h), new Vector2(-0.003f * k, h * 0.92f) };
                        mesh.Plate(outline, root, Vector3.Cross(Vector3.up, dir).normalized, (Vector3.up + dir * 0.35f).normalized, 0.003f * k, GearMat.Leather(new Color(0.09f, 0.07f, 0.08f)), false, 1f);
                    }
                    break;
                case "spider":
                    for (int side = -1; side <= 1; side += 2)
                        for (int leg = 0; leg < 4; leg++)
                        {
                            // The four legs per side are offset in z by -0.045k, -0.015k, 0.015k
                            // and 0.045k; each tapers from 0.006k to 0.0018k.
                            float off = (leg - 1.5f) * 0.03f * k;
                            var root = new Vector3(side * 0.07f * k, -0.03f * k, -0.05f * k + off);
                            var pts = new[] {
                                root,
                                root + new Vector3(side * 0.05f * k, 0.06f * k, 0.01f * k),
                                root + new Vector3(side * 0.09f * k, 0.05f * k, 0.06f * k + off * 0.5f),
                                root + new Vector3(side * 0.1f * k, -0.03f * k, 0.12f * k + off),
                                root + new Vector3(side * 0.095f * k, -0.07f * k, 0.13f * k + off)
                            };
                            mesh.Path(pts, u => Mathf.Lerp(0.006f, 0.0018f, u) * k, GearMat.Metal_(new Color(0.06f, 0.06f, 0.07f), 0.7f), 6, true, 1f);
                        }
                    mesh.Ellipsoid(new Vector3(0f, -0.06f * k, -0.14f * k), Vector3.right * 0.035f * k, Vector3.up * 0.045f * k, Vector3.forward * 0.02f * k, GearMat.Metal_(new Color(0.06f, 0.06f, 0.07f), 0.7f), 12, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
                    break;
                case "mantle":
                    mesh.Ellipsoid(new Vector3(0f, -0.03f * k, -0.01f * k), Vector3.right * 0.2f * k, Vector3.up * 0.085f * k, Vector3.forward * 0.15f * k, c.Cloth, 24, -0.9f, 0.6f, 6, 0f, Mathf.PI * 2f, false);
                    // The trim ring sits at the ellipsoid's lower latitude of -0.9 (its y offset
                    // and cos(0.9) radii), made 2% wider so that it rests on the rim.
                    mesh.Torus(new Vector3(0f, -0.03f * k - Mathf.Sin(0.9f) * 0.085f * k, -0.01f * k), Vector3.right * 0.2f * k * Mathf.Cos(0.9f) * 1.02f, Vector3.forward * 0.15f * k * Mathf.Cos(0.9f) * 1.02f, 0.004f * k, c.Trim, 32, 5, 0f, Mathf.PI * 2f, 1f);
                    break;
            }
            // A dropped hood is a half ellipsoid behind the neck plus a cloth roll.
            if (c.HoodDown)
            {
                mesh.Ellipsoid(new Vector3(0f, -0.045f * k, -0.105f * k), Vector3.right * 0.075f * k, Vector3.up * 0.05f * k, Vector3.forward * 0.045f * k, c.Cloth, 16, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
                mesh.Torus(new Vector3(0f, -0.01f * k, -0.03f * k), Vector3.right * 0.085f * k, Vector3.back * 0.07f * k, 0.016f * k, c.Cloth, 20, 8, -0.2f, 3.3415928f, 1f);
            }
            d.Add("Spine2", "cape", frame, mesh);

            if (c.HoodUp)
            {
                var hood = new GearMesh();
                var centre = new Vector3(0f, 0.09f * k, 0f);
                float hx = 0.115f * k, hy = 0.14f * k, hz = 0.13f * k;
                var fitC = new Vector3(0f, 0.09f * k, 0.018f * k);
                float fitX = 0.09f * k, fitY = 0.112f * k, fitZ = 0.102f * k;
                // If FitHead succeeds, the hood is sized 1.25-1.3 times the fitted head plus a
                // 0.01k margin; otherwise the fixed defaults above are used.
                if (b.HasSurf && FefGearModels.FitHead(b, b.Head(), ref fitC, ref fitX, ref fitY, ref fitZ))
                {
                    centre = fitC + new Vector3(0f, 0.01f * k, -0.012f * k);
                    hx = fitX * 1.3f + 0.01f * k;
                    hy = fitY * 1.25f + 0.01f * k;
                    hz = fitZ * 1.3f + 0.01f * k;
                }
                // Longitudes run from π/2 + open to 5π/2 - open (7.853982 is 5π/2). That leaves a
                // 1.7-radian gap around π/2, which is +z, so the face opening points forward.
                const float open = 0.85f;
                const float halfPi = Mathf.PI * 0.5f;
                hood.Ellipsoid(centre, Vector3.right * hx, Vector3.up * hy, Vector3.forward * hz, c.Cloth, 20, -1f, halfPi, 10, halfPi + open, 7.853982f - open, false);
                // A second shell at 0.93 scale gives the hood thickness.
                hood.Ellipsoid(centre, Vector3.right * hx * 0.93f, Vector3.up * hy * 0.93f, Vector3.forward * hz * 0.93f, c.Cloth, 20, -1f, halfPi, 10, halfPi + open, 7.853982f - open, true);
                var rim = new List<Vector3>();
                // The rim follows one edge of the face opening from latitude -1 up to π/2.
                for (int i = 0; i <= 16; i++)
                {
                    float a = Mathf.Lerp(-1f, halfPi, i / 16f);
                    rim.Add(centre + new Vector3(Mathf.Cos(a) * Mathf.Cos(halfPi + open) * hx, Mathf.Sin(a) * hy, Mathf.Cos(a) * Mathf.Sin(halfPi + open) * hz));
                }
                // The other edge is mirrored in x and walked back down from index 15; index 16 is
                // skipped because both edges meet at the apex, where cos(π/2) is 0.
                for (int i = 15; i >= 0; i--)
                {
                    float a = Mathf.Lerp(-1f, halfPi, i / 16f);
                    rim.Add(centre + new Vector3(-Mathf.Cos(a) * Mathf.Cos(halfPi + open) * hx, Mathf.Sin(a) * hy, Mathf.Cos(a) * Mathf.Sin(halfPi + open) * hz));
                }
                hood.Path(rim, u => 0.005f * k, c.Trim, 6, false, 1f);
                // The elven point is a three-point tail behind the crown, tapering from 0.05k to
                // 0.003k.
                if (c.PointedHood)
                    hood.Path(new[] { centre + new Vector3(0f, hy * 0.7f, -hz * 0.6f), centre + new Vector3(0f, hy * 0.85f, -hz * 1.05f), centre + new Vector3(0f, hy * 0.55f, -hz * 1.45f) }, u => Mathf.Lerp(0.05f, 0.003f, u) * k, c.Cloth, 10, true, 1f);
                // The manta hood gets a small fin plate on top.
                if (c.Id == "CloakMantaRay")
                    hood.Plate(GearVecExt.Scale(new[] { new Vector2(0f, 0f), new Vector2(0.11f, 0f), new Vector2(0.02f, 0.045f) }, k), centre + new Vector3(0f, hy * 0.92f, -hz * 0.2f), Vector3.back, Vector3.up, 0.006f * k, c.Cloth, false, 1f);
                d.Add("Head", "hood", b.Head() * FefGearTune.Get("hood"), hood);
            }
        }

        public static void ShowCloth(CapeSpec s, GearBody b, GearMesh m)
        {
            // Called without live arguments, so the grid uses the current CapeFit setting without
            // a live chest, and this call overwrites LastCapeFit.
            Vector3[] rest = RestShape(s, b);
            Matrix4x4 chest = b.Chest();
            int sub = m.Sub(s.Cloth);
            var inner = new int[rest.Length];
            var outer = new int[rest.Length];
            for (int row = 0; row < Rows; row++)
                for (int col = 0; col < Cols; col++)
                {
                    int idx = row * Cols + col;
                    Vector3 p = chest.MultiplyPoint3x4(rest[idx]);
                    // Neighbours are clamped at the borders, so the edge columns use one-sided
                    // differences.
                    Vector3 across = rest[row * Cols + Mathf.Min(12, col + 1)] - rest[row * Cols + Mathf.Max(0, col - 1)];
                    Vector3 down = rest[Mathf.Min(15, row + 1) * Cols + col] - rest[Mathf.Max(0, row - 1) * Cols + col];
                    Vector3 n = chest.MultiplyVector(Vector3.Cross(down, across)).normalized;
                    var uv = new Vector2(col / 12f, row / 15f);
                    // Two robes get wavy folds along the normal, with an amplitude of 0.034 times
                    // 0.25..1 toward the hem; the two sines together range ±1.5, so the offset
                    // reaches about 0.051 at the hem.
                    if (s.Id == "RobeUseful" || s.Id == "RobeArchmagi")
                        p += n * (0.034f * (0.25f + 0.75f * uv.y) * (Mathf.Sin(uv.x * 6.2832f * 3.5f + uv.y * 1.8f) + 0.5f * Mathf.Sin(uv.x * 6.2832f * 7f + 1.3f)));
                    // Each point gets two vertices, one for each side, with opposite normals.
                    inner[idx] = m.Vert(p, -n, uv);
                    outer[idx] = m.Vert(p, n, uv);
                }
            // 15 by 12 quads; the inner triangles use the opposite winding to the outer ones, so
            // both faces render.
            for (int row = 0; row < 15; row++)
                for (int col = 0; col < 12; col++)
                {
                    int i0 = row * Cols + col, i1 = i0 + 1, i2 = i0 + Cols, i3 = i2 + 1;
                    m.Tri(sub, inner[i0], inner[i2], inner[i1]);
                    m.Tri(sub, inner[i1], inner[i2], inner[i3]);
                    m.Tri(sub, outer[i0], outer[i1], outer[i2]);
                    m.Tri(sub, outer[i1], outer[i3], outer[i2]);
                }
            // RobeUseful also gets its stand, and the return keeps it away from the Archmagi
            // extras.
            if (s.Id == "RobeUseful")
            {
                RobeExtras(s, b, m, rest, chest);
                RobeStand(rest, chest, m);
                return;
            }
            if (s.Id == "RobeArchmagi") ArchmagiExtras(s, m, rest, chest);
        }

        static void RobeStand(Vector3[] rest, Matrix4x4 chest, GearMesh m)
        {
            var wood = GearMat.Wood(new Color(0.4f, 0.27f, 0.14f));
            var gold = GearMat.Metal_(GearMat.Gold, 0.7f);
            // rest[6] is the centre of the top row, and rest[Cols] and rest[2 * Cols - 1] are the
            // two ends of row 1.
            Vector3 neck = chest.MultiplyPoint3x4(rest[6]);
            Vector3 left = chest.MultiplyPoint3x4(rest[Cols]);
            Vector3 right = chest.MultiplyPoint3x4(rest[2 * Cols - 1]);
            // Stand sizes here are plain offsets and are not scaled by k.
            float barY = neck.y + 0.02f;
            m.Tube(new Vector3(left.x - 0.16f, barY, neck.z - 0.06f), new Vector3(right.x + 0.16f, barY, neck.z - 0.06f), 0.02f, 0.02f, wood, 10, true);
            m.Ball(new Vector3(left.x - 0.17f, barY, neck.z - 0.06f), 0.03f, gold, 8);
            m.Ball(new Vector3(right.x + 0.17f, barY, neck.z - 0.06f), 0.03f, gold, 8);
            // The post runs one unit below the neck down to a cross-shaped foot.
            float footY = neck.y - 1f;
            m.Tube(new Vector3(0f, barY, neck.z - 0.14f), new Vector3(0f, footY, neck.z - 0.14f), 0.024f, 0.024f, wood, 10, true);
            m.Tube(new Vector3(-0.3f, footY, neck.z - 0.14f), new Vector3(0.3f, footY, neck.z - 0.14f), 0.028f, 0.028f, wood, 10, true);
            m.Tube(new Vector3(0f, footY, neck.z - 0.44f), new Vector3(0f, footY, neck.z + 0.16f), 0.028f, 0.028f, wood, 10, true);
            m.Ball(new Vector3(0f, barY + 0.02f, neck.z - 0.14f), 0.035f, gold, 8);
        }

        static void RobeExtras(CapeSpec s, GearBody b, GearMesh m, Vector3[] rest, Matrix4x4 chest)
        {
            Vector3 P(int row, int col) { return chest.MultiplyPoint3x4(rest[row * Cols + col]); }
            var cloth = new GearMat(new Color(0.36f, 0.3f, 0.24f), 0f, 0.1f, 0f, "weave");
            var sash = new GearMat(new Color(0.7f, 0.6f, 0.38f), 0f, 0.15f, 0f, "weave");
            // Sleeves hang from the row-1 edge points, pointing away from the neck.
            Vector3 neck = P(0, 6), shoulderL = P(1, 0), shoulderR = P(1, 12);
            Vector3 fwd = chest.MultiplyVector(Vector3.forward).normalized;
            Vector3 down = Vector3.down;
            foreach (var shoulder in new[] { shoulderL, shoulderR })
            {
                Vector3 outward = (shoulder - neck).normalized;
                // The elbow lies 0.2 down, 0.07 outward and 0.03 forward of the shoulder point,
                // and the forearm tube continues to 0.4 down.
                Vector3 elbow = shoulder + outward * 0.07f + down * 0.2f + fwd * 0.03f;
                m.Tube(shoulder, elbow, 0.05f, 0.045f, cloth, 10, true);
                m.Tube(elbow, shoulder + outward * 0.08f + down * 0.4f + fwd * 0.06f, 0.045f, 0.055f, cloth, 10, true);
            }
            m.Ellipsoid(neck + fwd * -0.05f + Vector3.up * 0.03f, Vector3.right * 0.09f, Vector3.up * 0.08f, fwd * 0.1f, cloth, 12, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
            const int beltRow = 6;
            var belt = new List<Vector3>();
            // The sash follows row 6 across every column, lifted 0.03 forward.
            for (int col = 0; col < Cols; col++) belt.Add(P(beltRow, col) + fwd * 0.03f);
            m.Path(belt, u => 0.014f, sash, 6, true, 1f);
            var pocket = new GearMat(new Color(0.5f, 0.2f, 0.16f), 0f, 0.1f, 0f, "weave");
            var flap = new GearMat(new Color(0.2f, 0.38f, 0.48f), 0f, 0.1f, 0f, "weave");
            var button = GearMat.Metal_(GearMat.Bronze, 0.6f);
            const int pocketRow = 9;
            // Two pockets sit on row 9 at columns 3 and 9, each with a flap and a bronze button in
            // front.
            foreach (int col in new[] { 3, 9 })
            {
                Vector3 pos = P(pocketRow, col) + fwd * 0.05f;
                Vector3 right = chest.MultiplyVector(Vector3.right).normalized;
                m.Plate(new List<Vector2> { new Vector2(-0.07f, -0.07f), new Vector2(0.07f, -0.07f), new Vector2(0.07f, 0.06f), new Vector2(-0.07f, 0.06f) }, pos, right, Vector3.up, 0.012f, pocket, false, 1f);
                m.Plate(new List<Vector2> { new Vector2(-0.075f, 0.075f), new Vector2(0.075f, 0.075f), new Vector2(0.07f, 0.01f), new Vector2(0f, -0.015f), new Vector2(-0.07f, 0.01f) }, pos + fwd * 0.012f, right, Vector3.up, 0.012f, flap, false, 1f);
                m.Ball(pos + fwd * 0.03f + Vector3.up * 0.004f, 0.012f, button, 8);
            }
        }

        static void ArchmagiExtras(CapeSpec s, GearMesh m, Vector3[] rest, Matrix4x4 chest)
        {
            Vector3 P(int row, int col) { return chest.MultiplyPoint3x4(rest[row * Cols + col]); }
            var cloth = new GearMat(new Color(0.07f, 0.09f, 0.26f), 0f, 0.1f, 0f, "weave");
            var gold = GearMat.Metal_(GearMat.Gold, 0.7f);
            Vector3 neck = P(0, 6), shoulderL = P(1, 0), shoulderR = P(1, 12);
            Vector3 fwd = chest.MultiplyVector(Vector3.forward).normalized;
            foreach (var shoulder in new[] { shoulderL, shoulderR })
            {
                Vector3 outward = (shoulder - neck).normalized;
                // Sleeves flare from 0.065 at the shoulder to 0.115 at the cuff, where a gold ring
                // of the same radius sits.
                Vector3 elbow = shoulder + outward * 0.09f + Vector3.down * 0.22f + fwd * 0.04f;
                Vector3 cuff = shoulder + outward * 0.12f + Vector3.down * 0.5f + fwd * 0.08f;
                m.Ball(shoulder, 0.065f, cloth, 10);
                m.Tube(shoulder, elbow, 0.065f, 0.075f, cloth, 12, false);
                m.Tube(elbow, cuff, 0.075f, 0.115f, cloth, 12, false);
                m.Torus(cuff, Vector3.down, 0.115f, 0.012f, gold, 20, 6);
            }
            m.Ellipsoid(neck + fwd * -0.06f + Vector3.up * 0.03f, Vector3.right * 0.1f, Vector3.up * 0.1f, fwd * 0.11f, cloth, 12, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
            var hem = new List<Vector3>();
            // The gold hem trim follows the bottom row, lifted 0.012 forward.
            for (int col = 0; col < Cols; col++) hem.Add(P(15, col) + fwd * 0.012f);
            m.Path(hem, u => 0.02f, gold, 6, false, 1f);
            const int beltRow = 6;
            var belt = new List<Vector3>();
            for (int col = 0; col < Cols; col++) belt.Add(P(beltRow, col) + fwd * 0.03f);
            m.Path(belt, u => 0.022f, gold, 6, false, 1f);
        }

        static Texture2D Texture(string id)
        {
            // Clamp wrap keeps the border bands at u 0 and 1 from bleeding into each other when
            // sampled.
            var t = GearTex.New(128, 256, "cape_" + id);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[128 * 256];
            for (int y = 0; y < 256; y++) for (int x = 0; x < 128; x++)
            {
                float u = (x + 0.5f) / 128f, v = (y + 0.5f) / 256f;
                // v grows with y, so the hem band (small 1 - v) lies in the top texel rows,
                // matching the cloth uv, where row 15 gets v 1.
                px[y * 128 + x] = Pattern(id, u, v);
            }
            t.SetPixels(px); t.Apply(); return t;
        }

        static float Weave(float u, float v)
        {
            // Tile noise adds up to 0.07, and every other texel on a 128 by 256 checker is
            // darkened by 0.04, which lines up with single texels in the cape texture.
            return 0.93f + 0.07f * GearTex.Tile(u, v, 24f, 3) - 0.04f * (((int)(u * 128f) + (int)(v * 256f)) % 2);
        }

        static Color Pattern(string id, float u, float v)
        {
            // edge is the distance to the nearer side, and hem is the distance to the v 1 edge.
            float edge = Mathf.Min(u, 1f - u);
            float hem = 1f - v;
            float tile = GearTex.Tile(u, v, 6f, 11);
            Color c;
            switch (id)
            {
                case "CloakProtection":
                {
                    c = new Color(0.12f, 0.2f, 0.46f) * Weave(u, v);
                    // Two diagonal line families form a diamond lattice where either distance
                    // falls under 0.025.
                    float d1 = Mathf.Abs(Mathf.Repeat(u * 6f + v * 12f, 1f) - 0.5f);
                    float d2 = Mathf.Abs(Mathf.Repeat(u * 6f - v * 12f, 1f) - 0.5f);
                    if (Mathf.Min(d1, d2) < 0.025f) c = Color.Lerp(c, new Color(0.6f, 0.68f, 0.8f), 0.35f);
                    // A silver outer border, 0.04 at the sides and 0.035 at the hem, with a dark
                    // band inside it up to 0.055 and 0.05.
                    if (edge < 0.04f || hem < 0.035f) c = new Color(0.72f, 0.75f, 0.8f);
                    else if (edge < 0.055f || hem < 0.05f) c = new Color(0.08f, 0.12f, 0.3f);
                    break;
                }
                case "CloakDisplacement":
                {
                    c = Color.Lerp(new Color(0.2f, 0.08f, 0.34f), new Color(0.04f, 0.26f, 0.32f), Mathf.Clamp01(v * 0.8f + 0.2f * Mathf.Sin(u * 9f + v * 4f)));
                    float ripple = Mathf.Sin((u * 1.6f + v) * 28f + Mathf.Sin(v * 9f) * 2f);
                    // Raising the ripple to the 12th power keeps only narrow crests as highlights.
                    c = Color.Lerp(c, new Color(0.45f, 0.75f, 0.9f), Mathf.Pow(Mathf.Max(0f, ripple), 12f) * 0.4f);
                    c *= 0.9f + 0.1f * tile;
                    if (hem < 0.03f || edge < 0.03f) c = new Color(0.55f, 0.4f, 0.8f);
                    break;
                }
                case "CloakBat":
                {
                    c = new Color(0.1f, 0.08f, 0.09f) * (0.85f + 0.3f * tile);
                    // fan measures the slope from a point below the top centre, so its lines
                    // spread toward the hem like wing ribs.
                    float fan = (u - 0.5f) / Mathf.Max(0.05f, v + 0.1f);
                    // Rib lines fall where fan·2.4 is close to an integer, and they widen toward
                    // the hem.
                    if (Mathf.Abs(Mathf.Repeat(fan * 2.4f + 0.5f, 1f) - 0.5f) < 0.03f + 0.01f * v) c = new Color(0.05f, 0.04f, 0.05f);
                    if (Mathf.Abs(Mathf.Sin(fan * 11f + v * 7f + tile * 3f)) < 0.05f && v > 0.15f) c = Color.Lerp(c, new Color(0.45f, 0.06f, 0.08f), 0.7f);
                    break;
                }
                case "CloakMantaRay":
                {
                    c = new Color(0.32f, 0.4f, 0.47f) * (0.9f + 0.2f * tile);
                    float mid = Mathf.Abs(u - 0.5f);
                    if (mid < 0.06f) c *= 0.8f;
                    // Spots sit on a 9 by 14 grid, with each column shifted by 0.37 of a row; the
                    // centre band with |u - 0.5| ≤ 0.18 has none.
                    float sx = Mathf.Repeat(u * 9f, 1f) - 0.5f;
                    float sy = Mathf.Repeat(v * 14f + Mathf.Floor(u * 9f) * 0.37f, 1f) - 0.5f;
                    if (mid > 0.18f && sx * sx + sy * sy < 0.06f) c = Color.Lerp(c, new Color(0.9f, 0.93f, 0.95f), 0.8f);
                    if (hem < 0.04f) c = new Color(0.86f, 0.89f, 0.9f);
                    break;
                }
                case "CloakArachnida":
                {
                    c = new Color(0.05f, 0.05f, 0.06f) * (0.8f + 0.4f * Mathf.Abs(Mathf.Sin(u * 40f)));
                    // The web is centred at (0.5, 0.35) with x stretched by 1.2. sin(6θ) gives 12
                    // spokes, and rings repeat every π/45 in r, out to r 0.55.
                    float wx = (u - 0.5f) * 1.2f, wy = v - 0.35f;
                    float r = Mathf.Sqrt(wx * wx + wy * wy);
                    float spoke = Mathf.Abs(Mathf.Sin(Mathf.Atan2(wy, wx) * 6f));
                    float ring = Mathf.Abs(Mathf.Sin(r * 45f + spoke * 0.5f));
                    if ((spoke < 0.035f || ring < 0.06f) && r < 0.55f) c = new Color(0.62f, 0.64f, 0.68f);
                    float hx = Mathf.Abs(u - 0.5f), hy = v - 0.2f;
                    // A red hourglass lies between v 0.2 and 0.32, narrowest at hy 0.06.
                    if (hy > 0f && hy < 0.12f && hx < 0.06f * Mathf.Abs(hy - 0.06f) / 0.06f + 0.004f) c = new Color(0.8f, 0.05f, 0.05f);
                    break;
                }
                case "MantleSpellResistance":
                {
                    c = new Color(0.28f, 0.1f, 0.38f) * Weave(u, v);
                    // Only the hem band (hem < 0.14) and the side bands (edge < 0.07) get glyphs;
                    // the hem takes precedence at the corners.
                    if (!(hem < 0.14f || edge < 0.07f)) break;
                    c = new Color(0.18f, 0.06f, 0.26f);
                    float along = hem < 0.14f ? u * 20f : v * 10f;
                    float across = hem < 0.14f ? hem / 0.14f : edge / 0.07f;
                    float t = Mathf.Repeat(along, 1f);
                    // Consecutive cells 0-4 get glyphs 0, 2, 4, 1 and 3, so neighbours differ.
                    int glyph = Mathf.FloorToInt(along) * 7 % 5;
                    // Glyphs 0 to 4 draw a bar along the band, a bar across it, two diagonals and
                    // a ring.
                    bool mark = (glyph == 0 && Mathf.Abs(t - 0.5f) < 0.08f)
                        || (glyph == 1 && Mathf.Abs(across - 0.5f) < 0.08f)
                        || (glyph == 2 && Mathf.Abs(t - across) < 0.1f)
                        || (glyph == 3 && Mathf.Abs(t + across - 1f) < 0.1f)
                        || (glyph == 4 && Mathf.Abs(Mathf.Sqrt((t - 0.5f) * (t - 0.5f) + (across - 0.5f) * (across - 0.5f)) - 0.3f) < 0.07f);
                    if (mark && across > 0.15f && across < 0.85f) c = new Color(0.95f, 0.75f, 0.3f);
                    // Gold lines frame the band where across is under 0.1 or over 0.92.
                    if (across < 0.1f || across > 0.92f) c = new Color(0.86f, 0.66f, 0.24f);
                    break;
                }
                case "RobeArchmagi":
                {
                    c = new Color(0.06f, 0.08f, 0.22f) * (0.85f + 0.3f * tile);
                    // Stars come from a hash of each 64 by 128 cell; the top 1.5% are cream and
                    // the next 1.5% are bluish.
                    float star = GearTex.Hash((int)(u * 64f), (int)(v * 128f), 21);
                    if (star > 0.985f) c = new Color(1f, 0.98f, 0.85f);
                    else if (star > 0.97f) c = Color.Lerp(c, new Color(0.7f, 0.75f, 1f), 0.6f);
                    if (hem < 0.08f || edge < 0.045f) c = new Color(0.82f, 0.62f, 0.22f) * (0.9f + 0.1f * Mathf.Sin((u + v) * 120f));
                    else if (hem < 0.095f || edge < 0.055f) c = new Color(0.04f, 0.05f, 0.14f);
                    break;
                }
                case "RobeStars":
                {
                    c = Color.Lerp(new Color(0.03f, 0.04f, 0.13f), new Color(0.08f, 0.05f, 0.2f), v) * (0.9f + 0.2f * tile);
                    float star = GearTex.Hash((int)(u * 48f), (int)(v * 96f), 77);
                    float sx = Mathf.Repeat(u * 48f, 1f) - 0.5f, sy = Mathf.Repeat(v * 96f, 1f) - 0.5f;
                    if (star > 0.94f && sx * sx + sy * sy < 0.06f) c = new Color(0.95f, 0.96f, 1f);
                    else if (star > 0.9f && sx * sx + sy * sy < 0.02f) c = new Color(0.7f, 0.75f, 0.95f);
                    float mx = (u - 0.5f) * 1.2f, my = v - 0.28f;
                    float moon = Mathf.Sqrt(mx * mx + my * my);
                    float shadow = Mathf.Sqrt((mx - 0.04f) * (mx - 0.04f) + my * my);
                    // A disc of radius 0.1 minus a disc shifted by 0.04 leaves a crescent moon.
                    if (moon < 0.1f && shadow > 0.085f) c = new Color(0.86f, 0.88f, 0.94f);
                    if (hem < 0.05f || edge < 0.035f) c = new Color(0.72f, 0.75f, 0.82f);
                    break;
                }
                case "RobeEyes":
                {
                    c = new Color(0.3f, 0.22f, 0.16f) * Weave(u, v);
                    float gx = u * 7f;
                    // Odd columns of the 7 by 12 eye grid are shifted by half a row.
                    float gy = v * 12f + Mathf.Floor(u * 7f) % 2f * 0.5f;
                    float ex = Mathf.Repeat(gx, 1f) - 0.5f, ey = Mathf.Repeat(gy, 1f) - 0.5f;
                    // eye < 1 is an ellipse with half-widths 0.4 and about 0.21 of a cell; the
                    // iris radius is about 0.134 and the pupil about 0.071.
                    float eye = ex * ex / 0.16f + ey * ey / 0.045f;
                    if (eye < 1f) c = new Color(0.92f, 0.88f, 0.78f);
                    if (ex * ex + ey * ey < 0.018f) c = new Color(0.75f, 0.55f, 0.15f);
                    if (ex * ex + ey * ey < 0.005f) c = new Color(0.05f, 0.04f, 0.03f);
                    if (eye > 1f && eye < 1.35f) c = new Color(0.12f, 0.08f, 0.06f);
                    if (hem < 0.04f || edge < 0.03f) c = new Color(0.6f, 0.42f, 0.18f);
                    break;
                }
                case "RobeUseful":
                {
                    c = new Color(0.34f, 0.3f, 0.26f) * Weave(u, v);
                    float px = u * 4f, py = v * 6f;
                    int cx = (int)Mathf.Floor(px), cy = (int)Mathf.Floor(py);
                    // A sine-based hash of each cell in a 4 by 6 grid; values above 0.35 get a
                    // patch whose colour follows the hash.
                    float rnd = Mathf.Abs(Mathf.Sin(cx * 12.9898f + cy * 78.233f) * 43758.547f) % 1f;
                    float fx = Mathf.Repeat(px, 1f), fy = Mathf.Repeat(py, 1f);
                    if (rnd > 0.35f && fx > 0.12f && fx < 0.88f && fy > 0.14f && fy < 0.86f)
                    {
                        c = Color.Lerp(new Color(0.55f, 0.22f, 0.18f), new Color(0.22f, 0.4f, 0.5f), (rnd - 0.35f) / 0.65f) * Weave(u, v);
                        // A cream stitch border lines the inside of each patch.
                        if (fx < 0.17f || fx > 0.83f || fy < 0.19f || fy > 0.81f) c = new Color(0.9f, 0.85f, 0.7f);
                    }
                    if (hem < 0.04f || edge < 0.03f) c = new Color(0.25f, 0.17f, 0.1f);
                    break;
                }
                default:
                {
                    // CloakElvenkind is the only id with no case of its own, so it gets this leaf
                    // mottle.
                    float leaf = GearTex.Tile(u, v, 10f, 31) * 0.6f + GearTex.Tile(u, v, 22f, 32) * 0.4f;
                    c = Color.Lerp(new Color(0.3f, 0.38f, 0.28f), new Color(0.45f, 0.52f, 0.36f), Mathf.SmoothStep(0.35f, 0.65f, leaf));
                    if (leaf < 0.32f) c = new Color(0.22f, 0.29f, 0.2f);
                    if (edge < 0.035f || hem < 0.03f) c = new Color(0.17f, 0.25f, 0.15f);
                    break;
                }
            }
            // Multiplying a Color by a float also scales alpha, so alpha is set back to 1.
            c.a = 1f;
            return c;
        }
    }
}
