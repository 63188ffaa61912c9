/*
 * Tests the sidekick rule as a chain of steps, and the steps must run in order because they share
 * state. Run passes on everything Steps yields, so the caller's coroutine advances the steps one
 * at a time. The first step spawns the companion f and the greydwarf foe, which later steps reach
 * through captured locals. The middle steps change the sidekick kind with fef console lines and
 * check class, bonuses, guarding, advantage and spell slots. The last step destroys both creatures
 * and restores god mode, and any failed check throws from E with its message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FairyRace
{
    /// <summary>Sidekicks (an optional rule): a companion becomes a warrior (attacker
    /// or defender), an expert or a spellcaster (healer or mage), and keeps that until
    /// set to none. Run via <c>fef selftest242</c> (it needs a hireling in reach).</summary>
    public static class FefSelfTest242
    {
        /// <summary>
        /// A false check throws with the given text, which is how every step reports a failure;
        /// nothing here catches it.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Runs one fef console line through the admin hook and returns the trimmed reply. The
        /// reply is logged under the command, with each of its lines indented.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            string r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Steps is an iterator, so none of its code runs until the caller asks for the next
            // value.
            foreach (object s in Steps(player, Step, Log)) yield return s;
        }

        /// <summary>Put the hireling at a spot (its rigidbody too, or it pops back).</summary>
        private static void Put(FefHireling h, Vector3 at)
        {
            h.transform.position = at;
            // Besides the transform, the rigidbody's velocity is zeroed, so the body does not keep
            // moving after the jump.
            Rigidbody rb = h.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = at; rb.velocity = Vector3.zero; }
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Recorded before the first step turns god mode on, so the clean-up step can restore
            // it.
            bool god0 = player.InGodMode();
            // Both stay null until the first step runs; every later step reads them, so it depends
            // on that step having succeeded.
            FefHireling f = null;
            Character foe = null;

            yield return Step("v242 a companion to make a sidekick", () =>
            {
                player.SetGodMode(true);
                Vector3 at = player.transform.position + player.transform.right * 6f;
                // The spot 6 m to the player's right is passed as both position arguments of
                // Spawn.
                Character c = FefHire.Spawn(player, new HireSpec { Name = "Testa Kick", Race = "Human", Class = "Bard" }, at, at);
                f = c.GetComponent<FefHireling>();
                // With no follow target and saved stay and passive settings, the companion should
                // stay wherever Put places it in the later steps.
                f.Ai.SetFollowTarget(null);
                HireSettings s = f.Settings;
                s.Stay = true;
                s.Aggro = HireAggro.Passive;
                f.SaveSettings(s);
                foe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
                    player.transform.position + player.transform.forward * 15f, Quaternion.identity).GetComponent<Character>();
                // The greydwarf 15 m ahead is the target of the Helpful check; its maximum and
                // current health are both set to 500.
                foe.SetMaxHealth(500f);
                foe.SetHealth(500f);
            }, 2f);

            yield return Step("v242 bad kinds and roles", () =>
            {
                // With no kind the reply must say it is not a sidekick, an unknown kind must list
                // the kinds, and warrior alone must ask for a role.
                E(Fef("companion sidekick Testa Kick", Log).Contains("not a sidekick"), "a plain companion reads as a sidekick");
                E(Fef("companion sidekick Testa Kick paladin", Log).Contains("Sidekick kinds"), "a made-up kind was accepted");
                E(Fef("companion sidekick Testa Kick warrior", Log).Contains("attacker or defender"), "a warrior without a role was accepted");
            }, 0.2f);

            yield return Step("v242 warrior (attacker): +2 and Improved Critical", () =>
            {
                Fef("companion sidekick Testa Kick warrior attacker", Log);
                Log("  " + FefSidekick.Text(f) + " (level " + f.Level + ", class " + f.Class + ")");
                // An attacker warrior must sit on a Fighter. Improved Critical must match level >=
                // 3, so at level 2 it must be off and at 3 or more on.
                E(FefSidekick.Kind(f) == "warrior-attacker" && f.Class == "Fighter", "not a warrior on a fighter: " + FefSidekick.Kind(f) + " / " + f.Class);
                E(FefSidekick.AttackBonus(f) == 2, "no +2");
                E(FefSidekick.ImprovedCritical(f) == (f.Level >= 3), "Improved Critical wrong at level " + f.Level);
            }, 0.2f);

            yield return Step("v242 warrior (defender): guards an ally beside it", () =>
            {
                Fef("companion sidekick Testa Kick warrior defender", Log);
                // Guarding is checked with the player as the ally: 1.2 m to the player's right
                // must guard and 8 m to the right must not.
                Put(f, player.transform.position + player.transform.right * 1.2f);
                bool beside = FefSidekick.Guards(player);
                Put(f, player.transform.position + player.transform.right * 8f);
                bool far = FefSidekick.Guards(player);
                Log("  guards you beside it: " + beside + ", 8 m off: " + far);
                E(beside && !far, "the defender's guard is wrong");
                // Switching from attacker to defender must drop the +2.
                E(FefSidekick.AttackBonus(f) == 0, "a defender has the attacker's +2");
            }, 0.2f);

            yield return Step("v242 expert: Helpful gives your attack advantage", () =>
            {
                Fef("companion sidekick Testa Kick expert", Log);
                E(f.Class == "Rogue", "the expert isn't a rogue underneath: " + f.Class);
                // The expert is placed 1.2 m from the greydwarf, not from the player. The reasons
                // list records which sources gave advantage, and the check reads it there.
                Put(f, foe.transform.position + player.transform.right * 1.2f);
                List<string> reasons = new List<string>();
                HitData hit = new HitData();
                hit.SetAttacker(player);
                int adv = FifthEdCombat.Advantage(player, foe, hit, reasons);
                Log("  advantage " + adv + ": " + string.Join(", ", reasons.ToArray()));
                E(reasons.Contains("your expert sidekick helps") && adv > 0, "no Helpful advantage");
                // 8 m right of the player is about 17 m from where the greydwarf spawned. The list
                // is cleared so the second call's reasons stand alone.
                Put(f, player.transform.position + player.transform.right * 8f);
                reasons.Clear();
                FifthEdCombat.Advantage(player, foe, hit, reasons);
                E(!reasons.Contains("your expert sidekick helps"), "Helpful from afar");
            }, 0.2f);

            yield return Step("v242 spellcaster: healer and mage on the sidekick's slot table", () =>
            {
                Fef("companion sidekick Testa Kick spellcaster healer", Log);
                E(f.Class == "Cleric", "the healer isn't a cleric underneath");
                // The sidekick table for the current level; the companion's own slots must match
                // it element by element.
                int[] sk = FefSidekick.Slots(f.Level);
                Log("  " + FefSidekick.Text(f));
                E(FefCompanionSpells.SlotsOf(f).SequenceEqual(sk), "not the sidekick's slots");
                // A full cleric at the same level must have more slots in total, except at level 1
                // or below, where the check lets the totals tie.
                E(sk.Sum() < FefCompanionSpells.Slots("Cleric", f.Level).Sum() || f.Level <= 1, "the sidekick's table isn't smaller than a full caster's");
                Fef("companion sidekick Testa Kick spellcaster mage", Log);
                // Changing from healer to mage must put a Wizard underneath and change the kind
                // string to spellcaster-mage.
                E(f.Class == "Wizard" && FefSidekick.Kind(f) == "spellcaster-mage", "the mage isn't a wizard underneath");
            }, 0.2f);

            yield return Step("v242 none: a plain companion again", () =>
            {
                E(Fef("companion sidekick Testa Kick none", Log).Contains("plain companion"), "couldn't undo");
                // Undoing keeps the class the mage step left, Wizard, and the kind becomes an
                // empty string; the slots must return to the wizard's full table.
                E(FefSidekick.Kind(f) == "" && f.Class == "Wizard", "the class or kind changed: " + f.Class);
                E(FefCompanionSpells.SlotsOf(f).SequenceEqual(FefCompanionSpells.Slots("Wizard", f.Level)), "still on the sidekick's slots");
            }, 0.2f);

            yield return Step("v242 clean up", () =>
            {
                // Each creature is destroyed only while its network view is still valid, so one
                // that is already gone is skipped.
                if (foe != null && foe.m_nview != null && foe.m_nview.IsValid()) ZNetScene.instance.Destroy(foe.gameObject);
                if (f != null && f.View != null && f.View.IsValid()) ZNetScene.instance.Destroy(f.gameObject);
                // God mode goes back to the value recorded before the first step.
                player.SetGodMode(god0);
            }, 0.3f);
        }
    }
}
