/*
 * Runs a scripted self-test of class and subclass features on the live player, one check at a
 * time. Steps saves the player's class, subclass, race, level bonus, the "fef_5e" value, three
 * config settings and several custom-data keys up front. Each later step switches class through
 * SetClass, acts, and asserts through E. The final step writes every saved value back. Locals
 * shared by consecutive steps (newRace, surges0, start) carry results from an action to the step
 * that checks it, so steps must stay in this order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Version-169 checks: Transmuter's Stone, Wild Magic Surge, patrons, Reincarnate,
    /// Genie's Vessel, and the class ability animations.
    /// </summary>
    public static class FefSelfTest169
    {
        /// <summary>
        /// Every check goes through this method. The first false condition in a step action throws
        /// with its message, so the later checks in that action never run.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Passes each value that Steps produces through unchanged and in order, exposing the
        /// sequence as a non-generic IEnumerator.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // These values are captured before anything changes so the last step can restore them.
            // A new check that touches another setting or key needs a snapshot here and a matching
            // write-back in the restore step.
            string cls0 = PlayerClass.Get(player), sub0 = Subclass.GetStored(player), race0 = Race.Get(player);
            int bonus0 = PlayerLevel.Bonus(player);
            string state0 = CD.Get(player, "fef_5e", null);
            bool undead0 = FefPatrons.UndeadPatron.Value;
            bool stone0 = FefTransmuter.StoneItem.Value;
            string rule0 = FefWildSurge.Rule.Value;

            // CD.Get with a null default records absent keys as null. The restore step writes each
            // entry back as it was, nulls included.
            string[] keys = {"fef_stone_cur", "fef_stone_serial", "fef_major", "fef_vessel_guests", "fef_vessel_in", "fef_vessel_ret", "fef_lock_race"};
            var saved = keys.ToDictionary(k => k, k => CD.Get(player, k, null));
            Inventory inv = player.GetInventory();

            // Sets the class, subclass and level, then clears the stored "fef_5e" value and calls
            // FefTransmuter.Recheck. Each step therefore starts from the new class rather than
            // leftover state. The original "fef_5e" value returns in the last step.
            void SetClass(string cls, string sub, int level)
            {
                PlayerClass.Set(player, cls); Subclass.Set(player, sub); PlayerLevel.SetLevel(player, level);
                CD.Set(player, "fef_5e", null);
                FefTransmuter.Recheck();
            }
            // Reduces the current feature list to ids, so checks compare plain strings such as
            // "Reincarnate".
            List<string> Features() => FefClassFeatures.Features(player).Select(f => f.Id).ToList();
            // The roll step writes newRace and the following step reads it. surges0 is taken
            // before a forced surge and compared one step later. start is recorded before entering
            // the vessel and compared two steps later.
            string newRace = null;
            int surges0 = 0;
            Vector3 start = player.transform.position;

            // --- patrons: Genie always an option, Undead only when the DM allows it ---
            yield return Step("v169 patrons: Genie and Undead in the table; Undead only when the DM offers it", () =>
            {
                var genie = SubclassDefs.Get("Genie");
                var undead = SubclassDefs.Get("Undead");
                E(genie != null && genie.ClassId == "Warlock" && undead != null && undead.ClassId == "Warlock", "patron defs missing");

                // With the setting off, ForClass must still list Genie but not Undead. CanChoose
                // must return a reason naming UndeadPatron, where null would mean the choice is
                // allowed.
                FefPatrons.UndeadPatron.Value = false;
                var off = SubclassDefs.ForClass("Warlock").Select(d => d.Id).ToList();
                E(off.Contains("Genie") && !off.Contains("Undead"), "UndeadPatron off: " + string.Join(",", off));
                // Level 3 is set so that CanChoose is judged for a Warlock who could otherwise
                // pick a patron.
                SetClass("Warlock", null, 3);
                string why = Subclass.CanChoose(player, undead);
                E(why != null && why.Contains("UndeadPatron"), "CanChoose with the patron off: " + why);

                // Once the setting is on, Undead must appear in the list and CanChoose must return
                // null.
                FefPatrons.UndeadPatron.Value = true;
                E(SubclassDefs.ForClass("Warlock").Any(d => d.Id == "Undead") && Subclass.CanChoose(player, undead) == null, "UndeadPatron on: not offered");

                // Checks the expanded spell lists: Thunderwave for Genie at 1, and False Life at 1
                // and Blindness/Deafness at 3 for Undead.
                E(Subclass.SpellUnlockLevelFor(genie, FairyAbility.Thunderwave) == 1
                    && Subclass.SpellUnlockLevelFor(undead, FairyAbility.FalseLife) == 1
                    && Subclass.SpellUnlockLevelFor(undead, FairyAbility.BlindnessDeafness) == 3, "expanded spells");
                Log("  warlock patrons: " + string.Join(", ", SubclassDefs.ForClass("Warlock").Select(d => d.Name)));
            }, 0.1f);

            // --- Reincarnate: level 9, new race only, and may need a freshly dead ally ---
            yield return Step("v169 Reincarnate: druid 9, a new allowed race, nothing spent without a target", () =>
            {
                // Levels 8 and 9 bracket the level at which Reincarnate must appear.
                SetClass("Druid", null, 8);
                E(!Features().Contains("Reincarnate"), "Reincarnate before level 9");
                SetClass("Druid", null, 9);
                E(Features().Contains("Reincarnate"), "no Reincarnate at druid 9");

                var races = FefHire.Races();
                // At least two allowed races are needed so that a roll can always differ from the
                // current one.
                E(races.Count >= 2, "fewer than two allowed races: " + races.Count);
                // Tries Human plus the first and last allowed race. Each gets 60 rolls, and every
                // roll must differ case-insensitively from the current race and be in the allowed
                // list.
                foreach (string current in new[] { "Human", races[0], races[races.Count - 1] })
                {
                    for (int i = 0; i < 60; i++)
                    {
                        string rolled = FefReincarnate.RollRace(current);
                        E(!rolled.Equals(current, StringComparison.OrdinalIgnoreCase), "rolled the same race " + rolled);
                        E(races.Contains(rolled), "rolled a race the DM doesn't allow: " + rolled);
                    }
                }

                // Coins and 5th-level slots are read before the use. A Use that returns false with
                // nobody to bring back must leave both counts exactly as they were.
                int coins = FenringTalk.CountCoins(player), slots = FifthEd.SlotsLeft(player, 5);
                E(!FefReincarnate.Use(player), "Reincarnate went off with nobody to bring back");
                E(FenringTalk.CountCoins(player) == coins && FifthEd.SlotsLeft(player, 5) == slots, "Reincarnate spent something without a target");
            }, 0.1f);
            yield return Step("v169 Reincarnate: the reborn player's game sets the rolled race", () =>
            {
                // Clears the race before rolling. The check step then treats a null race as Human.
                Race.Set(player, null);
                newRace = FefReincarnate.RollRace(null);
                // Sends a revive request for the player's own name and position with "Reincarnate"
                // and the rolled race. The next step reads the outcome.
                FefRevive.Send(new FefRevive.Fallen { Name = player.GetPlayerName(), Pos = player.transform.position },
                    "Reincarnate", player, newRace);
                Log("  rolled " + newRace);
            }, 2.5f);
            yield return Step("v169 Reincarnate: race changed, class and level kept", () =>
            {
                // A null race counts as "Human", matching the roll from a null current race. Class
                // Druid and level 9 must survive, and LastResult must mention "reincarnated".
                string now = Race.Get(player) ?? "Human";
                E(now.Equals(newRace, StringComparison.OrdinalIgnoreCase), "race is " + now + ", rolled " + newRace + " (" + FefRevive.LastResult + ")");
                E(PlayerClass.Get(player) == "Druid" && PlayerLevel.Level(player) == 9, "class or level changed");
                E(FefRevive.LastResult != null && FefRevive.LastResult.Contains("reincarnated"), "result: " + FefRevive.LastResult);
                // The original race goes back at once so later steps don't run with the rolled
                // one.
                Race.Set(player, race0);
            }, 0.1f);

            // --- Transmuter's Stone ---
            yield return Step("v169 Transmuter's Stone: benefits, one at a time, CON saves, resistance", () =>
            {
                // At level 6 a Transmutation wizard has the stone feature but not Shapechanger,
                // which the next step checks at 12. Speed must be exactly 0 before any stone
                // exists.
                FefTransmuter.StoneItem.Value = true;
                SetClass("Wizard", "Transmutation", 6);
                var f = Features();
                E(f.Contains("TransmutersStone") && !f.Contains("Shapechanger"), "features at 6: " + string.Join(",", f));
                E(FefTransmuter.SpeedBonus(player) == 0f, "speed without a stone");

                // OwnStone must return the same item MakeStone produced. Recheck runs before the
                // speed bonus is expected to read 0.10, within 0.001.
                ItemDrop.ItemData stone = FefTransmuter.MakeStone(player, "speed");
                E(stone != null && FefTransmuter.OwnStone(player) == stone, "no stone made");
                FefTransmuter.Recheck();
                E(Mathf.Abs(FefTransmuter.SpeedBonus(player) - 0.10f) < 0.001f, "speed benefit missing");

                FifthEd.Mod(player, Abil.CON);
                // UseStone shifts the benefit, which is stored as "con" under the item's
                // "fef_stone" custom-data key. After Recheck, a CON modifier of 2 with proficiency
                // 3 must give a save bonus of 5.
                E(FefTransmuter.UseStone(player) && FefTransmuter.OwnStone(player).m_customData["fef_stone"] == "con", "shift to CON");
                FefTransmuter.Recheck();
                E(FifthEd.SaveBonus(player, Abil.CON) == FifthEd.Mod(player, Abil.CON) + FifthEd.ProficiencyBonus(player),
                    "CON save proficiency missing: " + FifthEd.SaveBonus(player, Abil.CON));

                // a fire stone halves fire damage, and only fire
                FefTransmuter.OwnStone(player).m_customData["fef_stone"] = "fire";
                // The "fef_stone" value was edited directly above, so Recheck runs before Resist
                // reads it.
                FefTransmuter.Recheck();
                // Equal fire and frost damage isolate the resistance. Fire 20 must drop to 10
                // while frost stays at 20.
                var hit = new HitData();
                hit.m_damage.m_fire = 20; hit.m_damage.m_frost = 20;
                FefTransmuter.Resist(player, hit);
                E(Mathf.Abs(hit.m_damage.m_fire - 10) < 0.01f && Mathf.Abs(hit.m_damage.m_frost - 20) < 0.01f, "fire resistance: " + hit.m_damage.m_fire + "/" + hit.m_damage.m_frost);

                // a second one, a different shape: the first no longer counts
                ItemDrop.ItemData oldStone = stone.Clone();
                // The clone keeps a copy of the first stone. After a second MakeStone the pack
                // must hold exactly one stone, the copy must fail Valid, and the new darkvision
                // stone must pass.
                ItemDrop.ItemData second = FefTransmuter.MakeStone(player, "darkvision");
                E(second != null && inv.GetAllItems().Count(FefTransmuter.IsStone) == 1, "more than one stone in the pack");
                E(!FefTransmuter.Valid(oldStone) && FefTransmuter.Valid(second), "the older stone still works");
                // Tick applies the current stone's benefit, which is seen here as the Darkvision
                // buff.
                FefTransmuter.Tick(player);
                E(FefSpellData.BuffOn(player, FairyAbility.Darkvision), "darkvision benefit");
            }, 0.1f);

            // --- Shapechanger and Master Transmuter ---
            yield return Step("v169 Shapechanger and Master Transmuter", () =>
            {
                // At 12, Shapechanger must hold. MT_Major must be present exactly when MasterLevel
                // is 12 or lower, so the check holds for any MasterLevel value.
                SetClass("Wizard", "Transmutation", 12);
                E(FefTransmuter.ShapechangerHolds(player), "a level-12 transmuter can't hold a shape");
                var f = Features();
                E(f.Contains("Shapechanger") && f.Contains("MT_Major") == (FefTransmuter.MasterLevel <= 12), "features at 12: " + string.Join(",", f));

                // At MasterLevel all four Master Transmuter options must be listed alongside
                // Shapechanger.
                SetClass("Wizard", "Transmutation", FefTransmuter.MasterLevel);
                f = Features();
                E(f.Contains("Shapechanger") && f.Contains("MT_Major") && f.Contains("MT_Panacea") && f.Contains("MT_Life") && f.Contains("MT_Youth"),
                    "features at " + FefTransmuter.MasterLevel + ": " + string.Join(",", f));

                // The first shapechange leaves the Shapechanger resource at 0, and it must
                // recharge on a short rest.
                E(FefTransmuter.PayShapechange(player, "wolf") && FifthEd.ResourceLeft(player, "Shapechanger") == 0, "free Shapechanger use");
                E(FifthEd.Recharge(player, "Shapechanger") == FifthEd.RechargeOn.ShortRest, "Shapechanger isn't a short-rest use");

                // Restore Life with nobody to raise must return false and keep the stone. Major
                // then consumes it, and the pack must hold no stones afterward.
                E(!FefTransmuter.Master(player, "life") && FefTransmuter.OwnStone(player) != null, "Restore Life used the stone with nobody to raise");
                // MaxCast is read before Major so the expected value can be computed: a limit of 4
                // must become 20 while the major change is pending.
                int maxCast = FefMinorAlchemy.MaxCast(player);
                E(FefTransmuter.Master(player, "major"), "Major Transformation");
                E(FefTransmuter.OwnStone(player) == null && inv.GetAllItems().Count(FefTransmuter.IsStone) == 0, "the stone wasn't used up");
                E(FefMinorAlchemy.Major(player) && FefMinorAlchemy.MaxCast(player) == maxCast * 5, "Major Transformation not waiting: max " + FefMinorAlchemy.MaxCast(player));
                E(FefMinorAlchemy.CostText(player).Contains("permanent"), "cost text");

                // the next change is permanent: no revert clock on what it makes
                FefMinorAlchemy.Count(player, "Wood");
                FefMinorAlchemy.Count(player, "Stone");
                // Three Wood are added and all three become Stone. The count returned must be 3
                // and the pending flag must clear. No resulting Stone may carry the "fef_alch"
                // key, since that is where a revert clock would live.
                inv.AddItem("Wood", 3, 1, 0, 0L, "", false, false);
                int changed = FefMinorAlchemy.Apply(player, "Wood", "Stone", 3);
                E(changed == 3 && !FefMinorAlchemy.Major(player), "Major Transformation not used by the change: " + changed);
                E(!inv.GetAllItems().Any(it => it.m_shared.m_name == FefMinorAlchemy.Token("Stone") && it.m_customData.ContainsKey("fef_alch")), "a major change carries a revert clock");
                // Removes the three converted items so the test leaves nothing behind.
                inv.RemoveItem(FefMinorAlchemy.Token("Stone"), 3);

                // After the stone was used up by Major, Youth must be refused.
                E(!FefTransmuter.Master(player, "youth"), "Master Transmuter twice in a long rest / without a stone");
                // With the stone item off, LegacyAlwaysOn must give the 0.10 speed bonus with no
                // stone and hide the TransmutersStone feature. The setting is switched back on for
                // later steps.
                FefTransmuter.StoneItem.Value = false;
                E(FefTransmuter.LegacyAlwaysOn(player) && Mathf.Abs(FefTransmuter.SpeedBonus(player) - 0.10f) < 0.001f
                    && !Features().Contains("TransmutersStone"), "the old always-on version");
                FefTransmuter.StoneItem.Value = true;
            }, 0.1f);

            // --- Wild Magic Surge ---
            yield return Step("v169 Wild Magic Surge: the d100 table, a heal, a slot back", () =>
            {
                // Each d100 value from 1 to 100 must fall on exactly one row, which rules out both
                // gaps and overlaps between the Lo..Hi ranges.
                for (int n = 1; n <= 100; n++)
                    E(FefWildSurge.Table.Count(r => n >= r.Lo && n <= r.Hi) == 1, "d100 = " + n + " is on " + FefWildSurge.Table.Count(r => n >= r.Lo && n <= r.Hi) + " rows");
                E(FefWildSurge.Table.Length >= 20, "only " + FefWildSurge.Table.Length + " rows");

                SetClass("Sorcerer", "ChaosSorcery", 5);
                // Health is set to 40% of max but at least 1; for example, max 200 gives 80. This
                // leaves room for the heal row at 13 to raise it.
                player.SetHealth(Mathf.Max(1f, player.GetMaxHealth() * 0.4f));
                float before = player.GetHealth();
                FefWildSurge.Surge(player, 13);
                E(player.GetHealth() > before && FefWildSurge.LastRoll == 13, "heal row: " + before + " -> " + player.GetHealth());

                // Runs only in slots mode. One 1st-level slot is spent, and row 57 must bring the
                // count back to its value before the spend.
                if (FifthEd.SlotsMode)
                {
                    int slots = FifthEd.SlotsLeft(player, 1);
                    E(FifthEd.TrySpendSlot(player, 1, out _), "no 1st-level slot to spend");
                    FefWildSurge.Surge(player, 57);
                    E(FifthEd.SlotsLeft(player, 1) == slots, "slot row didn't give the slot back");
                }
                Log("  rows: " + FefWildSurge.Table.Length + "; 13 = " + FefWildSurge.RowFor(13).Text + "; 57 = " + FefWildSurge.RowFor(57).Text);
            }, 0.1f);

            yield return Step("v169 Tides of Chaos: advantage once, then the next leveled spell surges", () =>
            {
                // Rule "5e" is set first, because the Tides and surge checks depend on it.
                FefWildSurge.Rule.Value = "5e";
                SetClass("Sorcerer", "ChaosSorcery", 5);
                var f = Features();
                E(f.Contains("TidesOfChaos") && FifthEd.ResourceMax(player, "TidesOfChaos") == 1, "no Tides of Chaos");
                E(FefWildSurge.UseTides(player) && FefWildSurge.TidesSpent(player), "Tides not spent");

                // Two calls with fresh false flags check single use. The first must set advantage,
                // and the second must leave it false.
                bool first = false; FefClassFeatures.AdvantageExtra(player, player, new HitData(), ref first, null);
                bool second = false; FefClassFeatures.AdvantageExtra(player, player, new HitData(), ref second, null);
                E(first && !second, "Tides advantage: first " + first + ", second " + second);

                // surges0 and a forced roll of 13 make the surge predictable. After a leveled
                // spell, Tides must be available again at once, and the surge itself is checked in
                // the next step.
                surges0 = FefWildSurge.Surges;
                FefWildSurge.TestRoll = 13;
                FefWildSurge.AfterSpell(player, FairyAbility.MagicMissile);

                E(!FefWildSurge.TidesSpent(player), "Tides didn't come back");
            }, 1.5f);
            yield return Step("v169 Tides of Chaos: the surge landed", () =>
            {
                // TestRoll is set back to 0, the same value the restore step writes. The surge
                // counter must have risen by exactly one, with the last roll at 13.
                FefWildSurge.TestRoll = 0;
                E(FefWildSurge.Surges == surges0 + 1 && FefWildSurge.LastRoll == 13, "surges " + surges0 + " -> " + FefWildSurge.Surges + ", last roll " + FefWildSurge.LastRoll);

                // With the rule "Off", forty spells and a Tick must add no surges. The saved rule
                // is then put back.
                FefWildSurge.Rule.Value = "Off";
                int n = FefWildSurge.Surges;
                for (int i = 0; i < 40; i++) FefWildSurge.AfterSpell(player, FairyAbility.MagicMissile);
                FefWildSurge.Tick();
                E(FefWildSurge.Surges == n, "surged with the rule off");
                FefWildSurge.Rule.Value = rule0;
            }, 1.5f);

            // --- Genie's Vessel ---
            yield return Step("v169 Genie's Vessel: the bottle, the room, invitations", () =>
            {
                SetClass("Warlock", "Genie", 10);
                // Existing vessels are removed first so that GiveVessel starts from none. ToList
                // copies the matches before RemoveItem changes the inventory.
                foreach (var bottle in inv.GetAllItems().Where(FefGenieVessel.IsVessel).ToList()) inv.RemoveItem(bottle);
                var f = Features();
                E(f.Contains("GeniesVessel") && f.Contains("BottledRespite"), "genie features: " + string.Join(",", f));

                // Once the vessel is carried, GeniesVessel must drop out of the feature list.
                E(FefGenieVessel.GiveVessel(player) && FefGenieVessel.Carries(player) && !Features().Contains("GeniesVessel"), "no vessel given");

                // the room's anchor: the same every time, high above the world
                long id = player.GetPlayerID();
                // The anchor must be the same on every call for one id. It must lie within 9000
                // horizontally of the origin and above a height of 4000.
                Vector3 anchor = FefGenieVessel.AnchorFor(id);
                E(anchor == FefGenieVessel.AnchorFor(id) && new Vector2(anchor.x, anchor.z).magnitude < 9000f && anchor.y > 4000f, "anchor " + anchor);

                // The room shell needs at least six box colliders. A ray cast from 1 unit above
                // Entry, 3 long on the solid mask, must hit a floor no lower than 0.6 below the
                // anchor.
                FefGenieVessel.Room room = FefGenieVessel.Ensure(id);
                E(room.Root != null && room.Root.GetComponentsInChildren<BoxCollider>().Length >= 6, "room shell");
                E(Physics.Raycast(room.Entry + Vector3.up, Vector3.down, out RaycastHit floor, 3f, ZoneSystem.instance.m_solidRayMask) && floor.point.y > anchor.y - 0.6f, "no floor under the entry");
                Log("  room at " + anchor.ToString("0") + ", " + room.Root.GetComponentsInChildren<Renderer>().Length + " renderers; floor at " + floor.point.y.ToString("0.00"));

                // Guests are cleared, then five are invited. The sixth invite must be refused with
                // a reply containing "five", leaving the count at 5.
                CD.Set(player, "fef_vessel_guests", null);
                for (int i = 0; i < 5; i++) FefGenieVessel.Invite(player, "Guest" + i);
                E(FefGenieVessel.Invite(player, "Guest5").Contains("five") && FefGenieVessel.Guests(player).Count == 5, "more than five guests");
                // "guest2" in lower case must remove "Guest2", so name matching here is
                // case-insensitive.
                E(FefGenieVessel.Uninvite(player, "guest2").Contains("no longer") && FefGenieVessel.Guests(player).Count == 4, "uninvite");

                // start is taken just before Enter. The inside flag and return point must be set
                // immediately, and the position is checked in the next step.
                start = player.transform.position;
                FefGenieVessel.Enter(player, id);
                E(FefGenieVessel.InVessel(player) && FefGenieVessel.ReturnPoint(player) != null, "not marked as inside");
            }, 12f);
            yield return Step("v169 Genie's Vessel: inside the room, then back out", () =>
            {
                long id = player.GetPlayerID();
                Vector3 anchor = FefGenieVessel.AnchorFor(id);
                // The offset from the anchor must be under 5 horizontally and between -0.5 and 4
                // vertically. The message includes whether a teleport is still in progress.
                Vector3 delta = player.transform.position - anchor;

                E(new Vector2(delta.x, delta.z).magnitude < 5 && delta.y > -0.5f && delta.y < 4,
                    "not in the room: " + delta.ToString("0.0") + " (teleporting " + player.IsTeleporting() + ")");

                // Leaving with tellGuests set must clear the inside flag. The return position is
                // checked in the following step.
                FefGenieVessel.Leave(player, tellGuests: true);
                E(!FefGenieVessel.InVessel(player), "still marked inside");
            }, 12f);
            yield return Step("v169 Genie's Vessel: back where we stepped in", () =>
            {
                // The player must arrive within 3 of start. The vessel is then removed from the
                // pack.
                E(Vector3.Distance(player.transform.position, start) < 3, "came back " + Vector3.Distance(player.transform.position, start).ToString("0.0") + " m away");

                foreach (var bottle in inv.GetAllItems().Where(FefGenieVessel.IsVessel).ToList()) inv.RemoveItem(bottle);
            }, 0.1f);

            // --- the undead patron ---
            yield return Step("v169 Undead: Form of Dread and Necrotic Husk", () =>
            {
                FefPatrons.UndeadPatron.Value = true;
                SetClass("Warlock", "Undead", 10);
                // Form of Dread uses must equal the proficiency bonus at level 10.
                E(FifthEd.ResourceMax(player, "FormOfDread") == FifthEd.ProficiencyBonus(10) && Features().Contains("FormOfDread"), "Form of Dread uses");

                float max0 = player.GetMaxHealth();
                // Dread must be active with extra health. Applying Frightened while in Dread must
                // both fail and leave the condition absent.
                E(FefPatrons.UseDread(player) && FefPatrons.InDread(player) && FefPatrons.DreadHealth(player) > 0, "Form of Dread");
                Log("  dread health +" + FefPatrons.DreadHealth(player) + ", max health " + max0.ToString("0") + " -> " + player.GetMaxHealth().ToString("0"));
                E(!FefCond.Apply(player, Cond.Frightened, 5f) && !FefCond.Has(player, Cond.Frightened), "frightened in Form of Dread");

                var hit = new HitData();
                // Plain 20 damage passed through VictimHit must come out at 10.
                hit.m_damage.m_damage = 20;
                FefPatrons.VictimHit(player, hit);
                E(Mathf.Abs(hit.m_damage.m_damage - 10) < 0.01f, "necrotic resistance");

                // The first Husk must leave health at 1, and a second must be refused. A full heal
                // and buff removal follow so the next steps run at full health.
                E(FefPatrons.TryHusk(player) && Mathf.Abs(player.GetHealth() - 1) < 0.01f, "Necrotic Husk");
                E(!FefPatrons.TryHusk(player), "Necrotic Husk twice");

                player.Heal(player.GetMaxHealth(), false);
                FefBuffs.Remove(player, "FormOfDread");
            }, 0.1f);

            // --- class animations ---
            yield return Step("v169 class ability animations: roar, kneel, smite", () =>
            {
                // A roar sound must exist before Roar is called. Each animation records a name in
                // Last: roar and kneel are matched by prefix and smite exactly.
                E(FefClassAnims.RoarSound() != null, "no creature roar found");
                FefClassAnims.Roar(player);
                E(FefClassAnims.Last != null && FefClassAnims.Last.StartsWith("roar"), "roar: " + FefClassAnims.Last);
                FefClassAnims.Kneel(player, player);
                E(FefClassAnims.Last != null && FefClassAnims.Last.StartsWith("kneel"), "kneel: " + FefClassAnims.Last);
                FefClassAnims.SmiteGlow(player, player);
                E(FefClassAnims.Last == "smite", "smite: " + FefClassAnims.Last);
                Log("  roar sound from " + FefClassAnims.RoarSource);
            }, 2f);

            yield return Step("v169 restore the character", () =>
            {
                // The forced roll and all three config settings go back first, then stones and
                // vessels are removed from the pack.
                FefWildSurge.TestRoll = 0;
                FefWildSurge.Rule.Value = rule0;
                FefPatrons.UndeadPatron.Value = undead0;
                FefTransmuter.StoneItem.Value = stone0;
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(x => FefTransmuter.IsStone(x) || FefGenieVessel.IsVessel(x)).ToList()) inv.RemoveItem(it);
                // Leave runs before the saved keys are written, so the saved "fef_vessel_in" and
                // "fef_vessel_ret" values overwrite whatever Leave set.
                if (FefGenieVessel.InVessel(player)) FefGenieVessel.Leave(player, tellGuests: false);
                foreach (var kv in saved) CD.Set(player, kv.Key, kv.Value);
                // Class, subclass, race, level bonus and the "fef_5e" value are restored. The two
                // test buffs are removed, and Recheck runs before the final full heal.
                PlayerClass.Set(player, cls0); Subclass.Set(player, sub0); Race.Set(player, race0);
                PlayerLevel.SetBonus(player, bonus0);
                CD.Set(player, "fef_5e", state0);
                FefBuffs.Remove(player, "FormOfDread");
                FefBuffs.Remove(player, "TidesOfChaos");
                FefTransmuter.Recheck();
                player.Heal(player.GetMaxHealth(), false);
            }, 0.1f);
        }
    }
}
