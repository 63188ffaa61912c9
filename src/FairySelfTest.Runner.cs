/*
 * Runs the in-game self-test as one coroutine. It snapshots the character, turns on god mode,
 * grants boss credit, picks which stages to run from the scope string, then restores the snapshot
 * and prints a pass/fail summary. Each stage builds small stage and case objects that carry the
 * session and the current id into methods handed to session.Step. Later feature sets are handed
 * off to separate test classes that receive the same Step and Log. The Session holds the shared
 * state: counters, failures, the feat component, the dummy, the damaging-spell set and parked
 * items. The static Running flag and the Unity log hook are cleared only after the restore, so the
 * coroutine has to reach its end before another run can start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    public static partial class FairySelfTest
    {
        /// <summary>
        /// Runs the self-test for the given scope ("all" runs every general stage),
        /// then puts the character's race, class, subclass, feats, boss credit,
        /// god mode and parked items back the way they were.
        /// </summary>
        public static IEnumerator Run(Player player, string scope)
        {
            // The session is created before the Running check. When a run is already active, the
            // early exit below simply discards it.
            var session = new Session();
            session.player = player;

            // Only one run at a time. Running is static and stays true until the closing lines of
            // this coroutine, so a call made while a run is going returns without doing anything.
            if (Running) yield break;

            // These two scopes hand over to FefRoundTripTest before Running is set, before the log
            // hook is added and before anything is snapshotted. They get no restore and no summary
            // from this method, and they leave Running false, so another run can start while one
            // of them is going.
            if (scope == "roundtrip139" || scope == "rtcheck")
            {
                yield return FefRoundTripTest.Run(player, scope);
                yield break;
            }

            // The flag is set before the log hook is added, so it covers the whole time OnUnityLog
            // is subscribed. Both are undone together after the restore block.
            Running = true;
            // Entries from an earlier run are dropped, so whatever OnUnityLog adds reflects this
            // run only.
            _unityErrors.Clear();
            Application.logMessageReceived += OnUnityLog;

            // Counters and the failure list start empty on the new session. The summary at the end
            // reads them back from the session.
            session.pass = 0;
            session.fail = 0;
            session.failures = new List<string>();

            // Remember what the character had, so the restore at the end can undo the test.
            var raceBefore = Race.Get(player);
            // Class and subclass are captured along with the race above. The restore block writes
            // all three back through Race.Set, PlayerClass.Set and Subclass.Set, whatever the
            // stages changed in between.
            var classBefore = PlayerClass.Get(player);
            var subclassBefore = Subclass.GetStored(player);

            // The feat component is kept on the session because the feats stage and the restore
            // both use it. When the player has no FairyFeatState, the feat snapshot, the feat
            // tests and the feat restore are all skipped.
            session.feats = player.GetComponent<FairyFeatState>();
            var featsBefore = new List<FairyFeat>();
            if (session.feats != null)
            {
                // Every value of the FairyFeat enum is checked, so the snapshot covers all feats
                // however many exist. The restore walks the same enum and switches each feat on or
                // off to match this list.
                foreach (FairyFeat feat in Enum.GetValues(typeof(FairyFeat)))
                {
                    if (session.feats.Owns(feat)) featsBefore.Add(feat);
                }
            }

            // Boss credit the character already has is remembered, so that only credit added
            // during the run is revoked afterwards.
            var bossesBefore = new List<BossKey>();
            foreach (BossLevelTable.Entry entry in BossLevelTable.All)
            {
                if (BossCredit.Has(player, entry.Key)) bossesBefore.Add(entry.Key);
            }

            // God mode is saved and then forced on for the whole run. The restore sets it back to
            // this value, so a player who already had god mode keeps it.
            bool godModeBefore = player.InGodMode();
            player.SetGodMode(true);

            // Grants credit for each entry whose Kind is Boss, except Kall. Entries of other
            // kinds, and Kall, are left alone here. The restore revokes every entry not held at
            // the start, so this grant, and any credit a step adds, is undone at the end.
            foreach (BossLevelTable.Entry entry in BossLevelTable.All)
            {
                if (entry.Kind == BossKind.Boss && entry.Key != BossKey.Kall)
                    BossCredit.Grant(player, entry.Key);
            }

            // The log buffer is emptied, so it holds only this run's start line, steps and
            // summary. The start line records the scope and the character's level, and the session
            // then describes itself.
            Lines.Clear();
            Log("start scope=" + scope + " level=" + PlayerLevel.Level(player));
            Log("  " + session.Describe());

            // Tests need solid ground: leave water, a realm or the sky for the home field first.
            if (player.IsSwimming() || player.InWater()
                || FefRealm.InstanceAt(player.transform.position) != null
                || player.transform.position.y > 400f)
            {
                // A realm is left through the admin command first. Any exception from that command
                // is swallowed, so the move to the home field still happens. The 12-second wait
                // comes between the leave and the teleport.
                if (FefRealm.InstanceAt(player.transform.position) != null)
                {
                    try
                    {
                        FefAdmin.RunForTest("realm leave");
                    }
                    catch
                    {
                    }
                    yield return new WaitForSeconds(12f);
                }

                // The home field is a fixed point; only its height comes from ZoneSystem, set 0.3
                // above the ground. Example: a ground height of 31.2 gives y = 31.5. A 6-second
                // wait follows the teleport, before the first stage.
                var home = new Vector3(-21f, 0f, -8.5f);
                home.y = ZoneSystem.instance.GetGroundHeight(home) + 0.3f;
                player.TeleportTo(home, Quaternion.identity, true);
                Log("  moved to the home field " + home.ToString("0.0") + " (started in water / in a place / in the air)");
                yield return new WaitForSeconds(6f);
            }

            // Only the exact string "all" turns on the shared general stages. Every other scope
            // must match a stage name or alias below exactly, case included. Several scopes, such
            // as downview, looks and photo, never run under "all".
            bool all = scope == "all";
            // Parked items and the dummy start empty. The restore returns every parked stack and
            // destroys a dummy that is still alive.
            session.parked = new List<ItemDrop.ItemData>();
            session.dummy = null;
            // Only the abilities in this set are measured against the dummy. For these, the spells
            // stage moves the dummy in front of the player and compares its health before and
            // after the cast.
            session.damaging = new HashSet<FairyAbility>
            {
                FairyAbility.FireBolt, FairyAbility.RayOfFrost, FairyAbility.PoisonSpray, FairyAbility.EldritchBlast,
                FairyAbility.BrambleLash, FairyAbility.SacredFlame, FairyAbility.ChillTouch, FairyAbility.RimeTouch,
                FairyAbility.DeathKnell, FairyAbility.RadiantBurst, FairyAbility.ProduceFlame, FairyAbility.AcidSplash,
                FairyAbility.MagicMissile, FairyAbility.BurningHands, FairyAbility.Thunderwave, FairyAbility.GuidingBolt,
                FairyAbility.IceKnife, FairyAbility.ScorchingRay, FairyAbility.Shatter, FairyAbility.Fireball,
                FairyAbility.LightningBolt, FairyAbility.IceStorm, FairyAbility.ConeOfCold, FairyAbility.FlameStrike,
                FairyAbility.ChainLightning, FairyAbility.Sunbeam, FairyAbility.ShockingGrasp, FairyAbility.WildClaws
            };
            // noEffect counts damaging spells that left a living dummy unhurt. Their names go into
            // noEffectSpells, and both appear in the final summary.
            int noEffect = 0;
            var noEffectSpells = new List<string>();

            // Scopes known to FefScopes run their own steps first. Control then falls through to
            // the checks below, so such a scope still runs any later block whose name it also
            // matches.
            if (FefScopes.Has(scope))
                yield return FefScopes.Run(scope, player, session.Step, Log);

            // Races
            if (all || scope == "races")
            {
                // RaceStage holds what every race case shares: the session and the race-ability
                // component. Each RaceCase carries one race id into the methods handed to
                // session.Step, so each step works on the id of its own loop iteration.
                var races = new RaceStage();
                races.session = session;
                // Fairy is always tested first, followed by every entry of RaceDefs.All, turned
                // into an id through RaceId.
                var ids = new List<string> { "Fairy" };
                ids.AddRange(RaceDefs.All.Select(RaceId));
                races.ras = player.GetComponent<FairyRaceAbilityState>();

                foreach (string id in ids)
                {
                    var raceCase = new RaceCase();
                    raceCase.stage = races;
                    raceCase.id = id;
                    yield return session.Step("race set " + raceCase.id, raceCase.SetRace, 0.5f);

                    // The ability steps need the race-ability component. Without it, only the set
                    // step runs for each race.
                    if (races.ras != null)
                    {
                        var ability = new RaceAbilityCase();
                        ability.raceCase = raceCase;
                        ability.rid = raceCase.id;
                        yield return session.Step("race ability " + raceCase.id, ability.Use, 1.5f);
                        // For these two races, an extra toggle-off step follows the use step.
                        if (raceCase.id == "Shellfolk" || raceCase.id == "Duergar")
                            yield return session.Step("race ability " + raceCase.id + " (toggle off)", ability.ToggleOff, 0.5f);
                    }

                    // Fairy also gets its trait abilities checked, but only when the player has a
                    // FairyTraits component. Enlarge is switched on and then off in consecutive
                    // steps.
                    if (raceCase.id == "Fairy")
                    {
                        var fairy = new FairyCase();
                        fairy.traits = player.GetComponent<FairyTraits>();
                        if (fairy.traits != null)
                        {
                            yield return session.Step("fairy Druidcraft", fairy.Druidcraft, 1f);
                            yield return session.Step("fairy Faerie Fire", fairy.FaerieFire, 1f);
                            yield return session.Step("fairy Enlarge (H)", fairy.Enlarge, 1f);
                            yield return session.Step("fairy Enlarge off (H)", fairy.EnlargeOff, 1f);
                        }
                    }
                }

                // After the loop, the race is cleared through a step. The race from before the run
                // comes back only in the final restore.
                yield return session.Step("race clear", session.ClearRace, 0.5f);
            }

            // Classes
            if (all || scope == "classes")
            {
                // A class is set for every definition, even without the class-state component.
                // When there is no FairyClassState, the continue below skips that class's ability
                // steps but not its set step.
                var classes = new ClassStage();
                classes.session = session;
                classes.cs = player.GetComponent<FairyClassState>();

                foreach (ClassDef def in ClassDefs.All)
                {
                    var classCase = new ClassCase();
                    classCase.stage = classes;
                    classCase.cid = def.Id;
                    yield return session.Step("class set " + classCase.cid, classCase.SetClass, 0.5f);
                    if (classes.cs == null) continue;

                    yield return session.Step("class primary " + classCase.cid, classCase.Primary, 1.5f);
                    // For the Druid, an extra close-picker step runs between the primary and the
                    // secondary.
                    if (classCase.cid == "Druid")
                        yield return session.Step("class primary " + classCase.cid + " (close picker)", classCase.ClosePicker, 0.5f);

                    yield return session.Step("class secondary " + classCase.cid, classCase.Secondary, 1.5f);
                    // Barbarian, Fighter and Monk primaries get a toggle-off step, and Barbarian
                    // and Paladin secondaries get one too. The Barbarian therefore runs both.
                    // Labels carry the class id, so each recorded step names its class.
                    if (classCase.cid == "Barbarian" || classCase.cid == "Fighter" || classCase.cid == "Monk")
                        yield return session.Step("class primary " + classCase.cid + " (toggle off)", classCase.PrimaryOff, 0.5f);
                    if (classCase.cid == "Barbarian" || classCase.cid == "Paladin")
                        yield return session.Step("class secondary " + classCase.cid + " (toggle off)", classCase.SecondaryOff, 0.5f);
                }
            }

            // Spells, cast at a dummy placed in front of the player
            if (all || scope == "spells")
            {
                // The class is switched to Wizard directly, not through a step, before any spell
                // is cast. It stays Wizard until a later stage or the final restore changes it.
                var spells = new SpellStage();
                spells.session = session;
                spells.traits = player.GetComponent<FairyTraits>();
                PlayerClass.Set(player, "Wizard");

                // Without FairyTraits the whole spell loop is skipped, but the dismiss-summons
                // step after it still runs.
                if (spells.traits != null)
                {
                    foreach (FairySpellDef def in FairySpellDefs.All)
                    {
                        var spell = new SpellCase();
                        spell.stage = spells;
                        spell.ab = def.Id;
                        // Spells found by FefSpellData.TryGet are not cast in this loop. The out
                        // value is not used here.
                        if (FefSpellData.TryGet(spell.ab, out FefSpell known)) continue;

                        // ReadyForCast and the eitr top-up run before every single spell, not once
                        // for the stage.
                        session.ReadyForCast();
                        player.AddEitr(1000f);

                        // The dummy is moved only for damaging spells, and only when a dummy
                        // exists. This method sets session.dummy to null and never assigns it
                        // again, so any dummy here was made elsewhere through the session.
                        if (session.damaging.Contains(spell.ab) && session.dummy != null)
                        {
                            Vector3 forward = session.AimDirection();
                            Rigidbody body = session.dummy.GetComponent<Rigidbody>();
                            // These three abilities get the dummy 2.5 units ahead; every other
                            // damaging spell gets 4.5. Example: a player at (0,0,0) aiming along
                            // +z puts the dummy at (0,0,2.5) for ShockingGrasp and at (0,0,4.5)
                            // for Fireball.
                            float range = spell.ab == FairyAbility.ShockingGrasp || spell.ab == FairyAbility.WildClaws || spell.ab == FairyAbility.RadiantBurst ? 2.5f : 4.5f;
                            Vector3 spot = player.transform.position + forward * range;
                            if (body != null)
                            {
                                // A kinematic rigidbody stops physics from pushing the dummy off
                                // the spot. Both the body and the transform are set, and
                                // SyncTransforms pushes the new transform into the physics scene
                                // at once, before the cast. The dummy is then put in the
                                // ForestMonsters faction each time it is placed.
                                body.isKinematic = true;
                                body.position = spot;
                            }
                            session.dummy.transform.position = spot;
                            Physics.SyncTransforms();
                            session.dummy.m_faction = Character.Faction.ForestMonsters;
                        }

                        // Health is read just before the cast. With no dummy the reading is 0,
                        // which later makes the result line say 0 damage rather than NOEFFECT.
                        float healthBefore = session.dummy != null ? session.dummy.GetHealth() : 0f;
                        // The extra 2.5-second wait below happens only when the first reading
                        // shows no damage yet, so spells that hit at once cost no extra time.
                        yield return session.Step("spell " + spell.ab, spell.Cast, 1.5f);

                        // Projectiles may still be on their way.
                        if (session.damaging.Contains(spell.ab) && session.dummy != null && session.dummy.GetHealth() >= healthBefore - 0.01f)
                            yield return new WaitForSeconds(2.5f);

                        // Only damaging spells are judged here and counted toward noEffect; other
                        // spells are not measured against the dummy.
                        if (session.damaging.Contains(spell.ab))
                        {
                            // Health is read again after any extra wait, so a projectile that
                            // lands late still counts as a hit.
                            float healthAfter = session.dummy != null ? session.dummy.GetHealth() : 0f;
                            // A drop of 0.01 or less counts as no damage. Example: 100 before and
                            // 99.995 after gives NOEFFECT, while 100 and 88 logs 12 damage. A dead
                            // dummy always counts as hit, whatever its health reading.
                            if (session.dummy != null && !session.dummy.IsDead() && healthAfter >= healthBefore - 0.01f)
                            {
                                noEffect++;
                                noEffectSpells.Add(spell.ab.ToString());
                                Log("NOEFFECT spell " + spell.ab + " - the dummy in front of you took no damage");
                            }
                            else
                            {
                                // The amount uses one optional decimal, so 12.34 prints as 12.3
                                // and 12 prints as 12.
                                Log("  dealt " + (healthBefore - healthAfter).ToString("0.#") + " damage: " + spell.ab);
                            }
                        }

                        // These three spells are switched off by an extra step after their cast.
                        if (spell.ab == FairyAbility.Prestidigitation || spell.ab == FairyAbility.MinorIllusion || spell.ab == FairyAbility.EnlargeReduce)
                            yield return session.Step("spell " + spell.ab + " (toggle off)", spell.ToggleOff, 0.5f);
                    }
                }

                // Runs once after the spell loop, whether or not any spell was cast.
                yield return session.Step("spells: dismiss summons", spells.DismissSummons, 0.5f);
            }

            // Subclasses
            if (all || scope == "subclasses")
            {
                // SubclassStage shares the class-state and trait components with every
                // SubclassCase. Each case carries one SubclassDef.
                var subclasses = new SubclassStage();
                subclasses.session = session;
                subclasses.cs = player.GetComponent<FairyClassState>();
                subclasses.traits = player.GetComponent<FairyTraits>();

                foreach (SubclassDef def in SubclassDefs.All)
                {
                    var subclass = new SubclassCase();
                    subclass.stage = subclasses;
                    subclass.sd = def;
                    yield return session.Step("subclass set " + subclass.sd.Id, subclass.SetSubclass, 0.2f);
                    // The set and active-check steps run for every subclass. The primary,
                    // secondary and toggle steps need FairyClassState, while the hooks step always
                    // runs.
                    yield return session.Step("subclass active " + subclass.sd.Id, subclass.CheckActive, 0.1f);

                    if (subclasses.cs != null)
                    {
                        yield return session.Step("subclass " + subclass.sd.Id + " primary", subclass.Primary, 0.8f);
                        // The picker step depends on the subclass's parent class id, as with the
                        // Druid in the classes stage.
                        if (subclass.sd.ClassId == "Druid")
                            yield return session.Step("subclass " + subclass.sd.Id + " close picker", subclass.ClosePicker, 0.3f);
                        yield return session.Step("subclass " + subclass.sd.Id + " secondary", subclass.Secondary, 0.8f);
                    }

                    yield return session.Step("subclass " + subclass.sd.Id + " hooks", subclasses.Hooks, 0.8f);

                    // Toggle-off steps follow the same class ids as in the classes stage: the
                    // first for Barbarian, Fighter and Monk, the second for Barbarian and Paladin.
                    if (subclasses.cs != null && (subclass.sd.ClassId == "Barbarian" || subclass.sd.ClassId == "Fighter" || subclass.sd.ClassId == "Monk"))
                        yield return session.Step("subclass " + subclass.sd.Id + " toggle off", subclass.ToggleOff, 0.2f);
                    if (subclasses.cs != null && (subclass.sd.ClassId == "Barbarian" || subclass.sd.ClassId == "Paladin"))
                        yield return session.Step("subclass " + subclass.sd.Id + " toggle off 2", subclass.ToggleOffAgain, 0.2f);
                }

                // The stored subclass is cleared here. The subclass from before the run comes back
                // only in the final restore.
                yield return session.Step("subclass clear", session.ClearSubclass, 0.1f);
            }

            // Feats
            if (all || scope == "feats")
            {
                // All feats are turned on in one pass and off in a second, so every feat is active
                // at the same time before any is switched off.
                if (session.feats != null)
                {
                    foreach (FairyFeat feat in Enum.GetValues(typeof(FairyFeat)))
                    {
                        var on = new FeatOnCase();
                        on.session = session;
                        on.ff = feat;
                        yield return session.Step("feat on " + feat, on.TurnOn, 0.3f);
                    }

                    foreach (FairyFeat feat in Enum.GetValues(typeof(FairyFeat)))
                    {
                        var off = new FeatOffCase();
                        off.session = session;
                        off.ff = feat;
                        yield return session.Step("feat off " + feat, off.TurnOff, 0.1f);
                    }

                    // The four observant steps run in a fixed order, going by their labels: pins
                    // are placed, rescanned with at most five kept, cleared by turning the feat
                    // off, then checked as gone.
                    session.ReadyForCast();
                    yield return session.Step("observant pins nearby (1-5)", session.ObservantPinsNearby, 1.5f);
                    yield return session.Step("observant rescan keeps <= 5 pins", session.ObservantRescan, 0.2f);
                    yield return session.Step("observant off clears pins", session.ObservantOff, 0.3f);
                    yield return session.Step("observant pins gone", session.ObservantPinsGone, 0.1f);
                }

                // This check runs for the feats scope even when the player has no feat component.
                yield return session.Step("controller binding parse", CheckControllerBindingParse, 0.1f);
            }

            // v107
            if (all || scope == "v107")
            {
                // V107Stage keeps values that several v107 steps share: the trait component, the
                // wild-shape entry, the mimic and the smelter. Background, deity, alignment,
                // multiclass, beginner mode and bounties are restored right around the steps that
                // change them.
                var v107 = new V107Stage();
                v107.session = session;
                v107.traits107 = player.GetComponent<FairyTraits>();

                yield return session.Step("v107 status effects registered", CheckStatusEffectsRegistered, 0.1f);
                yield return session.Step("v107 items registered", CheckV107ItemsRegistered, 0.1f);
                yield return session.Step("v107 locations registered", CheckV107LocationsRegistered, 0.1f);
                yield return session.Step("v107 hand flame", session.HandFlame, 0.6f);
                yield return session.Step("v107 hand flame out", session.HandFlameOut, 0.4f);

                // The raw fef_ws_seen entry is stored on the stage before the wild-shape unlock
                // step, as null when the key is absent.
                v107.wsBefore = player.m_customData.TryGetValue("fef_ws_seen", out string seen) ? seen : null;
                yield return session.Step("v107 wild shape unlocks", v107.WildShapeUnlocks, 0.1f);
                yield return session.Step("v107 journal + titles", session.JournalAndTitles, 0.1f);

                // Each background is checked in turn, then the background saved before the loop is
                // set back.
                var backgroundBefore = FairyBackgrounds.Get(player);
                foreach (FairyBackgrounds.Def def in FairyBackgrounds.All)
                {
                    var background = new BackgroundCase();
                    background.stage = v107;
                    background.b = def;
                    yield return session.Step("v107 background " + background.b.Id, background.Check, 0.1f);
                }
                FairyBackgrounds.Set(player, backgroundBefore);

                var deityBefore = FairyDeities.Get(player);
                var alignmentBefore = FefAlignment.Get(player);
                // Alignment is forced to U (second argument true) before the deity checks.
                // Afterwards the earlier deity is restored. The earlier alignment is written back
                // only if HasChosen is true or it was not U. When neither holds, nothing is
                // written, and the forced U stays, which equals the earlier value.
                FefAlignment.Set(player, "U", true);
                foreach (FairyDeities.Def def in FairyDeities.All)
                {
                    var deity = new DeityCase();
                    deity.stage = v107;
                    deity.dd = def;
                    yield return session.Step("v107 deity " + deity.dd.Id, deity.Check, 0.2f);
                }
                FairyDeities.Set(player, deityBefore);
                if (FefAlignment.HasChosen(player) || alignmentBefore != "U")
                    FefAlignment.Set(player, alignmentBefore, true);

                // The raw fef_multiclass value is read through CD_Get and handed back to
                // FairyMulticlass.Set after the step.
                var multiclassBefore = CD_Get(player, "fef_multiclass");
                yield return session.Step("v107 multiclass spells", session.MulticlassSpells, 0.1f);
                FairyMulticlass.Set(player, multiclassBefore);

                // Beginner mode is saved as a bool and set back right after its step.
                bool beginnerBefore = FairyBeginnerMode.On(player);
                yield return session.Step("v107 beginner mode", v107.BeginnerMode, 0.1f);
                FairyBeginnerMode.Set(player, beginnerBefore);

                // Bounties are restored at the custom-data level. A key that did not exist before
                // is removed rather than written back, so it is absent again afterwards, as it was
                // before the run.
                string bountiesBefore = CD_Get(player, "fef_bounties");
                yield return session.Step("v107 bounties", session.Bounties, 0.1f);
                if (bountiesBefore == null)
                    player.m_customData.Remove("fef_bounties");
                else
                    player.m_customData["fef_bounties"] = bountiesBefore;

                yield return session.Step("v107 dice", CheckDice, 0.1f);
                // Make room runs before the scroll, wand, pearl and magic-item steps that follow
                // it in this order.
                yield return session.Step("v107 make room", session.MakeRoom, 0.2f);

                // Each scroll spell is read after a fresh ReadyForCast, as in the spell loop.
                foreach (FairyAbility scrollSpell in FairyMagicItems.ScrollSpells)
                {
                    var scroll = new ScrollCase();
                    scroll.stage = v107;
                    scroll.sa = scrollSpell;
                    session.ReadyForCast();
                    yield return session.Step("v107 scroll " + scroll.sa, scroll.Read, 1.2f);
                }

                yield return session.Step("v107 wand + pearl", session.WandAndPearl, 1.2f);
                yield return session.Step("v107 equip magic items", session.EquipMagicItems, 0.3f);
                // The mimic field is cleared before the spawn and dies steps that both work on the
                // same stage.
                v107.mimic = null;
                yield return session.Step("v107 mimic spawn", v107.MimicSpawn, 1.5f);
                yield return session.Step("v107 mimic dies", v107.MimicDies, 1.5f);
                yield return session.Step("v107 steed summon", session.SteedSummon, 2f);
                yield return session.Step("v107 steed dismiss", session.SteedDismiss, 0.5f);
                yield return session.Step("v107 familiar", session.V107Familiar, 1.5f);
                yield return session.Step("v107 familiar dismiss", session.V107FamiliarDismiss, 0.6f);
                yield return session.Step("v107 concentration", v107.Concentration, 0.3f);
                yield return session.Step("v107 conditions", session.Conditions, 1.5f);
                // The smelter field is cleared before the three smelter steps, the last of which
                // is the cleanup.
                v107.smelter = null;
                yield return session.Step("v107 smelter feed", v107.SmelterFeed, 1f);
                yield return session.Step("v107 smelter feed 2", v107.SmelterFeedAgain, 1f);
                yield return session.Step("v107 smelter cleanup", v107.SmelterCleanup, 0.5f);
                yield return session.Step("v107 translations + compat", CheckTranslationsAndCompat, 0.1f);
            }

            // v110
            if (all || scope == "v110")
            {
                // V110Stage snapshots ability scores, 5e state, race, class, subclass, multiclass
                // and level bonus before any v110 step. These snapshots sit on the stage that the
                // closing v110 restore step belongs to.
                var v110 = new V110Stage();
                v110.session = session;
                v110.t110 = player.GetComponent<FairyTraits>();
                // Absent custom-data keys are stored as null, not as an empty string, so absent
                // and empty values stay distinct.
                v110.abilBefore = player.m_customData.TryGetValue("fef_abil", out string abil) ? abil : null;
                v110.stateBefore = player.m_customData.TryGetValue("fef_5e", out string state5e) ? state5e : null;
                v110.raceBefore110 = Race.Get(player);
                v110.classBefore110 = PlayerClass.Get(player);
                v110.subBefore110 = Subclass.GetStored(player);
                v110.mcBefore110 = FairyMulticlass.Get(player);
                v110.bonusBefore110 = PlayerLevel.Bonus(player);

                // Steps run in the listed order, and some form sequences: the three max-health
                // steps are setup, fill and check, and healing revives is followed by healing
                // revived.
                yield return session.Step("v110 ability scores", session.AbilityScores, 0.2f);
                yield return session.Step("v110 proficiency + DC", session.ProficiencyAndDc, 0.1f);
                yield return session.Step("v110 slot tables", session.SlotTables, 0.2f);
                yield return session.Step("v110 spend + upcast", session.SpendAndUpcast, 0.3f);
                yield return session.Step("v110 cast uses a slot", v110.CastUsesSlot, 2.2f);
                yield return session.Step("v110 no slots blocks", v110.NoSlotsBlocks, 2.2f);
                yield return session.Step("v110 innate spell", session.InnateSpell, 0.2f);
                yield return session.Step("v110 hit points + rests", session.HitPointsAndRests, 0.3f);
                yield return session.Step("v110 max health sticks (setup)", session.MaxHealthSetup, 2.5f);
                yield return session.Step("v110 max health sticks (fill)", session.MaxHealthFill, 2.5f);
                yield return session.Step("v110 max health sticks", session.MaxHealthSticks, 0.5f);
                yield return session.Step("v110 class resources", session.ClassResources, 0.3f);
                yield return session.Step("v110 class key uses resource", session.ClassKeyUsesResource, 0.3f);
                yield return session.Step("v110 attack roll + advantage", session.AttackRollAndAdvantage, 0.3f);
                yield return session.Step("v110 death saves", session.DeathSaves, 0.2f);
                yield return session.Step("v110 healing revives", session.HealingRevives, 0.6f);
                yield return session.Step("v110 healing revived", session.HealingRevived, 0.1f);
                yield return session.Step("v110 downed is shared", session.DownedIsShared, 1.2f);
                yield return session.Step("v110 downed pose + stabilize", session.DownedPoseAndStabilize, 0.2f);
                yield return session.Step("v110 point buy + rolls", CheckPointBuyAndRolls, 0.1f);
                yield return session.Step("v110 session zero window", session.SessionZeroWindow, 0.5f);
                yield return session.Step("v110 ability score improvement", session.AbilityScoreImprovement, 0.1f);
                yield return session.Step("v110 prepared + known spells", v110.PreparedAndKnownSpells, 0.2f);
                // The v120 and v111 labels sit inside this block, so they run only with all or
                // v110.
                yield return session.Step("v120 cantrips known", v110.CantripsKnown, 0.2f);
                yield return session.Step("v110 choice locks", session.ChoiceLocks, 0.1f);
                yield return session.Step("v110 valheim window scale", session.WindowScale, 0.1f);
                yield return session.Step("v110 sheet + cost text", session.SheetAndCostText, 0.1f);
                yield return session.Step("v110 familiar height", session.FamiliarHeight, 4f);
                yield return session.Step("v110 familiar high overhead", session.FamiliarHighOverhead, 0.5f);
                yield return session.Step("v110 ritual casting", v110.RitualCasting, 0.3f);
                yield return session.Step("v111 ability tiles", session.AbilityTiles, 0.1f);
                yield return session.Step("v111 identity on the zdo", session.IdentityOnZdo, 0.1f);
                yield return session.Step("v111 flying skill", session.FlyingSkill, 0.1f);
                yield return session.Step("v110 restore", v110.Restore, 0.1f);
            }

            // Downed view
            if (scope == "downview")
            {
                // The downed view runs only for its own scope, never under all. DownviewOn is a
                // method of this class, while DownviewOff belongs to the session.
                var downview = new DownviewStage();
                downview.session = session;
                downview.dv = player.GetComponent<FifthEdDowned>();

                yield return session.Step("downview on", DownviewOn, 0.5f);
                yield return session.Step("downview go down", downview.GoDown, 3f);
                yield return session.Step("downview alert + pin", downview.AlertAndPin, 6f);
                yield return session.Step("downview stabilize over rpc", downview.StabilizeOverRpc, 1.5f);
                yield return session.Step("downview stable", downview.Stable, 5f);
                yield return session.Step("downview wake", downview.Wake, 1f);
                yield return session.Step("downview back up", downview.BackUp, 0.1f);
                yield return session.Step("downview off", session.DownviewOff, 0.1f);
            }

            // Race looks
            if (scope == "looks")
            {
                // Looks runs only for its own scope. The race before the stage is kept on the
                // stage for its restore step.
                var looks = new LooksStage();
                looks.session = session;
                looks.raceBeforeLooks = Race.Get(player);
                looks.cmd = new RaceLookCommand();

                foreach (string race in new[] { "MoonbloodHide", "MoonbloodFang", "MoonbloodSwift" })
                {
                    var look = new LooksCase();
                    look.stage = looks;
                    look.race = race;
                    // Each of the three races gets a front step and a side step, with the largest
                    // per-step value in this file, 8.
                    yield return session.Step("looks " + look.race + " front", look.Front, 8f);
                    yield return session.Step("looks " + look.race + " side", look.Side, 8f);
                }

                yield return session.Step("looks restore", looks.Restore, 0.5f);
            }

            // Bestiary
            if (all || scope == "bestiary")
            {
                // Bestiary spawns, kills and checks every monster in FefBestiaryData.All, three
                // steps each. Then come the regeneration, absorb, split, save and on-hit sequences
                // and a final cleanup.
                var bestiary = new BestiaryStage();
                bestiary.session = session;

                yield return session.Step("bestiary registered", CheckBestiaryRegistered, 0.1f);
                yield return session.Step("bestiary real models", CheckBestiaryRealModels, 0.1f);

                foreach (FefMonsterDef def in FefBestiaryData.All)
                {
                    var monster = new BestiaryCase();
                    monster.stage = bestiary;
                    monster.def = def;
                    // Each case starts with no monster before its spawn step.
                    monster.mon = null;
                    yield return session.Step("bestiary " + monster.def.Id + " spawns", monster.Spawn, 0.6f);
                    yield return session.Step("bestiary " + monster.def.Id + " dies", monster.Kill, 0.8f);
                    yield return session.Step("bestiary " + monster.def.Id + " dead", monster.CheckDead, 0.1f);
                }

                // The troll, golem and jelly fields, with their health and count baselines, are
                // reset before their sequences. Each sequence ends with a check or cleanup step.
                bestiary.t1 = null;
                bestiary.hp1 = 0f;
                yield return session.Step("bestiary regen: troll heals", bestiary.TrollHeals, 2.5f);
                yield return session.Step("bestiary regen: fire stops it", bestiary.FireStopsRegen, 0.5f);
                yield return session.Step("bestiary regen: stays stopped", bestiary.RegenStaysStopped, 2.5f);
                yield return session.Step("bestiary regen: check + cleanup", bestiary.RegenCleanup, 0.5f);
                bestiary.g = null;
                yield return session.Step("bestiary absorb: iron golem heals from fire", bestiary.GolemAbsorbsFire, 0.5f);
                yield return session.Step("bestiary absorb: check", bestiary.AbsorbCheck, 0.5f);
                bestiary.jelly = null;
                bestiary.before = 0;
                yield return session.Step("bestiary split: ochre jelly", bestiary.JellySplits, 0.8f);
                yield return session.Step("bestiary split: check + cleanup", bestiary.SplitCleanup, 0.8f);
                // The save and on-hit steps are session methods, so they do not use the bestiary
                // stage's fields.
                yield return session.Step("bestiary saves: DC 99 fails, DC 1 resists", session.SavesByDc, 0.5f);
                yield return session.Step("bestiary saves: failed save keeps effect", session.FailedSaveKeepsEffect, 0.5f);
                yield return session.Step("bestiary saves: DC 1 resisted (unless natural 1)", session.LowDcResisted, 0.2f);
                yield return session.Step("bestiary on-hit effect via damage", session.OnHitEffect, 0.5f);
                // BestiaryCleanup runs once, at the end of the stage.
                yield return session.Step("bestiary cleanup", BestiaryCleanup, 1f);
            }

            // Creature photos
            if (scope == "photo")
            {
                var photo = new PhotoStage();
                photo.session = session;
                // Photos go to fef-photos under the BepInEx root; CreateDirectory does nothing if
                // the folder already exists. The time of day is pinned through EnvMan's debug
                // fields, so every shot is taken at the same time. After the loop the debug switch
                // is turned off, not set back to any earlier value.
                photo.dir = Path.Combine(Paths.BepInExRootPath, "fef-photos");
                Directory.CreateDirectory(photo.dir);
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                // The owlbear status and head bone name are logged before any shot.
                Log("  owlbear: " + FefOwlbear.Status + " (head bone '" + FefOwlbear.HeadBoneName + "')");

                var ids = FefCreatureModels.Applied.ToList();
                // Owlbear goes first, but only when its status starts with "applied". The other
                // ids are those FefCreatureModels reports as applied, copied into a list so the
                // insert is possible.
                if (FefOwlbear.Status.StartsWith("applied")) ids.Insert(0, "Owlbear");

                foreach (string id in ids)
                {
                    var shot = new PhotoCase();
                    shot.stage = photo;
                    shot.id = id;
                    // Each shot looks up its bestiary definition by id. The seven steps take one
                    // creature from spawn to cleanup before the next creature starts.
                    shot.def = FefBestiary.ById(shot.id);
                    shot.mon = null;
                    shot.ai = null;
                    yield return session.Step("photo " + shot.id + " spawn", shot.Spawn, 1.5f);
                    yield return session.Step("photo " + shot.id + " facing you", shot.FacingYou, 1f);
                    yield return session.Step("photo " + shot.id + " side", shot.Side, 1f);
                    yield return session.Step("photo " + shot.id + " moving", shot.Moving, 1.2f);
                    yield return session.Step("photo " + shot.id + " moving capture", shot.MovingCapture, 1.5f);
                    yield return session.Step("photo " + shot.id + " moving capture 2", shot.MovingCaptureAgain, 1f);
                    yield return session.Step("photo " + shot.id + " cleanup", shot.Cleanup, 0.5f);
                }

                EnvMan.instance.m_debugTimeOfDay = false;
            }

            // v112
            if (all || scope == "v112")
            {
                // V112Stage keeps the trait, class-state and wild-shape components and the class
                // and subclass from before the stage. v112 restore is the last step of the block.
                var v112 = new V112Stage();
                v112.session = session;
                v112.tr = player.GetComponent<FairyTraits>();
                v112.cs112 = player.GetComponent<FairyClassState>();
                v112.ws = player.GetComponent<WildShapeVisual>();
                v112.clsBefore = PlayerClass.Get(player);
                v112.subBefore = Subclass.GetStored(player);

                yield return session.Step("v112 icons embedded", CheckIconsEmbedded, 0.1f);
                yield return session.Step("v112 summon catalogs", CheckSummonCatalogs, 0.1f);

                // Each tuple holds an ability, a creature name and a count. Only the ability is
                // read here, for labels and to choose the branch; the SummonCase receives the
                // whole tuple.
                var summons = new[]
                {
                    (FairyAbility.ConjureAnimals, "Giant Rat", 8),
                    (FairyAbility.ConjureMinorElementals, "Ice Mephit", 4),
                    (FairyAbility.ConjureElemental, "Air Elemental", 1)
                };
                foreach (var conjure in summons)
                {
                    var summon = new SummonCase();
                    summon.stage = v112;
                    summon.c0 = conjure;
                    // Labels use the ability name from Item1, for example "v112 cast
                    // ConjureAnimals".
                    yield return session.Step("v112 cast " + summon.c0.Item1, summon.Cast, 1.5f);
                    yield return session.Step("v112 check " + summon.c0.Item1, summon.Check, 0.2f);
                    // Conjure Elemental is never dismissed here; it gets two hostility steps
                    // instead. The other two summons end with a dismiss step.
                    if (summon.c0.Item1 == FairyAbility.ConjureElemental)
                    {
                        yield return session.Step("v112 elemental turns hostile", summon.TurnsHostile, 1.2f);
                        yield return session.Step("v112 hostile elemental stays hostile", summon.StaysHostile, 0.3f);
                    }
                    else
                    {
                        yield return session.Step("v112 dismiss " + summon.c0.Item1, summon.Dismiss, 0.8f);
                    }
                }

                v112.garg = null;
                yield return session.Step("v112 planar binding", v112.PlanarBinding, 1.2f);
                yield return session.Step("v112 planar binding result", v112.PlanarBindingResult, 0.3f);
                yield return session.Step("v112 wild shape rules", session.WildShapeRules, 0.1f);

                // Wild-shape keys come from WildShapeFormKey and are copied with ToList before the
                // loop. Each form is entered, attacks, heavy-attacks and reverts. The attack,
                // heavy and revert steps are stage methods, so they act on whichever form the case
                // entered.
                foreach (string key in FefWildShapeForms.Forms.Select(WildShapeFormKey).ToList())
                {
                    var form = new WildShapeCase();
                    form.stage = v112;
                    form.k = key;
                    yield return session.Step("v112 wild shape " + form.k, form.Enter, 1f);
                    yield return session.Step("v112 wild shape " + form.k + " attack", v112.WildShapeAttack, 1.6f);
                    yield return session.Step("v112 wild shape " + form.k + " heavy", v112.WildShapeHeavy, 1.6f);
                    yield return session.Step("v112 wild shape " + form.k + " revert", v112.WildShapeRevert, 0.5f);
                }

                // Every familiar form is summoned and checked as built. A single dismiss step
                // follows all of them.
                foreach (FairyFamiliar.FormDef def in FairyFamiliar.Forms)
                {
                    var familiar = new FamiliarCase();
                    familiar.stage = v112;
                    familiar.fk = def.Key;
                    yield return session.Step("v112 familiar " + familiar.fk, familiar.Summon, 1.4f);
                    yield return session.Step("v112 familiar " + familiar.fk + " built", familiar.CheckBuilt, 0.1f);
                }

                yield return session.Step("v112 familiar dismiss", session.V112FamiliarDismiss, 0.6f);
                // The pet field is cleared before the beast warden sequence of bond, harder hits,
                // commands, death and rebond wait.
                v112.pet = null;
                yield return session.Step("v112 beast warden bond", v112.BeastWardenBond, 1f);
                yield return session.Step("v112 beast warden hits harder", v112.BeastWardenHitsHarder, 0.5f);
                yield return session.Step("v112 beast warden commands", v112.BeastWardenCommands, 0.3f);
                yield return session.Step("v112 beast warden death", v112.BeastWardenDeath, 1f);
                yield return session.Step("v112 beast warden rebond wait", v112.BeastWardenRebondWait, 0.5f);
                yield return session.Step("v112 restore", v112.Restore, 0.3f);
            }

            // v112 photos
            if (scope == "photo112")
            {
                // Uses the same photo folder and pinned time of day as the photo scope. The class
                // is switched to Druid, with the earlier class kept on the stage.
                var photo112 = new Photo112Stage();
                photo112.session = session;
                photo112.dir = Path.Combine(Paths.BepInExRootPath, "fef-photos");
                Directory.CreateDirectory(photo112.dir);
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                photo112.tr = player.GetComponent<FairyTraits>();
                photo112.ws = player.GetComponent<WildShapeVisual>();
                photo112.clsBefore = PlayerClass.Get(player);
                PlayerClass.Set(player, "Druid");

                foreach (string key in FefWildShapeForms.Forms.Select(WildShapeFormKey).ToList())
                {
                    var shape = new PhotoWildShapeCase();
                    shape.stage = photo112;
                    shape.k = key;
                    yield return session.Step("photo ws " + shape.k, shape.Enter, 1.5f);
                    yield return session.Step("photo ws " + shape.k + " shot", shape.Shot, 0.8f);
                    yield return session.Step("photo ws " + shape.k + " turn", shape.Turn, 0.6f);
                    yield return session.Step("photo ws " + shape.k + " front shot", shape.FrontShot, 0.8f);
                    yield return session.Step("photo ws " + shape.k + " turn back", shape.TurnBack, 0.2f);
                    yield return session.Step("photo ws " + shape.k + " attack", photo112.Attack, 0.35f);
                    yield return session.Step("photo ws " + shape.k + " attack shot", shape.AttackShot, 1.5f);
                    yield return session.Step("photo ws " + shape.k + " exit", photo112.Exit, 0.5f);
                }

                // Skip(1) leaves out the first familiar form.
                foreach (FairyFamiliar.FormDef def in FairyFamiliar.Forms.Skip(1))
                {
                    var familiar = new PhotoFamiliarCase();
                    familiar.stage = photo112;
                    familiar.fk = def.Key;
                    yield return session.Step("photo familiar " + familiar.fk, familiar.Summon, 2f);
                    yield return session.Step("photo familiar " + familiar.fk + " shot", familiar.Shot, 0.8f);
                }

                yield return session.Step("photo familiar off", session.PhotoFamiliarOff, 0.5f);
                yield return session.Step("photo picker", photo112.Picker, 1f);
                yield return session.Step("photo picker shot", photo112.PickerShot, 1f);
                // ClosePicker here is a method of this class, not a stage member. The class-state
                // component is fetched just before the wild-shape picker steps.
                yield return session.Step("photo picker close", ClosePicker, 0.3f);
                photo112.csP = player.GetComponent<FairyClassState>();
                yield return session.Step("photo ws picker", photo112.WildShapePicker, 1f);
                yield return session.Step("photo ws picker shot", photo112.WildShapePickerShot, 1f);
                yield return session.Step("photo ws picker close", photo112.WildShapePickerClose, 0.3f);
                yield return session.Step("photo summon rats", photo112.SummonRats, 3f);
                yield return session.Step("photo summon rats shot", photo112.SummonRatsShot, 1f);
                yield return session.Step("photo summon air", photo112.SummonAir, 3f);
                yield return session.Step("photo summon air shot", photo112.SummonAirShot, 1f);
                yield return session.Step("photo cleanup", photo112.Cleanup, 0.5f);
                // The time-of-day debug switch is turned off, not set back to any earlier value.
                EnvMan.instance.m_debugTimeOfDay = false;
            }

            // Later feature sets, each in its own test class
            if (all || scope == "v120" || scope == "photo120" || scope == "anim")
                yield return FefSelfTest120.Run(player, scope, all, session.Step, Log, session.GetDummy, session.PlaceDummy, session.AimDirection);
            // Each later set runs only for its exact scope or alias. Among these sets, only v120
            // (with photo120 and anim), v126, v129, v130 and v131 also run under all, and v120
            // gets the dummy helpers too. Sets run in the listed order, not by number, so v130
            // runs after v131.
            if (scope == "v121")
                yield return FefSelfTest121.Run(player, session.Step, Log);
            if (scope == "v122")
                yield return FefSelfTest122.Run(player, session.Step, Log);
            if (scope == "v123")
                yield return FefSelfTest123.Run(player, session.Step, Log);
            if (scope == "grid")
                yield return FefSelfTest123.FefSelfTestGrid.Run(player, session.Step, Log);
            if (scope == "v125")
                yield return FefSelfTest125.Run(player, session.Step, Log);
            if (all || scope == "v126")
                yield return FefSelfTest126.Run(player, session.Step, Log);
            if (all || scope == "v129" || scope == "realm")
                yield return FefSelfTest129.Run(player, session.Step, Log);
            if (all || scope == "v131" || scope == "companions")
                yield return FefSelfTest131.Run(player, session.Step, Log);
            if (scope == "v132" || scope == "fixes")
                yield return FefSelfTest132.Run(player, session.Step, Log);
            if (scope == "v133" || scope == "tables")
                yield return FefSelfTest133.Run(player, session.Step, Log);
            if (all || scope == "v130" || scope == "turns")
                yield return FefSelfTest130.Run(player, session.Step, Log);
            if (scope == "v134" || scope == "combatplus")
                yield return FefSelfTest134.Run(player, session.Step, Log);
            if (scope == "v135" || scope == "realmplus")
                yield return FefSelfTest135.Run(player, session.Step, Log);
            if (scope == "v136" || scope == "campaignfiles")
                yield return FefSelfTest136.Run(player, session.Step, Log);
            if (scope == "v137" || scope == "xp")
                yield return FefSelfTest137.Run(player, session.Step, Log);
            if (scope == "v138" || scope == "scope2")
                yield return FefSelfTest138.Run(player, session.Step, Log);
            if (scope == "v139" || scope == "wild")
                yield return FefSelfTest139.Run(player, session.Step, Log);
            // Overnight runs three sets in a row. Shared aliases also run several sets: round139
            // runs v143 to v147; round140 runs v148, v149 and v150; classes151 runs v169 and v209;
            // sheettabs runs v197 and v210; dm3 runs v178, v212 and v215; campaign2 runs v214 and
            // v218.
            if (scope == "overnight")
            {
                yield return FefSelfTest138.Run(player, session.Step, Log);
                yield return FefSelfTest139.Run(player, session.Step, Log);
                yield return FefSelfTest140.Run(player, session.Step, Log);
            }
            if (scope == "v140" || scope == "night")
                yield return FefSelfTest140.Run(player, session.Step, Log);
            if (scope == "v141" || scope == "portal")
                yield return FefSelfTest141.Run(player, session.Step, Log);
            if (scope == "v142" || scope == "work")
                yield return FefSelfTest142.Run(player, session.Step, Log);
            if (scope == "v143" || scope == "jobs139" || scope == "round139")
                yield return FefSelfTest143.Run(player, session.Step, Log);
            if (scope == "v144" || scope == "tb139" || scope == "round139")
                yield return FefSelfTest144.Run(player, session.Step, Log);
            if (scope == "v145" || scope == "paths" || scope == "round139")
                yield return FefSelfTest145.Run(player, session.Step, Log);
            if (scope == "v146" || scope == "ui139" || scope == "round139")
                yield return FefSelfTest146.Run(player, session.Step, Log);
            if (scope == "v147" || scope == "fights139" || scope == "round139")
                yield return FefSelfTest147.Run(player, session.Step, Log);
            if (scope == "v148" || scope == "round140")
                yield return FefSelfTest148.Run(player, session.Step, Log);
            if (scope == "v149" || scope == "paths140" || scope == "round140")
                yield return FefSelfTest149.Run(player, session.Step, Log);
            if (scope == "chestshot")
                yield return FefSelfTest148.RunShot(player, session.Step, Log);
            if (scope == "v150" || scope == "gauntlet" || scope == "round140")
                yield return FefSelfTest150.Run(player, session.Step, Log);
            if (scope == "v151" || scope == "maze" || scope == "megamaze")
                yield return FefSelfTest151.Run(player, session.Step, Log);
            if (scope == "v152" || scope == "maze2")
                yield return FefSelfTest152.Run(player, session.Step, Log);
            if (scope == "v153" || scope == "maze3")
                yield return FefSelfTest153.Run(player, session.Step, Log);
            if (scope == "v154" || scope == "maze4")
                yield return FefSelfTest154.Run(player, session.Step, Log);
            if (scope == "v155" || scope == "flymaze")
                yield return FefSelfTest155.Run(player, session.Step, Log);
            if (scope == "v156" || scope == "repair")
                yield return FefSelfTest156.Run(player, session.Step, Log);
            if (scope == "v157" || scope == "maze5")
                yield return FefSelfTest157.Run(player, session.Step, Log);
            if (scope == "v173" || scope == "maze6")
                yield return FefSelfTest173.Run(player, session.Step, Log);
            if (scope == "v174" || scope == "work2")
                yield return FefSelfTest174.Run(player, session.Step, Log);
            if (scope == "v161" || scope == "rules151")
                yield return FefSelfTest161.Run(player, session.Step, Log);
            if (scope == "v163" || scope == "realmfix151")
                yield return FefSelfTest163.Run(player, session.Step, Log);
            if (scope == "v162" || scope == "races151")
                yield return FefSelfTest162.Run(player, session.Step, Log);
            if (scope == "v160" || scope == "bugs151")
                yield return FefSelfTest160.Run(player, session.Step, Log);
            if (scope == "v158" || scope == "roundtrip")
                yield return FefSelfTest158.Run(player, session.Step, Log);
            if (scope == "v164" || scope == "summons151")
                yield return FefSelfTest164.Run(player, session.Step, Log);
            if (scope == "v159" || scope == "turns2")
                yield return FefSelfTest159.Run(player, session.Step, Log);
            if (scope == "v165" || scope == "ui151")
                yield return FefSelfTest165.Run(player, session.Step, Log);
            if (scope == "v168" || scope == "bestiary151")
                yield return FefSelfTest168.Run(player, session.Step, Log);
            if (scope == "v166" || scope == "autodm")
                yield return FefSelfTest166.Run(player, session.Step, Log);
            if (scope == "v167" || scope == "spells151")
                yield return FefSelfTest167.Run(player, session.Step, Log);
            if (scope == "v172" || scope == "systems151")
                yield return FefSelfTest172.Run(player, session.Step, Log);
            if (scope == "v169" || scope == "classes151")
                yield return FefSelfTest169.Run(player, session.Step, Log);
            if (scope == "v170" || scope == "world151")
                yield return FefSelfTest170.Run(player, session.Step, Log);
            if (scope == "v171" || scope == "story151")
                yield return FefSelfTest171.Run(player, session.Step, Log);
            if (scope == "v175" || scope == "round160")
                yield return FefSelfTest175.Run(player, session.Step, Log);
            if (scope == "v176" || scope == "story")
                yield return FefSelfTest176.Run(player, session.Step, Log);
            if (scope == "v177" || scope == "dm2")
                yield return FefSelfTest177.Run(player, session.Step, Log);
            if (scope == "v178" || scope == "dm3")
                yield return FefSelfTest178.Run(player, session.Step, Log);
            if (scope == "v179" || scope == "voice")
                yield return FefSelfTest179.Run(player, session.Step, Log);
            if (scope == "v180" || scope == "gear")
                yield return FefSelfTest180.Run(player, session.Step, Log);
            if (scope == "v181" || scope == "racelooks")
                yield return FefSelfTest181.Run(player, session.Step, Log);
            if (scope == "v182" || scope == "armory")
                yield return FefSelfTest182.Run(player, session.Step, Log);
            if (scope == "v183" || scope == "potions")
                yield return FefSelfTest183.Run(player, session.Step, Log);
            if (scope == "v184" || scope == "itemfx")
                yield return FefSelfTest184.Run(player, session.Step, Log);
            if (scope == "v185" || scope == "wings")
                yield return FefSelfTest185.Run(player, session.Step, Log);
            if (scope == "v186" || scope == "creatures")
                yield return FefSelfTest186.Run(player, session.Step, Log);
            if (scope == "v187" || scope == "racesliders")
                yield return FefSelfTest187.Run(player, session.Step, Log);
            if (scope == "v188" || scope == "outfits")
                yield return FefSelfTest188.Run(player, session.Step, Log);
            if (scope == "v189" || scope == "portraits")
                yield return FefSelfTest189.Run(player, session.Step, Log);
            if (scope == "v190" || scope == "attacks")
                yield return FefSelfTest190.Run(player, session.Step, Log);
            if (scope == "v191" || scope == "bows")
                yield return FefSelfTest191.Run(player, session.Step, Log);
            if (scope == "v192" || scope == "glide")
                yield return FefSelfTest192.Run(player, session.Step, Log);
            if (scope == "v193" || scope == "joinfriend")
                yield return FefSelfTest193.Run(player, session.Step, Log);
            if (scope == "v194" || scope == "invopen")
                yield return FefSelfTest194.Run(player, session.Step, Log);
            if (scope == "v195" || scope == "mmoui")
                yield return FefSelfTest195.Run(player, session.Step, Log);
            if (scope == "v196" || scope == "spellpick")
                yield return FefSelfTest196.Run(player, session.Step, Log);
            if (scope == "v197" || scope == "sheettabs")
                yield return FefSelfTest197.Run(player, session.Step, Log);
            if (scope == "v198" || scope == "logtabs")
                yield return FefSelfTest198.Run(player, session.Step, Log);
            if (scope == "v199" || scope == "ribbonnav")
                yield return FefSelfTest199.Run(player, session.Step, Log);
            if (scope == "v200" || scope == "compequip")
                yield return FefSelfTest200.Run(player, session.Step, Log);
            if (scope == "v201" || scope == "partyhud")
                yield return FefSelfTest201.Run(player, session.Step, Log);
            if (scope == "v202" || scope == "shrines")
                yield return FefSelfTest202.Run(player, session.Step, Log);
            if (scope == "v203" || scope == "ammo")
                yield return FefSelfTest203.Run(player, session.Step, Log);
            if (scope == "v204" || scope == "configmigrate")
                yield return FefSelfTest204.Run(player, session.Step, Log);
            if (scope == "v206" || scope == "houserules")
                yield return FefSelfTest206.Run(player, session.Step, Log);
            if (scope == "v207" || scope == "eitrcasting")
                yield return FefSelfTest207.Run(player, session.Step, Log);
            if (scope == "v209" || scope == "beastshape" || scope == "classes151")
                yield return FefSelfTest209.Run(player, session.Step, Log);
            if (scope == "v210" || scope == "levelup" || scope == "sheettabs")
                yield return FefSelfTest210.Run(player, session.Step, Log);
            if (scope == "v211" || scope == "dicewarm")
                yield return FefSelfTest211.Run(player, session.Step, Log);
            if (scope == "v212" || scope == "dmwait" || scope == "dm3")
                yield return FefSelfTest212.Run(player, session.Step, Log);
            if (scope == "v213" || scope == "realmcleanup")
                yield return FefSelfTest213.Run(player, session.Step, Log);
            if (scope == "v214" || scope == "campaign2")
                yield return FefSelfTest214.Run(player, session.Step, Log);
            if (scope == "v215" || scope == "compchoose" || scope == "dm3")
                yield return FefSelfTest215.Run(player, session.Step, Log);
            if (scope == "v216" || scope == "chase2")
                yield return FefSelfTest216.Run(player, session.Step, Log);
            if (scope == "v217" || scope == "campchar")
                yield return FefSelfTest217.Run(player, session.Step, Log);
            if (scope == "v218" || scope == "relics" || scope == "campaign2")
                yield return FefSelfTest218.Run(player, session.Step, Log);
            if (scope == "v219" || scope == "itemgrowth")
                yield return FefSelfTest219.Run(player, session.Step, Log);
            if (scope == "v220" || scope == "lootaudit")
                yield return FefSelfTest220.Run(player, session.Step, Log);
            if (scope == "v221" || scope == "externalassets")
                yield return FefSelfTest221.Run(player, session.Step, Log);
            if (scope == "v252" || scope == "hippogriff3d")
                yield return FefSelfTest252.Run(player, session.Step, Log);
            if (scope == "v254" || scope == "hippomount")
                yield return FefSelfTest254.Run(player, session.Step, Log);
            if (scope == "v253" || scope == "orc3d")
                yield return FefSelfTest253.Run(player, session.Step, Log);
            // An argument may follow the scope after a colon, and the text after the first colon
            // is passed on. Example: dragonborn3d:front passes front, while v255 or plain
            // dragonborn3d pass null. StartsWith is called on scope, so a null scope cannot get
            // past this line.
            if (scope == "v255" || scope == "dragonborn3d" || scope.StartsWith("dragonborn3d:"))
                yield return FefSelfTest255.Run(player, session.Step, Log, scope.Contains(":") ? scope.Substring(scope.IndexOf(':') + 1) : null);
            // Slot saves follow the same argument rule: slotsaves:2 passes 2.
            if (scope == "v274" || scope == "slotsaves" || scope.StartsWith("slotsaves:"))
                yield return FefSelfTest274.Run(player, session.Step, Log, scope.Contains(":") ? scope.Substring(scope.IndexOf(':') + 1) : null);
            // DumpDeepNorth runs as a single step rather than through a test class.
            if (scope == "deepnorthdump")
                yield return session.Step("deepnorthdump", DumpDeepNorth, 0.1f);
            if (scope == "v222" || scope == "deepnorth")
                yield return FefSelfTest222.Run(player, session.Step, Log);
            if (scope == "v223" || scope == "petscaling")
                yield return FefSelfTest223.Run(player, session.Step, Log);
            if (scope == "v251" || scope == "exportdata")
                yield return FefSelfTest251.Run(player, session.Step, Log);
            if (scope == "v250" || scope == "phbmulti")
                yield return FefSelfTest250.Run(player, session.Step, Log);
            if (scope == "v249" || scope == "boons")
                yield return FefSelfTest249.Run(player, session.Step, Log);
            if (scope == "v248" || scope == "injuries")
                yield return FefSelfTest248.Run(player, session.Step, Log);
            if (scope == "v247" || scope == "components")
                yield return FefSelfTest247.Run(player, session.Step, Log);
            if (scope == "v246" || scope == "madness")
                yield return FefSelfTest246.Run(player, session.Step, Log);
            if (scope == "v245" || scope == "faith")
                yield return FefSelfTest245.Run(player, session.Step, Log);
            if (scope == "v244" || scope == "tasha")
                yield return FefSelfTest244.Run(player, session.Step, Log);
            if (scope == "v243" || scope == "underwater")
                yield return FefSelfTest243.Run(player, session.Step, Log);
            if (scope == "v242" || scope == "sidekicks")
                yield return FefSelfTest242.Run(player, session.Step, Log);
            if (scope == "v241" || scope == "compspells")
                yield return FefSelfTest241.Run(player, session.Step, Log);
            if (scope == "v240" || scope == "duels")
                yield return FefSelfTest240.Run(player, session.Step, Log);
            if (scope == "v239" || scope == "pbp")
                yield return FefSelfTest239.Run(player, session.Step, Log);
            if (scope == "v238" || scope == "crafting")
                yield return FefSelfTest238.Run(player, session.Step, Log);
            if (scope == "v237" || scope == "hazards")
                yield return FefSelfTest237.Run(player, session.Step, Log);
            if (scope == "v236" || scope == "chain")
                yield return FefSelfTest236.Run(player, session.Step, Log);
            if (scope == "v235" || scope == "naval")
                yield return FefSelfTest235.Run(player, session.Step, Log);
            if (scope == "v234" || scope == "planes")
                yield return FefSelfTest234.Run(player, session.Step, Log);
            if (scope == "v233" || scope == "epic")
                yield return FefSelfTest233.Run(player, session.Step, Log);
            if (scope == "v232" || scope == "mounts")
                yield return FefSelfTest232.Run(player, session.Step, Log);
            if (scope == "v231" || scope == "curses")
                yield return FefSelfTest231.Run(player, session.Step, Log);
            if (scope == "v230" || scope == "sentient")
                yield return FefSelfTest230.Run(player, session.Step, Log);
            if (scope == "v229" || scope == "siege")
                yield return FefSelfTest229.Run(player, session.Step, Log);
            if (scope == "v228" || scope == "dungeon")
                yield return FefSelfTest228.Run(player, session.Step, Log);
            if (scope == "v227" || scope == "maze7")
                yield return FefSelfTest227.Run(player, session.Step, Log);
            if (scope == "v226" || scope == "level20")
                yield return FefSelfTest226.Run(player, session.Step, Log);
            if (scope == "v225" || scope == "keylink")
                yield return FefSelfTest225.Run(player, session.Step, Log);
            if (scope == "v224" || scope == "games2")
                yield return FefSelfTest224.Run(player, session.Step, Log);
            if (scope == "v208" || scope == "swim")
                yield return FefSelfTest208.Run(player, session.Step, Log);
            if (scope == "v205" || scope == "settings")
                yield return FefSelfTest205.Run(player, session.Step, Log);

            // Terrain reset
            if (scope == "terrainreset")
            {
                // The terrain site is fixed, 15.5 units along z from the home field, and serves
                // the teleport, reset and ground-comparison steps.
                var terrain = new TerrainResetStage();
                terrain.session = session;
                terrain.site = new Vector3(-21f, 0f, -24f);
                yield return session.Step("terrainreset: to the site", terrain.ToSite, 8f);
                yield return session.Step("terrainreset: reset the zone", terrain.ResetZone, 3f);
                yield return session.Step("terrainreset: ground now matches the world generator", terrain.CheckGround, 0.1f);
            }

            // Stand-alone runners: testinv is a single session step, and the perf, maze walk and
            // subclass tab scopes call extra entry points on test classes that also serve other
            // scopes.
            if (scope == "testinv")
                yield return session.Step("testinv: room in the bags", session.RoomInBags, 0.1f);
            if (scope == "perf160")
                yield return FefSelfTest175.RunPerf(player, session.Step, Log);
            if (scope == "mazewalk")
                yield return FefSelfTest151.RunWalk(player, session.Step, Log);
            if (scope == "perf139")
                yield return FefSelfTest143.RunPerf(player, session.Step, Log);
            if (scope == "perf138")
                yield return FefSelfTest142.RunPerf(player, session.Step, Log);
            if (scope == "subclasstab")
                yield return FefSelfTest133.RunSubclassTab(player, session.Step, Log);

            // Realm tours
            if (scope == "realmtour")
            {
                // Tour scopes set the static TourList before RunTour. It is not reset afterwards,
                // so it keeps the last list used; realmsample uses Sample(8).
                FefSelfTest129.TourList = FefSelfTest129.Tour;
                yield return FefSelfTest129.RunTour(player, session.Step, Log);
            }
            if (scope == "realmfix139")
            {
                FefSelfTest129.TourList = FefSelfTest129.Fix139;
                yield return FefSelfTest129.RunTour(player, session.Step, Log);
            }
            if (scope == "realmsample")
            {
                FefSelfTest129.TourList = FefSelfTest129.Sample(8);
                yield return FefSelfTest129.RunTour(player, session.Step, Log);
            }
            if (scope == "realmtour3")
            {
                FefSelfTest129.TourList = FefSelfTest129.Tour3;
                yield return FefSelfTest129.RunTour(player, session.Step, Log);
            }
            if (scope == "realmtour2")
            {
                FefSelfTest129.TourList = FefSelfTest129.Tour2;
                yield return FefSelfTest129.RunTour(player, session.Step, Log);
            }

            if (scope == "v124")
                yield return FefSelfTest124.Run(player, session.Step, Log);

            if (scope == "trailer" || scope == "trailergrid")
            {
                // GridOnly is true only for trailergrid and is set back to false once the trailer
                // run returns.
                FefTrailer.GridOnly = scope == "trailergrid";
                yield return FefTrailer.Run(player, session.Step, Log);
                FefTrailer.GridOnly = false;
            }

            // Items
            if (all || scope == "items")
            {
                // Items also runs under all. Make room comes first, then the registration check.
                // Drink, wear, throw and charged loops each filter FefSrdItemsData.Items with
                // their own predicate, so one item can appear in more than one loop.
                yield return session.Step("items make room", session.ItemsMakeRoom, 0.1f);
                yield return session.Step("items registered", CheckItemsRegistered, 0.1f);

                foreach (SrdItemDef item in FefSrdItemsData.Items.Where(IsDrinkable))
                {
                    var drink = new DrinkCase();
                    drink.session = session;
                    drink.d = item;
                    yield return session.Step("items drink " + drink.d.Id, drink.Drink, 0.4f);
                }

                // Giant strength is checked in its own step, after all the drinks.
                yield return session.Step("items potion of giant strength sets STR", session.GiantStrength, 0.2f);

                foreach (SrdItemDef item in FefSrdItemsData.Items.Where(IsWearable))
                {
                    var wear = new WearCase();
                    wear.session = session;
                    wear.d = item;
                    yield return session.Step("items wear " + wear.d.Id, wear.Wear, 0.3f);
                }

                foreach (SrdItemDef item in FefSrdItemsData.Items.Where(IsThrowable))
                {
                    var toss = new ThrowCase();
                    toss.session = session;
                    toss.d = item;
                    yield return session.Step("items throw " + toss.d.Id, toss.Throw, 0.4f);
                }

                foreach (SrdItemDef item in FefSrdItemsData.Items.Where(IsCharged))
                {
                    var charged = new ChargedCase();
                    charged.session = session;
                    charged.d = item;
                    yield return session.Step("items charged " + charged.d.Id, charged.Use, 1.2f);
                }

                yield return session.Step("items rune enchants the weapon", session.RuneEnchant, 0.3f);
                yield return session.Step("items armor enchant", session.ArmorEnchant, 0.1f);

                // Tiers 1 to 7 inclusive give seven roll steps.
                for (int tier = 1; tier <= 7; tier++)
                {
                    var loot = new LootTierCase();
                    // LootTierCase receives only the tier, not the session.
                    loot.t = tier;
                    yield return session.Step("items loot roll tier " + loot.t, loot.Roll, 0.05f);
                }
            }

            // Stat hooks run only under all, after every other stage.
            if (all)
                yield return session.Step("stat hooks (max hp/carry/armor/speed/stealth)", session.StatHooks, 0.2f);

            // Put everything back.
            try
            {
                // The restore sits in a try. An exception stops the rest of the restore but is
                // logged, and the unhook, Running reset and summary below still happen. The dummy
                // is destroyed only if it is alive and its net view is valid; a dead dummy is left
                // alone here.
                if (session.dummy != null && !session.dummy.IsDead() && session.dummy.m_nview != null && session.dummy.m_nview.IsValid())
                    session.dummy.m_nview.Destroy();

                // Race, class and subclass go back to the values captured at the start, whatever
                // the stages set in between.
                Race.Set(player, raceBefore);
                PlayerClass.Set(player, classBefore);
                Subclass.Set(player, subclassBefore);

                // Every feat is set active according to whether it was owned at the start. Feats
                // gained during the run are turned off, and feats lost during the run come back.
                if (session.feats != null)
                {
                    foreach (FairyFeat feat in Enum.GetValues(typeof(FairyFeat)))
                        session.feats.SetActive(feat, featsBefore.Contains(feat));
                }

                // Credit for any entry not held at the start is revoked. This removes the grant
                // made at the start of the run and any credit a step added; credit held before the
                // run is never revoked.
                foreach (BossLevelTable.Entry entry in BossLevelTable.All)
                {
                    if (!bossesBefore.Contains(entry.Key)) BossCredit.Revoke(player, entry.Key);
                }

                // God mode goes back to its state from before the run.
                if (player != null) player.SetGodMode(godModeBefore);

                // Parked stacks go back into the inventory, and a stack that AddItem refuses is
                // dropped 1 unit above the player. Example: 5 parked stacks with 2 refused logs
                // "restored 5 parked stacks (2 dropped at your feet)".
                if (player != null && session.parked.Count > 0)
                {
                    int dropped = 0;
                    foreach (ItemDrop.ItemData item in session.parked)
                    {
                        if (!player.GetInventory().AddItem(item))
                        {
                            ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
                            dropped++;
                        }
                    }
                    Log("  restored " + session.parked.Count + " parked stacks (" + dropped + " dropped at your feet)");
                }
            }
            catch (Exception e)
            {
                // Only the exception text is logged; no failure is counted for it.
                Log("restore threw: " + e);
            }

            // The hook is removed and the flag cleared only here, so reaching these lines is what
            // lets the next run start.
            Application.logMessageReceived -= OnUnityLog;
            Running = false;

            // Example: "selftest done: 40 passed, 2 failed, 1 damaging spells hit nothing.
            // (FireBolt)", followed by one FAIL line per recorded failure. noEffect is counted
            // only in the spells stage, so it is 0 for other scopes.
            var summary = new StringBuilder();
            summary.AppendFormat("selftest done: {0} passed, {1} failed, {2} damaging spells hit nothing.", session.pass, session.fail, noEffect);
            if (noEffectSpells.Count > 0)
                summary.Append(" (" + string.Join(", ", noEffectSpells) + ")");
            foreach (string failure in session.failures)
                summary.Append("\n  FAIL " + failure);

            Log(summary.ToString());
            // global:: picks the game's Console class in the global namespace rather than
            // System.Console. The summary is printed only when a console instance exists.
            global::Console.instance?.Print(summary.ToString());
        }
    }
}
