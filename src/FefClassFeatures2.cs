using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // The level 14-20 features of the SRD classes: score and save bonuses,
    // free Wizard casts, resource pools, Features-tab rows, the short rest
    // hook, a once-a-second tick and the sheet lines.
    public static class FefClassFeatures20
    {
        public const string MasteryKey = "fef_mastery", SignatureKey = "fef_signature";
        /// <summary>
        /// Fight state from the previous tick. The start-of-fight refills run only when this flips
        /// to true.
        /// </summary>
        private static bool s_inFight;

        private static string Cls(Player p) { return PlayerClass.Get(p); }
        private static int Lvl(Player p) { return PlayerLevel.Level(p); }

        // The class level gate of one SRD level.
        public static bool At(Player p, string cls, int phbLevel)
        { return p != null && FefPhbGates.Lvl(p, cls) >= PlayerLevel.Phb(phbLevel); }

        // ---- Barbarian 20 Primal Champion ----
        public static int ScoreBonus(Player p, Abil a)
        { return (a == Abil.STR || a == Abil.CON) && At(p, "Barbarian", 20) ? 4 : 0; }

        // ---- saving throw proficiencies added on top of FifthEd's table ----
        // Monk 14 Diamond Soul is proficient in every save; Rogue 15 Slippery
        // Mind in Wisdom. Class saves are skipped: their bases already carry
        // the bonus (so the level rule adds nothing twice).
        public static int SaveBonus(Player p, Abil a)
        {
            // A null player, or a save the class already has, adds nothing. This keeps proficiency
            // from counting twice.
            if (p == null || FifthEd.SaveProficiencies(Cls(p)).Contains(a)) return 0;
            // Monk 14 covers every save and Rogue 15 only Wisdom. With both, the bonus is still
            // added once.
            if (At(p, "Monk", 14) || (a == Abil.WIS && At(p, "Rogue", 15)))
                return FifthEd.ProficiencyBonus(p);
            return 0;
        }

        // ---- Bard 10/14/18 Magical Secrets ----

        // Magical Secrets (PHB 59): six spells known beyond the class list at
        // level 18, added to the subclass count of FefSubclassLadder.
        public static int MagicalSecretsCount(Player p)
        {
            // Below level 10 gives 0, 10-13 gives 2, 14-17 gives 4, 18+ gives 6. This is then
            // added to the subclass's extra secrets.
            int bard = !At(p, "Bard", 10) ? 0 : At(p, "Bard", 18) ? 6 : At(p, "Bard", 14) ? 4 : 2;
            return FefSubclassLadder.ExtraSecrets(p) + bard;
        }

        // ---- Cleric 20 ----
        // Divine Intervention always answers.
        public static bool DivineInterventionAlwaysAnswers(Player p) { return At(p, "Cleric", 20); }

        // ---- Druid 18 Beast Spells: cast while wild-shaped ----
        public static bool BeastSpells(Player p) { return At(p, "Druid", 18); }

        // Archdruid (PHB 67): unlimited Wild Shapes.
        public static bool Archdruid(Player p) { return At(p, "Druid", 20); }

        // ---- Paladin 18 Aura of Protection: the radius grows to 30 feet ----
        public static float PaladinAuraRadius(Player p)
        { return At(p, "Paladin", 18) ? 30f : 10f; }

        // ---- Rogue 18 Elusive: attacks against you never have advantage ----
        public static bool Elusive(Player p) { return At(p, "Rogue", 18); }

        // ---- Barbarian 18 Indomitable Might (PHB 49): a Strength check is at
        // least the Strength score. ----
        public static int StrengthCheckFloor(Player p, Abil a, int total)
        {
            // Only raises the roll. A total of 18 with Strength 20 becomes 20, while 22 stays 22.
            return a == Abil.STR && At(p, "Barbarian", 18)
                ? Mathf.Max(total, FifthEd.Score(p, Abil.STR)) : total;
        }

        // ---- Ranger 20 Foe Slayer (PHB 93): twice your WIS modifier (at
        // least 1) as extra damage against your favored enemy. ----
        public static float FoeSlayer(Player p)
        {
            // WIS +3 gives 6. A modifier of 0 or less still gives 2.
            return At(p, "Ranger", 20) ? Mathf.Max(1, FifthEd.Mod(p, Abil.WIS)) * 2f : 0f;
        }

        // ---- plates with resources ----

        // The spells picked under a Features-tab key.
        public static List<FairyAbility> Picks(Player p, string key)
        {
            // Entries that don't parse as a spell are dropped.
            return FefClassFeatures.ListOf(p, key).Select(s =>
                    Enum.TryParse(s, out FairyAbility a) ? (FairyAbility?)a : null)
                .Where(a => a != null).Select(a => a.Value).ToList();
        }

        /// <summary>
        /// Spell Mastery picks at level 2 or lower are free with no resource spent. Signature picks
        /// are free only at exactly level 3 and spend one short-rest use.
        /// </summary>
        public static bool FreeCast(Player p, FairyAbility a, int spellLevel, out int castLevel)
        {
            castLevel = 0;
            if (!At(p, "Wizard", 18)) return false;
            if (spellLevel <= 2 && Picks(p, MasteryKey).Contains(a)) { castLevel = spellLevel; return true; }
            // The spend comes last in the && chain, so a use is taken only when the level, the
            // class level and the pick all match.
            if (spellLevel == 3 && At(p, "Wizard", 20) && Picks(p, SignatureKey).Contains(a)
                && FifthEd.TrySpendResource(p, "SignatureSpells", 1)) { castLevel = 3; return true; }
            return false;
        }

        public static void DrawPicks(Player p, Action<string, string, string[], int> pickList)
        {
            if (!At(p, "Wizard", 18)) return;
            pickList("Spell Mastery: a 1st- and a 2nd-level spell that cost no slot",
                MasteryKey, Opts(p, 1, 2), 2);
            if (At(p, "Wizard", 20))
                pickList("Signature Spells: two 3rd-level spells, cast twice a short rest without a slot",
                    SignatureKey, Opts(p, 3), 2);
        }

        // The known spells of the given levels, as picker options.
        private static string[] Opts(Player p, params int[] levels)
        {
            return FairySpellDefs.All.Where(d => levels.Contains(SpellAccess.SpellLevel(d.Id)) && SpellAccess.Knows(p, d.Id))
                .Select(d => d.Id.ToString()).ToArray();
        }

        // ---- resource pools ----
        public static readonly string[] Resources =
            { "CleansingTouch", "StrokeOfLuck", "EldritchMaster", "SignatureSpells" };

        public static int ResourceMax(Player p, string res)
        {
            switch (res)
            {
                // At least one use, even with a CHA modifier of 0 or less.
                case "CleansingTouch": return At(p, "Paladin", 14) ? Mathf.Max(1, FifthEd.Mod(p, Abil.CHA)) : 0;
                case "StrokeOfLuck": return At(p, "Rogue", 20) ? 1 : 0;
                case "EldritchMaster": return At(p, "Warlock", 20) ? 1 : 0;
                case "SignatureSpells": return At(p, "Wizard", 20) ? 2 : 0;
                default: return -1;
            }
        }

        // Stroke of Luck and Signature Spells come back on a short rest; every
        // other pool at the long rest.
        public static bool ShortRestResource(string res)
        { return res == "StrokeOfLuck" || res == "SignatureSpells"; }

        public static string ResourceLabel(string res)
        {
            switch (res)
            {
                case "CleansingTouch": return "Cleansing Touch";
                case "StrokeOfLuck": return "Stroke of Luck";
                case "EldritchMaster": return "Eldritch Master";
                case "SignatureSpells": return "Signature Spells";
                default: return null;
            }
        }

        // ---- Features tab rows ----
        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            if (At(p, "Monk", 18))
                r.Add(new FefClassFeatures.Feature { Id = "EmptyBody", Name = "Empty Body",
                    Text = "4 ki: invisible for a minute, and resistant to every damage but force.",
                    Use = EmptyBody });
            if (At(p, "Paladin", 14))
                r.Add(new FefClassFeatures.Feature { Id = "CleansingTouch", Name = "Cleansing Touch",
                    Text = "End being charmed, frightened, poisoned, paralyzed, stunned or blinded (your CHA modifier in uses a long rest).",
                    Use = CleansingTouch });
            if (At(p, "Rogue", 20))
                r.Add(new FefClassFeatures.Feature { Id = "StrokeOfLuck", Name = "Stroke of Luck",
                    Text = "Your next attack can't miss (once a short rest).", Use = StrokeOfLuck });
            if (At(p, "Warlock", 20))
                r.Add(new FefClassFeatures.Feature { Id = "EldritchMaster", Name = "Eldritch Master",
                    Text = "Entreat your patron: every expended pact slot comes back (once a long rest).",
                    Use = EldritchMaster });
        }

        private static bool EmptyBody(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "Ki", 4)) return false;
            FefBuffs.Add(p, "EmptyBody", 60f);
            FefCond.Apply(p, Cond.Invisible, 60f);
            ((Character)p).Message(MessageHud.MessageType.Center,
                FefLoc.L("Empty Body: you fade from sight."), 0, null);
            return true;
        }

        // The six conditions Cleansing Touch ends.
        public static readonly Cond[] Cleansable =
            { Cond.Charmed, Cond.Frightened, Cond.Poisoned, Cond.Paralyzed, Cond.Stunned, Cond.Blinded };

        private static bool CleansingTouch(Player p)
        {
            // The conditions are listed before anything is removed, so the message can name what
            // ended.
            var got = Cleansable.Where(c => FefCond.Has(p, c)).ToList();
            // Nothing to end means no use is spent.
            if (got.Count == 0)
            {
                ((Character)p).Message(MessageHud.MessageType.Center,
                    FefLoc.L("Nothing to cleanse."), 0, null);
                return false;
            }
            if (!FifthEd.TrySpendResource(p, "CleansingTouch", 1)) return false;
            foreach (Cond c in got) FefCond.Remove(p, c);
            ((Character)p).Message(MessageHud.MessageType.Center,
                FefLoc.L("Cleansing Touch: " + string.Join(", ",
                    got.Select(c => c.ToString().ToLowerInvariant())) + " ended."), 0, null);
            return true;
        }

        // The next attack hits (FefSkipRoll.Next).
        private static bool StrokeOfLuck(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "StrokeOfLuck", 1)) return false;
            FefSkipRoll.Next = true;
            ((Character)p).Message(MessageHud.MessageType.Center,
                FefLoc.L("Stroke of Luck: your next attack finds its mark."), 0, null);
            return true;
        }

        private static bool EldritchMaster(Player p)
        {
            FifthEd.State st = FifthEd.GetState(p);
            // With no pact slot used, the once-a-long-rest use is kept instead of being wasted.
            if (st.PactUsed <= 0)
            {
                ((Character)p).Message(MessageHud.MessageType.Center,
                    FefLoc.L("Your pact slots are all ready."), 0, null);
                return false;
            }
            if (!FifthEd.TrySpendResource(p, "EldritchMaster", 1)) return false;
            st.PactUsed = 0;
            FifthEd.Save(p, st);
            ((Character)p).Message(MessageHud.MessageType.Center,
                FefLoc.L("Eldritch Master: your patron restores your pact slots."), 0, null);
            return true;
        }

        // ---- short rest: Sorcerer 20 Sorcerous Restoration ----
        public static string OnShortRest(Player p, FifthEd.State st)
        {
            // Returns null, meaning no line in the rest message, when no sorcery point is used or
            // the class level is too low.
            int used; if (!st.ResUsed.TryGetValue("SorceryPoints", out used) || used <= 0 || !At(p, "Sorcerer", 20)) return null;
            // Up to 4 points come back. With 6 used, 2 stay used and the message says 4. With 3
            // used, 0 stay and the message says 3.
            st.ResUsed["SorceryPoints"] = Mathf.Max(0, used - 4);
            return " Sorcerous Restoration: " + Mathf.Min(4, used) + " sorcery points back.";
        }

        // ---- time ticks (Update, once a second) ----
        public static void Tick(Player p)
        {
            // Runs on every tick, whatever the player's class.
            FefSpellData.TickWeather();
            bool fight = FefCombat.Active || FefCombat.InFight(p.transform.position);
            if (fight && !s_inFight)
            {
                // Bardic Inspiration back at the start of a fight...
                if (At(p, "Bard", 20) && FifthEd.ResourceLeft(p, "BardicInspiration") == 0
                    && FifthEd.ResourceMax(p, "BardicInspiration") > 0)
                {
                    // Give returns nothing for a pool that has no entry in ResUsed.
                    Give(p, "BardicInspiration", 1);
                    ((Character)p).Message(MessageHud.MessageType.TopLeft,
                        FefLoc.L("Superior Inspiration: one Bardic Inspiration back."), 0, null);
                }
                // ...and so do four ki (PHB 81).
                if (At(p, "Monk", 20) && FifthEd.ResourceLeft(p, "Ki") == 0)
                {
                    Give(p, "Ki", 4);
                    ((Character)p).Message(MessageHud.MessageType.TopLeft,
                        FefLoc.L("Perfect Self: 4 ki."), 0, null);
                }
            }
            // Updated after the refills, so they fire once per fight start and not on every tick
            // inside a fight.
            s_inFight = fight;
            // Ranger 18 Feral Senses / Rogue 14 Blindsense: a hidden creature
            // close by is revealed.
            float reveal = At(p, "Ranger", 18) ? 9f : At(p, "Rogue", 14) ? 3f : 0f;
            if (reveal > 0f)
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && c != p && !c.IsPlayer() && FefCond.Has(c, Cond.Invisible)
                        && Vector3.Distance(c.transform.position, p.transform.position) <= reveal)
                        FefCond.Remove(c, Cond.Invisible);
        }

        // Hands back n used points of a pool, bounded at zero.
        public static void Give(Player p, string res, int n)
        {
            FifthEd.State st = FifthEd.GetState(p);
            int used;
            // A pool with no entry has nothing used, so there is nothing to hand back.
            if (!st.ResUsed.TryGetValue(res, out used)) return;
            st.ResUsed[res] = Mathf.Max(0, used - n);
            FifthEd.Save(p, st);
        }

        // ---- sheet plates ----
        public static IEnumerable<string> SheetLines(Player p)
        {
            if (At(p, "Barbarian", 15)) yield return "Persistent Rage: your rage ends only when you end it";
            if (At(p, "Barbarian", 18)) yield return "Indomitable Might: a Strength check is at least your Strength score";
            if (At(p, "Barbarian", 20)) yield return "Primal Champion: +4 Strength and Constitution (max 24)";
            if (At(p, "Bard", 20)) yield return "Superior Inspiration";
            if (At(p, "Cleric", 20)) yield return "Divine Intervention always answers";
            if (At(p, "Druid", 18)) yield return "Beast Spells: cast while wild-shaped";
            if (Archdruid(p)) yield return "Archdruid: unlimited Wild Shape";
            if (At(p, "Monk", 13)) yield return "Tongue of the Sun and Moon";
            if (At(p, "Monk", 14)) yield return "Diamond Soul: proficient in every save";
            if (At(p, "Monk", 20)) yield return "Perfect Self";
            if (At(p, "Paladin", 18)) yield return "Aura of Protection: 9 m";
            if (At(p, "Ranger", 14)) yield return "Vanish";
            if (At(p, "Ranger", 18)) yield return "Feral Senses: invisible creatures within 9 m are revealed";
            if (At(p, "Ranger", 20)) yield return "Foe Slayer: +" + FoeSlayer(p).ToString("0") + " damage to your favored enemy";
            if (At(p, "Rogue", 14)) yield return "Blindsense";
            if (At(p, "Rogue", 15)) yield return "Slippery Mind: proficient in Wisdom saves";
            if (At(p, "Rogue", 18)) yield return "Elusive: attacks against you never have advantage";
            if (At(p, "Sorcerer", 20)) yield return "Sorcerous Restoration";
            if (At(p, "Wizard", 18)) yield return "Spell Mastery: " + string.Join(", ",
                Picks(p, MasteryKey).Select(FairyTraits.SpellName));
            if (At(p, "Wizard", 20)) yield return "Signature Spells: " + string.Join(", ",
                Picks(p, SignatureKey).Select(FairyTraits.SpellName));
        }
    }

    // Runs the class feature tick for the local player, once a second.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefClassFeatures20_Tick_Patch
    {
        private static float s_next;
        private static void Postfix(Player __instance)
        {
            // Only the local player ticks, at most once a second. s_next is shared across all
            // Player instances.
            if (__instance != Player.m_localPlayer || Time.time < s_next) return;
            s_next = Time.time + 1f;
            // Logging instead of rethrowing keeps a failing feature from breaking Player.Update.
            // The next second tries again.
            try { FefClassFeatures20.Tick(__instance); }
            catch (Exception e) { Jotunn.Logger.LogWarning($"Class features 13-20: {e.Message}"); }
        }
    }
}
