/*
 * A self-test that takes one hired companion from spawning to dismissal as an ordered chain of
 * named steps, handing each step's label, action and delay in seconds to the caller's Step
 * function and yielding whatever it returns. Checks go through E, which throws on the first broken
 * expectation. The steps share state through captured locals, the companion h and the spawned
 * greydwarf grey, so they depend on running in order and on earlier steps having set things up.
 * Fef drives the same text commands a player would type, and ClearFoes removes nearby hostiles
 * before steps that measure movement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace {
    // v1.3.1: a hired companion (an NPC with a humanoid body and monster AI). Spawns one, checks its body,
    // kit and settings, gives it orders, lets it fight, gets it downed and helped up, pays wages,
    // checks the hiring limits and opens the windows, then dismisses it.
    public static class FefSelfTest131 {
        /// <summary>
        /// Throws a plain Exception with the message when the check fails, so the rest of that
        /// step's checks never run.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        // Kill other NPCs near the player so a greydwarf can't shortcut the setup.
        private static void ClearFoes(Player player, Action<string> Log) {
            List<string> killed = new List<string>();
            // Iterates a copy of the character list because characters are destroyed inside the
            // loop.
            foreach (Character c in new List<Character>(Character.GetAllCharacters())) {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                // Tamed characters and anything in the Players faction are kept, which spares
                // settlers and the companion itself, since the setup step checks that it is both.
                if (c.IsTamed() || c.m_faction == Character.Faction.Players) continue;   // not settlers/companions
                // A FefHireling is spared even if it happens to be untamed or in another faction.
                if (c.GetComponent<FefHireling>() != null) continue;
                if (Vector3.Distance(c.transform.position, player.transform.position) > 40f) continue;
                killed.Add(c.m_name);
                ZNetView zn = c.GetComponent<ZNetView>();
                // Networked characters go through ZNetView.Destroy; anything without a valid view
                // falls back to a plain Unity destroy.
                if (zn != null && zn.IsValid()) zn.Destroy(); else UnityEngine.Object.Destroy(c.gameObject);
            }
            // Logs only when something was removed, listing each name, including duplicates.
            if (killed.Count > 0) Log("  cleared " + killed.Count + " foes nearby: " + string.Join(", ", killed.ToArray()));
        }

        // Run a `fef` command as a test would; return its output.
        private static string Fef(string line, Action<string> Log) {
            // The output is trimmed before it is logged and returned, so callers match text
            // against the trimmed result.
            string r = FairyRace.FefAdmin.RunForTest(line).Trim();
            // Echoes the command, then indents each line of its output by four spaces beneath it.
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log) {
            // Forwards each step object unchanged, so the caller sees the steps as a single
            // IEnumerator.
            foreach (object step in Steps(player, Step, Log)) yield return step;
        }

        /// <summary>
        /// Picks the player's companion nearest to the player; returns null when there are none,
        /// which the final check relies on.
        /// </summary>
        private static FairyRace.FefHireling Mine(Player p) => FairyRace.FefHire.Mine(p).OrderBy(h => Vector3.Distance(h.transform.position, p.transform.position)).FirstOrDefault();

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log) {
            // Quits every companion over a copied list and saves an empty roster, so the later
            // counts (exactly one, then zero) start from nothing.
            yield return Step("v131 clean slate", () => {
                foreach (var c in new List<FairyRace.FefHireling>(FairyRace.FefHire.Mine(player))) c.Quit("selftest");
                FairyRace.FefHire.SaveRoster(player, new List<FairyRace.FefHire.RosterEntry>());
            }, 1.0f);

            yield return Step("v131 the companion body exists", () => {
                GameObject body = ZNetScene.instance.GetPrefab("FEF_Companion");
                E(body != null, "no FEF_Companion prefab (" + FairyRace.FefHire.LastBuildError + ")");
                E(body.GetComponent<Player>() == null, "the body still has a Player component");
                E(body.GetComponent<Humanoid>() != null && body.GetComponent<MonsterAI>() != null, "no Humanoid / MonsterAI");
                E(body.GetComponent<Container>() != null && body.GetComponent<FairyRace.FefHireling>() != null, "no pack / companion component");
                // The ZNetView must be marked persistent for companions to be stored with the
                // world.
                E(body.GetComponent<ZNetView>().m_persistent, "companions wouldn't be saved with the world");
                E(body.GetComponent<VisEquipment>() != null, "no VisEquipment (can't wear gear)");
            }, 0.1f);

            yield return Step("v131 settings, kits and numbers", () => {
                // Round-trips through the packed string.
                var s = new FairyRace.HireSettings { Aggro = FairyRace.HireAggro.Aggressive, Stay = true, TravelMin = 3, TravelMax = 12, FightMin = 2, FightMax = 30, Chase = 40 };
                // Packs the settings into a string and unpacks it; the check below compares only
                // Aggro, Stay, TravelMax and Chase, with a 0.01 tolerance on the floats.
                var t = FairyRace.HireSettings.Unpack(s.Pack());
                E(t.Aggro == FairyRace.HireAggro.Aggressive && t.Stay && Mathf.Abs(t.TravelMax - 12) < 0.01f && Mathf.Abs(t.Chase - 40) < 0.01f, "settings don't round-trip: " + s.Pack());

                // One tier is read once and used for every class's kit and both health figures.
                int tier = FairyRace.FefHire.Tier();
                foreach (var cls in FairyRace.ClassDefs.All) {
                    var kit = FairyRace.FefHire.Kit(cls.Id, tier);
                    // Each kit needs at least three entries, and each entry's Item1 must name an
                    // existing item prefab.
                    E(kit.Count >= 3, cls.Id + " starting kit is nearly empty (" + kit.Count + ")");
                    foreach (var it in kit) E(ObjectDB.instance.GetItemPrefab(it.Item1) != null, cls.Id + " kit item " + it.Item1 + " doesn't exist");
                }

                float fighter = FairyRace.FefHire.MaxHp("Dwarf", "Fighter", 5, tier);
                float wizard = FairyRace.FefHire.MaxHp("Human", "Wizard", 5, tier);
                // Both figures use level 5 and the same tier, so only race and class differ
                // between them.
                E(fighter > wizard, "a level 5 dwarf fighter should have more health than a wizard");
                Log("  tier " + tier + "; fighter kit: " + string.Join(", ", FairyRace.FefHire.Kit("Fighter", tier).Select(k => k.Item1).ToArray())
                    + "; HP fighter " + fighter + " / wizard " + wizard);
            }, 0.1f);

            yield return Step("v131 fef companion spawn male Dwarf Fighter", () => {
                // Success is judged only by the text "joins you" in the command output.
                string r = Fef("companion spawn male Dwarf Fighter", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
            }, 2.5f);

            // Sets the time to noon and waits 6 s before the next step.
            yield return Step("v131 daylight for a look", () => Fef("time noon", Log), 6f);

            // Declared outside the steps so every later lambda reads the companion found in the
            // setup step.
            FairyRace.FefHireling h = null;
            yield return Step("v131 the companion is set up", () => {
                h = Mine(player);
                E(h != null, "no companion of yours nearby");
                Log("  " + h.Name + ": " + h.Title + ", HP " + h.Hum.GetHealth() + "/" + h.Hum.GetMaxHealth()
                    + ", at " + Vector3.Distance(h.transform.position, player.transform.position).ToString("0.0") + " m");
                E(h.Race == "Dwarf" && h.Class == "Fighter", "wrong race/class: " + h.Race + "/" + h.Class);
                // The companion is expected to match the player's own level.
                E(h.Level == FairyRace.PlayerLevel.Level(player), "level " + h.Level + " isn't yours (" + FairyRace.PlayerLevel.Level(player) + ")");
                // Health is compared with the MaxHp formula for the companion's own race, class,
                // level and tier, allowing 1 HP of slack.
                E(Mathf.Abs(h.Hum.GetMaxHealth() - FairyRace.FefHire.MaxHp(h.Race, h.Class, h.Level, h.Tier)) < 1f, "max health doesn't follow the formula");
                // The current weapon must be real gear, not the item data of the unarmed weapon.
                E(h.Hum.m_chestItem != null && h.Hum.GetCurrentWeapon() != null && h.Hum.GetCurrentWeapon() != h.Hum.m_unarmedWeapon?.m_itemData, "not wearing its kit (chest " + (h.Hum.m_chestItem?.m_shared.m_name) + ", weapon " + (h.Hum.GetCurrentWeapon()?.m_shared.m_name) + ")");
                E(h.Hum.GetFaction() == Character.Faction.Players && h.Hum.IsTamed(), "not on our side (faction " + h.Hum.GetFaction() + ", tamed " + h.Hum.IsTamed() + ")");
                E(h.GetComponent<FairyRaceLooks>() != null, "no race looks");
                E(h.Ai.GetFollowTarget() == player.gameObject, "not following you");
                E(FairyRace.FefHire.Roster(player).Count == 1, "roster has " + FairyRace.FefHire.Roster(player).Count + " entries");
                // Party size counts the player, so one companion gives 2.
                E(FairyRace.FefHire.PartySize(player, null) == 2, "party size should be you + 1 companion, is " + FairyRace.FefHire.PartySize(player, null));
                // The party window must list a card with the companion's name.
                E(FairyRace.FefPartyWindow.Cards(player).Any(c => c.Name == h.Name), "no party-window card for the companion");
            }, 0.2f);

            yield return Step("v131 debug readout", () => Log("  " + Fef("companion debug", Log).Replace("\n", "\n  ")), 0.1f);

            yield return Step("v131 gear: take off and put on", () => {
                // Toggling the same chest item twice should remove it and then put it back.
                var chestBefore = h.Hum.m_chestItem;
                h.ToggleEquip(chestBefore);
                E(!h.Hum.IsItemEquiped(chestBefore), "chest still worn after taking it off");
                h.ToggleEquip(chestBefore);
                E(h.Hum.IsItemEquiped(chestBefore), "chest not worn after putting it back on");
            }, 0.2f);

            GameObject grey = null;
            yield return Step("v131 passive: ignores an enemy", () => {
                // The companion is made passive through SaveSettings before the greydwarf appears.
                var s = h.Settings; s.Aggro = FairyRace.HireAggro.Passive; h.SaveSettings(s);
                var prefab = ZNetScene.instance.GetPrefab("Greydwarf");
                // Spawns a greydwarf 9 m ahead of the player and 1 m up, then waits 3 s.
                grey = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 9f + Vector3.up, Quaternion.identity);
            }, 3.0f);
            yield return Step("v131 passive companion has no target", () => {
                // After 3 s a passive companion should still have no target; it is then switched
                // to aggressive and given 4 s to react.
                E(h.Ai.m_targetCreature == null, "a passive companion targets " + (h.Ai.m_targetCreature?.m_name));
                var s = h.Settings; s.Aggro = FairyRace.HireAggro.Aggressive; h.SaveSettings(s);
            }, 4.0f);
            yield return Step("v131 aggressive companion fights it", () => {
                Character g = grey != null ? grey.GetComponent<Character>() : null;
                // Counts as engaged if the greydwarf is gone, dead or has lost any health, even
                // when no target is currently held.
                bool dead = g == null || g.IsDead() || g.GetHealth() < g.GetMaxHealth();
                Log("  target: " + (h.Ai.m_targetCreature?.m_name) + ", greydwarf health " + (g != null ? g.GetHealth() + "/" + g.GetMaxHealth() : "gone"));
                // Diagnostic line only; it logs the AI, combat, freeze and movement state without
                // asserting anything.
                Log("  diag: owner " + h.IsOwner + ", ai on " + h.Ai.enabled + ", follow " + (h.Ai.GetFollowTarget()?.name ?? "none") + ", alerted " + h.Ai.IsAlerted() + ", held " + FairyRace.FefFreeze.IsHeld(h.Hum) + ", combat " + FairyRace.FefCombat.Active + "/" + FairyRace.FefCombat.InFight(h.transform.position)
                    + ", incap " + FairyRace.FefCond.Incapacitated(h.Hum) + ", speed " + h.Hum.m_runSpeed + ", waiting " + h.Waiting + ", stay " + h.Settings.Stay + ", tamed " + h.Hum.IsTamed() + ", faction " + h.Hum.m_faction + ", kin " + (h.Hum.m_body != null && h.Hum.m_body.isKinematic));
                if (g != null) Log("  greydwarf at " + Vector3.Distance(g.transform.position, h.transform.position).ToString("0.0") + " m from it, sees it " + h.Ai.CanSeeTarget(g) + ", nav " + h.Nav.Mode + " / " + h.Nav.LastNote);
                E(h.Ai.m_targetCreature != null || dead, "an aggressive companion ignores a greydwarf 9 m away");
                // The greydwarf is removed through its network view so it does not linger into the
                // travel test.
                if (grey != null) { var z = grey.GetComponent<ZNetView>(); if (z != null && z.IsValid()) z.Destroy(); }
            }, 1.0f);

            yield return Step("v131 travelling: catch up to you", () => {
                // Defensive with a travel band of 2 to 6 m, so it should not chase anything while
                // following.
                var s = h.Settings; s.Aggro = FairyRace.HireAggro.Defensive; s.TravelMax = 6; s.TravelMin = 2; h.SaveSettings(s);
                // Drops any leftover target and alert state so the companion is not still fighting
                // when the player moves away.
                h.Ai.m_targetCreature = null; h.Ai.SetAlerted(false);
                // clear hostiles nearby so one can't intercept
                ClearFoes(player, Log);
                // Moves the player 18 m to the right, then gives the companion 12 s to catch up.
                player.TeleportTo(player.transform.position + player.transform.right * 18f, player.transform.rotation, false);
            }, 12.0f);
            yield return Step("v131 it caught up", () => {
                float d = Vector3.Distance(h.transform.position, player.transform.position);
                Log("  distance after you moved 18 m: " + d.ToString("0.0") + " m");
                FefNavState n = h.Nav;
                Log("  nav: mode " + n.Mode + ", last " + n.LastNote + ", plans " + n.Plans + ", fails " + n.Fails + ", navmesh rejects " + n.NavRejects + ", edge stops " + n.EdgeStops + ", jumps " + n.Jumps + ", teleports " + n.Teleports);
                Log("  diag: owner " + h.IsOwner + ", ai on " + h.Ai.enabled + ", follow " + (h.Ai.GetFollowTarget()?.name ?? "none") + ", alerted " + h.Ai.IsAlerted() + ", held " + FairyRace.FefFreeze.IsHeld(h.Hum) + ", combat " + FairyRace.FefCombat.Active + "/" + FairyRace.FefCombat.InFight(h.transform.position)
                    + ", incap " + FairyRace.FefCond.Incapacitated(h.Hum) + ", speed " + h.Hum.m_runSpeed + ", waiting " + h.Waiting + ", stay " + h.Settings.Stay + ", tamed " + h.Hum.IsTamed() + ", faction " + h.Hum.m_faction + ", kin " + (h.Hum.m_body != null && h.Hum.m_body.isKinematic));
                // Allows 3 m of slack over TravelMax 6, so a companion 8.5 m away still passes.
                E(d < 9f, "companion is " + d.ToString("0.0") + " m away (should stay within ~6 m)");
            }, 0.1f);

            yield return Step("v131 downed instead of dead", () => {
                var d = new HitData();
                // Blunt damage of five times max health, far more than the companion has, so
                // surviving shows the downed state took the hit instead of death.
                d.m_damage.m_blunt = h.Hum.GetMaxHealth() * 5f;
                d.m_point = h.Hum.GetCenterPoint();
                h.Hum.Damage(d);
            }, 1.0f);
            yield return Step("v131 it's down, not dead; help it up", () => {
                E(!h.Hum.IsDead(), "the companion died");
                E(h.Downed, "the companion isn't downed");
                ClearFoes(player, Log);
                // Places the player 1.5 m in front of the downed companion, with hostiles cleared
                // first.
                player.TeleportTo(h.transform.position + h.transform.forward * 1.5f, player.transform.rotation, false);
            }, 3.0f);
            yield return Step("v131 press E on it", () => {
                // Calls Interact as a press of E would; a false return means the companion
                // refused.
                E(h.Interact(player, false, false), "interact refused");
            }, 3.5f);
            yield return Step("v131 back on its feet", () => {
                E(!h.Downed, "still down after being helped up");
                // Health must be back above 1.5 after being helped up.
                E(h.Hum.GetHealth() > 1.5f, "health didn't come back");
            }, 0.2f);

            yield return Step("v131 wages", () => {
                var pay = FairyRace.FefHire.Roster(player);
                // Backdates the first roster entry's paid day to yesterday so a wage is owed
                // today.
                pay[0].PaidDay = FairyRace.FefHire.Day() - 1;   // make it "paid on" a prior day
                FairyRace.FefHire.SaveRoster(player, pay);
                // Adds 100 coins so the wage can be paid.
                player.GetInventory().AddItem("Coins", 100, 1, 0, 0, "", false, false);
                int before = FairyRace.FenringTalk.CountCoins(player);
                // Sets the private static s_nextWage to 0 through Harmony's AccessTools before
                // WageTick is called.
                AccessTools.Field(typeof(FairyRace.FefHire), "s_nextWage").SetValue(null, 0f);
                FairyRace.FefHire.WageTick(player);
                int after = FairyRace.FenringTalk.CountCoins(player);
                Log("  coins " + before + " -> " + after + ", paid through day " + FairyRace.FefHire.Roster(player)[0].PaidDay + " (today " + FairyRace.FefHire.Day() + ")");
                E(FairyRace.FefHire.Roster(player)[0].PaidDay == FairyRace.FefHire.Day(), "wage day not paid");
                // Exactly one day's wage must be taken; with Wage 10 and 150 coins before, 140
                // must remain.
                E(before - after == FairyRace.FefHire.Wage.Value, "took " + (before - after) + " coins instead of " + FairyRace.FefHire.Wage.Value);
            }, 0.2f);

            yield return Step("v131 limits: per player and party size", () => {
                // Saves both limits so the finally block restores them even when a check throws.
                int perOld = FairyRace.FefHire.MaxPerPlayer.Value, partyOld = FairyRace.FefHire.MaxPartySize.Value;
                try {
                    FairyRace.FefHire.MaxPerPlayer.Value = 1;
                    // CanHireMore returns non-null when hiring is refused and null when it is
                    // allowed; one companion already fills a limit of 1.
                    E(FairyRace.FefHire.CanHireMore(player) != null, "a second companion should be refused at MaxPerPlayer 1");
                    FairyRace.FefHire.MaxPerPlayer.Value = 5;
                    FairyRace.FefHire.MaxPartySize.Value = 2;
                    // The player plus one companion already make a party of 2, so a third member
                    // is refused.
                    E(FairyRace.FefHire.CanHireMore(player) != null, "a third member should be refused at MaxPartySize 2");
                    // A party limit of 0 counts as no limit, so with MaxPerPlayer at 5 another
                    // hire is allowed.
                    FairyRace.FefHire.MaxPartySize.Value = 0;
                    E(FairyRace.FefHire.CanHireMore(player) == null, "no limit should allow another");
                    // Setting the limit through the command must reach the same config value; the
                    // finally block then restores the saved value.
                    Log("  " + Fef("party max 4", Log));
                    E(FairyRace.FefHire.MaxPartySize.Value == 4, "fef party max didn't set [Party] MaxPartySize");
                } finally { FairyRace.FefHire.MaxPerPlayer.Value = perOld; FairyRace.FefHire.MaxPartySize.Value = partyOld; }
            }, 0.2f);

            yield return Step("v131 the orders window opens (held 5 s for a look)", () => {
                // Opens the orders window for this companion and leaves it up for the 5 s delay.
                FairyRace.FefHirelingWindow.Open(h);
                E(FairyRace.FefHirelingWindow.Visible, "orders window didn't open");
            }, 5.0f);
            yield return Step("v131 the windows open", () => {
                FairyRace.FefHirelingWindow.Close();
                // Opens the hire window with a null argument, checks that it is visible, then
                // closes it.
                FairyRace.FefHireWindow.Open(null);
                E(FairyRace.FefHireWindow.Visible, "hire window didn't open");
                FairyRace.FefHireWindow.Close();
                // Flattens the list output onto one log line.
                Log("  " + Fef("companion list", Log).Replace("\n", " / "));
            }, 5.0f);
            // Dismisses the companion by name through the command.
            yield return Step("v131 dismiss", () => Log("  " + Fef("companion dismiss " + h.Name, Log)), 1.0f);
            yield return Step("v131 gone", () => {
                // Both the world and the saved roster must be empty of it; Mine returns null once
                // no companion remains.
                E(Mine(player) == null, "the companion is still here");
                E(FairyRace.FefHire.Roster(player).Count == 0, "the roster still lists it");
            }, 0.1f);
        }
    }
}
