/*
 * Runs an in-game check as a chain of steps. It spawns a companion, strips it and equips armory
 * and other gear, then checks the rendered pieces, the hand models, the shield emblem, horn
 * visibility under a helm and a focus value written to its ZDO. Next it derives outfits for eight
 * townsfolk from a fixed seed, checks that they repeat and suit their roles, spawns them in a row
 * and checks what they wear and how they stand. The step closures share locals (the hireling, the
 * folk list, the looks by role and a problem list), so each depends on the earlier steps having
 * run. Hard failures throw at once through E, while soft ones pile up in the problem list and fail
 * together at the summary step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FairyRace;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v188: dresses a companion and a row of townsfolk from a seed, checks what they wear and hold,
    /// and photographs them.
    /// </summary>
    public static class FefSelfTest188
    {
        /// <summary>
        /// Fixed seed that makes the townsfolk outfits repeatable. It feeds both LookFor calls per
        /// person, the wizard redress and the town emblem check.
        /// </summary>
        private const string Seed = "selftest-v188-town";

        /// <summary>
        /// Assertion helper that throws an Exception carrying the message when the condition is
        /// false. Checks written with E end the step at once, unlike entries added to the problem
        /// list.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Recomputed on every access and resolves to BepInExRootPath/fef-photos/outfits. Every
        /// Shot call here writes into it.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "outfits");

        /// <summary>
        /// Passes each object yielded by Steps through unchanged, so callers can drive the sequence
        /// as a coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var _ in Steps(player, Step, Log)) yield return _;
        }

        /// <summary>
        /// Takes two pictures aimed at a point 1.15 × scale above the body's origin. The front
        /// camera sits ahead and to the right of that point; the back camera mirrors the forward
        /// and right offsets and sits slightly higher.
        /// </summary>
        private static void Photos(Transform tf, string tag, float scale)
        {
            var f = tf.forward; var r = tf.right; var u = Vector3.up;
            // Scale multiplies both the head height and the camera offset. With a scale of 1, the
            // front camera sits 2.6 ahead, 0.9 right and 0.2 above the head; with 1.2, every
            // distance grows by a fifth, so the framing stays the same.
            var head = tf.position + u * 1.15f * scale;
            FefSelfTest180.Shot(tag + "_front.jpg", head + (f * 2.6f + r * 0.9f + u * 0.2f) * scale, head, 46f, 640, Dir);
            FefSelfTest180.Shot(tag + "_back.jpg", head + (-f * 2.6f - r * 0.9f + u * 0.3f) * scale, head, 46f, 640, Dir);
        }

        /// <summary>What gear pieces are rendered on a body, by item id.</summary>
        private static string Worn(GameObject go)
            => string.Join(", ", go.GetComponentsInChildren<FefGearWear>(true).Select(w =>
                w.ItemId + " " + w.Pieces + (w.Problem != null ? " (" + w.Problem + ")" : "")));

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The folder must exist before the first photograph is written.
            Directory.CreateDirectory(Dir);
            // The current debug time settings are kept so the clean up step can put them back. The
            // 0.5 fallback only matters when EnvMan is missing, and then the restore is skipped
            // anyway.
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            // Assigned in the spawn step and read by every companion step and by clean up after
            // it.
            FefHireling h = null;
            var folk = new List<GameObject>();
            // Collects soft mismatches; the summary step turns them into one failure.
            var problems = new List<string>();

            yield return Step("v188 setup", () =>
            {
                // Pins the debug time of day to 0.5 for the rest of the run.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                // The armory's failure list goes into the message so an empty registry explains
                // itself.
                E(FefArmory.Registered.Count > 0, "the armory registered nothing (" + string.Join(", ", FefArmory.Failed.ToArray()) + ")");
                // Each bare name gets the armory prefix before the ObjectDB lookup, e.g. "Halberd"
                // becomes "FEF_ARM_Halberd".
                foreach (var id in new[] { "HalfPlateChest", "HalfPlateLegs", "HalfPlateHelm", "Rapier", "HeaterShield", "ChainShirtChest", "StuddedLeatherChest", "Halberd" })
                    E(ObjectDB.instance.GetItemPrefab(ArmoryId(id)) != null, "no " + ArmoryId(id));
                E(ZNetScene.instance.GetPrefab("FEF_Companion") != null, "no companion prefab (" + FefHire.LastBuildError + ")");
            }, 0.2f);

            yield return Step("v188 companion spawn", () =>
            {
                // Spawns the companion 2.5 units in front of the player.
                var at = player.transform.position + player.transform.forward * 2.5f;
                var ch = FefHire.Spawn(player, new HireSpec { Name = "Testa Outfit", Race = "Tiefling", Class = "Fighter", Female = true }, at, at);
                E(ch != null, "the companion couldn't be spawned");
                h = ch.GetComponent<FefHireling>();
                E(h != null, "no FefHireling on it");
                // Clears the follow target and sets Stay, written back through SaveSettings, so
                // the companion stays where the photographs expect it.
                h.Ai.SetFollowTarget(null);
                var s = h.Settings;
                s.Stay = true;
                h.SaveSettings(s);
            }, 2.0f);

            yield return Step("v188 companion: strip the kit, hand over the new gear", () =>
            {
                var hum = h.Hum;
                var comp = hum.GetInventory();
                // Unequips first and then empties the inventory, so only the gear handed over
                // below is carried.
                hum.UnequipAllItems();
                comp.RemoveAll();
                // Four ids go through the armory prefix; the belt and cloak ids are passed as they
                // stand.
                foreach (var id in new[] { ArmoryId("HalfPlateHelm"), ArmoryId("HalfPlateChest"), ArmoryId("HalfPlateLegs"), ArmoryId("Rapier"), "FEF_SRD_BeltDwarvenkind", "FEF_SRD_CloakProtection" })
                {
                    // The fourth argument is the item variant: 0 here, while the shield below is
                    // given 5, which the emblem check later expects.
                    var g = comp.AddItem(id, 1, 1, 0, 0, "", false);
                    E(g != null, "couldn't give the companion " + id);
                    h.ToggleEquip(g);
                    E(hum.IsItemEquiped(g), "the companion didn't put on " + id);
                }
                var sh = comp.AddItem(ArmoryId("HeaterShield"), 1, 1, 5, 0, "", false);
                E(sh != null, "couldn't give the companion a heater shield");
                h.ToggleEquip(sh);
                E(hum.IsItemEquiped(sh), "the companion didn't take up the shield");
                // set them where they'll stand for the photographs
                var tfH = h.transform;
                // Moves the companion back to 2.5 units ahead, turned to face the player, for the
                // camera.
                tfH.position = player.transform.position + player.transform.forward * 2.5f;
                tfH.rotation = Quaternion.LookRotation(-player.transform.forward);
            }, 2.0f);

            yield return Step("v188 companion wears it", () =>
            {
                // VisEquipment holds the instantiated hand items that the checks below inspect.
                var v = h.GetComponent<VisEquipment>();
                E(v != null, "no VisEquipment");
                var worn = Worn(h.gameObject);
                Log("  worn: " + worn);
                // Names here carry no prefix because they are compared with FefGearWear.ItemId as
                // it stands.
                foreach (var id in new[] { "HalfPlateHelm", "HalfPlateChest", "HalfPlateLegs", "BeltDwarvenkind", "CloakProtection" })
                {
                    var g = h.GetComponentsInChildren<FefGearWear>(true).FirstOrDefault(x => x.ItemId == id);
                    // A missing body piece, zero pieces or a reported Problem only adds to the
                    // list, so the other pieces still get checked.
                    if (g == null) { problems.Add("companion: " + id + " not built on it"); continue; }
                    if (g.Pieces == 0 || g.Problem != null) problems.Add("companion: " + id + " " + g.Pieces + " pieces " + g.Problem);
                }
                // the rapier in the right hand, the shield on the left arm, the horns on its head
                var right = v.m_rightItemInstance;
                // The rapier counts as held only if the right-hand instance has a child named
                // fef_arm_model.
                E(right != null && right.GetComponentsInChildren<Transform>(true).Any(t => t.name == "fef_arm_model"), "the rapier's armory model isn't in its hand");
                var left = v.m_leftItemInstance;
                var face = left != null ? left.GetComponentInChildren<FefShieldFace>(true) : null;
                E(face != null, "the heater shield's model isn't on its arm");
                // Expects 5 because the shield was added with variant 5.
                E(face.Shown == 5, "the shield shows emblem " + face.Shown + ", want 5 (raven)");
                var horns = h.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("RaceLook_horn")).ToList();
                Log("  horns: " + horns.Count + ", shown " + horns.Count(t => t.gameObject.activeSelf));
                // Horns that stay active under the helm are noted. A body with no horn transforms
                // passes.
                if (horns.Count > 0 && horns.Any(t => t.gameObject.activeSelf)) problems.Add("companion: horns poke through the helm");
                Photos(h.transform, "companion_halfplate", h.transform.localScale.y);
            }, 0.2f);

            yield return Step("v188 companion: helm off, shield down, a wand in the pack", () =>
            {
                var hum = h.Hum;
                var comp = hum.GetInventory();
                // ToggleEquip on an equipped item takes it off, here the helm and then the shield.
                if (hum.m_helmetItem != null) h.ToggleEquip(hum.m_helmetItem);
                if (hum.m_leftItem != null) h.ToggleEquip(hum.m_leftItem);
                // The wand is only put in the inventory, not equipped; the next step expects it to
                // show in the off-hand anyway.
                E(comp.AddItem("FEF_SRD_WandWarMage", 1, 1, 0, 0, "", false) != null, "couldn't give it a wand");
            }, 1.6f);

            yield return Step("v188 companion holds the wand", () =>
            {
                E(h.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "fef_focus_model") != null,
                    "no wand in the companion's off-hand");
                var z = h.GetComponent<ZNetView>().GetZDO();
                // The ZDO must hold the stable hash of the wand's name under FefFocus.ZFocus, with
                // 0 as the value read when it is absent.
                E(z.GetInt(FefFocus.ZFocus, 0) == "FEF_SRD_WandWarMage".GetStableHashCode(), "the companion's ZDO doesn't name the wand (other players wouldn't see it)");
                var horns = h.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("RaceLook_horn")).ToList();
                // With the helm off, every horn transform should be active again.
                if (horns.Count > 0 && !horns.All(t => t.gameObject.activeSelf)) problems.Add("companion: horns stay hidden with the helm off");
                Photos(h.transform, "companion_wand", h.transform.localScale.y);
            }, 0.2f);

            // === townsfolk ===
            var roles = new (string name, string role)[] {
                ("Brannoc Vell", "guard"), ("Ser Aldric", "guard captain"), ("Hilde Ironhand", "smith"),
                ("Osric Penn", "merchant"), ("Sister Maren", "priest"), ("Fennick Moss", "druid"),
                ("Greta Barrow", "innkeeper"), ("Ilsa Starwind", "regular") };
            // Keyed by role; each role in the list is distinct, so no entry is overwritten.
            var looksBy = new Dictionary<string, FolkLook>();
            yield return Step("v188 townsfolk dressed from the seed", () =>
            {
                // This value goes unchanged to every LookFor and Dress call.
                int ti = 2;
                for (int i = 0; i < roles.Length; i++)
                {
                    var (name, role) = roles[i];
                    // The "regular" is asked for as a wizard with an empty role.
                    bool wiz = role == "regular";
                    // The per-person key "v188|" + i keeps each outfit distinct yet repeatable for
                    // the same index.
                    var plain = FefTownsfolk.LookFor(name, "Human", wiz ? "" : role, "", Seed, "v188|" + i, wiz, ti);
                    // If the draw did not give a wizard, the class is forced, the equipment slots
                    // are cleared and the outfit is redressed from its own stream "v188w". The
                    // belt, focus and left variant are not cleared.
                    if (wiz && plain.Class != "Wizard")
                    {
                        plain.Class = "Wizard";
                        plain.Chest = plain.Legs = plain.Helmet = plain.Cape = plain.Right = plain.Left = "";
                        FefTownsfolk.Dress(plain, new RealmRng(Seed, "v188w"), true, ti);
                    }
                    // Draws the same look a second time to prove it is deterministic. The wizard
                    // is skipped because its plain look may have been redressed.
                    var look = FefTownsfolk.LookFor(name, "Human", wiz ? "" : role, "", Seed, "v188|" + i, wiz, ti);
                    if (!wiz) E(look.Chest == plain.Chest && look.Legs == plain.Legs && look.Right == plain.Right
                        && look.Left == plain.Left && look.Utility == plain.Utility && look.Focus == plain.Focus
                        && look.LeftVariant == plain.LeftVariant, role + ": dressed differently from the same seed");
                    // Stores the first draw, including any redress, as the look used for spawning
                    // and checking.
                    looksBy[role] = plain;
                    Log("  " + role + ": chest " + plain.Chest + ", legs " + plain.Legs + ", helm " + plain.Helmet
                        + ", cape " + plain.Cape + ", belt " + plain.Utility + ", right " + plain.Right
                        + ", left " + plain.Left + "#" + plain.LeftVariant + ", focus " + plain.Focus);
                }
                var g = looksBy["guard"];
                // The guard passes if its chest id starts with either armory prefix, so material
                // variants still match.
                E(g.Chest.StartsWith(ArmoryId("ChainShirt")) || g.Chest.StartsWith(ArmoryId("Breastplate")), "the guard isn't in a chain shirt or breastplate (" + g.Chest + ")");
                E(g.Left == ArmoryId("HeaterShield"), "the guard has no heater shield (" + g.Left + ")");
                // Both guards must carry the emblem that TownEmblem derives from the seed.
                E(g.LeftVariant == FefTownsfolk.TownEmblem(Seed) && looksBy["guard captain"].LeftVariant == g.LeftVariant,
                    "the guards' shields don't carry the town's emblem");
                E(looksBy["guard captain"].Right == ArmoryId("Halberd"), "the captain has no halberd (" + looksBy["guard captain"].Right + ")");
                E(looksBy["smith"].Chest == ArmoryId("StuddedLeatherChest"), "the smith isn't in studded leather (" + looksBy["smith"].Chest + ")");
                E(!string.IsNullOrEmpty(looksBy["priest"].Focus), "the priest has no staff");
                E(looksBy["druid"].Focus == "FEF_SRD_StaffWoodlands", "the druid has no Staff of the Woodlands (" + looksBy["druid"].Focus + ")");
                E(!string.IsNullOrEmpty(looksBy["regular"].Focus), "the wizard regular has no wand or staff");
            }, 0.1f);

            yield return Step("v188 townsfolk made", () =>
            {
                var p = player.transform;
                var at = p.position + p.forward * 6f;
                for (int i = 0; i < roles.Length; i++)
                {
                    var look = looksBy[roles[i].role];
                    // Spreads the row across a point 6 units ahead, 1.3 apart and centred. For
                    // eight people the offset is (i − 3.5) × 1.3, so it runs from −4.55 to +4.55.
                    var pos = at + p.right * ((i - (roles.Length - 1) * 0.5f) * 1.3f);
                    // Each person is turned to face the player.
                    var f = FefTownsfolk.Make(look, pos, Quaternion.LookRotation(-p.forward), null, false);
                    // FefTownsfolk.LastError is quoted to explain a failed make.
                    E(f != null, roles[i].role + ": couldn't be made (" + FefTownsfolk.LastError + ")");
                    folk.Add(f);
                }
            }, 2.0f);

            yield return Step("v188 townsfolk wear it", () =>
            {
                for (int i = 0; i < roles.Length; i++)
                {
                    var f = folk[i];
                    var role = roles[i].role;
                    var look = looksBy[role];
                    var v = f.GetComponent<VisEquipment>();
                    Log("  " + role + " worn: " + Worn(f));
                    // every piece that should be on them
                    if (look.Chest.StartsWith("FEF_ARM_"))
                    {
                        // Strips the armory prefix to match FefGearWear.ItemId, e.g.
                        // "FEF_ARM_HalfPlateChest" becomes "HalfPlateChest".
                        var id = look.Chest.Substring("FEF_ARM_".Length);
                        var g = f.GetComponentsInChildren<FefGearWear>(true).FirstOrDefault(x => x.ItemId == id);
                        if (g == null || g.Pieces == 0) problems.Add(role + ": " + id + " not built on the body");
                    }
                    // Only people given the heater shield are checked, against the variant their
                    // look asked for.
                    if (look.Left == ArmoryId("HeaterShield"))
                    {
                        var face = v.m_leftItemInstance != null ? v.m_leftItemInstance.GetComponentInChildren<FefShieldFace>(true) : null;
                        if (face == null) problems.Add(role + ": no heater shield on the arm");
                        else if (face.Shown != look.LeftVariant) problems.Add(role + ": the shield shows emblem " + face.Shown + ", want " + look.LeftVariant);
                    }
                    // weapons live in the right hand as their armory prefab
                    if (look.Right.StartsWith("FEF_ARM_") && (v.m_rightItemInstance == null
                        || !v.m_rightItemInstance.GetComponentsInChildren<Transform>(true).Any(t => t.name == "fef_arm_model")))
                        problems.Add(role + ": the " + look.Right + " model isn't in the hand");
                    // a wand or a staff in the off-hand
                    if (!string.IsNullOrEmpty(look.Focus) && f.GetComponent<FefFocusStatic>() != null)
                    {
                        // The focus model is only looked for on bodies that carry a FefFocusStatic
                        // component; others with a focus go unchecked.
                        if (!f.GetComponentsInChildren<Transform>(true).Any(t => t.name == "fef_focus_model"))
                            problems.Add(role + ": the " + look.Focus + " isn't in the off-hand");
                    }
                    // their belt
                    if (!string.IsNullOrEmpty(look.Utility) && !f.GetComponentsInChildren<FefGearWear>(true)
                        .Any(x => "FEF_SRD_" + x.ItemId == look.Utility))
                        problems.Add(role + ": the belt " + look.Utility + " isn't worn");
                }
                // a pose per person
                for (int i = 0; i < roles.Length; i++)
                {
                    // A missing animator is logged, not counted as a problem.
                    var an = folk[i].GetComponentInChildren<Animator>();
                    if (an == null) { Log("  " + roles[i].role + ": no animator"); continue; }
                    string clip = "";
                    try
                    {
                        // Any exception leaves the clip name empty. No clip at all gives "none".
                        // Neither matches the check below.
                        var cs = an.GetCurrentAnimatorClipInfo(0);
                        clip = cs.Length > 0 ? cs[0].clip.name : "none";
                    }
                    catch { }
                    // A current clip whose name contains "Standing Up", in any letter case, counts
                    // as a problem.
                    if (clip.IndexOf("Standing Up", StringComparison.OrdinalIgnoreCase) >= 0)
                        problems.Add(roles[i].role + " is still getting up off the ground");
                    // diagnostics for the first one: what's driving the animator
                    if (i == 0)
                    {
                        var sets = new List<string>();
                        // Lists only parameters off their defaults: true bools, nonzero ints and
                        // floats beyond ±0.001. A parameter that throws is skipped.
                        foreach (var ap in an.parameters)
                        {
                            try
                            {
                                if (ap.type == AnimatorControllerParameterType.Bool && an.GetBool(ap.name)) sets.Add(ap.name);
                                else if (ap.type == AnimatorControllerParameterType.Int && an.GetInteger(ap.name) != 0) sets.Add(ap.name + "=" + an.GetInteger(ap.name));
                                else if (ap.type == AnimatorControllerParameterType.Float && Mathf.Abs(an.GetFloat(ap.name)) > 0.001f) sets.Add(ap.name + "=" + an.GetFloat(ap.name).ToString("0.##"));
                            }
                            catch { }
                        }
                        // State details come from layer 0, the same layer as the clip check.
                        var st = an.GetCurrentAnimatorStateInfo(0);
                        Log("  animator params set: " + string.Join(", ", sets) + "; state t " + st.normalizedTime.ToString("0.00")
                            + ", len " + st.length.ToString("0.0") + ", loop " + st.loop
                            + ", in transition " + an.IsInTransition(0) + ", enabled " + an.enabled
                            + ", speed " + an.speed + ", layers " + an.layerCount);
                    }
                    // BoolParam reports false when the animator has no such bool, so false does
                    // not prove the parameter exists.
                    Log("  " + roles[i].role + ": clip '" + clip + "', crouching " + BoolParam("crouching", an)
                        + ", cower " + BoolParam("emote_cower", an) + ", sit " + BoolParam("emote_sit", an)
                        + ", controller " + (an.runtimeAnimatorController != null ? an.runtimeAnimatorController.name : "none"));
                }
                // a wide photograph of the lot, and one from the front of each
                var p = player.transform;
                // Aims at the middle of the row, 6 ahead and 1 up.
                var at = p.position + p.forward * 6f + Vector3.up;
                // The wide shot is taken from 1.5 behind the player and 1.8 up.
                FefSelfTest180.Shot("townsfolk_lineup.jpg", p.position - p.forward * 1.5f + Vector3.up * 1.8f, at, 80f, 900, Dir);
                // Spaces in the role become underscores in file names, so "guard captain" yields
                // folk_guard_captain_front.jpg and folk_guard_captain_back.jpg.
                for (int i = 0; i < roles.Length; i++) Photos(folk[i].transform, "folk_" + roles[i].role.Replace(' ', '_'), folk[i].transform.localScale.y);
            }, 0.2f);

            yield return Step("v188 summary", () =>
            {
                // Fails once, with every collected problem joined by "; ".
                E(problems.Count == 0, string.Join("; ", problems.ToArray()));
            }, 0.1f);

            yield return Step("v188 clean up", () =>
            {
                // The null check skips folk whose objects are already gone.
                foreach (var f in folk) if (f != null) UnityEngine.Object.Destroy(f);
                folk.Clear();
                if (h != null)
                {
                    try
                    {
                        // Errors while stripping the companion are swallowed so that Quit is still
                        // reached.
                        h.Hum.UnequipAllItems();
                        h.Hum.GetInventory().RemoveAll();
                    }
                    catch { }
                    h.Quit("selftest");
                }
                // Puts back the time settings saved at the start.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos in " + Dir);
            }, 1.0f);
        }

        /// <summary>
        /// Builds armory ids by prefixing "FEF_ARM_", e.g. "Rapier" becomes "FEF_ARM_Rapier".
        /// </summary>
        internal static string ArmoryId(string id) => "FEF_ARM_" + id;

        /// <summary>
        /// Returns the named bool parameter's value. It gives false when no bool of that name
        /// exists or when reading the parameters throws.
        /// </summary>
        private static bool BoolParam(string n, Animator a)
        {
            try { foreach (var p in a.parameters) if (p.name == n && p.type == AnimatorControllerParameterType.Bool) return a.GetBool(n); } catch { }
            return false;
        }
    }
}
