/*
 * Runs a self-test of every gear id in FefGearModels.Slots as a chain of named steps, each handed
 * to the caller's Step function along with a number. It checks prefabs, worn copies and icons,
 * then wears each item, checks it and photographs it. It then tests the Bag of Holding, weapon
 * ability modifiers, the Ioun stone of Strength and the dropped models, and restores the wearer.
 * Lambdas share captured locals such as body, keep, race0, hadBag and dropped, so the steps rely
 * on their yield order: the skeleton is read before wear checks, and the final step puts back what
 * "clear the slots" removed. Shot renders a temporary camera to a JPEG for every photo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static FairyRace.FefLoc;
namespace FairyRace
{
    /// <summary>Checks every magic item's dropped model, worn copy and icon, the Footwear boots, worn pieces staying on their bones, the Bag of Holding at the hip, weapon abilities and the Ioun stone of Strength, and photographs each item.</summary>
    public static class FefSelfTest180
    {
        /// <summary>
        /// Steps have no return value, so a false condition fails a step by throwing with the given
        /// message.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) { throw new Exception(what); } }
        /// <summary>Preview prefab for what the pass serves: the four crafted items have their own ids.</summary>
        public static string PrefabOf(string id) => id == "BootsStriding" ? "FEF_BootsOfStriding" : id == "CloakElvenkind" ? "FEF_CloakOfElvenkind" : id == "RingFeatherFalling" ? "FEF_RingOfFeatherFalling" : id == "BagOfHolding" ? "FEF_BagOfHolding" : !FefArmory.IsArmoryId(id) ? "FEF_SRD_" + id : "FEF_ARM_" + id;


        /// <summary>
        /// Icons and photos land in fef-photos/gear under the BepInEx root. The path is rebuilt on
        /// every access, and Steps creates the folder before anything is written.
        /// </summary>
        static string Dir => System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "gear");

        /// <summary>
        /// Renders one square frame from a throwaway camera at eye, aimed at target, and saves it
        /// as a JPEG at quality 88 in dir, or in Dir when dir is null. The saved path is then
        /// passed to FefPhotoArchive.Keep.
        /// </summary>
        public static void Shot(string file, Vector3 eye, Vector3 target, float fov = 32f, int size = 720, string dir = null, Vector3? upHint = null)
        {
            var main = Utils.GetMainCamera();
            var go = new GameObject("fef_gear_cam");
            RenderTexture rt = null;
            try
            {
                var cam = go.AddComponent<Camera>();
                // Copying the main camera keeps the game's rendering settings in the shot. With no
                // main camera, the new camera keeps Unity's defaults.
                if (main != null) { cam.CopyFrom(main); }
                cam.transform.position = eye;
                // upHint, when given, replaces world up as the roll reference for the look
                // direction.
                cam.transform.rotation = Quaternion.LookRotation(target - eye, upHint.HasValue ? upHint.GetValueOrDefault() : Vector3.up);
                cam.fieldOfView = fov;
                // A 2 cm near plane lets close shots, such as the ring views taken about 0.3 m
                // away, show the model instead of clipping it.
                cam.nearClipPlane = 0.02f;
                // A 24-bit depth buffer so the scene depth-sorts correctly in the off-screen
                // render.
                rt = new RenderTexture(size, size, 24);
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels copies from whatever RenderTexture is active, so rt is made active
                // for the copy and the previous target is restored afterwards.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(size, size, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                // The camera is detached from rt before the finally block releases it.
                cam.targetTexture = null;
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir ?? Dir, file), tex.EncodeToJPG(88));
                FefPhotoArchive.Keep(System.IO.Path.Combine(dir ?? Dir, file));
                UnityEngine.Object.Destroy(tex);
            }
            finally
            {
                // The finally releases the render texture and destroys the camera object even when
                // rendering or writing the file throws, so a failed shot leaves no extra camera in
                // the scene.
                if (rt != null) { rt.Release(); }
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Exposes Steps as an IEnumerator for a coroutine, passing through each value that Step
        /// returns.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log))
            {
                yield return b;
            }
        }

        /// <summary>
        /// Nothing here runs until it is enumerated. Each yield hands one labelled lambda to Step,
        /// and later lambdas read values that earlier ones assign, such as body, item and bag.
        /// </summary>
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            System.IO.Directory.CreateDirectory(Dir);
            // The order of this snapshot sets the order of the wear steps and each item's place in
            // the dropped-model grid.
            var ids = FefGearModels.Slots.Keys.ToList();
            // The debug time-of-day flag and time are saved so the last step can put them back.
            // Without an EnvMan, t0 falls back to 0.5.
            var dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            var t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            yield return Step("v180 every item has its own model, worn copy and icon", () =>
            {
                if (EnvMan.instance != null)
                {
                    // Pins the time of day to one fixed value so every photo in the run is lit the
                    // same way.
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                }
                Log("  " + FefGear.Applied.Count + " items with models, " + FefGear.Icons.Count + "/" + FefGear.IconsQueued + " icons rendered" + (FefGear.Failed.Count > 0 ? "; failed: " + string.Join(", ", FefGear.Failed.ToArray()) : ""));
                var missing = new List<string>();
                foreach (var id in ids)
                {
                    // An id whose prefab can't be found is recorded, and its remaining checks are
                    // skipped.
                    var prefab = ObjectDB.instance.GetItemPrefab(PrefabOf(id));
                    if (prefab == null)
                    {
                        missing.Add(id + " (no prefab " + PrefabOf(id) + ")");
                        continue;
                    }
                    // Recoloured vanilla pieces have no model of their own. They are judged later
                    // by their worn skin hits.
                    if (FefArmorySkin.Has(id)) continue;
                    var skin = prefab.transform.Find("attach_skin");
                    var held = FefGearModels.Slots[id] == GearSlot.Held;
                    // Worn items need an attach_skin child carrying FefGearWear. Held items, the
                    // wands and staffs, must have no attach_skin at all.
                    if (!held && (skin == null || skin.GetComponent<FefGearWear>() == null))
                        missing.Add(id + " (no worn copy)");
                    if (held && skin != null)
                        missing.Add(id + " (a wand/staff with a worn copy)");
                    if (prefab.transform.Find("fef_gear_model") == null)
                        missing.Add(id + " (no dropped model)");
                    // Any other child whose name starts with "attach" counts as a fault. For
                    // example, an "attach_back" child is reported, while "attach_skin" is not.
                    foreach (Transform child in prefab.transform)
                        if (child.name.StartsWith("attach") && child.name != "attach_skin")
                            missing.Add(id + " (left-over " + child.name + ")");
                    // The rendered icon must exist and must also be the first entry of the item's
                    // shared icon array.
                    if (!FefGear.Icons.TryGetValue(id, out var icon) || icon == null)
                    {
                        missing.Add(id + " (no icon)");
                    }
                    else
                    {
                        var drop = prefab.GetComponent<ItemDrop>();
                        var icons = drop.m_itemData.m_shared.m_icons;
                        if (icons == null || icons.Length == 0 || icons[0] != icon)
                            missing.Add(id + " (icon not on the item)");
                        // Failing to save an icon PNG is only logged and does not fail the step.
                        try
                        {
                            System.IO.File.WriteAllBytes(System.IO.Path.Combine(Dir, "icon_" + id + ".png"), icon.texture.EncodeToPNG());
                        }
                        catch (Exception ex)
                        {
                            Log("  icon " + id + " not saved: " + ex.Message);
                        }
                    }
                }
                // Problems from every id are collected first and thrown as one message joined by
                // "; ", so a single run reports all bad items.
                E(missing.Count == 0, string.Join("; ", missing.ToArray()));
            }, 0.2f);
            yield return Step("v180 boots are Footwear", () =>
            {
                // Every Feet-slot item must carry the $fef_footwear subtitle token.
                foreach (var id in ids.Where(i => FefGearModels.Slots[i] == GearSlot.Feet))
                {
                    var shared = ObjectDB.instance.GetItemPrefab(PrefabOf(id)).GetComponent<ItemDrop>().m_itemData.m_shared;
                    E(shared.m_subtitle == "$fef_footwear", id + " subtitle is '" + shared.m_subtitle + "'");
                }
                var footwear = Localization.instance.Localize("$fef_footwear");
                // The token passes if it localizes to "Footwear", or to anything that does not
                // start with "[". The check treats a leading "[" as untranslated.
                E(footwear == "Footwear" || !footwear.StartsWith("["), "the Footwear token isn't translated: " + footwear);
                // The tooltip of FEF_SRD_BootsSpeed must show the footwear label and must not show
                // the localized $item_utility label. On failure, the message quotes the first
                // tooltip line containing "orange".
                var tip = Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("FEF_SRD_BootsSpeed").GetComponent<ItemDrop>().m_itemData.GetTooltip(-1));
                E(tip.Contains(footwear) && !tip.Contains(Localization.instance.Localize("$item_utility")), "the boots' tooltip: " + tip.Split('\n').FirstOrDefault(l => l.Contains("orange")));
                Log("  boots' tooltip line: " + footwear);
            }, 0.1f);
            // Assigned by the skeleton step, then read by every check, photo and bag step after
            // it.
            GearBody body = null;
            yield return Step("v180 the test character's skeleton", () =>
            {
                body = GearBody.Of(((Humanoid)player).m_visEquipment);
                Log("  body: " + body.Info);
                // Logs the bind position of a few named bones, and whether each one was found, so
                // a bad skeleton can be diagnosed from the log.
                foreach (var n in new[] { "Hips", "Neck", "Head", "RightHand", "RightHandRing1", "RightFoot", "RightToeBase" })
                    Log("  bind " + n + " " + body.P(n).ToString("F3") + (body.Bone(n) != null ? " (" + body.Bone(n).name + ")" : " (missing)"));
                // A skeleton with fewer than 20 bones fails, and the failure message includes the
                // body info.
                E(body.Bones.Count >= 20, "only " + body.Bones.Count + " bones found: " + body.Info);
            }, 0.1f);
            // Holds the armour pieces taken off here so the last step can put them back on.
            var keep = new List<ItemDrop.ItemData>();
            // The wearer's race is read before the clearing step removes it, so the final step can
            // restore it.
            var race0 = Race.Get(player);
            yield return Step("v180 clear the slots", () =>
            {
                // Clears the race, enlarge/reduce and any visual scale off by more than 0.01, so
                // each item is checked on the plain body.
                if (race0 != null) Race.Set(player, null);
                var traits = ((Component)player).GetComponent<FairyTraits>();
                if (traits != null && (traits.Enlarged || traits.Reduced)) traits.ToggleEnlarge(false);
                var vis = ((Component)player).transform.Find("Visual");
                if (vis != null && Mathf.Abs(vis.localScale.x - 1f) > 0.01f) RaceVisuals.ApplyScale(player, 1f);
                var wasInvisible = FefCond.Has(player, Cond.Invisible);
                if (wasInvisible && traits != null)
                {
                    // Invisibility is cleared by zeroing two private FairyTraits timer fields
                    // through reflection. A field that isn't found is skipped. The log line then
                    // reports the invisible state before and after.
                    foreach (var fieldName in new[] { "_invisibleExpiresAt", "_greaterInvisUntil" })
                    {
                        var field = AccessTools.Field(typeof(FairyTraits), fieldName);
                        if (field != null) field.SetValue(traits, 0f);
                    }
                }
                Log("  wearer: race " + (race0 ?? "none") + " -> none, invisible " + wasInvisible + " -> " + FefCond.Has(player, Cond.Invisible) + ", visual scale " + (vis != null ? vis.localScale.x.ToString("0.00") : "?"));
                // Seven slots are emptied, including the boots slot read through
                // FefBootsSlot.Worn. Empty slots are skipped.
                foreach (var piece in new[] { ((Humanoid)player).m_helmetItem, ((Humanoid)player).m_shoulderItem, ((Humanoid)player).m_utilityItem, ((Humanoid)player).m_trinketItem, FefBootsSlot.Worn(player), ((Humanoid)player).m_chestItem, ((Humanoid)player).m_legItem })
                {
                    if (piece != null)
                    {
                        keep.Add(piece);
                        ((Humanoid)player).UnequipItem(piece, false);
                    }
                }
            }, 0.5f);
            // Each remaining id yields four steps in turn: wear, check, photo and take off.
            foreach (var id in ids)
            {
                ItemDrop.ItemData item;
                // Held items, the pouch and HelmTeleportation are not worn in this loop. The bag
                // has its own steps further down.
                if (FefGearModels.Slots[id] == GearSlot.Held || FefGearModels.Slots[id] == GearSlot.Pouch || id == "HelmTeleportation")
                    continue;
                // item is declared inside the loop, so each id's wear and take-off lambdas share
                // their own variable. It is reset to null so a failed wear leaves nothing to take
                // off.
                item = null;
                yield return Step("v180 wear " + id, () =>
                {
                    item = ((Humanoid)player).GetInventory().AddItem(FefSelfTest180.PrefabOf(id), 1, 1, 0, 0L, "", false, false);
                    E(item != null, "couldn't add " + FefSelfTest180.PrefabOf(id));
                    E(((Humanoid)player).EquipItem(item, false), "couldn't put it on");
                }, FefGearModels.Slots[id] == GearSlot.Back ? 2f : 0.8f);
                yield return Step("v180 check " + id, () =>
                {
                    List<FefGearWear>
                        wear;
                    FefGearWear w;
                    List<string>
                        noted;
                    // A recoloured vanilla piece passes if anything worn carries a fef_skin
                    // material or texture for this id. The remaining checks are skipped for it.
                    if (FefArmorySkin.Has(id))
                    {
                        var skinHits = FefArmorySkin.WornSkinHits(player, id, null);
                        Log("  " + id + ": recoloured vanilla piece, " + skinHits.Count + " worn skin hits");
                        E(skinHits.Count > 0, "recoloured vanilla piece but nothing worn carries a material or texture named fef_skin_" + id + "_*");
                        return;
                    }
                    // Exactly one FefGearWear with this ItemId must be found under the character.
                    wear = ((Component)player)
                        .GetComponentsInChildren<
                            FefGearWear>().Where(x => x.ItemId == id).ToList();
                    E(wear.Count == 1, wear.Count + " worn copies on the character");
                    w = wear[0];
                    // The worn copy must report no Problem and at least one piece.
                    E(w.Problem == null && w.Pieces > 0, "pieces " + w.Pieces + ", problem " + w.Problem);
                    noted = new List<string>();
                    foreach (var f in ((Component)w).GetComponentsInChildren<FefGearFollow>())
                    {
                        // A follower with no bone gets a distance of 99, which exceeds any
                        // tolerance used here.
                        var d = f.Bone !=
                                (UnityEngine.Object)null
                            ? Vector3.Distance(((Component)f).transform.position, f.Bone.position)
                            : 99f;
                        var r = ((Component)f).GetComponent<UnityEngine.Renderer>();
                        // The tolerance is 0.5 × body.K × max(1, the Visual's world x scale). For
                        // example, with K = 1 a scale of 0.8 still allows 0.5 m, while a scale of
                        // 1.6 allows 0.8 m.
                        if (d > 0.5f * body.K
                            * UnityEngine.Mathf.Max(
                                1f, ((UnityEngine.Object)((Component)player).transform.Find("Visual")
                                     != (UnityEngine.Object)null
                                    ? ((Component)player).transform.Find("Visual").lossyScale.x : 1f)))
                            noted.Add(((UnityEngine.Object)f)
                                      .name + " " +
                                      d.ToString("0.00") + " m from " +
                                      ((UnityEngine.Object)f.Bone != (UnityEngine.Object)null ? ((UnityEngine.Object)f.Bone).name : "?"));
                        // A missing or disabled renderer is noted. The note records the mesh
                        // vertex count and whether the object is active in the hierarchy.
                        if ((UnityEngine.Object)r == (UnityEngine.Object)null || !((UnityEngine.Renderer)r).enabled)
                            noted.Add(((UnityEngine.Object)f).name + " has no renderer (" +
                                      (r == (Renderer)null
                                          ? "none"
                                          :
                                          "disabled, mesh " +
                                          (!((UnityEngine.Object)((Component)f).GetComponent<MeshFilter>()
                                             ?.sharedMesh !=
                                             (UnityEngine.Object)null)
                                              ? "null"
                                              : ((Component)f).GetComponent<MeshFilter>()
                                                .sharedMesh.vertexCount +
                                                " verts") +
                                          ", active " +
                                          ((Component)f)
                                          .gameObject
                                          .activeInHierarchy) + ")");
                    }
                    // Every Back item except robes must carry FefCapeCloth.
                    if (FefGearModels.Slots[id] == GearSlot.Back && !FefGearCape.IsRobe(id))
                        E(((Component)w)
                          .GetComponent<FefCapeCloth>() !=
                          (UnityEngine.Object)null, "no cloth");
                    if (FefGearModels.Slots[id] == GearSlot.Feet)
                    {
                        // For boots, the ZDO int stored under FefGear.ZBoots must equal the stable
                        // hash of the prefab name. The worn copy's name must also start with
                        // fef_boots_.
                        var boots = ((Character)player).m_nview.GetZDO()
                            .GetInt(FefGear.ZBoots, 0);
                        E(boots == StringExtensionMethods.GetStableHashCode(FefSelfTest180.PrefabOf(id)),
                            "the boots aren't on the character's ZDO (" + boots + ")");
                        E(((UnityEngine.Object)w).name.StartsWith("fef_boots_"), "the boots weren't attached by the Feet slot's visual (" + ((UnityEngine.Object)w).name + ")");
                    }
                    // When anything was noted, the bind-time and live skeleton info, race, model
                    // index and visual scale are logged before the step fails.
                    if (noted.Count > 0) Log("  " + id + ": body " + body.Info + "; live " + GearBody.Of(((Component)player).GetComponent<VisEquipment>()).Info + "; race " + (Race.Get(player) ?? "none") + ", model " + ((Component)player).GetComponent<VisEquipment>().m_modelIndex + ", visual scale " + ((Component)player).transform.Find("Visual").localScale.x.ToString("0.00"));
                    E(noted.Count == 0, string.Join("; ", noted.ToArray()));
                    Log("  " + id + ": " + w.Pieces + " pieces" +
                        (FefGearModels.Slots[id] == GearSlot.Ring
                            ? " - " + FefGearModels.RingInfo
                            : ""));
                }, 0.1f);
                yield return Step("v180 photo " + id, () =>
                {
                    var t = ((Component)player).transform;
                    var fwd = t.forward;
                    var right = t.right;
                    Vector3 up = Vector3.up;
                    // B returns a bone's world position, or a point 1 m above the player when the
                    // bone is missing, so a photo is still taken.
                    Vector3 B(string n) =>
                        body.Bone(n) != (UnityEngine.Object)
                            null
                            ? body.Bone(n).position
                            : t.position + up;
                    // Camera positions are offsets along the player's own forward, right and world
                    // up, so every shot frames the same side of the body whatever way the player
                    // faces.
                    switch (FefGearModels.Slots[id])
                    {
                        case GearSlot
                            .Feet:
                            Vector3 feet = (B("LeftFoot") + B("RightFoot")) * 0.5f + up * 0.05f;
                            Shot(id + "_1.jpg", feet + fwd * 0.8f + right * 0.45f + up * 0.25f, feet, 30f);
                            Shot(id + "_2.jpg", feet + right * 0.9f + up * 0.15f - fwd * 0.1f, feet, 30f);
                            break;
                        case GearSlot
                            .Waist:
                            Vector3 waist = B("Hips");
                            // The waist shots use Shot's default 32° field of view.
                            Shot(id + "_1.jpg", waist + fwd * 0.9f + up * 0.1f, waist);
                            Shot(id + "_2.jpg", waist - fwd * 0.8f + right * 0.5f + up * 0.1f, waist);
                            break;
                        case GearSlot.Hands: case GearSlot.Forearms:
                            Vector3 rh = B("RightHand"); Shot(id + "_1.jpg", rh + right * 0.45f + fwd * 0.25f, rh, 30f);
                            Vector3 lh = B("LeftHand"); Shot(id + "_2.jpg", lh - right * 0.45f + fwd * 0.25f, lh, 30f);
                            break;
                        case GearSlot
                            .Ring:
                            var hand = System
                                .Linq.Enumerable.FirstOrDefault(
                                    System
                                        .Linq
                                        .Enumerable
                                        .SelectMany(
                                            ((Component)player)
                                            .GetComponentsInChildren<
                                                FefGearWear>().Where(w => w.ItemId == id),
                                            w => (IEnumerable<FefGearFollow>)((Component)w)
                                                .GetComponentsInChildren<
                                                    FefGearFollow>()));
                            Vector3 fix = hand != (UnityEngine.Object)null
                                ? ((Component)hand).transform.position
                                : B("RightHandRing1");
                            Shot(id + "_1.jpg", fix + right * 0.3f + fwd * 0.12f, fix, 30f);
                            Shot(id + "_2.jpg", fix + fwd * 0.3f + right * 0.05f, fix, 30f);
                            Vector3 near = B("RightHand");
                            Shot(id + "_3.jpg", near + right * 0.5f + fwd * 0.35f, near, 30f);
                            break;
                        case GearSlot
                            .Neck:
                            Vector3 neck = (B("Neck") + B("Spine2")) * 0.5f;
                            Shot(id + "_1.jpg", neck + fwd * 0.7f, neck, 30f);
                            Shot(id + "_2.jpg", neck + fwd * 0.45f + right * 0.45f, neck, 30f);
                            break;
                        case GearSlot.Head: case GearSlot.Ioun:
                            Vector3 head = B("Head") + up * 0.08f;
                            Shot(id + "_1.jpg", head + fwd * 0.65f + right * 0.2f, head, 30f);
                            Shot(id + "_2.jpg", head + right * 0.6f - fwd * 0.15f, head, 30f);
                            break;
                        // Any other slot is framed from about 2.6 m around the Spine bone with a
                        // wider 40° view, in three shots.
                        default:
                            Vector3 spine = B("Spine");
                            Shot(id + "_1.jpg", spine - fwd * 2.6f + right * 0.6f + up * 0.2f, spine, 40f);
                            Shot(id + "_2.jpg", spine + fwd * 2.6f + up * 0.2f, spine, 40f);
                            Shot(id + "_3.jpg", spine + right * 2.6f + up * 0.2f, spine, 40f);
                            break;
                    }
                }, 0.2f);
                yield return Step("v180 take off " + id, () =>
                {
                    // item stays null if the wear step failed before adding it, and then nothing
                    // is removed.
                    if (item != null)
                    {
                        ((Humanoid)player).UnequipItem(item, false); ((Humanoid)player).GetInventory().RemoveItem(item);
                    }
                }, 0.3f);
            }
            bool hadBag = false;
            ItemDrop.ItemData bag = null;
            yield return Step("v180 the bag of holding: carry it", () =>
            {
                // If the player already carries a bag, none is added here and none is removed
                // later.
                hadBag = FefGearPouchVis.Carries(player);
                if (!hadBag)
                {
                    bag = ((Humanoid)player).GetInventory().AddItem("FEF_BagOfHolding", 1, 1, 0, 0L, "", false, false);
                    E(bag != null, "couldn't add the bag");
                }
            }, 1.6f);
            yield return Step("v180 the bag of holding hangs on the hip", () =>
            {
                // The ZDO int under FefGearPouchVis.ZPouch must equal the stable hash of
                // FEF_BagOfHolding.
                E(((Character)player).m_nview.GetZDO().GetInt(FefGearPouchVis.ZPouch, 0) == StringExtensionMethods.GetStableHashCode("FEF_BagOfHolding"), "the pouch isn't on the character's ZDO");
                var m = System.Linq.Enumerable.FirstOrDefault(((Component)player).GetComponentsInChildren<FefGearWear>(), x => x.ItemId == "BagOfHolding");
                E(m != (UnityEngine.Object)null && m.Pieces > 0, "no pouch drawn" + (m != (UnityEngine.Object)null ? " (" + m.Problem + ")" : ""));
                var f = ((Component)m).GetComponentInChildren<FefGearFollow>();
                var hp = body.Bone("Hips");
                // A missing follower or Hips bone gives 99, which fails the 0.5 × body.K distance
                // check.
                float d = f != (UnityEngine.Object)null && hp != (UnityEngine.Object)null ? Vector3.Distance(((Component)f).transform.position, hp.position) : 99f;
                E(d < 0.5f * body.K, "the pouch is " + d.ToString("0.00") + " m from the hips");
                var t = ((Component)player).transform;
                var c = ((Component)f).transform.position;
                Shot("BagOfHolding_1.jpg", c + t.right * 0.7f + t.forward * 0.25f + UnityEngine.Vector3.up * 0.1f, c, 32f, 720);
                Shot("BagOfHolding_2.jpg", c + t.forward * 0.9f + t.right * 0.3f, c, 34f, 720);
                Log("  pouch " + d.ToString("0.00") + " m from the hips");
            }, 0.3f);
            yield return Step("v180 the bag of holding: put away", () =>
            {
                // Only a bag this test added is removed.
                if (!hadBag && bag != null)
                {
                    ((Humanoid)player).GetInventory().RemoveItem(bag);
                }
            }, 1.6f);
            yield return Step("v180 the pouch goes when the bag does", () =>
            {
                // This is checked only when the test added the bag. After removing it, the pouch
                // hash must read 0.
                if (!hadBag) { E(((Character)player).m_nview.GetZDO().GetInt(FefGearPouchVis.ZPouch, 0) == 0, "the pouch is still on the ZDO"); }
            }, 0.1f);
            yield return Step("v180 weapon abilities", () =>
            {
                var bad = new List<string>();
                // For a Monk, the Club and the flint spear are expected to use the better of STR
                // and DEX.
                var asMonk = PlayerClass.Get(player) == "Monk";
                Judge("KnifeFlint", WProp.Finesse, "best");
                Judge("SwordIron", WProp.Finesse, "best");
                Judge("SledgeStagbreaker", WProp.Heavy, "STR");
                Judge("AtgeirBronze", WProp.Heavy | WProp.Reach, "STR");
                Judge("Battleaxe", WProp.Heavy, "STR");
                Judge("Club", WProp.None, asMonk ? "best" : "STR");
                Judge("SpearFlint", WProp.Thrown, asMonk ? "best" : "STR");
                Judge("Bow", WProp.Ranged, "DEX");
                Judge("CrossbowArbalest", WProp.Heavy | WProp.Ranged, "DEX");
                Judge("StaffFireball", WProp.Arcane, "cast");

                // Checks one weapon prefab. A prefab not found is logged and skipped. Its
                // properties must include every wanted flag, its modifier must match the label,
                // and its tooltip must carry the localized "Uses" line.
                void Judge(string prefab, WProp want, string label)
                {
                    var p = ObjectDB.instance.GetItemPrefab(prefab);
                    if (p == (UnityEngine.Object)null) { Log("  (no " + prefab + ")"); return; }
                    var d = p.GetComponent<ItemDrop>().m_itemData;
                    var props = FefWeaponAbility.Props(d);
                    // Extra flags are allowed, but a missing one is not. For example, wanting
                    // Heavy|Reach when only Heavy is set gives Heavy, which differs from the
                    // wanted value, so the weapon is reported.
                    if ((props & want) != want) bad.Add(prefab + " is " + FefWeaponAbility.PropNames(props) + ", wanted " + FefWeaponAbility.PropNames(want));
                    var mod = FefWeaponAbility.Mod(player, d, d.m_shared.m_skillType, out string name, out _);
                    var str = FifthEd.Mod(player, Abil.STR); var dex = FifthEd.Mod(player, Abil.DEX);
                    // STR or DEX pick that modifier, and "best" takes the larger. For example, STR
                    // +1 and DEX +3 expect 3. "cast" expects the casting ability's modifier for a
                    // caster, and 0 otherwise.
                    var expect = label == "STR" ? str
                        : label == "DEX" ? dex
                        : label == "best" ? Mathf.Max(str, dex)
                        : FefWeaponAbility.IsCaster(player) ? FifthEd.Mod(player, FifthEd.CastingAbility(player)) : 0;
                    if (mod != expect) bad.Add(prefab + " uses " + name + " " + mod + ", expected " + expect);
                    if (!d.GetTooltip(-1).Contains(FefLoc.L("Uses"))) bad.Add(prefab + " tooltip has no ability line");
                    Log("  " + prefab + ": " + FefWeaponAbility.PropNames(props) + " - " + name + " " + (mod >= 0 ? "+" : "") + mod);
                }

                E(bad.Count == 0, string.Join("; ", bad.ToArray()));
            }, 0.1f);
            yield return Step("v180 ioun stone of strength", () =>
            {
                // FefSrdItems.Invalidate is called between each equipment change and the next
                // score read, first after wearing the stone and again after removing it.
                var before = FifthEd.Score(player, Abil.STR);
                var stone = ((Humanoid)player).GetInventory().AddItem(PrefabOf("IounStrength"), 1, 1, 0, 0L, "", false, false);
                E(stone != null && ((Humanoid)player).EquipItem(stone, false), "couldn't wear it");
                FefSrdItems.Invalidate();
                var added = FifthEd.Score(player, Abil.STR);
                ((Humanoid)player).UnequipItem(stone, false); ((Humanoid)player).GetInventory().RemoveItem(stone);
                FefSrdItems.Invalidate();
                // The expected score is max(before, min(20, before + 2)). A score of 15 expects
                // 17, 19 expects 20, and 21 stays 21.
                E(added == Mathf.Max(before, Mathf.Min(20, before + 2)), "STR " + before + " -> " + added);
                Log("  STR " + before + " -> " + added + " with the stone");
            }, 0.3f);
            yield return Step("v180 the boots come off the feet", () =>
            {
                // After every wear loop's take-off step has run, no boots hash may remain on the
                // ZDO and no fef_boots_ object may still be drawn.
                E(((Character)player).m_nview.GetZDO().GetInt(FefGear.ZBoots, 0) == 0, "the boots' hash is still on the ZDO");
                E(!System.Linq.Enumerable.Any(((Component)player).GetComponentsInChildren<FefGearWear>(), w => ((UnityEngine.Object)w).name.StartsWith("fef_boots_")), "boots still drawn");
            }, 0.2f);
            var dropped = new List<GameObject>();
            yield return Step("v180 dropped models", () =>
            {
                var t = ((Component)player).transform;
                // Lays the models out in rows of 8, 0.55 m apart, with the first row 2.2 m ahead.
                // For example, i = 10 is in row 1, at 2.75 m ahead, and column 2, at (2 − 4 + 0.5)
                // × 0.55 = −0.825 m to the right.
                const int cols = 8;
                for (var i = 0; i < ids.Count; i++)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(PrefabOf(ids[i]));
                    var p = t.position + t.forward * (2.2f + i / cols * 0.55f) +
                            t.right * (i % cols - cols / 2f + 0.5f) * 0.55f +
                            Vector3.up * 0.3f;
                    // Each model is turned 180° from the player's heading so it faces back toward
                    // the player.
                    var go = UnityEngine.Object.Instantiate(
                        prefab, p,
                        Quaternion.Euler(0f, t.eulerAngles.y + 180f, 0f));
                    var rb = go.GetComponent<Rigidbody>();
                    // Kinematic bodies keep the models in their grid places for the photo.
                    if (rb != (UnityEngine.Object)null) rb.isKinematic = true;
                    dropped.Add(go);
                }
            }, 1f);
            yield return Step("v180 dropped models photo", () =>
            {
                var t = ((Component)player).transform;
                var mid = t.position + t.forward * 3.4f;
                // One 1024-pixel, 50° view taken from behind and above the player, aimed at a
                // point 3.4 m ahead, covers the whole grid.
                Shot("ground_all.jpg", mid - t.forward * 2.6f + Vector3.up * 2.4f, mid, 50f, 1024);
                foreach (var o in dropped)
                    if ((UnityEngine.Object)o != (UnityEngine.Object)null)
                    {
                        var v = o.GetComponent<ZNetView>();
                        // A model with a valid ZNetView is removed through it. Any other model is
                        // destroyed directly.
                        if (v != (UnityEngine.Object)null && v.IsValid()) v.Destroy();
                        else UnityEngine.Object.Destroy(o);
                    }

                // Kept pieces are re-equipped only if they are still in the inventory.
                foreach (var kept in keep)
                    if (((Humanoid)player).GetInventory().ContainsItem(kept))
                        ((Humanoid)player).EquipItem(kept, false);
                // Restores the time-of-day settings saved before the first step, and then the
                // race.
                if (EnvMan.instance != (UnityEngine.Object)null)
                {
                    EnvMan.instance.m_debugTimeOfDay = dbg0;
                    EnvMan.instance.m_debugTime = t0;
                }

                if (race0 != null) Race.Set(player, race0);
                Log("  photos in " + FefSelfTest180.Dir);
            }, 0.5f);
        }
    }
}
