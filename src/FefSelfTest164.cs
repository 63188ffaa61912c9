/*
 * Runs an in-game check of summoned creatures: the Forge Warden defender, Animate Dead thralls,
 * durable Conjuration summons, and the timed conjure call with its party-window health bars. Steps
 * is an iterator that yields one Step call after another, each with a label, a delegate and a
 * number. Run passes every yielded object through unchanged. Because Steps is an iterator, its
 * locals (def, before, done and the saved settings) live on between yields, so a value set in one
 * step's delegate is what a later step checks. The steps therefore depend on running in order, and
 * the last step puts back the class, subclass, level bonus and config values saved at the start.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace {
    // ---- the self test for version 1.6.4 ---------------------------------
    public static class FefSelfTest164 {
        /// <summary>
        /// Each check fails by throwing an Exception whose message is the given text, so the first
        /// failed condition stops the rest of that delegate.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Exposes the generic step sequence as a non-generic IEnumerator, yielding each step's
        /// result as it is.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log) {
            foreach (object b in Steps(player, Step, Log))
                yield return b;
        }

        /// <summary>
        /// Brings the player back to a state with no summons: it cancels any conjure call, removes
        /// every summon the player owns (passing false to Remove), and ends any concentration so an
        /// old spell cannot drop or dismiss creatures during later checks.
        /// </summary>
        private static void Clear(Player p) {
            FefConjureCast.Cancel(null);
            foreach (var c in FefSummons.Mine(p))
                FefSummons.Remove(c, false);
            var t = p.GetComponent<FairyTraits>();
            if (t != null && t.Concentrating != null) t.EndConcentration(false);
        }

        /// <summary>
        /// Asserts that a creature counts as serving the player: it is owned by this player's ID,
        /// is in the Players faction and is tamed. A creature with no MonsterAI passes the follow
        /// check; one with a MonsterAI must have the player's GameObject as its follow target.
        /// </summary>
        private static void CheckServes(Player p, Character c, string what) {
            E(c != null, what + ": none");
            E(FefSummons.OwnerOf(c) == p.GetPlayerID(), what + ": not owned by the caster");
            E(c.m_faction == Character.Faction.Players, what + ": faction " + c.m_faction);
            E(c.IsTamed(), what + ": not tamed");
            var ai = c.GetComponent<MonsterAI>();
            E(ai == null || ai.GetFollowTarget() == p.gameObject, what + ": not following the caster");
        }

        private static IEnumerable<object> Steps(Player player,
                FefSelfTest120.StepFn Step, Action<string> Log) {
            // The saved values below are the state the final restore step writes back. The conjure
            // duration falls back to 4 seconds when its config entry is null.
            var traits = player.GetComponent<FairyTraits>();
            var cs = player.GetComponent<FairyClassState>();
            string cls0 = PlayerClass.Get(player), sub0 = Subclass.GetStored(player);
            int bonus0 = PlayerLevel.Bonus(player);
            float secs0 = FefConjureCast.Seconds != null ? FefConjureCast.Seconds.Value : 4f;
            string pets0 = FefPetScaling.Mode.Value;
            FefPetScaling.Mode.Value = "Off";   // assert exact formulas, not the global scaling
            // Party-window settings are boxed in order as Enabled, HideInInventory, SummonBars.
            // The restore step casts them back by the same indices, and skips them when this is
            // null because the config was never bound.
            var pw0 = FefPartyWindow.Enabled != null ? new object[] {
                FefPartyWindow.Enabled.Value, FefPartyWindow.HideInInventory.Value,
                FefPartyWindow.SummonBars.Value } : null;
            Character def = null;

            // --- Forge Defender ---------------------------------------------
            yield return Step("v164 clean slate, level 12", delegate {
                E(traits != null && cs != null, "no FairyTraits / FairyClassState");
                Clear(player);
                // The maximum level is needed so the later check that defender power exceeds 1.25
                // (Improved Defender at the level cap) holds.
                PlayerLevel.SetLevel(player, PlayerLevel.MaxLevel);
                E(PlayerLevel.Level(player) >= PlayerLevel.MaxLevel,
                    "level " + PlayerLevel.Level(player));
            }, 0.3f);

            yield return Step("v164 forge defender: X builds it", delegate {
                PlayerClass.Set(player, "Runesmith");
                Subclass.Set(player, "ForgeWarden");
                E(FefForgeDefender.Is(player), "Forge Warden not active");
                // A long rest first clears any rebuild wait or repair count left from earlier
                // play, so the class key below builds a fresh defender.
                FefForgeDefender.OnLongRest(player);
                player.AddStamina(player.GetMaxStamina());
                // The build uses pick -1. Later steps set 0, 1 or 2 to choose Stay or Follow,
                // Repair and Dismiss, as their own comments label.
                FefPicker.TestAutoPick = -1;
                cs.TriggerClassKeys("Runesmith", false, true);
            }, 1.5f);

            yield return Step("v164 forge defender: owner, look, health, damage, following", delegate {
                // The defender is stored in the hoisted local def, which the Stay, Follow and
                // Repair steps reuse.
                def = FefForgeDefender.Defender(player);
                CheckServes(player, def, "defender");
                E(FefSummons.KindOf(def) == "defender",
                    "kind " + FefSummons.KindOf(def));
                E(FefSummonUpkeep.LookOf(def) == "defender",
                    "look '" + FefSummonUpkeep.LookOf(def) + "'");
                E(def.m_name == "Forge Defender", "name " + def.m_name);
                float want = FefSummonUpkeep.WantedMaxHealth(def,
                    FefForgeDefender.HealthMult(player));
                Log("  " + Utils.GetPrefabName(def.gameObject) + ": health "
                    + def.GetHealth() + "/" + def.GetMaxHealth() + " (want " + want
                    + "), power " + def.m_nview.GetZDO().GetFloat(FefSummons.PowerKey, 1f));
                // Max health may differ from the wanted value by less than 2, and the power stored
                // in the ZDO by less than 0.01, to allow for float rounding.
                E(Mathf.Abs(def.GetMaxHealth() - want) < 2f,
                    "max health " + def.GetMaxHealth() + ", want " + want);
                E(Mathf.Abs(def.m_nview.GetZDO().GetFloat(FefSummons.PowerKey, 1f)
                        - FefForgeDefender.Power(player)) < 0.01f, "power not set");
                E(FefForgeDefender.Power(player) > 1.25f,
                    "Improved Defender missing at the level cap: "
                    + FefForgeDefender.Power(player));
                // Only one defender may exist per player.
                E(FefSummons.Mine(player, "defender").Count == 1,
                    "more than one defender");
            }, 0.2f);

            yield return Step("v164 forge defender: Stay", delegate {
                FefPicker.TestAutoPick = 0;   // Stay / Command
                // Pick 0 while following sets StayKey true. The next step uses the same pick again
                // to clear it.
                FefForgeDefender.OnKey(player);
                E(def.m_nview.GetZDO().GetBool(FefSummons.StayKey, false), "didn't stay");
            }, 1.3f);

            yield return Step("v164 forge defender: Follow again", delegate {
                var ai = def.GetComponent<MonsterAI>();
                // This runs after the wait that follows Stay, so a creature with a MonsterAI must
                // already have dropped its follow target.
                E(ai == null || ai.GetFollowTarget() == null, "still following while told to stay");
                FefPicker.TestAutoPick = 0;   // Follow / Command
                FefForgeDefender.OnKey(player);
                E(!def.m_nview.GetZDO().GetBool(FefSummons.StayKey, false), "still staying");
            }, 1.3f);

            yield return Step("v164 forge defender: Repair", delegate {
                CheckServes(player, def, "defender after Follow");
                // Health is lowered to 30% of max so that a repair has room to heal. It must add
                // more than 1 health and leave RepairsUsed at exactly 1.
                def.SetHealth(def.GetMaxHealth() * 0.3f);
                float hpBefore = def.GetHealth();
                FefPicker.TestAutoPick = 1;   // Repair
                FefForgeDefender.OnKey(player);
                E(def.GetHealth() > hpBefore + 1f,
                    "repair didn't heal (" + hpBefore + " -> " + def.GetHealth() + ")");
                E(FefForgeDefender.RepairsUsed(player) == 1,
                    "repairs used " + FefForgeDefender.RepairsUsed(player));
            }, 0.3f);

            yield return Step("v164 forge defender: Dismiss", delegate {
                FefPicker.TestAutoPick = 2;   // Dismiss
                FefForgeDefender.OnKey(player);
                E(FefForgeDefender.Defender(player) == null, "still there after Dismiss");
                // Dismissing removes the defender without starting the rebuild wait; only its
                // destruction in the next steps does.
                E(!FefForgeDefender.WaitingToRebuild(player),
                    "dismissing shouldn't start the rebuild wait");
            }, 0.5f);

            yield return Step("v164 forge defender: build again, destroy it", delegate {
                FefPicker.TestAutoPick = -1;
                FefForgeDefender.OnKey(player);
                def = FefForgeDefender.Defender(player);
                E(def != null, "not rebuilt");
                // The kill only goes ahead when this client owns the defender's net view. The
                // four-unit wait lets the death be processed before the next step checks it.
                E(def.m_nview.IsOwner(), "not the owner");
                def.SetHealth(0f);
            }, 4f);

            yield return Step("v164 forge defender: gone, rebuild waits for a long rest", delegate {
                E(FefForgeDefender.Defender(player) == null, "still serving after death");
                E(FefForgeDefender.WaitingToRebuild(player),
                    "no rebuild wait after it was destroyed");
                // During the rebuild wait the key must build nothing. Only OnLongRest clears both
                // the wait and the repair count.
                FefForgeDefender.OnKey(player);
                E(FefForgeDefender.Defender(player) == null, "rebuilt during the wait");
                FefForgeDefender.OnLongRest(player);
                E(!FefForgeDefender.WaitingToRebuild(player)
                    && FefForgeDefender.RepairsUsed(player) == 0,
                    "long rest didn't clear the wait / repairs");
            }, 0.3f);

            yield return Step("v164 forge defender: leaves with the subclass", delegate {
                FefForgeDefender.OnKey(player);
                E(FefForgeDefender.Defender(player) != null, "not built after the long rest");
                // With the subclass removed, the defender must be gone after the 3.5 wait, as the
                // next step checks.
                Subclass.Set(player, null);
            }, 3.5f);

            yield return Step("v164 forge defender: gone without the subclass", delegate {
                E(FefForgeDefender.Defender(player) == null, "defender stayed after the subclass went");
            }, 0.1f);

            // --- Animate Dead -----------------------------------------------
            yield return Step("v164 animate dead: thralls", delegate {
                Clear(player);
                PlayerClass.Set(player, "Wizard");
                Subclass.Set(player, "Necromancy");
                // Undead Thralls must be active under Necromancy. The debug cast is then expected
                // to raise exactly two "bound" thralls.
                E(FefAnimateDead.Thralls(player), "Undead Thralls not active");
                traits.DebugCast(FairyAbility.AnimateDead);
            }, 1.5f);

            yield return Step("v164 animate dead: two thralls, stronger, green", delegate {
                var list = FefAnimateDead.Servants(player);
                E(list.Count == 2, "expected 2 thralls, got " + list.Count);
                foreach (var c in list) {
                    CheckServes(player, c, "thrall");
                    var z = c.m_nview.GetZDO();
                    E(FefSummons.KindOf(c) == "bound", "kind " + FefSummons.KindOf(c));
                    // Each thrall must have an expiry time later than now, a power of 1.3 and max
                    // health scaled by that same 1.3.
                    E(z.GetLong(FefSummons.UntilKey, 0) > FefSummons.Now(), "no expiry");
                    E(Mathf.Abs(z.GetFloat(FefSummons.PowerKey, 1f) - 1.3f) < 0.01f,
                        "power " + z.GetFloat(FefSummons.PowerKey, 1f));
                    float want = FefSummonUpkeep.WantedMaxHealth(c, 1.3f);
                    E(Mathf.Abs(c.GetMaxHealth() - want) < 2f,
                        "thrall max health " + c.GetMaxHealth() + ", want " + want);
                    E(FefSummonUpkeep.LookOf(c) == "thrall_skeleton",
                        "look '" + FefSummonUpkeep.LookOf(c) + "'");
                }
            }, 0.2f);

            yield return Step("v164 animate dead: zombies, and the cap", delegate {
                // The raise with true must give two thralls with the zombie look. The thralls then
                // add up as 2 from the cast, 2 zombies and 2 more here, which is why 6 is
                // expected.
                var zs = FefAnimateDead.Raise(player, 0, true, 120f);
                E(zs.Count == 2 && zs.All(c => FefSummonUpkeep.LookOf(c) == "thrall_zombie"),
                    "zombie thralls: " + zs.Count);
                Log("  zombie prefab " + Utils.GetPrefabName(zs[0].gameObject));
                FefAnimateDead.Raise(player, 0, false, 200f);
                E(FefAnimateDead.Servants(player).Count == 6,
                    "6 expected, got " + FefAnimateDead.Servants(player).Count);
                // One more raise goes past the cap. The count must then equal Cap(0, true) and
                // every creature from this newest batch must still be present, so the oldest ones
                // are the ones removed.
                var next = FefAnimateDead.Raise(player, 0, false, 300f);
                var all = FefAnimateDead.Servants(player);
                E(all.Count == FefAnimateDead.Cap(0, true),
                    "cap " + FefAnimateDead.Cap(0, true) + ", have " + all.Count);
                E(next.All(all.Contains), "the newest crumbled instead of the oldest");
            }, 0.5f);

            // before is hoisted with the iterator, so the next step can compare the count after
            // the death with the count taken here.
            int before = 0;
            yield return Step("v164 animate dead: one dies", delegate {
                var list = FefAnimateDead.Servants(player);
                before = list.Count;
                var c = list.First();
                // Ownership is claimed first so this client is the ZDO owner when it sets health
                // to 0.
                if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                c.SetHealth(0f);
            }, 2f);

            yield return Step("v164 animate dead: dead one is gone; fef summons dismiss", delegate {
                E(FefAnimateDead.Servants(player).Count == before - 1,
                    "after a death " + FefAnimateDead.Servants(player).Count + ", was " + before);
                // The admin command text is run directly. The list output is re-indented for the
                // log, and "summons dismiss" must leave no servants, as the next step checks.
                var o = FefAdmin.RunForTest("summons list");
                Log("  > fef summons list\n    " + o.Trim().Replace("\n", "\n    "));
                o = FefAdmin.RunForTest("summons dismiss");
                Log("  > fef summons dismiss: " + o.Trim());
            }, 0.5f);

            yield return Step("v164 animate dead: all dismissed; no subclass = one plain skeleton", delegate {
                E(FefAnimateDead.Servants(player).Count == 0,
                    "still " + FefAnimateDead.Servants(player).Count + " after dismiss");
                // Without the subclass a single raise gives one skeleton with an empty look and
                // power 1, so the thrall boost depends on the subclass.
                Subclass.Set(player, null);
                var one = FefAnimateDead.Raise(player, 0, false, 60f);
                E(one.Count == 1, "expected 1, got " + one.Count);
                E(FefSummonUpkeep.LookOf(one[0]) == "" &&
                    Mathf.Abs(one[0].m_nview.GetZDO().GetFloat(FefSummons.PowerKey, 1f) - 1f) < 0.01f,
                    "a plain skeleton got the thrall boost");
                // upcast by one = one extra = three
                var three = FefAnimateDead.Raise(player, 1, false, 60f);
                E(three.Count == 3, "upcast by 1: expected 3, got " + three.Count);
                Clear(player);
            }, 0.5f);

            yield return Step("v164 durable summons", delegate {
                // Under Conjuration, pick 0 calls out the minor elementals directly. Each conjured
                // creature must then store a health mult of 1.3 and a power of 1.2.
                Subclass.Set(player, "Conjuration");
                FefPicker.TestAutoPick = 0;   // Call out summons
                traits.DebugCast(FairyAbility.ConjureMinorElementals);
                FefPicker.TestAutoPick = -1;
            }, 1.5f);

            yield return Step("v164 durable summons: 30% health, 20% damage", delegate {
                var list = FefSummons.Mine(player, "conjured");
                E(list.Count > 0, "nothing conjured");
                foreach (var c in list) {
                    var z = c.m_nview.GetZDO();
                    E(Mathf.Abs(z.GetFloat(FefSummons.HpMultKey, 1f) - 1.3f) < 0.01f,
                        "health mult " + z.GetFloat(FefSummons.HpMultKey, 1f));
                    E(Mathf.Abs(z.GetFloat(FefSummons.PowerKey, 1f) - 1.2f) < 0.01f,
                        "power " + z.GetFloat(FefSummons.PowerKey, 1f));
                }
                // Casting the same spell again must dismiss every conjured creature.
                traits.DebugCast(FairyAbility.ConjureMinorElementals);
                E(FefSummons.Mine(player, "conjured").Count == 0, "not dismissed");
                Subclass.Set(player, null);
            }, 0.5f);

            // done is set only by the call's completion callback, so it shows whether the call ran
            // to its end.
            bool done = false;
            yield return Step("v164 conjure call: finishes", delegate {
                Clear(player);
                // A 1.5-second call with a 2.5 wait is long enough for it to finish before the
                // next step checks that LastEnd is "done".
                FefConjureCast.Seconds.Value = 1.5f;
                player.SetHealth(player.GetMaxHealth());
                done = false;
                E(FefConjureCast.Begin(player, FairyAbility.ConjureAnimals, "a test", () => { done = true; }),
                    "call didn't start");
                E(FefConjureCast.Active, "not active");
            }, 2.5f);

            yield return Step("v164 conjure call: hurt breaks it", delegate {
                E(done && FefConjureCast.LastEnd == "done", "call didn't finish (" + FefConjureCast.LastEnd + ")");
                done = false;
                FefConjureCast.Begin(player, FairyAbility.ConjureAnimals, "a test", () => { done = true; });
                // Losing 5 health while a call is running must end it with LastEnd "hurt", without
                // running the callback.
                player.SetHealth(player.GetHealth() - 5f);
            }, 0.5f);

            yield return Step("v164 conjure call: broken, nothing happened", delegate {
                E(!FefConjureCast.Active && !done && FefConjureCast.LastEnd == "hurt",
                    "hurt call: active " + FefConjureCast.Active + ", done " + done + ", " + FefConjureCast.LastEnd);
                player.SetHealth(player.GetMaxHealth());
                // the party window draws from the summons, not from the caller
                if (FefPartyWindow.Enabled != null) {
                    FefPartyWindow.Enabled.Value = true;
                    FefPartyWindow.HideInInventory.Value = false;
                    FefPartyWindow.SummonBars.Value = 6;
                }
                PlayerClass.Set(player, "Druid");
                FefPicker.TestAutoPick = 0;   // Call out beasts
                // A scroll cast must start a call instead of summoning at once, so no conjured
                // creature exists right after it. The creatures are checked after the 2.5 wait.
                traits.CastFromItem(FairyAbility.ConjureAnimals);
                FefPicker.TestAutoPick = -1;
                E(FefConjureCast.Active, "a scroll cast didn't start a call");
                E(FefSummons.Mine(player, "conjured").Count == 0, "creatures came before the call finished");
            }, 2.5f);

            yield return Step("v164 conjure call: the creatures came, with health bars", delegate {
                // Only creatures from Conjure Animals are counted, and the player must then be
                // concentrating on that spell.
                var list = FefSummons.Mine(player, "conjured")
                    .Where(c => FefSummons.SpellOf(c) == FairyAbility.ConjureAnimals).ToList();
                E(list.Count > 0, "nothing came after the call (" + FefConjureCast.LastEnd + ")");
                foreach (var c in list) CheckServes(player, c, "conjured");
                E(traits.Concentrating == FairyAbility.ConjureAnimals,
                    "not concentrating (" + traits.Concentrating + ")");
                var cards = new List<FefPartyWindow.Card>();
                FefPartyWindow.AddSummonCards(player, cards);
                // SummonBars was set to 6, so the cards must number the smaller of 6 and the
                // creature count, each marked as a summon with max health above 1. The GUI must
                // also have drawn at least that many cards.
                E(cards.Count == Mathf.Min(6, list.Count)
                    && cards.All(c => c.Summon && c.HpMax > 1f),
                    "summon cards " + cards.Count + " for " + list.Count);
                Log("  " + list.Count + " conjured, " + cards.Count + " bars, party window cards drawn "
                    + FefPartyGui.LastCardCount);
                E(FefPartyGui.LastCardCount >= cards.Count,
                    "summon bars not drawn (" + FefPartyGui.LastCardCount + ")");
                // drop it again
                traits.DebugCast(FairyAbility.ConjureAnimals);
                E(!FefSummons.AnyForSpell(player, FairyAbility.ConjureAnimals), "not dismissed");
            }, 0.5f);

            // Restore runs in order: clear summons and the picker, write back the saved config
            // values, and clear any rebuild wait with a long rest. Then the saved class, subclass
            // and level bonus are set again and the player is healed to full.
            yield return Step("v164 restore", delegate {
                Clear(player);
                FefPicker.TestAutoPick = -1;
                FefPicker.CloseIfOpen();
                if (FefConjureCast.Seconds != null) FefConjureCast.Seconds.Value = secs0;
                FefPetScaling.Mode.Value = pets0;
                if (pw0 != null) {
                    FefPartyWindow.Enabled.Value = (bool)pw0[0];
                    FefPartyWindow.HideInInventory.Value = (bool)pw0[1];
                    FefPartyWindow.SummonBars.Value = (int)pw0[2];
                }
                FefForgeDefender.OnLongRest(player);
                PlayerClass.Set(player, cls0);
                Subclass.Set(player, sub0);
                PlayerLevel.SetBonus(player, bonus0);
                player.SetHealth(player.GetMaxHealth());
            }, 0.2f);
        }
    }
}
