/*
 * Waits, optionally seeds a fixed player state and saves the profile, then logs a one-line summary
 * of race, class, feats, two skill levels, mod items and the FefVanillaSafe restore counters.
 * Seeding and saving happen only when the scope is "roundtrip139"; any other scope only logs.
 * State builds the summary string for both paths.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Self-test for profile persistence: sets deterministic race, class, feats, skills and mod items, saves the
    /// player profile, and logs the state that is present when the test runs again after a reconnect.
    /// </summary>
    public static class FefRoundTripTest
    {
        public static IEnumerator Run(Player p, string scope)
        {
            // As a coroutine, this three-second wait delays the test without blocking the frame.
            yield return new WaitForSeconds(3f);
            if (scope == "roundtrip139")
            {
                // deterministic pre-save values: race, class, two feats, two tracked skills and two mod items.
                Race.Set(p, "Fairy");
                PlayerClass.Set(p, "Wizard");
                var feats = p.GetComponent<FairyFeatState>();
                if (feats != null) { feats.SetActive(FairyFeat.Tough, true); feats.SetActive(FairyFeat.Alert, true); }
                var skills = p.GetSkills();
                // Each skill's level and accumulator are set directly, so the logged levels should
                // read back as 25 and 30.
                var flying = skills.GetSkill(FefFlyingSkill.Type); flying.m_level = 25f; flying.m_accumulator = 0.4f;
                var spell = skills.GetSkill(FefSpellcastingSkill.Type); spell.m_level = 30f; spell.m_accumulator = 0.2f;
                p.GetInventory().AddItem("FEF_SRD_PotionHealing", 3, 1, 0, 0L, "", false, false);
                p.GetInventory().AddItem("FEF_SRD_BootsSpeed", 1, 1, 0, 0L, "", false, false);
                // The save comes one second after the items are added, and the log two seconds
                // after the save.
                yield return new WaitForSeconds(1f);
                Game.instance.SavePlayerProfile(false, false);
                yield return new WaitForSeconds(2f);
            }
            // This log runs for every scope, so a run with another scope reports what was loaded.
            FairySelfTest.Log("ROUNDTRIP " + scope + ": " + State(p));
            FairySelfTest.Log("selftest done: roundtrip " + scope + " logged.");
        }

        public static string State(Player p)
        {
            var skills = p.GetSkills();
            var feats = p.GetComponent<FairyFeatState>();
            p.GetInventory().CountItems("$item_fef_srd_potionhealing", -1, true);
            int mod = 0; var names = new List<string>();
            // Stacks of items that IsModItem accepts are summed, and each is listed as prefab
            // name, "x", then stack.
            foreach (var it in p.GetInventory().GetAllItems())
                if (FefVanillaSafe.IsModItem(it)) { mod += it.m_stack; names.Add(it.m_dropPrefab.name + "x" + it.m_stack); }
            // Invariant culture keeps dots as decimal marks; "0.##" prints 25 as 25 and 12.345 as
            // 12.35. A null race shows "(Human)", and a missing feat component reports both feats
            // as False.
            return string.Format(CultureInfo.InvariantCulture,
                "race={0} class={1} tough={2} alert={3} flying={4:0.##} spellcasting={5:0.##} moditems={6} [{7}] restoredSkills={8} restoredItems={9} dropped={10} keys={11}",
                Race.Get(p) ?? "(Human)", PlayerClass.Get(p) ?? "(none)",
                feats != null && feats.Has(FairyFeat.Tough), feats != null && feats.Has(FairyFeat.Alert),
                skills.GetSkill(FefFlyingSkill.Type).m_level, skills.GetSkill(FefSpellcastingSkill.Type).m_level,
                mod, string.Join(",", names), FefVanillaSafe.RestoredSkills, FefVanillaSafe.RestoredItems,
                FefVanillaSafe.DroppedItems, p.m_customData.Count);
        }
    }
}
