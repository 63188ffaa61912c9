/*
 * Spends one healer's-kit use to heal the wounded player within reach who has the lowest health
 * fraction. The use counter and the rest day it belongs to are kept as strings through CD.
 */
using System;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using System.Globalization;

namespace FairyRace
{
    public static class FefMedicine
    {
        // Healer's kit: ten tends per long rest let its carrier patch up the most wounded
        // character within reach using a Medicine check.
        public const string Key = "fef_kit_used", DayKey = "fef_kit_day";

        public static string Do(Player p)
        {
            if (p == null) return "fef: no character loaded.";
            int day = FifthEd.GetState(p).LastLongRestDay;
            // When the recorded day differs from the last long-rest day, the counter resets to
            // zero.
            if (CD.Get(p, DayKey, "") != day.ToString(CultureInfo.InvariantCulture))
            { CD.Set(p, DayKey, day.ToString(CultureInfo.InvariantCulture)); CD.Set(p, Key, "0"); }
            int used = CD.GetInt(p, Key);
            if (used >= 10) return "Your healer's kit is empty until your next long rest.";
            Player patient = Player.GetAllPlayers().Where(o => o != null && !o.IsDead()
                && Vector3.Distance(o.transform.position, p.transform.position) < 3f
                && o.GetHealth() < o.GetMaxHealth()).OrderBy(o => o.GetHealth() / Mathf.Max(1f, o.GetMaxHealth())).FirstOrDefault();
            if (patient == null) return "Nobody here needs patching up.";
            string how;
            bool ok = FefSkills.Check(p, Skill.Medicine, 10, "Tending wounds", out how);
            // A use is spent even if the check fails; 9 - used is the number left after this one.
            CD.Set(p, Key, (used + 1).ToString(CultureInfo.InvariantCulture));
            if (!ok) return "You fumble the bandages (" + how + "). Kit uses left: " + (9 - used) + ".";
            // Example: a d6 roll of 4 with WIS +2 at level 6 gives (4 + 2 + 3) × 4 = 36 health,
            // never less than 4.
            float heal = (UnityEngine.Random.Range(1, 7) + FifthEd.Mod(p, Abil.WIS) + PlayerLevel.Level(p) / 2f) * 4f;
            patient.Heal(Mathf.Max(4f, heal), true);
            return "You tend " + (patient == p ? "your own" : patient.GetPlayerName() + "'s") + " wounds: +" + Mathf.RoundToInt(Mathf.Max(4f, heal)) + " health (" + how + "). Kit uses left: " + (9 - used) + ".";
        }
    }
}
