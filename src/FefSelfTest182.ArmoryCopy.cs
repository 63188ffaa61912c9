/*
 * Runs the player through every item the armoury registers, as a chain of named steps. It strips
 * and keeps the worn gear, then checks each definition's prefab, name, icons and stats. It then
 * equips every weapon, three emblems of each shield, each armour set, the longbow, the hand
 * crossbow and a full kit, checking the held or worn models and writing photos and icon PNGs into
 * one folder. The step actions capture Steps' locals, so later steps read what earlier ones set,
 * and they rely on the actions running in the order they are yielded. The last step takes
 * everything off, puts the kept gear back and restores the time-of-day debug settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace;

public static class FefSelfTest182
{
    /// <summary>
    /// Every check in the steps goes through here, so the thrown message is all a failure reports.
    /// </summary>
    private static void E(bool ok, string what)
    {
        if (!ok) throw new Exception(what);
    }

    /// <summary>
    /// Recomputed on each read as &lt;BepInEx root&gt;/fef-photos/armory; every photo and icon
    /// below is written into it.
    /// </summary>
    private static string Dir =>
        Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "armory");

    /// <summary>
    /// Everything the armoury does, once. It ends by taking off whatever it put on,
    /// so the tests after it stand in what the player was wearing.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // Steps is an iterator, so none of its body runs, not even the directory creation, until
        // this loop pulls the first step.
        foreach (object b in Steps(player, Step, Log))
            yield return b;
    }

    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // Made before any step, since the icon writes and every Shot target it; CreateDirectory
        // leaves an existing folder as it is.
        Directory.CreateDirectory(Dir);
        // The gear unequipped in setup; the restore step equips each again only if it is still in
        // the inventory.
        var kept = new List<ItemDrop.ItemData>();
        // The time-of-day debug state as found, put back by the restore step; with no EnvMan the
        // saved time is 0.5, the value setup also uses.
        bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
        float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
        var tf = player.transform;
        // Set by the setup step, so Bone and Spot see bones only once that step has run; until
        // then, or if GearBody.Of gives null, Bone returns null.
        GearBody body = null;
        Transform Bone(string n)
        {
            return body?.Bone(n);
        }
        Vector3 Spot(string n)
        {
            var b = Bone(n);
            // Without the bone the camera aims 1.2 m above the player's transform, e.g. a player
            // at (10, 0, 5) gives (10, 1.2, 5).
            return b != null ? b.position : tf.position + Vector3.up * 1.2f;
        }

        yield return Step("v182 setup", () =>
        {
            if (EnvMan.instance != null)
            {
                // Holds the time at 0.5 for every photo that follows, until restore puts back dbg0
                // and t0.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }

            // Bare, and kept, as the other tests do.
            foreach (var eq in new[] {
                        player.RightItem, player.LeftItem, player.m_chestItem,
                        player.m_legItem, player.m_helmetItem, player.m_shoulderItem }
                    .Where(x => x != null).Distinct())
            {
                // Distinct has already merged an item found in two slots, so each one is
                // unequipped and kept once.
                if (kept.Contains(eq)) continue;
                kept.Add(eq);
                player.UnequipItem(eq, false);
            }
            // Taken after all the gear is off.
            body = GearBody.Of(player.m_visEquipment);
        }, 0.6f);

        // --- everything registered, and every one with its own icon
        yield return Step("v182 every item registered, with its own model and icon", () =>
        {
            Log("  " + FefArmory.Status().Replace("\n", "\n  "));
            // Any definition the armoury failed to register ends the step here, before the
            // per-item checks run.
            E(FefArmory.Failed.Count == 0, "failed: " + string.Join(", ", FefArmory.Failed));

            // Problems are collected rather than thrown one by one, so a single run reports every
            // bad item together.
            var bad = new List<string>();
            foreach (var d in FefArmory.Defs)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(d.Prefab);
                if (prefab == null) { bad.Add(d.Id + " (no prefab)"); continue; }
                var sh = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

                // A localized name that still starts with '[' counts as untranslated.
                if (Localization.instance.Localize(sh.m_name).StartsWith("["))
                    bad.Add(d.Id + " (name not translated: " + sh.m_name + ")");

                // Armour is checked only for its worn icon in FefGear, having no vanilla armour
                // material, and its armour value; it then skips the held-model checks below.
                if (d.Kind == FefArmory.Kind.Armour)
                {
                    if (!FefGear.Icons.ContainsKey(d.Id))
                        bad.Add(d.Id + " (no icon)");
                    else
                        File.WriteAllBytes(Path.Combine(Dir, "icon_" + d.Id + ".png"),
                            FefGear.Icons[d.Id].texture.EncodeToPNG());
                    if (sh.m_armorMaterial != null) bad.Add(d.Id + " (still paints vanilla armour on the skin)");

                    // Floats are compared within 0.01, so a definition of 14 passes against 14.004
                    // but fails against 14.02.
                    if (Mathf.Abs(sh.m_armor - d.Armor) > 0.01f)
                        bad.Add(d.Id + " (armour " + sh.m_armor + ")");
                    continue;
                }

                // Everything held is a model the armoury makes, and not
                // the mesh the prefab ships.
                Transform attach = prefab.transform.Find("attach");
                // The armoury model is looked for under the attach child when the prefab has one,
                // otherwise straight under the root.
                var modelTf = attach != null ? attach.Find("fef_arm_model") : prefab.transform.Find("fef_arm_model");
                if (modelTf == null) bad.Add(d.Id + " (no model)");

                // Only prefabs with an attach child are scanned; any enabled renderer there not
                // named fef_arm_model, particles aside, is reported.
                if (attach != null)
                    foreach (var r in attach.GetComponentsInChildren<Renderer>(true))
                        if (r.name != "fef_arm_model" && !(r is ParticleSystemRenderer) && r.enabled)
                            bad.Add(d.Id + " (vanilla " + r.name + " still shows)");

                // Shields need one icon per emblem, everything else exactly one; with five emblems
                // a shield needs keys Id#0 to Id#4, while a sword's key is just its Id.
                int want = d.Kind == FefArmory.Kind.Shield ? FefArmoryModels.Emblems.Length : 1;
                if (sh.m_icons == null || sh.m_icons.Length != want)
                    bad.Add(d.Id + " (" + (sh.m_icons?.Length ?? 0) + " icons, want " + want + ")");
                for (int v = 0; v < want; v++)
                {
                    string key = want > 1 ? d.Id + "#" + v : d.Id;
                    // A missing icon is reported and nothing is written for that key.
                    if (!FefArmory.Icons.TryGetValue(key, out var icon) || icon == null)
                    { bad.Add(key + " (no icon)"); continue; }
                    // Compared by reference: the item must carry the very sprite the armoury holds
                    // under that key.
                    if (sh.m_icons != null && v < sh.m_icons.Length && sh.m_icons[v] != icon)
                        bad.Add(key + " (icon not on the item)");
                    // Shield icons are named by emblem, e.g. icon_<Id>_<emblem>.png; other items
                    // get icon_<Id>.png.
                    File.WriteAllBytes(
                        Path.Combine(Dir, "icon_" + d.Id + (want > 1 ? "_" + FefArmoryModels.Emblems[v] : "") + ".png"),
                        icon.texture.EncodeToPNG());
                }

                // The shield's style count must match the emblem count, the same number as its
                // icons.
                if (d.Kind == FefArmory.Kind.Shield && sh.m_variants != want)
                    bad.Add(d.Id + " (" + sh.m_variants + " styles)");
            }

            // Every problem becomes one message, joined with "; ".
            E(bad.Count == 0, string.Join("; ", bad));
        }, 0.1f);

        // --- v5e: properties, skill types, damage types
        yield return Step("v182 5e properties and damage types", () =>
        {
            var bad = new List<string>();
            foreach (var d in FefArmory.Defs.Where(x => x.Kind == FefArmory.Kind.Weapon))
            {
                var sh = Shared(d.Id);
                // Props are worked out from the prefab's shared data and its own skill type, and
                // must equal the definition's Props exactly.
                var p = FefWeaponAbility.Props(sh, sh.m_skillType);
                if (p != d.Props) bad.Add(d.Id + " props " + p + " want " + d.Props);
                Log("  " + d.Id + ": " + sh.m_skillType + ", " + (FefWeaponAbility.PropNames(p).Length > 0
                    ? FefWeaponAbility.PropNames(p) : "-") + "; slash " + sh.m_damages.m_slash.ToString("0") +
                    " pierce " + sh.m_damages.m_pierce.ToString("0") +
                    " blunt " + sh.m_damages.m_blunt.ToString("0"));
            }
            // Spot checks on damage kind: the rapier must pierce with no slash, the quarterstaff
            // bludgeon with no pierce, the glaive slash with no pierce.
            var rap = Shared("Rapier").m_damages;
            if (rap.m_pierce <= 0 || rap.m_slash != 0) bad.Add("the rapier doesn't pierce");
            var qs = Shared("Quarterstaff").m_damages;
            if (qs.m_blunt <= 0 || qs.m_pierce != 0) bad.Add("the quarterstaff doesn't bludgeon");
            var gl = Shared("Glaive").m_damages;
            if (gl.m_slash <= 0 || gl.m_pierce != 0) bad.Add("the glaive doesn't slash");

            // The monk group.
            E(FefWeaponAbility.MonkWeapon(FefWeaponAbility.Props(Shared("Quarterstaff"), Skills.SkillType.Polearms), Skills.SkillType.Polearms),
                "the quarterstaff isn't a monk weapon");
            // Both are asked as Polearms, so only their props separate them: the quarterstaff must
            // count as a monk weapon and the glaive must not.
            E(!FefWeaponAbility.MonkWeapon(FefWeaponAbility.Props(Shared("Glaive"), Skills.SkillType.Polearms), Skills.SkillType.Polearms),
                "the glaive is a monk weapon");

            E(bad.Count == 0, string.Join("; ", bad));
        }, 0.1f);

        // --- every weapon in the hand, photographed on the body, close up and at the tip
        foreach (var d in FefArmory.Defs.Where(x => x.Kind == FefArmory.Kind.Weapon).ToList())
        {
            // Declared inside the loop, so each weapon's hold, check and put-away steps share
            // their own item and never see the previous weapon's.
            ItemDrop.ItemData item = null;
            yield return Step("v182 hold " + d.Id, () =>
            {
                // One of the prefab, at quality 1 and variant 0.
                item = player.GetInventory().AddItem(d.Prefab, 1, 1, 0, 0L, "");
                E(item != null, "couldn't add " + d.Prefab);
                E(player.EquipItem(item, false), "couldn't take it in hand");
            }, 2.2f);

            yield return Step("v182 check " + d.Id, () =>
            {
                var ours = InHand(player, out var vanilla);
                E(ours.Count >= 1, "no armory model in the hands");
                E(vanilla.Count == 0, "vanilla parts still show: " + string.Join(", ", vanilla));
                // The right hand is searched before the left, so with models in both hands this is
                // the right-hand one.
                var r = ours[0];
                var bounds = r.bounds;
                Log("  " + d.Id + ": in the " + (r.transform.IsChildOf(player.m_visEquipment.m_rightHand) ? "right" : "left") +
                    " hand, " + bounds.size.magnitude.ToString("0.00") + " m across");

                var fwd = tf.forward;
                var right = tf.right;
                var up = Vector3.up;
                var torso = Spot("Spine1");
                // Body shot from 2.6 m ahead, 1.3 m to the right and 0.3 m up of the Spine1 bone,
                // looking just above it.
                FefSelfTest180.Shot(d.Id + "_body.jpg", torso + fwd * 2.6f + right * 1.3f + up * 0.3f, torso + up * 0.1f,
                    42f, 720, Dir);
                var mid = bounds.center;
                // The close-up distance scales with the model's diagonal clamped to 0.6–2.4 m: a 3
                // m weapon uses 2.4, putting the camera 2.16 m ahead, 1.68 m right and 0.48 m up
                // of its centre.
                FefSelfTest180.Shot(d.Id + "_close.jpg",
                    mid + (fwd * 0.9f + right * 0.7f + up * 0.2f) * Mathf.Clamp(bounds.size.magnitude, 0.6f, 2.4f),
                    mid, 34f, 720, Dir);
                // The tip is taken 90% up the mesh's local y extent from the model's origin, then
                // moved to world space; a mesh topping out at y = 1.0 gives local (0, 0.9, 0).
                var tip = r.transform.TransformPoint(new Vector3(0f,
                    r.GetComponent<MeshFilter>().sharedMesh.bounds.max.y * 0.9f, 0f));
                FefSelfTest180.Shot(d.Id + "_tip.jpg", tip + (fwd * 0.55f + right * 0.45f + up * 0.25f), tip,
                    34f, 720, Dir);
            }, 0.2f);

            yield return Step("v182 put away " + d.Id, () =>
            {
                // Item stays null when the hold step failed to add it, so there is nothing to take
                // off.
                if (item == null) return;
                player.UnequipItem(item, false);
                player.GetInventory().RemoveItem(item);
            }, 0.4f);
        }

        // --- every shield on the arm, in three of its emblems
        foreach (var d in FefArmory.Defs.Where(x => x.Kind == FefArmory.Kind.Shield).ToList())
        {
            // These index Emblems, which must therefore hold at least five names.
            foreach (var v in new[] { 0, 1, 4 })
            {
                ItemDrop.ItemData item = null;
                yield return Step("v182 hold " + d.Id + " " + FefArmoryModels.Emblems[v], () =>
                {
                    item = player.GetInventory().AddItem(d.Prefab, 1, 1, v, 0L, "");
                    E(item != null, "couldn't add " + d.Prefab);
                    // The variant is set on the item as well as passed to AddItem, so the check
                    // below can require FefShieldFace to show exactly v.
                    item.m_variant = v;
                    E(player.EquipItem(item, false), "couldn't take it up");
                }, 2.2f);

                yield return Step("v182 check " + d.Id + " " + FefArmoryModels.Emblems[v], () =>
                {
                    var ours = InHand(player, out var vanilla);
                    E(ours.Count >= 1, "no shield model on the arm");
                    E(vanilla.Count == 0, "vanilla parts still show: " + string.Join(", ", vanilla));
                    var face = ours[0].GetComponent<FefShieldFace>();
                    E(face != null && face.Shown == v,
                        "the emblem shown is " + (face != null ? face.Shown.ToString() : "none") + ", want " + v);

                    var fwd = tf.forward;
                    var right = tf.right;
                    var up = Vector3.up;
                    var mid = ours[0].bounds.center;
                    FefSelfTest180.Shot(d.Id + "_" + FefArmoryModels.Emblems[v] + ".jpg",
                        mid + fwd * 1.6f - right * 0.9f + up * 0.2f, mid, 36f, 720, Dir);
                    // The body shot is taken once per shield, with its first emblem.
                    if (v == 0)
                    {
                        var torso = Spot("Spine1");
                        FefSelfTest180.Shot(d.Id + "_body.jpg", torso + fwd * 2.6f - right * 1.2f + up * 0.3f,
                            torso + up * 0.1f, 42f, 720, Dir);
                    }
                }, 0.2f);

                yield return Step("v182 put down " + d.Id + " " + FefArmoryModels.Emblems[v], () =>
                {
                    if (item == null) return;
                    player.UnequipItem(item, false);
                    player.GetInventory().RemoveItem(item);
                }, 0.4f);
            }
        }

        // --- every armour set worn, its normal maps counted, and photographed
        foreach (var set in FefArmoryModels.Sets)
        {
            // The three parts worn in this set, taken off again by its take-off step.
            var items = new List<ItemDrop.ItemData>();
            yield return Step("v182 wear " + set, () =>
            {
                foreach (var part in new[] { "Chest", "Legs", "Helm" })
                {
                    // Prefab names join the set and part, so a set named Plate gives
                    // FEF_ARM_PlateChest, the name the kit step uses.
                    var it = player.GetInventory().AddItem("FEF_ARM_" + set + part, 1, 1, 0, 0L, "");
                    E(it != null, "couldn't add " + set + part);
                    E(player.EquipItem(it, false), "couldn't put on " + set + part);
                    items.Add(it);
                }
            }, 1.6f);

            yield return Step("v182 check " + set, () =>
            {
                var bad = new List<string>();
                foreach (var part in new[] { "Chest", "Legs", "Helm" })
                {
                    // Worn parts are found by ItemId without the FEF_ARM_ prefix, and each must
                    // appear exactly once.
                    var worn = player.GetComponentsInChildren<FefGearWear>()
                        .Where(x => x.ItemId == set + part).ToList();
                    if (worn.Count != 1)
                        bad.Add(set + part + ": " + worn.Count + " worn copies");
                    else if (worn[0].Problem != null || worn[0].Pieces == 0)
                        bad.Add(set + part + ": " + worn[0].Pieces + " pieces, " + worn[0].Problem);
                    else
                    {
                        // Counts materials with a _BumpMap slot and those with a texture in it;
                        // only slots with none filled fail, so 0/0 passes and 0/3 fails.
                        int mapped = 0, withSlot = 0;
                        foreach (var r in worn[0].GetComponentsInChildren<Renderer>())
                            foreach (var m in r.sharedMaterials)
                                if (m != null && m.HasProperty("_BumpMap"))
                                {
                                    withSlot++;
                                    if (m.GetTexture("_BumpMap") != null) mapped++;
                                }
                        Log("  " + set + part + ": " + worn[0].Pieces + " pieces, " + mapped + "/" + withSlot +
                            " materials with a normal map");
                        if (withSlot > 0 && mapped == 0)
                            bad.Add(set + part + ": no normal maps");
                    }
                }

                var fwd = tf.forward;
                var right = tf.right;
                var up = Vector3.up;
                var mid = Spot("Spine");
                // Front, back and side photos circle the Spine bone at 2.5 m.
                FefSelfTest180.Shot(set + "_front.jpg", mid + fwd * 2.5f + right * 0.9f + up * 0.25f, mid, 42f, 720, Dir);
                FefSelfTest180.Shot(set + "_back.jpg", mid - fwd * 2.5f + right * 0.9f + up * 0.35f, mid, 42f, 720, Dir);
                FefSelfTest180.Shot(set + "_side.jpg", mid + right * 2.5f + up * 0.25f, mid, 42f, 720, Dir);
                // The head shot aims 8 cm above the Head bone.
                var head = Spot("Head") + up * 0.08f;
                FefSelfTest180.Shot(set + "_head.jpg", head + fwd * 0.75f + right * 0.35f, head, 32f, 640, Dir);

                // Checked after the photos, so a failing set still leaves its pictures behind.
                E(bad.Count == 0, string.Join("; ", bad));
            }, 0.2f);

            yield return Step("v182 take off " + set, () =>
            {
                foreach (var it in items)
                {
                    player.UnequipItem(it, false);
                    player.GetInventory().RemoveItem(it);
                }
            }, 0.5f);
        }

        // --- the longbow: take it, and watch the string
        ItemDrop.ItemData bow = null;
        // The bow is kept outside the steps so the released step can take it off.
        yield return Step("v182 longbow: draw it", () =>
        {
            bow = player.GetInventory().AddItem("FEF_ARM_Longbow", 1, 1, 0, 0L, "");
            E(bow != null && player.EquipItem(bow, false), "couldn't take up the longbow");
        }, 2.2f);

        yield return Step("v182 longbow: the string pulls back", () =>
        {
            // The longbow is looked for in the left hand, the hand crossbow later in the right.
            var flex = player.m_visEquipment.m_leftHand.GetComponentInChildren<FefBowFlex>();
            E(flex != null, "no FefBowFlex on the held longbow");
            E(flex.StringVerts > 0, "the string wasn't found in the mesh");

            // A photo with nobody drawing: the string straight.
            var r = flex.GetComponent<MeshRenderer>();
            var fwd = tf.forward;
            var right = tf.right;
            var up = Vector3.up;
            FefSelfTest180.Shot("Longbow_rest.jpg", r.bounds.center + fwd * 1.1f + right * 0.9f + up * 0.2f,
                r.bounds.center, 40f, 720, Dir);

            // Forced set to 1 here must show as Shown above 0.95 in the next step, and -1 there as
            // Shown below 0.05 in the one after, so these steps must run in this order.
            flex.Forced = 1f;
        }, 0.3f);

        yield return Step("v182 longbow: fully drawn", () =>
        {
            var flex = player.m_visEquipment.m_leftHand.GetComponentInChildren<FefBowFlex>();
            // Flex is not checked for null again; the step before already required it.
            E(flex.Shown > 0.95f, "drawn to " + flex.Shown);

            var r = flex.GetComponent<MeshRenderer>();
            var fwd = tf.forward;
            var right = tf.right;
            var up = Vector3.up;
            FefSelfTest180.Shot("Longbow_drawn.jpg", r.bounds.center + fwd * 1.1f + right * 0.9f + up * 0.2f,
                r.bounds.center, 40f, 720, Dir);

            flex.Forced = -1f;
            Log("  longbow: " + flex.StringVerts + " string vertices, bent " + flex.Bends + " times");
        }, 0.3f);

        yield return Step("v182 longbow: released", () =>
        {
            var flex = player.m_visEquipment.m_leftHand.GetComponentInChildren<FefBowFlex>();
            E(flex.Shown < 0.05f, "still drawn to " + flex.Shown + " with nobody drawing it");
            // Only after the string is back at rest is the bow taken off.
            player.UnequipItem(bow, false);
            player.GetInventory().RemoveItem(bow);
        }, 0.4f);

        // --- the hand crossbow
        ItemDrop.ItemData hcb = null, hshield = null, bolts = null;
        // The hand crossbow must be a one-handed weapon and must not fire with crossbow_fire.
        yield return Step("v182 hand crossbow: in the right hand, a shield in the left", () =>
        {
            var sh = Shared("HandCrossbow");
            E(sh.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon, "item type " + sh.m_itemType);
            E(sh.m_attack.m_attackAnimation != "crossbow_fire", "still the crossbow animation");
            Log("  hand crossbow: fires with '" + sh.m_attack.m_attackAnimation + "', reloads with '" +
                sh.m_attack.m_reloadAnimation + "' in " + sh.m_attack.m_reloadTime.ToString("0.0") + " s, origin '" +
                sh.m_attack.m_attackOriginJoint + "'");

            // Ten iron bolts, so the shot below can be counted as exactly one fewer.
            bolts = player.GetInventory().AddItem("BoltIron", 10, 1, 0, 0L, "");
            E(bolts != null, "couldn't add iron bolts");
            hcb = player.GetInventory().AddItem("FEF_ARM_HandCrossbow", 1, 1, 0, 0L, "");
            hshield = player.GetInventory().AddItem("FEF_ARM_RoundShield", 1, 1, 2, 0L, "");
            E(hcb != null && hshield != null, "couldn't add them");
            // Emblem 2 on the round shield, set on the item as well as passed to AddItem.
            hshield.m_variant = 2;

            E(player.EquipItem(hcb, false), "couldn't take up the hand crossbow");
            E(player.EquipItem(hshield, false), "couldn't take up the shield beside it");
        }, 4f);

        // Set just before the shot and read by the later step that counts what is left.
        int boltsBefore = 0;
        yield return Step("v182 hand crossbow: loaded, then fire", () =>
        {
            E(player.RightItem == hcb, "the hand crossbow isn't in the right hand");
            E(player.LeftItem == hshield, "the shield isn't in the left hand");
            // The weapon must already be loaded before the shot is taken.
            E(player.IsWeaponLoaded(), "it didn't reload");

            var flex = player.m_visEquipment.m_rightHand.GetComponentInChildren<FefBowFlex>();
            // The held model in the right hand must show the loaded pose too, with Shown above
            // 0.9.
            E(flex != null && flex.Shown > 0.9f,
                "the held model doesn't show it loaded (" + (flex != null ? flex.Shown.ToString("0.00") : "no flex") + ")");

            var r = flex.GetComponent<MeshRenderer>();
            var fwd = tf.forward;
            var right = tf.right;
            var up = Vector3.up;
            FefSelfTest180.Shot("HandCrossbow_loaded.jpg", r.bounds.center + fwd * 0.7f + right * 0.6f + up * 0.15f,
                r.bounds.center, 36f, 720, Dir);

            // The pair of them, as they are held.
            var torso = Spot("Spine1");
            FefSelfTest180.Shot("HandCrossbow_shield.jpg", torso + fwd * 2.4f + right * 1.1f + up * 0.3f, torso,
                42f, 720, Dir);

            // Then fire, with eyes on the held bolt count.
            boltsBefore = player.GetInventory().CountItems(bolts.m_shared.m_name);
            // Started here, so the mid-shot step shortly after photographs the attack in progress.
            player.StartAttack(null, false);
        }, 0.35f);

        yield return Step("v182 hand crossbow: mid-shot", () =>
        {
            var torso = Spot("Spine1");
            var fwd = tf.forward;
            var right = tf.right;
            var up = Vector3.up;
            FefSelfTest180.Shot("HandCrossbow_firing.jpg", torso + fwd * 2.2f + right * 1.4f + up * 0.3f,
                torso, 42f, 720, Dir);
        }, 1.2f);

        yield return Step("v182 hand crossbow: a bolt left, empty until reloaded", () =>
        {
            int after = player.GetInventory().CountItems(bolts.m_shared.m_name);
            Log("  bolts " + boltsBefore + " -> " + after + ", loaded " + player.IsWeaponLoaded());
            // Counts go by item name across the whole inventory, so with only the ten added, one
            // shot must leave 9.
            E(after == boltsBefore - 1, "bolts " + boltsBefore + " -> " + after);
        }, 0.1f);

        yield return Step("v182 hand crossbow: put away", () =>
        {
            foreach (var it in new[] { hcb, hshield })
            {
                if (it == null) continue;
                player.UnequipItem(it, false);
                player.GetInventory().RemoveItem(it);
            }
            // The bolt stack is removed only if it is still in the inventory.
            if (bolts != null && player.GetInventory().ContainsItem(bolts))
                player.GetInventory().RemoveItem(bolts);
        }, 0.5f);

        // --- a full knight's kit
        var kit = new List<ItemDrop.ItemData>();
        yield return Step("v182 a knight's kit", () =>
        {
            // Prefab suffix and variant pairs; the heater shield shows emblem 1.
            foreach (var (p, v) in new[] { ("PlateChest", 0), ("PlateLegs", 0), ("PlateHelm", 0), ("Warhammer", 0), ("HeaterShield", 1) })
            {
                var it = player.GetInventory().AddItem("FEF_ARM_" + p, 1, 1, v, 0L, "");
                // Unlike the other steps, a failed add is skipped, and EquipItem's result is not
                // checked.
                if (it == null) continue;
                it.m_variant = v;
                player.EquipItem(it, false);
                kit.Add(it);
            }
        }, 1.8f);

        yield return Step("v182 photo the kit", () =>
        {
            var fwd = tf.forward;
            var right = tf.right;
            var up = Vector3.up;
            var mid = Spot("Spine");
            FefSelfTest180.Shot("kit_front.jpg", mid + fwd * 2.7f + right * 1.1f + up * 0.3f, mid, 42f,
                900, Dir);
            FefSelfTest180.Shot("kit_back.jpg", mid - fwd * 2.7f - right * 1.1f + up * 0.4f, mid, 42f,
                900, Dir);
        }, 0.2f);

        // Takes off the kit, then re-equips the kept gear still in the inventory, then restores
        // the time of day.
        yield return Step("v182 restore", () =>
        {
            foreach (var it in kit)
            {
                player.UnequipItem(it, false);
                player.GetInventory().RemoveItem(it);
            }
            foreach (var it in kept)
                if (player.GetInventory().ContainsItem(it))
                    player.EquipItem(it, false);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = dbg0;
                EnvMan.instance.m_debugTime = t0;
            }
            Log("  photos and icons in " + Dir);
        }, 1f);
    }

    /// <summary>
    /// Null when the prefab or its ItemDrop is missing; the ?. chain stops before m_itemData is
    /// read.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Shared(string id)
    {
        return ObjectDB.instance.GetItemPrefab("FEF_ARM_" + id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
    }

    /// <summary>
    /// Returns the active armoury models in either hand; vanilla gets the names of other renderers
    /// beside each model.
    /// </summary>
    private static List<MeshRenderer> InHand(Player p, out List<string> vanilla)
    {
        vanilla = new List<string>();
        var ours = new List<MeshRenderer>();
        foreach (var hand in new[] { p.m_visEquipment.m_rightHand, p.m_visEquipment.m_leftHand })
        {
            // A missing hand is skipped, not treated as an error.
            if (hand == null) continue;
            foreach (var r in hand.GetComponentsInChildren<MeshRenderer>())
            {
                // Only active renderers named fef_arm_model count as armoury models.
                if (r.name != "fef_arm_model" || !r.gameObject.activeInHierarchy) continue;
                ours.Add(r);
                // Anything else rendering beside our model, particles aside, is the vanilla weapon's.
                foreach (var any in r.transform.parent.GetComponentsInChildren<Renderer>())
                    if (any != r && !(any is ParticleSystemRenderer) && any.enabled
                        && any.gameObject.activeInHierarchy && any.name != "fef_arm_model")
                        vanilla.Add(any.name);
            }
        }
        // Empty when neither hand holds an active armoury model; callers then fail their count
        // check.
        return ours;
    }
}
