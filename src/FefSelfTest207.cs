/*
 * Runs an in-game self-test of casting from an Eitr pool against the live player, as a chain of
 * named steps that a caller-supplied StepFn executes one by one. Steps first snapshots the
 * character's class, level bonus, custom-data keys and the Eitr settings. It then yields one Step
 * per scenario, and each delegate reshapes the character through As and throws through E at the
 * first failed check. The steps depend on their order: later ones read levels chosen, modes set
 * and the boar spawned by earlier ones, and the locals traits and boar are shared across
 * delegates. A final step writes the snapshot back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // ver 2.0.7: a player casting from an Eitr pool instead of spell
    // slots. The Warlock's pact slots and the Monk's ki keep their own
    // pools.
    public static class FefSelfTest207
    {
        /// <summary>
        /// Assertion helper. A false condition throws a plain Exception carrying the message, which
        /// ends the current delegate at that check. Most messages include the measured values, so a
        /// failure reads on its own.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// These are the custom-data keys the test touches. Steps saves their values before
        /// anything changes, and the setup step deletes them so the character starts as new. The
        /// restore step writes each value back, or removes the key if it was absent.
        /// </summary>
        static readonly string[] Keys = { "fef_5e", "fef_spellmode",
            "fef_spellmode_next", "fef_eitr", "fef_abil", "fef_alignment",
            "fef_alignment_day", "fef_journal" };

        /// <summary>
        /// Entry point for the runner. It forwards every object Steps yields, one at a time, so
        /// nothing runs until the caller advances the returned enumerator.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log)) yield return b;
        }

        /// <summary>
        /// Rebuilds the character as class cls, with secondary class sec (null for none), at the
        /// given level, and clears any subclass, so each scenario starts from a known class shape.
        /// </summary>
        static void As(Player player, string cls, string sec, int level)
        {
            PlayerClass.Set(player, cls);
            Subclass.Set(player, null);
            FairyMulticlass.Set(player, sec);
            PlayerLevel.SetLevel(player, level);
        }

        // The pool: 20, plus 5 per point of the casting ability's
        // modifier and 5 per caster level, never under 5.
        static int Expected(Player player, int casterLevel)
        {
            // A non-caster has no pool at all, so the floor of 5 doesn't apply; the pure Warlock
            // check below relies on this 0.
            if (casterLevel <= 0) return 0;
            // Worked example: a level 5 Wizard with a +3 casting modifier gets 20 + 15 + 25 = 60.
            // At level 1 with a -5 modifier the sum is 20 - 25 + 5 = 0, which Max raises to 5.
            return UnityEngine.Mathf.Max(5,
                20 + 5 * FifthEd.Mod(player, FifthEd.CastingAbility(player))
                   + 5 * casterLevel);
        }

        static IEnumerable<object> Steps(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // cd is the player's live custom-data dictionary, so the removals and writes below
            // change the character directly.
            var cd = player.m_customData;
            // saved records each key's value, or null when the key was missing, so the restore
            // step can tell a value to put back from a key to delete.
            var saved = new Dictionary<string, string>();
            foreach (string k in Keys)
                saved[k] = cd.TryGetValue(k, out string v) ? v : null;
            // Snapshot of class, subclass, multiclass, level bonus, the server spell-system
            // setting, the three Eitr settings and current Eitr, all put back by the last step.
            string cls0 = PlayerClass.Get(player);
            string sub0 = Subclass.GetStored(player);
            string mc0 = FairyMulticlass.Get(player);
            int bonus0 = PlayerLevel.Bonus(player);
            string sys0 = FifthEd.SpellSystem.Value;
            float scale0 = FefEitrCasting.CostScale.Value,
                 rate0 = FefEitrCasting.RegenPerSecond.Value,
                 delay0 = FefEitrCasting.RegenDelay.Value;
            float eitr0 = player.m_eitr;
            // Declared outside the step delegates so several delegates share them. traits is
            // looked up once before the Alt step and reused by the wheel step. boar carries the
            // spawned creature from the spawn step to the hit and cleanup steps.
            FairyTraits traits = null;
            Character boar = null;
            // Forcing a mode changes the server's SpellSystem setting, so without admin rights
            // that step is left out entirely rather than failing.
            bool admin = FefAdmin.IsAdmin();
            if (!admin) Log("  not an admin: the forced-mode steps are skipped");

            // Local helper: returns the class feature with the given Id among the player's current
            // features, or null when the class has none.
            FefClassFeatures.Feature FindFeature(string id) =>
                FefClassFeatures.Features(player).FirstOrDefault(f => f.Id == id);

            // ---- a slots character stays on slots ------------------
            yield return Step("v207 setup: a level 5 Wizard on spell slots, PlayerChoice", delegate
            {
                // PlayerChoice lets the character's own pick decide the mode, and a CostScale of 1
                // keeps costs on the base table. The 10 s RegenDelay is long enough that the 2 s
                // waits in the regen steps fall inside it.
                FifthEd.SpellSystem.Value = "PlayerChoice";
                FefEitrCasting.CostScale.Value = 1f;
                FefEitrCasting.RegenDelay.Value = 10f;
                // Deleting the keys drops any stored mode, pending switch and Eitr value, and
                // ResetForTest then clears the runtime Eitr state, so the character should read as
                // a fresh slots caster.
                foreach (string k in Keys) cd.Remove(k);
                FefEitrCasting.ResetForTest(player);
                As(player, "Wizard", null, 5);
            }, 1.5f);

            yield return Step("v207 a slots character spends slots, not Eitr", delegate
            {
                // A character with no stored pick must default to slots.
                E(FifthEd.UsesSlots(player) && !FefEitrCasting.Uses(player),
                    "a new character isn't on slots");
                // PlayerChoice doesn't force a mode.
                E(FefEitrCasting.Forced == null,
                    "SpellSystem PlayerChoice reads as forced "
                    + FefEitrCasting.Forced);
                // Spending a 1st-level slot must raise SlotsUsed[1] by exactly one and leave Eitr
                // within 0.01 of where it was.
                float e0 = player.m_eitr;
                int used0 = FifthEd.GetState(player).SlotsUsed[1];
                E(FifthEd.TrySpendSlot(player, 1, out int sl)
                    && sl == 1, "no 1st-level slot spent (" + sl + ")");
                E(FifthEd.GetState(player).SlotsUsed[1] == used0 + 1,
                    "the slot wasn't marked used");
                E(Mathf.Abs(player.m_eitr - e0) < 0.01f, "slots spent Eitr");
                // The pool is computed even for a slots caster (PoolMax > 0), but the HUD summary
                // must not switch to the Eitr line until the mode does.
                E(FefEitrCasting.PoolMax(player) > 0
                    && !FifthEd.SlotSummary(player, true).StartsWith("Eitr"),
                    "the HUD shows Eitr for a slots caster");
            }, 0.1f);

            yield return Step("v207 picking Eitr at Session Zero counts at once", delegate
            {
                // Unlike SetNext, SetNow applies the mode immediately and leaves no pending
                // switch.
                FefEitrCasting.SetNow(player, true);
                E(FifthEd.UsesEitr(player)
                    && FefEitrCasting.Pending(player) == null,
                    "SetNow didn't switch");
            }, 1.5f);

            // ---- level 5 Wizard ------------------------------------
            yield return Step("v207 the pool: level 5 Wizard", delegate
            {
                // Expected applies the same formula at caster level 5, so the check follows the
                // character's real casting modifier rather than a fixed number.
                int exp = Expected(player, 5);
                E(FefEitrCasting.CasterLevel(player) == 5,
                    "caster level " + FefEitrCasting.CasterLevel(player));
                E(Mathf.Approximately(FefEitrCasting.PoolMax(player), exp),
                    "pool " + FefEitrCasting.PoolMax(player)
                    + ", want " + exp);
                // GetMaxEitr may include Eitr from other sources on top of the pool. This check
                // only requires it to be at least the pool, with half a point of slack.
                E(player.GetMaxEitr() >= exp - 0.5f,
                    "max Eitr " + player.GetMaxEitr()
                    + " doesn't include the pool " + exp);
                // A level 5 full caster tops out at 3rd-level spells, as in the 5e slot table.
                E(FefEitrCasting.MaxLevel(player) == 3,
                    "highest level " + FefEitrCasting.MaxLevel(player));
                E(FifthEd.SlotSummary(player, true).StartsWith("Eitr "),
                    "HUD line: " + FifthEd.SlotSummary(player, true));
                E(FifthEd.SheetBlock(player).Contains("Eitr Casting:"),
                    "the sheet has no pool line");
                // The breakdown is only logged, not checked.
                Log("  " + FefEitrCasting.Breakdown(player));
            }, 0.1f);

            // ---- costs ---------------------------------------------
            yield return Step("v207 costs", delegate
            {
                // The base costs for spell levels 1 to 6 must be exactly 10, 15, 25, 30, 35 and
                // 45.
                int[] costs = Enumerable.Range(1, 6)
                    .Select(l => FefEitrCasting.Cost(l)).ToArray();
                E(costs.SequenceEqual(new[] { 10, 15, 25, 30, 35, 45 }),
                    "costs " + string.Join(",",
                        costs.Select(x => x.ToString()).ToArray()));
                // With CostScale 2 every cost doubles: 10 becomes 20 and 25 becomes 50. The scale
                // is set back to 1 inside the step because every later cost check assumes the base
                // table.
                FefEitrCasting.CostScale.Value = 2f;
                E(FefEitrCasting.Cost(1) == 20 && FefEitrCasting.Cost(3) == 50,
                    "scale 2: " + FefEitrCasting.Cost(1) + "/"
                    + FefEitrCasting.Cost(3));
                FefEitrCasting.CostScale.Value = 1f;
            }, 0.1f);

            // ---- spending ------------------------------------------
            yield return Step("v207 spending: 1st, an upcast, too little, too high", delegate
            {
                // Fill tops the pool up so every spend below has room. The slot counters are
                // cloned so the later comparison is against the values from before spending, not
                // against the same array.
                FefEitrCasting.Fill(player);
                float e = player.m_eitr;
                int[] before = (int[])FifthEd.GetState(player)
                    .SlotsUsed.Clone();

                // 1st is what a Paladin's Smite and a Cleric's Shield
                // of Faith cost.
                E(FifthEd.TrySpendSlot(player, 1, out int lv)
                    && lv == 1, "1st-level spend (Smite / Shield) failed");
                E(Mathf.Abs(e - player.m_eitr - 10) < 0.01f,
                    "1st cost " + (e - player.m_eitr));
                E(System.Linq.Enumerable.SequenceEqual(
                    FifthEd.GetState(player).SlotsUsed, before),
                    "Eitr Casting spent a slot");

                // An upcast: Magic Missile at its own level, then with
                // the level stepped up to 3rd.
                var mm = FairyAbility.MagicMissile;
                // Magic Missile must be 1st level for the upcast arithmetic below: two steps take
                // it to 3rd, which costs 25.
                int own = SpellAccess.SpellLevel(mm);
                E(own == 1, "Magic Missile is level " + own);
                // Each StepLevel call raises the chosen level by one and returns it. Because both
                // calls sit in one && condition, the second call runs only if the first returned
                // 2.
                E(FefEitrCasting.StepLevel(player, mm) == 2
                    && FefEitrCasting.StepLevel(player, mm) == 3,
                    "the level step didn't go 2, 3");
                E(FefEitrCasting.ChosenLevel(player, mm) == 3,
                    "chosen "
                    + FefEitrCasting.ChosenLevel(player, mm));
                e = player.m_eitr;
                // TrySpendForSpell is handed the spell's own level but casts at the chosen level,
                // which it reports through at.
                E(FifthEd.TrySpendForSpell(player, mm, own, out int at)
                    && at == 3, "upcast cast at " + at);
                E(Mathf.Abs(e - player.m_eitr - 25) < 0.01f,
                    "upcast cost " + (e - player.m_eitr));
                // Casting resets the step to the spell's own level.
                E(FefEitrCasting.StepLevel(player, mm) == 1,
                    "the step didn't wrap to the spell's own level");

                // A 3rd-level spend from a full pool costs 25.
                FefEitrCasting.Fill(player);
                e = player.m_eitr;
                // From a full pool, a 3rd-level spend reports level 3 and takes exactly 25.
                E(FifthEd.TrySpendSlot(player, 3, out int got)
                    && got == 3 && Mathf.Abs(e - player.m_eitr - 25) < 0.01f,
                    "3rd-level spend (Counterspell): " + got
                    + ", " + (e - player.m_eitr));

                // Too little Eitr casts nothing, spends nothing, and
                // the message names Eitr.
                player.m_eitr = 5;
                // 5 Eitr is below the 10 that a 1st-level cast costs, so the spend must fail and
                // the pool must stay at 5.
                E(!FifthEd.TrySpendSlot(player, 1, out _)
                    && Mathf.Abs(player.m_eitr - 5) < 0.01f,
                    "spent with 5 Eitr");
                E(FifthEd.NoSlotMessage(player, 1).Contains("Eitr"),
                    "message: " + FifthEd.NoSlotMessage(player, 1));

                // A level 5 Wizard can't cast at 4th.
                FefEitrCasting.Fill(player);
                e = player.m_eitr;
                // Above MaxLevel the spend fails even with a full pool and must not touch Eitr;
                // why2 carries the refusal text into the failure message.
                E(!FefEitrCasting.TrySpend(player, 4, out string why2)
                    && Mathf.Abs(player.m_eitr - e) < 0.01f,
                    "a level 5 Wizard cast 4th: " + why2);
            }, 0.1f);

            // ---- a long rest and a short ----------------------------
            yield return Step("v207 a short rest restores half, a long rest all", delegate
            {
                // A short rest from empty, with Arcane Recovery already
                // used today, gives back half the maximum.
                player.m_eitr = 0;
                // Setting RecoveryDay to today's day marks Arcane Recovery as already used, so
                // this short rest gives only the half fill. With no EnvMan, the day falls back to
                // 0.
                var st = FifthEd.GetState(player);
                st.RecoveryDay = EnvMan.instance != null
                    ? EnvMan.instance.GetDay() : 0;
                // The edited state is saved before the rest so that ShortRest reads it.
                FifthEd.Save(player, st);
                FifthEd.ShortRest(player);
                // The target is half the maximum with a one-point tolerance, for example 30 for a
                // maximum of 60.
                float want = player.GetMaxEitr() / 2;
                E(Mathf.Abs(player.m_eitr - want) < 1f,
                    "short rest: " + player.m_eitr + ", want " + want);

                // A long rest fills it.
                player.m_eitr = 0;
                FifthEd.LongRest(player);
                E(player.m_eitr >= player.GetMaxEitr() - 0.5f,
                    "long rest: " + player.m_eitr + " of "
                    + player.GetMaxEitr());

                // Arcane Recovery not used yet.
                st = FifthEd.GetState(player);
                // A RecoveryDay of -1 matches no game day, so Arcane Recovery counts as unused for
                // this rest.
                st.RecoveryDay = -1;
                FifthEd.Save(player, st);
                player.m_eitr = 0;
                FifthEd.ShortRest(player);
                // Level 5 Wizard: the 3rd-level slot from Arcane
                // Recovery is 25 Eitr into the half fill.
                float both = player.GetMaxEitr() / 2 + FefEitrCasting.Cost(3);
                // Worked example: with a maximum of 60 the target is 30 + Cost(3) = 30 + 25 = 55.
                // Min caps it at the maximum whenever the sum would exceed it.
                E(Mathf.Abs(player.m_eitr - Mathf.Min(both,
                    player.GetMaxEitr())) < 1f,
                    "short rest with Arcane Recovery: " + player.m_eitr
                    + ", want " + both);
            }, 0.1f);

            // ---- the delayed regen, with a visible rate -------------
            yield return Step("v207 regen waits, vanilla's is off", delegate
            {
                // A rate of 3 per second makes regen visible over a 2 s wait. Given 0 here and 100
                // below ("past the delay"), the MarkSpentForTest argument reads as how long ago
                // the last spend was, so the 10 s delay starts now.
                FefEitrCasting.RegenPerSecond.Value = 3;
                player.m_eitr = 0;
                FefEitrCasting.MarkSpentForTest(player, 0);
            }, 2f);
            yield return Step("v207 regen: nothing within the delay", delegate
            {
                // The regen messages treat the number passed after each delegate as seconds
                // waited. Here 2 s of the 10 s delay have passed, so Eitr must still be under 1.
                E(player.m_eitr < 1f, "Eitr came back within the delay: "
                    + player.m_eitr);
                FefEitrCasting.MarkSpentForTest(player, 100); // past the delay
            }, 2f);
            yield return Step("v207 regen: back after it", delegate
            {
                // 3 per second over about 2 s is about 6 Eitr; the window from 2 to 12 leaves room
                // for timing.
                E(player.m_eitr > 2 && player.m_eitr < 12,
                    "regen after the delay: " + player.m_eitr + " (3/s for 2 s)");
                // The rate goes back to its saved value at once so later steps don't regenerate
                // quickly. The restore step sets it again.
                FefEitrCasting.RegenPerSecond.Value = rate0;
            }, 0.1f);

            // ---- the stored value ----------------------------------
            yield return Step("v207 the value survives a reload", delegate
            {
                // Remember must write the current Eitr into fef_eitr as text, so 33 has to be
                // stored as "33".
                player.m_eitr = 33;
                FefEitrCasting.Remember(player, true);
                E(cd.TryGetValue("fef_eitr", out string ev)
                    && ev == "33", "fef_eitr = " + ev);
                // ResetForTest clears the runtime state and Eitr is zeroed, so the only way back
                // to 33 is reading fef_eitr. Marking a fresh spend keeps regen from adding Eitr
                // during the half-second wait.
                FefEitrCasting.ResetForTest(player);
                FefEitrCasting.MarkSpentForTest(player, 0);
                player.m_eitr = 0;
            }, 0.5f);
            yield return Step("v207 the value came back", delegate
            {
                // The reloaded value must be within one point of 33.
                E(Mathf.Abs(player.m_eitr - 33) < 1f,
                    "after the reload: " + player.m_eitr);
            }, 0.1f);

            // ---- level 12: 6th once per long rest ------------------
            yield return Step("v207 level 12: 6th once per long rest", delegate
            {
                // As with the other set-up steps, the rebuild sits in its own step with a longer
                // wait value (1.5) than the check steps (0.1), and the checks come in the next
                // step.
                As(player, "Wizard", null, 12);
            }, 1.5f);
            yield return Step("v207 level 12: pool and the 6th", delegate
            {
                int exp = Expected(player, 12);
                E(Mathf.Approximately(FefEitrCasting.PoolMax(player), exp),
                    "pool " + FefEitrCasting.PoolMax(player)
                    + ", want " + exp);
                // A level 12 full caster reaches 6th-level spells.
                E(FefEitrCasting.MaxLevel(player) == 6,
                    "highest level " + FefEitrCasting.MaxLevel(player));
                FefEitrCasting.Fill(player);
                float e = player.m_eitr;
                // The first 6th-level spend costs 45 from a full pool.
                E(FefEitrCasting.TrySpend(player, 6, out string why)
                    && Mathf.Abs(e - player.m_eitr - 45) < 0.01f,
                    "6th cost " + (e - player.m_eitr));
                FefEitrCasting.Fill(player);
                // A second 6th fails even after Fill, so the limit is once per long rest rather
                // than a lack of Eitr, and the refusal must carry a reason.
                E(!FefEitrCasting.TrySpend(player, 6, out string why2)
                    && why2 != null,
                    "a second 6th before a long rest");
                // The long rest lifts the limit, so another 6th must succeed.
                FifthEd.LongRest(player);
                E(FefEitrCasting.TrySpend(player, 6, out _),
                    "no 6th after a long rest");
            }, 0.1f);

            // ---- level 1 -------------------------------------------
            yield return Step("v207 level 1: the pool", delegate
            {
                As(player, "Wizard", null, 1);
            }, 1.5f);
            yield return Step("v207 level 1: pool and highest level", delegate
            {
                int exp = Expected(player, 1);
                E(Mathf.Approximately(FefEitrCasting.PoolMax(player), exp),
                    "pool " + FefEitrCasting.PoolMax(player)
                    + ", want " + exp);
                // A level 1 caster can cast only at 1st level.
                E(FefEitrCasting.MaxLevel(player) == 1,
                    "highest level " + FefEitrCasting.MaxLevel(player));
            }, 0.1f);

            // ---- casting stat and multiclass -----------------------
            yield return Step("v207 Paladin, pure Warlock, Warlock/Wizard, Monk", delegate
            {
                As(player, "Paladin", null, 6);
                // Paladin 6 must count as caster level 3, half its class level.
                E(FefEitrCasting.CasterLevel(player) == 3,
                    "Paladin 6 caster level "
                    + FefEitrCasting.CasterLevel(player));
                As(player, "Warlock", null, 5);
                // Warlock levels alone give no pool here, which matches the early return of 0 in
                // Expected.
                E(FefEitrCasting.PoolMax(player) == 0,
                    "a pure Warlock has a pool "
                    + FefEitrCasting.PoolMax(player));
                // The long rest comes first so that a pact slot is free. The spend must then come
                // from the pact pool, with PactUsed at 1 and pact holding the level cast.
                FifthEd.LongRest(player);
                E(FifthEd.TrySpendSlot(player, 1, out int pact)
                    && pact >= 1 && FifthEd.GetState(player).PactUsed == 1,
                    "a pure Warlock didn't use a pact slot");

                // A Warlock with Wizard as secondary class, at character level 12, must count
                // caster level 9.
                As(player, "Warlock", "Wizard", 12);
                E(FefEitrCasting.CasterLevel(player) == 9,
                    "Warlock/Wizard caster level "
                    + FefEitrCasting.CasterLevel(player));
                FifthEd.LongRest(player);
                FefEitrCasting.Fill(player);
                float e = player.m_eitr;
                // With both a pact slot and a full pool available, the pact slot is spent first
                // and Eitr stays where it was; first is only reported.
                E(FifthEd.TrySpendSlot(player, 1, out int first)
                    && FifthEd.GetState(player).PactUsed == 1
                    && Mathf.Abs(player.m_eitr - e) < 0.01f,
                    "the pact slot didn't go first (" + first + ")");

                // ki is a separate pool
                As(player, "Monk", null, 5);
                FifthEd.LongRest(player);
                // Ki must drop by exactly one while Eitr stays the same, which shows the two pools
                // don't share a counter.
                int ki0 = FifthEd.ResourceLeft(player, "Ki");
                e = player.m_eitr;
                E(ki0 > 0 && FifthEd.TrySpendResource(player, "Ki", 1, true)
                    && FifthEd.ResourceLeft(player, "Ki") == ki0 - 1,
                    "Ki " + ki0 + " -> " + FifthEd.ResourceLeft(player, "Ki"));
                E(Mathf.Abs(player.m_eitr - e) < 0.01f, "Ki spent Eitr");
            }, 0.1f);

            // ---- the Settings switch waits for a long rest ----------
            yield return Step("v207 a switch from Settings waits for a long rest", delegate
            {
                As(player, "Wizard", null, 5);
                // The test starts from slots and then queues Eitr: the mode stays on slots, and
                // Pending reads "eitr" until a long rest.
                FefEitrCasting.SetNow(player, false);
                FefEitrCasting.SetNext(player, true);
                E(FifthEd.UsesSlots(player)
                    && FefEitrCasting.Pending(player) == "eitr",
                    "the switch didn't wait");
                // Queuing the mode already in use clears the pending switch instead of adding one.
                FefEitrCasting.SetNext(player, false);
                E(FefEitrCasting.Pending(player) == null,
                    "picking the current mode didn't cancel the switch");
                FefEitrCasting.SetNext(player, true);
                // The long rest applies the queued switch and clears Pending.
                FifthEd.LongRest(player);
                E(FifthEd.UsesEitr(player)
                    && FefEitrCasting.Pending(player) == null,
                    "the long rest didn't switch");
            }, 0.1f);

            if (admin)
            {
                // ---- an admin can force a mode -------------------
                yield return Step("v207 the server can force a mode", delegate
                {
                    // The finally block sets SpellSystem back to PlayerChoice even when a check
                    // throws, so no later step runs under a forced mode.
                    try
                    {
                        // The forced mode wins over the player's pick.
                        FefEitrCasting.SetNow(player, true);
                        // SetNow picks Eitr, and forcing Slots must override that pick; the
                        // reverse pair checks that forced Eitr overrides a slots pick.
                        FifthEd.SpellSystem.Value = "Slots";
                        E(FifthEd.UsesSlots(player),
                            "Slots forced, an Eitr pick still casts with Eitr");
                        FefEitrCasting.SetNow(player, false);
                        FifthEd.SpellSystem.Value = "Eitr";
                        E(FifthEd.UsesEitr(player),
                            "Eitr forced, a slots pick still casts with slots");

                        // A forced Eitr mode shows as a House Rule
                        // deviation.
                        var rule = System.Linq.Enumerable.FirstOrDefault(
                            FefHouseRules.All, r =>
                            r.DefKey == "2 House Rules.SpellSystem");
                        // The house-rule entry keyed "2 House Rules.SpellSystem" must exist and
                        // report a deviation while SpellSystem is Eitr.
                        E(rule != null && FefHouseRules.Deviates(rule),
                            "SpellSystem = Eitr isn't a deviation from the book");
                    }
                    finally
                    {
                        FifthEd.SpellSystem.Value = "PlayerChoice";
                    }
                }, 0.1f);
            }

            // ---- Alt + cast steps the level -------------------------
            traits = player.GetComponent<FairyTraits>();
            // traits is fetched between steps, outside any delegate. If the player has no
            // FairyTraits, the check here fails with "no FairyTraits", and the wheel step also
            // depends on it.
            yield return Step("v207 Alt + cast steps the level and casts nothing", delegate
            {
                As(player, "Wizard", null, 5);
                FefEitrCasting.SetNow(player, true);

                // Alt + cast is the level step: the spell goes up a
                // level, nothing is cast and nothing is spent.
                FefEitrCasting.ResetUpcast();
                E(traits != null, "no FairyTraits");
                var mm = FairyAbility.MagicMissile;
                FefEitrCasting.Fill(player);
                float eAlt = player.m_eitr;
                // Eitr and the slot counters are captured here to prove that the Alt press spends
                // neither.
                int[] slotsAlt = System.Linq.Enumerable.ToArray(
                    FifthEd.GetState(player).SlotsUsed);
                try
                {
                    // TestAltHeld makes the cast read as if Alt were held. The finally block
                    // clears it even when the check throws, so later casts aren't taken as Alt
                    // presses.
                    FefEitrCasting.TestAltHeld = true;
                    // With Alt held, traits.TrySpend must step the level and return false instead
                    // of casting.
                    E(!traits.TrySpend(mm, 0f),
                        "Alt + cast cast the spell");
                }
                finally { FefEitrCasting.TestAltHeld = false; }
                E(FefEitrCasting.ChosenLevel(player, mm) == 2,
                    "Alt + cast: level "
                    + FefEitrCasting.ChosenLevel(player, mm));
                E(Mathf.Abs(player.m_eitr - eAlt) < 0.01f
                    && System.Linq.Enumerable.SequenceEqual(
                        FifthEd.GetState(player).SlotsUsed, slotsAlt),
                    "Alt + cast spent something");
                // Without Alt, AltStep doesn't step.
                E(FefEitrCasting.ChosenLevel(player, mm) == 2
                    && !FefEitrCasting.AltStep(player, mm),
                    "AltStep stepped without Alt");
            }, 0.1f);

            // The hotbar shows the chosen level, and dims what the
            // Eitr can't pay.
            yield return Step("v207 the hotbar shows Lv2 and dims what the Eitr can't pay", delegate
            {
                // This step depends on the previous one: Magic Missile is still chosen at 2nd
                // level, so the badge reads "Lv2", and the full pool keeps it undimmed.
                var mm = FairyAbility.MagicMissile;
                string s = FefHotbarHud.DebugSpellState(player, mm,
                    out bool dim);
                E(s == "Lv2" && !dim,
                    "hotbar badge '" + s + "', dim " + dim);
                // A 15-Eitr cast against 5 Eitr is dimmed.
                player.m_eitr = 5;
                // 5 Eitr is less than the 15 that a 2nd-level cast costs, so the spell must show
                // dimmed.
                s = FefHotbarHud.DebugSpellState(player, mm, out dim);
                E(dim, "a 15-Eitr cast with 5 Eitr isn't dimmed");
                // Own level: no badge.
                FefEitrCasting.ResetUpcast();
                // Back at its own level with a full pool, the spell shows an empty badge and is
                // not dimmed.
                FefEitrCasting.Fill(player);
                s = FefHotbarHud.DebugSpellState(player, mm, out dim);
                E(string.IsNullOrEmpty(s) && !dim,
                    "own level still shows '" + s + "'");
            }, 0.1f);

            // D-pad Up on the wheel: the highlighted spell steps up a
            // level, and the wheel's line shows the level and what the
            // cast costs.
            yield return Step("v207 the controller wheel's D-pad Up steps the highlighted spell", delegate
            {
                // DebugWheelStep presses D-pad Up on the wheel and returns, through stepped, the
                // highlighted spell it stepped; it uses the traits captured before the Alt step.
                E(traits.DebugWheelStep(out FairyAbility stepped),
                    "no leveled spell in the wheel, or the step didn't happen");
                int own = SpellAccess.SpellLevel(stepped);
                // Either the spell rose by one level, or it was already at MaxLevel and stayed
                // there; for example, a 3rd-level spell can't go higher for this level 5 Wizard.
                E(FefEitrCasting.ChosenLevel(player, stepped) == own + 1
                    || (own >= FefEitrCasting.MaxLevel(player)
                        && FefEitrCasting.ChosenLevel(player, stepped) == own),
                    stepped + " (level " + own
                    + ") is now " + FefEitrCasting.ChosenLevel(player, stepped));
                string txt = FairyTraits.WheelLevelLine(player, stepped);
                // The wheel line must name the chosen level through FifthEd.Ordinal and its cost,
                // for example 15 Eitr for a 1st-level spell stepped once to 2nd.
                E(txt.Contains("cast at " + FifthEd.Ordinal(
                        FefEitrCasting.ChosenLevel(player, stepped)))
                    && txt.Contains(FefEitrCasting.Cost(
                        FefEitrCasting.ChosenLevel(player, stepped))
                        + " Eitr"),
                    "wheel line: " + txt);
                Log("  " + stepped + ": " + txt);

                // On slots the same press does nothing.
                FefEitrCasting.ResetUpcast();
                FefEitrCasting.SetNow(player, false);
                // FefEitrCasting.Step is the level step, not the StepFn parameter that is also
                // named Step. On slots it must refuse, and the wheel line must not mention Eitr.
                E(!FefEitrCasting.Step(player, stepped)
                    && !FairyTraits.WheelLevelLine(player, stepped)
                        .Contains("Eitr"),
                    "a slots caster's wheel steps the level");
            }, 0.1f);

            // The spell-mode button in Settings: a plain click queues
            // the switch for the long rest, a second click takes it
            // back, and the label says what the click does.
            yield return Step("v207 Settings > Character: the spell-mode button", delegate
            {
                FefEitrCasting.SetNow(player, false);
                // With no switch queued, the label offers the other mode and names the long rest.
                string idle = FefSettingsWindow.SpellModeButton(player);
                E(idle == "Switch to Eitr Casting (next long rest)",
                    "button: " + idle);
                // A click only queues the switch; the character keeps casting with slots.
                FefSettingsWindow.ClickSpellMode(player);
                E(FefEitrCasting.Pending(player) == "eitr"
                    && FifthEd.UsesSlots(player),
                    "the click didn't queue Eitr for the long rest");
                string away = FefSettingsWindow.SpellModeButton(player);
                E(away == "Keep spell slots", "button after the click: "
                    + away);
                // A second click cancels the queued switch.
                FefSettingsWindow.ClickSpellMode(player);
                E(FefEitrCasting.Pending(player) == null,
                    "the second click didn't cancel");

                // On Eitr the same button goes the other way.
                FefEitrCasting.SetNow(player, true);
                // On Eitr, the label offers a switch to spell slots instead.
                E(FefSettingsWindow.SpellModeButton(player)
                    == "Switch to spell slots (next long rest)",
                    "Eitr button: " + FefSettingsWindow.SpellModeButton(player));
            }, 0.1f);

            // Session Zero: a pick on the Spells row. The first answer
            // counts straight away, a later one queues for the next
            // long rest, like the Settings button.
            yield return Step("v207 Session Zero: the Spells row, first pick at once", delegate
            {
                // Both mode keys are removed so that the next pick counts as the character's
                // first.
                cd.Remove("fef_spellmode");
                cd.Remove("fef_spellmode_next");
                // DebugSpellPick returns null on success or a reason otherwise, and gives the
                // row's new text through first, which is compared against the localized label from
                // FefLoc.L.
                string no = FefSessionZero.DebugSpellPick(player,
                    out string first);
                E(no == null, "Session Zero: " + no);
                E(first == FefLoc.L("Eitr Casting"),
                    "the row reads '" + first + "'");
                E(FefEitrCasting.Uses(player)
                    && FefEitrCasting.Pending(player) == null,
                    "the first pick didn't count at once");
            }, 0.5f);
            yield return Step("v207 Session Zero: a later pick waits for a long rest", delegate
            {
                // Picking again flips the row to slots. The mode stays Eitr, and slots waits as
                // pending.
                string no = FefSessionZero.DebugSpellPick(player,
                    out string second);
                E(no == null, "Session Zero: " + no);
                E(second == FefLoc.L("Spell slots"),
                    "the row reads '" + second + "'");
                E(FefEitrCasting.Uses(player)
                    && FefEitrCasting.Pending(player) == "slots",
                    "a later pick didn't wait (pending "
                    + FefEitrCasting.Pending(player) + ")");
                // SetNow settles Eitr as the current mode for the following steps; as the Session
                // Zero check above showed, it leaves nothing pending.
                FefEitrCasting.SetNow(player, true); // the right mode again
            }, 0.5f);

            // Flexible Casting on Eitr: Eitr becomes sorcery points and
            // points become Eitr; no slot is touched.
            yield return Step("v207 Sorcerer 5 on Eitr", delegate
            {
                As(player, "Sorcerer", null, 5);
                FefEitrCasting.SetNow(player, true);
            }, 1.5f);
            yield return Step("v207 Flexible Casting: Eitr <-> sorcery points, no slots", delegate
            {
                // On Eitr, the SlotToPoints feature must carry a name that mentions Eitr.
                E(FindFeature("SlotToPoints") != null
                    && FindFeature("SlotToPoints").Name.Contains("Eitr"),
                    "the feature isn't the Eitr version: "
                    + FindFeature("SlotToPoints")?.Name);
                int max = FifthEd.ResourceMax(player, "SorceryPoints");
                E(max >= 4, "sorcery points max " + max);
                // 10 Eitr for 2 points. Spend most of the points first,
                // so the point ceiling doesn't cap it.
                var st = FifthEd.GetState(player);
                // Worked example: with a maximum of 5 points and 3 used, 2 are left. Gaining 2
                // makes 4, which stays under the ceiling, so the full gain shows.
                st.ResUsed["SorceryPoints"] = 3;
                FifthEd.Save(player, st);
                int[] slots0 = System.Linq.Enumerable.ToArray(
                    FifthEd.GetState(player).SlotsUsed);
                FefEitrCasting.Fill(player);
                float e = player.m_eitr;
                int left = FifthEd.ResourceLeft(player, "SorceryPoints");
                // At the default rate, 10 Eitr buys 2 points, and SlotsUsed must still equal the
                // snapshot slots0.
                E(FefClassFeatures.SlotToPoints(player),
                    "Eitr -> points failed");
                E(Mathf.Abs(e - player.m_eitr - 10) < 0.01f
                    && FifthEd.ResourceLeft(player, "SorceryPoints")
                        == left + 2,
                    "Eitr -> points: " + (e - player.m_eitr) + " Eitr for "
                    + (FifthEd.ResourceLeft(player, "SorceryPoints") - left)
                    + " points");
                E(System.Linq.Enumerable.SequenceEqual(
                    FifthEd.GetState(player).SlotsUsed, slots0),
                    "Eitr -> points touched the slots");
                // RAW gives 1 point for the same 10 Eitr.
                bool raw = FefEitrCasting.SorceryPointsRaw.Value;
                // With SorceryPointsRaw on, the same 10 Eitr buys only 1 point. The setting's
                // earlier value, kept in raw, is put back afterwards.
                FefEitrCasting.SorceryPointsRaw.Value = true;
                FefEitrCasting.Fill(player);
                e = player.m_eitr;
                left = FifthEd.ResourceLeft(player, "SorceryPoints");
                E(FefClassFeatures.SlotToPoints(player),
                    "Eitr -> points (RAW) failed");
                E(Mathf.Abs(e - player.m_eitr - 10) < 0.01f
                    && FifthEd.ResourceLeft(player, "SorceryPoints")
                        == left + 1,
                    "RAW: " + (e - player.m_eitr) + " Eitr for "
                    + (FifthEd.ResourceLeft(player, "SorceryPoints") - left)
                    + " points, want 10 for 1");
                FefEitrCasting.SorceryPointsRaw.Value = raw;
                // Nothing to spend points for is not a reason to
                // spend Eitr.
                st = FifthEd.GetState(player);
                // ResUsed 0 means the points are full, so the conversion must refuse and Eitr must
                // not drop.
                st.ResUsed["SorceryPoints"] = 0;
                FifthEd.Save(player, st);
                e = player.m_eitr;
                E(!FefClassFeatures.SlotToPoints(player)
                    && Mathf.Abs(player.m_eitr - e) < 0.01f,
                    "Eitr -> points with full points spent Eitr");
                // The other way: 2 points back to 10 Eitr.
                player.m_eitr = player.GetMaxEitr() - 30;
                // Setting Eitr to the maximum minus 30 leaves room for the 10 Eitr that 2 points
                // buy back.
                e = player.m_eitr;
                left = FifthEd.ResourceLeft(player, "SorceryPoints");
                E(FefClassFeatures.PointsToSlot(player),
                    "points -> Eitr failed");
                E(Mathf.Abs(player.m_eitr - e - 10) < 0.01f
                    && FifthEd.ResourceLeft(player, "SorceryPoints")
                        == left - 2,
                    "points -> Eitr: +" + (player.m_eitr - e)
                    + " Eitr for " + (left -
                        FifthEd.ResourceLeft(player, "SorceryPoints"))
                    + " points");
                E(System.Linq.Enumerable.SequenceEqual(
                    FifthEd.GetState(player).SlotsUsed, slots0),
                    "points -> Eitr touched the slots");
                // With a full pool the Eitr has nowhere to go, so PointsToSlot refuses and the
                // points are kept.
                FefEitrCasting.Fill(player);
                left = FifthEd.ResourceLeft(player, "SorceryPoints");
                E(!FefClassFeatures.PointsToSlot(player)
                    && FifthEd.ResourceLeft(player, "SorceryPoints") == left,
                    "points -> Eitr with full Eitr spent points");
                // No points, no Eitr.
                st = FifthEd.GetState(player);
                // With every point used there is nothing to convert, so Eitr stays at 0.
                st.ResUsed["SorceryPoints"] = max;
                FifthEd.Save(player, st);
                player.m_eitr = 0;
                E(!FefClassFeatures.PointsToSlot(player)
                    && player.m_eitr < 0.01f,
                    "points -> Eitr with no points gave Eitr");
            }, 0.1f);

            // The same feature on a character still on slots moves the
            // slots: points return, the slot is spent.
            yield return Step("v207 Flexible Casting on slots still converts slots", delegate
            {
                // Back on slots, after a long rest and with 3 points used, the same conversion
                // must spend one 1st-level slot and leave Eitr alone.
                FefEitrCasting.SetNow(player, false);
                FifthEd.LongRest(player);
                var st = FifthEd.GetState(player);
                st.ResUsed["SorceryPoints"] = 3;
                FifthEd.Save(player, st);
                int used = FifthEd.GetState(player).SlotsUsed[1];
                float e = player.m_eitr;
                E(FefClassFeatures.SlotToPoints(player)
                    && FifthEd.GetState(player).SlotsUsed[1] == used + 1
                    && Mathf.Abs(player.m_eitr - e) < 0.01f,
                    "slot -> points on slots");
            }, 0.1f);

            // ---- Divine Smite through the Eitr branch --------------
            boar = null;
            yield return Step("v207 Paladin 5 on Eitr, a boar", delegate
            {
                // Sets up a Paladin 5 on Eitr. A Boar prefab is spawned 3 m ahead of the player
                // and half a metre up, and its Character is kept in boar for the next steps.
                As(player, "Paladin", null, 5);
                FefEitrCasting.SetNow(player, true);
                var boarPre = ZNetScene.instance.GetPrefab("Boar");
                E(boarPre != null, "no Boar prefab");
                boar = UnityEngine.Object.Instantiate(boarPre,
                    player.transform.position + player.transform.forward * 3f
                    + Vector3.up * 0.5f, Quaternion.identity).GetComponent<Character>();
            }, 1.5f);
            yield return Step("v207 a Divine Smite hit spends 10 Eitr", delegate
            {
                var fs = player.GetComponent<FairyClassState>();
                E(fs != null, "no FairyClassState on the player");
                // A destroyed Unity object compares equal to null, so a boar killed or removed
                // during the wait is replaced with a new one at the same spot.
                if (boar == null)
                {
                    Log("  the boar was gone after the wait; "
                        + "spawning another");
                    var pre2 = ZNetScene.instance.GetPrefab("Boar");
                    boar = UnityEngine.Object.Instantiate(pre2,
                        player.transform.position + player.transform.forward
                        * 3f + Vector3.up * 0.5f, Quaternion.identity).GetComponent<Character>();
                }
                E(boar != null, "no boar to hit");
                FefEitrCasting.Fill(player);
                float e = player.m_eitr;
                int[] slots = System.Linq.Enumerable.ToArray(
                    FifthEd.GetState(player).SlotsUsed);
                // Divine Smite is switched on only for this one hit. The finally block turns it
                // off and clears FefSkipRoll.Next even if Damage throws.
                try
                {
                    fs.SetDivineSmiteForTest(true);
                    // The hit deals 1 slash damage at the boar's centre and is attributed to the
                    // player, so the smite can apply to it.
                    var hit = new HitData { m_point = boar.GetCenterPoint() };
                    hit.m_damage.m_slash = 1f;
                    hit.SetAttacker(player);
                    FefSkipRoll.Next = true;
                    boar.Damage(hit);
                }
                finally { fs.SetDivineSmiteForTest(false); FefSkipRoll.Next = false; }
                // The smite must take exactly 10 Eitr, the 1st-level cost, and no slot.
                E(Mathf.Abs(e - player.m_eitr - 10) < 0.01f,
                    "the smite spent " + (e - player.m_eitr) + " Eitr");
                E(System.Linq.Enumerable.SequenceEqual(
                    FifthEd.GetState(player).SlotsUsed, slots),
                    "the smite spent a slot");
            }, 0.1f);
            yield return Step("v207 remove the boar", delegate
            {
                if (boar != null)
                {
                    // A networked boar is removed through ZNetScene; a boar without a ZNetView or
                    // ZDO is destroyed locally.
                    var znv = boar.GetComponent<ZNetView>();
                    if (znv != null && znv.GetZDO() != null)
                        ZNetScene.instance.Destroy(boar.gameObject);
                    else UnityEngine.Object.Destroy(boar.gameObject);
                }
            }, 0.1f);

            // ---- restore -------------------------------------------
            yield return Step("v207 restore", delegate
            {
                // Puts back each setting captured at the start, along with the character's class,
                // subclass, multiclass and level bonus.
                FifthEd.SpellSystem.Value = sys0;
                FefEitrCasting.CostScale.Value = scale0;
                FefEitrCasting.RegenPerSecond.Value = rate0;
                FefEitrCasting.RegenDelay.Value = delay0;
                PlayerClass.Set(player, cls0); Subclass.Set(player, sub0);
                FairyMulticlass.Set(player, mc0);
                PlayerLevel.SetBonus(player, bonus0);
                // Keys that had a value get it back; keys that were absent are removed again.
                foreach (var kv in saved)
                {
                    if (kv.Value != null) cd[kv.Key] = kv.Value; else cd.Remove(kv.Key);
                }
                FefEitrCasting.ResetForTest(player);
                // ResetForTest runs before Eitr is set. The saved Eitr is then capped at the
                // current maximum, which may differ from the maximum in force when it was saved.
                player.m_eitr = Mathf.Min(eitr0, player.GetMaxEitr());
                // Only the class and the level bonus are checked here.
                E(PlayerClass.Get(player) == cls0
                    && PlayerLevel.Bonus(player) == bonus0,
                    "character not restored");
            }, 1f);
        }
    }
}
