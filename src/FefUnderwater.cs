/*
 * Decides when underwater penalties apply to attacks, and halves fire damage taken by characters
 * in water. Why returns a reason string when a swimming player's hit is hampered, or null when it
 * is not. MonsterHampered flags swimming, non-flying monsters. The Damage prefix halves fire
 * before Character.Damage runs and counts each case in Soaked.
 */
using HarmonyLib;

namespace FairyRace
{
    /// <summary>
    /// Underwater combat: most weapons are hampered while swimming, and fire is halved in water.
    /// </summary>
    public static class FefUnderwater
    {
        public static int Soaked;

        /// <summary>
        /// The checks run in order. Crossbows, spears and knives are exempt. Bows are hampered even
        /// though they are ranged. Other ranged hits, and any hit while a spell is in progress, are
        /// exempt. Races with a swim speed are exempt, and everything else is hampered.
        /// </summary>
        public static string Why(Player p, HitData hit)
        {
            if (p == null || hit == null || !p.IsSwimming())
            {
                return null;
            }

            Skills.SkillType skill = hit.m_skill;
            if (skill == Skills.SkillType.Crossbows || skill == Skills.SkillType.Spears || skill == Skills.SkillType.Knives)
            {
                return null;
            }

            if (skill == Skills.SkillType.Bows)
            {
                return "underwater (a bow)";
            }

            if (hit.m_ranged || FairyCombat.CurrentSpell.HasValue)
            {
                return null;
            }

            if (FefRaceBody.HasSwimSpeed(Race.Get(p)))
            {
                return null;
            }

            return "underwater";
        }

        public static bool MonsterHampered(Character attacker)
        {
            if (attacker != null && !attacker.IsPlayer() && attacker.IsSwimming() && !attacker.m_flying)
            {
                MonsterAI ai = attacker.GetBaseAI() as MonsterAI;
                // A swimming monster without a MonsterAI counts as hampered, as does one whose AI
                // does not avoid land.
                return ai == null || !ai.m_avoidLand;
            }

            return false;
        }

        public static bool InWater(Character c)
        {
            return c != null && (c.IsSwimming() || c.InLiquidSwimDepth());
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefUnderwater_Fire_Patch
    {
        /// <summary>
        /// Changes the hit before damage is applied; for example, 20 fire becomes 10. Any exception
        /// is swallowed, so the hit goes ahead unchanged.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || hit.m_damage.m_fire <= 0f)
            {
                return;
            }

            try
            {
                if (!FefUnderwater.InWater(__instance))
                {
                    return;
                }

                hit.m_damage.m_fire *= 0.5f;
                FefUnderwater.Soaked++;
            }
            catch { }
        }
    }
}
