/*
 * Walks the epic-boons rule from switched off through granting, picking and using boons. Grants go
 * through FefEpicBoons directly, while most picks go through the fef admin command via Fef, so
 * both paths are checked. The first step clears the three stored boon keys and sets both the cap
 * and the level to 20, and each later step builds on the boons picked before it. The last step
 * restores the switch, class, level bonus, cap and stored keys, then ends on a long rest.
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
    // 3. EPIC BOONS
    //
    // Off by default. At level 20 a boon can be granted and picked; XP past the
    // level cap earns the next one every 30,000. Fortitude adds health,
    // Resilience takes 10% off slashing damage, Spell Recall brings back a spent
    // slot once per long rest.
    // ---------------------------------------------------------------------------

    public static class FefSelfTest249
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        private static string Fef(string line, Action<string> Log)
        {
            // Runs one command line through FefAdmin.RunForTest, logs it with its indented reply,
            // and returns the trimmed reply so callers can check its start or contents.
            var j = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + j.Replace("\n", "\n    "));
            return j;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var on0 = FefEpicBoons.Enabled.Value;
            var cap0 = PlayerLevel.Cap.Value;
            var bonus0 = PlayerLevel.Bonus(player);
            var cls0 = PlayerClass.Get(player);
            var have0 = CD.Get(player, "fef_boons");
            var earned0 = CD.Get(player, "fef_boons_earned");
            var xp0 = CD.Get(player, "fef_boon_xp");
            // The first step's closure fills this in and the third step reads it, since both
            // lambdas share this local; it holds max health from before any boon.
            var hp0 = 0f;

            // -- off by default; then level 20 first
            yield return Step("v249 off by default; level 20 first", () =>
            {
                E(FefHouseRules.All.Any(r => r.DefKey.EndsWith(".EpicBoons") && r.RawValue == "false"), "House Rules doesn't list it (off)");
                FefEpicBoons.Enabled.Value = false;
                E(FefEpicBoons.Grant(player, "selftest").Contains("aren't in play"), "a boon while off");
                FefEpicBoons.Enabled.Value = true;
                CD.Set(player, "fef_boons", null);
                CD.Set(player, "fef_boons_earned", null);
                CD.Set(player, "fef_boon_xp", null);
                // The below-20 refusal can only be checked when the player starts below 20, so it
                // is skipped otherwise.
                if (PlayerLevel.Level(player) < 20) E(FefEpicBoons.Grant(player, "selftest").Contains("isn't level 20"), "a boon below level 20");
                PlayerLevel.Cap.Value = 20;
                PlayerLevel.SetLevel(player, 20);
                E(PlayerLevel.Level(player) == 20, "not level 20");
                hp0 = player.GetMaxHealth();
            }, 0.5f);

            yield return Step("v249 a DM's grant, then Fortitude: +40 health", () =>
            {
                Log("  " + FefEpicBoons.Grant(player, "selftest"));
                // One grant leaves one unspent boon. Picking Fortitude spends it, so the Speed
                // pick that follows must be refused.
                E(FefEpicBoons.Unspent(player) == 1, "no boon to pick");
                // An unknown name is answered with the boon list, whose reply starts with Boons:.
                E(Fef("boon pick nonsense", Log).StartsWith("Boons:"), "a made-up boon");
                E(Fef("boon pick fortitude", Log).StartsWith("Boon of Fortitude"), "couldn't pick Fortitude");
                E(Fef("boon pick speed", Log).Contains("no boon to pick"), "picked a second without earning it");
            }, 1.5f);

            yield return Step("v249 ... the health shows", () =>
            {
                Log("  max health " + hp0.ToString("0") + " -> " + player.GetMaxHealth().ToString("0"));
                // One point of slack is allowed below the 40, so a gain of 39 is the least
                // accepted.
                E(player.GetMaxHealth() >= hp0 + 39f, "Fortitude didn't add 40 health");
            }, 0.2f);

            yield return Step("v249 XP past the cap earns the next", () =>
            {
                var earned = FefEpicBoons.Earned(player);
                // XP past the cap adds up. 20,000 earns nothing; another 15,000 makes 35,000,
                // which earns one boon and leaves 5,000 stored toward the next.
                FefEpicBoons.OnXpPastCap(player, 20000);
                E(FefEpicBoons.Earned(player) == earned, "a boon before 30,000");
                FefEpicBoons.OnXpPastCap(player, 15000);
                E(FefEpicBoons.Earned(player) == earned + 1 && CD.GetInt(player, "fef_boon_xp") == 5000, "30,000 past the cap didn't earn one (left " + CD.GetInt(player, "fef_boon_xp") + ")");
                E(Fef("boon pick resilience", Log).StartsWith("Boon of Resilience"), "couldn't pick Resilience");
                // The same HitData is read back after Damage, so the check sees the values as the
                // damage path left them: the 100 slash must be cut to 90 while the 50 fire stays.
                var blow = new HitData();
                blow.m_damage.m_slash = 100f;
                blow.m_damage.m_fire = 50f;
                player.SetGodMode(true);   // the boon is tested, not the damage
                player.Damage(blow);
                player.SetGodMode(false);
                Log("  a 100 slash + 50 fire blow becomes " + blow.m_damage.m_slash + " slash + " + blow.m_damage.m_fire + " fire");
                E(Mathf.Approximately(blow.m_damage.m_slash, 90f) && Mathf.Approximately(blow.m_damage.m_fire, 50f), "Resilience didn't take 10% off the slash only");
            }, 0.2f);

            yield return Step("v249 Speed, and Spell Recall once per long rest", () =>
            {
                // Two more grants and picks bring the total to four boons with Fortitude and
                // Resilience, after which a further grant must report that the player has every
                // boon.
                FefEpicBoons.Grant(player, "selftest");
                FefEpicBoons.Pick(player, "Speed");
                FefEpicBoons.Grant(player, "selftest");
                FefEpicBoons.Pick(player, "Spell Recall");
                E(FefEpicBoons.Has(player, "Speed") && FefEpicBoons.Has(player, "Spell Recall"), "the boons weren't kept");
                E(FefEpicBoons.Grant(player, "selftest").Contains("every boon"), "a fifth boon");
                // Spell Recall on the cast menu
                PlayerClass.Set(player, "Wizard");
                // A long rest comes first, so the slots are full and the once-per-rest recall is
                // unused before the test spends them.
                FifthEd.LongRest(player);
                E(FefClassFeatures.Features(player).Any(f => f.Id == "SpellRecall"), "no Spell Recall on the G key");
                var left = FifthEd.SlotsLeft(player, 3);
                int _s; E(FifthEd.TrySpendSlot(player, 3, out _s, 3), "couldn't spend a 3rd-level slot");
                // Recall must return true and bring the 3rd-level count back to its value before
                // the spend; after a second spend in the same rest it must return false.
                E(FefEpicBoons.Recall(player) && FifthEd.SlotsLeft(player, 3) == left, "Spell Recall didn't bring the slot back");
                FifthEd.TrySpendSlot(player, 3, out _s, 3);
                E(!FefEpicBoons.Recall(player), "Spell Recall twice in a rest");
                Log("  " + FefEpicBoons.Status(player).Replace("\n", " | "));
            }, 0.2f);

            yield return Step("v249 clean up", () =>
            {
                CD.Set(player, "fef_boons", have0);
                CD.Set(player, "fef_boons_earned", earned0);
                CD.Set(player, "fef_boon_xp", xp0);
                FefEpicBoons.Enabled.Value = on0;
                PlayerClass.Set(player, cls0);
                // The level is put back by restoring the saved bonus, not by calling SetLevel.
                PlayerLevel.SetBonus(player, bonus0);
                PlayerLevel.Cap.Value = cap0;
                // A last long rest keeps the slots spent here from carrying over.
                FifthEd.LongRest(player);
            }, 0.5f);
        }
    }
}
