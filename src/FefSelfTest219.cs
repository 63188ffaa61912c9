/*
 * Runs an ordered set of in-game checks on item growth: an enchanted item gains experience, steps
 * up its plus and damage, is capped by its rarity, pauses when not attuned or when the feature
 * switch is off, and gains experience from a kill. Run forwards each value Steps yields, and each
 * Step call gets a name, a check delegate and a number. The delegates share the sword, axe, boar
 * and base-damage locals, so later steps depend on earlier ones having run in order. The feature
 * switch, attunement flag and held weapon are saved first and restored in the last step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest219
    {
        /// <summary>
        /// Throws with the given message when a check is false, which is how every step reports a
        /// failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        /// <summary>
        /// Adds one item of the prefab to the player's inventory and tags it with an enchant id in
        /// its custom data. The new item is found by diffing the inventory before and after the
        /// add; if no new entry appears, First throws and the step fails.
        /// </summary>
        private static ItemDrop.ItemData Make(Player p, string prefab, string ench)
        {
            var inv = p.GetInventory();
            var before = inv.GetAllItems().ToList();
            inv.AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            var it = inv.GetAllItems().Except(before).First();
            it.m_customData["fef_ench"] = ench;
            return it;
        }

        private static float Dmg(ItemDrop.ItemData it) { return it.GetDamage().GetTotalDamage(); }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // These are captured before any step runs so that cleanup can put the player's
            // switches and weapon back.
            var on0 = FefItemGrowth.On.Value;
            var att0 = FefAttune.TestOn;
            var weapon0 = player.GetCurrentWeapon();
            ItemDrop.ItemData sword = null, axe = null;
            Character boar = null;
            // The sword's damage before any growth, which a later step compares against once
            // growth is switched off.
            float d0 = 0f;

            yield return Step("v219 a very rare +1 sword steps up at 25", delegate
            {
                FefItemGrowth.On.Value = true;
                FefAttune.TestOn = false;
                FefSrdItems.Enchants["TestGrowVR"] = new SrdEnch { Id = "TestGrowVR", Name = "Test Blade", Target = EnchTarget.Weapon, Plus = 1, Rarity = "very rare" };
                FefSrdItems.Enchants["TestGrowU"] = new SrdEnch { Id = "TestGrowU", Name = "Test Axe", Target = EnchTarget.Weapon, Plus = 0, Rarity = "uncommon" };
                sword = Make(player, "SwordIron", "TestGrowVR");
                d0 = Dmg(sword);
                // Thirty experience is past the 25 mark the step name gives, so growth must read
                // 1.
                FefItemGrowth.AddXp(player, sword, 30, "selftest");
                float d1 = Dmg(sword);
                Log("  growth " + FefItemGrowth.Growth(sword) + ", damage " + d0.ToString("0.0") + " -> " + d1.ToString("0.0") + "; " + FefItemGrowth.Tooltip(sword));
                E(FefItemGrowth.Growth(sword) == 1, "growth " + FefItemGrowth.Growth(sword) + " at 30");
                // The check expects damage to scale by 12/11 with the extra plus, so a base of
                // 11.0 must read 12.0.
                E(Mathf.Abs(d1 / d0 - 12f / 11f) < 0.01f, "the damage didn't go from +1 to +2 (x" + (d1 / d0).ToString("0.000") + ")");
            }, 0.1f);

            yield return Step("v219 the step to +3 needs Bloodgold", delegate
            {
                // This brings the total to 30 + 50 = 80; growth must still be 1 and the tooltip
                // must name Bloodgold as what the next step needs.
                FefItemGrowth.AddXp(player, sword, 50, "selftest");
                Log("  80 experience: growth " + FefItemGrowth.Growth(sword) + "; " + FefItemGrowth.Tooltip(sword));
                E(FefItemGrowth.Xp(sword) == 80, "experience " + FefItemGrowth.Xp(sword));
                E(FefItemGrowth.Growth(sword) == 1, "it grew to +3 on iron");
                E(FefItemGrowth.Tooltip(sword).Contains("Bloodgold"), "the tooltip doesn't say Bloodgold");
            }, 0.1f);

            yield return Step("v219 an uncommon item grows one step only", delegate
            {
                axe = Make(player, "AxeIron", "TestGrowU");
                // Even 250 experience must leave an uncommon item at one step.
                FefItemGrowth.AddXp(player, axe, 250, "selftest");
                E(FefItemGrowth.Growth(axe) == 1, "uncommon grew " + FefItemGrowth.Growth(axe) + " steps");
            }, 0.1f);

            yield return Step("v219 not attuned: no growth, no experience - and it keeps what it had", delegate
            {
                FefAttune.TestOn = true;
                var ench = FefSrdItems.Enchants["TestGrowVR"];
                // This gives the shared enchant an added fire part during this step, and the part
                // is cleared again at the end of it.
                ench.AddType = "fire"; ench.AddFrac = 0.1f;
                int x = FefItemGrowth.Xp(sword);
                FefItemGrowth.AddXp(player, sword, 10, "selftest");
                E(FefItemGrowth.Xp(sword) == x, "experience added while not attuned");
                E(FefItemGrowth.Bonded(sword) == null, "bonded while not attuned");
                // With attunement checks off again, the experience and growth from before must
                // still be there.
                FefAttune.TestOn = false;
                E(FefItemGrowth.Xp(sword) == x && FefItemGrowth.Growth(sword) == 1, "it lost its growth");
                ench.AddType = null; ench.AddFrac = 0f;
            }, 0.1f);

            yield return Step("v219 ItemProgression off: no growth", delegate
            {
                FefItemGrowth.On.Value = false;
                // With the switch off, growth must read 0 and damage must match the original d0.
                E(FefItemGrowth.Growth(sword) == 0 && Mathf.Abs(Dmg(sword) - d0) < 0.01f, "it still grows with the switch off");
                FefItemGrowth.On.Value = true;
            }, 0.1f);

            yield return Step("v219 a kill with it in hand", delegate
            {
                player.EquipItem(sword, true);
                // This spawns a boar 3 units in front of the player for the kill test.
                var go = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), player.transform.position + player.transform.forward * 3f, Quaternion.identity);
                boar = go.GetComponent<Character>();
            }, 0.5f);
            // This is declared outside the delegates so the next step can compare against the
            // experience read just before the blow.
            int xpKill = 0;
            yield return Step("v219 the blow", delegate
            {
                xpKill = FefItemGrowth.Xp(sword);
                var hit = new HitData();
                hit.m_point = boar.GetCenterPoint();
                // The huge slash value makes the single hit lethal, and the player is set as
                // attacker so the kill can be tied to the held sword.
                hit.m_damage.m_slash = 9999f;
                hit.SetAttacker(player);
                boar.Damage(hit);
            }, 1.0f);
            yield return Step("v219 the kill counted", delegate
            {
                Log("  experience " + xpKill + " -> " + FefItemGrowth.Xp(sword) + " (" + FefItemGrowth.LastEvent + ")");
                // A destroyed Unity object compares equal to null, so a boar that is already
                // removed also counts as dead.
                E(boar == null || boar.IsDead(), "the boar didn't die");
                // A kill must add exactly one experience.
                E(FefItemGrowth.Xp(sword) == xpKill + 1, "the kill didn't count");
            }, 0.1f);

            yield return Step("v219 cleanup", delegate
            {
                // The sword is unequipped before it is removed, and the old weapon is re-equipped
                // only if it is still in the inventory.
                if (sword != null) { player.UnequipItem(sword, true); player.GetInventory().RemoveItem(sword); }
                if (axe != null) player.GetInventory().RemoveItem(axe);
                if (weapon0 != null && player.GetInventory().ContainsItem(weapon0)) player.EquipItem(weapon0, true);
                FefSrdItems.Enchants.Remove("TestGrowVR");
                FefSrdItems.Enchants.Remove("TestGrowU");
                FefItemGrowth.On.Value = on0;
                FefAttune.TestOn = att0;
            }, 0.2f);
        }
    }
}
