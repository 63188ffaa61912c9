/*
 * Exercises the costly-components rule against a live player. It first records the rule's switch
 * and the player's crystal, pearl and coin counts, then runs six labelled steps that flip the
 * rule, strip or give items and assert through E, which throws with the given message when a check
 * fails. The steps depend on their order: the rule is switched on in the second step and stays on
 * through the cast-gate step. The last step restores the switch and the three item counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // ---------------------------------------------------------------------------
    // 1. COSTLY COMPONENTS
    //
    // OFF by default. When on, a spell whose description asks for a component
    // won't cast without it in the pack; a consumed one is used up, a focus stays.
    // ---------------------------------------------------------------------------

    public static class FefSelfTest247
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Nothing runs until the returned enumerator is advanced; each advance yields whatever
        /// Step returned for the next step, in the order Steps declares them.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        private static void Give(Player p, string prefab, int n)
        {
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), n);
        }
        private static void TakeAll(Player p, string prefab)
        {
            // Inventory counts and removal go by the item's shared name, not the prefab name, so
            // the name is read off the prefab's ItemDrop first.
            var nm = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            var inv = p.GetInventory();
            var n = inv.CountItems(nm, -1, true);
            // The removal call is skipped when none are held.
            if (n > 0) inv.RemoveItem(nm, n, -1, true);
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // These snapshots are taken when enumeration starts, before any step runs, and the
            // clean-up step puts them back.
            var on0 = FefCostlyComponents.Enabled.Value;
            var crystal0 = FefCostlyComponents.Have(player, "Crystal");
            var pearl0 = FefCostlyComponents.Have(player, "AmberPearl");
            var coins0 = FefCostlyComponents.Have(player, "Coins");

            yield return Step("v247 off by default: no components asked", () =>
            {
                E(FefHouseRules.All.Any(r => r.DefKey.EndsWith(".CostlyComponents")), "House Rules doesn't list it");
                FefCostlyComponents.Enabled.Value = false;
                TakeAll(player, "Crystal");
                string why;
                // With the rule off, Check must return true even though every crystal was just
                // taken from the pack.
                E(FefCostlyComponents.Check(player, FairyAbility.Stoneskin, out why), "a component asked for while off");
            }, 0.2f);

            yield return Step("v247 on: Stoneskin without diamond dust is refused", () =>
            {
                FefCostlyComponents.Enabled.Value = true;
                // Refused is a running count, so each refusal is measured against its value just
                // before the check.
                var was = FefCostlyComponents.Refused;
                string why;
                E(!FefCostlyComponents.Check(player, FairyAbility.Stoneskin, out why), "cast without a crystal");
                Log("  " + why);
                E(FefCostlyComponents.Refused == was + 1 && why.Contains("crystal"), "no reason given");
                // and a spell that asks nothing is untouched
                string why2;
                E(FefCostlyComponents.Check(player, FairyAbility.MagicMissile, out why2), "a component asked of Magic Missile");
            }, 0.2f);

            yield return Step("v247 ... with it, the casting uses it up", () =>
            {
                // Two crystals are given so that one consumed cast leaves exactly 1, which tells a
                // used-up component apart from a focus.
                Give(player, "Crystal", 2);
                string why;
                E(FefCostlyComponents.Check(player, FairyAbility.Stoneskin, out why), "refused with a crystal in the pack");
                FefCostlyComponents.Consume(player, FairyAbility.Stoneskin);
                Log("  crystals left: " + FefCostlyComponents.Have(player, "Crystal"));
                E(FefCostlyComponents.Have(player, "Crystal") == 1, "the crystal wasn't used up");
            }, 0.2f);

            yield return Step("v247 a focus stays: Identify's pearl", () =>
            {
                TakeAll(player, "AmberPearl");
                string why;
                E(!FefCostlyComponents.Check(player, FairyAbility.Identify, out why), "Identify without its pearl");
                Give(player, "AmberPearl", 1);
                E(FefCostlyComponents.Check(player, FairyAbility.Identify, out why), "refused with the pearl");
                // Identify's pearl is a focus, so after Consume the count must still be 1.
                FefCostlyComponents.Consume(player, FairyAbility.Identify);
                E(FefCostlyComponents.Have(player, "AmberPearl") == 1, "the focus was used up");
            }, 0.2f);

            yield return Step("v247 the real cast gate refuses it too", () =>
            {
                TakeAll(player, "Coins");
                var refused0 = FefCostlyComponents.Refused;
                var traits = player.GetComponent<FairyTraits>();
                // TrySpend is the path a real cast takes. With no coins it must return false and
                // raise Refused by exactly one, showing that the same component check runs inside
                // it.
                var cast = traits.TrySpend(FairyAbility.FindFamiliar, 0f);
                Log("  Find Familiar with no coins: cast " + cast + ", refused " + (FefCostlyComponents.Refused - refused0)
                    + "; coins " + FefCostlyComponents.Have(player, "Coins")
                    + ", free cast " + traits.DebugFreeCast + "/" + traits.FreeCastInProgress);
                E(!cast && FefCostlyComponents.Refused == refused0 + 1, "the cast gate let it through");
            }, 0.2f);

            yield return Step("v247 clean up", () =>
            {
                FefCostlyComponents.Enabled.Value = on0;
                TakeAll(player, "Crystal");
                TakeAll(player, "AmberPearl");
                // Earlier steps added crystals and pearls, so those are cleared before the saved
                // counts are given back. Coins were only removed, so they are simply re-given. A
                // saved count of 0 gives nothing.
                if (crystal0 > 0) Give(player, "Crystal", crystal0);
                if (pearl0 > 0) Give(player, "AmberPearl", pearl0);
                if (coins0 > 0) Give(player, "Coins", coins0);
            }, 0.2f);
        }
    }
}
