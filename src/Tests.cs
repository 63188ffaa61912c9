/*
 * Self-tests run as coroutines of named steps that a caller-supplied Step runs and checks. Each
 * check collects problems in a list and throws one combined message through E. The Fairy test
 * checks the look and race table, samples the generated wing textures, and wears the body on each
 * chosen sex. It then checks the skinned renderers and bone scales, takes photos, puts a helmet on
 * and off, checks that the wing bones mirror, and restores the player's model and race. The
 * companion test checks a class gate on spawned hirelings, raises the player to level 14 for
 * FefSelfTest280's legs, and restores the level bonus even when the run stops early.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    /// <summary>
    /// v323: the Fairy is the race generator's 3D body.
    ///
    /// Checks the Fairy look and the race table row, the luna-moth gossamer wing textures,
    /// the swapped-in body for each sex, the body with a helmet on and off, the wing bones
    /// mirroring across the body's middle plane, and takes likeness photos.
    /// </summary>
    public static class FefSelfTest323
    {
        const string R = "Fairy";
        const float MinEyeGrowth = 1.12f;

        /// <summary>
        /// Throws with the given message when the check fails; the steps gather every problem first
        /// so one throw reports them all, joined by "; ".
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Model index 1 names the female body; any other value, including 0, is treated as male,
        /// and the result prefixes every photo file name.
        /// </summary>
        static string Sex(int model)
        {
            return model == 1 ? "female" : "male";
        }

        /// <summary>
        /// Photo folder under the BepInEx root, "fef-photos/fairy3d"; Photos creates it before the
        /// first shot.
        /// </summary>
        static string Dir
        {
            get
            {
                return Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "fairy3d");
            }
        }

        static List<UnityEngine.Renderer> FairyRenderers(Player p)
        {
            Transform v = p.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "FEF_FairyBody");
            return v == null ? new List<UnityEngine.Renderer>() : v.GetComponentsInChildren<UnityEngine.Renderer>(true).ToList();
        }

        /// <summary>Face-on close, three-quarter and body shots of the shown Fairy.</summary>
        static void Photos(Player player, int model)
        {
            // Shot spots are scaled by s, the x scale of the "Visual" child (1 when it is absent),
            // so a Visual scale of 0.8 puts the chest 0.76 above the feet instead of 0.95.
            GearBody gear = GearBody.Of(player.m_visEquipment);
            Transform t = player.transform;
            Vector3 fwd = t.forward, right = t.right, up = Vector3.up;
            float s = t.Find("Visual") != null ? t.Find("Visual").localScale.x : 1f;
            // Without a Head bone the face falls back to 1.6 units above the feet; the head point
            // is then raised by 0.1 * s.
            Transform head = gear.Bone("Head");
            Vector3 face = (head != null ? head.position : t.position + up * 1.6f) + up * 0.1f * s;

            Directory.CreateDirectory(Dir);
            string sex = Sex(model);
            // Every renderer disabled below goes in this list so the finally block can turn
            // exactly those back on.
            List<UnityEngine.Renderer> hidden = new List<UnityEngine.Renderer>();

            // Grass first, then occluders between the camera's spots and the figure.
            GameObject gr = ClutterSystem.instance != null ? ClutterSystem.instance.m_grassRoot : null;
            // The grass root's own active state is recorded so it is put back as it was rather
            // than forced on.
            bool grOn = gr != null && gr.activeSelf;
            if (gr != null) gr.SetActive(false);
            Vector3 chest = t.position + up * 0.95f * s;
            // These five spots are the same camera positions as the five shots in the try block,
            // in the order body, back, face, three-quarter, profile, so each shot's line of sight
            // is cleared.
            Vector3[] cams = new Vector3[] {
                chest + fwd * 3.4f * s + up * 0.2f * s, chest - fwd * 3f * s + right * 1.2f * s + up * 0.4f * s,
                face + fwd * 0.75f * s, face + (fwd * 0.6f + right * 0.5f) * s, face + right * 0.8f * s,
            };
            // Three targets per camera spot (chest, face and near the feet) so anything crossing
            // the upper, middle or lower figure is caught.
            Vector3[] band = new Vector3[] { chest, face, t.position + up * 0.3f * s };
            foreach (Vector3 from in cams)
            {
                foreach (Vector3 to in band)
                {
                    Ray ray = new Ray(from, to - from);
                    // The ray direction is normalised by the Ray constructor, so the hit distance
                    // and this length are both in world units and can be compared directly.
                    float near = Vector3.Distance(from, to);
                    foreach (UnityEngine.Renderer other in UnityEngine.Object.FindObjectsOfType<UnityEngine.Renderer>())
                    {
                        // Renderers under the player are skipped so the figure, its gear and the
                        // swapped-in body never hide themselves.
                        if (!other.enabled || other.transform.IsChildOf(t)) continue;
                        float hit;
                        // The test uses axis-aligned bounds, so a large object whose box merely
                        // crosses the line is hidden too. Hits within 0.2 * s of the target are
                        // kept, so ground or objects at the figure itself stay drawn.
                        if (other.bounds.IntersectRay(ray, out hit) && hit < near - 0.2f * s && !hidden.Contains(other))
                        {
                            other.enabled = false;
                            hidden.Add(other);
                        }
                    }
                }
            }

            // The finally block restores the hidden renderers and grass even when a shot throws.
            try
            {
                // Face-on, three-quarter, profile, then body and back.
                FefSelfTest180.Shot(sex + "_face.jpg", face + (fwd * 0.75f + up * 0.03f) * s,
                    face - up * 0.02f * s, 30f, 900, Dir);
                FefSelfTest180.Shot(sex + "_3q.jpg", face + (fwd * 0.6f + right * 0.5f + up * 0.06f) * s,
                    face - up * 0.01f * s, 32f, 900, Dir);
                FefSelfTest180.Shot(sex + "_profile.jpg", face + (right * 0.8f + fwd * 0.08f) * s,
                    face + (fwd * 0.08f - up * 0.02f) * s, 32f, 900, Dir);
                Vector3 torso = t.position + up * 0.95f * s;
                FefSelfTest180.Shot(sex + "_body.jpg", torso + fwd * 3.4f * s + up * 0.2f * s, torso,
                    40f, 900, Dir);
                FefSelfTest180.Shot(sex + "_back.jpg", torso - fwd * 3f * s + right * 1.2f * s + up * 0.4f * s,
                    torso, 40f, 900, Dir);
            }
            finally
            {
                foreach (UnityEngine.Renderer r in hidden)
                    if (r != null) r.enabled = true;
                if (gr != null) gr.SetActive(grOn);
            }
        }

        [FefScope("fairy3d", "v323",
            Doc = "the Fairy from the race generator (Brarerix's refs): generated look off " +
                  "race3d Pending, cut-out ears (mat=body) instead of the procedural ear, " +
                  "the generated pixie-cut kit, luna-moth gossamer wings (texture + size), " +
                  "the long fluffy tail, larger eyes (eye_scale reached the body), gossamer " +
                  "wings and cat tail kept and worn, FairyAppearance owns the skin; " +
                  "likeness photos; filter: m or f")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The starting model and race are saved so the last step can put both back.
            var vis = player.GetComponent<VisEquipment>();
            int model0 = vis.m_modelIndex;
            string before = Race.Get(player);
            // By default the current body runs first, then the other one (1 - model0 assumes
            // indices 0 and 1). A filter of "m" or "f", in any case, runs only body 0 or only body
            // 1.
            List<int> bodies = new List<int> { model0, 1 - model0 };
            if (string.Equals(filter, "m", StringComparison.OrdinalIgnoreCase)) bodies = new List<int> { 0 };
            if (string.Equals(filter, "f", StringComparison.OrdinalIgnoreCase)) bodies = new List<int> { 1 };

            yield return Step("v323 the Fairy is a Tripo race body: row in the race table, " +
                "both prefabs in the bundle, no FY kit parts", () =>
            {
                LookSpec spec = RaceLooks.Get(R);
                E(spec != null, "no Fairy look");
                List<string> bad = new List<string>();
                // A part fails if either its Model or its ModelF name starts with "FY"; the &&
                // binds tighter than ||, so each side is tested separately.
                if (spec.Parts.Any(p => !string.IsNullOrEmpty(p.Model) && p.Model.StartsWith("FY")
                    || !string.IsNullOrEmpty(p.ModelF) && p.ModelF.StartsWith("FY")))
                    bad.Add("the Fairy look still names an FY kit model");
                if (RaceModel.RowOf(R) == null) bad.Add("no Fairy row in the race table");
                // Both model indices are checked whatever the filter. A prefab's loadability is
                // only asked when RaceModel reports that it wears the body, so one index adds at
                // most one problem.
                foreach (int m in new int[] { 0, 1 })
                {
                    if (!RaceModel.Wears(R, m)) bad.Add("RaceModel does not wear the Fairy body for model " + m);
                    else if (RaceModel.Source(R, m) == null)
                        bad.Add("the " + RaceModel.PrefabFor(R, m) + " prefab is not loadable (" + RaceModel.Problem + ")");
                }
                Log("  Fairy look parts [" + string.Join(", ", spec.Parts.Select(p => p.Kind + "@" + p.Bone).ToArray()) +
                    "], bodies " + RaceModel.PrefabFor(R, 0) + " / " + RaceModel.PrefabFor(R, 1));
                E(bad.Count == 0, string.Join("; ", bad.ToArray()));
            });

            yield return Step("v323 the gossamer wings are luna-moth: pale green membrane, " +
                "gold rim, glitter", () =>
            {
                List<string> bad = new List<string>();
                foreach (bool hind in new bool[] { false, true })
                {
                    UnityEngine.Texture2D mem, dust;
                    // The fore texture (hind false) is checked first, then the hind one, and each
                    // gets its own membrane and glitter results.
                    LookMesh.GossamerTex(hind, 3, out mem, out dust);
                    int w = mem.width, h = mem.height;
                    float r = 0f, g = 0f, b = 0f, a = 0f; int n = 0;
                    // The middle of the membrane.
                    for (int y = h * 3 / 10; y < h * 6 / 10; y += 7)
                        for (int x = w * 3 / 10; x < w * 7 / 10; x += 7)
                        {
                            Color c = mem.GetPixel(x, y);
                            r += c.r; g += c.g; b += c.b; a += c.a; n++;
                        }
                    r /= n; g /= n; b /= n; a /= n;
                    string which = hind ? "hind" : "fore";
                    Log("  " + which + " membrane mean " + r.ToString("0.00") + "," + g.ToString("0.00") + "," +
                        b.ToString("0.00") + " a " + a.ToString("0.00"));
                    // Pale green means green beats red by more than 0.06 and blue by more than
                    // 0.15. A mean of 0.55, 0.70, 0.45 passes, since 0.70 > 0.61 and 0.70 > 0.60.
                    if (!(g > r + 0.06f && g > b + 0.15f))
                        bad.Add(which + ": the membrane isn't pale green");
                    if (a < 0.35f || a > 0.85f)
                        bad.Add(which + ": membrane alpha " + a.ToString("0.00") + " (translucent 0.35..0.85)");
                    // One pixel two in from the right edge at mid-height stands for the trailing
                    // rim. It counts as gold when its red exceeds its blue by more than 0.2.
                    Color rim = mem.GetPixel(w - 2, h / 2);
                    if (!(rim.r > rim.b + 0.2f))
                        bad.Add(which + ": the trailing rim isn't gold-tinted (" + rim + ")");
                    int spark = 0;
                    // Glitter is counted in the dust texture over the middle 80 % of rows and 60 %
                    // of columns. A pixel counts when its red channel is above 0.9, and fewer than
                    // 20 such pixels fail.
                    for (int y = h / 10; y < h * 9 / 10; y++)
                        for (int x = w / 5; x < w * 4 / 5; x++)
                            if (dust.GetPixel(x, y).r > 0.9f) spark++;
                    if (spark < 20)
                        bad.Add(which + ": only " + spark + " glitter speckles");
                }
                E(bad.Count == 0, string.Join("; ", bad.ToArray()));
            });

            // Only the first race wear gets the longer value, 4 rather than 1.8, passed to Step.
            bool first = true;
            foreach (int model in bodies)
            {
                // The loop variable is copied so each lambda handed to Step captures this body's
                // index.
                int m = model;
                yield return Step("v323 body " + Sex(m), () => vis.SetModel(m), 1.2f);
                yield return Step("v323 wear the Fairy (" + Sex(m) + ")", () => Race.Set(player, R),
                    first ? 4f : 1.8f);
                first = false;
                yield return Step("v323 Fairy " + Sex(m) + ": the Tripo race body is swapped in, drawn, " +
                    "with mesh and bounds", () =>
                {
                    var body = player.GetComponent<FefRaceModelBody>();
                    // A missing or hidden FefRaceModelBody stops the step here, so the later log
                    // line can read body.FairyWingBoneCount without a null check.
                    E(body != null && body.Shown, "the Fairy race body is not swapped in: " + RaceModel.Problem);
                    List<Transform> models = player.GetComponentsInChildren<Transform>(true)
                        .Where(t => t.name == "FEF_FairyBody").ToList();
                    E(models.Count > 0, "no FEF_FairyBody child");
                    List<SkinnedMeshRenderer> skinned = models.SelectMany(rt =>
                        rt.GetComponentsInChildren<SkinnedMeshRenderer>(true)).ToList();
                    List<string> bad = new List<string>();
                    if (skinned.Count == 0) bad.Add("no skinned renderer");
                    foreach (SkinnedMeshRenderer r in skinned)
                    {
                        // Each renderer reports only its first fault, checked in this order:
                        // inactive in the hierarchy, disabled, then no mesh or bounds with a
                        // squared size under 1e-6.
                        if (!r.gameObject.activeInHierarchy) bad.Add(r.name + " inactive");
                        else if (!r.enabled) bad.Add(r.name + " disabled");
                        else if (r.sharedMesh == null || r.bounds.size.sqrMagnitude < 1e-6f)
                            bad.Add(r.name + " has no mesh or empty bounds");
                    }
                    UnityEngine.Renderer vanilla = player.m_visEquipment.m_bodyModel;
                    // The vanilla body model must be missing or disabled while the race body is
                    // shown.
                    if (vanilla != null && vanilla.enabled) bad.Add("the vanilla body is still drawn");
                    if (!string.IsNullOrEmpty(RaceModel.Problem)) bad.Add("RaceModel.Problem: " + RaceModel.Problem);
                    Log("  renderers [" + string.Join(", ", skinned.Select(r => r.name + (r.enabled ? "" : "(off)")).ToArray()) +
                        "], fairy wing bones " + body.FairyWingBoneCount);
                    E(bad.Count == 0, string.Join("; ", bad.ToArray()));
                });
                yield return Step("v323 Fairy " + Sex(m) + ": no per-bone limb scaling (every bone scale 1 " +
                    "except Head), race scale uniform", () =>
                {
                    List<string> bad = new List<string>();
                    foreach (Transform bone in player.m_visEquipment.m_bodyModel.bones)
                    {
                        // Head is exempt because it is the one bone allowed a scale; every other
                        // bone must stay within 0.01 of 1 on each axis.
                        if (bone == null || bone.name == "Head") continue;
                        Vector3 s = bone.localScale;
                        if (Mathf.Abs(s.x - 1f) > 0.01f || Mathf.Abs(s.y - 1f) > 0.01f || Mathf.Abs(s.z - 1f) > 0.01f)
                            bad.Add(bone.name + " " + s.ToString("0.000"));
                    }
                    Transform v = player.transform.Find("Visual");
                    if (v != null)
                    {
                        Vector3 vs = v.localScale;
                        // Uniform means y and z are each within 1 % of x. For a scale of (1.2,
                        // 1.21, 1.2) the gap is 0.01, which is under 0.012 and passes.
                        if (Mathf.Abs(vs.x - vs.y) > 0.01f * vs.x || Mathf.Abs(vs.x - vs.z) > 0.01f * vs.x)
                            bad.Add("race scale not uniform " + vs.ToString("0.000"));
                    }
                    // Only the first eight offending bones go into the message.
                    E(bad.Count == 0, "scaled bones: " + string.Join(", ", bad.Take(8).ToArray()));
                });
                yield return Step("v323 Fairy " + Sex(m) + ": photos", () => Photos(player, m), 0.5f);
            }

            // The hat test on one of the bodies (a hat hides the head; the body has to follow).
            ItemDrop.ItemData helm = null;
            yield return Step("v323 Fairy with a helmet: put it on", () =>
            {
                // Tries HelmetIron, then HelmetBronze, then the first item in the object DB whose
                // shared type is Helmet.
                GameObject item = ObjectDB.instance.GetItemPrefab("HelmetIron")
                    ?? ObjectDB.instance.GetItemPrefab("HelmetBronze")
                    ?? ObjectDB.instance.m_items.FirstOrDefault(o => o != null
                        && o.GetComponent<ItemDrop>() != null
                        && o.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet);
                E(item != null, "no helmet in the object DB");
                Inventory inv = player.GetInventory();
                // Any helmet already worn comes off first so the added one is the one equipped.
                if (player.m_helmetItem != null) player.UnequipItem(player.m_helmetItem, false);
                helm = inv.AddItem(item.name, 1, 1, 0, 0, "", false, false);
                E(helm != null, "couldn't add " + item.name);
                player.EquipItem(helm, false);
            }, 1.5f);
            yield return Step("v323 Fairy with a helmet: body shown, no vanilla body drawn over it", () =>
            {
                var body = player.GetComponent<FefRaceModelBody>();
                E(body != null && body.Shown, "the Fairy race body is not shown with the helmet on: " + RaceModel.Problem);
                E(player.m_visEquipment.m_bodyModel == null || !player.m_visEquipment.m_bodyModel.enabled,
                    "the vanilla body is drawn with the helmet on");
                E(player.GetComponentsInChildren<Transform>(true)
                    .Where(t => t.name == "FEF_FairyBody")
                    .Any(rt => rt.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(r => r.enabled && r.gameObject.activeInHierarchy)),
                    "no race body renderer drawn with the helmet on");
                // Having checked the body with the helmet on, this step takes the helmet off and
                // out of the inventory and clears helm, so the next step can check the helmet
                // instance is gone.
                if (helm != null && player.GetInventory().ContainsItem(helm))
                {
                    player.UnequipItem(helm, false);
                    player.GetInventory().RemoveItem(helm);
                    helm = null;
                }
            }, 1f);
            // And off again: the helmet instance is gone, the body still shown.
            yield return Step("v323 Fairy helmet off: body shown, helmet instance gone", () =>
            {
                E(vis.m_helmetItemInstance == null, "the helmet instance is still on the character");
                var body = player.GetComponent<FefRaceModelBody>();
                E(body != null && body.Shown, "the Fairy race body is not shown: " + RaceModel.Problem);
            });
            // The mirror check runs on the male body (index 0) whichever body ran last.
            yield return Step("v323 Fairy male again", () => vis.SetModel(0), 1.8f);
            yield return Step("v323 Fairy wings mirror across the body's middle plane", () =>
            {
                var body = player.GetComponent<FefRaceModelBody>();
                E(body != null && body.Shown, "the Fairy race body is not shown: " + RaceModel.Problem);
                // Four wing bones are expected: a left and right bone in each of pairs 1 and 2.
                E(body.FairyWingBoneCount >= 4, "only " + body.FairyWingBoneCount + " fairy wing bones (four expected)");
                Transform root = player.transform;
                List<string> bad = new List<string>();
                foreach (string pair in new string[] { "1", "2" })
                {
                    Transform l = body.FairyWingBoneNamed("FairyWingL" + pair);
                    Transform r = body.FairyWingBoneNamed("FairyWingR" + pair);
                    if (l == null || r == null) { bad.Add("FairyWing" + pair + ": a side is missing"); continue; }
                    // The offset from each bone to its parent is expressed in the player root's
                    // local axes, which removes the root's rotation and scale. Left and right can
                    // then be compared on fixed axes.
                    Vector3 lp = root.InverseTransformVector(l.position - l.parent.position);
                    Vector3 rp = root.InverseTransformVector(r.position - r.parent.position);
                    Log("  wing bones " + pair + ": L " + lp.ToString("0.000") + " R " + rp.ToString("0.000"));
                    // Mirroring means the x offsets are opposite and the y and z offsets equal,
                    // each within 0.03. L (0.12, 0.05, -0.02) against R (-0.11, 0.05, -0.02)
                    // passes, since the x sum is 0.01.
                    if (Mathf.Abs(lp.z - rp.z) > 0.03f || Mathf.Abs(lp.y - rp.y) > 0.03f || Mathf.Abs(lp.x + rp.x) > 0.03f)
                        bad.Add("FairyWing" + pair + " L " + lp.ToString("0.000") + " and R " + rp.ToString("0.000") + " do not mirror about the middle plane");
                }
                E(bad.Count == 0, string.Join("; ", bad.ToArray()));
            });
            // Puts back the model index and race read at the start of Run.
            yield return Step("v323 restore", () => { vis.SetModel(model0); Race.Set(player, before); }, 1f);
        }

        static readonly string[] SixRenderers = new string[]
            { "Fairy_Body", "Fairy_EyeL", "Fairy_EyeR", "FairyHairUnder", "FairyHairCrown", "Fairy_Wings", "Fairy_Tail" };
    }

    /// <summary>
    /// v324: a companion that flies by its class. A Draconic Sorcerer 14 flies, then runs
    /// flymaze2's legs; a lower level, another subclass or another class doesn't.
    /// </summary>
    public static class FefSelfTest324
    {
        static void E(bool ok, string what) { FefSelfTest151.E(ok, what); }

        [FefScope("flyclass", "v324",
            Doc = "a companion that flies by its class (Draconic Sorcerer 14): the class gate, then flymaze2's legs (filter: leg letters)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The level bonus is read before any step so the finally block can restore it. It also
            // runs when the caller disposes the coroutine before it finishes.
            int bonus0 = PlayerLevel.Bonus(player);
            try
            {
                // Steps is a separate iterator because a try with a finally can wrap its
                // enumeration. Each of its values is passed straight through to the caller.
                foreach (object s in Steps(player, Step, Log, filter)) yield return s;
            }
            finally
            {
                // Only writes the bonus back when it differs, so a run that already restored it in
                // its last step changes nothing.
                if (player != null && PlayerLevel.Bonus(player) != bonus0) PlayerLevel.SetBonus(player, bonus0);
            }
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            int level0 = PlayerLevel.Level(player);
            int bonus0 = PlayerLevel.Bonus(player);

            yield return Step("v324 start", () => Log("  a companion with wings from its class: the gate, then "
                + "flymaze2's legs with a Human Draconic Sorcerer 14 (player level " + level0 + ")"), 0.3f);

            yield return Step("v324 only the flying classes fly", () =>
            {
                // Every companion the player has is dismissed and the roster emptied, so the gate
                // cases start from no companions.
                foreach (FefHireling hl in FefHire.Mine(player).ToList()) hl.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                Vector3 spot = player.transform.position + player.transform.forward * 3f;
                // Draconic at 14 and up flies; below 14, another subclass or a class without
                // wings is grounded with "no wings". Skyfolk have wings of their own.
                (string Race, string Cls, string Sub, int Lvl, bool Wings)[] cases = {
                    ("Human", "Sorcerer", "Draconic", 14, true),
                    ("Human", "Sorcerer", "Draconic", 20, true),
                    ("Human", "Sorcerer", "Draconic", 13, false),
                    ("Human", "Sorcerer", "ChaosSorcery", 14, false),
                    ("Human", "Wizard", "", 20, false),
                    ("Human", "Fighter", "", 20, false),
                    ("Human", "Ranger", "", 20, false),
                    ("Skyfolk", "Fighter", "", 1, true),
                };
                List<string> bad = new List<string>();
                // Each case spawns a companion three units ahead of the player and sets its level
                // in its ZDO. It then asks WhyGrounded, where null means it can fly.
                foreach (var (race, cls, sub, lvl, wings) in cases)
                {
                    Character c = FefHire.Spawn(player, new HireSpec { Name = "Gate" + lvl, Race = race, Class = cls, Subclass = sub }, spot, spot);
                    FefHireling h = c != null ? c.GetComponent<FefHireling>() : null;
                    if (h == null) { bad.Add(race + " " + cls + ": no companion"); continue; }
                    h.View.GetZDO().Set(FefHire.ZLevel, lvl);
                    FefSelfTest280.Lighten(h, Log);
                    string why = FefCompanionFlight.WhyGrounded(h);
                    // The tag is built from the spawned companion's own race, class, subclass and
                    // level rather than the case values, so the log shows what the companion
                    // reports.
                    string tag = h.Race + " " + h.Class + (h.Sub != "" ? " " + h.Sub : "") + " " + h.Level;
                    Log("  " + tag + ": " + (why ?? "wings"));
                    // A flyer must get null. A grounded case must get a reason starting "no
                    // wings", so Draconic 13 grounded for any other reason still fails.
                    if (wings && why != null) bad.Add(tag + " can't fly (" + why + ")");
                    if (!wings && (why == null || !why.StartsWith("no wings"))) bad.Add(tag + " " + (why == null ? "can fly" : "grounded for the wrong reason: " + why));
                    // Each companion quits before the next case spawns, and the roster is emptied
                    // again after the loop.
                    h.Quit("selftest");
                }
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                E(bad.Count == 0, string.Join("; ", bad));
            }, 1f);

            // flymaze2's legs with the player at level 14: a companion's level follows its hirer.
            yield return Step("v324 the player to level 14 (a companion's level follows its hirer)", () =>
            {
                PlayerLevel.SetLevel(player, 14);
                E(PlayerLevel.Level(player) == 14, "player level " + PlayerLevel.Level(player));
            }, 0.5f);
            // FefSelfTest280's legs run with the "v324" step prefix and this companion
            // description; the filter goes through as its leg letters.
            foreach (object s in FefSelfTest280.Steps(player, Step, Log, filter, "v324", "male Human Sorcerer Draconic")) yield return s;

            yield return Step("v324 the player's level back", () =>
            {
                // The level is restored by writing the saved bonus back, and the check then
                // expects the level read at the start.
                PlayerLevel.SetBonus(player, bonus0);
                Log("  player level " + PlayerLevel.Level(player) + " (was " + level0 + ")");
                E(PlayerLevel.Level(player) == level0, "player level " + PlayerLevel.Level(player) + ", was " + level0);
            }, 0.3f);
        }
    }
}
