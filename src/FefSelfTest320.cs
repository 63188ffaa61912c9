/*
 * Runs as a coroutine test over ten small-folk races, with each check handed to Step as an action
 * that throws when it fails. After a look-definition check, it switches the player to the human
 * (race null) and measures the body twice: bounds height and baked-mesh height. Both values live
 * in locals shared by the later closures. Each race is then worn in turn and checked for its parts
 * on the character and for the Visual scale against FefRaceBody.ScaleOf times
 * FefRaceShape.AppliedHeight. Its rendered height must also match that scale as a ratio of the
 * human's, and a size photo is taken. Dwarves also get a check of the beard mesh's side profile.
 * The last step puts the player's race back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v320 self-test: the small folk from the race generator. Each of the ten is
    // a generated look with cut-out ears, the dwarves keep their beards, the
    // halflings keep their foot tufts, and every race's body is scaled from
    // FefRaceBody times the applied height. Photos: the rendered body beside a
    // post of the human's height.
    public static class FefSelfTest320
    {
        public static readonly string[] Members = { "Dwarf", "HighlandDwarf", "Duergar", "Gnome", "WoodlandGnome", "DeepGnome", "Halfling", "SturdyHalfling", "Goblin", "Firbolg" };
        /// <summary>
        /// Holds every member, so each race must carry generated ears.
        /// </summary>
        private static readonly HashSet<string> Eared = new HashSet<string>(Members);
        private static readonly HashSet<string> Bearded = new HashSet<string> { "Dwarf", "HighlandDwarf", "Duergar" };
        private static readonly HashSet<string> HairyFeet = new HashSet<string> { "Halfling", "SturdyHalfling" };
        /// <summary>
        /// A Small race must have a multiplier under 1 and render below 0.80 of the human; every
        /// other race needs a multiplier of at least 0.9.
        /// </summary>
        private static readonly HashSet<string> Small = new HashSet<string> { "Gnome", "WoodlandGnome", "DeepGnome", "Halfling", "SturdyHalfling", "Goblin" };
        /// <summary>
        /// The multiplier each race must report from FefRaceBody.ScaleOf, within 0.001.
        /// </summary>
        private static readonly Dictionary<string, float> Chosen = new Dictionary<string, float>
            { { "Dwarf", 0.90f }, { "HighlandDwarf", 0.90f }, { "Duergar", 0.90f }, { "Gnome", 0.70f }, { "WoodlandGnome", 0.70f },
              { "DeepGnome", 0.70f }, { "Halfling", 0.70f }, { "SturdyHalfling", 0.70f }, { "Goblin", 0.75f }, { "Firbolg", 1.00f } };

        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        // the rendered body height: the body mesh's world bounds Y size
        private static float BodyHeight(Player p)
        {
            // Returns 0 when there is no VisEquipment or body model; Renderer.bounds is a
            // world-space box, so the result includes the Visual scale.
            var v = p.GetComponent<VisEquipment>();
            var body = v != null ? v.m_bodyModel : null;
            return body != null ? body.bounds.size.y : 0f;
        }

        // the mesh's own height: the baked mesh's vertical extent
        private static float MeshHeight(Player p)
        {
            var v = p.GetComponent<VisEquipment>();
            var body = v != null ? v.m_bodyModel : null;
            if (body == null) return 0f;
            // The baked mesh is a new object owned here, and the finally block destroys it on
            // every return path.
            var baked = new Mesh();
            try
            {
                body.BakeMesh(baked);
                var verts = baked.vertices;
                // A body with no vertices gives height 0.
                if (verts.Length == 0) return 0f;
                // the baked mesh is local: turn the vertices by the body's world rotation
                var t = body.transform;
                float min = float.MaxValue, max = float.MinValue;
                foreach (var vv in verts)
                {
                    // Only rotation is applied, since translation moves every vertex alike and
                    // cannot change the Y extent.
                    float y = (t.rotation * vv).y;
                    if (y < min) min = y;
                    if (y > max) max = y;
                }
                return max - min;
            }
            finally { UnityEngine.Object.Destroy(baked); }
        }

        // a grey box of the human's height standing a shoulder to the right,
        // photographed from in front
        private static void SizePhoto(Player p, string race, float humanH)
        {
            var tr = p.transform;
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            try
            {
                // The collider is removed at once so the post cannot push or block the player
                // while it stands there.
                UnityEngine.Object.DestroyImmediate(box.GetComponent<Collider>());
                box.name = "v320_human_post";
                // Falls back to 1.85 m when no human height was measured.
                float h = humanH > 0f ? humanH : 1.85f;
                // The primitive cube is one unit on each side, so its scale is its size: 0.30 m
                // square and h tall.
                box.transform.localScale = new Vector3(0.30f, h, 0.30f);
                var v = p.GetComponent<VisEquipment>();
                var body = v != null ? v.m_bodyModel : null;
                Vector3 feet = tr.position;
                // Stands the post level with the body's bounds centre horizontally, at the
                // player's own Y, so it starts from the feet.
                if (body != null) { var b = body.bounds; feet = new Vector3(b.center.x, tr.position.y, b.center.z); }
                // Raising the centre by half the height puts the cube's bottom on the feet plane,
                // 0.85 m to the player's right.
                box.transform.position = feet + tr.right * 0.85f + Vector3.up * h * 0.5f;
                var rend = box.GetComponent<Renderer>();
                if (rend != null)
                {
                    // Takes the first shader that exists from three, and otherwise keeps the
                    // cube's default material.
                    var shader = Shader.Find("Standard") ?? Shader.Find("Diffuse") ?? Shader.Find("Unlit/Color");
                    if (shader != null) rend.material = new Material(shader);
                    rend.material.color = new Color(0.6f, 0.6f, 0.62f);
                }
                // Aims halfway between body and post (0.42 of 0.85) at half the post height, so
                // both fit in one frame.
                var center = feet + tr.right * 0.42f + Vector3.up * (h * 0.5f);
                var dir = Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "smallfolk3d");
                Directory.CreateDirectory(dir);
                // Passes a point 4.2 m ahead of the player from the aim point, plus the aim point
                // itself; the file lands as race_size.jpg under fef-photos/smallfolk3d in the
                // BepInEx root.
                FefSelfTest180.Shot(race + "_size.jpg", center + tr.forward * 4.2f, center, 40f, 640, dir);
            }
            finally { UnityEngine.Object.Destroy(box); }
        }

        [FefScope("smallfolk3d", "v320", Doc =
            "the small folk from the race generator: generated looks, cut-out ears on gnomes/goblin/firbolg, the dwarves' beards and halflings' foot tufts kept, body scale from FefRaceShape, rendered height vs the human (size photos), beard side depth; filter: race ids, '+'-separated")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Same '+' filter as the elf test: trimmed, case-insensitive matches, kept in the
            // order of Members.
            var want = string.IsNullOrEmpty(filter)
                ? Members.ToList()
                : Members.Where(r => filter.Split('+').Any(f => string.Equals(f.Trim(), r, StringComparison.OrdinalIgnoreCase))).ToList();
            // Drops races whose look exists but has no shape, and keeps missing looks so the first
            // step reports them as "no look".
            want = want.Where(r =>
            {
                var s = RaceLooks.Get(r);
                return s == null || !string.IsNullOrEmpty(s.Shape);
            }).ToList();
            var before = Race.Get(player);

            yield return Step("v320 every small-folk race is a generated look", () =>
            {
                E(want.Count > 0, "no small-folk race matches '" + filter + "'");
                var bad = new List<string>();
                foreach (var r in want)
                {
                    var s = RaceLooks.Get(r);
                    if (s == null) { bad.Add(r + ": no look"); continue; }
                    if (!FefSelfTest272.IsGenerated(r)) bad.Add(r + ": not a generated look (shape '" + s.Shape + "')");
                    if (FefSelfTest272.Pending.Contains(r)) bad.Add(r + ": still on FefSelfTest272.Pending");
                    var ear = s.Parts.FirstOrDefault(p => p.Kind == "ear" && !string.IsNullOrEmpty(p.Model));
                    if (Eared.Contains(r))
                    {
                        if (ear == null) bad.Add(r + ": no generated ear part");
                        else if (string.IsNullOrEmpty(ear.ModelF) || ear.Mat != "body")
                            bad.Add(r + ": ear part " + ear.Model + " lacks modelf= or mat=body");
                    }
                    else if (s.Parts.Any(p => p.Kind == "ear")) bad.Add(r + ": has an ear part (keeps the human ear)");
                    // Dwarves need a beard part on the Head bone.
                    if (Bearded.Contains(r) && !s.Parts.Any(p => p.Kind == "beard" && p.Bone == "Head")) bad.Add(r + ": the beard part is gone");
                    if (HairyFeet.Contains(r))
                        foreach (var b in new[] { "LeftFoot", "RightFoot" })
                            if (!s.Parts.Any(p => p.Kind == "tuft" && p.Bone == b)) bad.Add(r + ": no foot tuft on " + b);
                    Log("  " + r + ": shape " + s.Shape + ", parts [" + string.Join(", ", s.Parts.Select(p => p.Kind + "@" + p.Bone).ToArray()) + "]");
                }
                E(bad.Count == 0, string.Join("; ", bad.ToArray()));
            });

            // Set by the measure step and read by each race's height and photo steps.
            float humanH = 0f;
            float humanMesh = 0f;
            bool first = true;
            // A null race is the human reference the measurements come from.
            yield return Step("v320 human reference", () => Race.Set(player, null), 1.5f);
            yield return Step("v320 measure the human body", () =>
            {
                humanH = BodyHeight(player);
                humanMesh = MeshHeight(player);
                Log("  human body height " + humanH.ToString("0.000") + " m (bounds), " + humanMesh.ToString("0.000") + " m (mesh, the photo post)");
                // A human height outside 1.0 to 2.6 m means the body was not measured properly,
                // and every ratio later would be off.
                E(humanH > 1.0f && humanH < 2.6f, "human body height " + humanH.ToString() + " m");
            });

            foreach (var r in want)
            {
                // The first race worn gets 4 instead of 1.5 as its last Step argument.
                yield return Step("v320 wear " + r, () => { Race.Set(player, r); }, first ? 4f : 1.5f);
                first = false;
                yield return Step("v320 " + r + ": parts on the character, body scale from FefRaceShape", () =>
                {
                    RaceLooks.Get(r);
                    // Searches inactive children too but keeps only active ones, and turns names
                    // like RaceLook_tuft_R into "tuft" by removing every "_R".
                    var parts = player.GetComponentsInChildren<Transform>(true)
                        .Where(t => t.name.StartsWith("RaceLook_") && t.gameObject.activeInHierarchy)
                        .Select(t => t.name.Substring("RaceLook_".Length).Replace("_R", "")).ToList();
                    Log("  " + r + ": on the body [" + string.Join(", ", parts.Distinct().ToArray()) + "]");
                    if (Eared.Contains(r)) E(parts.Contains("ear"), r + ": the cut-out ears aren't on the character");
                    if (Bearded.Contains(r)) E(parts.Contains("beard"), r + ": the beard isn't on the character");
                    // Left and right tufts both reduce to "tuft", so the raw list is counted here
                    // while the log shows it without duplicates.
                    if (HairyFeet.Contains(r)) E(parts.Count(k => k == "tuft") >= 2, r + ": " + parts.Count(k => k == "tuft") + " foot tufts on the character, want both feet");

                    var visual = player.transform.Find("Visual");
                    E(visual != null, "no Visual");
                    float mult = FefRaceBody.ScaleOf(r);
                    float height = FefRaceShape.AppliedHeight(player);
                    Log("  " + r + ": Visual scale " + visual.localScale.x.ToString("0.000") + ", race " + mult.ToString("0.00") + " x height " + height.ToString("0.00"));
                    // Only the X scale is checked; for example a Gnome at 0.70 with applied height
                    // 1.00 needs a Visual scale within 0.01 of 0.700.
                    E(Mathf.Abs(visual.localScale.x - mult * height) < 0.01f,
                        r + ": the Visual scale " + visual.localScale.x.ToString("0.000") + " isn't the race's " + (mult * height).ToString("0.000"));
                    E(Chosen.ContainsKey(r) && Mathf.Abs(mult - Chosen[r]) < 0.001f,
                        r + ": ScaleMultiplier " + mult.ToString() + " isn't the chosen " + (Chosen.ContainsKey(r) ? Chosen[r] : -1f).ToString());
                    // Dwarves at 0.90 and the Firbolg at 1.00 pass the non-Small rule, and the
                    // 0.70 and 0.75 races pass the Small rule.
                    E(Small.Contains(r) ? mult < 1f : mult >= 0.9f,
                        r + ": ScaleMultiplier " + mult.ToString() + (Small.Contains(r) ? " (a Small race)" : " (Medium)"));
                });

                yield return Step("v320 " + r + ": rendered height against the human, size photo", () =>
                {
                    float mult = FefRaceBody.ScaleOf(r) * FefRaceShape.AppliedHeight(player);
                    float h = BodyHeight(player);
                    // Without a human height the ratio is 0, and the check below fails for any
                    // nonzero scale.
                    float ratio = humanH > 0f ? h / humanH : 0f;
                    // the photo's post takes the human mesh's own height where it was measured
                    Log("  " + r + ": body height " + h.ToString("0.000") + " m = " + ratio.ToString("0.00") + " x the human (scale " + mult.ToString("0.00") + ")");
                    // The post uses the mesh height only when it is over 1 m, and falls back to
                    // the bounds height otherwise.
                    SizePhoto(player, r, humanMesh > 1f ? humanMesh : humanH);
                    // For example, a scale of 0.70 with a 1.80 m human and a 1.30 m body gives a
                    // ratio of 0.72, which is inside the 0.08 tolerance.
                    E(Mathf.Abs(ratio - mult) < 0.08f, r + ": rendered " + ratio.ToString("0.00") + " x the human's height, the scale says " + mult.ToString("0.00"));
                    if (Small.Contains(r)) E(ratio < 0.80f, r + ": a Small race renders at " + ratio.ToString("0.00") + " x the human");
                });

                // the beard's front at mid length sits forward of where it
                // meets the chin
                if (Bearded.Contains(r))
                    yield return Step("v320 " + r + ": the beard has side depth (swells forward below the chin)", () =>
                    {
                        // Takes the first transform whose name starts with RaceLook_beard, active
                        // or not.
                        var bnode = player.GetComponentsInChildren<Transform>(true)
                            .FirstOrDefault(t => t.name.StartsWith("RaceLook_beard"));
                        E(bnode != null, "no RaceLook_beard");
                        var mf = bnode.GetComponentInChildren<MeshFilter>(true);
                        var sm = bnode.GetComponentInChildren<SkinnedMeshRenderer>(true);
                        // Prefers a MeshFilter over a skinned mesh; either way the vertices are in
                        // the mesh's own local space.
                        var mesh = mf != null ? mf.sharedMesh : (sm != null ? sm.sharedMesh : null);
                        E(mesh != null, "the beard has no mesh");
                        var verts = mesh.vertices;
                        float ymax = verts.Max(v => v.y);
                        // The chin band is Y between -0.005 and 0.045; the mid band is 35% to 65%
                        // of the top Y, and each band takes its front-most Z, or 0 when empty.
                        float chinZ = verts.Where(v => v.y > -0.005f && v.y < 0.045f).Select(v => v.z).DefaultIfEmpty(0f).Max();
                        float midZ = verts.Where(v => v.y > ymax * 0.35f && v.y < ymax * 0.65f).Select(v => v.z).DefaultIfEmpty(0f).Max();
                        Log("  " + r + ": beard front at the chin z " + chinZ.ToString("0.000") + ", at mid length z " + midZ.ToString("0.000") + " (length " + ymax.ToString("0.000") + ")");
                        // For example, with a top Y of 0.20 the mid band spans 0.07 to 0.13; a
                        // chin Z of 0.040 needs a mid Z of at least 0.045.
                        E(midZ >= chinZ + 0.005f,
                            r + ": the beard's front at mid length (z " + midZ.ToString("0.000") + ") isn't forward of the chin (" + chinZ.ToString("0.000") + "): a flat block from the side");
                    },
                    0.1f);
            }

            // Puts back the race captured before the human reference step.
            yield return Step("v320 restore", () => Race.Set(player, before), 1.5f);
        }
    }
}
