/*
 * Runs the batch B2 bestiary self-test as a coroutine: it narrows the creature ids by the filter
 * and replays each creature's shared step sequence, then, only when Unicorn was picked, adds
 * unicorn checks. Those checks spawn a unicorn and measure its unprompted wandering speed, kill
 * one to confirm the curse and alignment shift, then exercise blocking, lifting and edge
 * alignments directly. Locals captured by the delegates carry state from one step to the next, so
 * the steps must run in the order written, and the last step restores the player's saved alignment
 * and curse data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Bestiary batch B2 (Pegasus, Unicorn, Blink Dog): registers, spawn rules, stats, abilities, death, the unicorn's curse. Filter = creature ids joined by '+'.
    /// </summary>
    public static class FefSelfTest279
    {
        /// <summary>
        /// Signals a failed check by throwing with the given message; returns silently when the
        /// check holds.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) { throw new Exception(what); } }

        public static readonly string[] Ids = { "Pegasus", "Unicorn", "BlinkDog" };

        [FefScope("bestiaryb2", "v279", Doc = "bestiary batch B2 (Pegasus, Unicorn, Blink Dog): registers, spawn rules, stats, abilities, death, the unicorn's curse; filter = creature ids joined by +")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Materialised to a list because it is iterated and then searched again for Unicorn.
            List<string> picked = FefBatchSteps.Pick(Ids, filter).ToList();
            foreach (string id in picked)
            {
                IEnumerator steps = FefBatchSteps.Creature(id, player, Step, Log);
                // Drains the nested enumerator by hand so each of its yielded steps reaches this
                // coroutine's caller one at a time.
                while (steps.MoveNext())
                {
                    yield return steps.Current;
                }
            }

            if (!picked.Contains("Unicorn")) { yield break; }

            // The unicorn wanders: a low random walk, never sprinting.
            FefMonsterDef U = FefBestiary.ById("Unicorn");
            // Saved before any step changes them, so the final step can put both values back.
            string align = CD.Get(player, "fef_alignment");
            string curse = CD.Get(player, "fef_unicorn_curse");
            Character wu = null;
            Vector3 wu0 = Vector3.zero;
            float wuPeak = 0f;
            Vector3 wuLast = Vector3.zero;
            float wuT = 0f;
            yield return Step("Unicorn: wanders on its own (random-move timer run out)", delegate
            {
                wu = FefBatchSteps.Spawn(U, player, 40f);
                E(wu != null, "no unicorn");
                BaseAI ai = wu.GetComponent<BaseAI>();
                E(ai != null, "no AI");
                // Zeroing this timer lets the AI choose a new random move right away instead of
                // after its usual delay.
                ai.m_randomMoveUpdateTimer = 0f;
                wu0 = wuLast = wu.transform.position;
                wuT = Time.time;
            }, 0.5f);
            yield return FefSelfWait.Until(delegate
            {
                if (wu == null)
                {
                    // A vanished unicorn ends the wait early, and the next step then fails with
                    // its own message.
                    return true;
                }
                Vector3 here = wu.transform.position;
                float dt = Time.time - wuT;
                // Speed is sampled over spans longer than 0.5 s. For example, 1.2 m of ground
                // distance over 0.6 s records 2 m/s, and the peak keeps the largest sample.
                if (dt > 0.5f)
                {
                    Vector3 d = here - wuLast;
                    d.y = 0f;
                    wuPeak = Mathf.Max(wuPeak, d.magnitude / dt);
                    wuLast = here;
                    wuT = Time.time;
                }
                Vector3 off = here - wu0;
                off.y = 0f;
                return off.magnitude > 4f;
            }, 40f, "the unicorn to wander off", Log);
            yield return Step("Unicorn: ... it walked off at its walking pace", delegate
            {
                E(wu != null && !wu.IsDead(), "the unicorn is gone");
                Vector3 off = wu.transform.position - wu0;
                off.y = 0f;
                Log("  wandered " + off.magnitude.ToString("0.0") + " m, peak ground speed " + wuPeak.ToString("0.00")
                    + " m/s (m_walkSpeed " + wu.m_walkSpeed.ToString("0.00") + ")");
                E(off.magnitude > 4f, "the unicorn never wandered (" + off.magnitude.ToString("0.0") + " m)");
                // Allows headroom over walk speed: with m_walkSpeed 2, any peak below 3.5 m/s
                // passes, so only sprint-like speeds fail.
                E(wuPeak < wu.m_walkSpeed * 1.6f + 0.3f, "it wanders faster than it walks (" + wuPeak.ToString("0.00") + " m/s)");
                FefSelfTest186.Remove(wu.gameObject);
            }, 0.1f);

            // Slaying it turns its bane to evil and curses it.
            int applied = 0;
            Character uni = null;
            yield return Step("Unicorn: slain by you", delegate
            {
                // Starts from a known state: alignment NG, no curse, and a snapshot of the Applied
                // counter to compare against after the kill.
                CD.Set(player, "fef_alignment", "NG");
                CD.Set(player, "fef_unicorn_curse", "");
                applied = FefUnicornCurse.Applied;
                uni = FefBatchSteps.Spawn(U, player, 6f);
            }, 0.5f);
            yield return Step("Unicorn: slain by you (the blow)", delegate { FefBatchSteps.Kill(uni, player); }, 1f);
            yield return Step("Unicorn: its killer turns toward evil, cursed by the Forsaken", delegate
            {
                // A null reference counts as slain, as well as a dead character.
                E(uni == null || uni.IsDead(), "the unicorn lives");
                E(FefUnicornCurse.Applied == applied + 1, "no curse applied (" + FefUnicornCurse.Applied + ")");
                E(FefAlignment.Get(player) == "N", "alignment " + FefAlignment.Get(player) + ", want N (one step toward evil from NG)");
                E(FefUnicornCurse.Has(player), "the curse isn't on you");
                Log("  " + FefUnicornCurse.LastLine);
            }, 0.1f);
            yield return Step("Unicorn: the Forsaken power won't answer", delegate
            {
                int blk = FefUnicornCurse.Blocked;
                // The curse must refuse the power and also bump the Blocked counter by exactly
                // one.
                bool used = player.ActivateGuardianPower();
                E(!used && FefUnicornCurse.Blocked == blk + 1, "the power answered (used " + used + ")");
            }, 0.1f);
            yield return Step("Unicorn: Remove Curse lifts it", delegate
            {
                FefUnicornCurse.Lift(player);
                E(!FefUnicornCurse.Has(player), "still cursed");
                // Writing "U" directly must not count as being cursed, so Has depends on more than
                // the key being non-empty.
                CD.Set(player, "fef_unicorn_curse", "U");
                E(!FefUnicornCurse.Has(player), "a bad value curses");
            }, 0.1f);
            yield return Step("Unicorn: an unaligned killer becomes neutral evil", delegate
            {
                // An empty alignment shifts to NE, while an already evil CE stays unchanged.
                CD.Set(player, "fef_alignment", "");
                FefUnicornCurse.Apply(player);
                E(FefAlignment.Get(player) == "NE", "alignment " + FefAlignment.Get(player));
                CD.Set(player, "fef_alignment", "CE");
                FefUnicornCurse.Apply(player);
                E(FefAlignment.Get(player) == "CE", "evil stays evil: " + FefAlignment.Get(player));
            }, 0.1f);
            yield return Step("Unicorn: put things back", delegate
            {
                // Null saved values are written back as empty strings, and the check expects an
                // empty alignment to read back as "U".
                CD.Set(player, "fef_alignment", align ?? "");
                CD.Mirror(player, "fef_alignment", align ?? "");
                CD.Set(player, "fef_unicorn_curse", curse ?? "");
                E(FefAlignment.Get(player) == (string.IsNullOrEmpty(align) ? "U" : align), "alignment not restored");
            }, 0.1f);
        }
    }
}
