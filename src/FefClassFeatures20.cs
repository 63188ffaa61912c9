using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // The class features from level 13 to 20, with the resources they spend
    // and the lines they add to the character sheet.
    public static class FefClassFeatures20
    {
        public const string MasteryKey = "fef_mastery";
        public const string SignatureKey = "fef_signature";

        public static readonly string[] Resources = new string[] { "CleansingTouch", "StrokeOfLuck", "EldritchMaster", "SignatureSpells" };
        public static readonly Cond[] Cleansable = new Cond[] { Cond.Charmed, Cond.Frightened, Cond.Poisoned, Cond.Paralyzed, Cond.Stunned, Cond.Blinded };

        private static string Cls(Player p) { return PlayerClass.Get(p); }
        private static int Lvl(Player p) { return PlayerLevel.Level(p); }
        public static bool At(Player p, string cls, int phbLevel)
        {
            // The sourcebook level is mapped through PlayerLevel.Phb, so the numbers written here
            // are the book's levels and not the mod's own levels.
            return p != null && Cls(p) == cls && Lvl(p) >= PlayerLevel.Phb(phbLevel);
        }

        // ---- Scores

        // Primal Champion: +4 Strength and Constitution.
        public static int ScoreBonus(Player p, Abil a)
        {
            return (a == Abil.STR || a == Abil.CON) && At(p, "Barbarian", 20) ? 4 : 0;
        }

        // Diamond Soul (every save) and Slippery Mind (Wisdom): proficiency in the
        // saves the class has none in.
        public static int SaveBonus(Player p, Abil a)
        {
            // Only grants proficiency in saves the class lacks, so the proficiency bonus is never
            // added twice to a save the class already has.
            if (p == null || FifthEd.SaveProficiencies(Cls(p)).Contains(a)) return 0;
            return At(p, "Monk", 14) || (a == Abil.WIS && At(p, "Rogue", 15))
                ? FifthEd.ProficiencyBonus(p) : 0;
        }

        // ---- The Bard and the Warlock

        // Magical Secrets: two at tenth level, two more at each of fourteenth and eighteenth.
        public static int MagicalSecretsCount(Player p)
        {
            // Tests run from the highest level down: at 18 gives 6, at 14 gives 4, at 10 gives 2,
            // below 10 gives 0.
            return !At(p, "Bard", 10) ? 0 : At(p, "Bard", 18) ? 6 : At(p, "Bard", 14) ? 4 : 2;
        }

        // ---- The Cleric and the Druid

        // Divine Intervention, which at twentieth level always works.
        public static bool DivineInterventionAlwaysAnswers(Player p) { return At(p, "Cleric", 20); }

        // Beast Spells: spells can be cast while wild-shaped.
        public static bool BeastSpells(Player p) { return At(p, "Druid", 18); }

        // Archdruid: unlimited Wild Shape.
        public static bool Archdruid(Player p) { return At(p, "Druid", 20); }

        // ---- The Paladin, the Rogue, the Ranger

        // The Aura of Protection widens to thirty metres at eighteenth level.
        public static float PaladinAuraRadius(Player p) { return At(p, "Paladin", 18) ? 30f : 10f; }

        public static bool Elusive(Player p) { return At(p, "Rogue", 18); }

        // Indomitable Might: a Strength check can be no lower than the Strength score.
        public static int StrengthCheckFloor(Player p, Abil a, int total)
        {
            return a == Abil.STR && At(p, "Barbarian", 18) ? Mathf.Max(total, FifthEd.Score(p, Abil.STR)) : total;
        }

        // Foe Slayer: twice the Wisdom modifier (at least 1) in damage.
        public static float FoeSlayer(Player p)
        {
            return !At(p, "Ranger", 20) ? 0f : Mathf.Max(1, FifthEd.Mod(p, Abil.WIS)) * 2f;
        }

        // ---- The two spell works

        public static List<FairyAbility> Picks(Player p, string key)
        {
            // Entries that don't parse as a FairyAbility are dropped rather than thrown on, so a
            // stale name in the saved list just drops out.
            return FefClassFeatures.ListOf(p, key)
                .Select(s => System.Enum.TryParse(s, out FairyAbility a) ? (FairyAbility?)a : null)
                .Where(a => a.HasValue).Select(a => a.Value).ToList();
        }

        // Spell Mastery and Signature Spells: casts that cost no slot.
        public static bool FreeCast(Player p, FairyAbility a, int spellLevel, out int castLevel)
        {
            castLevel = 0;
            if (!At(p, "Wizard", 18)) return false;
            // Spell Mastery is only free at the spell's own level, and it costs no resource.
            if (spellLevel <= 2 && Picks(p, MasteryKey).Contains(a)) { castLevel = spellLevel; return true; }
            // Signature Spells runs the resource check last, so a use is spent only when the spell
            // level and the picks already match.
            if (spellLevel == 3 && At(p, "Wizard", 20) && Picks(p, SignatureKey).Contains(a)
                && FifthEd.TrySpendResource(p, "SignatureSpells", 1, true))
            { castLevel = 3; return true; }
            return false;
        }

        // The two pick lists, offered only to a Wizard who has the feature.
        public static void DrawPicks(Player p, System.Action<string, string, string[], int> pickList)
        {
            if (!At(p, "Wizard", 18)) return;
            pickList("Spell Mastery: a 1st- and a 2nd-level spell that cost no slot", MasteryKey, Lvls(p, 1, 2), 2);
            if (At(p, "Wizard", 20))
                pickList("Signature Spells: two 3rd-level spells, cast twice a short rest without a slot",
                    SignatureKey, Lvls(p, 3), 2);
        }

        // The spells the character knows at any of the given levels.
        private static string[] Lvls(Player p, params int[] levels)
        {
            return FairySpellDefs.All
                .Where(d => levels.Contains(SpellAccess.SpellLevel(d.Id)) && SpellAccess.Knows(p, d.Id))
                .Select(d => d.Id.ToString()).ToArray();
        }

        // ---- The things that are spent and come back

        // Uses of each resource: zero when the character lacks the feature, -1 when
        // the resource is not one of these.
        public static int ResourceMax(Player p, string res)
        {
            // Callers can tell a resource the character lacks (0) from one these features don't
            // handle (-1).
            switch (res)
            {
                case "CleansingTouch":   return At(p, "Paladin", 14) ? Mathf.Max(1, FifthEd.Mod(p, Abil.CHA)) : 0;
                case "StrokeOfLuck":     return At(p, "Rogue", 20) ? 1 : 0;
                case "EldritchMaster":   return At(p, "Warlock", 20) ? 1 : 0;
                case "SignatureSpells":  return At(p, "Wizard", 20) ? 2 : 0;
            }
            return -1;
        }

        public static bool ShortRestResource(string res) { return res == "StrokeOfLuck" || res == "SignatureSpells"; }

        public static string ResourceLabel(string res)
        {
            switch (res)
            {
                case "CleansingTouch": return "Cleansing Touch";
                case "StrokeOfLuck": return "Stroke of Luck";
                case "EldritchMaster": return "Eldritch Master";
                case "SignatureSpells": return "Signature Spells";
            }
            return null;
        }

        // Sorcerous Restoration: up to four sorcery points back on a short rest.
        public static string OnShortRest(Player p, FifthEd.State st)
        {
            // Does nothing when no sorcery points were spent or the entry is missing.
            if (!At(p, "Sorcerer", 20) || !st.ResUsed.TryGetValue("SorceryPoints", out int spent) || spent <= 0)
                return null;
            // Restores up to 4: with 6 spent, 2 remain spent and the message says 4; with 3 spent,
            // 0 remain spent and it says 3.
            st.ResUsed["SorceryPoints"] = Mathf.Max(0, spent - 4);
            return " Sorcerous Restoration: " + Mathf.Min(4, spent) + " sorcery points back.";
        }

        // The Monk's Empty Body, the Paladin's Cleansing Touch, the Rogue's Stroke of Luck and the
        // Warlock's Eldritch Master are offered in the class feature menu.
        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            if (At(p, "Monk", 18)) r.Add(new FefClassFeatures.Feature {
                Id = "EmptyBody", Name = "Empty Body",
                Text = "4 ki: invisible for a minute, and resistant to every damage but force.",
                Use = EmptyBody });
            if (At(p, "Paladin", 14)) r.Add(new FefClassFeatures.Feature {
                Id = "CleansingTouch", Name = "Cleansing Touch",
                Text = "End being charmed, frightened, poisoned, paralyzed, stunned or blinded (your CHA modifier in uses a long rest).",
                Use = CleansingTouch });
            if (At(p, "Rogue", 20)) r.Add(new FefClassFeatures.Feature {
                Id = "StrokeOfLuck", Name = "Stroke of Luck",
                Text = "Your next attack can't miss (once a short rest).",
                Use = StrokeOfLuck });
            if (At(p, "Warlock", 20)) r.Add(new FefClassFeatures.Feature {
                Id = "EldritchMaster", Name = "Eldritch Master",
                Text = "Entreat your patron: every expended pact slot comes back (once a long rest).",
                Use = EldritchMaster });
        }

        private static bool EmptyBody(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "Ki", 4)) return false;
            FefBuffs.Add(p, "EmptyBody", 60f);
            FefCond.Apply(p, Cond.Invisible, 60f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Empty Body: you fade from sight."));
            return true;
        }

        private static bool CleansingTouch(Player p)
        {
            var had = Cleansable.Where(c => FefCond.Has(p, c)).ToList();
            // Fails with nothing to cleanse before spending, so a use is never lost on an empty
            // cleanse.
            if (had.Count == 0) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Nothing to cleanse.")); return false; }
            if (!FifthEd.TrySpendResource(p, "CleansingTouch", 1)) return false;
            foreach (var c in had) FefCond.Remove(p, c);
            p.Message(MessageHud.MessageType.Center,
                FefLoc.L("Cleansing Touch: " + string.Join(", ", had.Select(c => c.ToString().ToLowerInvariant())) + " ended."));
            return true;
        }

        // Stroke of Luck: the next attack skips its roll.
        private static bool StrokeOfLuck(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "StrokeOfLuck", 1)) return false;
            FefSkipRoll.Next = true;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Stroke of Luck: your next attack finds its mark."));
            return true;
        }

        private static bool EldritchMaster(Player p)
        {
            var st = FifthEd.GetState(p);
            // A use is refused while no pact slot is spent, so it can't be wasted.
            if (st.PactUsed <= 0) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Your pact slots are all ready.")); return false; }
            if (!FifthEd.TrySpendResource(p, "EldritchMaster", 1)) return false;
            // The state is written back with Save; changing st alone would not be kept.
            st.PactUsed = 0;
            FifthEd.Save(p, st);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Eldritch Master: your patron restores your pact slots."));
            return true;
        }

        // ---- The battle clock: Superior Inspiration and Perfect Self come back when a fight is
        // entered, and Feral Senses and Blindsense reveal invisible creatures close by.
        // Player.Update calls this once a second.

        private static bool s_inFight;

        public static void Tick(Player p)
        {
            FefSpellData.TickWeather();
            bool fight = FefCombat.Active || FefCombat.InFight(p.transform.position);
            // Restores only on the edge of entering a fight, not for every second the fight lasts.
            if (fight && !s_inFight)
            {
                // Superior Inspiration only applies when none are left and the character has a
                // maximum above zero.
                if (At(p, "Bard", 20) && FifthEd.ResourceLeft(p, "BardicInspiration") == 0
                    && FifthEd.ResourceMax(p, "BardicInspiration") > 0)
                { Give(p, "BardicInspiration", 1); p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Superior Inspiration: one Bardic Inspiration back.")); }
                if (At(p, "Monk", 20) && FifthEd.ResourceLeft(p, "Ki") == 0)
                { Give(p, "Ki", 4); p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Perfect Self: 4 ki.")); }
            }
            s_inFight = fight;
            // Feral Senses (9 m) wins over Blindsense (3 m) when both apply.
            float sense = At(p, "Ranger", 18) ? 9f : At(p, "Rogue", 14) ? 3f : 0f;
            if (sense > 0f)
                foreach (var c in Character.GetAllCharacters())
                    if (c != null && c != p && !c.IsPlayer() && FefCond.Has(c, Cond.Invisible) && Vector3.Distance(c.transform.position, p.transform.position) <= sense)
                        FefCond.Remove(c, Cond.Invisible);
        }

        public static void Give(Player p, string res, int n)
        {
            var st = FifthEd.GetState(p);
            // A resource never spent has no entry, and there is nothing to give back then.
            if (!st.ResUsed.TryGetValue(res, out int used)) return;
            // The spent count never drops below zero, so giving more than was spent just restores
            // everything.
            st.ResUsed[res] = Mathf.Max(0, used - n);
            FifthEd.Save(p, st);
        }

        // ---- Sheet lines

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
            if (At(p, "Wizard", 18))
            {
                yield return "Spell Mastery: " + string.Join(", ", Picks(p, MasteryKey).Select(FairyTraits.SpellName));
                if (At(p, "Wizard", 20)) yield return "Signature Spells: " + string.Join(", ", Picks(p, SignatureKey).Select(FairyTraits.SpellName));
            }
        }
    }

    // Runs the level 13-20 tick once a second for the local player.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    public static class FefClassFeatures20_Tick_Patch
    {
        private static float s_next;
        private static void Postfix(Player __instance)
        {
            // The shared timer throttles to one tick per second, for the local player only.
            if (__instance != Player.m_localPlayer || Time.time < s_next) return;
            s_next = Time.time + 1f;
            // Failures are logged instead of thrown, so an error here never breaks Player.Update.
            try { FefClassFeatures20.Tick(__instance); } catch (System.Exception e) { Jotunn.Logger.LogWarning("Class features 13-20: " + e.Message); }
        }
    }
}
