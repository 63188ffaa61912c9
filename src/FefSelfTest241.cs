/*
 * Tests levelled spellcasting by hired companions against real greydwarfs. It checks the slot
 * tables directly, then hires a level 9 wizard, a level 5 cleric and a level 3 sorcerer. The
 * player's level is raised first so the companions' spell lists can reach 5th level. Foes are
 * moved into a packed line or set apart on their own, and each cast is then read back through
 * LastCast, Left and Casts. Step order matters: spells spend slots that the long rest step must
 * give back, and the final step destroys what was spawned and restores the player's god mode and
 * level bonus.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>v241 — "fef selftest companionspells": real casting, at real
    /// crowds, on a caster's own limited levelled slots. Checked here: the
    /// slot tables, a wizard's Cone of Cold and then Fireball on a crowd and
    /// Magic Missile on a lone foe, a cleric's Bless, a sorcerer's Chromatic
    /// Orb in place of a cantrip, and a long rest giving the slots back.</summary>
    public static class FefSelfTest241
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        { foreach (var s in Steps(player, Step, Log)) yield return s; }

        /// <summary>
        /// Spawns a companion at a position, writes its level straight into the ZDO, and pins it in
        /// place. With no follow target, Stay set and Passive aggro, it does not wander or start
        /// fights on its own, and the test sets all positions and casts.
        /// </summary>
        private static FefHireling Hire(Player p, string name, string cls, int lvl, Vector3 at)
        {
            var c = FefHire.Spawn(p, new HireSpec { Name = name, Race = "Human", Class = cls }, at, at);
            var h = c.GetComponent<FefHireling>();
            h.View.GetZDO().Set(FefHire.ZLevel, lvl);
            h.Ai.SetFollowTarget(null);
            var s = h.Settings;
            s.Stay = true;
            s.Aggro = HireAggro.Passive;
            h.SaveSettings(s);
            return h;
        }

        private static System.Collections.Generic.IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            bool god0 = player.InGodMode();
            // The level bonus is read here and written back at clean up, after SetLevel changes
            // it.
            int bonus0 = PlayerLevel.Bonus(player);
            var hired = new System.Collections.Generic.List<FefHireling>();
            var foes = new System.Collections.Generic.List<Character>();
            FefHireling wiz = null;
            FefHireling cleric = null;
            FefHireling sorc = null;
            Vector3 front = Vector3.zero;

            yield return Step("v241 the slot tables", delegate
            {
                // Each table lists slot counts for spell levels 1 to 5, so the first entry is 1st
                // level. A level 5 wizard has 4, 3 and 2 slots and nothing at 4th or 5th.
                E(FefCompanionSpells.Slots("Wizard", 5).SequenceEqual(new[] { 4, 3, 2, 0, 0 }),
                  "wizard 5: " + string.Join(",", FefCompanionSpells.Slots("Wizard", 5).Select(x => x.ToString())));
                E(FefCompanionSpells.Slots("Wizard", 9).SequenceEqual(new[] { 4, 3, 3, 3, 1 }), "wizard 9");
                E(FefCompanionSpells.Slots("Paladin", 5).SequenceEqual(new[] { 4, 2, 0, 0, 0 }), "paladin 5");
                E(FefCompanionSpells.Slots("Paladin", 1).Sum() == 0, "a level 1 paladin has slots");
                // The warlock's only slots are two at 3rd level.
                E(FefCompanionSpells.Slots("Warlock", 5).SequenceEqual(new[] { 0, 0, 2, 0, 0 }), "warlock 5");
                E(FefCompanionSpells.Slots("Fighter", 20).Sum() == 0, "a fighter has slots");
            }, 0.1f);

            yield return Step("v241 hire a wizard, a cleric and a sorcerer; greydwarfs gather ahead", delegate
            {
                player.SetGodMode(true);
                // A high-level party, so the spell lists reach 5th level at all.
                PlayerLevel.SetLevel(player, 9);
                var awayD = player.transform.forward;
                var sideD = player.transform.right;
                wiz = Hire(player, "Testa Wizard", "Wizard", 9, player.transform.position - awayD * 2f + sideD * 2f);
                cleric = Hire(player, "Testa Cleric", "Cleric", 5, player.transform.position - awayD * 2f - sideD * 2f);
                sorc = Hire(player, "Testa Sorcerer", "Sorcerer", 3, player.transform.position - awayD * 3f);
                hired.AddRange(new[] { wiz, cleric, sorc });
                front = player.transform.position + awayD * 12f;
                var prefab = ZNetScene.instance.GetPrefab("Greydwarf");
                // Three greydwarfs stand 12 m ahead, at sideways offsets of -1.5, 0 and +1.5 m,
                // with 400 health each.
                for (int k = 0; k < 3; k++)
                {
                    var c = UnityEngine.Object.Instantiate(prefab, front + sideD * (k - 1) * 1.5f,
                                                           UnityEngine.Quaternion.identity).GetComponent<Character>();
                    c.SetMaxHealth(400f);
                    c.SetHealth(400f);
                    foes.Add(c);
                }
            }, 2.5f);

            yield return Step("v241 the wizard: Cone of Cold, then Fireball, on the crowd", delegate
            {
                // The casts below are made on this client, so it must own the wizard.
                E(wiz.IsOwner, "not the wizard's owner");
                foreach (var h in hired) FefCompanionSpells.Refresh(h);
                Log("  before: wizard-foe " + string.Join(" / ",
                    foes.Select(c => Vector3.Distance(c.transform.position, wiz.transform.position).ToString("0.0")))
                    + " m, wizard-player " + Vector3.Distance(wiz.transform.position, player.transform.position).ToString("0.0") + " m");
                // Line the three foes up ten metres ahead of the wizard, at full health.
                var fwd = player.transform.forward;
                var right = player.transform.right;
                var mid = wiz.transform.position + fwd * 10f;
                for (int k = 0; k < foes.Count; k++)
                    foes[k].transform.position = mid + right * (k - 1) * 1.5f;
                // Health is reset so the damage check below starts from 3 × 400 = 1200.
                foreach (var f in foes) f.SetHealth(f.GetMaxHealth());
                float before = foes.Sum(c => c.GetHealth());
                int lvl5 = FefCompanionSpells.Left(wiz, 5);
                int lvl3 = FefCompanionSpells.Left(wiz, 3);
                Log("  the wizard is level " + wiz.Level + ": " + FefCompanionSpells.SlotText(wiz));
                E(lvl5 >= 1, "a level " + wiz.Level + " wizard without a 5th-level slot");
                // Spend all but one 5th-level slot, so the next cast uses the last of them.
                for (int c = 1; c < lvl5; c++)
                    FefCompanionSpells.TryCast(wiz, foes[1], false, true);
                E(FefCompanionSpells.TryCast(wiz, foes[1], false, true), "no spell at a crowd");
                Log("  " + FefCompanionSpells.LastCast);
                // The cast spends the last 5th-level slot, so Left(wiz, 5) must then be 0.
                E(FefCompanionSpells.LastCast.Contains("Cone of Cold") && FefCompanionSpells.Left(wiz, 5) == 0,
                  "not Cone of Cold while 5th-level slots last");
                E(FefCompanionSpells.TryCast(wiz, foes[1], false, true), "no second spell");
                Log("  " + FefCompanionSpells.LastCast);
                // With no 5th-level slot left, the wizard must fall back to Fireball, which spends
                // exactly one 3rd-level slot.
                E(FefCompanionSpells.LastCast.Contains("Fireball") && FefCompanionSpells.Left(wiz, 3) == lvl3 - 1,
                  "not Fireball once the 5th-level slots are gone");
                float after = foes.Sum(c => c.GetHealth());
                Log("  the crowd's health " + before.ToString("0") + " -> " + after.ToString("0"));
                // The two spells together must take more than 20 health off the whole line.
                E(after < before - 20f, "the spells did no harm");
            }, 0.3f);

            yield return Step("v241 ... Magic Missile on a lone tough foe", delegate
            {
                // The last one stands alone, ten metres ahead of the wizard.
                foes[2].transform.position = wiz.transform.position + player.transform.forward * 10f;
                // Clear the other two well out of the way.
                for (int k = 0; k < 2; k++)
                    foes[k].transform.position += player.transform.right * 30f;
                Log("  lone foe: wizard-foe " + Vector3.Distance(foes[2].transform.position,
                    wiz.transform.position).ToString("0.0") + " m");
                E(FefCompanionSpells.TryCast(wiz, foes[2], false, true), "no spell at a lone foe");
                Log("  " + FefCompanionSpells.LastCast);
                E(FefCompanionSpells.LastCast.Contains("Magic Missile"), "not Magic Missile");
            }, 0.3f);

            yield return Step("v241 the cleric blesses the party", delegate
            {
                bool beforeBlessed = FairyTraits.BlessedBy(player);
                E(FefCompanionSpells.TryCast(cleric, foes[2], false, true), "the cleric cast nothing");
                Log("  " + FefCompanionSpells.LastCast + "; blessed before " + beforeBlessed
                    + ", after " + FairyTraits.BlessedBy(player));
                E(FefCompanionSpells.LastCast.Contains("Bless") && FairyTraits.BlessedBy(player),
                  "the player isn't blessed");
                // A second cast in the same fight is not another Bless.
                E(!FefCompanionSpells.TryCast(cleric, foes[2], false, true) ||
                    !FefCompanionSpells.LastCast.Contains("Bless"), "blessed twice in one fight");
            }, 0.3f);

            yield return Step("v241 the sorcerer's turn: Chromatic Orb instead of a cantrip", delegate
            {
                int before = FefCompanionSpells.Casts;
                foes[2].transform.position = sorc.transform.position + player.transform.forward * 10f;
                // The sorcerer is asked for its cantrip. The long failure message records the
                // foe's state, distance and the sorcerer's flags for diagnosis.
                E(sorc.CastCantripAt(foes[2]), "the sorcerer's action failed (foe "
                  + (foes[2] == null ? "null" : "dead " + foes[2].IsDead() + ", "
                    + Vector3.Distance(foes[2].transform.position, sorc.transform.position).ToString("0.0") + " m, max health "
                    + foes[2].GetMaxHealth().ToString("0")) + ", HasCantrip " + sorc.HasCantrip
                  + ", owner " + sorc.IsOwner + ", downed " + sorc.Downed + ")");
                Log("  " + FefCompanionSpells.LastCast);
                // Casts must rise by exactly one, and the spell must be Chromatic Orb. A levelled
                // spell has to stand in for the cantrip.
                E(FefCompanionSpells.Casts == before + 1 && FefCompanionSpells.LastCast.Contains("Chromatic Orb"),
                  "the action wasn't a levelled spell");
            }, 0.3f);

            yield return Step("v241 a long rest gives the slots back", delegate
            {
                FefCompanionSpells.OnLongRest(player);
                Log("  wizard: " + FefCompanionSpells.SlotText(wiz));
                int[] full = FefCompanionSpells.Slots(wiz.Class, wiz.Level);
                // Spell level l is compared with full[l - 1], since the tables start at 1st level.
                E(Enumerable.Range(1, 5).All(l => FefCompanionSpells.Left(wiz, l) == full[l - 1]),
                  "slots not back");
                // The check passes if the player is no longer blessed, or if BlessCovers no longer
                // holds.
                E(!FairyTraits.BlessedBy(player) || !FefCompanionSpells.BlessCovers(player),
                  "the bless outlived the rest");
            }, 0.3f);

            yield return Step("v241 clean up", delegate
            {
                foreach (var f in foes)
                    if (f != null && f.m_nview != null && f.m_nview.IsValid())
                        ZNetScene.instance.Destroy(f.gameObject);
                foreach (var h in hired)
                    if (h != null && h.View != null && h.View.IsValid())
                        ZNetScene.instance.Destroy(h.gameObject);
                player.SetGodMode(god0);
                PlayerLevel.SetBonus(player, bonus0);
            }, 0.5f);
        }
    }
}
