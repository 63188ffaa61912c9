/*
 * Runs an in-game test of item art as a chain of named steps. Each step's delegate and wait time
 * go to the caller's Step function, and its result is yielded so a coroutine can play the steps in
 * order. The test first checks every id in FefGearModels.Slots for a prefab, worn copy, dropped
 * model and icon. It then clears the player's worn slots and, for each item, wears it, checks it
 * against its bones, photographs it and takes it off. Later steps cover the bag's hip pouch
 * through the ZDO, weapon ability modifiers, the Ioun stone's STR bonus and a ground photo.
 * Captured locals (body, keep, item, bag, dropped) carry state between steps, so the steps only
 * work in yield order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v1.8.0, item art. Each item gets one model, one icon and one worn copy. Every worn piece is checked
    /// against its bone on the test character, and the boots must show as Footwear. The bag of holding
    /// must hang on the hip while it is carried. Also covered: weapon abilities, the Ioun stone of
    /// Strength, a photo of every item worn, and all items dropped on the ground.
    /// </summary>
    public static class FefSelfTest180
    {
        /// <summary>
        /// Turns a false check into an exception carrying the given text, which stops the current
        /// step's delegate at that point.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>The prefab an item id wears out of.</summary>
        public static string PrefabOf(string id)
        {
            // Four ids have hand-named prefabs. Every other id gets a prefix chosen by
            // FefArmory.IsArmoryId, so a non-armory "BootsSpeed" becomes "FEF_SRD_BootsSpeed", the
            // name the footwear step loads directly.
            switch (id)
            {
                case "BootsStriding": return "FEF_BootsOfStriding";
                case "CloakElvenkind": return "FEF_CloakOfElvenkind";
                case "RingFeatherFalling": return "FEF_RingOfFeatherFalling";
                case "BagOfHolding": return "FEF_BagOfHolding";
            }
            return (FefArmory.IsArmoryId(id) ? "FEF_ARM_" : "FEF_SRD_") + id;
        }

        /// <summary>
        /// Wraps Steps so callers get an IEnumerator they can run as a coroutine; each yielded
        /// value is whatever Step returned for that step.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }
        /// <summary>
        /// The gear photo folder sits under the BepInEx root. Steps creates it at the start, but
        /// Shot does not, so a Shot into a missing folder fails on the write.
        /// </summary>
        private static string Dir { get { return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "gear"); } }

        /// <summary>A square render from any point towards a target, saved as a JPEG.</summary>
        public static void Shot(string file, Vector3 eye, Vector3 target, float fov = 32f, int size = 720, string dir = null)
        {
            // When no main camera is found, the new camera keeps Unity's defaults instead of
            // copied settings.
            var src = Utils.GetMainCamera();
            var go = new GameObject("fef_gear_cam");
            RenderTexture rt = null;
            try
            {
                var cam = go.AddComponent<Camera>();
                if (src != null) cam.CopyFrom(src);
                // Position and rotation are set after CopyFrom, so only the copied lens and render
                // settings survive from the source camera.
                go.transform.position = eye;
                go.transform.rotation = Quaternion.LookRotation(target - eye, Vector3.up);
                cam.fieldOfView = fov; cam.nearClipPlane = 0.02f;
                // A square target with a 24-bit depth buffer; size is both width and height.
                rt = new RenderTexture(size, size, 24);
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels reads from whatever render texture is active, so rt must be made
                // active first and the previous one put back afterwards.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(size, size, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                cam.targetTexture = null;
                // JPEG quality is 88. When dir is null, the shot lands in Dir.
                File.WriteAllBytes(Path.Combine(dir ?? Dir, file), tex.EncodeToJPG(88));
                // Texture2D holds native memory that garbage collection does not free, so it is
                // destroyed by hand.
                UnityEngine.Object.Destroy(tex);
            }
            finally
            {
                // The finally block runs even when the render or the write throws, so the render
                // texture and the temporary camera object never outlive the call.
                if (rt != null) rt.Release();
                UnityEngine.Object.Destroy(go);
            }
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            // This id order sets both the order of the per-item steps and each item's place in the
            // ground grid.
            var ids = FefGearModels.Slots.Keys.ToList();
            // The current debug time-of-day settings are saved here so the last step can restore
            // them; t0 falls back to 0.5 when no EnvMan exists.
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

            yield return Step("v180 every item has its own model, worn copy and icon", delegate
            {
                // Forces debug time on at 0.5 for every later photo; nothing restores it until the
                // final step.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                Log("  " + FefGear.Applied.Count + " items with models, " + FefGear.Icons.Count + "/" + FefGear.IconsQueued + " icons rendered" + (FefGear.Failed.Count > 0 ? "; failed: " + string.Join(", ", FefGear.Failed.ToArray()) : ""));
                // Despite its name, noIcon gathers every problem found. The step throws once at
                // the end, listing them all rather than only the first.
                var noIcon = new List<string>();
                foreach (var id in ids)
                {
                    var pf = ObjectDB.instance.GetItemPrefab(PrefabOf(id));
                    // A missing prefab skips the remaining checks for that id, since each of them
                    // reads the prefab.
                    if (pf == null) { noIcon.Add(id + " (no prefab " + PrefabOf(id) + ")"); continue; }
                    var att = pf.transform.Find("attach_skin");
                    // Worn items need an attach_skin child carrying FefGearWear. Held items
                    // (wands, staves) must have no attach_skin at all.
                    if (FefGearModels.Slots[id] != GearSlot.Held && (att == null || att.GetComponent<FefGearWear>() == null))
                        noIcon.Add(id + " (no worn copy)");
                    if (FefGearModels.Slots[id] == GearSlot.Held && att != null)
                        noIcon.Add(id + " (a wand/staff with a worn copy)");
                    if (pf.transform.Find("fef_gear_model") == null) noIcon.Add(id + " (no dropped model)");
                    // Any other child whose name starts with "attach" is reported, so only
                    // attach_skin may remain.
                    foreach (Transform c in pf.transform)
                        if (c.name.StartsWith("attach") && c.name != "attach_skin") noIcon.Add(id + " (left-over " + c.name + ")");
                    Sprite icon;
                    // A missing icon skips the item-icon comparison and the PNG save, since both
                    // need the sprite.
                    if (!FefGear.Icons.TryGetValue(id, out icon) || icon == null) { noIcon.Add(id + " (no icon)"); continue; }
                    var item = pf.GetComponent<ItemDrop>();
                    // The rendered sprite must be the first entry of the item's icon array,
                    // compared by reference.
                    if (item.m_itemData.m_shared.m_icons == null || item.m_itemData.m_shared.m_icons.Length == 0 || item.m_itemData.m_shared.m_icons[0] != icon)
                        noIcon.Add(id + " (icon not on the item)");
                    // A failed save is only logged and does not fail the step; EncodeToPNG throws
                    // on textures that are not readable.
                    try { File.WriteAllBytes(Path.Combine(Dir, "icon_" + id + ".png"), icon.texture.EncodeToPNG()); }
                    catch (Exception ex) { Log("  icon " + id + " not saved: " + ex.Message); }
                }
                E(noIcon.Count == 0, string.Join("; ", noIcon.ToArray()));
            }, 0.2f);

            yield return Step("v180 boots are Footwear", delegate
            {
                // Every Feet-slot item must carry the footwear subtitle token.
                foreach (var id in ids.Where(delegate (string i) { return FefGearModels.Slots[i] == GearSlot.Feet; }))
                {
                    var shared = ObjectDB.instance.GetItemPrefab(PrefabOf(id)).GetComponent<ItemDrop>().m_itemData.m_shared;
                    E(shared.m_subtitle == "$fef_footwear", id + " subtitle is '" + shared.m_subtitle + "'");
                }
                var slotLabel = Localization.instance.Localize("$fef_footwear");
                // Passes when the token resolves to "Footwear", or to any text not starting with
                // "[", which the check treats as an untranslated token.
                E(slotLabel == "Footwear" || !slotLabel.StartsWith("["), "the Footwear token isn't translated: " + slotLabel);
                var boots = ObjectDB.instance.GetItemPrefab("FEF_SRD_BootsSpeed").GetComponent<ItemDrop>().m_itemData;
                var tip = boots.GetTooltip(-1);
                // The localized tooltip must contain the footwear label and must not contain the
                // utility label. On failure, the message quotes the first tooltip line containing
                // "orange", or nothing if there is none.
                E(Localization.instance.Localize(tip).Contains(slotLabel) && !Localization.instance.Localize(tip).Contains(Localization.instance.Localize("$item_utility")),
                    "the boots' tooltip: " + Localization.instance.Localize(tip).Split('\n').FirstOrDefault(delegate (string l) { return l.Contains("orange"); }));
                Log("  boots' tooltip line: " + slotLabel);
            }, 0.1f);

            GearBody body = null;
            yield return Step("v180 the test character's skeleton", delegate
            {
                // body is captured for later steps. The check and photo steps use its bones, and
                // body.K scales their distance limits.
                body = GearBody.Of(player.m_visEquipment);
                Log("  body: " + body.Info);
                foreach (var n in new[] { "Hips", "Neck", "Head", "RightHand", "RightHandRing1", "RightFoot", "RightToeBase" })
                    Log("  bind " + n + " " + body.P(n).ToString("F3") + (body.Bone(n) != null ? " (" + body.Bone(n).name + ")" : " (missing)"));
                // Fewer than 20 bones fails the step; the bind positions logged above help show
                // which skeleton was found.
                E(body.Bones.Count >= 20, "only " + body.Bones.Count + " bones found: " + body.Info);
            }, 0.1f);

            var keep = new List<ItemDrop.ItemData>();
            yield return Step("v180 clear the slots", delegate
            {
                // Snapshots every worn gear item, including boots worn through FefBootsSlot, and
                // takes each off so the test items have free slots. The final step re-equips them.
                foreach (var it in new[] { player.m_helmetItem, player.m_shoulderItem, player.m_utilityItem, player.m_trinketItem, FefBootsSlot.Worn(player), player.m_chestItem, player.m_legItem })
                    if (it != null) { keep.Add(it); player.UnequipItem(it, false); }
            }, 0.5f);

            foreach (var id in ids)
            {
                // Held items are never worn here, and the Pouch item is tested later through the
                // bag of holding.
                if (FefGearModels.Slots[id] == GearSlot.Held || FefGearModels.Slots[id] == GearSlot.Pouch) continue;
                // Declared inside the loop so each id's steps capture their own item; the take-off
                // step then removes exactly what this id's wear step added.
                ItemDrop.ItemData item = null;
                // Back items get 2 s before the check and every other slot gets 0.8 s.
                yield return Step("v180 wear " + id, delegate
                {
                    item = player.GetInventory().AddItem(PrefabOf(id), 1, 1, 0, 0L, "", false, false);
                    E(item != null, "couldn't add " + PrefabOf(id));
                    E(player.EquipItem(item, false), "couldn't put it on");
                }, FefGearModels.Slots[id] == GearSlot.Back ? 2f : 0.8f);

                yield return Step("v180 check " + id, delegate
                {
                    // Exactly one worn copy must exist for this id; zero or duplicates fail.
                    var copies = player.GetComponentsInChildren<FefGearWear>().Where(delegate (FefGearWear x) { return x.ItemId == id; }).ToList();
                    E(copies.Count == 1, copies.Count + " worn copies on the character");
                    var gw = copies[0];
                        E(gw.Problem == null && gw.Pieces > 0, "pieces " + gw.Pieces + ", problem " + gw.Problem);
                    var off = new List<string>();
                    foreach (var f in gw.GetComponentsInChildren<FefGearFollow>())
                    {
                        // A follower with no bone gets 99 m, which fails the 0.5 × body.K limit
                        // unless K is at least 198; with K = 1, a piece may sit at most 0.5 m from
                        // its bone.
                        var d = f.Bone != null ? Vector3.Distance(f.transform.position, f.Bone.position) : 99f;
                        var r = f.GetComponent<Renderer>();
                        if (d > 0.5f * body.K) off.Add(f.name + " " + d.ToString("0.00") + " m from " + (f.Bone != null ? f.Bone.name : "?"));
                        if (r == null || !r.enabled) off.Add(f.name + " has no renderer");
                    }
                    if (FefGearModels.Slots[id] == GearSlot.Back) E(gw.GetComponent<FefCapeCloth>() != null, "no cloth");
                    if (FefGearModels.Slots[id] == GearSlot.Feet)
                    {
                        // For boots, the ZDO must hold the stable hash of the prefab name, and the
                        // worn copy must be named with the "fef_boots_" prefix.
                        var zdo = player.m_nview.GetZDO().GetInt(FefGear.ZBoots, 0);
                        E(zdo == PrefabOf(id).GetStableHashCode(), "the boots aren't on the character's ZDO (" + zdo + ")");
                        E(gw.name.StartsWith("fef_boots_"), "the boots weren't attached by the Feet slot's visual (" + gw.name + ")");
                    }
                        E(off.Count == 0, string.Join("; ", off.ToArray()));
                    Log("  " + id + ": " + gw.Pieces + " pieces" + (FefGearModels.Slots[id] == GearSlot.Ring ? " - " + FefGearModels.RingInfo : ""));
                }, 0.1f);

                yield return Step("v180 photo " + id, delegate
                {
                    var tf = player.transform;
                    Vector3 fwd = tf.forward, rt = tf.right, up = Vector3.up;
                    // Falls back to one metre above the player's root when a bone is missing, so
                    // photos still have a target.
                    Vector3 At(string n) { return body.Bone(n) != null ? body.Bone(n).position : tf.position + up; }
                    // Camera offsets are in metres along the player's own forward, right and world
                    // up, so framing follows the character's facing.
                    switch (FefGearModels.Slots[id])
                    {
                        case GearSlot.Feet:
                        {
                            // Aims at the midpoint between both feet, raised 5 cm.
                            var f = (At("LeftFoot") + At("RightFoot")) * 0.5f + up * 0.05f;
                            Shot(id + "_1.jpg", f + fwd * 0.8f + rt * 0.45f + up * 0.25f, f, 30, dir: null);
                            Shot(id + "_2.jpg", f + rt * 0.9f + up * 0.15f - fwd * 0.1f, f, 30, dir: null);
                            break;
                        }
                        case GearSlot.Waist:
                        {
                            var t = At("Hips");
                            Shot(id + "_1.jpg", t + fwd * 0.9f + up * 0.1f, t, 32, dir: null);
                            Shot(id + "_2.jpg", t - fwd * 0.8f + rt * 0.5f + up * 0.1f, t, 32, dir: null);
                            break;
                        }
                        case GearSlot.Hands:
                        case GearSlot.Forearms:
                        {
                            var t = At("RightHand");
                            Shot(id + "_1.jpg", t + rt * 0.45f + fwd * 0.25f, t, 30, dir: null);
                            var l = At("LeftHand");
                            Shot(id + "_2.jpg", l - rt * 0.45f + fwd * 0.25f, l, 30, dir: null);
                            break;
                        }
                        case GearSlot.Ring:
                        {
                            // Aims at the ring's first follower piece when one exists, and
                            // otherwise at the ring-finger bone.
                            var g = player.GetComponentsInChildren<FefGearWear>().Where(delegate (FefGearWear x) { return x.ItemId == id; })
                                .SelectMany(delegate (FefGearWear x) { return x.GetComponentsInChildren<FefGearFollow>(); }).FirstOrDefault();
                            var t = g != null ? g.transform.position : At("RightHandRing1");
                            Shot(id + "_1.jpg", t + rt * 0.3f + fwd * 0.12f, t, 30, dir: null);
                            Shot(id + "_2.jpg", t + fwd * 0.3f + rt * 0.05f, t, 30, dir: null);
                            var h = At("RightHand");
                            Shot(id + "_3.jpg", h + rt * 0.5f + fwd * 0.35f, h, 30, dir: null);
                            break;
                        }
                        case GearSlot.Neck:
                        {
                            var t = (At("Neck") + At("Spine2")) * 0.5f;
                            Shot(id + "_1.jpg", t + fwd * 0.7f, t, 30, dir: null);
                            Shot(id + "_2.jpg", t + fwd * 0.45f + rt * 0.45f, t, 30, dir: null);
                            break;
                        }
                        case GearSlot.Head:
                        case GearSlot.Ioun:
                        {
                            var t = At("Head") + up * 0.08f;
                            Shot(id + "_1.jpg", t + fwd * 0.65f + rt * 0.2f, t, 30, dir: null);
                            Shot(id + "_2.jpg", t + rt * 0.6f - fwd * 0.15f, t, 30, dir: null);
                            break;
                        }
                        default:
                        {
                            // Other slots get three wider 40° shots from 2.6 m around the spine:
                            // behind, in front and to the side.
                            var t = At("Spine");
                            Shot(id + "_1.jpg", t - fwd * 2.6f + rt * 0.6f + up * 0.2f, t, 40, dir: null);
                            Shot(id + "_2.jpg", t + fwd * 2.6f + up * 0.2f, t, 40, dir: null);
                            Shot(id + "_3.jpg", t + rt * 2.6f + up * 0.2f, t, 40, dir: null);
                            break;
                        }
                    }
                }, 0.2f);

                yield return Step("v180 take off " + id, delegate
                {
                    // item is null when the wear step failed before adding, and then nothing needs
                    // removing.
                    if (item != null) { player.UnequipItem(item, false); player.GetInventory().RemoveItem(item); }
                }, 0.3f);
            }

            ItemDrop.ItemData bag = null;
            bool hadBag = false;
            yield return Step("v180 the bag of holding: carry it", delegate
            {
                // When the player already carries a bag, none is added, and the removal and
                // pouch-cleared steps skip their work.
                hadBag = FefGearPouchVis.Carries(player);
                if (!hadBag)
                {
                    bag = player.GetInventory().AddItem("FEF_BagOfHolding", 1, 1, 0, 0L, "", false, false);
                    E(bag != null, "couldn't add the bag");
                }
            }, 1.6f);

            yield return Step("v180 the bag of holding hangs on the hip", delegate
            {
                // The pouch must be recorded as the stable hash of the bag prefab name under
                // FefGearPouchVis.ZPouch.
                E(player.m_nview.GetZDO().GetInt(FefGearPouchVis.ZPouch, 0) == "FEF_BagOfHolding".GetStableHashCode(), "the pouch isn't on the character's ZDO");
                var w = player.GetComponentsInChildren<FefGearWear>().FirstOrDefault(delegate (FefGearWear x) { return x.ItemId == "BagOfHolding"; });
                E(w != null && w.Pieces > 0, "no pouch drawn" + (w != null ? " (" + w.Problem + ")" : ""));
                // Reaching this line needs w to be non-null, since the check above throws
                // otherwise.
                var f = w.GetComponentInChildren<FefGearFollow>();
                var hip = body.Bone("Hips");
                var d = f != null && hip != null ? Vector3.Distance(f.transform.position, hip.position) : 99f;
                E(d < 0.5f * body.K, "the pouch is " + d.ToString("0.00") + " m from the hips");
                var fwd = player.transform.forward; var rt = player.transform.right;
                var at = f.transform.position;
                Shot("BagOfHolding_1.jpg", at + rt * 0.7f + fwd * 0.25f + Vector3.up * 0.1f, at, 32, dir: null);
                Shot("BagOfHolding_2.jpg", at + fwd * 0.9f + rt * 0.3f, at, 34, dir: null);
                Log("  pouch " + d.ToString("0.00") + " m from the hips");
            }, 0.3f);

            yield return Step("v180 the bag of holding: put away", delegate
            {
                // Removes only a bag this test added, leaving a bag the player already owned.
                if (!hadBag && bag != null) player.GetInventory().RemoveItem(bag);
            }, 1.6f);

            yield return Step("v180 the pouch goes when the bag does", delegate
            {
                // With the player's own bag still carried, the pouch is expected to stay, so there
                // is nothing to check.
                if (hadBag) return;
                E(player.m_nview.GetZDO().GetInt(FefGearPouchVis.ZPouch, 0) == 0, "the pouch is still on the ZDO");
            }, 0.1f);

            yield return Step("v180 weapon abilities", delegate
            {
                var bad = new List<string>();
                // For a Monk, Club and SpearFlint are expected to use the better of STR and DEX.
                bool monk = PlayerClass.Get(player) == "Monk";
                void Check(string prefab, WProp want, string label)
                {
                    var go = ObjectDB.instance.GetItemPrefab(prefab);
                    // A missing prefab is logged and skipped rather than counted as a failure.
                    if (go == null) { Log("  (no " + prefab + ")"); return; }
                    var d = go.GetComponent<ItemDrop>().m_itemData;
                    var p = FefWeaponAbility.Props(d);
                    // Every wanted property bit must be set; extra bits are allowed.
                    if ((p & want) != want) bad.Add(prefab + " is " + FefWeaponAbility.PropNames(p) + ", wanted " + FefWeaponAbility.PropNames(want));
                    var who = FefWeaponAbility.Mod(player, d, d.m_shared.m_skillType, out var src, out _);
                    var str = FifthEd.Mod(player, Abil.STR);
                    var dex = FifthEd.Mod(player, Abil.DEX);
                    // "STR" and "DEX" pick that modifier, and "best" takes the larger, so STR +1
                    // with DEX +3 expects +3. Any other label expects the casting modifier for
                    // casters, otherwise 0.
                    var expect = label == "STR" ? str : label == "DEX" ? dex : label == "best" ? Mathf.Max(str, dex)
                        : FefWeaponAbility.IsCaster(player) ? FifthEd.Mod(player, FifthEd.CastingAbility(player)) : 0;
                    if (who != expect) bad.Add(prefab + " uses " + src + " " + who + ", expected " + expect);
                    // The tooltip must contain the localized "Uses" text.
                    if (!d.GetTooltip(-1).Contains(FefLoc.L("Uses"))) bad.Add(prefab + " tooltip has no ability line");
                    Log("  " + prefab + ": " + FefWeaponAbility.PropNames(p) + " - " + src + " " + (who >= 0 ? "+" : "") + who);
                }
                Check("KnifeFlint", WProp.Finesse, "best");
                Check("SwordIron", WProp.Finesse, "best");
                Check("SledgeStagbreaker", WProp.Heavy, "STR");
                Check("AtgeirBronze", WProp.Heavy | WProp.Reach, "STR");
                Check("Battleaxe", WProp.Heavy, "STR");
                Check("Club", WProp.None, monk ? "best" : "STR");
                Check("SpearFlint", WProp.Thrown, monk ? "best" : "STR");
                Check("Bow", WProp.Ranged, "DEX");
                Check("CrossbowArbalest", WProp.Heavy | WProp.Ranged, "DEX");
                Check("StaffFireball", WProp.Arcane, "cast");
                E(bad.Count == 0, string.Join("; ", bad.ToArray()));
            }, 0.1f);

            yield return Step("v180 ioun stone of strength", delegate
            {
                var before = FifthEd.Score(player, Abil.STR);
                var ite = player.GetInventory().AddItem(PrefabOf("IounStrength"), 1, 1, 0, 0L, "", false, false);
                E(ite != null && player.EquipItem(ite, false), "couldn't wear it");
                // Invalidate runs after both equipping and removing, so each Score call recomputes
                // with the stone's current state.
                FefSrdItems.Invalidate();
                var after = FifthEd.Score(player, Abil.STR);
                player.UnequipItem(ite, false); player.GetInventory().RemoveItem(ite);
                FefSrdItems.Invalidate();
                // Expects +2 capped at 20, never lower than before: 17 gives 19, 19 gives 20, and
                // 21 stays 21.
                E(after == Mathf.Max(before, Mathf.Min(20, before + 2)), "STR " + before + " -> " + after);
                Log("  STR " + before + " -> " + after + " with the stone");
            }, 0.3f);

            yield return Step("v180 the boots come off the feet", delegate
            {
                // By now every boots item has been taken off, so neither a boots hash nor a drawn
                // boots copy may remain.
                E(player.m_nview.GetZDO().GetInt(FefGear.ZBoots, 0) == 0, "the boots' hash is still on the ZDO");
                E(!player.GetComponentsInChildren<FefGearWear>().Any(delegate (FefGearWear w) { return w.name.StartsWith("fef_boots_"); }), "boots still drawn");
            }, 0.2f);

            var dropped = new List<GameObject>();
            yield return Step("v180 dropped models", delegate
            {
                var tf = player.transform;
                // Lays out rows of 8 spaced 0.55 m apart, starting 2.2 m ahead and centred on the
                // player. For example, i = 9 lands in row 1 at 2.75 m ahead and column 1 at −1.375
                // m right.
                int perRow = 8;
                for (int i = 0; i < ids.Count; i++)
                {
                    var pf = ObjectDB.instance.GetItemPrefab(PrefabOf(ids[i]));
                    var pos = tf.position + tf.forward * (2.2f + i / perRow * 0.55f) + tf.right * ((i % perRow) - perRow / 2f + 0.5f) * 0.55f + Vector3.up * 0.3f;
                    // Yaw is the player's plus 180°, so the items face back toward the player.
                    var go = UnityEngine.Object.Instantiate(pf, pos, Quaternion.Euler(0, tf.eulerAngles.y + 180f, 0));
                    var rb = go.GetComponent<Rigidbody>();
                    // Kinematic bodies keep the items where they were placed instead of falling or
                    // rolling before the photo.
                    if (rb != null) rb.isKinematic = true;
                    dropped.Add(go);
                }
            }, 1f);

            yield return Step("v180 dropped models photo", delegate
            {
                var tf = player.transform;
                var at = tf.position + tf.forward * 3.4f;
                // One 1024-pixel shot at 50° from 0.8 m ahead and 2.4 m up, looking at a point 3.4
                // m ahead.
                Shot("ground_all.jpg", at - tf.forward * 2.6f + Vector3.up * 2.4f, at, 50, 1024, null);
                foreach (var go in dropped)
                    if (go != null)
                    {
                        var nv = go.GetComponent<ZNetView>();
                        // Networked copies are destroyed through their ZNetView; anything else
                        // goes through Object.Destroy.
                        if (nv != null && nv.IsValid()) nv.Destroy(); else UnityEngine.Object.Destroy(go);
                    }
                // Kept items are re-equipped only if they are still in the inventory.
                foreach (var it in keep)
                    if (player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
                // Restores the debug time-of-day settings saved at the start.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos in " + Dir);
            }, 0.5f);
        }
    }
}
