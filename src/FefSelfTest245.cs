/*
 * Tests the Forsaken Faith rule by measuring the guardian power's duration and cooldown under
 * different deity, class and alignment settings and comparing them with a baseline. The baseline
 * comes from a Loki cleric using Eikthyr's power, which must not be blessed. The Thor steps then
 * expect fixed multiples of that baseline. Use clears the running effect and cooldown before each
 * activation, and class, deity, power and alignment are restored at the end, so the steps must run
 * in order from the first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace FairyRace
{
    /// <summary>Forsaken Faith (an optional rule): your god's blessing makes his
    /// Forsaken power last longer and come around sooner (twice as long and a quarter
    /// sooner for a cleric, half again and an eighth sooner otherwise), if he is your
    /// deity and your alignment suits his. Run via
    /// <c>fef selftest245</c>.</summary>
    public static class FefSelfTest245
    {
        /// <summary>
        /// A false check throws with its text, and that exception is the step's failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object s in Steps(player, Step, Log)) yield return s;
        }

        /// <summary>Use the guardian power now, and say how long it lasts and how long it is off for.</summary>
        private static (float ttl, float cd) Use(Player p)
        {
            // The effect is removed and the cooldown zeroed first, so the values read back come
            // from this activation alone.
            p.GetSEMan().RemoveStatusEffect(p.m_guardianSE.NameHash(), true);
            p.m_guardianPowerCooldown = 0f;
            p.ActivateGuardianPower();
            StatusEffect se = p.GetSEMan().GetStatusEffect(p.m_guardianSE.NameHash());
            // The duration comes from the effect now on the player, or -1 if none is there; the
            // cooldown is read from the player's field afterwards.
            return (se != null ? se.m_ttl : -1f, p.m_guardianPowerCooldown);
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            string cls0 = PlayerClass.Get(player);
            string deity0 = FairyDeities.Get(player);
            string power0 = player.GetGuardianPowerName();
            string align0 = FefAlignment.Get(player);
            // Set by the Loki step and used as the reference by every later comparison.
            float baseTtl = 0f, baseCd = 0f;

            yield return Step("v245 every Forsaken power has its god", () =>
            {
                // Each of the seven powers must map to a god and exist as a status effect, looked
                // up by the stable hash of its name.
                string[] all = { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Fader" };
                foreach (string p in all)
                {
                    E(FefForsakenFaith.GodOf.ContainsKey(p), p + " has no god");
                    E(ObjectDB.instance.GetStatusEffect(p.GetStableHashCode()) != null, p + " isn't a status effect");
                }
                /* Give the guardian power (Eikthyr), and set Thor's alignment. */
                player.SetGuardianPower("GP_Eikthyr");
                E(player.m_guardianSE != null, "no Eikthyr power");
                FefAlignment.Set(player, FefFeats120.DeityAlignment("Thor"), true);
            }, 0.2f);

            yield return Step("v245 a follower of Loki: Eikthyr is not his", () =>
            {
                PlayerClass.Set(player, "Cleric");
                FefAlignment.Set(player, FefFeats120.DeityAlignment("Loki"), true);
                FairyDeities.Set(player, "Loki");
                // Blessed counts blessings, so an unchanged count shows Loki's cleric got none for
                // Eikthyr's power.
                int blessed0 = FefForsakenFaith.Blessed;
                var u = Use(player);
                baseTtl = u.ttl;
                baseCd = u.cd;
                Log("  Loki's cleric: lasts " + baseTtl.ToString("0") + " s, back in " + baseCd.ToString("0") + " s");
                E(baseTtl > 0f && baseCd > 0f, "the power didn't work");
                E(FefForsakenFaith.Blessed == blessed0, "another god's power was blessed");
            }, 0.2f);

            yield return Step("v245 a fighter of Thor: half again as long", () =>
            {
                PlayerClass.Set(player, "Fighter");
                FefAlignment.Set(player, FefFeats120.DeityAlignment("Thor"), true);
                FairyDeities.Set(player, "Thor");
                var u = Use(player);
                Log("  Thor's fighter: lasts " + u.ttl.ToString("0") + " s, back in " + u.cd.ToString("0") + " s; " + FefForsakenFaith.LastLine);
                // Each comparison has a 1 s tolerance. For example, a 100 s baseline duration must
                // become about 150 s, and a 100 s cooldown about 87.5 s.
                E(Mathf.Abs(u.ttl - baseTtl * 1.5f) < 1f, "not 1.5x: " + u.ttl + " vs " + baseTtl);
                E(Mathf.Abs(u.cd - baseCd * 0.875f) < 1f, "the cooldown isn't 7/8: " + u.cd + " vs " + baseCd);
            }, 0.2f);

            yield return Step("v245 a cleric of Thor: twice as long, a quarter sooner", () =>
            {
                // Only the class changes from the fighter step; deity and alignment stay Thor's,
                // and a 100 s baseline now expects 200 s and 75 s.
                PlayerClass.Set(player, "Cleric");
                var u = Use(player);
                Log("  Thor's cleric: lasts " + u.ttl.ToString("0") + " s, back in " + u.cd.ToString("0") + " s");
                E(Mathf.Abs(u.ttl - baseTtl * 2f) < 1f, "not 2x: " + u.ttl);
                E(Mathf.Abs(u.cd - baseCd * 0.75f) < 1f, "the cooldown isn't 3/4: " + u.cd);
            }, 0.2f);

            yield return Step("v245 out of step with Thor's alignment: no blessing", () =>
            {
                /* The opposite corner of Thor's alignment. */
                string worst = FefFeats120.DeityAlignment("Thor");
                // Each axis flips to the opposite side of Thor's: a law or good value of 0 or more
                // becomes -1 and a negative one becomes 1, so a neutral axis also ends at -1.
                FefAlignment.Set(player, FefAlignment.FromAxes(FefAlignment.Law(worst) >= 0 ? -1 : 1, FefAlignment.Good(worst) >= 0 ? -1 : 1), true);
                // If even that corner is compatible with Thor, no blessing check is possible, and
                // the step only logs it.
                if (!FefAlignment.DeityCompatible(player, "Thor"))
                {
                    var u = Use(player);
                    E(Mathf.Abs(u.ttl - baseTtl) < 1f, "blessed against the god's alignment");
                }
                else
                    Log("  (every alignment is close enough to Thor's)");
            }, 0.2f);

            yield return Step("v245 clean up", () =>
            {
                // The running effect and cooldown are cleared before the old power is set back; a
                // null original power is restored as an empty name.
                player.GetSEMan().RemoveStatusEffect(player.m_guardianSE.NameHash(), true);
                player.m_guardianPowerCooldown = 0f;
                PlayerClass.Set(player, cls0);
                FefAlignment.Set(player, align0, true);
                FairyDeities.Set(player, deity0);
                player.SetGuardianPower(power0 ?? "");
            }, 0.2f);
        }
    }
}
