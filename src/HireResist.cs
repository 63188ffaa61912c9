/*
 * Holds two separate helpers. A Harmony patch on Humanoid.BlockAttack records, before a block,
 * which durable item a hireling blocks with and its durability in 5% buckets; after the block it
 * saves the hireling's pack only if that bucket changed, so small wear does not cause a save on
 * every hit. FefResistInfo turns the player's current damage modifiers into localized text: a
 * rules paragraph, a name for each tier, and the list of the eight checked damage types whose
 * modifier is not Normal.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // A hireling's blocking wears its shield or weapon; its pack is saved whenever the durability crosses a 5% step.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    public static class FefHire_BlockWear_Patch
    {
        /// <summary>
        /// Carried from Prefix to Postfix through Harmony's __state; the default value, with a null
        /// Item, means there is nothing to watch.
        /// </summary>
        struct St { public ItemDrop.ItemData Item; public int Bucket; }

        static int Bucket(ItemDrop.ItemData it)
        {
            // Gives durability as twentieths of the maximum, floored; the 0.01 floor avoids a
            // division by zero. Example: maximum 200 and durability 150 give 15; wearing down to
            // 149 gives 14, which crosses a step.
            return Mathf.FloorToInt(it.m_durability / Mathf.Max(0.01f, it.GetMaxDurability()) * 20f);
        }

        static void Prefix(Humanoid __instance, out St __state)
        {
            __state = default(St);
            try
            {
                // Players, and humanoids without a FefHireling, leave the state empty, so Postfix
                // does nothing for them.
                if (__instance.IsPlayer() || !__instance.TryGetComponent<FefHireling>(out _)) return;
                // The left-hand item is taken first; the current weapon is used only when the left
                // hand is empty.
                ItemDrop.ItemData item = __instance.m_leftItem ?? __instance.GetCurrentWeapon();
                if (item != null && item.m_shared.m_useDurability) __state = new St { Item = item, Bucket = Bucket(item) };
            }
            catch { }
        }

        static void Postfix(Humanoid __instance, St __state)
        {
            try
            {
                if (__state.Item == null) return;
                // The bucket is read again after the original method has run; a different value
                // means the block wore the item across a 5% step.
                if (Bucket(__state.Item) != __state.Bucket && __instance.TryGetComponent(out FefHireling hire) && hire.Pack != null)
                    hire.Pack.Save();
            }
            catch { }
        }
    }

    // Player-side subsystem: the full tiered-resistance rules text and your own sheet/Character-tab block
    // (what the racial and class tiers and your worn/equipped feat tiers currently make you take less/more from).
    public static class FefResistInfo
    {
        public static string RulesText()
        {
            return FefLoc.L("Resistances: gear takes the best single tier (no stacking); your race, class ward and feats each add one more tier on top, up to very resistant (75% less). Immunity is absolute.");
        }

        public static string TierName(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.SlightlyResistant: return FefLoc.L("slightly resistant (-25%)");
                case HitData.DamageModifier.Resistant: return FefLoc.L("resistant (-50%)");
                case HitData.DamageModifier.VeryResistant: return FefLoc.L("very resistant (-75%)");
                case HitData.DamageModifier.Immune: return FefLoc.L("immune");
                case HitData.DamageModifier.Ignore: return FefLoc.L("unaffected");
                case HitData.DamageModifier.SlightlyWeak: return FefLoc.L("slightly weak (+25%)");
                case HitData.DamageModifier.Weak: return FefLoc.L("weak (+50%)");
                case HitData.DamageModifier.VeryWeak: return FefLoc.L("very weak (+100%)");
                default: return FefLoc.L("normal");
            }
        }

        /// <summary>
        /// These are the damage types checked, in the order they appear in the sheet text.
        /// </summary>
        static readonly HitData.DamageType[] Types = new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
            HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit };

        // Only the types you've actually been tiered on (normal types are noise).
        public static List<string> Effective(Player p)
        {
            var list = new List<string>();
            if (p == null) return list;
            HitData.DamageModifiers mods = p.GetDamageModifiers();
            foreach (HitData.DamageType t in Types)
            {
                HitData.DamageModifier m = mods.GetModifier(t);
                // Damage type names pass through localization by their enum name.
                if (m != HitData.DamageModifier.Normal) list.Add(FefLoc.L(t.ToString()) + ": " + FefResistInfo.TierName(m));
            }
            return list;
        }

        public static string SheetText(Player p)
        {
            List<string> eff = FefResistInfo.Effective(p);
            // When no type is tiered, a fixed sentence takes the place of the list.
            return FefResistInfo.RulesText() + " " + (eff.Count == 0
                ? FefLoc.L("Right now you have no resistances.")
                : FefLoc.L("Right now:") + " " + string.Join(", ", eff.ToArray()) + ".");
        }
    }
}
