/*
 * Hooks SRD items and enchantments into Valheim gameplay through Harmony patches, a status effect
 * and a console command. FefItemSE strips effects an item makes the wearer immune to and fires the
 * item's one-time use effect. The patches read the enchantment FefAttune.Active reports for an
 * item to scale weapon damage, armor, block power, tooltips and movement, and to adjust hits going
 * out and coming in. Equip and unequip both call FefSrdItems.Invalidate, so FefSrdItems learns
 * each time the equipped set changes. Most hooks act only for Player.m_localPlayer, and extra loot
 * is added to treasure chests when the MagicLoot config is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;

namespace FairyRace
{
    // SRD item status effect: applies once per equip; removes effects the item grants immunity to.
    public class FefItemSE : SE_Stats
    {
        /// <summary>
        /// Key looked up through FefSrdItems.ById on every tick; if no definition matches, the
        /// effect does nothing beyond the base SE_Stats behaviour.
        /// </summary>
        public string DefId;
        /// <summary>
        /// Guards the one-time use effect. It is cleared in Setup, so each fresh setup of the
        /// effect fires the use effect exactly once.
        /// </summary>
        private bool _applied;

        public override void Setup(Character character)
        {
            base.Setup(character);
            _applied = false;
        }

        /// <summary>
        /// Immunity removal runs on every tick, not just the first, so listed effects that land
        /// while this effect is active are stripped again. The one-time use logic follows, and
        /// base.UpdateStatusEffect runs last so normal SE_Stats ticking continues.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            var d = FefSrdItems.ById(DefId);
            if (d != null && d.Immune.Length > 0 && m_character != null)
            {
                var sem = m_character.GetSEMan();
                foreach (var im in d.Immune)
                {
                    // ImmuneHash turns the listed immunity name into the status-effect hash that
                    // SEMan is queried with.
                    int h = FefSrdItems.ImmuneHash(im);
                    if (sem.HaveStatusEffect(h)) sem.RemoveStatusEffect(h, true);
                }
            }
            if (!_applied)
            {
                // Set before the try block, so an exception from the spell or OnUse is logged once
                // and not retried on every tick.
                _applied = true;
                // Only Status-kind definitions on the local player trigger the cast, so copies of
                // the effect on other characters never cast.
                if (d != null && d.Kind == SrdKind.Status && m_character is Player p
                    && p == Player.m_localPlayer)
                {
                    try
                    {
                        // A spell runs through the player's FairyTraits component; if the
                        // component is absent, the null-conditional skips the cast and OnUse still
                        // runs.
                        if (d.Spell.HasValue)
                            p.GetComponent<FairyTraits>()?.CastFromItem(d.Spell.Value);
                        d.OnUse?.Invoke(p, d);
                    }
                    catch (Exception ex)
                    {
                        Jotunn.Logger.LogWarning("SRD potion " + d.Id + ": " + ex.Message);
                    }
                }
            }
            base.UpdateStatusEffect(dt);
        }
    }

    // --- use: potions / charged items ---

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    public static class FefSrdItems_UseItem_Patch
    {
        /// <summary>
        /// Returning false skips vanilla UseItem, so a true result from TryUse means the item was
        /// fully handled here. Non-local humanoids always fall through to vanilla.
        /// </summary>
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance != Player.m_localPlayer) return true;
            return !FefSrdItems.TryUse((Player)__instance, item);
        }
    }

    // --- enchantments: weapon damage ---

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage",
        new Type[] { typeof(int), typeof(float) })]
    public static class FefSrdItems_GetDamage_Patch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            var e = FefAttune.Active(__instance);
            if (e == null || e.Target != EnchTarget.Weapon) return;
            // Physical total is captured before the Plus scaling, so the added element is based on
            // unscaled damage. Example: slash 40, Plus 2 makes slash 48; AddFrac 0.25 fire adds
            // max(40, 48*0.5) * 0.25 = 10 fire.
            float baseDmg = __result.m_blunt + __result.m_slash + __result.m_pierce;
            if (e.Plus > 0) __result.Modify(1f + 0.10f * e.Plus);
            if (!string.IsNullOrEmpty(e.AddType) && e.AddFrac > 0f)
            {
                // Taking half the full total as a floor still gives a bonus to weapons whose
                // damage is purely elemental, where baseDmg is 0. An AddType matching no case
                // below adds nothing.
                float add = Mathf.Max(baseDmg, __result.GetTotalDamage() * 0.5f) * e.AddFrac;
                switch (e.AddType)
                {
                    case "fire": __result.m_fire += add; break;
                    case "frost": __result.m_frost += add; break;
                    case "lightning": __result.m_lightning += add; break;
                    case "poison": __result.m_poison += add; break;
                    case "spirit": __result.m_spirit += add; break;
                    case "slash": __result.m_slash += add; break;
                }
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor",
        new Type[] { typeof(int), typeof(float) })]
    public static class FefSrdItems_GetArmor_Patch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var e = FefAttune.Active(__instance);
            if (e == null || e.Target != EnchTarget.Armor) return;
            // Percentage, per-plus flat and enchant flat bonuses stack. Example: armor 20, Plus 1,
            // ArmorFlat 0 gives 20*1.1 + 2 = 24.
            __result = __result * (1f + 0.10f * e.Plus) + 2f * e.Plus + e.ArmorFlat;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower",
        new Type[] { typeof(int), typeof(float) })]
    public static class FefSrdItems_GetBlock_Patch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var e = FefAttune.Active(__instance);
            if (e == null || e.Target != EnchTarget.Shield) return;
            // Example: block 30, Plus 2, ArmorFlat 0 gives 30*1.24 + 6 = 43.2.
            __result = __result * (1f + 0.12f * e.Plus) + 3f * e.Plus + e.ArmorFlat;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class FefSrdItems_Tooltip_Patch
    {
        // The enchantment header is prepended above the vanilla text, and a charge line is
        // appended for Charged items, e.g. "Charges: 3/7".
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null) return;
            var e = FefSrdItems.EnchOf(item);
            if (e != null)
                __result = FefLoc.L("<color=#9ab8ff><b>" + e.Name + "</b></color> (" +
                    e.Rarity + ")\n<color=#c8d8ff>" + e.Desc + "</color>\n\n" + __result);
            var def = FefSrdItems.Of(item);
            if (def != null && def.Kind == SrdKind.Charged)
                __result += FefLoc.L("\n<color=orange>Charges: " +
                    FefSrdItems.ChargesLeft(item, def) + "/" + def.Charges + "</color>");
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    public static class FefSrdItems_Move_Patch
    {
        /// <summary>
        /// Each slot is checked on its own, so only enchanted pieces with NoMovePenalty lose their
        /// penalty.
        /// </summary>
        static void Postfix(Player __instance, ref float __result)
        {
            // vanilla chest.m_movementModifier already in; enchant removes plate penalty
            Apply(__instance.m_chestItem, ref __result);
            Apply(__instance.m_legItem, ref __result);
            Apply(__instance.m_helmetItem, ref __result);
        }
        /// <summary>
        /// Subtracting a negative modifier cancels it. Example: chest -0.05 in a total of -0.05
        /// returns to 0. Positive modifiers are never touched, and m_shared is read only once an
        /// enchantment is found.
        /// </summary>
        static void Apply(ItemDrop.ItemData it, ref float __result)
        {
            var e = FefAttune.Active(it);
            if (e != null && e.NoMovePenalty && it.m_shared.m_movementModifier < 0f)
                __result -= it.m_shared.m_movementModifier; // back to 0
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    public static class FefSrdItems_Equip_Patch
    {
        /// <summary>
        /// Postfix, so Invalidate runs after vanilla has finished changing the equipment.
        /// </summary>
        static void Postfix() => FefSrdItems.Invalidate();
    }
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    public static class FefSrdItems_Unequip_Patch
    {
        static void Postfix() => FefSrdItems.Invalidate();
    }

    // Ability score override
    [HarmonyPatch(typeof(FifthEd), "Score")]
    public static class FefSrdItems_Score_Patch
    {
        /// <summary>
        /// The override is applied to the already-computed score, and a null player leaves the
        /// original value.
        /// </summary>
        static void Postfix(Player p, Abil a, ref int __result)
        {
            if (p == null) return;
            __result = FefSrdItems.ScoreOverride(p, a, __result);
        }
    }

    // Status-effect immunity from active SRD items.
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect",
        new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    public static class FefSrdItems_Immunity_Patch
    {
        // Skipping vanilla with a null result means the effect is never created. Only the local
        // player's SEMan is filtered, and any hash IsImmune rejects passes through untouched.
        static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            if (!(__instance.m_character is Player p) || p != Player.m_localPlayer)
                return true;
            if (!FefSrdItems.IsImmune(p, nameHash)) return true;
            __result = null; // effect silently does not apply
            return false;
        }
    }

    // --- live item enchantment rules in hits (weapon/armor/shield/sets) ---

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefSrdItems_Damage_Patch
    {
        /// <summary>
        /// A prefix, so the changes land in the hit before vanilla applies it. Self-hits and hits
        /// from other players are ignored. Weapon effects and set riders need physical damage, so
        /// purely elemental hits skip them.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !(hit.GetAttacker() is Player a)
                || a != Player.m_localPlayer || __instance == a) return;
            try
            {
                var t = hit.m_damage;
                float total = t.m_blunt + t.m_slash + t.m_pierce;
                var w = FefAttune.Active(a.GetCurrentWeapon());
                if (w != null && total > 0f)
                {
                    // The slayer multiplier is applied first, so the life steal below heals from
                    // the multiplied total.
                    if (FefSrdItems.SlayerMatches(w, __instance))
                        hit.ApplyModifier(w.SlayerMult);
                    if (w.LifeSteal > 0f) a.Heal(hit.GetTotalDamage() * w.LifeSteal);
                    // Bosses are excluded. Example: at 20% health with InstantKill 0.1, a roll
                    // under 0.1 triggers the kill.
                    if (w.InstantKill > 0f && !__instance.IsBoss()
                        && __instance.GetHealthPercentage() < 0.25f
                        && UnityEngine.Random.value < w.InstantKill)
                    {
                        // Adding the target's current health plus a margin of 10 to the generic
                        // damage field makes the hit exceed remaining health.
                        hit.m_damage.m_damage += __instance.GetHealth() + 10f;
                        a.Message(MessageHud.MessageType.TopLeft,
                            FefLoc.L(w.Name + ": a killing blow!"));
                    }
                }
                // set riders
                if (total > 0f)
                    foreach (var d in FefSrdItems.Active(a))
                    {
                        // Rider damage is based on the physical total taken before the slayer
                        // multiplier, and each active item adds its own rider.
                        if (!string.IsNullOrEmpty(d.Rider) && d.RiderAmount > 0f)
                            FefBestiary.AddTypeDamage(hit, d.Rider, total * d.RiderAmount);
                        if (d.PushMult > 0f && !hit.m_ranged)
                        {
                            // Melee only. Push is raised to at least 20 and then scaled: push 10
                            // with PushMult 3 becomes 60, and stagger is multiplied by max(1, 1.5)
                            // = 1.5.
                            hit.m_pushForce = Mathf.Max(hit.m_pushForce, 20f) * d.PushMult;
                            hit.m_staggerMultiplier *= Mathf.Max(1f, d.PushMult * 0.5f);
                        }
                    }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("SRD item damage hook: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class FefSrdItems_Defense_Patch
    {
        /// <summary>
        /// Runs on the receiving side for the local player, before vanilla processes the incoming
        /// hit. Self-inflicted or attackerless hits skip the displacement roll but still get
        /// resistances.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (!(__instance is Player a) || a != Player.m_localPlayer
                || hit == null) return;
            try
            {
                if (hit.GetAttacker() != null && hit.GetAttacker() != a)
                {
                    // displacement
                    float miss = FefSrdItems.Active(a).Sum(d => d.MissChance);
                    if (miss > 0f && UnityEngine.Random.value < miss)
                    {
                        // Zeroing the hit and returning skips the resistance step entirely.
                        hit.ApplyModifier(0f);
                        a.Message(MessageHud.MessageType.TopLeft,
                            FefLoc.L("The blow strikes your displaced image!"));
                        FefItemFx.DisplaceHit(a);
                        return;
                    }
                }
                // The left-hand slot is included so an enchanted shield can also grant resistance.
                // Each piece applies separately, so two physical-resist pieces leave 0.75*0.75 =
                // 0.5625 of the physical damage.
                var worn = new[] { a.m_chestItem, a.m_legItem, a.m_helmetItem, a.m_leftItem };
                foreach (var w in worn)
                {
                    var e = FefAttune.Active(w);
                    if (e != null && !string.IsNullOrEmpty(e.Resist))
                    {
                        // Physical resistance cuts blunt, slash and pierce by a quarter, while any
                        // other named type is halved through the FefBestiary helpers.
                        if (e.Resist == "physical")
                        {
                            hit.m_damage.m_blunt *= 0.75f;
                            hit.m_damage.m_slash *= 0.75f;
                            hit.m_damage.m_pierce *= 0.75f;
                        }
                        else
                            FefBestiary.SetTypeDamage(hit, e.Resist,
                                FefBestiary.TypeDamage(hit, e.Resist) * 0.5f);
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("SRD item defense hook: " + ex.Message);
            }
        }
    }

    // --- treasure chest loot (magic variant, config gated) ---

    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    public static class FefSrdItems_ChestLoot_Patch
    {
        static void Postfix(Container __instance)
        {
            // Runs after vanilla fills the chest, only when MagicLoot is enabled and only for
            // prefabs whose name starts with TreasureChest.
            if (!FefBestiary.MagicLoot.Value) return;
            string pn = PrefabNames.Of(__instance.gameObject);
            if (!pn.StartsWith("TreasureChest")) return;
            // Random.value above 0.30 exits, so roughly 30% of qualifying chests get one extra
            // rolled item, whose tier comes from the prefab name.
            if (UnityEngine.Random.value > 0.30f) return; // extra loot on top of vanilla
            var item = FefSrdItems.RollLoot(FefSrdItems.ChestTier(pn));
            if (item != null) __instance.GetInventory().AddItem(item);
        }
    }

    // /fefitem console
    public class FefItemCommand : ConsoleCommand
    {
        public override string Name => "fefitem";
        public override bool IsCheat => true;
        public override string Help =>
            "fefitem list | give <id> [count] | enchant <enchant id> | enchants " +
            "| loot <tier> - SRD items.";
        /// <summary>
        /// Offers every item id together with the subcommand names for console completion.
        /// </summary>
        public override List<string> CommandOptionList() =>
            FefSrdItemsData.Items.Select(d => d.Id).Concat(
                new[] { "list", "give", "enchant", "enchants", "loot" }).ToList();

        public override void Run(string[] args)
        {
            var c = Console.instance;
            var p = Player.m_localPlayer;
            // With no arguments the command behaves as list.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "list";
            if (sub == "list")
            {
                c?.Print(FefLoc.L("SRD items (" + FefSrdItemsData.Items.Count + "): " +
                    string.Join(", ", FefSrdItemsData.Items.Select(d => d.Id)) +
                    (FefSrdItems.Failed.Count > 0
                        ? "\nNot registered: " + string.Join(", ", FefSrdItems.Failed) : "")));
                return;
            }
            if (sub == "enchants")
            {
                c?.Print(FefLoc.L("Enchantments: " +
                    string.Join(", ", FefSrdItemsData.Enchantments.Select(e => e.Id + " (" + e.Target + ")"))));
                return;
            }
            // list and enchants work without a player; every later branch needs one.
            if (p == null) { c?.Print(FefLoc.L("fefitem: no player.")); return; }
            if (sub == "give" && args.Length > 1)
            {
                var def = FefSrdItems.ById(args[1]);
                var prefab = def != null ? ObjectDB.instance.GetItemPrefab(def.Prefab) : null;
                if (prefab == null)
                { c?.Print(FefLoc.L("fefitem: unknown item " + args[1])); return; }
                // Count is clamped to 1..50, so "give x 200" gives 50; a missing or non-numeric
                // count gives 1.
                int n = args.Length > 2 && int.TryParse(args[2], out int parsed) ? Mathf.Clamp(parsed, 1, 50) : 1;
                p.GetInventory().AddItem(prefab, n);
                c?.Print(FefLoc.L("fefitem: gave " + n + " x " + def.Name));
                return;
            }
            if (sub == "enchant" && args.Length > 1)
            {
                c?.Print(FefLoc.L(FefSrdItems.ApplyRune(p, args[1])
                    ? "fefitem: enchanted." : "fefitem: couldn't enchant (unknown id or nothing equipped)."));
                return;
            }
            if (sub == "loot")
            {
                // Tier defaults to 3 when it is missing or not an integer; a null roll is reported
                // and nothing is added.
                int tier = args.Length > 1 && int.TryParse(args[1], out int parsed) ? parsed : 3;
                var loot = FefSrdItems.RollLoot(tier);
                if (loot == null) { c?.Print(FefLoc.L("fefitem: loot roll gave nothing.")); return; }
                p.GetInventory().AddItem(loot);
                c?.Print(FefLoc.L("fefitem: rolled " + Localization.instance.Localize(loot.m_shared.m_name) +
                    (FefSrdItems.EnchOf(loot) != null ? " (" + FefSrdItems.EnchOf(loot).Name + ")" : "")));
                return;
            }
            // Any unrecognised subcommand, or give or enchant without an id, prints the help text.
            c?.Print(FefLoc.L(Help));
        }
    }
}
