/*
 * Runs an in-game self-test as a coroutine, with a scope string choosing what to run. "all" runs
 * every stage guarded by doAll, while other scopes pick one stage or hand off to a numbered
 * runner, and a few names reach several runners. Before any stage it snapshots the character's
 * race, class, subclass, owned feats, boss credits and god mode, then turns god mode on and grants
 * boss credits. Every check goes through the shared Session via the local Step, and that same Step
 * and Log are given to each runner, so all results land in one tally and one failure list. Objects
 * that must outlive one step, such as the dummy, parked stacks and spawned creatures, live in
 * locals captured by the step lambdas; at the end the snapshot is written back, parked stacks are
 * returned and a summary is logged and printed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Console-driven self-test: every stage runs as a timed step, logs pass/fail, and the character is restored at the end.
    public static partial class FairySelfTest
    {
        /// <summary>
        /// Resumes across frames: each yield return of a step lets that step's wait pass, so a full
        /// run spans many seconds. Scope names are matched by exact, case-sensitive equality. An
        /// unknown scope runs no stage but still snapshots, grants credits, restores and prints a
        /// summary of 0 passed and 0 failed.
        /// </summary>
        public static IEnumerator Run(Player player, string scope)
        {
            // A second start while one is running ends at once, without a log line, and leaves the
            // running test as it is.
            if (Running)
            {
                yield break;
            }
            // Both round-trip scopes are handed over before Running is set and before any
            // snapshot, so this method adds no god mode, no restore and no summary for them;
            // whatever FefRoundTripTest.Run does is all that happens.
            if (scope == "roundtrip139" || scope == "rtcheck")
            {
                yield return FefRoundTripTest.Run(player, scope);
                yield break;
            }

            // Set here and cleared only near the very end, after the restore; both the clearing
            // and the removal of the log handler happen only if the coroutine runs through to its
            // last lines.
            Running = true;
            // Unity log messages that arrive during the run are collected through OnUnityLog. The
            // list is emptied first so entries from an earlier run do not carry over, and the
            // handler is removed again just before the summary.
            _unityErrors.Clear();
            Application.logMessageReceived += OnUnityLog;
            // Step is the built runner's Session.Step: it counts each step into pass or fail and
            // lists each failure, for the summary.
            List<string> failures = new List<string>();
            // The session holds the player and the shared failures list; its pass and fail
            // counters are what the summary line reports at the end.
            var session = new Session { player = player, failures = failures };
            // A local wrapper so the stages here call Step(name, action, wait) directly and the
            // numbered runners get the very same delegate, keeping all of their results in this
            // one session.
            IEnumerator Step(string name, Action action, float wait) => session.Step(name, action, wait);
            // Identity is snapshotted before any stage changes it; the final restore writes race,
            // class and stored subclass back without checking whether a stage touched them.
            string raceBefore = Race.Get(player);
            string classBefore = PlayerClass.Get(player);
            string subBefore = Subclass.GetStored(player);
            // The starting feats are recorded as the set the character owns. With no
            // FairyFeatState the list stays empty and both the feat stage and the feat restore are
            // skipped.
            FairyFeatState feats = player.GetComponent<FairyFeatState>();
            List<FairyFeat> featsBefore = new List<FairyFeat>();
            if (feats != null)
            {
                foreach (FairyFeat f in Enum.GetValues(typeof(FairyFeat)))
                {
                    if (feats.Owns(f))
                    {
                        featsBefore.Add(f);
                    }
                }
            }
            // Boss credits already held are remembered, so the restore revokes only credits the
            // character did not have at the start.
            List<BossKey> bossBefore = new List<BossKey>();
            foreach (BossLevelTable.Entry e in BossLevelTable.All)
            {
                if (BossCredit.Has(player, e.Key))
                {
                    bossBefore.Add(e.Key);
                }
            }
            // God mode stays on for the whole run and is set back to this earlier value in the
            // restore.
            bool godBefore = player.InGodMode();
            player.SetGodMode(true);
            // Grants credit for every Boss-kind entry except Kall; entries of other kinds and Kall
            // are not touched here. Any of these the character lacked before is revoked again at
            // the end.
            foreach (BossLevelTable.Entry e in BossLevelTable.All)
            {
                if (e.Kind == BossKind.Boss && e.Key != BossKey.Kall)
                {
                    BossCredit.Grant(player, e.Key);
                }
            }

            // Lines is emptied, so the log of this run replaces the previous one; it opens with
            // the scope, the current level and a description of the starting state.
            Lines.Clear();
            Log("start scope=" + scope + " level=" + PlayerLevel.Level(player));
            Log("  " + DescribeState(player));

            // A character that starts in water, inside a realm or high in the air is moved onto the home field first.
            if (player.IsSwimming() || player.InWater() || FefRealm.InstanceAt(player.transform.position) != null || player.transform.position.y > 400f)
            {
                // Inside a realm the test first sends the realm leave command and waits 12
                // seconds; an exception from that command is swallowed so the move to the home
                // field still happens.
                if (FefRealm.InstanceAt(player.transform.position) != null)
                {
                    try { FefAdmin.RunForTest("realm leave"); } catch { }
                    yield return new WaitForSeconds(12f);
                }
                // A fixed spot on the home field. Its height is the ground height there plus 0.3,
                // so ground at 31.2 gives y 31.5 and the character lands just above the surface;
                // the 6 second wait passes before the first stage starts.
                Vector3 home = new Vector3(-21f, 0f, -8.5f);
                home.y = ZoneSystem.instance.GetGroundHeight(home) + 0.3f;
                player.TeleportTo(home, Quaternion.identity, true);
                Log("  moved to the home field " + home.ToString("0.0") + " (started in water / in a place / in the air)");
                yield return new WaitForSeconds(6f);
            }

            // Stages guarded by doAll run for "all". Stages that test only their own scope name,
            // such as downview, looks, photo, photo112 and most numbered runners, never run under
            // "all".
            bool doAll = scope == "all";
            // Receives inventory stacks moved aside by MakeRoom and ItemsMakeRoom. Nothing here
            // takes them back out; the restore puts them into the inventory and drops any that no
            // longer fit.
            List<ItemDrop.ItemData> parked = new List<ItemDrop.ItemData>();
            // Target for damaging spells. In this method it is assigned only through the placer
            // handed to the v120 runner further down, and the restore destroys it if it is still
            // alive.
            Character dummy = null;
            // Spells that actually hurt something; every other spell only has to run.
            HashSet<FairyAbility> damaging = new HashSet<FairyAbility>
            {
                FairyAbility.FireBolt, FairyAbility.RayOfFrost, FairyAbility.PoisonSpray, FairyAbility.EldritchBlast,
                FairyAbility.BrambleLash, FairyAbility.SacredFlame, FairyAbility.ChillTouch, FairyAbility.RimeTouch,
                FairyAbility.DeathKnell, FairyAbility.RadiantBurst, FairyAbility.ProduceFlame, FairyAbility.AcidSplash,
                FairyAbility.MagicMissile, FairyAbility.BurningHands, FairyAbility.Thunderwave, FairyAbility.GuidingBolt,
                FairyAbility.IceKnife, FairyAbility.ScorchingRay, FairyAbility.Shatter, FairyAbility.Fireball,
                FairyAbility.LightningBolt, FairyAbility.IceStorm, FairyAbility.ConeOfCold, FairyAbility.FlameStrike,
                FairyAbility.ChainLightning, FairyAbility.Sunbeam, FairyAbility.ShockingGrasp, FairyAbility.WildClaws,
            };

            // Counts damaging spells whose cast left the dummy's health unchanged; both the count
            // and the spell names go into the summary line.
            int noEffect = 0;
            List<string> noEffectNames = new List<string>();

            // Every race and its ability.
            if (doAll || scope == "races")
            {
                // Fairy is tried first, then every id from RaceDefs in that list's own order.
                List<string> raceIds = new List<string> { "Fairy" };
                raceIds.AddRange(RaceDefs.All.Select(r => r.Id));
                // Without a FairyRaceAbilityState only the race switch is tested for each race;
                // the ability presses are skipped.
                FairyRaceAbilityState ras = player.GetComponent<FairyRaceAbilityState>();
                foreach (string id in raceIds)
                {
                    string ridCap = id;
                    // The race is switched through the console command, for example "race
                    // Duergar", with half a second before the next step.
                    yield return Step("race set " + ridCap, () => FefAdmin.RunForTest("race " + ridCap), 0.5f);
                    if (ras != null)
                    {
                        string rid = id;
                        // Presses the race ability once. Shellfolk and Duergar get a second press
                        // so their ability is switched off before the next race is set.
                        yield return Step("race ability " + rid, () => ras.RequestToggle(), 1.5f);
                        if (rid == "Shellfolk" || rid == "Duergar")
                        {
                            yield return Step("race ability " + rid + " (toggle off)", () => ras.RequestToggle(), 0.5f);
                        }
                    }
                    // The four Fairy-only commands run only while the Fairy race is set and the
                    // character has FairyTraits; enlarge is sent twice, once on and once off, so
                    // the next race starts at normal size.
                    if (id == "Fairy")
                    {
                        FairyTraits ft = player.GetComponent<FairyTraits>();
                        if (ft != null)
                        {
                            yield return Step("fairy Druidcraft", () => { FefAdmin.RunForTest("druidcraft"); }, 1f);
                            yield return Step("fairy Faerie Fire", () => { FefAdmin.RunForTest("faeriefire"); }, 1f);
                            yield return Step("fairy Enlarge (H)", () => { FefAdmin.RunForTest("enlarge"); }, 1f);
                            yield return Step("fairy Enlarge off (H)", () => { FefAdmin.RunForTest("enlarge"); }, 1f);
                        }
                    }
                }
                // The bare "race" command ends the stage; the starting race itself is only written
                // back by the final restore.
                yield return Step("race clear", () => FefAdmin.RunForTest("race"), 0.5f);
            }

            // Every class as primary and as secondary.
            if (doAll || scope == "classes")
            {
                // With no FairyClassState only the class switch is tested for each class.
                FairyClassState classState = player.GetComponent<FairyClassState>();
                foreach (ClassDef cc in ClassDefs.All)
                {
                    string cid = cc.Id;
                    // The Wizard class is set with the "wizard" command; every other class uses
                    // "class" followed by its id, for example "class Druid".
                    string attempt = cid == "Wizard" ? "wizard" : "class " + cid;
                    yield return Step("class set " + cid, () => FefAdmin.RunForTest(attempt), 0.5f);
                    if (classState == null)
                    {
                        continue;
                    }
                    // The bare "class" command runs the primary class action; Druid gets an extra
                    // step that sends "class close" before the secondary is tried.
                    yield return Step("class primary " + cid, () => { FefAdmin.RunForTest("class"); }, 1.5f);
                    if (cid == "Druid")
                    {
                        yield return Step("class primary " + cid + " (close picker)", () => { FefAdmin.RunForTest("class close"); }, 0.5f);
                    }
                    // SetSecondaryClass puts the same class in the secondary slot, each step given
                    // 1.5 seconds.
                    yield return Step("class secondary " + cid, () => SetSecondaryClass(player, classState, cid), 1.5f);
                    // Barbarian, Fighter and Monk run the primary again to switch it off, and
                    // Barbarian and Paladin also clear the secondary, so a Barbarian gets both
                    // extra steps.
                    if (cid == "Barbarian" || cid == "Fighter" || cid == "Monk")
                    {
                        yield return Step("class primary " + cid + " (toggle off)", () => { FefAdmin.RunForTest("class"); }, 0.5f);
                    }
                    if (cid == "Barbarian" || cid == "Paladin")
                    {
                        yield return Step("class secondary " + cid + " (toggle off)", () => ClearSecondaryClass(player, classState), 0.5f);
                    }
                }
            }

            // Every single spell.
            if (doAll || scope == "spells")
            {
                FairyTraits tr = player.GetComponent<FairyTraits>();
                // The class is set to Wizard directly, outside any step, so this change is neither
                // counted nor checked; the restore sets the starting class back.
                PlayerClass.Set(player, "Wizard");
                // Without FairyTraits no spell is cast, but the summons dismissal and the
                // SpellAccess table check below still run.
                if (tr != null)
                {
                    foreach (FairySpellDef sd in FairySpellDefs.All)
                    {
                        FairyAbility sid = sd.Id;
                        // A spell that has an entry in FefSpellData is skipped in this loop; only
                        // spells without one are cast here.
                        if (FefSpellData.TryGet(sid, out FefSpell sdef))
                        {
                            continue;
                        }
                        // Each cast starts after RefreshPlayer and with 1000 eitr added, so the
                        // cost of one spell does not keep the next from casting.
                        RefreshPlayer(player);
                        player.AddEitr(1000f);
                        // For a damaging spell with a dummy present, the dummy is put straight
                        // ahead of the character.
                        if (damaging.Contains(sid) && dummy != null)
                        {
                            Vector3 forward = Forward(player);
                            Rigidbody body = dummy.GetComponent<Rigidbody>();
                            // ShockingGrasp, WildClaws and RadiantBurst put the dummy 2.5 units
                            // ahead, every other spell 4.5. With forward (0,0,1) and the character
                            // at (10,5,10), FireBolt puts it at (10,5,14.5).
                            float distance = sid == FairyAbility.ShockingGrasp || sid == FairyAbility.WildClaws || sid == FairyAbility.RadiantBurst ? 2.5f : 4.5f;
                            Vector3 at = player.transform.position + forward * distance;
                            // A kinematic body is not moved by forces, so it stays where it is
                            // placed; the transform is set as well, and SyncTransforms makes the
                            // new spot visible to physics queries before the cast.
                            if (body != null)
                            {
                                body.isKinematic = true;
                                body.position = at;
                            }
                            dummy.transform.position = at;
                            Physics.SyncTransforms();
                            dummy.m_faction = Character.Faction.ForestMonsters;
                        }
                        // Baseline health for the damage check; it is 0 when there is no dummy.
                        float h0 = dummy != null ? dummy.GetHealth() : 0f;
                        // The spell is cast through the console command, for example "spell
                        // FireBolt", with 1.5 seconds for it to land.
                        yield return Step("spell " + sid, () => FefAdmin.RunForTest("spell " + sid), 1.5f);
                        // If the dummy has not lost health yet, another 2.5 seconds pass before
                        // the final reading, leaving room for effects that arrive later.
                        if (damaging.Contains(sid) && dummy != null && dummy.GetHealth() >= h0 - 0.01f)
                        {
                            yield return new WaitForSeconds(2.5f);
                        }
                        // A cast counts as a hit when the dummy died or lost more than 0.01
                        // health: h0 100 with h1 99.995 is no effect, h1 99.9 is a hit.
                        if (damaging.Contains(sid))
                        {
                            float h1 = dummy != null ? dummy.GetHealth() : 0f;
                            if (dummy != null && !dummy.IsDead() && h1 >= h0 - 0.01f)
                            {
                                noEffect++;
                                noEffectNames.Add(sid.ToString());
                                Log("NOEFFECT spell " + sid + " - the dummy in front of you took no damage");
                            }
                            else
                            {
                                // With no dummy, h0 and h1 are both 0, so this branch is taken and
                                // logs a damage of 0.
                                Log("  dealt " + (h0 - h1).ToString("0.#") + " damage: " + sid);
                            }
                        }
                        // toggles off
                        if (sid == FairyAbility.Prestidigitation || sid == FairyAbility.MinorIllusion || sid == FairyAbility.EnlargeReduce)
                        {
                            // These three spells are cast a second time with the same command so
                            // they are not still running when the next spell is cast.
                            yield return Step("spell " + sid + " (toggle off)", () => FefAdmin.RunForTest("spell " + sid), 0.5f);
                        }
                    }
                }
                // Runs once after the loop, so summons left by any of the spells are dismissed in
                // one step before the access table check.
                yield return Step("spells: dismiss summons", () => FefAdmin.RunForTest("dismiss"), 0.5f);
                // SpellAccessTableCheck is passed as a method group and gets 0.2 seconds.
                yield return Step("SpellAccess table", SpellAccessTableCheck, 0.2f);
            }

            // Every single subclass.
            if (doAll || scope == "subclasses")
            {
                // Either component may be missing; without FairyClassState each subclass gets only
                // the set, active and hooks steps, plus the final clear.
                FairyClassState csc = player.GetComponent<FairyClassState>();
                FairyTraits trc = player.GetComponent<FairyTraits>();
                foreach (SubclassDef sd in SubclassDefs.All)
                {
                    string sid = sd.Id;
                    // Each subclass is set by console command, then CheckSubclassActive confirms
                    // it for that definition.
                    yield return Step("subclass set " + sid, () => FefAdmin.RunForTest("subclass " + sid), 0.2f);
                    yield return Step("subclass active " + sid, () => CheckSubclassActive(player, sd), 0.1f);
                    if (csc != null)
                    {
                        // The bare "subclass" command runs the primary subclass action; subclasses
                        // of Druid get an extra step that closes the picker.
                        yield return Step("subclass " + sid + " primary", () => FefAdmin.RunForTest("subclass"), 0.8f);
                        if (sd.ClassId == "Druid")
                        {
                            yield return Step("subclass " + sid + " close picker", () => FefAdmin.RunForTest("subclass close"), 0.3f);
                        }
                        // SetSecondarySubclass tries the same definition in the secondary slot.
                        yield return Step("subclass " + sid + " secondary", () => SetSecondarySubclass(player, csc, sd), 0.8f);
                    }
                    // Hooks run for every subclass even without class state; RunSubclassHooks
                    // receives csc and trc as they are, which may be null.
                    yield return Step("subclass " + sid + " hooks", () => RunSubclassHooks(player, csc, trc), 0.8f);
                    // Same toggle-off rule as the class stage, but keyed on the subclass's parent
                    // class, so a Barbarian subclass gets both toggle-off steps.
                    if (csc != null && (sd.ClassId == "Barbarian" || sd.ClassId == "Fighter" || sd.ClassId == "Monk"))
                    {
                        yield return Step("subclass " + sid + " toggle off", () => ToggleSubclassOff(player, csc, sd), 0.2f);
                    }
                    if (csc != null && (sd.ClassId == "Barbarian" || sd.ClassId == "Paladin"))
                    {
                        yield return Step("subclass " + sid + " toggle off 2", () => FefAdmin.RunForTest("subclass"), 0.2f);
                    }
                }
                // The bare subclass command ends the stage; the stored subclass is written back by
                // the final restore.
                yield return Step("subclass clear", () => FefAdmin.RunForTest("subclass"), 0.1f);
            }

            // Every feat on, then every feat off again.
            if (doAll || scope == "feats")
            {
                // Every feat is switched on one by one, then every feat off, so after this stage
                // all feats stay off until the restore sets each one back to its starting state.
                if (feats != null)
                {
                    foreach (FairyFeat f in Enum.GetValues(typeof(FairyFeat)))
                    {
                        FairyFeat fCap = f;
                        yield return Step("feat on " + fCap.ToString(),
                            () => { feats.SetActive(fCap, true); }, 0.3f);
                    }
                    foreach (FairyFeat f in Enum.GetValues(typeof(FairyFeat)))
                    {
                        FairyFeat fCap = f;
                        yield return Step("feat off " + fCap.ToString(),
                            () => { feats.SetActive(fCap, false); }, 0.1f);
                    }
                    // RefreshPlayer runs after the toggling; the Observant checks then run in
                    // order: place pins, rescan keeping at most five, switch off, confirm the pins
                    // are gone.
                    RefreshPlayer(player);
                    yield return Step("observant pins nearby (1-5)", () => FefAdmin.RunForTest("observant"), 1.5f);
                    yield return Step("observant rescan keeps <= 5 pins", () => ObservantRescan(player), 0.2f);
                    yield return Step("observant off clears pins", () => ObservantOff(player), 0.3f);
                    yield return Step("observant pins gone", () => ObservantPinsGone(player), 0.1f);
                }
                // ControllerBinding.SelfTest runs for the feats scope even when the character has
                // no FairyFeatState.
                yield return Step("controller binding parse", () => ControllerBinding.SelfTest(), 0.1f);
            }

            // The 1.7 stat effects, states and feats have to apply and come off without residue.
            if (doAll || scope == "v107")
            {
                // traits107 may be null; it is handed as is to every step in this stage that takes
                // it.
                FairyTraits traits107 = player.GetComponent<FairyTraits>();
                // Registration of status effects, items and locations is checked first, before
                // anything is used.
                yield return Step("v107 status effects registered", () => CheckStatusEffectsRegistered(), 0.1f);
                yield return Step("v107 items registered", () => CheckItemsRegistered(), 0.1f);
                yield return Step("v107 locations registered", () => CheckLocationsRegistered(), 0.1f);
                // Hand flame is lit in one step and put out in the next, with 0.6 seconds between
                // them.
                yield return Step("v107 hand flame", () => HandFlame(player), 0.6f);
                yield return Step("v107 hand flame out", () => HandFlameOut(player), 0.4f);
                // The earlier fef_ws_seen value, or null when the key is absent, is handed to
                // WildShapeUnlocks to compare against.
                string wsBefore = player.m_customData.TryGetValue("fef_ws_seen", out string wsSeen) ? wsSeen : null;
                yield return Step("v107 wild shape unlocks", () => WildShapeUnlocks(player, traits107, wsBefore), 0.1f);
                yield return Step("v107 journal + titles", () => JournalAndTitles(player), 0.1f);

                // Background, deities, alignment, multiclass, beginner mode and bounties are each
                // saved just before their steps and written back right after them, outside any
                // step, so those restores are not counted as steps.
                string bgBefore = FairyBackgrounds.Get(player);
                foreach (FairyBackgrounds.Def b in FairyBackgrounds.All)
                {
                    yield return Step("v107 background " + b.Id, () => TryBackground(player, b), 0.1f);
                }
                // Written back once after trying every background, not after each one.
                FairyBackgrounds.Set(player, bgBefore);

                var deitiesBefore = FairyDeities.Get(player);
                string depBefore = FefAlignment.Get(player);
                // Alignment is set to "U" with the true flag while the deities are tried.
                FefAlignment.Set(player, "U", true);
                foreach (FairyDeities.Def dd in FairyDeities.All)
                {
                    yield return Step("v107 deity " + dd.Id, () => TryDeity(player, dd), 0.2f);
                }
                FairyDeities.Set(player, deitiesBefore);
                // Afterwards the earlier alignment is written back only when HasChosen is true or
                // the earlier value was not "U"; otherwise the alignment stays as the deity steps
                // left it.
                if (FefAlignment.HasChosen(player) || depBefore != "U")
                {
                    FefAlignment.Set(player, depBefore, true);
                }

                // CD_Get reads the raw fef_multiclass entry before the step, and
                // FairyMulticlass.Set writes that value back afterwards.
                string multiclassBefore = CD_Get(player, "fef_multiclass");
                yield return Step("v107 multiclass spells", () => MulticlassSpells(player), 0.1f);
                FairyMulticlass.Set(player, multiclassBefore);
                // Beginner mode is saved as a bool and set back to it right after its step.
                bool beginnerBefore = FairyBeginnerMode.On(player);
                yield return Step("v107 beginner mode", () => BeginnerMode(player, traits107), 0.1f);
                FairyBeginnerMode.Set(player, beginnerBefore);
                // Bounties are restored at the raw custom-data level: if the key did not exist
                // before it is removed, otherwise the old string is put back.
                string bountiesBefore = CD_Get(player, "fef_bounties");
                yield return Step("v107 bounties", () => Bounties(player), 0.1f);
                if (bountiesBefore == null)
                {
                    player.m_customData.Remove("fef_bounties");
                }
                else
                {
                    player.m_customData["fef_bounties"] = bountiesBefore;
                }
                // Dice takes no player and only checks the dice functions.
                yield return Step("v107 dice", () => Dice(), 0.1f);
                // MakeRoom adds stacks to parked; they come back only in the final restore, not at
                // the end of this stage.
                yield return Step("v107 make room", () => MakeRoom(player, parked), 0.2f);

                // Each scroll spell is cast in its own step, each after RefreshPlayer.
                foreach (FairyAbility sa in FairyMagicItems.ScrollSpells)
                {
                    FairyAbility saCap = sa;
                    RefreshPlayer(player);
                    yield return Step("v107 scroll " + saCap.ToString(), () => CastScroll(player, traits107, saCap), 1.2f);
                }

                yield return Step("v107 wand + pearl", () => WandAndPearl(player), 1.2f);
                yield return Step("v107 equip magic items", () => EquipMagicItems(player), 0.3f);
                // mimic is set by the spawn step's lambda and read by the next; both lambdas
                // capture the same local, so the second sees what the first stored, and it stays
                // null if SpawnMimic returns null.
                Character mimic = null;
                yield return Step("v107 mimic spawn", () => { mimic = SpawnMimic(player); }, 1.5f);
                yield return Step("v107 mimic dies", () => MimicDies(player, mimic), 1.5f);
                // Steed and familiar are each summoned, then dismissed in the following step.
                yield return Step("v107 steed summon", () => SteedSummon(player), 2f);
                yield return Step("v107 steed dismiss", () => SteedDismiss(player), 0.5f);
                yield return Step("v107 familiar", () => Familiar(player), 1.5f);
                yield return Step("v107 familiar dismiss", () => FamiliarDismiss(player), 0.6f);
                // Concentration gets traits107; Conditions gets 1.5 seconds before the smelter
                // steps.
                yield return Step("v107 concentration", () => Concentration(player, traits107), 0.3f);
                yield return Step("v107 conditions", () => Conditions(player), 1.5f);
                // FeedSmelter sets the captured smelter through ref; the second feed and the
                // cleanup then use that same instance.
                Smelter smelter = null;
                yield return Step("v107 smelter feed", () => FeedSmelter(player, ref smelter), 1f);
                yield return Step("v107 smelter feed 2", () => FeedSmelterAgain(player, smelter), 1f);
                yield return Step("v107 smelter cleanup", () => CleanupSmelter(smelter), 0.5f);
                // Translations and compatibility are checked last, without the player.
                yield return Step("v107 translations + compat", () => TranslationsAndCompat(), 0.1f);
            }

            // The 5e sheet that sits beside the XP bar.
            if (doAll || scope == "v110")
            {
                // The v110 stage saves the fef_abil and fef_5e custom data and the identity up
                // front, with null for a missing key, and puts them all back in its last step,
                // RestoreV110.
                FairyTraits t110 = player.GetComponent<FairyTraits>();
                string abilBefore = player.m_customData.TryGetValue("fef_abil", out string abil) ? abil : null;
                string stateBefore = player.m_customData.TryGetValue("fef_5e", out string state5e) ? state5e : null;
                string raceBefore110 = Race.Get(player);
                string classBefore110 = PlayerClass.Get(player);
                string subBefore110 = Subclass.GetStored(player);
                string mcBefore110 = FairyMulticlass.Get(player);
                // Ability scores, proficiency and DC, and slot tables are checked before any slot
                // is spent.
                yield return Step("v110 ability scores", () => AbilityScores(player), 0.2f);
                yield return Step("v110 proficiency + DC", () => ProficiencyAndDc(player), 0.1f);
                yield return Step("v110 slot tables", () => SlotTables(player), 0.2f);
                yield return Step("v110 spend + upcast", () => SpendAndUpcast(player), 0.3f);
                // The cast and no-slot steps each get 2.2 seconds, letting a cast run its course
                // before the next step.
                yield return Step("v110 cast uses a slot", () => CastUsesSlot(player, t110), 2.2f);
                yield return Step("v110 no slots blocks", () => NoSlotsBlocks(player, t110), 2.2f);
                yield return Step("v110 innate spell", () => InnateSpell(player), 0.2f);
                yield return Step("v110 hit points + rests", () => HitPointsAndRests(player), 0.3f);
                // Max health is checked across three steps with 2.5 seconds after each of the
                // first two: setup, fill, then the check itself.
                yield return Step("v110 max health sticks (setup)", () => MaxHealthSetup(player), 2.5f);
                yield return Step("v110 max health sticks (fill)", () => MaxHealthFill(player), 2.5f);
                yield return Step("v110 max health sticks", () => MaxHealthCheck(player), 0.5f);
                yield return Step("v110 class resources", () => ClassResources(player), 0.3f);
                yield return Step("v110 class key uses resource", () => ClassKeyUsesResource(player), 0.3f);
                yield return Step("v110 attack roll + advantage", () => AttackRolls(player), 0.3f);
                // The death-save steps run in order: death saves, healing revives, confirm
                // revived, downed is shared, then pose and stabilize.
                yield return Step("v110 death saves", () => DeathSaves(player), 0.2f);
                yield return Step("v110 healing revives", () => HealingRevives(player), 0.6f);
                yield return Step("v110 healing revived", () => HealingRevived(player), 0.1f);
                yield return Step("v110 downed is shared", () => DownedIsShared(player), 1.2f);
                yield return Step("v110 downed pose + stabilize", () => DownedPoseAndStabilize(player), 0.2f);
                // PointBuyAndRolls takes no player; the session zero window gets half a second.
                yield return Step("v110 point buy + rolls", () => PointBuyAndRolls(), 0.1f);
                yield return Step("v110 session zero window", () => SessionZeroWindow(player), 0.5f);
                yield return Step("v110 ability score improvement", () => AbilityScoreImprovement(player), 0.1f);
                yield return Step("v110 prepared + known spells", () => PreparedAndKnownSpells(player, t110), 0.2f);
                yield return Step("v120 cantrips known", () => CantripsKnown(player, t110), 0.2f);
                yield return Step("v110 choice locks", () => ChoiceLocks(player), 0.1f);
                yield return Step("v110 valheim window scale", () => WindowScale(player), 0.1f);
                yield return Step("v110 sheet + cost text", () => SheetAndCostText(player), 0.1f);
                // FamiliarHeight gets 4 seconds before the check that the familiar is high
                // overhead.
                yield return Step("v110 familiar height", () => FamiliarHeight(player), 4f);
                yield return Step("v110 familiar high overhead", () => FamiliarHighOverhead(player), 0.5f);
                yield return Step("v110 ritual casting", () => RitualCasting(player, t110), 0.3f);
                yield return Step("v111 ability tiles", () => AbilityTiles(player), 0.1f);
                yield return Step("v111 identity on the zdo", () => IdentityOnZdo(player), 0.1f);
                yield return Step("v111 flying skill", () => FlyingSkill(player), 0.1f);
                // RestoreV110 receives every value saved at the top of this stage.
                yield return Step("v110 restore", () => RestoreV110(player, abilBefore, stateBefore, raceBefore110, classBefore110, subBefore110, mcBefore110), 0.1f);
            }

            // Runs only for the downview scope; each step gets the FifthEdDowned component, which
            // may be null.
            if (scope == "downview")
            {
                FifthEdDowned dv = player.GetComponent<FifthEdDowned>();
                yield return Step("downview on", () => DownviewOn(), 0.5f);
                yield return Step("downview go down", () => DownviewGoDown(player, dv), 3f);
                // The alert step waits 6 seconds and the stable step 5, the longest waits in this
                // stage.
                yield return Step("downview alert + pin", () => DownviewAlert(player, dv), 6f);
                yield return Step("downview stabilize over rpc", () => DownviewStabilizeRemote(player, dv), 1.5f);
                yield return Step("downview stable", () => DownviewStable(player, dv), 5f);
                yield return Step("downview wake", () => DownviewWake(player, dv), 1f);
                yield return Step("downview back up", () => DownviewBackUp(player, dv), 0.1f);
                yield return Step("downview off", () => DownviewOff(player), 0.1f);
            }

            if (scope == "looks")
            {
                // The starting race is saved and RestoreLooks puts it back through the same
                // RaceLookCommand instance.
                string raceBeforeLooks = Race.Get(player);
                RaceLookCommand cmd = new RaceLookCommand();
                // Each of the three listed races gets a front and a side shot, each step given 8
                // seconds.
                string[] face = { "MoonbloodHide", "MoonbloodFang", "MoonbloodSwift" };
                foreach (string race in face)
                {
                    yield return Step("looks " + race + " front", () => LookShot(player, cmd, race, "front"), 8f);
                    yield return Step("looks " + race + " side", () => LookShot(player, cmd, race, "side"), 8f);
                }
                yield return Step("looks restore", () => RestoreLooks(player, cmd, raceBeforeLooks), 0.5f);
            }

            if (doAll || scope == "bestiary")
            {
                // Registration and real models are checked once before the per-creature loop.
                yield return Step("bestiary registered", () => CheckBestiaryRegistered(), 0.1f);
                yield return Step("bestiary real models", () => CheckBestiaryModels(), 0.1f);
                // Each bestiary entry goes spawn, die, then a check that nothing is left;
                // bestiaryMon is stored by the spawn lambda and read by the die step.
                foreach (FefMonsterDef def in FefBestiaryData.All)
                {
                    string bestiaryId = def.Id;
                    FefMonsterDef bestiaryDef = def;
                    GameObject bestiaryMon = null;
                    yield return Step("bestiary " + bestiaryId + " spawns", () =>
                    {
                        bestiaryMon = FefBestiary.Summon(player, bestiaryDef);
                    }, 0.6f);
                    yield return Step("bestiary " + bestiaryId + " dies", () => BestiaryDies(bestiaryDef, bestiaryMon), 0.8f);
                    yield return Step("bestiary " + bestiaryId + " dead", () =>
                    {
                        // A leftover creature is reported by throwing, which marks this step as
                        // failed.
                        if (!FefBestiary.AssertGone(bestiaryDef))
                        {
                            throw new InvalidOperationException("leftover");
                        }
                    }, 0.1f);
                }
                // The troll checks share troll and trollHp over four steps, passed by ref where a
                // step updates them: heal, fire stops it, stays stopped, then check with cleanup.
                Character troll = null;
                float trollHp = 0f;
                yield return Step("bestiary regen: troll heals", () => RegenTrollHeals(player, ref troll, ref trollHp), 2.5f);
                yield return Step("bestiary regen: fire stops it", () => RegenFireStops(player, troll, ref trollHp), 0.5f);
                yield return Step("bestiary regen: stays stopped", () => RegenStaysStopped(troll, ref trollHp), 2.5f);
                yield return Step("bestiary regen: check + cleanup", () => RegenCheck(troll, trollHp), 0.5f);
                Character golem = null;
                // The iron golem from AbsorbStart is kept in golem for AbsorbCheck.
                yield return Step("bestiary absorb: iron golem heals from fire", () => { golem = AbsorbStart(player); }, 0.5f);
                yield return Step("bestiary absorb: check", () => AbsorbCheck(golem), 0.5f);
                Character jelly = null;
                int jellyBefore = 0;
                // SplitStart returns the jelly and records the starting count in jellyBefore
                // through ref; SplitCheck compares against that count and cleans up.
                yield return Step("bestiary split: ochre jelly", () => { jelly = SplitStart(player, ref jellyBefore); }, 0.8f);
                yield return Step("bestiary split: check + cleanup", () => SplitCheck(jelly, jellyBefore), 0.8f);
                // The three save steps run in order: the DC 99 and DC 1 saves, a failed save
                // keeping its effect, then the DC 1 save resolved as resisted unless a natural 1
                // came up.
                yield return Step("bestiary saves: DC 99 fails, DC 1 resists", () => SavesDc(player), 0.5f);
                yield return Step("bestiary saves: failed save keeps effect", () => SavesHeld(player), 0.5f);
                yield return Step("bestiary saves: DC 1 resisted (unless natural 1)", () => SavesResolved(player), 0.2f);
                yield return Step("bestiary on-hit effect via damage", () => OnHitViaDamage(player), 0.5f);
                // BestiaryCleanup runs once, after all bestiary checks.
                yield return Step("bestiary cleanup", () => BestiaryCleanup(), 1f);
            }

            // Photograph every creature model (front, side, walking).
            if (scope == "photo")
            {
                // Photos go to fef-photos under the BepInEx root, created if missing; the time of
                // day is held at 0.5 by the debug switch while the shots are taken.
                string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos");
                Directory.CreateDirectory(dir);
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                Log("  owlbear: " + FefOwlbear.Status + " (head bone '" + FefOwlbear.HeadBoneName + "')");
                // The list starts from the applied creature models; the owlbear goes in front only
                // when its status begins with "applied".
                List<string> ids = FefCreatureModels.Applied.ToList();
                if (FefOwlbear.Status.StartsWith("applied"))
                {
                    ids.Insert(0, "Owlbear");
                }
                foreach (string id in ids)
                {
                    string idP = id;
                    FefMonsterDef def = FefBestiary.ById(idP);
                    GameObject mon = null;
                    FairyAI ai = null;
                    // mon and ai are stored by the spawn lambda and used by the five steps after
                    // it; ai stays null when nothing spawned.
                    yield return Step("photo " + idP + " spawn", () =>
                    {
                        mon = FefBestiary.Summon(player, def);
                        if (mon != null)
                        {
                            ai = mon.GetComponent<FairyAI>();
                        }
                    }, 1.5f);
                    yield return Step("photo " + idP + " facing you", () => { PhotoShot(dir, mon, ai, idP + "_front.png"); }, 1f);
                    yield return Step("photo " + idP + " side", () => { PhotoShotSide(dir, mon, ai, idP + "_side.png"); }, 1f);
                    yield return Step("photo " + idP + " moving", () => { PhotoWalk(mon, ai); }, 1.2f);
                    // Both moving captures write the same _walk.png name, the second about a
                    // second after the first.
                    yield return Step("photo " + idP + " moving capture", () => { PhotoShotSide(dir, mon, ai, idP + "_walk.png"); }, 1.5f);
                    yield return Step("photo " + idP + " moving capture 2", () => { PhotoShotSide(dir, mon, ai, idP + "_walk.png"); }, 1f);
                    yield return Step("photo " + idP + " cleanup", () =>
                    {
                        // The creature is destroyed only if one spawned.
                        if (mon != null)
                        {
                            FefBestiary.Destroy(mon);
                        }
                    }, 0.5f);
                }
                // Only the debug flag is switched back; m_debugTime keeps 0.5.
                EnvMan.instance.m_debugTimeOfDay = false;
            }

            // Conjure spells, planar binding, wild shape, familiars and the beast warden bond.
            if (doAll || scope == "v112")
            {
                FairyTraits tr = player.GetComponent<FairyTraits>();
                FairyClassState cs112 = player.GetComponent<FairyClassState>();
                WildShapeVisual ws = player.GetComponent<WildShapeVisual>();
                // Class and stored subclass are saved for RestoreV112, the last step of this
                // stage.
                string clsBefore = PlayerClass.Get(player);
                string subBefore112 = Subclass.GetStored(player);
                // Embedded icons and summon catalogs are checked before anything is cast.
                yield return Step("v112 icons embedded", () => CheckIconsEmbedded(), 0.1f);
                yield return Step("v112 summon catalogs", () => CheckSummonCatalogs(), 0.1f);

                (FairyAbility sa, string want, int tier)[] summons =
                {
                    (FairyAbility.ConjureAnimals, "Giant Rat", 8),
                    (FairyAbility.ConjureMinorElementals, "Ice Mephit", 4),
                    (FairyAbility.ConjureElemental, "Air Elemental", 1),
                };
                // Each entry pairs a conjure spell with the creature name CheckSummon expects and
                // an integer passed along with it.
                foreach (var c0 in summons)
                {
                    var cap = c0;
                    yield return Step("v112 cast " + cap.sa.ToString(), () => CastSummon(player, tr, cap), 1.5f);
                    yield return Step("v112 check " + cap.sa.ToString(), () => CheckSummon(player, cap), 0.2f);
                    // ConjureElemental is not dismissed; instead it is checked turning hostile and
                    // staying hostile.
                    if (cap.sa == FairyAbility.ConjureElemental)
                    {
                        yield return Step("v112 elemental turns hostile", () => ElementalTurnsHostile(player), 1.2f);
                        yield return Step("v112 hostile elemental stays hostile", () => ElementalStaysHostile(player), 0.3f);
                    }
                    else
                    {
                        yield return Step("v112 dismiss " + cap.sa.ToString(), () => DismissSummon(player, cap), 0.8f);
                    }
                }
                Character garg = null;
                // garg holds what PlanarBinding returns so PlanarBindingResult can check it.
                yield return Step("v112 planar binding", () => { garg = PlanarBinding(player, tr); }, 1.2f);
                yield return Step("v112 planar binding result", () => PlanarBindingResult(player, garg), 0.3f);
                yield return Step("v112 wild shape rules", () => WildShapeRules(player), 0.1f);
                // Each wild shape form key gets enter, attack, heavy and revert steps in that
                // order.
                foreach (string k in FefWildShapeForms.Forms.Select(f => f.Key).ToList())
                {
                    string kCap = k;
                    yield return Step("v112 wild shape " + kCap, () => EnterWildShape(player, tr, ws, kCap), 1f);
                    yield return Step("v112 wild shape " + kCap + " attack", () => WildShapeAttack(player, ws), 1.6f);
                    yield return Step("v112 wild shape " + kCap + " heavy", () => WildShapeHeavy(player, ws), 1.6f);
                    yield return Step("v112 wild shape " + kCap + " revert", () => WildShapeRevert(player, ws), 0.5f);
                }
                // Each familiar form is summoned and checked as built, with one dismissal after
                // the loop.
                foreach (FairyFamiliar.FormDef ff in FairyFamiliar.Forms)
                {
                    string fkCap = ff.Key;
                    yield return Step("v112 familiar " + fkCap, () => SummonFamiliar(player, tr, fkCap), 1.4f);
                    yield return Step("v112 familiar " + fkCap + " built", () => FamiliarBuilt(player, fkCap), 0.1f);
                }
                yield return Step("v112 familiar dismiss", () => DismissFamiliar(player), 0.6f);
                Character pet = null;
                // pet holds the bonded beast for the following steps: hits harder, commands,
                // death, then the rebond wait.
                yield return Step("v112 beast warden bond", () => { pet = BeastWardenBond(player, cs112); }, 1f);
                yield return Step("v112 beast warden hits harder", () => BeastWardenHitsHarder(player, pet), 0.5f);
                yield return Step("v112 beast warden commands", () => BeastWardenCommands(player, pet), 0.3f);
                yield return Step("v112 beast warden death", () => BeastWardenDeath(player, pet), 1f);
                yield return Step("v112 beast warden rebond wait", () => BeastWardenRebondWait(player, cs112), 0.5f);
                yield return Step("v112 restore", () => RestoreV112(player, cs112, clsBefore, subBefore112), 0.3f);
            }

            // Every wild shape, familiar, picker and summon photographed into fef-photos.
            if (scope == "photo112")
            {
                string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos");
                Directory.CreateDirectory(dir);
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                FairyTraits tr = player.GetComponent<FairyTraits>();
                WildShapeVisual ws = player.GetComponent<WildShapeVisual>();
                string clsBefore = PlayerClass.Get(player);
                // The class is switched to Druid outside any step; PhotoCleanup receives the
                // earlier class to set back.
                PlayerClass.Set(player, "Druid");
                foreach (string k in FefWildShapeForms.Forms.Select(f => f.Key).ToList())
                {
                    string kCap = k;
                    yield return Step("photo ws " + kCap, () => EnterWildShape(player, tr, ws, kCap), 1.5f);
                    // Each form is shot from the side, turned to the camera for a front shot,
                    // turned back, made to attack, shot again, then reverted.
                    yield return Step("photo ws " + kCap + " shot", () => PhotoPlayerSide(player, dir, "ws_" + kCap + "_side.png"), 0.8f);
                    yield return Step("photo ws " + kCap + " turn", () => TurnToCamera(player), 0.6f);
                    yield return Step("photo ws " + kCap + " front shot", () => PhotoPlayerFront(player, dir, "ws_" + kCap + "_front.png"), 0.8f);
                    yield return Step("photo ws " + kCap + " turn back", () => TurnBack(player), 0.2f);
                    yield return Step("photo ws " + kCap + " attack", () => WildShapeAttack(player, ws), 0.35f);
                    yield return Step("photo ws " + kCap + " attack shot", () => PhotoPlayerSide(player, dir, "ws_" + kCap + "_attack.png"), 1.5f);
                    yield return Step("photo ws " + kCap + " exit", () => WildShapeRevert(player, ws), 0.5f);
                }
                // Skip(1) leaves the first familiar form out of the photos.
                foreach (FairyFamiliar.FormDef ff in FairyFamiliar.Forms.Skip(1))
                {
                    string fkCap = ff.Key;
                    yield return Step("photo familiar " + fkCap, () => SummonFamiliar(player, tr, fkCap), 2f);
                    yield return Step("photo familiar " + fkCap + " shot", () => PhotoFamiliar(player, dir, fkCap), 0.8f);
                }
                // The familiar is sent off before the picker shots so it is not in them.
                yield return Step("photo familiar off", () => FamiliarOff(player), 0.5f);
                // Each picker is opened, captured to a file, then closed.
                yield return Step("photo picker", () => OpenPicker(player), 1f);
                yield return Step("photo picker shot", () => PhotoScreen(dir, "picker.png"), 1f);
                yield return Step("photo picker close", () => ClosePicker(), 0.3f);
                FairyClassState csP = player.GetComponent<FairyClassState>();
                yield return Step("photo ws picker", () => OpenWildShapePicker(player, csP), 1f);
                yield return Step("photo ws picker shot", () => PhotoScreen(dir, "ws_picker.png"), 1f);
                yield return Step("photo ws picker close", () => CloseWildShapePicker(player, csP), 0.3f);
                // Summon shots get 3 seconds after the cast before the screen is captured.
                yield return Step("photo summon rats", () => PhotoSummon(player, tr, FairyAbility.ConjureAnimals), 3f);
                yield return Step("photo summon rats shot", () => PhotoScreen(dir, "summon_rats.png"), 1f);
                yield return Step("photo summon air", () => PhotoSummon(player, tr, FairyAbility.ConjureElemental), 3f);
                yield return Step("photo summon air shot", () => PhotoScreen(dir, "summon_air.png"), 1f);
                yield return Step("photo cleanup", () => PhotoCleanup(player, clsBefore), 0.5f);
                // Only the debug flag is switched back; m_debugTime keeps 0.5.
                EnvMan.instance.m_debugTimeOfDay = false;
            }

            // v120, photo120 and anim share one runner. Besides Step and Log it gets a getter for
            // the dummy, a placer that writes the dummy through ref, and a function for the
            // forward direction, so the dummy it places is the one the final restore removes.
            if (doAll || scope == "v120" || scope == "photo120" || scope == "anim")
            {
                yield return FefSelfTest120.Run(player, scope, doAll, Step, Log, () => dummy, pos => PlaceDummy(player, ref dummy, pos), () => Forward(player));
            }
            // From here each block hands a scope to its numbered runner with the shared Step and
            // Log. Blocks are tested in written order and are not exclusive, so a scope named by
            // several blocks runs them all in turn.
            if (scope == "v121")
            {
                yield return FefSelfTest121.Run(player, Step, Log);
            }
            if (scope == "v122")
            {
                yield return FefSelfTest122.Run(player, Step, Log);
            }
            if (scope == "v123")
            {
                yield return FefSelfTest123.Run(player, Step, Log);
            }
            if (scope == "grid")
            {
                yield return FefSelfTest123.FefSelfTestGrid.Run(player, Step, Log);
            }
            if (scope == "v125")
            {
                yield return FefSelfTest125.Run(player, Step, Log);
            }
            // Under "all" the numbered runners that run are FefSelfTest120, 126, 129, 131 and then
            // 130, in that order.
            if (doAll || scope == "v126")
            {
                yield return FefSelfTest126.Run(player, Step, Log);
            }
            if (doAll || scope == "v129" || scope == "realm")
            {
                yield return FefSelfTest129.Run(player, Step, Log);
            }
            if (doAll || scope == "v131" || scope == "companions")
            {
                yield return FefSelfTest131.Run(player, Step, Log);
            }
            if (scope == "v132" || scope == "fixes")
            {
                yield return FefSelfTest132.Run(player, Step, Log);
            }
            if (scope == "v133" || scope == "tables")
            {
                yield return FefSelfTest133.Run(player, Step, Log);
            }
            if (doAll || scope == "v130" || scope == "turns")
            {
                yield return FefSelfTest130.Run(player, Step, Log);
            }
            if (scope == "v134" || scope == "combatplus")
            {
                yield return FefSelfTest134.Run(player, Step, Log);
            }
            if (scope == "v135" || scope == "realmplus")
            {
                yield return FefSelfTest135.Run(player, Step, Log);
            }
            if (scope == "v136" || scope == "campaignfiles")
            {
                yield return FefSelfTest136.Run(player, Step, Log);
            }
            if (scope == "v137" || scope == "xp")
            {
                yield return FefSelfTest137.Run(player, Step, Log);
            }
            if (scope == "v138" || scope == "scope2")
            {
                yield return FefSelfTest138.Run(player, Step, Log);
            }
            if (scope == "v139" || scope == "wild")
            {
                yield return FefSelfTest139.Run(player, Step, Log);
            }
            // overnight runs FefSelfTest138, 139 and 140 one after another, sharing one session.
            if (scope == "overnight")
            {
                yield return FefSelfTest138.Run(player, Step, Log);
                yield return FefSelfTest139.Run(player, Step, Log);
                yield return FefSelfTest140.Run(player, Step, Log);
            }
            if (scope == "v140" || scope == "night")
            {
                yield return FefSelfTest140.Run(player, Step, Log);
            }
            if (scope == "v141" || scope == "portal")
            {
                yield return FefSelfTest141.Run(player, Step, Log);
            }
            if (scope == "v142" || scope == "work")
            {
                yield return FefSelfTest142.Run(player, Step, Log);
            }
            // round139 is matched by this block and the next four, so it runs FefSelfTest143 to
            // 147 in order.
            if (scope == "v143" || scope == "jobs139" || scope == "round139")
            {
                yield return FefSelfTest143.Run(player, Step, Log);
            }
            if (scope == "v144" || scope == "tb139" || scope == "round139")
            {
                yield return FefSelfTest144.Run(player, Step, Log);
            }
            if (scope == "v145" || scope == "paths" || scope == "round139")
            {
                yield return FefSelfTest145.Run(player, Step, Log);
            }
            if (scope == "v146" || scope == "ui139" || scope == "round139")
            {
                yield return FefSelfTest146.Run(player, Step, Log);
            }
            if (scope == "v147" || scope == "fights139" || scope == "round139")
            {
                yield return FefSelfTest147.Run(player, Step, Log);
            }
            // round140 runs FefSelfTest148, 149 and 150 in that order.
            if (scope == "v148" || scope == "round140")
            {
                yield return FefSelfTest148.Run(player, Step, Log);
            }
            if (scope == "v149" || scope == "paths140" || scope == "round140")
            {
                yield return FefSelfTest149.Run(player, Step, Log);
            }
            // chestshot uses the separate RunShot entry point of FefSelfTest148.
            if (scope == "chestshot")
            {
                yield return FefSelfTest148.RunShot(player, Step, Log);
            }
            if (scope == "v150" || scope == "gauntlet" || scope == "round140")
            {
                yield return FefSelfTest150.Run(player, Step, Log);
            }
            // maze and megamaze both run FefSelfTest151.
            if (scope == "v151" || scope == "maze" || scope == "megamaze")
            {
                yield return FefSelfTest151.Run(player, Step, Log);
            }
            if (scope == "v152" || scope == "maze2")
            {
                yield return FefSelfTest152.Run(player, Step, Log);
            }
            if (scope == "v153" || scope == "maze3")
            {
                yield return FefSelfTest153.Run(player, Step, Log);
            }
            if (scope == "v154" || scope == "maze4")
            {
                yield return FefSelfTest154.Run(player, Step, Log);
            }
            if (scope == "v155" || scope == "flymaze")
            {
                yield return FefSelfTest155.Run(player, Step, Log);
            }
            if (scope == "v156" || scope == "repair")
            {
                yield return FefSelfTest156.Run(player, Step, Log);
            }
            if (scope == "v157" || scope == "maze5")
            {
                yield return FefSelfTest157.Run(player, Step, Log);
            }
            if (scope == "v173" || scope == "maze6")
            {
                yield return FefSelfTest173.Run(player, Step, Log);
            }
            if (scope == "v174" || scope == "work2")
            {
                yield return FefSelfTest174.Run(player, Step, Log);
            }
            if (scope == "v161" || scope == "rules151")
            {
                yield return FefSelfTest161.Run(player, Step, Log);
            }
            if (scope == "v163" || scope == "realmfix151")
            {
                yield return FefSelfTest163.Run(player, Step, Log);
            }
            if (scope == "v162" || scope == "races151")
            {
                yield return FefSelfTest162.Run(player, Step, Log);
            }
            if (scope == "v160" || scope == "bugs151")
            {
                yield return FefSelfTest160.Run(player, Step, Log);
            }
            if (scope == "v158" || scope == "roundtrip")
            {
                yield return FefSelfTest158.Run(player, Step, Log);
            }
            if (scope == "v164" || scope == "summons151")
            {
                yield return FefSelfTest164.Run(player, Step, Log);
            }
            if (scope == "v159" || scope == "turns2")
            {
                yield return FefSelfTest159.Run(player, Step, Log);
            }
            if (scope == "v165" || scope == "ui151")
            {
                yield return FefSelfTest165.Run(player, Step, Log);
            }
            if (scope == "v168" || scope == "bestiary151")
            {
                yield return FefSelfTest168.Run(player, Step, Log);
            }
            if (scope == "v166" || scope == "autodm")
            {
                yield return FefSelfTest166.Run(player, Step, Log);
            }
            if (scope == "v167" || scope == "spells151")
            {
                yield return FefSelfTest167.Run(player, Step, Log);
            }
            if (scope == "v172" || scope == "systems151")
            {
                yield return FefSelfTest172.Run(player, Step, Log);
            }
            if (scope == "v169" || scope == "classes151")
            {
                yield return FefSelfTest169.Run(player, Step, Log);
            }
            if (scope == "v170" || scope == "world151")
            {
                yield return FefSelfTest170.Run(player, Step, Log);
            }
            if (scope == "v171" || scope == "story151")
            {
                yield return FefSelfTest171.Run(player, Step, Log);
            }
            if (scope == "v175" || scope == "round160")
            {
                yield return FefSelfTest175.Run(player, Step, Log);
            }
            if (scope == "v176" || scope == "story")
            {
                yield return FefSelfTest176.Run(player, Step, Log);
            }
            if (scope == "v177" || scope == "dm2")
            {
                yield return FefSelfTest177.Run(player, Step, Log);
            }
            if (scope == "v178" || scope == "dm3")
            {
                yield return FefSelfTest178.Run(player, Step, Log);
            }
            if (scope == "v179" || scope == "voice")
            {
                yield return FefSelfTest179.Run(player, Step, Log);
            }
            if (scope == "v180" || scope == "gear")
            {
                yield return FefSelfTest180.Run(player, Step, Log);
            }
            if (scope == "v181" || scope == "racelooks")
            {
                yield return FefSelfTest181.Run(player, Step, Log);
            }
            if (scope == "v182" || scope == "armory")
            {
                yield return FefSelfTest182.Run(player, Step, Log);
            }
            if (scope == "v183" || scope == "potions")
            {
                yield return FefSelfTest183.Run(player, Step, Log);
            }
            if (scope == "v184" || scope == "itemfx")
            {
                yield return FefSelfTest184.Run(player, Step, Log);
            }
            if (scope == "v185" || scope == "wings")
            {
                yield return FefSelfTest185.Run(player, Step, Log);
            }
            if (scope == "v186" || scope == "creatures")
            {
                yield return FefSelfTest186.Run(player, Step, Log);
            }
            if (scope == "v187" || scope == "racesliders")
            {
                yield return FefSelfTest187.Run(player, Step, Log);
            }
            if (scope == "v188" || scope == "outfits")
            {
                yield return FefSelfTest188.Run(player, Step, Log);
            }
            if (scope == "v189" || scope == "portraits")
            {
                yield return FefSelfTest189.Run(player, Step, Log);
            }
            if (scope == "v190" || scope == "attacks")
            {
                yield return FefSelfTest190.Run(player, Step, Log);
            }
            if (scope == "v191" || scope == "bows")
            {
                yield return FefSelfTest191.Run(player, Step, Log);
            }
            if (scope == "v192" || scope == "glide")
            {
                yield return FefSelfTest192.Run(player, Step, Log);
            }
            if (scope == "v193" || scope == "joinfriend")
            {
                yield return FefSelfTest193.Run(player, Step, Log);
            }
            if (scope == "v194" || scope == "invopen")
            {
                yield return FefSelfTest194.Run(player, Step, Log);
            }
            if (scope == "v195" || scope == "mmoui")
            {
                yield return FefSelfTest195.Run(player, Step, Log);
            }
            if (scope == "v196" || scope == "spellpick")
            {
                yield return FefSelfTest196.Run(player, Step, Log);
            }
            if (scope == "v197" || scope == "sheettabs")
            {
                yield return FefSelfTest197.Run(player, Step, Log);
            }
            if (scope == "v198" || scope == "logtabs")
            {
                yield return FefSelfTest198.Run(player, Step, Log);
            }
            if (scope == "v199" || scope == "ribbonnav")
            {
                yield return FefSelfTest199.Run(player, Step, Log);
            }
            if (scope == "v200" || scope == "compequip")
            {
                yield return FefSelfTest200.Run(player, Step, Log);
            }
            if (scope == "v201" || scope == "partyhud")
            {
                yield return FefSelfTest201.Run(player, Step, Log);
            }
            if (scope == "v202" || scope == "shrines")
            {
                yield return FefSelfTest202.Run(player, Step, Log);
            }
            if (scope == "v203" || scope == "ammo")
            {
                yield return FefSelfTest203.Run(player, Step, Log);
            }
            if (scope == "v204" || scope == "configmigrate")
            {
                yield return FefSelfTest204.Run(player, Step, Log);
            }
            if (scope == "v206" || scope == "houserules")
            {
                yield return FefSelfTest206.Run(player, Step, Log);
            }
            if (scope == "v207" || scope == "eitrcasting")
            {
                yield return FefSelfTest207.Run(player, Step, Log);
            }
            // classes151 also matched a block above, so it runs FefSelfTest169 first and then 209;
            // sheettabs likewise runs 197 and then 210.
            if (scope == "v209" || scope == "beastshape" || scope == "classes151")
            {
                yield return FefSelfTest209.Run(player, Step, Log);
            }
            if (scope == "v210" || scope == "levelup" || scope == "sheettabs")
            {
                yield return FefSelfTest210.Run(player, Step, Log);
            }
            if (scope == "v211" || scope == "dicewarm")
            {
                yield return FefSelfTest211.Run(player, Step, Log);
            }
            // dm3 reaches FefSelfTest178 above, then 212 here and 215 below.
            if (scope == "v212" || scope == "dmwait" || scope == "dm3")
            {
                yield return FefSelfTest212.Run(player, Step, Log);
            }
            if (scope == "v213" || scope == "realmcleanup")
            {
                yield return FefSelfTest213.Run(player, Step, Log);
            }
            if (scope == "v214" || scope == "campaign2")
            {
                yield return FefSelfTest214.Run(player, Step, Log);
            }
            if (scope == "v215" || scope == "compchoose" || scope == "dm3")
            {
                yield return FefSelfTest215.Run(player, Step, Log);
            }
            if (scope == "v216" || scope == "chase2")
            {
                yield return FefSelfTest216.Run(player, Step, Log);
            }
            if (scope == "v217" || scope == "campchar")
            {
                yield return FefSelfTest217.Run(player, Step, Log);
            }
            // campaign2 runs FefSelfTest214 above and then 218 here.
            if (scope == "v218" || scope == "relics" || scope == "campaign2")
            {
                yield return FefSelfTest218.Run(player, Step, Log);
            }
            if (scope == "v219" || scope == "itemgrowth")
            {
                yield return FefSelfTest219.Run(player, Step, Log);
            }
            if (scope == "v220" || scope == "lootaudit")
            {
                yield return FefSelfTest220.Run(player, Step, Log);
            }
            if (scope == "v221" || scope == "externalassets")
            {
                yield return FefSelfTest221.Run(player, Step, Log);
            }
            // A single step that runs DeepNorthDump.
            if (scope == "deepnorthdump")
            {
                yield return Step("deepnorthdump", () => DeepNorthDump(), 0.1f);
            }
            if (scope == "v222" || scope == "deepnorth")
            {
                yield return FefSelfTest222.Run(player, Step, Log);
            }
            if (scope == "v223" || scope == "petscaling")
            {
                yield return FefSelfTest223.Run(player, Step, Log);
            }
            // From here each scope name appears in only one block, so their order here does not
            // change what a scope runs.
            if (scope == "v251" || scope == "exportdata")
            {
                yield return FefSelfTest251.Run(player, Step, Log);
            }
            if (scope == "v250" || scope == "phbmulti")
            {
                yield return FefSelfTest250.Run(player, Step, Log);
            }
            if (scope == "v249" || scope == "boons")
            {
                yield return FefSelfTest249.Run(player, Step, Log);
            }
            if (scope == "v248" || scope == "injuries")
            {
                yield return FefSelfTest248.Run(player, Step, Log);
            }
            if (scope == "v247" || scope == "components")
            {
                yield return FefSelfTest247.Run(player, Step, Log);
            }
            if (scope == "v246" || scope == "madness")
            {
                yield return FefSelfTest246.Run(player, Step, Log);
            }
            if (scope == "v245" || scope == "faith")
            {
                yield return FefSelfTest245.Run(player, Step, Log);
            }
            if (scope == "v244" || scope == "tasha")
            {
                yield return FefSelfTest244.Run(player, Step, Log);
            }
            if (scope == "v243" || scope == "underwater")
            {
                yield return FefSelfTest243.Run(player, Step, Log);
            }
            if (scope == "v242" || scope == "sidekicks")
            {
                yield return FefSelfTest242.Run(player, Step, Log);
            }
            if (scope == "v241" || scope == "compspells")
            {
                yield return FefSelfTest241.Run(player, Step, Log);
            }
            if (scope == "v240" || scope == "duels")
            {
                yield return FefSelfTest240.Run(player, Step, Log);
            }
            if (scope == "v239" || scope == "pbp")
            {
                yield return FefSelfTest239.Run(player, Step, Log);
            }
            if (scope == "v238" || scope == "crafting")
            {
                yield return FefSelfTest238.Run(player, Step, Log);
            }
            if (scope == "v237" || scope == "hazards")
            {
                yield return FefSelfTest237.Run(player, Step, Log);
            }
            if (scope == "v236" || scope == "chain")
            {
                yield return FefSelfTest236.Run(player, Step, Log);
            }
            if (scope == "v235" || scope == "naval")
            {
                yield return FefSelfTest235.Run(player, Step, Log);
            }
            if (scope == "v234" || scope == "planes")
            {
                yield return FefSelfTest234.Run(player, Step, Log);
            }
            if (scope == "v233" || scope == "epic")
            {
                yield return FefSelfTest233.Run(player, Step, Log);
            }
            if (scope == "v232" || scope == "mounts")
            {
                yield return FefSelfTest232.Run(player, Step, Log);
            }
            if (scope == "v231" || scope == "curses")
            {
                yield return FefSelfTest231.Run(player, Step, Log);
            }
            if (scope == "v230" || scope == "sentient")
            {
                yield return FefSelfTest230.Run(player, Step, Log);
            }
            if (scope == "v229" || scope == "siege")
            {
                yield return FefSelfTest229.Run(player, Step, Log);
            }
            if (scope == "v228" || scope == "dungeon")
            {
                yield return FefSelfTest228.Run(player, Step, Log);
            }
            if (scope == "v227" || scope == "maze7")
            {
                yield return FefSelfTest227.Run(player, Step, Log);
            }
            if (scope == "v226" || scope == "level20")
            {
                yield return FefSelfTest226.Run(player, Step, Log);
            }
            if (scope == "v225" || scope == "keylink")
            {
                yield return FefSelfTest225.Run(player, Step, Log);
            }
            if (scope == "v224" || scope == "games2")
            {
                yield return FefSelfTest224.Run(player, Step, Log);
            }
            if (scope == "v208" || scope == "swim")
            {
                yield return FefSelfTest208.Run(player, Step, Log);
            }
            if (scope == "v205" || scope == "settings")
            {
                yield return FefSelfTest205.Run(player, Step, Log);
            }

            if (scope == "terrainreset")
            {
                // A fixed site, with 8 seconds allowed to arrive before the zone is reset and the
                // ground compared with the world generator.
                Vector3 site = new Vector3(-21f, 0f, -24f);
                yield return Step("terrainreset: to the site", () => GoToSite(player, site), 8f);
                yield return Step("terrainreset: reset the zone", () => ResetZone(player, site), 3f);
                yield return Step("terrainreset: ground now matches the world generator", () => GroundMatchesGenerator(player, site), 0.1f);
            }
            // A single check for room in the inventory.
            if (scope == "testinv")
            {
                yield return Step("testinv: room in the bags", () => TestInventoryRoom(player), 0.1f);
            }
            // The perf scopes use the separate RunPerf entry points, and mazewalk uses RunWalk.
            if (scope == "perf160")
            {
                yield return FefSelfTest175.RunPerf(player, Step, Log);
            }
            if (scope == "mazewalk")
            {
                yield return FefSelfTest151.RunWalk(player, Step, Log);
            }
            if (scope == "perf139")
            {
                yield return FefSelfTest143.RunPerf(player, Step, Log);
            }
            if (scope == "perf138")
            {
                yield return FefSelfTest142.RunPerf(player, Step, Log);
            }
            if (scope == "subclasstab")
            {
                yield return FefSelfTest133.RunSubclassTab(player, Step, Log);
            }
            if (scope == "realmtour")
            {
                // Each realm scope sets the static TourList before RunTour; the list stays set
                // after the run.
                FefSelfTest129.TourList = FefSelfTest129.Tour;
                yield return FefSelfTest129.RunTour(player, Step, Log);
            }
            if (scope == "realmfix139")
            {
                FefSelfTest129.TourList = FefSelfTest129.Fix139;
                yield return FefSelfTest129.RunTour(player, Step, Log);
            }
            if (scope == "realmsample")
            {
                // realmsample builds its list with Sample(8) rather than using a fixed list.
                FefSelfTest129.TourList = FefSelfTest129.Sample(8);
                yield return FefSelfTest129.RunTour(player, Step, Log);
            }
            if (scope == "realmtour3")
            {
                FefSelfTest129.TourList = FefSelfTest129.Tour3;
                yield return FefSelfTest129.RunTour(player, Step, Log);
            }
            if (scope == "realmtour2")
            {
                FefSelfTest129.TourList = FefSelfTest129.Tour2;
                yield return FefSelfTest129.RunTour(player, Step, Log);
            }
            if (scope == "v124")
            {
                yield return FefSelfTest124.Run(player, Step, Log);
            }

            if (scope == "trailer" || scope == "trailergrid")
            {
                // GridOnly is true only for trailergrid and is set back to false after the run, so
                // a later trailer run starts with it false.
                FefTrailer.GridOnly = scope == "trailergrid";
                yield return FefTrailer.Run(player, Step, Log);
                FefTrailer.GridOnly = false;
            }

            // Item usage, all after the spell measurements so nothing leaks into them.
            if (doAll || scope == "items")
            {
                // ItemsMakeRoom adds to the same parked list as the v107 stage, so the restore
                // returns stacks from both.
                yield return Step("items make room", () => ItemsMakeRoom(player, parked), 0.1f);
                yield return Step("items registered", () => CheckSrdItemsRegistered(), 0.1f);
                // Items are tested by use: every Drink item, the giant strength check, every Wear,
                // every Throw, then every Cast item, each group in FefSrdItemsData order.
                foreach (SrdItemDef d in FefSrdItemsData.Items.Where(i => i.Use == ItemUse.Drink))
                {
                    SrdItemDef dCap = d;
                    yield return Step("items drink " + dCap.Id, () => DrinkItem(player, dCap), 0.4f);
                }
                // Runs after all drinks, checking that the giant strength potion set STR.
                yield return Step("items potion of giant strength sets STR", () => GiantStrengthSetsStr(player), 0.2f);
                foreach (SrdItemDef d in FefSrdItemsData.Items.Where(i => i.Use == ItemUse.Wear))
                {
                    SrdItemDef dCap = d;
                    yield return Step("items wear " + dCap.Id, () => WearItem(player, dCap), 0.3f);
                }
                foreach (SrdItemDef d in FefSrdItemsData.Items.Where(i => i.Use == ItemUse.Throw))
                {
                    SrdItemDef dCap = d;
                    yield return Step("items throw " + dCap.Id, () => ThrowItem(player, dCap), 0.4f);
                }
                foreach (SrdItemDef d in FefSrdItemsData.Items.Where(i => i.Use == ItemUse.Cast))
                {
                    SrdItemDef dCap = d;
                    yield return Step("items charged " + dCap.Id, () => UseChargedItem(player, dCap), 1.2f);
                }
                // The rune and armor enchant checks run once each after all item uses.
                yield return Step("items rune enchants the weapon", () => RuneEnchantsWeapon(player), 0.3f);
                yield return Step("items armor enchant", () => ArmorEnchant(player), 0.1f);
                // Loot tiers 1 through 7 inclusive, one short step each.
                for (int t = 1; t <= 7; t++)
                {
                    int tCap = t;
                    yield return Step("items loot roll tier " + tCap, () => LootRoll(tCap), 0.05f);
                }
            }

            // The stat hook check runs only under "all", after every other stage.
            if (doAll)
            {
                yield return Step("stat hooks (max hp/carry/armor/speed/stealth)", () => StatHooks(player), 0.2f);
            }

            // Always restore the character, whatever the stages did.
            try
            {
                // The dummy is destroyed through its network view only while it is alive and its
                // view is still valid; a dead or already removed dummy is left alone.
                if (dummy != null && !dummy.IsDead() && dummy.m_nview != null && dummy.m_nview.IsValid())
                {
                    dummy.m_nview.Destroy();
                }
                // Identity, feats, boss credits and god mode go back to the snapshot from the
                // start. An exception in any of these skips the rest of this block, is logged, and
                // the summary still runs.
                Race.Set(player, raceBefore);
                PlayerClass.Set(player, classBefore);
                Subclass.Set(player, subBefore);
                if (feats != null)
                {
                    // Each feat is set active exactly when it was in the starting list, which
                    // undoes the all-off state the feat stage leaves.
                    foreach (FairyFeat f in Enum.GetValues(typeof(FairyFeat)))
                    {
                        feats.SetActive(f, featsBefore.Contains(f));
                    }
                }
                // Every credit not held at the start is revoked, including any earned during the
                // stages, not only those granted at the start.
                foreach (BossLevelTable.Entry e in BossLevelTable.All)
                {
                    if (!bossBefore.Contains(e.Key))
                    {
                        BossCredit.Revoke(player, e.Key);
                    }
                }
                if (player != null)
                {
                    player.SetGodMode(godBefore);
                }
                // Parked stacks go back into the inventory; a stack AddItem refuses is dropped one
                // unit above the character's position. With 5 parked and 1 refused the log reads
                // "restored 5 parked stacks (1 dropped at your feet)".
                if (player != null && parked.Count > 0)
                {
                    int dropped = 0;
                    foreach (ItemDrop.ItemData it in parked)
                    {
                        if (!player.GetInventory().AddItem(it))
                        {
                            ItemDrop.DropItem(it, it.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
                            dropped++;
                        }
                    }
                    Log("  restored " + parked.Count + " parked stacks (" + dropped + " dropped at your feet)");
                }
            }
            catch (Exception ex)
            {
                // The exception text goes to the run's log instead of stopping the coroutine.
                Log("restore threw: " + ex);
            }

            // The log handler comes off and Running is cleared before the summary, so a new run
            // can start once this one has got this far.
            Application.logMessageReceived -= OnUnityLog;
            Running = false;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // With 140 passed, 2 failed and FireBolt hitting nothing, the line reads "selftest
            // done: 140 passed, 2 failed, 1 damaging spells hit nothing. (FireBolt)", followed by
            // one FAIL line per failure.
            sb.AppendFormat("selftest done: {0} passed, {1} failed, {2} damaging spells hit nothing.",
                session.pass, session.fail, noEffect);
            if (noEffectNames.Count > 0)
            {
                sb.Append(" (" + string.Join(", ", noEffectNames) + ")");
            }
            foreach (string f in failures)
            {
                sb.Append("\n  FAIL " + f);
            }
            Log(sb.ToString());
            // The same text goes to the game console when one exists; without one only the log
            // gets it.
            Console.instance?.Print(sb.ToString());
        }
    }
}
