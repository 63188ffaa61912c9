/*
 * Helper steps for an in-game self-test, each driving one feature through the live player and then
 * checking or logging the result. The features are wild shape, the familiar, summons, terrain, SRD
 * items and abilities. Most actions have a matching Shot method that writes a PNG into the given
 * directory. FefPicker.TestAutoPick is static state shared by these steps: it is set before
 * DebugCast so a picker chooses that entry, and -1 leaves the picker open. Several methods find
 * the wild-shape puppet by the child name k + "_WildShapePuppet" under the player's transform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FairySelfTest
    {
        /// <summary>
        /// Enters form k and fails with an exception unless the puppet exists, draws something, has
        /// a plausible height, keeps the owlbear head following and shows any creature parts the
        /// prefab defines.
        /// </summary>
        private static void CheckPuppet(WildShapeVisual ws, Player player, string k)
        {
            ws.Enter(k);
            // Both tests are needed, because Active alone would also pass if a different form were
            // still on.
            if (!ws.Active || ws.Species != k)
                throw new Exception("didn't shift");
            Transform puppet = player.transform.Find(k + "_WildShapePuppet");
            if (puppet == null)
                throw new Exception("no puppet");
            // Passing true includes renderers on inactive objects, but only enabled ones count
            // toward the "at least one" rule.
            if (puppet.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled) == 0)
                throw new Exception("puppet has no renderers");

            // Height is the tallest single renderer's bounds on y, not the union of all bounds,
            // and particle renderers are skipped. For example, renderers 1.2 m and 2.5 m tall give
            // 2.5.
            float height = 0f;
            foreach (Renderer r in puppet.GetComponentsInChildren<Renderer>())
                if (!(r is ParticleSystemRenderer))
                    height = Mathf.Max(height, r.bounds.size.y);
            Log("  " + k + " puppet height " + height.ToString("0.00") + " m, max hp " + player.GetMaxHealth().ToString("0"));
            // Diagnostic only: the four tallest renderers on active objects, particle ones
            // included, with "(off)" marking disabled ones.
            string tallest = string.Join(", ", puppet.GetComponentsInChildren<Renderer>()
                .OrderByDescending(r => r.bounds.size.y)
                .Take(4)
                .Select(r => r.name + " " + r.bounds.size.y.ToString("0.0") + (r.enabled ? "" : " (off)"))
                .ToArray());
            Log("    tallest: " + tallest + "; scale " + puppet.lossyScale.x.ToString("0.00"));
            if (height < 0.05f || height > 8f)
                throw new Exception("odd puppet height " + height);

            // The owlbear passes if any of three things is found: a FefOwlHeadFollow, a
            // FefCreaturePart, or an enabled skinned renderer whose name starts with "Owlbear" and
            // has bones. Only when all three are missing does it throw, listing each renderer with
            // its bone count.
            if (k == "owlbear" && puppet.GetComponentInChildren<FefOwlHeadFollow>(true) == null && puppet.GetComponentInChildren<FefCreaturePart>(true) == null
                && !puppet.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(r => r.enabled && r.name.StartsWith("Owlbear") && r.bones != null && r.bones.Length != 0))
            {
                throw new Exception("owl head not following (renderers: " + string.Join(", ", puppet.GetComponentsInChildren<Renderer>(true).Select(r =>
                {
                    var skinned = r as SkinnedMeshRenderer;
                    return r.name + (skinned != null ? " bones " + (skinned.bones == null ? 0 : skinned.bones.Length) : "") + (r.enabled ? "" : " off");
                }).ToArray()) + ")");
            }

            // The parts check runs only when the form is known, ZNetScene exists and the prefab
            // carries creature parts; otherwise it is skipped without error.
            var form = FefWildShapeForms.Get(k);
            GameObject prefab = form != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(form.Prefab) : null;
            if (prefab != null && FefCreatureParts.On(prefab).Count > 0)
            {
                // Counts puppet parts whose MeshRenderer is enabled and active in the hierarchy.
                // The prefab's part count appears only in the log, and the test fails only when
                // none are shown.
                List<MeshRenderer> shown = FefCreatureParts.On(puppet.gameObject)
                    .Select(p => p.GetComponent<MeshRenderer>())
                    .Where(r => r != null && r.enabled && r.gameObject.activeInHierarchy)
                    .ToList();
                Log("    parts: " + shown.Count + " of " + FefCreatureParts.On(prefab).Count + " ("
                    + string.Join(", ", shown.Select(r => r.name + " " + r.bounds.size.y.ToString("0.0") + " m").ToArray())
                    + "); " + FefCreatureParts.LastDress);
                if (shown.Count == 0)
                    throw new Exception("the remade " + k + " shows none of its parts");
                // The funnel must be at least one part taller than 40% of the body height. For a
                // 3.0 m body, some part must exceed 1.2 m.
                if (k == "airelemental" && !shown.Any(r => r.bounds.size.y > 0.4f * height))
                    throw new Exception("no whirlwind funnel round the air elemental (parts "
                        + string.Join(", ", shown.Select(r => r.bounds.size.y.ToString("0.0")).ToArray())
                        + " m vs body " + height.ToString("0.0") + " m)");
                if (k == "airelemental")
                {
                    // Any enabled non-particle renderer with no FefCreaturePart on its own object
                    // counts as leftover body and fails the test.
                    List<string> body = puppet.GetComponentsInChildren<Renderer>()
                        .Where(r => r.enabled && !(r is ParticleSystemRenderer) && r.GetComponent<FefCreaturePart>() == null)
                        .Select(r => r.name)
                        .ToList();
                    if (body.Count > 0)
                        throw new Exception("the wraith body still shows under the whirlwind: " + string.Join(", ", body.ToArray()));
                }
            }
        }

        private static void ShowFamiliar(Player player, string form)
        {
            // The form is set before the familiar is turned on.
            FairyFamiliar.SetForm(player, form);
            FairyFamiliar.Set(player, true);
        }

        private static void CheckFamiliar(Player player, string form)
        {
            FairyFamiliar familiar = player.GetComponent<FairyFamiliar>();
            // Throws if the component is missing, has no model, or was built for another form.
            // When familiar is null, BuiltForm concatenates as empty text.
            if (familiar == null || !familiar.HasModel || familiar.BuiltForm != form)
                throw new Exception("familiar model not built (" + familiar?.BuiltForm + ")");
            // Logs the last recorded familiar position relative to the player, or "?" if none is
            // recorded.
            Log("  familiar " + form + " at " + (FairyFamiliar.DebugLastPosition.HasValue ? (FairyFamiliar.DebugLastPosition.Value - player.transform.position).ToString("F1") : "?"));
        }

        private static void OpenConjureAnimalsPicker(FairyTraits traits)
        {
            // -1 makes the cast open the picker without choosing, so ShotConjureAnimalsPicker can
            // capture it.
            FefPicker.TestAutoPick = -1;
            traits.DebugCast(FairyAbility.ConjureAnimals);
        }

        private static void ShotConjureAnimalsPicker(string dir)
        {
            // Unity writes the image at the end of the current frame, not during this call.
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "picker_conjure_animals.png"));
        }

        private static void PressDruidKeys(FairyClassState classState)
        {
            classState.TriggerClassKeys("Druid", true, false);
        }

        private static void ShotWildShapePicker(string dir)
        {
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "picker_wildshape.png"));
        }

        private static void SummonGiantRats(FairyTraits traits)
        {
            // The index is the rat's position in FefSummons.Beasts(2f). If the rat is absent,
            // FindIndex returns -1, which leaves the picker open.
            FefPicker.TestAutoPick = FefSummons.Beasts(2f).FindIndex(o => o.Prefab == "FEF_GiantRat");
            traits.DebugCast(FairyAbility.ConjureAnimals);
        }

        private static void ShotRats(string dir)
        {
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "summon_rats.png"));
        }

        private static void SummonAirElemental(Player player, FairyTraits traits)
        {
            // Concentration and any existing summons are cleared first, so the new elemental is
            // the only one.
            traits.EndConcentration(false);
            foreach (Character summon in FefSummons.Mine(player, null))
                FefSummons.Remove(summon, false);
            // The index is counted within the Elementals(0f, 6f) list after filtering to CrV above
            // 2.
            FefPicker.TestAutoPick = FefSummons.Elementals(0f, 6f).Where(o => o.CrV > 2f).ToList().FindIndex(o => o.Prefab == "FEF_AirElemental");
            traits.DebugCast(FairyAbility.ConjureElemental);
        }

        private static void ShotAirElemental(string dir)
        {
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "summon_air.png"));
        }

        private static void DismissSummonsAndRestoreClass(Player player, FairyTraits traits, string classBefore)
        {
            foreach (Character summon in FefSummons.Mine(player, null))
                FefSummons.Remove(summon, false);
            traits.EndConcentration(false);
            // Puts back the class the caller recorded before the druid steps.
            PlayerClass.Set(player, classBefore);
        }

        private static void ShotWildShape(string dir, string k)
        {
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "ws_" + k + ".png"));
        }

        private static void TurnPuppetToFront(Player player, string k)
        {
            Transform puppet = player.transform.Find(k + "_WildShapePuppet");
            if (puppet != null)
                puppet.localRotation = Quaternion.Euler(0f, 150f, 0f);
        }

        private static void ShotWildShapeFront(string dir, string k)
        {
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "ws_" + k + "_front.png"));
        }

        private static void ResetPuppetTurn(Player player, string k)
        {
            Transform puppet = player.transform.Find(k + "_WildShapePuppet");
            if (puppet != null)
                puppet.localRotation = Quaternion.identity;
        }

        private static void ShotWildShapeAttack(string dir, string k)
        {
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "ws_" + k + "_attack.png"));
        }

        private static void ShotFamiliar(string dir, string form)
        {
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "familiar_" + form + ".png"));
        }

        private static void GoToSite(Player player, ref Vector3 site)
        {
            // site is passed by ref, so the caller keeps the ground height written here. The
            // player lands 1 m above it.
            site.y = ZoneSystem.instance.GetGroundHeight(site);
            player.TeleportTo(site + Vector3.up * 1f, Quaternion.identity, true);
        }

        private static void ResetTerrain(Vector3 site)
        {
            Log("  " + FefTerrainReset.Reset(site));
        }

        /// <summary>
        /// Samples a 9 by 9 grid at 3 m steps from -12 to 12 m around site, 81 points, and logs the
        /// largest gap between the current ground and the generated height. Points where
        /// GetGroundHeight fails are skipped.
        /// </summary>
        private static void MeasureGroundDifference(Vector3 site)
        {
            float largest = 0f;
            for (float x = -12f; x <= 12f; x += 3f)
            {
                for (float z = -12f; z <= 12f; z += 3f)
                {
                    Vector3 point = site + new Vector3(x, 0f, z);
                    if (ZoneSystem.instance.GetGroundHeight(point, out float height))
                        largest = Mathf.Max(largest, Mathf.Abs(height - WorldGenerator.instance.GetHeight(point.x, point.z)));
                }
            }
            Log("  largest difference from the generated ground within 12 m: " + largest.ToString("0.00") + " m");
        }

        private static void ConsumeSrdItem(Player player, SrdItemDef def, Func<SrdItemDef, ItemDrop.ItemData> giveItem)
        {
            ItemDrop.ItemData item = giveItem(def);
            // Every status effect belonging to an SRD item is removed first, so the potion check
            // below can only see the effect just applied.
            foreach (StatusEffect se in player.GetSEMan().GetStatusEffects().ToList())
                if (FefSrdItems.OfSE(se) != null)
                    player.GetSEMan().RemoveStatusEffect(se, true);
            bool consumed = player.ConsumeItem(player.GetInventory(), item, false);
            // Food that cannot be eaten is removed from the bag and accepted without failing. Any
            // other kind must consume.
            if (def.Kind == SrdKind.Food && !consumed)
            {
                player.GetInventory().RemoveItem(item);
                return;
            }
            Check(consumed, "couldn't consume");
            if (def.Kind == SrdKind.Potion)
                Check(player.GetSEMan().HaveStatusEffect(def.SEName.GetStableHashCode()), "no effect");
        }

        private static void EquipSrdItem(Player player, SrdItemDef def, Func<SrdItemDef, ItemDrop.ItemData> giveItem, Action afterEquip)
        {
            ItemDrop.ItemData item = giveItem(def);
            player.EquipItem(item, false);
            // Ticks the item's status effect once by 0.01 s, if present, before the checks.
            player.GetSEMan().GetStatusEffect(def.SEName.GetStableHashCode())?.UpdateStatusEffect(0.01f);
            // The message records the player states and world levels that can block equipping.
            Check(player.IsItemEquiped(item), "not equipped (type " + item.m_shared.m_itemType
                + "; inAttack " + player.InAttack()
                + ", inDodge " + player.InDodge()
                + ", swimming " + player.IsSwimming()
                + ", onGround " + player.IsOnGround()
                + ", in bag " + player.GetInventory().ContainsItem(item)
                + ", worldLevel " + Game.m_worldLevel + "/" + item.m_worldLevel + ")");
            Check(player.GetSEMan().HaveStatusEffect(def.SEName.GetStableHashCode()), "no equip effect");
            foreach (KeyValuePair<Abil, int> score in def.SetsScore)
                Check(FifthEd.Score(player, score.Key) >= score.Value, score.Key + " not set");
            foreach (string immune in def.Immune)
            {
                int hash = FefSrdItems.ImmuneHash(immune);
                // Immunities are tested only when ObjectDB knows the effect: it is removed, added
                // again, and must still be absent.
                if (ObjectDB.instance.GetStatusEffect(hash) != null)
                {
                    player.GetSEMan().RemoveStatusEffect(hash, true);
                    player.GetSEMan().AddStatusEffect(hash, true, 0, 0f);
                    Check(!player.GetSEMan().HaveStatusEffect(hash), "not immune to " + immune);
                }
            }
            afterEquip();
        }

        private static void UseSrdItem(Player player, SrdItemDef def, Func<SrdItemDef, ItemDrop.ItemData> giveItem)
        {
            ItemDrop.ItemData item = giveItem(def);
            Check(FefSrdItems.TryUse(player, item), "not handled");
            // Removes up to 99 items with this name, clearing leftovers from the bag.
            player.GetInventory().RemoveItem(item.m_shared.m_name, 99, -1, true);
        }

        private static void UseChargedSrdItem(Player player, SrdItemDef def, Character dummy, Action prepare, Action<Vector3> aimAt, Func<SrdItemDef, ItemDrop.ItemData> giveItem)
        {
            prepare();
            if (dummy != null)
                aimAt(dummy.GetCenterPoint());
            ItemDrop.ItemData item = giveItem(def);
            // Worn charged items are equipped, and m_equipped is forced to true so TryUse treats
            // them as worn.
            if (def.WearCharged)
            {
                player.EquipItem(item, false);
                item.m_equipped = true;
            }
            Check(FefSrdItems.TryUse(player, item), "not handled");
            int left = FefSrdItems.ChargesLeft(item, def);
            // After one use, charges must not exceed the maximum. Items consumed when empty skip
            // the full-recharge check.
            Check(left <= def.Charges, "charges " + left);
            FefSrdItems.Recharge(item);
            if (!def.ConsumeWhenEmpty)
                Check(FefSrdItems.ChargesLeft(item, def) == def.Charges, "not recharged");
            player.GetInventory().RemoveItem(item);
        }

        private static void RollLootTwenty(int tier)
        {
            // Each of 20 rolls at this tier must return an item.
            for (int i = 0; i < 20; i++)
                Check(FefSrdItems.RollLoot(tier) != null, "nothing rolled");
        }

        private static void EndSummons(Player player, FairyTraits traits)
        {
            // traits may be null; summons and the familiar are still cleared.
            traits?.EndConcentration(false);
            foreach (Character summon in FefSummons.Mine(player, null))
                FefSummons.Remove(summon, false);
            FairyFamiliar.Set(player, false);
        }

        private static void CastTestAbility(FairyAbility ability, FairyTraits traits, IEnumerable<FairyAbility> damaging, Character dummy, Action<Vector3> aimAt)
        {
            // Aims at the dummy only for damaging abilities and only when a dummy exists.
            if (damaging.Contains(ability) && dummy != null)
                aimAt(dummy.GetCenterPoint());
            // Auto-picks the first option for this cast, then restores -1. ProduceFlame is cast a
            // second time with the picker left open.
            FefPicker.TestAutoPick = 0;
            traits.DebugCast(ability);
            FefPicker.TestAutoPick = -1;
            if (ability == FairyAbility.ProduceFlame)
                traits.DebugCast(ability);
        }

        private static void ExerciseHooks(Player player, Character dummy, FairyTraits traits, Action prepare)
        {
            prepare();
            // The getters' return values are discarded; they are called only to run the code
            // behind them.
            player.GetMaxHealth();
            player.GetStealthFactor();
            player.UseStamina(0.01f);
            HitData hit = new HitData();
            // One blunt and one fire point on the player.
            hit.m_damage.m_blunt = 1f;
            hit.m_damage.m_fire = 1f;
            hit.m_point = player.GetCenterPoint();
            player.Damage(hit);
            if (dummy != null)
            {
                HitData swing = new HitData();
                swing.m_damage.m_slash = 1f;
                swing.m_skill = Skills.SkillType.Swords;
                swing.m_point = dummy.GetCenterPoint();
                // The attacker is set only when the player's network view is valid; otherwise the
                // swing carries no attacker.
                if (player.m_nview != null && player.m_nview.IsValid())
                    swing.m_attacker = player.m_nview.GetZDO().m_uid;
                dummy.Damage(swing);
            }
            traits?.DebugCast(FairyAbility.HealingWord);
        }
    }
}
