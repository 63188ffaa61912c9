/*
 * Defines the Genie and Undead warlock patrons: subclass descriptions, the spells each grants by
 * level, and a config switch that hides Undead from the subclass lists. The patrons' features and
 * hit hooks run through static helpers, and the Form of Dread bonus and the hit cooldown
 * timestamps are held in static fields. Three Harmony patches wire them into the game for the
 * local player only: frighten is refused during Form of Dread, the dread bonus is added to the
 * food health total, and a death check first tries Necrotic Husk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Two named warlock patrons:
    //
    // The Genie: Genie's Wrath - once a second your hits add two times proficiency thunder.
    // The vessel features come from FefGenieVessel.
    //
    // The Undead (optional, house rule UndeadPatron): Form of Dread (G, uses per long rest):
    // for a minute +1d10+level doubled health, no fear, and hits can frighten in six-second
    // pulses. Grave Touched (6): hits add necrotic damage (5 x level scale, x2 in the form).
    // Necrotic Husk (10): resistance to necrotic, and once a long rest death lets go - 1
    // health and a 9 m necrotic burst.
    public static class FefPatrons
    {
        public const string Genie = "Genie";
        public const string Undead = "Undead";
        public const string DreadBuff = "FormOfDread";

        public static ConfigEntry<bool> UndeadPatron;

        public static readonly SubclassDef[] New =
        {
            new SubclassDef(Genie, "Warlock", "The Genie",
                "Genie's Vessel: a bottle that holds a little room. Genie's Wrath: once a second your hits add thunder damage (2 x proficiency bonus). Bottled Respite (G or use the vessel): once per long rest, step into the room inside the bottle; leaving brings you back where you were. Sanctuary Vessel (10): up to five friends you invite (fef vessel invite <name>) come along if they stand next to you."),
            new SubclassDef(Undead, "Warlock", "The Undead",
                "Form of Dread (G, proficiency bonus uses per long rest): for a minute you gain extra health, can't be frightened, and your hits can frighten. Grave Touched (6): your hits add necrotic damage. Necrotic Husk (10): resistance to necrotic, and once per long rest you cheat death in a necrotic burst."),
        };

        /// <summary>
        /// Each tuple pairs a subclass id, a granted ability and the level it unlocks at;
        /// GreaterInvisibility is listed for both patrons at 7.
        /// </summary>
        public static readonly (string sub, FairyAbility ab, int level)[] Grants =
        {
            (Genie, FairyAbility.Thunderwave, 1), (Genie, FairyAbility.GustOfWind, 3),
            (Genie, FairyAbility.CreateFoodAndWater, 5), (Genie, FairyAbility.WindWall, 5),
            (Genie, FairyAbility.GreaterInvisibility, 7),
            (Undead, FairyAbility.Bane, 1), (Undead, FairyAbility.FalseLife, 1),
            (Undead, FairyAbility.BlindnessDeafness, 3), (Undead, FairyAbility.DeathWard, 7),
            (Undead, FairyAbility.GreaterInvisibility, 7),
        };

        public static void Init(ConfigFile cfg)
        {
            UndeadPatron = cfg.Bind("2 House Rules", "UndeadPatron", false,
                FairyRacePlugin.AdminOnly("Offer the optional Undead patron to warlocks (Form of Dread, Grave Touched, Necrotic Husk). Off = hidden from the subclass lists; a warlock who already has it keeps it."));
        }
        /// <summary>
        /// Every id other than Undead is offered. Undead is offered only once Init has bound the
        /// setting and it is on.
        /// </summary>
        public static bool Offered(string id) => id != Undead || (UndeadPatron != null && UndeadPatron.Value);
        /// <summary>
        /// Names the config option that controls an id, for display; empty for ids without one.
        /// </summary>
        public static string OptionText(string id) => id == Undead ? "[2 House Rules] " + nameof(UndeadPatron) : "";

        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            // Only Undead adds its own feature here; Genie delegates to the vessel, and other
            // subclasses add nothing.
            string sub = Subclass.Get(p);
            if (sub == Undead)
                r.Add(new FefClassFeatures.Feature
                {
                    Id = DreadBuff, Name = "Form of Dread",
                    Text = "For a minute: +1d10+" + PlayerLevel.Level(p) + " (x2) health, you can't be frightened, and every 6 s a creature you hit makes a WIS save or is frightened. " + FifthEd.ResourceLeft(p, DreadBuff) + "/" + FifthEd.ResourceMax(p, DreadBuff) + " left (long rest).",
                    Use = UseDread
                });
            if (sub == Genie) FefGenieVessel.AddFeatures(p, r);
        }

        // Form of Dread: for 60 s +1d10+level (doubled) health, immune to fear,
        // hits can frighten (6 s WIS-save pulse).
        private static float s_dreadHp;
        public static bool InDread(Player p) => FefBuffs.Has(p, DreadBuff);
        public static bool UseDread(Player p)
        {
            // Checked before spending, so pressing again while active costs no use.
            if (InDread(p)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("You are already in your Form of Dread.")); return false; }
            if (!FifthEd.TrySpendResource(p, DreadBuff, 1)) return false;
            // Range(1, 11) on integers yields 1–10. Example: roll 7 at level 5 gives (7 + 5) × 2 =
            // 24 health.
            s_dreadHp = (UnityEngine.Random.Range(1, 11) + PlayerLevel.Level(p)) * 2f;
            // The buff is added before healing, so DreadHealth, and with it the food health total,
            // already include the bonus.
            FefBuffs.Add(p, DreadBuff, 60f);
            FefCond.Remove(p, Cond.Frightened);
            p.Heal(s_dreadHp, true);
            FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Necrotic, 3f);
            try { p.StartEmote("roar", true); } catch { }
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Form of Dread! (+" + Mathf.RoundToInt(s_dreadHp) + " health for a minute)"));
            return true;
        }
        /// <summary>
        /// Reports the last rolled bonus only while the buff is active, and 0 otherwise.
        /// </summary>
        public static float DreadHealth(Player p) => InDread(p) ? s_dreadHp : 0f;

        // Grave Touched, Genie's Wrath and the dread fear pulse on the player's hits.
        public static void AttackerHit(Player p, Character target, HitData hit)
        {
            string sub = Subclass.Get(p);
            // At most one thunder bonus per second, however many hits land. Example: proficiency
            // +3 adds 6 thunder.
            if (sub == Genie && Time.time - s_wrathAt >= 1f)
            {
                s_wrathAt = Time.time;
                FefDamage.Add(ref hit.m_damage, Dmg5.Thunder, 2f * FifthEd.ProficiencyBonus(p));
            }
            else if (sub == Undead)
            {
                bool dread = InDread(p);
                // From level 6; limited to once per second, and doubled while in Form of Dread.
                if (PlayerLevel.Level(p) >= 6 && Time.time - s_graveAt >= 1f)
                {
                    s_graveAt = Time.time;
                    FefDamage.Add(ref hit.m_damage, Dmg5.Necrotic, 5f * SubclassMechanics.LevelScale(p) * (dread ? 2f : 1f));
                }
                // The fear pulse fires at most every 6 s and only against living targets; a failed
                // WIS save frightens for 6 s.
                if (dread && Time.time - s_fearAt >= 6f && !target.IsDead())
                {
                    s_fearAt = Time.time;
                    string line;
                    if (!FefSaves.Creature(target, Abil.WIS, FifthEd.SpellSaveDC(p), true, "Form of Dread", out line, Cond.Frightened))
                    {
                        FefCond.Apply(target, Cond.Frightened, 6f);
                        FefSaves.ShowSaveText(target, false, Abil.WIS);
                    }
                }
            }
        }
        public static void VictimHit(Player p, HitData hit)
        {
            // Applies from level 10 and halves the hit's m_damage component.
            if (Subclass.Is(p, Undead) && PlayerLevel.Level(p) >= 10) hit.m_damage.m_damage *= 0.5f; // necrotic resistance
        }

        // Necrotic Husk: death lets go once a long rest; called from the Character.CheckDeath Prefix.
        public static bool TryHusk(Player p)
        {
            if (!Subclass.Is(p, Undead) || PlayerLevel.Level(p) < 10) return false;
            // The resource is spent before anything else, so a husk that throws afterwards still
            // uses up the long-rest charge.
            if (!FifthEd.TrySpendResource(p, "NecroticHusk", 1, true)) return false;
            p.SetHealth(1f);
            // Two d10 plus level, doubled. Example: 4 + 9 at level 10 gives (4 + 9 + 10) × 2 = 46
            // necrotic to each enemy within 9 m.
            float burst = (UnityEngine.Random.Range(1, 11) + UnityEngine.Random.Range(1, 11) + PlayerLevel.Level(p)) * 2f;
            // Copies the enemy list before dealing damage to it.
            foreach (var m in SubclassMechanics.EnemiesNear(p.transform.position, 9f, p).ToList())
                SubclassMechanics.DealDamage(p, m, FefDamage.Make(Dmg5.Necrotic, burst));
            FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Necrotic, 9f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Necrotic Husk: death lets go of you in a burst of necrotic power!"));
            FefDiceLog.Add("Necrotic Husk: 0 health -> 1, " + Mathf.RoundToInt(burst) + " necrotic to creatures within 9 m");
            return true;
        }
        private static float s_wrathAt = -99f, s_graveAt = -99f, s_fearAt = -99f;
    }

    [HarmonyPatch(typeof(FefCond), nameof(FefCond.Apply))]
    public static class FefPatrons_Dread_Fear_Patch
    {
        /// <summary>
        /// Skips FefCond.Apply and reports failure when frighten targets the local player during
        /// Form of Dread; every other call runs unchanged.
        /// </summary>
        private static bool Prefix(Character target, Cond k, ref bool __result)
        {
            if (k == Cond.Frightened && target is Player p && p == Player.m_localPlayer && FefPatrons.InDread(p)) { __result = false; return false; }
            return true;
        }
    }

    // extra health of the Form of Dread joins the food health total
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class FefPatrons_DreadHealth_Patch
    {
        private static void Postfix(Player __instance, ref float hp)
        {
            // hp is the health total written by GetTotalFoodValue; the dread bonus is added on top
            // for the local player only.
            if (__instance == Player.m_localPlayer) hp += FefPatrons.DreadHealth(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    public static class FefPatrons_Husk_Patch
    {
        /// <summary>
        /// Runs after prefixes of normal priority, so it can see when one of them has already
        /// cancelled the death check.
        /// </summary>
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static bool Prefix(Character __instance, bool __runOriginal)
        {
            // Keeps a cancellation made by an earlier prefix.
            if (!__runOriginal) return false;
            // Acts only on the living local player at or below 0 health, outside god mode; every
            // other case runs the normal death check.
            if (!(__instance is Player p) || p != Player.m_localPlayer || p.IsDead() || p.GetHealth() > 0f || p.InGodMode()) return true;
            // A successful husk cancels the death check. An exception is logged and lets death
            // proceed.
            try { return !FefPatrons.TryHusk(p); }
            catch (Exception e) { Jotunn.Logger.LogWarning($"Necrotic Husk: {e.Message}"); return true; }
        }
    }
}
