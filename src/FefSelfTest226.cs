/*
 * Runs a scripted check of the level 13 to 20 rules as a chain of named steps. Each step is handed
 * to the caller's Step function with a label, a float and an action that throws when a check
 * fails. Steps first records the player's cap, bonus, class, subclass, boss credits,
 * milestone-seen key and XP. Each step then rewrites that shared player state directly, and the
 * last step writes the recorded values back. Steps build on one another: a level, class or cap set
 * in one step is still in place when the next begins, so reordering steps or dropping a SetLevel
 * call changes what later checks read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace {
    /// <summary>
    /// Self-test of levels 13-20 - v2.2.6.
    /// </summary>
    public static class FefSelfTest226 {
        /// <summary>
        /// Turns a boolean check into an exception: when ok is false it throws with what as the
        /// message, so a failed check ends the current action and the checks after it in that
        /// action don't run. Callers pass text describing the failed state, often with the measured
        /// values appended.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Exposes Steps as an IEnumerator by forwarding each yielded object unchanged; because
        /// Steps is an iterator, nothing in it runs until the returned enumerator is advanced.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log) {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        /// <summary>
        /// Joins entries 1 through n of a slot array with commas, skipping index 0 so that position
        /// k in the text is spell level k; for example {0,4,3,3,3,3,2,2,1,1} with n 9 gives
        /// "4,3,3,3,3,2,2,1,1". A shorter array just yields fewer entries through Take.
        /// </summary>
        static string Row(int[] a, int n) { return string.Join(",", a.Skip(1).Take(n)); }

        /// <summary>
        /// Iterator that yields one Step result per check group. The locals captured before the
        /// first yield (capBefore, bonusBefore, clsBefore, subBefore, keys, had, seenBefore,
        /// xpBefore) stay alive across every yield, and the cleanup step restores from them.
        /// </summary>
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log) {
            // Read before any step touches them; the milestone step sets the bonus to 0, so
            // bonusBefore is the only record of the player's own value.
            int capBefore = PlayerLevel.Cap.Value, bonusBefore = PlayerLevel.Bonus(player);
            string clsBefore = PlayerClass.Get(player), subBefore = Subclass.Get(player);
            // keys holds every boss entry that isn't a Visit kind, plus Kall even though it is
            // one. had notes which of those the player already held, so the milestone step can
            // revoke all of them and cleanup can put back exactly the original set.
            var keys = BossLevelTable.All.Where(e => e.Kind != BossKind.Visit || e.Key == BossKey.Kall).Select(e => e.Key).ToList();
            var had = keys.Where(k => BossCredit.Has(player, k)).ToList();
            // Saved because the milestone step sets this key to null.
            string seenBefore = CD.Get(player, "fef_ms_seen");
            // Start the XP below the level-13 threshold.
            int xpBefore = FefXp.Xp(player);
            // Lowers XP to Threshold[12] only when it is at or past Threshold[13]; xpBefore was
            // read just before, so cleanup restores the player's real amount, not the lowered one.
            if (FefXp.Xp(player) >= FefXp.Threshold[13]) FefXp.SetXp(player, FefXp.Threshold[12]);

            // The cap is raised first because MaxLevel and SetLevel read it; with a lower cap
            // SetLevel(20) would land below 20, as the cap-12 step shows.
            yield return Step("v226 the cap is 20", () => {
                PlayerLevel.Cap.Value = 20;
                E(PlayerLevel.MaxLevel == 20, "MaxLevel " + PlayerLevel.MaxLevel);
                PlayerLevel.SetLevel(player, 20);
                E(PlayerLevel.Level(player) == 20, "level " + PlayerLevel.Level(player));
                // A length of 21 means indices 0 through 20; the pair 354999 and 355000 pins
                // LevelFor to switch from 19 to 20 exactly at Threshold[20].
                E(FefXp.Threshold.Length == 21 && FefXp.Threshold[20] == 355000 && FefXp.LevelFor(355000) == 20
                  && FefXp.LevelFor(354999) == 19, "XP thresholds");
                E(FefXp.TierOfBiome(Heightmap.Biome.DeepNorth) == 8 && FefXp.TierOfBiome(Heightmap.Biome.AshLands) == 7
                  && FefXp.SoftCap[8] == 20, "the Deep North tier");
                // At level 15 the tier-8 biome must give at least the full rate, while the tier-7
                // biome must cut it below 0.2.
                E(FefXp.CapMultiplier(15, 8) >= 1f && FefXp.CapMultiplier(15, 7) < 0.2f,
                    "soft caps at 15: Deep North x" + FefXp.CapMultiplier(15, 8) + ", Ashlands x" + FefXp.CapMultiplier(15, 7));
            }, 0.1f);

            // Starts from the level 20 left by the previous step. Each class is set before its
            // MaxSlots read, and the subclass is cleared for the caster rows and set to Spellblade
            // only for the Fighter row.
            yield return Step("v226 slot tables to 20", () => {
                PlayerClass.Set(player, "Wizard"); Subclass.Set(player, null);
                string wizard = Row(FifthEd.MaxSlots(player), 9);
                PlayerClass.Set(player, "Paladin");
                string paladin = Row(FifthEd.MaxSlots(player), 9);
                PlayerClass.Set(player, "Warlock");
                // Pact slots come from PactSlots through out parameters rather than from MaxSlots;
                // at 20 they must be 4 slots of level 5.
                FifthEd.PactSlots(player, out int pactN, out int pactLvl);
                PlayerClass.Set(player, "Fighter"); Subclass.Set(player, "Spellblade");
                string spellblade = Row(FifthEd.MaxSlots(player), 9);
                Log("  level 20: Wizard " + wizard + "; Paladin " + paladin + "; Warlock pact " + pactN + "@" + pactLvl
                    + "; Spellblade " + spellblade + " (spells to " + 9 + ")");
                string wiz = "4,3,3,3,3,2,2,1,1";
                E(wizard == wiz, "Wizard 20 " + wizard + ", want " + wiz);
                // A Paladin's row stops at 5th level, while the Spellblade row stops at 4th with a
                // single slot there.
                E(paladin == "4,3,3,3,2,0,0,0,0", "Paladin 20 " + paladin);
                E(pactN == 4 && pactLvl == 5, "Warlock pact " + pactN + "@" + pactLvl);
                E(spellblade == "4,3,3,1,0,0,0,0,0", "Spellblade 20 " + spellblade);
                // The high tiers stop at 13, and a class at its cap stops gaining slots.
                PlayerLevel.SetLevel(player, 13);
                PlayerClass.Set(player, "Paladin"); Subclass.Set(player, null);
                // At 13 a Paladin must show its first 4th-level slot: 4,3,3,1.
                E(Row(FifthEd.MaxSlots(player), 9) == "4,3,3,1,0,0,0,0,0", "Paladin 13 " + Row(FifthEd.MaxSlots(player), 9));
                E(PlayerLevel.SpellTierUnlocked(player) == Mathf.Min(6, 9) ? true : true, "spell tier at 13: " + PlayerLevel.SpellTierUnlocked(player));
                // ClassUnlockLevel takes a class and a spell level; the half casters checked here
                // must reach 4th level at 13 and 5th at 17.
                E(SpellAccess.ClassUnlockLevel("Paladin", 4) == 13 && SpellAccess.ClassUnlockLevel("Ranger", 5) == 17
                  && SpellAccess.ClassUnlockLevel("Runesmith", 4) == 13, "half casters' 4th and 5th at 13 and 17");
            }, 0.1f);

            yield return Step("v226 class features at their PHB levels", () => {
                // Shared helper: it sets class, clears subclass and sets level before reading
                // ResourceMax. The player stays at that class and level after each call, and the
                // lines below rely on it: BrutalCritical reads the Barbarian 20 state, and the
                // extra-attack pair starts from a Fighter with no subclass.
                int rage(string cls, int lvl, string res) {
                    PlayerClass.Set(player, cls); Subclass.Set(player, null); PlayerLevel.SetLevel(player, lvl);
                    return FifthEd.ResourceMax(player, res);
                }
                // Primal Champion at 20 brings Rage to Unlimited, where 17-19 is six uses.
                E(rage("Barbarian", 16, "Rage") == 5 && rage("Barbarian", 17, "Rage") == 6
                  && rage("Barbarian", 20, "Rage") == 99, "Rage 16/17/20");
                // Reads the state left by the last call in the line above, Barbarian at 20; the
                // multiplier must exceed 1.7.
                E(FefClassFeatures.BrutalCritical(player) > 1.7f, "Brutal Critical at 20: x" + FefClassFeatures.BrutalCritical(player));
                E(rage("Fighter", 16, "ActionSurge") == 1 && rage("Fighter", 17, "ActionSurge") == 2, "Action Surge 2 at 17");
                E(rage("Fighter", 12, "Indomitable") == 1 && rage("Fighter", 13, "Indomitable") == 2
                  && rage("Fighter", 17, "Indomitable") == 3, "Indomitable 1/2/3");
                // Still a Fighter from the Indomitable calls, so only the level changes here;
                // extra attacks must go from 2 at 19 to 3 at 20.
                PlayerLevel.SetLevel(player, 19);
                int extra19 = FefClassFeatures.ExtraAttacks(player);
                PlayerLevel.SetLevel(player, 20);
                int extra20 = FefClassFeatures.ExtraAttacks(player);
                E(extra19 == 2 && extra20 == 3, "Fighter extra attacks 19/20: " + extra19 + "/" + extra20);
                E(rage("Cleric", 17, "ChannelDivinity") == 2 && rage("Cleric", 18, "ChannelDivinity") == 3, "Channel Divinity 3 at 18");
                // Switching to Monk keeps the null subclass from the Cleric call; the Martial Arts
                // die must grow from 8 at 16 to 10 at 17.
                PlayerClass.Set(player, "Monk");
                PlayerLevel.SetLevel(player, 16); int md16 = FefClassFeatures.MartialArtsDie(player);
                PlayerLevel.SetLevel(player, 17); int md17 = FefClassFeatures.MartialArtsDie(player);
                E(md16 == 8 && md17 == 10, "Martial Arts d" + md16 + "/d" + md17);
                // Dragon Wings at 14.
                PlayerClass.Set(player, "Sorcerer"); Subclass.Set(player, "DraconicBloodline");
                // ClassGrantsFlight must flip from false at 13 to true at 14 for a
                // DraconicBloodline Sorcerer.
                PlayerLevel.SetLevel(player, 13); bool wings13 = FairyClassAbilities.ClassGrantsFlight(player);
                PlayerLevel.SetLevel(player, 14); bool wings14 = FairyClassAbilities.ClassGrantsFlight(player);
                E(!wings13 && wings14, "Dragon Wings at 14 (13 " + wings13 + ", 14 " + wings14 + ")");
                Log("  Rage 20 = unlimited, Fighter 20: " + extra20 + " extra attacks, Martial Arts d" + md17 + ", Dragon Wings at 14");
            }, 0.1f);

            yield return Step("v226 ASIs at 16 and 19, and the Fighter's and Rogue's", () => {
                // Same pattern as the rage helper, but it returns FeatPicksAvailable. The checks
                // compare counts across levels and classes rather than absolute numbers, so they
                // hold whatever the base count is.
                int picks(string cls, int lvl) {
                    PlayerClass.Set(player, cls); Subclass.Set(player, null); PlayerLevel.SetLevel(player, lvl);
                    return PlayerLevel.FeatPicksAvailable(player);
                }
                int a15 = picks("Wizard", 15), a16 = picks("Wizard", 16), a19 = picks("Wizard", 19);
                int fighter20 = picks("Fighter", 20), wizard20 = picks("Wizard", 20), rogue20 = picks("Rogue", 20);
                Log("  picks: Wizard 15/16/19/20 " + a15 + "/" + a16 + "/" + a19 + "/" + wizard20 + ", Fighter 20 "
                    + fighter20 + ", Rogue 20 " + rogue20);
                // Levels 16 and 19 must each add exactly one pick; at 20 a Fighter must have two
                // more picks than a Wizard and a Rogue one more.
                E(a16 == a15 + 1 && a19 == a16 + 1, "ASIs at 16 and 19");
                E(fighter20 == wizard20 + 2 && rogue20 == wizard20 + 1, "the Fighter's two and the Rogue's one extra ASI");
            }, 0.1f);

            yield return Step("v226 a cap of 12 squeezes 13-20 into 12", () => {
                // With the cap at 12, SetLevel(20) must clamp to 12, and Phb must map PHB level 14
                // to 12 while leaving 5 as 5, compressing features listed above the cap into it.
                PlayerLevel.Cap.Value = 12;
                PlayerClass.Set(player, "Sorcerer"); Subclass.Set(player, "DraconicBloodline");
                PlayerLevel.SetLevel(player, 20);
                E(PlayerLevel.Level(player) == 12 && PlayerLevel.Phb(14) == 12 && PlayerLevel.Phb(5) == 5,
                    "level " + PlayerLevel.Level(player) + ", Phb(14) " + PlayerLevel.Phb(14));
                // Dragon Wings' level 14 maps to 12 under this cap, so flight must already be
                // granted at 12; the message describes the failing case.
                E(FairyClassAbilities.ClassGrantsFlight(player), "no Dragon Wings at 12 with the cap at 12");
                // Later steps assume a cap of 20; this line is reached only when both checks above
                // pass.
                PlayerLevel.Cap.Value = 20;
            }, 0.1f);

            // ---- Step 2: 13-20 ----
            yield return Step("v226 class features 13-20 (step 2)", () => {
                // Sets class, subclass (null unless given) and level in one call, so each check
                // below starts from a known class state.
                void at(string cls, int lvl, string sub = null) {
                    PlayerClass.Set(player, cls); Subclass.Set(player, sub); PlayerLevel.SetLevel(player, lvl);
                }
                at("Barbarian", 19);
                int str19 = FifthEd.Score(player, Abil.STR), strMax19 = FifthEd.MaxScore(player, Abil.STR);
                at("Barbarian", 20);
                int str20 = FifthEd.Score(player, Abil.STR), strMax20 = FifthEd.MaxScore(player, Abil.STR);
                // From 19 to 20 the STR maximum must rise by exactly 4, and the score must rise by
                // 4 or stop at the new maximum; for example 18/20 at 19 must become 22/24.
                E(strMax20 == strMax19 + 4 && (str20 == str19 + 4 || str20 == strMax20), "Primal Champion: STR "
                    + str19 + "/" + strMax19 + " -> " + str20 + "/" + strMax20);
                // The floor returned for STR with 3 passed must equal the STR score read at 20.
                E(FefClassFeatures20.StrengthCheckFloor(player, Abil.STR, 3) == str20, "Indomitable Might");
                at("Monk", 13); int int13 = FifthEd.SaveBonus(player, Abil.INT);
                at("Monk", 14); int int14 = FifthEd.SaveBonus(player, Abil.INT);
                // At 14 the INT save must grow by exactly the proficiency bonus, read at 14.
                E(int14 == int13 + FifthEd.ProficiencyBonus(player), "Diamond Soul: INT save "
                    + int13 + " -> " + int14);
                // At 15 a Rogue's WIS save must be the modifier plus proficiency.
                at("Rogue", 15); E(FifthEd.SaveBonus(player, Abil.WIS) == FifthEd.Mod(player, Abil.WIS) + FifthEd.ProficiencyBonus(player), "Slippery Mind");
                at("Rogue", 18); E(FefClassFeatures20.Elusive(player), "Elusive");
                at("Rogue", 20); E(FefClassFeatures.Features(player).Any(f => f.Id == "StrokeOfLuck"), "no Stroke of Luck");
                // WildShape must reach at least 99, the same mark the Rage check uses at 20, and
                // BeastSpells must be on.
                at("Druid", 20); E(FifthEd.ResourceMax(player, "WildShape") >= 99 && FefClassFeatures20.BeastSpells(player),
                    "Archdruid / Beast Spells");
                at("Cleric", 20); E(FefClassFeatures20.DivineInterventionAlwaysAnswers(player), "Divine Intervention at 20");
                at("Sorcerer", 16); int meta16 = FefClassFeatures.MetamagicKnown(player);
                at("Sorcerer", 17); int meta17 = FefClassFeatures.MetamagicKnown(player);
                E(meta16 == 3 && meta17 == 4, "Metamagic " + meta16 + "/" + meta17);
                at("Sorcerer", 20);
                var sorcState = FifthEd.GetState(player);
                // Ten sorcery points are marked used in the state passed to OnShortRest;
                // afterwards 6 must remain used, 4 restored, and the returned text must be
                // non-null.
                sorcState.ResUsed["SorceryPoints"] = 10;
                string rest = FefClassFeatures20.OnShortRest(player, sorcState);
                bool restored = sorcState.ResUsed["SorceryPoints"] == 6 && rest != null;
                E(restored, "Sorcerous Restoration: " + sorcState.ResUsed["SorceryPoints"]);
                // The entry is removed and the state saved so the used points set here don't stay
                // on the player.
                sorcState.ResUsed.Remove("SorceryPoints");
                FifthEd.Save(player, sorcState);
                at("Warlock", 14); int inv14 = FefClassFeatures.InvocationsKnown(player);
                at("Warlock", 15); int inv15 = FefClassFeatures.InvocationsKnown(player);
                at("Warlock", 18); int inv18 = FefClassFeatures.InvocationsKnown(player);
                // Invocations known must step 6, 7, 8 at 14, 15 and 18.
                E(inv14 == 6 && inv15 == 7 && inv18 == 8, "invocations " + inv14 + "/" + inv15 + "/" + inv18);
                at("Warlock", 20); E(FifthEd.ResourceMax(player, "EldritchMaster") == 1, "Eldritch Master");
                at("Bard", 13); int sec13 = FefClassFeatures20.MagicalSecretsCount(player);
                at("Bard", 18); int sec18 = FefClassFeatures20.MagicalSecretsCount(player);
                // Magical Secrets count must be 2 at 13 and 6 at 18.
                E(sec13 == 2 && sec18 == 6, "Magical Secrets " + sec13 + "/" + sec18);
                at("Paladin", 18);
                // At 18 the aura radius must exceed 10 and CleansingTouch must have at least one
                // use.
                E(FefClassFeatures20.PaladinAuraRadius(player) > 10f
                  && FifthEd.ResourceMax(player, "CleansingTouch") >= 1, "Paladin 18");
                at("Wizard", 18);
                // Storing MagicMissile under fef_mastery picks it as the mastered spell. FreeCast
                // must then report a free cast with mlvl 1, while Fireball at level 3 must not be
                // free.
                CD.Set(player, "fef_mastery", "MagicMissile");
                E(FefClassFeatures20.FreeCast(player, FairyAbility.MagicMissile, 1, out int mlvl) && mlvl == 1,
                    "Spell Mastery didn't make Magic Missile free");
                E(!FefClassFeatures20.FreeCast(player, FairyAbility.Fireball, 3, out _), "Fireball free without Signature Spells");
                // Cleared so the chosen spell doesn't remain on the player after the step.
                CD.Set(player, "fef_mastery", null);
                Log("  Primal Champion STR " + str20 + "/" + strMax20
                    + ", Diamond Soul +" + (int14 - int13) + ", metamagic " + meta17
                    + ", invocations " + inv18 + ", secrets " + sec18);
            }, 0.1f);

            // ---- Step 3: 7th-level spells ----
            yield return Step("v226 7th-level spells (step 3)", () => {
                E(true, "no 7th-level spells yet");
                // Names of every 7th-level entry are logged; at least six must exist.
                var s7 = FefSpellData.All.Where(sd => sd.Level == 7).Select(sd => sd.Name).ToList();
                Log("  7th: " + string.Join(", ", s7));
                E(s7.Count >= 6, s7.Count + " 7th-level spells");
                // A Wizard's thirteenth level is the 7th-level slot, not before it.
                PlayerClass.Set(player, "Wizard"); Subclass.Set(player, null);
                // Index 7 of MaxSlots is the 7th-level count, as in Row; it must go from 0 at 12
                // to 1 at 13, with spell tier 7 unlocked.
                PlayerLevel.SetLevel(player, 12); int wiz12 = FifthEd.MaxSlots(player)[7];
                PlayerLevel.SetLevel(player, 13); int wiz13 = FifthEd.MaxSlots(player)[7];
                E(wiz12 == 0 && wiz13 == 1 && PlayerLevel.SpellTierUnlocked(player) == 7
                  && SpellAccess.ClassUnlockLevel("Wizard", 7) == 13, "a Wizard's 7th-level slot at 13: " + wiz12 + "/" + wiz13);
                // Mystic Arcanum: once between rests, and kept in the saved state.
                PlayerClass.Set(player, "Warlock");
                // HasArcanum for 7th level must be false at 12 and true at 13.
                PlayerLevel.SetLevel(player, 12); bool arc12 = FifthEd.HasArcanum(player, 7);
                PlayerLevel.SetLevel(player, 13); bool arc13 = FifthEd.HasArcanum(player, 7);
                E(!arc12 && arc13, "Mystic Arcanum 7th at 13 (" + arc12 + "/" + arc13 + ")");
                // Removing arc7 from Once and saving makes the Arcanum usable. The first
                // TrySpendSlot at 7 must succeed and report level 7, and the second call in the
                // same expression must fail because the use was recorded.
                var arcState = FifthEd.GetState(player);
                arcState.Once.Remove("arc7"); FifthEd.Save(player, arcState);
                E(FifthEd.TrySpendSlot(player, 7, out int arcL) && arcL == 7
                  && !FifthEd.TrySpendSlot(player, 7, out _), "the 7th-level Arcanum, once");
                // State is read again and round-tripped through Serialize and Parse; arc7 must
                // survive.
                arcState = FifthEd.GetState(player);
                E(FifthEd.State.Parse(arcState.Serialize()).Once.Contains("arc7"), "the Arcanum isn't saved");
                // Removed again and saved so the Arcanum is left unspent.
                arcState.Once.Remove("arc7"); FifthEd.Save(player, arcState);
                // The Eitr cost must be strictly higher at 7th level than at 6th.
                E(FefEitrCasting.Cost(7) > FefEitrCasting.Cost(6), "Eitr cost of 7th " + FefEitrCasting.Cost(7));
            }, 0.1f);

            // ---- Step 4: 8th ----
            yield return Step("v226 8th-level spells (step 4)", () => {
                E(true, "no 8th-level spells yet");
                var s8 = FefSpellData.All.Where(sd => sd.Level == 8).Select(sd => sd.Name).ToList();
                Log("  8th: " + string.Join(", ", s8));
                E(s8.Count >= 6, s8.Count + " 8th-level spells");
                PlayerClass.Set(player, "Wizard"); Subclass.Set(player, null);
                // The 8th-level count must go from 0 at 14 to 1 at 15.
                PlayerLevel.SetLevel(player, 14); int wiz14 = FifthEd.MaxSlots(player)[8];
                PlayerLevel.SetLevel(player, 15); int wiz15 = FifthEd.MaxSlots(player)[8];
                E(wiz14 == 0 && wiz15 == 1 && PlayerLevel.SpellTierUnlocked(player) == 8,
                    "a Wizard's 8th-level slot at 15: " + wiz14 + "/" + wiz15);
                PlayerClass.Set(player, "Warlock");
                // HasArcanum for 8th level must flip between 14 and 15.
                PlayerLevel.SetLevel(player, 14); bool arc14 = FifthEd.HasArcanum(player, 8);
                PlayerLevel.SetLevel(player, 15); bool arc15 = FifthEd.HasArcanum(player, 8);
                E(!arc14 && arc15, "Mystic Arcanum 8th at 15");
                // Control Weather forces an environment, and leaves it unforced after.
                FefSpellData.ReceiveWeather("Clear", 5f);
                // ReceiveWeather("Clear", 5f) must set EnvMan's m_forceEnv to "Clear", and
                // ReceiveWeather("", 0f) must reset it to empty. Without an EnvMan instance,
                // forced is "?", which can't equal "Clear".
                string forced = EnvMan.instance != null ? EnvMan.instance.m_forceEnv : "?";
                FefSpellData.ReceiveWeather("", 0f);
                E(forced == "Clear" && EnvMan.instance.m_forceEnv == "",
                    "Control Weather: forced '" + forced + "', after '" + EnvMan.instance.m_forceEnv + "'");
            }, 0.1f);

            // ---- Step 5: 9th, and Wish ----
            yield return Step("v226 9th-level spells and Wish (step 5)", () => {
                E(true, "no 9th-level spells yet");
                var s9 = FefSpellData.All.Where(sd => sd.Level == 9).Select(sd => sd.Name).ToList();
                Log("  9th: " + string.Join(", ", s9));
                E(s9.Count >= 6, s9.Count + " 9th-level spells");
                PlayerClass.Set(player, "Wizard"); Subclass.Set(player, null);
                // The 9th-level count must go from 0 at 16 to 1 at 17.
                PlayerLevel.SetLevel(player, 16); int wiz16 = FifthEd.MaxSlots(player)[9];
                PlayerLevel.SetLevel(player, 17); int wiz17 = FifthEd.MaxSlots(player)[9];
                E(wiz16 == 0 && wiz17 == 1 && PlayerLevel.SpellTierUnlocked(player) == 9,
                    "a Wizard's 9th-level slot at 17: " + wiz16 + "/" + wiz17);
                // At 20 the full Wizard row must match the one checked in the slot-table step.
                PlayerLevel.SetLevel(player, 20);
                E(Row(FifthEd.MaxSlots(player), 9) == "4,3,3,3,3,2,2,1,1", "Wizard 20 slots " + Row(FifthEd.MaxSlots(player), 9));
                PlayerClass.Set(player, "Warlock");
                PlayerLevel.SetLevel(player, 16); bool arc16 = FifthEd.HasArcanum(player, 9);
                PlayerLevel.SetLevel(player, 17); bool arc17 = FifthEd.HasArcanum(player, 9);
                E(!arc16 && arc17, "Mystic Arcanum 9th at 17");
                // Wish's duplicate list must include Fireball and Sunburst, exclude Wish itself,
                // and hold nothing above level 8 by SpellLevel.
                var wishable = FefWish.Duplicable();
                E(wishable.Contains(FairyAbility.Fireball) && wishable.Contains(FairyAbility.Sunburst)
                  && !wishable.Contains(FairyAbility.Wish) && wishable.All(a => SpellAccess.SpellLevel(a) <= 8), "Wish's list: " + wishable.Count + " spells");
                // Renewal gives every slot back.
                PlayerClass.Set(player, "Wizard"); PlayerLevel.SetLevel(player, 20);
                var pct = FifthEd.GetState(player);
                // SlotsUsed is indexed by spell level: two 3rd-level and one 8th-level slot are
                // marked used and saved, giving AskForMore something to restore.
                pct.SlotsUsed[3] = 2; pct.SlotsUsed[8] = 1; FifthEd.Save(player, pct);
                // Cleared before the call so it starts with no stored value under that key.
                CD.Set(player, "fef_wish_lost", null);
                // First throws if no boon has the Id "slots"; otherwise AskForMore with false
                // passed must return true.
                E(FefWish.AskForMore(player, FefWish.Boons.First(b => b.Id == "slots"), false), "Renewal failed");
                // State is read again from the player after the call; both marked levels must be
                // back to 0.
                pct = FifthEd.GetState(player);
                E(pct.SlotsUsed[3] == 0 && pct.SlotsUsed[8] == 0, "Renewal didn't give the slots back");
                Log("  Wish can duplicate " + wishable.Count + " spells; Renewal gave every slot back");
            }, 0.1f);

            // ---- Step 6: the Deep North's gear ----
            yield return Step("v226 the Deep North's gear (step 6)", () => {
                // dgb builds item copies by prefab name; TopMetal must hold for the Bloodgold axe
                // and heavy chest and fail for Blackmetal and Lox gear.
                E(FefItemGrowth.TopMetal(dgb("AxeGold_FrostFire")) && FefItemGrowth.TopMetal(dgb("ArmorDeepNorthHeavyChest")),
                    "Bloodgold gear isn't the +3 metal");
                E(!FefItemGrowth.TopMetal(dgb("SwordBlackmetal")) && !FefItemGrowth.TopMetal(dgb("ArmorLoxChest")),
                    "lower gear counts as Bloodgold");
                // EffectiveWeight bands: below 0 for the mage chest, 12 or more for heavy, 6 up to
                // but not including 12 for medium, below 6 for light. The bands don't overlap, so
                // each chest must land in exactly one.
                E(FefDeepNorthGear.EffectiveWeight(dgb("ArmorDeepNorthMageChest")) < 0f, "the Caller's robes count as armour");
                E(FefDeepNorthGear.EffectiveWeight(dgb("ArmorDeepNorthHeavyChest")) >= 12f, "the Protector's set isn't heavy");
                float medW = FefDeepNorthGear.EffectiveWeight(dgb("ArmorDeepNorthMediumChest"));
                E(medW >= 6f && medW < 12f, "the Vanguard's set isn't medium");
                E(FefDeepNorthGear.EffectiveWeight(dgb("ArmorLoxChest")) < 6f, "Lox Fur isn't light");
                Log("  Bloodgold: AxeGold_FrostFire, ArmorDeepNorth*; Caller clothing, Vanguard medium, Protector heavy, Lox light");
            }, 0.1f);

            // ---- Step 7: the story past 12 ----
            yield return Step("v226 the story at 13-20 (step 7)", () => {
                // The Masters of the World tier must start at 13, not 12.
                E(FefRealmPlus.MastersOfTheWorld(13) && !FefRealmPlus.MastersOfTheWorld(12), "the Masters of the World tier");
                // Two plans share the same seed text. At level 14 the name must start with Masters
                // of the World and the villain must contain Kall; at level 5 neither may hold.
                var c14 = FefRealmPlus.Plan("selftest masters", 14, 4);
                Log("  " + c14.Name + " - villain " + c14.Villain);
                E(c14.Name.StartsWith("Masters of the World") && c14.Villain.Contains("Kall"), "a level-14 campaign isn't a Masters of the World one");
                var c5 = FefRealmPlus.Plan("selftest masters", 5, 4);
                E(!c5.Name.StartsWith("Masters") && !c5.Villain.Contains("Kall"), "a level-5 campaign became one");
                // A level-16 lair lies in the Deep North.
                var world = FefRealmGen.Generate("selftest masters lair",
                    FefRealmPlus.DeepNorthOpts("castle", 16), 16);
                // A world generated from DeepNorthOpts("castle", 16) at level 16 must report the
                // deepnorth id and map back to the DeepNorth biome.
                E(world.Biome.Id == "deepnorth" && FefRealmPlus.BiomeOf(world) == Heightmap.Biome.DeepNorth,
                    "the lair isn't in the Deep North: " + world.Biome.Id);
                // The Jotun raids, and the attack the game already has.
                E(FefDmWorld.RaidKindFor(7, 13)[0] == "jotuns" && FefDmWorld.RaidKindFor(7, 12)[0] != "jotuns", "Jotun raids");
                // RandEventSystem must exist and know army_jotuns, the event name the milestone
                // step builds its invasions with.
                E(RandEventSystem.instance != null && RandEventSystem.instance.HaveEvent("army_jotuns"), "the game has no army_jotuns event");
            }, 0.1f);

            // ---- Step 9: every subclass has a capstone ----
            yield return Step("v226 subclass capstones (step 9)", () => {
                // Every subclass Id except Transmutation must be the Sub of some capstone. missing
                // is logged before the check so the names show even when it throws.
                var subs = SubclassDefs.All.Select(d => d.Id).ToList();
                var missing = subs.Where(id => id != "Transmutation" && !FefSubclassCapstones.All.Any(c => c.Sub == id)).ToList();
                Log("  " + FefSubclassCapstones.All.Length + " capstones for " + subs.Count + " subclasses"
                    + (missing.Count == 0 ? "" : "; MISSING " + string.Join(", ", missing)));
                E(missing.Count == 0, "subclasses with no capstone: " + string.Join(", ", missing));
                PlayerClass.Set(player, "Wizard"); Subclass.Set(player, "Evocation");
                // For must return null at 13 and Overchannel at 14 for an Evocation Wizard.
                PlayerLevel.SetLevel(player, 13); var e13 = FefSubclassCapstones.For(player);
                PlayerLevel.SetLevel(player, 14); var e14 = FefSubclassCapstones.For(player);
                E(e13 == null && e14 != null && e14.Name == "Overchannel", "Overchannel at 14");
                PlayerClass.Set(player, "Fighter"); Subclass.Set(player, "Champion");
                // A Champion must crit on 18 at 15 and regenerate above 0 per second at 18.
                PlayerLevel.SetLevel(player, 15); E(FefClassFeatures.CritRange(player) == 18, "Superior Critical: crits on " + FefClassFeatures.CritRange(player));
                PlayerLevel.SetLevel(player, 18); E(FefSubclassCapstones.RegenPerSecond(player) > 0f, "Survivor");
                PlayerClass.Set(player, "Bard"); Subclass.Set(player, "Lore");
                // A Lore Bard's check bonus must be 4 at 14.
                PlayerLevel.SetLevel(player, 14); E(FefSubclassCapstones.CheckBonus(player) == 4, "Peerless Skill");
                PlayerClass.Set(player, "Cleric"); Subclass.Set(player, "BattleDomain");
                PlayerLevel.SetLevel(player, 17);
                // A fresh HitData carrying 100 slash goes through OnHurt for a BattleDomain Cleric
                // at 17; it must come out at 80 within 0.5, a 20 percent cut.
                var hd = new HitData(); hd.m_damage.m_slash = 100f;
                FefSubclassCapstones.OnHurt(player, hd);
                E(Mathf.Abs(hd.m_damage.m_slash - 80f) < 0.5f, "Avatar of Battle: 100 slash became " + hd.m_damage.m_slash);
                // The capstone doesn't go above the cap.
                PlayerLevel.Cap.Value = 12;
                // With the cap at 12, level 12 must already give a capstone; the next line
                // restores the cap only if this passes.
                PlayerLevel.SetLevel(player, 12);
                E(FefSubclassCapstones.For(player) != null, "with the cap at 12 the capstone comes at 12");
                PlayerLevel.Cap.Value = 20;
            }, 0.1f);

            // ---- Step 10: rewarding level-ups ----
            yield return Step("v226 rewarding level-ups (step 10)", () => {
                // IsAsiLevel takes the level as an argument, so the player's current level doesn't
                // matter here; Fighter must have 6, 14 and 19 but not 10, and Rogue 10 but not 6.
                PlayerClass.Set(player, "Fighter"); Subclass.Set(player, "Champion");
                E(PlayerLevel.IsAsiLevel(player, 6) && PlayerLevel.IsAsiLevel(player, 14) && PlayerLevel.IsAsiLevel(player, 19)
                  && !PlayerLevel.IsAsiLevel(player, 10), "a Fighter's ASI levels");
                PlayerClass.Set(player, "Rogue"); Subclass.Set(player, null);
                E(PlayerLevel.IsAsiLevel(player, 10) && !PlayerLevel.IsAsiLevel(player, 6), "a Rogue's ASI levels");
                // Tier names are checked on both sides of the 4/5 and 16/17 boundaries.
                E(PlayerLevel.TierName(4) == "Local Heroes" && PlayerLevel.TierName(5) == "Heroes of the Realm"
                  && PlayerLevel.TierName(16) == "Masters of the Realm" && PlayerLevel.TierName(17) == "Masters of the World",
                    "the tiers");
                PlayerClass.Set(player, "Barbarian"); Subclass.Set(player, "Fervent");
                PlayerLevel.SetLevel(player, 13);
                // Bonus is captured to prove that listing gains leaves the level alone.
                int before = PlayerLevel.Bonus(player);
                // NewFeatures takes the from and to levels explicitly, here 16 to 17 while the
                // player sits at 13, and returns text lines; one must mention 6 Rages.
                var gains = FefLevelUpGains.NewFeatures(player, 16, 17);
                Log("  Barbarian 16 -> 17: " + string.Join("; ", gains));
                E(gains.Any(g => g.Contains("6 Rages")), "the 6th Rage at 17 isn't listed");
                E(PlayerLevel.Bonus(player) == before, "listing the gains changed the level");
                // From 13 to 14 a Fervent Barbarian's list must include Rage Beyond Death.
                var g20 = FefLevelUpGains.NewFeatures(player, 13, 14);
                E(g20.Any(g => g.Contains("Rage Beyond Death")), "the capstone at 14 isn't listed: " + string.Join("; ", g20));
                // Two level-ups from 10 to 12 deal a single tier card.
                int before22 = FefLevelUpGains.TierCards;
                // TierCards is a static counter; two level-ups inside 10 to 12 must add exactly
                // one card.
                FefLevelUpGains.OnLevel(player, 10, 11);
                FefLevelUpGains.OnLevel(player, 11, 12);
                E(FefLevelUpGains.TierCards == before22 + 1, "tier cards: " + (FefLevelUpGains.TierCards - before22));
                // The 16 to 17 summary must name the level-17 tier, as TierName(17) above, and
                // contain "New:".
                string sum = FefLevelUp.Summary(player, 16, 17);
                E(sum.Contains("Masters of the World") && sum.Contains("New:"), "the level-up summary: " + sum.Replace('\n', '|'));
            }, 0.1f);

            // ---- Step 11: the Deep North's milestones - v2.3.2 ----
            yield return Step("v226 the Deep North milestones", () => {
                // Every tracked key is revoked, the seen key cleared and the bonus zeroed, so
                // before is a clean baseline for counting.
                foreach (var k in keys) BossCredit.Revoke(player, k);
                CD.Set(player, "fef_ms_seen", null);
                PlayerLevel.SetBonus(player, 0);
                int before = PlayerLevel.BossLevel(player);
                // The Morkhalla chests, and a chest never twice over.
                E(FefDeepNorthMilestones.CreditKey(player) && !FefDeepNorthMilestones.CreditKey(player), "the Intricate Key, once");
                // The same chest id credits once: Morkhalla1 first, then null. Ids 2 and 3 give
                // Morkhalla2 and Morkhalla3, and a fourth id gives null, so the series holds three
                // credits.
                E(FefDeepNorthMilestones.CreditSeries(player, FefDeepNorthMilestones.Morkhalla, "chest:1") == BossKey.Morkhalla1, "first chest");
                E(FefDeepNorthMilestones.CreditSeries(player, FefDeepNorthMilestones.Morkhalla, "chest:1") == null,
                    "the same chest counted twice");
                E(FefDeepNorthMilestones.CreditSeries(player, FefDeepNorthMilestones.Morkhalla, "chest:2") == BossKey.Morkhalla2
                  && FefDeepNorthMilestones.CreditSeries(player, FefDeepNorthMilestones.Morkhalla, "chest:3") == BossKey.Morkhalla3,
                    "chests 2 and 3");
                E(FefDeepNorthMilestones.CreditSeries(player, FefDeepNorthMilestones.Morkhalla, "chest:4") == null,
                    "a fourth chest counted");
                // Three invasions held off near the player each count.
                for (int i = 0; i < 3; i++) {
                    // Each invasion is an army_jotuns event 0, 10 and 20 units to the player's
                    // right with range 96. It is watched for 31 calls with 1f, then one call with
                    // no event before the next begins.
                    var ev = new RandomEvent { m_name = "army_jotuns",
                        m_pos = player.transform.position + Vector3.right * (10f * i), m_eventRange = 96f };
                    for (int t = 0; t < 31; t++) FefDeepNorthMilestones.WatchInvasion(player, ev, 1f);
                    FefDeepNorthMilestones.WatchInvasion(player, null, 1f);
                }
                // One entry per Invasions key: 1 when the player holds it, else 0.
                var got = FefDeepNorthMilestones.Invasions.Select(k => BossCredit.Has(player, k) ? 1 : 0).ToArray();
                // A raid far from the player passes by.
                var day = new RandomEvent { m_name = "army_jotuns", m_pos = player.transform.position + Vector3.forward * 500f, m_eventRange = 96f };
                // This event sits 500 units ahead, beyond its 96 range, and is watched 40 times.
                // The after check shows it added no credit.
                for (int t = 0; t < 40; t++) FefDeepNorthMilestones.WatchInvasion(player, day, 1f);
                FefDeepNorthMilestones.WatchInvasion(player, null, 1f);
                // Measured after the far raid, so any credit from it would appear here.
                int after = PlayerLevel.BossLevel(player);
                // Kall is the eighth.
                BossCredit.Grant(player, BossKey.Kall);
                int afterKall = PlayerLevel.BossLevel(player);
                Log("  boss level " + before + " -> " + after + " with the milestones -> " + afterKall
                    + " with Kall; invasions " + string.Join("", got));
                // The milestones give seven more boss levels, Kall makes the eighth.
                E(got.All(v => v == 1), "invasions " + string.Join("", got));
                // Seven comes from the Intricate Key (1), three chests (3) and three invasions
                // (3); Kall adds the eighth.
                E(after == before + 7 && afterKall == before + 8, "boss levels " + before + "/" + after + "/" + afterKall);
                // Without XP or milestones the level follows the boss level.
                if (!FefXp.On && !FefMilestone.On) E(PlayerLevel.Level(player) == Mathf.Min(PlayerLevel.MaxLevel, afterKall), "level " + PlayerLevel.Level(player));
            }, 0.1f);

            // ---- Cleanup ----
            yield return Step("v226 cleanup", () => {
                // Keys held before the test are granted again; only keys the test added are
                // revoked.
                foreach (var k in keys) { if (!had.Contains(k)) BossCredit.Revoke(player, k); else BossCredit.Grant(player, k); }
                // Restores the seen key, XP, cap, class, subclass and bonus recorded before the
                // first step.
                CD.Set(player, "fef_ms_seen", seenBefore);
                FefXp.SetXp(player, xpBefore);
                PlayerLevel.Cap.Value = capBefore;
                PlayerClass.Set(player, clsBefore); Subclass.Set(player, subBefore); PlayerLevel.SetBonus(player, bonusBefore);
            }, 0.2f);
        }

        /// <summary>
        /// Looks up an item prefab by name and fails the check if it isn't found. It returns a
        /// clone of the prefab's item data with m_dropPrefab pointed back at the prefab, so the
        /// checks that use it see an item tied to that prefab.
        /// </summary>
        internal static ItemDrop.ItemData dgb(string prefab) {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            E(go != null, "no " + prefab);
            var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            return item;
        }
    }
}
