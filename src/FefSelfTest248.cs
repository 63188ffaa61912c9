/*
 * Drives the lingering-injuries rule through forced d20 results. FefInjuries.TestRoll fixes each
 * roll, Roll stores an injury on the player, and the queries for ranged disadvantage, melee
 * penalty, speed, regeneration, rest healing and cures are checked against the injuries gathered
 * so far. Injuries pile up across steps, so later steps depend on earlier ones: the rest and cure
 * steps expect the eye, hand and foot from the first steps to still be there. The player's stored
 * injury string, the rule switch and god mode are saved first and restored in the last step.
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
    // 2. LINGERING INJURIES
    //
    // OFF by default. When on, a massive blow rolls a d20 on the injury table;
    // long rests heal the temporary injuries, Greater Restoration and
    // Regenerate cure the rest.
    // ---------------------------------------------------------------------------

    public static class FefSelfTest248
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var on0 = FefInjuries.Enabled.Value;
            var god0 = player.InGodMode();
            // This is the raw stored value, possibly null, so it can be written back unchanged.
            var inj0 = CD.Get(player, "fef_injuries");

            yield return Step("v248 off by default: no injuries", () =>
            {
                // Unlike in the component test, the House Rules entry is also checked for the raw
                // value false.
                E(FefHouseRules.All.Any(r => r.DefKey.EndsWith(".LingeringInjuries") && r.RawValue == "false"),
                    "House Rules doesn't list it (off)");
                FefInjuries.Enabled.Value = false;
                E(FefInjuries.Roll(player, "selftest") == null, "an injury while off");
                FefInjuries.Enabled.Value = true;
                // Any stored injuries are cleared so the steps below start from none.
                CD.Set(player, "fef_injuries", null);
            }, 0.2f);

            yield return Step("v248 a lost eye and a lost hand", () =>
            {
                // d20 of 1, then 2
                FefInjuries.TestRoll = 1;
                Log("  " + FefInjuries.Roll(player, "selftest"));
                FefInjuries.TestRoll = 2;
                Log("  " + FefInjuries.Roll(player, "selftest"));
                // An arrow hit carries the bows skill and the ranged flag, which is what
                // RangedDisadvantage is asked about.
                var arrow = new HitData { m_skill = Skills.SkillType.Bows, m_ranged = true };
                E(FefInjuries.RangedDisadvantage(player, arrow), "no ranged disadvantage with a lost eye");
                // the same through the attack roll
                var log = new List<string>();
                // The same hit then goes through FifthEdCombat.Advantage, which must list the lost
                // eye among the reasons it writes to the log.
                arrow.SetAttacker(player);
                FifthEdCombat.Advantage(player, player, arrow, log);
                E(log.Contains("a lost eye"), "the attack roll doesn't know the eye: " + string.Join(", ", log.ToArray()));
                // melee with a lost hand
                var melee = new HitData { m_skill = Skills.SkillType.Swords };
                // A sword hit has no ranged flag, so the melee penalty applies, and it must be
                // exactly 2.
                E(FefInjuries.MeleePenalty(player, melee) == 2, "no -2 with a lost hand");
            }, 0.2f);

            yield return Step("v248 a lost foot and a limp: slower", () =>
            {
                FefInjuries.TestRoll = 3;
                FefInjuries.Roll(player, "selftest");   // foot
                FefInjuries.TestRoll = 4;
                FefInjuries.Roll(player, "selftest");   // limp
                // A lost foot and a limp together must give a penalty of 0.45; Approximately
                // absorbs float rounding.
                E(Mathf.Approximately(FefInjuries.SpeedPenalty(player), 0.45f),
                    "speed penalty " + FefInjuries.SpeedPenalty(player));
            }, 0.2f);

            yield return Step("v248 internal injury, a festering wound, a minor scar", () =>
            {
                FefInjuries.TestRoll = 6;
                FefInjuries.Roll(player, "selftest");
                FefInjuries.TestRoll = 15;
                FefInjuries.Roll(player, "selftest");
                FefInjuries.TestRoll = 18;
                Log("  " + FefInjuries.Roll(player, "selftest"));
                // This is exact float equality, so the regen values must come out as exactly 0.5
                // and 0.25.
                E(FefInjuries.StaminaRegen(player) == 0.5f && FefInjuries.HealthRegen(player) == 0.25f, "stamina/health regen not slowed");
                // The roll of 18 is logged, but Get must not hold a minor key afterwards.
                E(!FefInjuries.Get(player).ContainsKey("minor"), "a minor scar was kept");
                Log("  " + FefInjuries.Text(player).Replace("\n", " | "));
            }, 0.2f);

            yield return Step("v248 long rests heal the temporary ones", () =>
            {
                // After three long rests the limp and the internal injury must be gone, while the
                // eye, hand and foot from the earlier steps must remain.
                for (var i = 0; i < 3; i++) FefInjuries.OnLongRest(player);
                var had = FefInjuries.Get(player);
                Log("  after 3 long rests: " + string.Join(", ", had.Keys.ToArray()));
                E(!had.ContainsKey("limp") && !had.ContainsKey("internal"), "the limp or internal injury didn't heal");
                E(had.ContainsKey("eye") && had.ContainsKey("hand") && had.ContainsKey("foot"), "a permanent injury healed by rest");
            }, 0.2f);

            yield return Step("v248 Greater Restoration, then Regenerate", () =>
            {
                FefInjuries.TestRoll = 9;
                FefInjuries.Roll(player, "selftest");
                // Cure(false) must remove the ribs injury from a roll of 9 yet keep the eye;
                // Cure(true) must then leave no injury at all.
                FefInjuries.Cure(player, false);
                var left = FefInjuries.Get(player);
                E(!left.ContainsKey("ribs") && left.ContainsKey("eye"), "Greater Restoration cured the wrong ones");
                FefInjuries.Cure(player, true);
                E(FefInjuries.Get(player).Count == 0, "Regenerate left injuries");
            }, 0.2f);

            yield return Step("v248 a massive blow rolls on the table", () =>
            {
                FefInjuries.TestRoll = 4;
                // God mode is turned off and health filled so the blow lands in full. The blow is
                // 60% of max health in blunt damage, so at 200 max health the hit is 120, and
                // Taken must rise past its earlier value.
                player.SetGodMode(false);
                player.Heal(player.GetMaxHealth(), false);
                var taken0 = FefInjuries.Taken;
                var hit = new HitData { m_point = player.GetCenterPoint() };
                hit.m_damage.m_blunt = player.GetMaxHealth() * 0.6f;
                player.Damage(hit);
                Log("  health " + player.GetHealth().ToString("0") + "/" + player.GetMaxHealth().ToString("0") + "; " + FefInjuries.LastLine);
                E(FefInjuries.Taken > taken0, "no injury from a blow of 60% of your health");
            }, 0.5f);

            yield return Step("v248 clean up", () =>
            {
                // The forced roll is set to -1, the saved injury string is put back, and the test
                // blow is healed off before god mode is restored.
                FefInjuries.TestRoll = -1;
                CD.Set(player, "fef_injuries", inj0);
                FefInjuries.Enabled.Value = on0;
                player.Heal(player.GetMaxHealth(), false);
                player.SetGodMode(god0);
            }, 0.2f);
        }
    }
}
