/*
 * A coroutine self-test for the rule that spells are chosen on the Spells tab. It turns the player
 * into a level 3 Red Dragonborn Draconic Sorcerer, then checks limits, picks, level changes, the
 * legacy switch-off key, the extra-spells setting and reactions, and finally puts the character
 * back. Steps yields one Step call per check, in order, and each step body throws through E on the
 * first failed expectation. The steps share the captured locals cd, traits, ray, firsts and skip.
 * Later steps rely on earlier ones: firsts is filled in the learning step and then read by the
 * migration and level steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    /// <summary>Tests for the 'choose your spells' change (v196): spells and cantrips are picked on the
    /// Spells tab; nothing is learned automatically; a reaction spell needs the pick, while racial
    /// grants still count.</summary>
    public static class FefSelfTest196
    {
        /// <summary>
        /// Custom-data keys the spell picking uses. They are snapshotted before the test, wiped by
        /// BeginSpellTest, and written back or removed in the last step.
        /// </summary>
        private static readonly string[] SpellKeys = new[]
        {
            "fef_prep", "fef_book", "fef_book_n", "fef_swap", "fef_swap_spell", "fef_cantrips", "fef_cswap",
            "fef_cswap_spell", "fef_spell_fresh", "fef_spell_seen", "fef_spellpick", "fef_spellrepick",
            "fef_prep_hold", "fef_cantrips_hold", "fef.spells.inactive"
        };

        /// <summary>
        /// Assertion helper: a false condition throws an Exception carrying the message, which ends
        /// the current step with that text.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Exposes Steps as a non-generic IEnumerator so a caller can drive it as a coroutine; each
        /// element is whatever Step returned.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var c in Steps(player, Step, Log)) yield return c;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var cd = player.m_customData;
            // A key absent at the start is stored as null, so the restore step removes it instead
            // of writing an empty value.
            var saved = SpellKeys.ToDictionary(k => k, k => cd.TryGetValue(k, out var v) ? v : null);
            var race0 = Race.Get(player);
            var cls0 = PlayerClass.Get(player);
            var sub0 = Subclass.GetStored(player);
            var mc0 = FairyMulticlass.Get(player);
            var bonus0 = PlayerLevel.Bonus(player);
            var beginner0 = FairyBeginnerMode.On(player);
            // Falls back to 0 when the config entry isn't bound, which is the value the restore
            // step then writes back.
            var extra0 = FefSpellPrep.ExtraSpellsKnown != null ? FefSpellPrep.ExtraSpellsKnown.Value : 0;
            var traits = player.GetComponent<FairyTraits>();
            bool skip = false;

            FairyAbility ray = FairyAbility.ScorchingRay;
            var firsts = new List<FairyAbility>();

            // Gives each spell test a known starting point: every spell key is removed,
            // fef_spellpick is set to "1", and CheckLevel runs with true. The migration step
            // removes fef_spellpick before calling Migrate.
            void BeginSpellTest()
            {
                // a character each spell step can build on, whatever the key created last time
                foreach (var k in SpellKeys) cd.Remove(k);
                cd["fef_spellpick"] = "1";
                FefSpellPrep.CheckLevel(player, true);
            }

            bool Knows(FairyAbility a)
            {
                // "Known" here means present in GetKnownSpellDefs, which the failure messages
                // treat as the O/P cast cycle.
                return traits.GetKnownSpellDefs().Any(d => d.Id == a);
            }

            // Sets the level and runs CheckLevel with false. The assertion catches a level that
            // SetLevel didn't actually reach.
            void GoToLevel(int lvl)
            {
                PlayerLevel.SetLevel(player, lvl);
                FefSpellPrep.CheckLevel(player, false);
                E(PlayerLevel.Level(player) == lvl, "level " + PlayerLevel.Level(player) + " instead of " + lvl);
            }

            yield return Step("v196 setup: level 3 Red Dragonborn Draconic Sorcerer", () =>
            {
                E(traits != null, "no FairyTraits on the player");
                // Outside slots mode the pick rules don't apply, so the setup marks the run as
                // skipped instead of failing it.
                if (!FifthEd.SlotsMode)
                {
                    skip = true;
                    Log("  SpellSystem isn't Slots - picks don't apply (skipped)");
                    return;
                }
                // With no extra allowance, the limits below are the base Sorcerer numbers.
                if (FefSpellPrep.ExtraSpellsKnown != null) FefSpellPrep.ExtraSpellsKnown.Value = 0;
                Race.Set(player, "DragonbornRed");
                PlayerClass.Set(player, "Sorcerer");
                FairyMulticlass.Set(player, null);
                Subclass.Set(player, "Draconic");
                FairyBeginnerMode.Set(player, true);
                PlayerLevel.SetLevel(player, 3);
                BeginSpellTest();
                E(PlayerLevel.Level(player) == 3, "level " + PlayerLevel.Level(player));
                Log("  subclass active: " + (Subclass.Get(player) ?? "none")
                    + ", 2nd-level slots: " + FifthEd.MaxSlots(player)[2]);
                E(FefSpellPrep.Limit(player) == 4, "Sorcerer L3 knows " + FefSpellPrep.Limit(player) + " spells (5e: 4)");
                E(FefSpellPrep.CantripLimit(player) == 4, "Sorcerer L3 knows " + FefSpellPrep.CantripLimit(player) + " cantrips (5e: 4)");
                E(FefSpellPrep.Selection(player).Count == 0 && FefSpellPrep.CantripSelection(player).Count == 0,
                    "spells were picked automatically");
                // 4 spells plus 4 cantrips with nothing selected gives 8 open picks.
                E(FefSpellPrep.OpenPicks(player) == 8, "picks waiting " + FefSpellPrep.OpenPicks(player) + " (want 8)");
                E(FefSpellPrep.Pickable(player).Contains(ray), "Scorching Ray isn't pickable at L3");
                E(FefSpellPickTab.State(player, ray) == FefSpellPickTab.PickState.Available,
                    "Scorching Ray state " + FefSpellPickTab.State(player, ray));
            }, 0.3f);
            // Read once the iterator is resumed after the setup step; if skip was set, no further
            // step is yielded.
            if (skip) yield break;

            yield return Step("v196 learn 4 cantrips, 3 1st-level spells and Scorching Ray on the Spells tab", () =>
            {
                // Takes the first four cantrip candidates, which fills the cantrip limit of 4.
                foreach (var a in FefSpellPrep.CantripCandidates(player).Take(4))
                {
                    var r = FefSpellPickTab.Click(player, a, out bool ok);
                    E(ok, "couldn't learn cantrip " + a + ": " + r);
                }
                firsts.Clear();
                // Three 1st-level picks plus Scorching Ray below make exactly the L3 limit of 4,
                // and firsts keeps them for later steps.
                firsts.AddRange(FefSpellPrep.Pickable(player).Where(a => SpellAccess.SpellLevel(a) == 1).Take(3));
                E(firsts.Count == 3, "fewer than 3 1st-level Sorcerer spells");
                foreach (var a in firsts)
                {
                    var r = FefSpellPickTab.Click(player, a, out bool ok);
                    E(ok, "couldn't learn " + a + ": " + r);
                }
                var rayMsg = FefSpellPickTab.Click(player, ray, out bool rayOk);
                Log("  click Scorching Ray -> " + rayMsg);
                E(rayOk && FefSpellPickTab.State(player, ray) == FefSpellPickTab.PickState.Learned,
                    "Scorching Ray not learned: " + rayMsg);
                // Casting to a nullable enum lets FirstOrDefault return null when no other
                // 2nd-level spell exists, instead of the enum's default member.
                var s5 = FefSpellPrep.Pickable(player).Where(a => SpellAccess.SpellLevel(a) == 2 && a != ray).Cast<FairyAbility?>().FirstOrDefault();
                if (s5.HasValue)
                {
                    FefSpellPickTab.Click(player, s5.Value, out bool ok);
                    // With 4 of 4 spells already picked, a further click must report failure.
                    E(!ok, "learned a 5th spell at L3");
                }
                E(FefSpellPrep.OpenPicks(player) == 0, "picks still waiting: " + FefSpellPrep.OpenPicks(player));
                E(FefSpellPrep.Picks(player).Count == 4 && FefSpellPrep.CantripSelection(player).Count == 4,
                    "counts " + FefSpellPrep.Picks(player).Count + "/" + FefSpellPrep.CantripSelection(player).Count);
            }, 0.2f);

            yield return Step("v196 Scorching Ray in the cycle, the spellbook picker and the hotbar abilities", () =>
            {
                E(Knows(ray), "Scorching Ray isn't in the O/P cycle (beginner mode cut it?)");
                // Either the spell sits on the hotbar (when the hotbar is on) or it appears in the
                // spellbook picker.
                E((FefHotbar.On && FefHotbar.SpellsOnBar(player).Contains(ray))
                    || traits.PickerSpellsForTest().Any(d => d.Id == ray), "Scorching Ray isn't in the hold-O spellbook");
                E(FefHotbar.Available(player).Any(h => h.Id == FefHotbar.SpellId(ray)), "Scorching Ray isn't in the hotbar ability palette");
                E(traits.HotbarKnownSpells().Any(d => d.Id == ray), "the hotbar's cast gate refuses Scorching Ray");
                E(FefSpellPrep.Usable(player, ray), "FefSpellPrep.Usable says no");
                E(FifthEd.MaxSlots(player)[2] > 0, "no 2nd-level slot at L3");
                foreach (var a in FefSpellPrep.ReadySet(player))
                    E(Knows(a), a + " was picked but isn't in the cycle");
                Log("  cycle: " + string.Join(", ", traits.GetKnownSpellDefs().Select(d => d.Id)));
            }, 0.2f);

            yield return Step("v196 no on/off switch: an old 'disabled' list is cleared and hides nothing", () =>
            {
                var before = string.Join(",", FefSpellPrep.Picks(player));
                // Writes the legacy key listing Scorching Ray and the first 1st-level pick;
                // neither may be hidden by it.
                cd["fef.spells.inactive"] = ray + "," + firsts[0];   // the legacy switch-off key
                E(Knows(ray) && Knows(firsts[0]), "the old switch-off key still hides spells");
                // Without fef_spellpick, Migrate is expected to remove the legacy key while
                // leaving the picks exactly as they were.
                cd.Remove("fef_spellpick");
                FefSpellPrep.Migrate(player);
                E(!cd.ContainsKey("fef.spells.inactive"), "migration left the old switch-off key");
                E(string.Join(",", FefSpellPrep.Picks(player)) == before, "migration changed full picks");
                E(Knows(ray), "Scorching Ray gone after migration");
            }, 0.1f);

            yield return Step("v196 level down to 2 and back to 3", () =>
            {
                // At L2 the limit drops to 3, so of the 4 picks only Scorching Ray may go and the
                // three 1st-level picks stay. The ready set is 4 cantrips plus 3 spells, which is
                // 7.
                GoToLevel(2);
                E(FefSpellPrep.Limit(player) == 3, "L2 limit " + FefSpellPrep.Limit(player));
                var afterDown = FefSpellPrep.Picks(player);
                Log("  L2 picks: " + string.Join(", ", afterDown));
                foreach (var a in firsts)
                    E(afterDown.Contains(a), "level down removed the lower-tier pick " + a);
                E(!afterDown.Contains(ray), "the over-the-limit 2nd-level pick should be the one dropped");
                E(FefSpellPrep.CantripSelection(player).Count == 4, "level down touched the cantrips (4 at L2 too)");
                foreach (var a in FefSpellPrep.ReadySet(player))
                    E(Knows(a), a + " hidden at L2");
                E(FefSpellPrep.ReadySet(player).Count == 7, "L2 ready " + FefSpellPrep.ReadySet(player).Count + " (want 4 cantrips + 3 spells)");
                // Back at L3 the limit is 4 again but nothing is re-picked: 3 picks remain and 1
                // pick is open.
                GoToLevel(3);
                E(FefSpellPrep.Picks(player).Count == 3, "a spell was picked automatically at level up: "
                    + string.Join(", ", FefSpellPrep.Picks(player)));
                foreach (var a in firsts)
                    E(Knows(a), a + " hidden after levelling back up");
                E(FefSpellPrep.OpenPicks(player) == 1, "picks waiting after levelling back up: " + FefSpellPrep.OpenPicks(player));
                // Clicking Scorching Ray again learns it back, so the following steps start from 4
                // spells.
                FefSpellPickTab.Click(player, ray, out bool back);   // putting the ray back for the rest
                E(back && Knows(ray), "couldn't learn Scorching Ray back");
            }, 0.2f);

            yield return Step("v196 ExtraSpellsKnown raises the allowance; above-tier picks wait through a level down", () =>
            {
                if (FefSpellPrep.ExtraSpellsKnown == null) { Log("  (config not bound - skipped)"); return; }
                int limit = FefSpellPrep.Limit(player);
                int open = FefSpellPrep.OpenPicks(player);
                // One extra spell raises both numbers by one, for example limit 4 and open 0
                // become 5 and 1.
                FefSpellPrep.ExtraSpellsKnown.Value = 1;
                E(FefSpellPrep.Limit(player) == limit + 1 && FefSpellPrep.OpenPicks(player) == open + 1,
                    "ExtraSpellsKnown 1: limit " + FefSpellPrep.Limit(player) + " (was " + limit + ")");
                var fifth = FefSpellPrep.Pickable(player).Where(a => SpellAccess.SpellLevel(a) == 2 && a != ray)
                    .Cast<FairyAbility?>().FirstOrDefault();
                if (!fifth.HasValue) { Log("  (no second 2nd-level spell - the rest skipped)"); return; }
                // The fifth spell fills the extra slot. At L2 the limit becomes 3 + 1 = 4 against
                // 5 picks, so exactly one 2nd-level pick has to go.
                FefSpellPickTab.Click(player, fifth.Value, out bool ok);
                E(ok && Knows(fifth.Value), "couldn't learn " + fifth.Value + " with the extra slot");
                GoToLevel(2);
                var afterDown = FefSpellPrep.Picks(player);
                Log("  L2 picks with 1 extra: " + string.Join(", ", afterDown));
                // The newest 2nd-level pick is the one dropped. Scorching Ray stays picked but
                // dormant and isn't castable until L3.
                E(!afterDown.Contains(fifth.Value), "the newest 2nd-level pick should be the one dropped");
                E(afterDown.Contains(ray) && FefSpellPrep.Dormant(player, ray), "Scorching Ray should stay learned (waiting for L3)");
                E(!Knows(ray), "a 2nd-level spell is castable at L2");
                foreach (var a in firsts)
                    E(afterDown.Contains(a) && Knows(a), "lower-tier pick lost: " + a);
                GoToLevel(3);
                E(Knows(ray), "Scorching Ray didn't come back at L3");
                // Resets the allowance so later steps see the base limits again.
                FefSpellPrep.ExtraSpellsKnown.Value = 0;
            }, 0.2f);

            yield return Step("v196 no automatic picks on level up", () =>
            {
                if (FefSpellPrep.ExtraSpellsKnown != null) FefSpellPrep.ExtraSpellsKnown.Value = 0;
                // Clears every pick before the level change, so any selection after it could only
                // come from automatic picking.
                BeginSpellTest();                                    // forget every pick
                GoToLevel(2);
                GoToLevel(3);
                E(FefSpellPrep.Selection(player).Count == 0 && FefSpellPrep.CantripSelection(player).Count == 0,
                    "something was picked automatically");
                // Same 8 as at setup: 4 spells and 4 cantrips still waiting.
                E(FefSpellPrep.OpenPicks(player) == 8, "picks waiting " + FefSpellPrep.OpenPicks(player));
                E(!Knows(ray), "an unpicked class spell is castable");
            }, 0.1f);

            yield return Step("v196 reactions need the spell picked (grants still count)", () =>
            {
                BeginSpellTest();
                E(!FefReactions.Has(player, "Shield"), "Shield reaction without picking Shield");
                // Click toggles: the first click learns Shield and grants the reaction, and the
                // second click forgets it and takes the reaction away.
                FefSpellPickTab.Click(player, FairyAbility.Shield, out bool clicked);
                E(clicked && FefReactions.Has(player, "Shield"), "learning Shield didn't give the reaction");
                FefSpellPickTab.Click(player, FairyAbility.Shield, out clicked);
                E(clicked && !FefReactions.Has(player, "Shield"), "forgetting Shield kept the reaction");

                // Racial grants bypass picking: High Elf Fire Bolt is usable, and a Tiefling has
                // Hellish Rebuke without choosing it.
                Race.Set(player, "HighElf");
                E(FefSpellPrep.Usable(player, FairyAbility.FireBolt), "a racial cantrip needs a pick");
                Race.Set(player, "Tiefling");
                E(FefReactions.Has(player, "HellishRebuke"), "Tiefling lost the racial Hellish Rebuke");
                Race.Set(player, "DragonbornRed");
                E(!FefReactions.Has(player, "HellishRebuke"), "a Sorcerer has Hellish Rebuke without the race or the spell");
                // A Warlock's Eldritch Blast must also be usable without a pick.
                PlayerClass.Set(player, "Warlock");
                E(FefSpellPrep.Usable(player, FairyAbility.EldritchBlast), "the Warlock's Eldritch Blast needs a pick");
                PlayerClass.Set(player, "Sorcerer");

                var counter = FefSpellData.ByKey("Counterspell");
                // Runs only when Counterspell exists and the primary class unlocks it by level 5;
                // otherwise this part is logged as skipped.
                if (counter != null && SpellAccess.PrimaryClassUnlockLevel(player, counter.Id) <= 5)
                {
                    GoToLevel(5);
                    E(!FefReactions.Has(player, "Counterspell"), "Counterspell reaction without picking it");
                    FefSpellPickTab.Click(player, counter.Id, out clicked);
                    E(clicked && FefReactions.Has(player, "Counterspell"), "learning Counterspell didn't give the reaction");
                    GoToLevel(3);
                    // Going back to level 3 must remove the reaction even though Counterspell
                    // stays picked.
                    E(!FefReactions.Has(player, "Counterspell"), "Counterspell reaction at level 3");
                }
                else
                    Log("  (Counterspell isn't a Sorcerer spell at 5 here - skipped)");
                // Clears the Shield and Counterspell picks so they don't stay on the character.
                BeginSpellTest();
            }, 0.1f);

            yield return Step("v196 restore the character", () =>
            {
                // Restores the config value first, then race, class, subclass, multiclass, level
                // bonus and beginner mode, all from the values read before the first step.
                if (FefSpellPrep.ExtraSpellsKnown != null) FefSpellPrep.ExtraSpellsKnown.Value = extra0;
                Race.Set(player, race0);
                PlayerClass.Set(player, cls0);
                Subclass.Set(player, sub0);
                FairyMulticlass.Set(player, mc0);
                PlayerLevel.SetBonus(player, bonus0);
                FairyBeginnerMode.Set(player, beginner0);
                // Restores each saved spell key, removing any key that didn't exist before the
                // test.
                foreach (var kv in saved)
                    if (kv.Value != null) cd[kv.Key] = kv.Value; else cd.Remove(kv.Key);
                // Only the class and the level bonus are checked as proof of the restore.
                E(PlayerClass.Get(player) == cls0 && PlayerLevel.Bonus(player) == bonus0, "character not restored");
            }, 0.2f);
        }
    }
}
