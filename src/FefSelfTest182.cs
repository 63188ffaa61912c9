/*
 * Runs an in-game check of the armory items and saves PNG icons and JPG photos into one folder.
 * Run hands a caller the steps from Steps one at a time; each Step gets a label, an action and a
 * number. Locals declared in Steps carry state from one action to a later one: the saved gear, the
 * body found at setup, and each item added in a "hold" step and removed in its "put away" step.
 * The checks run in a fixed order: registration, weapon properties, each weapon, the longsword
 * bar, shields, armour sets, the longbow, the hand crossbow and a full kit, and then the saved
 * gear and time of day are restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

/// <summary>v182, the armory. Every piece registers as its own item with its own
/// model and icon. Armour keeps its armour value and the way it is worn. The
/// weapons hold their 5e properties and damage types. The hand crossbow goes in
/// one hand beside a shield, and it reloads, fires and spends a bolt.
///
/// Every piece is held or worn and photographed on its own, so a wrong icon or
/// a wrong part cannot hide behind the rest of the armour. The kit is put on
/// last, and the player's own gear is put back at the end.</summary>
public static class FefSelfTest182
{
    /// <summary>
    /// Throws an Exception carrying the message when the check is false, so the rest of that step's
    /// action does not run and the label plus message describe the failure.
    /// </summary>
    private static void E(bool ok, string what)
    {
        if (!ok) { throw new Exception(what); }
    }

    /// <summary>
    /// Resolved again on each use, under the BepInEx root as fef-photos/armory; File.WriteAllBytes
    /// overwrites icons of the same name, so a new run replaces the old pictures.
    /// </summary>
    private static string Dir => Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos", "armory");

    /// <summary>
    /// Wraps the Steps sequence in an IEnumerator so it can be driven like a coroutine; each value
    /// passed on is whatever Step returned for that stage.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        foreach (object b in Steps(player, Step, Log))
        {
            yield return b;
        }
    }

    /// <summary>
    /// Actions given to Step are lambdas that close over the locals declared here, so a value set
    /// in one step, such as an added item, is still there for the next step to check or remove.
    /// </summary>
    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // Created before any icon or photo is written; CreateDirectory does nothing when the
        // folder already exists.
        Directory.CreateDirectory(Dir);
        // The player's own equipped items, filled at setup and equipped again in the restore step.
        List<ItemDrop.ItemData> kept = new();
        // The debug time-of-day flag and time are saved so the restore step can put them back;
        // when EnvMan.instance is null, t0 falls back to 0.5 and nothing is written back later.
        bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
        float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
        Transform tf = player.transform;
        // Stays null until the setup step runs GearBody.Of, so Bone falls back until then.
        GearBody body = null;

        // Gives a bone's world position, or, when no body or no such bone is found, a point 1.2 m
        // above the player's feet: a player standing at (0, 0, 0) gets (0, 1.2, 0), so photos
        // still have something to aim at.
        Vector3 Bone(string n)
        {
            if (body == null || body.Bone(n) == null) { return tf.position + Vector3.up * 1.2f; }
            return body.Bone(n).position;
        }

        yield return Step("v182 setup", () =>
        {
            if (EnvMan.instance != null)
            {
                // Holds the time of day at a fixed value from here on, so every photo in the run
                // is taken under the same light.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            // Both hands and the chest, leg, helmet and shoulder slots are checked; Contains stops
            // an item that fills both RightItem and LeftItem from being saved and unequipped
            // twice.
            foreach (ItemDrop.ItemData g in new[] {
                player.RightItem, player.LeftItem,
                player.m_chestItem, player.m_legItem, player.m_helmetItem, player.m_shoulderItem })
            {
                if (g != null && !kept.Contains(g))
                {
                    kept.Add(g);
                    // Unequipping clears hands and body, so each test item is shown alone.
                    player.UnequipItem(g, false);
                }
            }
            // Read after the unequips, on the player's visible equipment.
            body = GearBody.Of(player.m_visEquipment);
        }, 0.6f);

        yield return Step("v182 every item registered, with its own model and icon", () =>
        {
            // The multi-line status is indented by two spaces so it lines up under this step in
            // the log.
            Log("  " + FefArmory.Status().Replace("\n", "\n  "));
            // Any entry in FefArmory.Failed stops the check right here, before any prefab is
            // looked at.
            E(FefArmory.Failed.Count == 0, "failed: " + string.Join(", ", FefArmory.Failed));
            // Problems are gathered rather than thrown one by one, so a single failure message
            // lists every broken item.
            List<string> bad = new();
            foreach (FefArmory.Def d in FefArmory.Defs)
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(d.Prefab);
                if (go == null) { bad.Add(d.Id + " (no prefab)"); continue; }
                ItemDrop.ItemData.SharedData sh = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                // A localized name that still begins with "[" is taken as a token that found no
                // translation.
                if (Localization.instance.Localize(sh.m_name).StartsWith("["))
                {
                    bad.Add(d.Id + " (name not translated: " + sh.m_name + ")");
                }

                if (d.Kind == FefArmory.Kind.Armour)
                {
                    // Armour icons come from FefGear.Icons and are saved as icon_<Id>.png.
                    if (!FefGear.Icons.ContainsKey(d.Id)) { bad.Add(d.Id + " (no icon)"); }
                    else { File.WriteAllBytes(Path.Combine(Dir, "icon_" + d.Id + ".png"), FefGear.Icons[d.Id].texture.EncodeToPNG()); }
                    // A recoloured vanilla piece needs something to wear; every other
                    // piece must not paint vanilla armour on the skin.
                    if (FefArmorySkin.Has(d.Id))
                    {
                        // A recoloured piece passes when any one of three holds: a skinned mesh
                        // under attach_skin, any renderer under attach, or a set armour material.
                        if (!(go.transform.Find("attach_skin")?.GetComponentInChildren<SkinnedMeshRenderer>(true) != null
                                || go.transform.Find("attach")?.GetComponentInChildren<Renderer>(true) != null
                                || sh.m_armorMaterial != null))
                        {
                            bad.Add(d.Id + " (vanilla-skin piece without worn meshes)");
                        }
                    }
                    else if (sh.m_armorMaterial != null)
                    {
                        bad.Add(d.Id + " (still paints vanilla armour on the skin)");
                    }
                    // Armour must match the definition to within 0.01: a definition of 14 passes
                    // with 14.005 and fails with 14.02.
                    if (Mathf.Abs(sh.m_armor - d.Armor) > 0.01f) { bad.Add(d.Id + " (armour " + sh.m_armor + ")"); }
                }
                else
                {
                    Transform a = go.transform.Find("attach");
                    // The model is looked for under attach when that child exists, and otherwise
                    // straight under the prefab root.
                    if ((a != null ? a.Find("fef_arm_model") : go.transform.Find("fef_arm_model")) == null)
                    {
                        bad.Add(d.Id + " (no model)");
                    }
                    if (a != null)
                    {
                        // A Jotunn prefab keeps its original visible as an inactive twin of the
                        // custom model. Only renderers that can draw count, or a bow that
                        // cleanly swapped itself out would be reported as duplicated.
                        foreach (Renderer r in a.GetComponentsInChildren<Renderer>(true))
                        {
                            if (r.name != "fef_arm_model" && r is not ParticleSystemRenderer && r.enabled)
                            {
                                bad.Add(d.Id + " (vanilla " + r.name + " still shows)");
                            }
                        }
                    }
                    // A shield needs one icon per emblem, in the same order as
                    // FefArmoryModels.Emblems; every other kind needs exactly one.
                    int need = d.Kind == FefArmory.Kind.Shield ? FefArmoryModels.Emblems.Length : 1;
                    if (sh.m_icons == null || sh.m_icons.Length != need) { bad.Add(d.Id + " (" + (sh.m_icons?.Length ?? 0) + " icons, want " + need + ")"); }
                    for (int i = 0; i < need; i++)
                    {
                        // Shield icons are keyed by Id plus "#" and the index, so emblem 2 of
                        // RoundShield is "RoundShield#2"; the saved file uses the emblem's name in
                        // place of the index.
                        string key = need > 1 ? d.Id + "#" + i : d.Id;
                        if (!FefArmory.Icons.TryGetValue(key, out Sprite sp) || sp == null) { bad.Add(key + " (no icon)"); continue; }
                        // The Sprite on the item must be the same object as the one in
                        // FefArmory.Icons, not just any icon in that slot.
                        if (sh.m_icons != null && i < sh.m_icons.Length && sh.m_icons[i] != sp) { bad.Add(key + " (icon not on the item)"); }
                        File.WriteAllBytes(Path.Combine(Dir,
                            "icon_" + d.Id + (need > 1 ? "_" + FefArmoryModels.Emblems[i] : "") + ".png"), sp.texture.EncodeToPNG());
                    }
                    // The number of shield styles must equal the number of emblems, so each style
                    // has its own icon.
                    if (d.Kind == FefArmory.Kind.Shield && sh.m_variants != need) { bad.Add(d.Id + " (" + sh.m_variants + " styles)"); }
                }
            }
            // Each plate piece must name its padded counterpart as Base; a missing definition is
            // reported as "missing".
            foreach ((string id, string baseId) in new[] { ("PlateChest", "ArmorPaddedCuirass"), ("PlateLegs", "ArmorPaddedGreaves"), ("PlateHelm", "HelmetPadded") })
            {
                FefArmory.Def d = FefArmory.Get(id);
                if (d == null || d.Base != baseId) { bad.Add(id + " (base " + (d == null ? "missing" : d.Base) + ", want " + baseId + ")"); }
            }
            E(bad.Count == 0, string.Join("; ", bad));
        }, 0.1f);

        yield return Step("v182 5e properties and damage types", () =>
        {
            List<string> bad = new();
            foreach (FefArmory.Def d in FefArmory.Defs.Where(x => x.Kind == FefArmory.Kind.Weapon))
            {
                ItemDrop.ItemData.SharedData sh = Shared(d.Id);
                // The properties are worked out from the item's shared data and skill type, then
                // compared with what the definition declares.
                WProp p = FefWeaponAbility.Props(sh, sh.m_skillType);
                if (p != d.Props) { bad.Add(d.Id + " props " + p + " want " + d.Props); }
                // A weapon without properties is logged with "-"; damage is rounded to whole
                // numbers only for the log.
                Log("  " + d.Id + ": " + sh.m_skillType + ", " + (FefWeaponAbility.PropNames(p).Length > 0 ? FefWeaponAbility.PropNames(p) : "-")
                    + "; slash " + sh.m_damages.m_slash.ToString("0") + " pierce " + sh.m_damages.m_pierce.ToString("0") + " blunt " + sh.m_damages.m_blunt.ToString("0"));
            }
            HitData.DamageTypes rapier = Shared("Rapier").m_damages;
            // Written as !(x > 0f) so that a NaN damage counts as failing too; slash must be
            // exactly zero for the rapier to count as piercing.
            if (!(rapier.m_pierce > 0f) || rapier.m_slash != 0f) { bad.Add("the rapier doesn't pierce"); }
            HitData.DamageTypes staff = Shared("Quarterstaff").m_damages;
            if (!(staff.m_blunt > 0f) || staff.m_pierce != 0f) { bad.Add("the quarterstaff doesn't bludgeon"); }
            HitData.DamageTypes glaive = Shared("Glaive").m_damages;
            if (!(glaive.m_slash > 0f) || glaive.m_pierce != 0f) { bad.Add("the glaive doesn't slash"); }
            // Both checks use the Polearms skill, so only the properties decide the monk result:
            // the quarterstaff must qualify and the glaive must not.
            E(FefWeaponAbility.MonkWeapon(FefWeaponAbility.Props(Shared("Quarterstaff"), Skills.SkillType.Polearms), Skills.SkillType.Polearms), "the quarterstaff isn't a monk weapon");
            E(!FefWeaponAbility.MonkWeapon(FefWeaponAbility.Props(Shared("Glaive"), Skills.SkillType.Polearms), Skills.SkillType.Polearms), "the glaive is a monk weapon");
            E(bad.Count == 0, string.Join("; ", bad));
        }, 0.1f);

        // ToList takes a snapshot of the weapon definitions; each pass declares its own item, so
        // the hold, check and put-away actions of one weapon share that weapon alone.
        foreach (FefArmory.Def d in FefArmory.Defs.Where(x => x.Kind == FefArmory.Kind.Weapon).ToList())
        {
            ItemDrop.ItemData item = null;
            yield return Step("v182 hold " + d.Id, () =>
            {
                item = player.GetInventory().AddItem(d.Prefab, 1, 1, 0, 0L, "", false);
                E(item != null, "couldn't add " + d.Prefab);
                E(player.EquipItem(item, false), "couldn't take it in hand");
            }, 2.2f);

            yield return Step("v182 check " + d.Id, () =>
            {
                List<string> vanilla;
                // Returns the active armory models in either hand and fills vanilla with any other
                // renderer still drawn beside them.
                List<MeshRenderer> model = InHand(player, out vanilla);
                E(model.Count >= 1, "no armory model in the hands");
                E(vanilla.Count == 0, "vanilla parts still show: " + string.Join(", ", vanilla));
                // Size, hand and photos are all taken from the first model found.
                MeshRenderer shown = model[0];
                Bounds b = shown.bounds;
                // A model under the right-hand bone is logged as right; anything else counts as
                // the left hand.
                Log("  " + d.Id + ": in the " + (shown.transform.IsChildOf(player.m_visEquipment.m_rightHand) ? "right" : "left")
                    + " hand, " + b.size.magnitude.ToString("0.00") + " m across");
                Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
                Vector3 target = Bone("Spine1");
                // The body photo is aimed just above Spine1, from 2.6 m ahead, 1.3 m to the right
                // and 0.3 m up.
                FefSelfTest180.Shot(d.Id + "_body.jpg", target + fwd * 2.6f + right * 1.3f + up * 0.3f, target + up * 0.1f, 42f, 720, Dir);
                Vector3 c = b.center;
                // Camera distance grows with the weapon: the diagonal of its bounds is clamped to
                // 0.6–2.4, so a 0.3 m dagger uses 0.6 and the camera sits 0.54 m ahead, 0.42 m
                // right and 0.12 m up from its centre.
                FefSelfTest180.Shot(d.Id + "_close.jpg", c + (fwd * 0.9f + right * 0.7f + up * 0.2f) * Mathf.Clamp(b.size.magnitude, 0.6f, 2.4f), c, 34f, 720, Dir);
                // The business end, which is what tells the rapier, the glaive and
                // the falx apart at game distance.
                Vector3 tip = shown.transform.TransformPoint(new Vector3(0f, shown.GetComponent<MeshFilter>().sharedMesh.bounds.max.y * 0.9f, 0f));
                // The tip is taken at 90% of the mesh's local top along its own Y axis and turned
                // into a world point, so the photo follows the blade however the hand holds it.
                FefSelfTest180.Shot(d.Id + "_tip.jpg", tip + (fwd * 0.55f + right * 0.45f + up * 0.25f), tip, 34f, 720, Dir);
            }, 0.2f);

            // Skipped when the hold step failed before an item was added.
            yield return Step("v182 put away " + d.Id, () => { if (item != null) { player.UnequipItem(item, false); player.GetInventory().RemoveItem(item); } }, 0.4f);
        }

        // Declared outside the steps so the hold step can set it and the put-away step can remove
        // it.
        ItemDrop.ItemData lsb = null;
        yield return Step("v182 longsword bar: registered, one object per part", () =>
        {
            Log("  " + FefLongswordBar.Status + "; " + FefLongswordBar.FitInfo + "; model " + FefLongswordBar.GenStatus);
            // Only a status beginning with "loaded" counts as the generated model being in use.
            E(FefLongswordBar.GenStatus.StartsWith("loaded"), "generated hero model not used: " + FefLongswordBar.GenStatus);
            GameObject go = ObjectDB.instance.GetItemPrefab("FefLongswordBar");
            E(go != null, "no prefab FefLongswordBar (" + FefLongswordBar.Status + ")");
            Transform attach = go.transform.Find("attach/fef_arm_model");
            E(attach != null, "no attach/fef_arm_model");
            // Each name in FefLongswordBar.Parts must be a child FefLSB_<part> with a mesh of at
            // least one vertex and no empty material slot.
            foreach (string part in FefLongswordBar.Parts)
            {
                Transform b = attach.Find("FefLSB_" + part);
                E(b != null, "no part " + part);
                MeshRenderer mr = b.GetComponent<MeshRenderer>();
                MeshFilter mf = b.GetComponent<MeshFilter>();
                E(mr != null && mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0, part + " has no mesh");
                E(mr.sharedMaterials.Length > 0 && mr.sharedMaterials.All(x => x != null), part + " has no material");
            }
            // The vanilla longsword is shown otherwise, and it would lie along the
            // arm over the blade.
            foreach (Renderer r in go.transform.Find("attach").GetComponentsInChildren<Renderer>(true))
            {
                // Inactive renderers are included in the search; any that is enabled must be one
                // of the FefLSB_ parts.
                E(!r.enabled || r.name.StartsWith("FefLSB_"), "vanilla " + r.name + " still shows");
            }
            ItemDrop.ItemData.SharedData sh = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            E(!Localization.instance.Localize(sh.m_name).StartsWith("["), "name not translated: " + sh.m_name);
        }, 0.1f);

        yield return Step("v182 longsword bar: hold it", () =>
        {
            lsb = player.GetInventory().AddItem("FefLongswordBar", 1, 1, 0, 0L, "", false);
            E(lsb != null, "couldn't add FefLongswordBar");
            E(player.EquipItem(lsb, false), "couldn't take it in hand");
        }, 2.2f);

        yield return Step("v182 longsword bar: in the right hand at real size", () =>
        {
            Transform rh = player.m_visEquipment.m_rightHand;
            // Only the right hand is searched, since the bar is expected there.
            MeshRenderer blade = rh.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(r => r.name == "FefLSB_Blade" && r.gameObject.activeInHierarchy);
            E(blade != null, "no blade in the right hand");
            // First throws when no grip is found, which ends the step just as a failed check
            // would.
            MeshRenderer grip = rh.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "FefLSB_Grip");
            // The size is the diagonal of the blade's world bounds, so it has to fall between 0.7
            // and 1.1 m.
            float length = blade.bounds.size.magnitude;
            // The grip's centre has to lie within 12 cm of the hand bone to count as held in the
            // fist.
            float gripAt = Vector3.Distance(grip.bounds.center, rh.position);
            Log("  blade " + length.ToString("0.00") + " m across, grip centre " + gripAt.ToString("0.000") + " m from the hand bone");
            E(length > 0.7f && length < 1.1f, "blade size " + length.ToString("0.00"));
            E(gripAt < 0.12f, "the grip is not in the fist (" + gripAt.ToString("0.000") + " m)");
            Vector3 fwd = tf.forward, right = tf.right;
            Vector3 target = Bone("Spine1");
            FefSelfTest180.Shot("LongswordBar_body.jpg", target + fwd * 2.6f + right * 1.3f + Vector3.up * 0.3f, target + Vector3.up * 0.1f, 42f, 720, Dir);
        }, 0.2f);
        yield return Step("v182 longsword bar: put away", () => { if (lsb != null) { player.UnequipItem(lsb, false); player.GetInventory().RemoveItem(lsb); } }, 0.4f);

        foreach (FefArmory.Def d in FefArmory.Defs.Where(x => x.Kind == FefArmory.Kind.Shield).ToList())
        {
            // Styles 0, 1 and 4 are tried, which needs FefArmoryModels.Emblems to hold at least
            // five names.
            foreach (int v in new[] { 0, 1, 4 })
            {
                ItemDrop.ItemData item = null;
                yield return Step("v182 hold " + d.Id + " " + FefArmoryModels.Emblems[v], () =>
                {
                    item = player.GetInventory().AddItem(d.Prefab, 1, 1, v, 0L, "", false);
                    E(item != null, "couldn't add " + d.Prefab);
                    // The style is set on the item as well as passed to AddItem, so the equipped
                    // shield carries style v.
                    item.m_variant = v;
                    E(player.EquipItem(item, false), "couldn't take it up");
                }, 2.2f);

                yield return Step("v182 check " + d.Id + " " + FefArmoryModels.Emblems[v], () =>
                {
                    List<string> vanilla;
                    List<MeshRenderer> model = InHand(player, out vanilla);
                    E(model.Count >= 1, "no shield model on the arm");
                    E(vanilla.Count == 0, "vanilla parts still show: " + string.Join(", ", vanilla));
                    FefShieldFace face = model[0].GetComponent<FefShieldFace>();
                    // The shield's face component must report the same style that was asked for.
                    E(face != null && face.Shown == v, "the emblem shown is " + (face != null ? face.Shown.ToString() : "none") + ", want " + v);
                    Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
                    Vector3 target = model[0].bounds.center;
                    // Shields are photographed from in front and to the left, the side they are
                    // carried on.
                    FefSelfTest180.Shot(d.Id + "_" + FefArmoryModels.Emblems[v] + ".jpg", target + fwd * 1.6f - right * 0.9f + up * 0.2f,
                        target, 36f, 720, Dir);
                    // One body photo per shield, taken only with the first style.
                    if (v == 0)
                    {
                        Vector3 b = Bone("Spine1");
                        FefSelfTest180.Shot(d.Id + "_body.jpg", b + fwd * 2.6f - right * 1.2f + up * 0.3f, b + up * 0.1f, 42f, 720, Dir);
                    }
                }, 0.2f);

                yield return Step("v182 put down " + d.Id + " " + FefArmoryModels.Emblems[v], () =>
                {
                    if (item != null) { player.UnequipItem(item, false); player.GetInventory().RemoveItem(item); }
                }, 0.4f);
            }
        }

        // Held for the whole armour-set loop and disposed of straight after it.
        IDisposable shownArmour = FefArmourHideTest.Shown();
        foreach (string set in FefArmoryModels.Sets)
        {
            // Each set gets its own list, shared by its wear, check and take-off steps.
            List<ItemDrop.ItemData> items = new();
            yield return Step("v182 wear " + set, () =>
            {
                foreach (string part in new[] { "Chest", "Legs", "Helm" })
                {
                    // For a set s the items are FEF_ARM_ plus s plus Chest, Legs or Helm, and all
                    // three are worn together.
                    ItemDrop.ItemData it = player.GetInventory().AddItem("FEF_ARM_" + set + part, 1, 1, 0, 0L, "", false);
                    E(it != null, "couldn't add " + set + part);
                    E(player.EquipItem(it, false), "couldn't put on " + set + part);
                    items.Add(it);
                }
            }, 1.6f);

            yield return Step("v182 check " + set, () =>
            {
                List<string> bad = new();
                foreach (string part in new[] { "Chest", "Legs", "Helm" })
                {
                    // Recoloured pieces are checked by what is drawn on the body; all others by
                    // their FefGearWear copy.
                    if (FefArmorySkin.Has(set + part))
                    {
                        string prefix = "fef_skin_" + set + part + "_";
                        List<string> hitNames = new();
                        List<string> dirts = FefArmorySkin.WornSkinHits(player, set + part, hitNames);
                        Log("  " + set + part + ": " + dirts.Count + " worn skin hits (" + string.Join(", ", dirts) + ")");
                        // Renderer and material names are logged whenever nothing matched, and
                        // always for StuddedLeather and ChainShirt.
                        if (dirts.Count == 0 || set == "StuddedLeather" || set == "ChainShirt")
                        {
                            // Dump every renderer and material name under the part.
                            foreach (string n in hitNames)
                            {
                                Log("    renderer/material " + n);
                            }
                        }
                        // A recoloured piece fails only when nothing worn carries the prefix in a
                        // material or texture name.
                        if (dirts.Count == 0) { bad.Add(set + part + ": recoloured vanilla piece but nothing worn carries a material or texture named " + prefix + "*"); }
                    }
                    else
                    {
                        List<FefGearWear> copies = player.GetComponentsInChildren<FefGearWear>()
                            .Where(x => x.ItemId == set + part).ToList();
                        // Exactly one worn copy per item is allowed; none or a duplicate are both
                        // reported.
                        if (copies.Count != 1) { bad.Add(set + part + ": " + copies.Count + " worn copies"); continue; }
                        // A copy that reports a problem, or that built no pieces, is reported with
                        // both values.
                        if (copies[0].Problem != null || copies[0].Pieces == 0)
                        {
                            bad.Add(set + part + ": " + copies[0].Pieces + " pieces, " + copies[0].Problem);
                            continue;
                        }
                        // bumpy counts materials that have a normal-map slot, maps those with a
                        // texture in it; 3 and 0 fails, 3 and 1 passes, and 0 slots passes.
                        int maps = 0, bumpy = 0;
                        foreach (Renderer r in copies[0].GetComponentsInChildren<Renderer>())
                        {
                            foreach (Material mat in r.sharedMaterials)
                            {
                                if (mat != null && mat.HasProperty("_BumpMap"))
                                {
                                    bumpy++;
                                    if (mat.GetTexture("_BumpMap") != null) { maps++; }
                                }
                            }
                        }
                        Log("  " + set + part + ": " + copies[0].Pieces + " pieces, " + maps + "/" + bumpy + " materials with a normal map");
                        if (bumpy > 0 && maps == 0) { bad.Add(set + part + ": no normal maps"); }
                    }
                }
                Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
                Vector3 target = Bone("Spine");
                FefSelfTest180.Shot(set + "_front.jpg", target + fwd * 2.5f + right * 0.9f + up * 0.25f, target, 42f, 720, Dir);
                FefSelfTest180.Shot(set + "_back.jpg", target - fwd * 2.5f + right * 0.9f + up * 0.35f, target, 42f, 720, Dir);
                FefSelfTest180.Shot(set + "_side.jpg", target + right * 2.5f + up * 0.25f, target, 42f, 720, Dir);
                // The head photo aims 8 cm above the Head bone, from close range with a narrower
                // angle.
                Vector3 head = Bone("Head") + up * 0.08f;
                FefSelfTest180.Shot(set + "_head.jpg", head + fwd * 0.75f + right * 0.35f, head, 32f, 640, Dir);
                E(bad.Count == 0, string.Join("; ", bad));
            }, 0.2f);

            yield return Step("v182 take off " + set, () =>
            {
                // Only the items this set's wear step added are removed.
                foreach (ItemDrop.ItemData it in items)
                {
                    player.UnequipItem(it, false);
                    player.GetInventory().RemoveItem(it);
                }
            }, 0.5f);
        }
        shownArmour.Dispose();

        ItemDrop.ItemData bow = null;
        yield return Step("v182 longbow: draw it", () =>
        {
            bow = player.GetInventory().AddItem("FEF_ARM_Longbow", 1, 1, 0, 0L, "", false);
            E(bow != null && player.EquipItem(bow, false), "couldn't take up the longbow");
        }, 2.2f);

        yield return Step("v182 longbow: the string pulls back", () =>
        {
            // The longbow is looked for in the left hand.
            FefBowFlex f = player.m_visEquipment.m_leftHand.GetComponentInChildren<FefBowFlex>();
            E(f != null, "no FefBowFlex on the held longbow");
            // A string with no vertices found could not be pulled back, so the draw test would
            // show nothing.
            E(f.StringVerts > 0, "the string wasn't found in the mesh");
            MeshRenderer r = f.GetComponent<MeshRenderer>();
            Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
            FefSelfTest180.Shot("Longbow_rest.jpg", r.bounds.center + fwd * 1.1f + right * 0.9f + up * 0.2f, r.bounds.center, 40f, 720, Dir);
            // Set after the rest photo; the next step expects the bow to be nearly fully drawn.
            f.Forced = 1f;
        }, 0.3f);

        yield return Step("v182 longbow: fully drawn", () =>
        {
            FefBowFlex f = player.m_visEquipment.m_leftHand.GetComponentInChildren<FefBowFlex>();
            E(f.Shown > 0.95f, "drawn to " + f.Shown);
            MeshRenderer r = f.GetComponent<MeshRenderer>();
            Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
            FefSelfTest180.Shot("Longbow_drawn.jpg", r.bounds.center + fwd * 1.1f + right * 0.9f + up * 0.2f, r.bounds.center, 40f, 720, Dir);
            // Set after the drawn photo; the next step expects the draw to have fallen back below
            // 0.05.
            f.Forced = -1f;
            Log("  longbow: " + f.StringVerts + " string vertices, bent " + f.Bends + " times");
        }, 0.3f);

        yield return Step("v182 longbow: released", () =>
        {
            FefBowFlex f = player.m_visEquipment.m_leftHand.GetComponentInChildren<FefBowFlex>();
            E(f.Shown < 0.05f, "still drawn to " + f.Shown + " with nobody drawing it");
            player.UnequipItem(bow, false);
            player.GetInventory().RemoveItem(bow);
        }, 0.4f);

        // Shared by the crossbow steps; bolts is also used to count the stack by name.
        ItemDrop.ItemData hcb = null, hshield = null, bolts = null;
        yield return Step("v182 hand crossbow: in the right hand, a shield in the left", () =>
        {
            ItemDrop.ItemData.SharedData sh = Shared("HandCrossbow");
            // A one-handed item type is what lets the shield go in the other hand.
            E(sh.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon, "item type " + sh.m_itemType);
            E(sh.m_attack.m_attackAnimation != "crossbow_fire", "still the crossbow animation");
            Log("  hand crossbow: fires with '" + sh.m_attack.m_attackAnimation
                + "', reloads with '" + sh.m_attack.m_reloadAnimation + "' in " + sh.m_attack.m_reloadTime.ToString("0.0")
                + " s, origin '" + sh.m_attack.m_attackOriginJoint + "'");
            // Ten iron bolts are added so there is ammunition to load and fire.
            bolts = player.GetInventory().AddItem("BoltIron", 10, 1, 0, 0L, "", false);
            E(bolts != null, "couldn't add iron bolts");
            hcb = player.GetInventory().AddItem("FEF_ARM_HandCrossbow", 1, 1, 0, 0L, "", false);
            // The shield gets style 2, both through AddItem and on m_variant below.
            hshield = player.GetInventory().AddItem("FEF_ARM_RoundShield", 1, 1, 2, 0L, "", false);
            E(hcb != null && hshield != null, "couldn't add them");
            hshield.m_variant = 2;
            E(player.EquipItem(hcb, false), "couldn't take up the hand crossbow");
            E(player.EquipItem(hshield, false), "couldn't take up the shield beside it");
        }, 4f);

        int boltsBefore = 0;
        yield return Step("v182 hand crossbow: loaded, then fire", () =>
        {
            E(player.RightItem == hcb, "the hand crossbow isn't in the right hand");
            E(player.LeftItem == hshield, "the shield isn't in the left hand");
            // The crossbow must be loaded before any attack starts.
            E(player.IsWeaponLoaded(), "it didn't reload");
            FefBowFlex f = player.m_visEquipment.m_rightHand.GetComponentInChildren<FefBowFlex>();
            // The held model's draw has to be above 0.9, so that the loaded state shows on the
            // weapon as well as in the inventory.
            E(f != null && f.Shown > 0.9f, "the held model doesn't show it loaded (" + (f != null ? f.Shown.ToString("0.00") : "no flex") + ")");
            MeshRenderer r = f.GetComponent<MeshRenderer>();
            Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
            FefSelfTest180.Shot("HandCrossbow_loaded.jpg", r.bounds.center + fwd * 0.7f + right * 0.6f + up * 0.15f, r.bounds.center, 36f, 720, Dir);
            Vector3 target = Bone("Spine1");
            FefSelfTest180.Shot("HandCrossbow_shield.jpg", target + fwd * 2.4f + right * 1.1f + up * 0.3f, target, 42f, 720, Dir);
            // Counted just before the attack, by shared name, so bolts the player already had are
            // counted too.
            boltsBefore = player.GetInventory().CountItems(bolts.m_shared.m_name);
            player.StartAttack(null, false);
        }, 0.35f);

        yield return Step("v182 hand crossbow: mid-shot", () =>
        {
            Vector3 target = Bone("Spine1");
            Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
            FefSelfTest180.Shot("HandCrossbow_firing.jpg", target + fwd * 2.2f + right * 1.4f + up * 0.3f, target, 42f, 720, Dir);
        }, 1.2f);

        yield return Step("v182 hand crossbow: a bolt left, empty until reloaded", () =>
        {
            int after = player.GetInventory().CountItems(bolts.m_shared.m_name);
            Log("  bolts " + boltsBefore + " -> " + after + ", loaded " + player.IsWeaponLoaded());
            // Firing has to spend exactly one bolt: 10 before means 9 after.
            E(after == boltsBefore - 1, "bolts " + boltsBefore + " -> " + after);
        }, 0.1f);

        yield return Step("v182 hand crossbow: put away", () =>
        {
            foreach (ItemDrop.ItemData it in new[] { hcb, hshield })
            {
                if (it != null) { player.UnequipItem(it, false); player.GetInventory().RemoveItem(it); }
            }
            // ContainsItem guards against removing a bolt stack that is no longer in the
            // inventory.
            if (bolts != null && player.GetInventory().ContainsItem(bolts)) { player.GetInventory().RemoveItem(bolts); }
        }, 0.5f);

        List<ItemDrop.ItemData> kit = new();
        yield return Step("v182 a knight's kit", () =>
        {
            // Each piece is given with its style; only the heater shield uses style 1.
            foreach ((string id, int variant) in new[] { ("PlateChest", 0), ("PlateLegs", 0), ("PlateHelm", 0), ("Warhammer", 0), ("HeaterShield", 1) })
            {
                ItemDrop.ItemData it = player.GetInventory().AddItem("FEF_ARM_" + id, 1, 1, variant, 0L, "", false);
                // Items that could not be added are skipped, and the result of EquipItem is not
                // checked, so this step does not fail over a missing piece.
                if (it != null) { it.m_variant = variant; player.EquipItem(it, false); kit.Add(it); }
            }
        }, 1.8f);

        yield return Step("v182 photo the kit", () =>
        {
            Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
            Vector3 target = Bone("Spine");
            // The kit photos are bigger than the rest, and the back view is taken from the left
            // rather than the right.
            FefSelfTest180.Shot("kit_front.jpg", target + fwd * 2.7f + right * 1.1f + up * 0.3f, target, 42f, 900, Dir);
            FefSelfTest180.Shot("kit_back.jpg", target - fwd * 2.7f - right * 1.1f + up * 0.4f, target, 42f, 900, Dir);
        }, 0.2f);

        yield return Step("v182 restore", () =>
        {
            // The kit comes off first, so the saved gear can go back into the freed slots.
            foreach (ItemDrop.ItemData it in kit)
            {
                player.UnequipItem(it, false);
                player.GetInventory().RemoveItem(it);
            }
            foreach (ItemDrop.ItemData it in kept)
            {
                // Saved items are equipped again only while they are still in the inventory.
                if (player.GetInventory().ContainsItem(it)) { player.EquipItem(it, false); }
            }
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = dbg0;
                EnvMan.instance.m_debugTime = t0;
            }
            Log("  photos and icons in " + Dir);
        }, 1f);
    }

    /// <summary>
    /// Builds the prefab name by putting FEF_ARM_ before the id; the null-conditional calls return
    /// null when there is no prefab or no ItemDrop.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Shared(string id) =>
        ObjectDB.instance.GetItemPrefab("FEF_ARM_" + id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;

    // --- enumeration over hands --------------------------------------------

    private static List<MeshRenderer> InHand(Player p, out List<string> vanilla)
    {
        // Searches both hand bones, skipping a missing one, and returns an empty list when no
        // model is held.
        vanilla = new List<string>();
        List<MeshRenderer> model = new();
        foreach (Transform t in new[] { p.m_visEquipment.m_rightHand, p.m_visEquipment.m_leftHand })
        {
            if (t == null) { continue; }
            foreach (MeshRenderer mr in t.GetComponentsInChildren<MeshRenderer>())
            {
                // Only active renderers named fef_arm_model count as armory models.
                if (mr.name != "fef_arm_model" || !mr.gameObject.activeInHierarchy) { continue; }
                model.Add(mr);
                // Siblings of the model, and their children, are searched; any other active,
                // enabled renderer that is not a particle system is reported by name as vanilla.
                foreach (Renderer r in mr.transform.parent.GetComponentsInChildren<Renderer>())
                {
                    if (r != mr && r is not ParticleSystemRenderer && r.enabled && r.gameObject.activeInHierarchy
                        && r.name != "fef_arm_model")
                    {
                        vanilla.Add(r.name);
                    }
                }
            }
        }
        return model;
    }
}
