/*
 * Checks the sidekick roles on a single hired Bard by issuing "companion sidekick" admin commands.
 * After each command it reads the outcome from FefSidekick, the companion's Class,
 * FefCompanionSpells slots and FifthEdCombat advantage. The roles are applied one after another to
 * the same companion, so each step starts from the kind left by the step before. The last step
 * drops the sidekick kind, and the companion keeps the Wizard class set by the mage role.
 * Distances are arranged with Put: 1.2 m counts as beside and 8 m as away.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>v242 — "fef selftest sidekick": the 5e sidekick, real not
    /// claimed. A warrior attacker's +2 and its Improved Critical, a
    /// defender's guard of an ally beside it, an expert's Helpful as
    /// advantage on your attack, a spellcaster's healer and mage on the
    /// sidekick's own slot table, and turning back into a plain companion —
    /// each verified against what the sidekick, Combat and the spell slots
    /// actually say.</summary>
    public static class FefSelfTest242
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        private static string Fef(string line, Action<string> Log)
        {
            var r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        { foreach (var s in Steps(player, Step, Log)) yield return s; }

        /// <summary>
        /// Moves a companion to an exact spot. A Rigidbody, when present, gets the same position
        /// and zero velocity so it doesn't carry the companion away before the distance checks run.
        /// </summary>
        private static void Put(FefHireling h, Vector3 at)
        {
            h.transform.position = at;
            var body = h.GetComponent<Rigidbody>();
            if (body != null) { body.position = at; body.velocity = Vector3.zero; }
        }

        private static System.Collections.Generic.IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            bool god0 = player.InGodMode();
            FefHireling h = null;
            Character foe = null;
            yield return Step("v242 a companion to make a sidekick", delegate
            {
                player.SetGodMode(true);
                var sp = player.transform.position + player.transform.right * 6f;
                // The companion starts as a plain Bard, 6 m to the player's right.
                var c = FefHire.Spawn(player, new HireSpec { Name = "Testa Kick", Race = "Human", Class = "Bard" }, sp, sp);
                h = c.GetComponent<FefHireling>();
                h.Ai.SetFollowTarget(null);
                var s = h.Settings;
                s.Stay = true;
                s.Aggro = HireAggro.Passive;
                h.SaveSettings(s);
                // A tough greydwarf 15 m ahead serves as the target for the advantage check.
                foe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
                    player.transform.position + player.transform.forward * 15f, Quaternion.identity).GetComponent<Character>();
                foe.SetMaxHealth(500f);
                foe.SetHealth(500f);
            }, 2.0f);

            yield return Step("v242 bad kinds and roles", delegate
            {
                // Without a kind, the command reports that the companion is not a sidekick. An
                // unknown kind gets a list of valid kinds, and a warrior with no role is refused.
                E(Fef("companion sidekick Testa Kick", Log).Contains("not a sidekick"), "a plain companion reads as a sidekick");
                E(Fef("companion sidekick Testa Kick paladin", Log).Contains("Sidekick kinds"), "a made-up kind was accepted");
                E(Fef("companion sidekick Testa Kick warrior", Log).Contains("attacker or defender"), "a warrior without a role was accepted");
            }, 0.2f);

            yield return Step("v242 warrior (attacker): +2 and Improved Critical", delegate
            {
                Fef("companion sidekick Testa Kick warrior attacker", Log);
                Log("  " + FefSidekick.Text(h) + " (level " + h.Level + ", class " + h.Class + ")");
                // Becoming a warrior attacker also turns the companion's class into Fighter.
                E(FefSidekick.Kind(h) == "warrior-attacker" && h.Class == "Fighter",
                  "not a warrior on a fighter: " + FefSidekick.Kind(h) + " / " + h.Class);
                E(FefSidekick.AttackBonus(h) == 2, "no +2");
                // Improved Critical must be on at level 3 and above and off below it.
                E(FefSidekick.ImprovedCritical(h) == (h.Level >= 3), "Improved Critical wrong at level " + h.Level);
            }, 0.2f);

            yield return Step("v242 warrior (defender): guards an ally beside it", delegate
            {
                Fef("companion sidekick Testa Kick warrior defender", Log);
                Put(h, player.transform.position + player.transform.right * 1.2f);
                // Guards is asked about the ally, the player, not about the sidekick.
                bool near = FefSidekick.Guards(player);
                Put(h, player.transform.position + player.transform.right * 8f);
                bool far = FefSidekick.Guards(player);
                Log("  guards you beside it: " + near + ", 8 m off: " + far);
                E(near && !far, "the defender's guard is wrong");
                E(FefSidekick.AttackBonus(h) == 0, "a defender has the attacker's +2");
            }, 0.2f);

            yield return Step("v242 expert: Helpful gives your attack advantage", delegate
            {
                Fef("companion sidekick Testa Kick expert", Log);
                E(h.Class == "Rogue", "the expert isn't a rogue underneath: " + h.Class);
                // Helpful depends on where the sidekick stands relative to the foe, so it is
                // placed 1.2 m from the greydwarf rather than from the player.
                Put(h, foe.transform.position + player.transform.right * 1.2f);
                var causes = new System.Collections.Generic.List<string>();
                var hit = new HitData();
                hit.SetAttacker(player);
                int adv = FifthEdCombat.Advantage(player, foe, hit, causes);
                Log("  advantage " + adv + ": " + string.Join(", ", causes));
                E(causes.Contains("your expert sidekick helps") && adv > 0, "no Helpful advantage");
                // 8 m to the player's side leaves it far from the foe 15 m ahead. The same hit is
                // reused, and causes is cleared first.
                Put(h, player.transform.position + player.transform.right * 8f);
                causes.Clear();
                FifthEdCombat.Advantage(player, foe, hit, causes);
                E(!causes.Contains("your expert sidekick helps"), "Helpful from afar");
            }, 0.2f);

            yield return Step("v242 spellcaster: healer and mage on the sidekick's slot table", delegate
            {
                Fef("companion sidekick Testa Kick spellcaster healer", Log);
                E(h.Class == "Cleric", "the healer isn't a cleric underneath");
                var s = FefSidekick.Slots(h.Level);
                Log("  " + FefSidekick.Text(h));
                E(FefCompanionSpells.SlotsOf(h).SequenceEqual(s), "not the sidekick's slots");
                // Passes when the sidekick table holds fewer slots in total than a full cleric of
                // the same level. It also passes at level 1 or below.
                E(s.Sum() < FefCompanionSpells.Slots("Cleric", h.Level).Sum() || h.Level <= 1,
                  "the sidekick's table isn't smaller than a full caster's");
                Fef("companion sidekick Testa Kick spellcaster mage", Log);
                E(h.Class == "Wizard" && FefSidekick.Kind(h) == "spellcaster-mage", "the mage isn't a wizard underneath");
            }, 0.2f);

            yield return Step("v242 none: a plain companion again", delegate
            {
                E(Fef("companion sidekick Testa Kick none", Log).Contains("plain companion"), "couldn't undo");
                // Dropping the kind keeps Wizard, the class left by the mage role, and the kind
                // reads as an empty string.
                E(FefSidekick.Kind(h) == "" && h.Class == "Wizard", "the class or kind changed: " + h.Class);
                // The slots must go back to the full wizard table for this level.
                E(FefCompanionSpells.SlotsOf(h).SequenceEqual(FefCompanionSpells.Slots("Wizard", h.Level)),
                  "still on the sidekick's slots");
            }, 0.2f);

            yield return Step("v242 clean up", delegate
            {
                // Each object is destroyed only while its net view is still valid.
                if (foe != null && foe.m_nview != null && foe.m_nview.IsValid())
                    ZNetScene.instance.Destroy(foe.gameObject);
                if (h != null && h.View != null && h.View.IsValid())
                    ZNetScene.instance.Destroy(h.gameObject);
                player.SetGodMode(god0);
            }, 0.3f);
        }
    }
}
