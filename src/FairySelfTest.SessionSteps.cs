/*
 * Runs the checks of a selftest inside the game. Static checks confirm that the plug-in's
 * bindings, status effects, items, locations, creatures, icons and summon catalogs are registered.
 * A Session carries the live player, the pass and fail counts and the objects the steps share.
 * Small stage and case classes each bind one piece of data (a race id, a class id, a spell, a
 * creature def, an item def) to parameterless methods, so the runner can hand each one to
 * Session.Step as an Action. Stages hold values that one step records and a later step reads, so
 * their steps must run in the order they are built, with Step's wait letting the game advance
 * between them. Many steps put back the player data they changed before their last Check, because
 * a failing Check throws and ends the step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // The state of one selftest run and the steps of its general stages (FairySelfTest.2 builds
    // them). A step is a method the runner hands to Step; a false check throws and fails it.
    public static partial class FairySelfTest
    {
        /// <summary>
        /// The four kind tests sort SRD item defs into the drink, wear, throw and charged-use cases
        /// at the end of the file. Potions and food both count as drinkable; each of the other
        /// three tests matches exactly one SrdKind.
        /// </summary>
        private static bool IsDrinkable(SrdItemDef d) => d.Kind == SrdKind.Potion || d.Kind == SrdKind.Food;
        private static bool IsWearable(SrdItemDef d) => d.Kind == SrdKind.Worn;
        private static bool IsThrowable(SrdItemDef d) => d.Kind == SrdKind.Throwable;
        private static bool IsCharged(SrdItemDef d) => d.Kind == SrdKind.Charged;

        /// <summary>
        /// Screenshots from the looks cases go into a fef-photos folder under the BepInEx root.
        /// LooksCase creates that folder before every capture, so it does not need to exist when
        /// the run starts.
        /// </summary>
        private static string PhotoDir => Path.Combine(Paths.BepInExRootPath, "fef-photos");

        /// <summary>Every controller binding the plug-in binds parses: a chord to modifier + button, None to unbound.</summary>
        private static void CheckControllerBindingParse()
        {
            // A chord is a modifier and a main button joined by '+'. LB+RT must come back as
            // JoyLBumper held with JoyRTrigger pressed, in that order, or the message shows what
            // it parsed to.
            FairyPad.Binding chord = FairyPad.Parse("LB+RT");
            Check(chord.Modifier == "JoyLBumper" && chord.Main == "JoyRTrigger", "LB+RT parsed to " + chord.Modifier + "+" + chord.Main);
            // An explicit None and a chord that repeats one button must both come back with no
            // main button. The scan below relies on that null main button to tell an entry that is
            // unbound or broken.
            Check(FairyPad.Parse("None").Main == null && FairyPad.Parse("LB+LB").Main == null, "None or a broken chord is not unbound");
            // An entry fails when it is null, or when its value is not None yet parses to no main
            // button. Because && binds tighter than ||, a None value is never parsed at all, and a
            // null entry is listed as '(unbound entry)' instead of by its key.
            List<string> bad = FairyPad.AllEntries().Where(e => e == null || e.Value != "None" && FairyPad.Parse(e.Value).Main == null)
                .Select(e => e == null ? "(unbound entry)" : e.Definition.Key + "=" + e.Value).ToList();
            Check(bad.Count == 0, "bindings that do not parse: " + string.Join(", ", bad));
        }

        /// <summary>Every FairyStatusEffects hash is a status effect in ObjectDB.</summary>
        private static void CheckStatusEffectsRegistered()
        {
            // Reflection reads every public static field of FairyStatusEffects and keeps only the
            // int ones, each a status effect hash. GetValue(null) works because the fields are
            // static. The names of the fields whose hash ObjectDB does not know are listed in the
            // failure.
            List<string> missing = typeof(FairyStatusEffects).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(f => f.FieldType == typeof(int) && ObjectDB.instance.GetStatusEffect((int)f.GetValue(null)) == null).Select(f => f.Name).ToList();
            Check(missing.Count == 0, "status effects not in ObjectDB: " + string.Join(", ", missing));
        }

        /// <summary>The worn and usable magic items and every scroll are items in ObjectDB.</summary>
        private static void CheckV107ItemsRegistered()
        {
            // The six single magic items are joined with one scroll prefab per scroll spell, so a
            // scroll missing for any spell shows up under its own prefab name. The message lists
            // at most eight names and adds ', ...' when there are more.
            List<string> missing = new[] { FairyMagicItems.Boots, FairyMagicItems.Cloak, FairyMagicItems.Ring, FairyMagicItems.Wand, FairyMagicItems.Pearl, FairyMagicItems.RevivifyScroll }
                .Concat(FairyMagicItems.ScrollSpells.Select(FairyMagicItems.ScrollPrefab)).Where(n => ObjectDB.instance.GetItemPrefab(n) == null).ToList();
            Check(missing.Count == 0, missing.Count + " magic items not registered: " + string.Join(", ", missing.Take(8)) + (missing.Count > 8 ? ", ..." : ""));
        }

        /// <summary>The wayshrine, druid grove and wizard's ruin are in the zone system's locations, each with its shrine.</summary>
        private static void CheckV107LocationsRegistered()
        {
            foreach (string name in new[] { "FEF_Wayshrine", "FEF_DruidGrove", "FEF_WizardRuin" })
            {
                // A null location fails the first Check, which throws before loc.m_prefab is read.
                // The shrine search passes true, so a shrine on an inactive child of the location
                // prefab still counts.
                ZoneSystem.ZoneLocation loc = ZoneSystem.instance.m_locations.FirstOrDefault(l => l.m_prefabName == name);
                Check(loc != null, "location " + name + " is not in the zone system");
                Check(loc.m_prefab.Asset != null && loc.m_prefab.Asset.GetComponentInChildren<FairyShrine>(true) != null, name + " has no shrine");
            }
        }

        /// <summary>The chat dice: 2d6+3 adds up within 5-15, a lone d20 shows its roll, bad specs give null.</summary>
        private static void CheckDice()
        {
            // 2d6+3 totals at least 1+1+3 = 5 and at most 6+6+3 = 15. Any total outside 5-15
            // therefore means the dice sum or the modifier went wrong.
            string r = FairyDice.Roll("2d6+3");
            Check(r != null && r.StartsWith("rolls 2d6+3: "), "2d6+3 gave " + r);
            // The total is whatever follows the last '=' in the result text, trimmed. int.Parse
            // throws on any other text, and that failure fails the step like a false Check.
            int total = int.Parse(r.Substring(r.LastIndexOf('=') + 1).Trim());
            Check(total >= 5 && total <= 15, "2d6+3 totalled " + total);
            Check(FairyDice.Roll("") != null && FairyDice.Roll("d20").StartsWith("rolls d20: "), "a plain d20 gave " + FairyDice.Roll("d20"));
            // Each of these three specs must be refused with null: too many dice, a one-sided die,
            // and a word that is no spec. The plain d20 above must instead start with its own spec
            // text.
            Check(FairyDice.Roll("21d6") == null && FairyDice.Roll("d1") == null && FairyDice.Roll("fireball") == null, "a bad spec was rolled");
        }

        /// <summary>The plug-in's strings are in the game's localization and the compat report lists the loaded plug-ins.</summary>
        private static void CheckTranslationsAndCompat()
        {
            // CollectEnglish gathers the plug-in's fairy_ and fef_ entries with their English
            // text. An empty result fails here at once, so the FirstOrDefault below always has an
            // entry to pick.
            Dictionary<string, string> english = FairyTranslations.CollectEnglish();
            Check(english.Count > 0, "no fairy_/fef_ strings in the game's localization");
            // An entry whose text holds no '$' is chosen, so that localizing '$key' should give
            // the text back unchanged, with no further tokens inside it to be replaced.
            KeyValuePair<string, string> one = english.FirstOrDefault(kv => !kv.Value.Contains("$"));
            Check(Localization.instance.Localize("$" + one.Key) == one.Value, "$" + one.Key + " localizes to " + Localization.instance.Localize("$" + one.Key));
            string report = FairyCompat.Report();
            // The report must name this plug-in by its GUID in square brackets and must carry the
            // word Required., which the failure message ties to Jotunn.
            Check(report.Contains("[" + FairyRacePlugin.GUID + "]") && report.Contains("Required."), "the compat report misses this plug-in or Jotunn: " + report);
        }

        /// <summary>Point buy prices the standard array at the full budget; 4d6-drop-lowest stays in 3-18; rolls go to the class's abilities.</summary>
        private static void CheckPointBuyAndRolls()
        {
            // Point buy starts every score at 8. The standard array must cost exactly PointBudget,
            // and six 8s must cost nothing, so the price table is checked at both ends.
            Check(FefSessionZero.PointsSpent(FifthEd.StandardArray) == FefSessionZero.PointBudget, "the standard array costs " + FefSessionZero.PointsSpent(FifthEd.StandardArray));
            Check(FefSessionZero.PointsSpent(new[] { 8, 8, 8, 8, 8, 8 }) == 0, "all 8s cost " + FefSessionZero.PointsSpent(new[] { 8, 8, 8, 8, 8, 8 }));
            // Sixty rolls give the extremes a fair chance to show up. Keeping the best three of
            // four d6 can give no less than 1+1+1 = 3 and no more than 6+6+6 = 18.
            int[] rolls = Enumerable.Range(0, 60).Select(_ => FefSessionZero.Roll4d6()).ToArray();
            Check(rolls.All(v => v >= 3 && v <= 18), "a 4d6 roll out of 3-18: " + string.Join(", ", rolls));
            // AssignByClass sorts the rolled values into the abilities the class favours. Of 9,
            // 17, 11, 13, 12, 10 a Wizard must get the highest, 17, in INT and the lowest, 9, in
            // STR.
            int[] wizard = FefSessionZero.AssignByClass(new[] { 9, 17, 11, 13, 12, 10 }, "Wizard");
            Check(wizard[(int)Abil.INT] == 17 && wizard[(int)Abil.STR] == 9, "a Wizard's rolls went to " + string.Join(",", wizard));
        }

        /// <summary>Watches your own downed state as another player would see it.</summary>
        private static void DownviewOn() => FifthEdDowned.DebugSelfView = true;

        /// <summary>Every bestiary creature is a prefab in ZNetScene.</summary>
        private static void CheckBestiaryRegistered()
        {
            // Each bestiary def names the prefab that should be registered in ZNetScene. The
            // message counts the missing against the whole list, and when FefBestiary recorded
            // failures it appends up to eight of them.
            List<string> missing = FefBestiaryData.All.Where(d => ZNetScene.instance.GetPrefab(d.PrefabName) == null).Select(d => d.PrefabName).ToList();
            Check(missing.Count == 0, missing.Count + " of " + FefBestiaryData.All.Count + " bestiary creatures not registered: " + string.Join(", ", missing.Take(8))
                + (missing.Count > 8 ? ", ..." : "") + (FefBestiary.Failed.Count > 0 ? "; failed: " + string.Join(", ", FefBestiary.Failed.Take(8)) : ""));
        }

        /// <summary>Every creature that has a model in the creature bundle wears it.</summary>
        private static void CheckBestiaryRealModels()
        {
            // A creature counts as bare when FefCreatureModels wants a model for its id but that
            // id is not in Applied. Model problems are checked first. The bare message also says
            // when the fefcreatures bundle never loaded.
            List<string> bare = FefBestiaryData.All.Where(d => FefCreatureModels.Wants(d.Id) && !FefCreatureModels.Applied.Contains(d.Id)).Select(d => d.Id).ToList();
            Check(FefCreatureModels.Problems.Count == 0, "creature model problems: " + string.Join("; ", FefCreatureModels.Problems.Take(5)));
            Check(bare.Count == 0, bare.Count + " creatures without their model" + (FefCreatureModels.BundleLoaded ? "" : " (the fefcreatures bundle is not loaded)")
                + ": " + string.Join(", ", bare.Take(8)));
        }

        /// <summary>Removes the bestiary creatures the steps left alive.</summary>
        private static void BestiaryCleanup()
        {
            // Only characters that FefBestiary recognises and that still have a valid network view
            // are taken. The list is copied with ToList before any Destroy, so the loop never
            // walks the live character list while destroying from it.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && FefBestiary.Of(c) != null && c.m_nview != null && c.m_nview.IsValid()).ToList())
                c.m_nview.Destroy();
        }

        /// <summary>Every spell and every familiar form has its embedded icon.</summary>
        private static void CheckIconsEmbedded()
        {
            // Spell icons are looked up through FairyTraits.IconFor and checked against the
            // embedded set; a familiar form fails when its IconFor gives null. Both lists are
            // merged, and Distinct drops repeats because spells can share one icon name.
            List<string> missing = FairySpellDefs.All.Select(d => FairyTraits.IconFor(d.Id)).Where(i => !FairyEmbeddedIcons.Has(i))
                .Concat(FairyFamiliar.Forms.Where(f => FairyFamiliar.IconFor(f.Key) == null).Select(f => "familiar " + f.Key)).Distinct().ToList();
            Check(missing.Count == 0, missing.Count + " icons not embedded (" + FairyEmbeddedIcons.Count + " embedded): " + string.Join(", ", missing.Take(8)));
        }

        /// <summary>The conjure catalogs list the creatures the v112 casts summon, in their counts, and each is a registered prefab.</summary>
        private static void CheckSummonCatalogs()
        {
            // Beasts are taken up to CR 2 and elementals from CR 0 to 6, the same bounds the
            // conjure casts in SummonCase.Options offer from.
            List<FefSummons.SummonOption> beasts = FefSummons.Beasts(2f), elementals = FefSummons.Elementals(0f, 6f);
            // Each tuple names a creature and how many one cast must bring: a Giant Rat comes
            // eight at a time, an Ice Mephit four, an Air Elemental one, all as CountForCr works
            // out from the creature's CR value.
            foreach ((List<FefSummons.SummonOption> list, string name, int count) in new[] { (beasts, "Giant Rat", 8), (elementals, "Ice Mephit", 4), (elementals, "Air Elemental", 1) })
            {
                FefSummons.SummonOption o = list.FirstOrDefault(x => x.Name == name);
                Check(o != null, "no " + name + " in the summon catalogs");
                Check(FefSummons.CountForCr(o.CrV) == count, name + " (CR " + o.Cr + ") comes " + FefSummons.CountForCr(o.CrV) + " at a time, not " + count);
            }
            // Prefabs are de-duplicated before the ZNetScene lookup, since the beast and elemental
            // lists may share a prefab.
            List<string> missing = beasts.Concat(elementals).Select(o => o.Prefab).Distinct().Where(n => ZNetScene.instance.GetPrefab(n) == null).ToList();
            Check(missing.Count == 0, missing.Count + " summonable creatures not registered: " + string.Join(", ", missing.Take(8)));
        }

        /// <summary>Logs each Deep North creature: its prefab and its 5e profile.</summary>
        private static void DumpDeepNorth()
        {
            // No Check is made here, so this step always passes. The log lines show, for each Deep
            // North creature, whether it has a prefab and a 5e profile.
            foreach (string name in FefSelfTest222.Creatures)
            {
                FefProfile profile = FefCreatures.ForPrefab(name);
                Log("  " + name + ": " + (ZNetScene.instance.GetPrefab(name) != null ? "prefab" : "no prefab") + ", " + (profile != null ? profile.Type + " CR " + profile.Cr : "no 5e profile"));
            }
        }

        /// <summary>Every SRD item is an item in ObjectDB.</summary>
        private static void CheckItemsRegistered()
        {
            // Missing items are reported by SRD id, not by prefab name. Up to eight ids are
            // listed, and when FefSrdItems recorded failures, up to eight of those follow.
            List<string> missing = FefSrdItemsData.Items.Where(d => ObjectDB.instance.GetItemPrefab(d.Prefab) == null).Select(d => d.Id).ToList();
            Check(missing.Count == 0, missing.Count + " of " + FefSrdItemsData.Items.Count + " SRD items not registered: " + string.Join(", ", missing.Take(8))
                + (FefSrdItems.Failed.Count > 0 ? "; failed: " + string.Join(", ", FefSrdItems.Failed.Take(8)) : ""));
        }

        /// <summary>Closes an open picker window.</summary>
        private static void ClosePicker() => FefPicker.CloseIfOpen();

        /// <summary>
        /// Session is the one state object for a run. Every step of every stage reaches the player
        /// and the shared test objects through it, and its counters collect the totals.
        /// </summary>
        private sealed class Session
        {
            public Player player;
            /// <summary>
            /// pass and fail are raised only by Step, exactly one of them per step. failures keeps
            /// each failing step's name joined to its exception message.
            /// </summary>
            public int pass, fail;
            public List<string> failures;
            public FairyFeatState feats;
            /// <summary>
            /// parked holds the inventory stacks that MakeRoom and RoomInBags took out, so they can
            /// be given back after the steps.
            /// </summary>
            public List<ItemDrop.ItemData> parked;
            /// <summary>
            /// dummy is reused across steps while it is alive; GetDummy spawns a new one when it is
            /// null or dead.
            /// </summary>
            public Character dummy;
            public HashSet<FairyAbility> damaging;

            /// <summary>
            /// Runs one step: PASS or FAIL with the reason, and any Unity errors it raised, then
            /// waits before the next step.
            /// </summary>
            public IEnumerator Step(string name, Action action, float wait)
            {
                // The Unity errors logged so far are counted before the action runs. Only those
                // added during the step, Skip(errors) onward, are reported after it.
                int errors = _unityErrors.Count;
                try
                {
                    // Any exception fails the step, including one thrown by Check. It is caught
                    // here, so the run carries on with the next step.
                    action();
                    pass++;
                    Log("PASS " + name);
                }
                catch (Exception e)
                {
                    fail++;
                    failures.Add(name + ": " + e.Message);
                    Log("FAIL " + name + ": " + e.Message);
                }
                if (_unityErrors.Count > errors)
                    Log("  unity errors during " + name + ": " + string.Join(" | ", _unityErrors.Skip(errors).ToArray()));
                // Step is a coroutine: the runner yields it, and the wait gives the game frames to
                // act on what the step did before the next step reads the result.
                yield return new WaitForSeconds(wait);
            }

            /// <summary>
            /// The feat count walks every FairyFeat value and counts those the feat state owns. It
            /// gives 0 when there is no feat state.
            /// </summary>
            public string Describe() => "race " + Race.Get(player) + ", class " + PlayerClass.Get(player)
                + ", subclass " + Subclass.GetStored(player) + ", feats " + (feats != null ? Enum.GetValues(typeof(FairyFeat)).Cast<FairyFeat>().Count(feats.Owns) : 0);

            /// <summary>Full health, stamina and eitr, so no cast is blocked by the one before it.</summary>
            public void ReadyForCast()
            {
                player.Heal(player.GetMaxHealth());
                player.AddStamina(player.GetMaxStamina());
                player.AddEitr(player.GetMaxEitr());
            }

            /// <summary>The player's facing on the ground plane.</summary>
            public Vector3 AimDirection()
            {
                // Only the horizontal part of the facing is used, so things spawned ahead sit
                // level with the player. When the player looks almost straight up or down, the
                // flattened vector is shorter than 0.01 and world forward is used instead.
                Vector3 f = player.transform.forward;
                f.y = 0f;
                return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
            }

            /// <summary>The target dummy, a boar; a new one 4 m ahead when there is none or it died.</summary>
            public Character GetDummy()
            {
                // A living dummy is kept, so steps that hit it share one creature. A dead or
                // destroyed one is replaced.
                if (dummy != null && !dummy.IsDead()) return dummy;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Boar") : null;
                // Without a Boar prefab the dummy is cleared and null is returned. Callers Check
                // for null and report the prefab as missing.
                if (prefab == null) return dummy = null;
                // The new boar is placed 4 m ahead along the flattened facing and 0.3 m up, turned
                // to face back at the player.
                Vector3 at = player.transform.position + AimDirection() * 4f + Vector3.up * 0.3f;
                dummy = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-AimDirection())).GetComponent<Character>();
                return dummy;
            }

            /// <summary>Turns the player to look at the point, so aimed casts go there.</summary>
            public void PlaceDummy(Vector3 at) => player.SetLookDir((at - player.GetEyePoint()).normalized, 0f);

            /// <summary>
            /// Adds one of the def's prefab to the inventory and returns the new item data. The SRD
            /// cases take this method as their give delegate.
            /// </summary>
            public ItemDrop.ItemData GiveItem(SrdItemDef d) => player.GetInventory().AddItem(d.Prefab, 1, 1, 0, 0L, "", false, false);

            public void UnequipAll() => player.UnequipAllItems();

            /// <summary>Moves every unequipped stack aside; the restore gives them back.</summary>
            public void MakeRoom()
            {
                // Only unequipped stacks are moved, so worn gear stays on. The list is copied with
                // ToList before removing, because removing from the inventory while enumerating
                // its items would break the loop.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => !i.m_equipped).ToList())
                {
                    parked.Add(item);
                    player.GetInventory().RemoveItem(item);
                }
            }

            /// <summary>
            /// Same as MakeRoom, under the name the item steps use.
            /// </summary>
            public void ItemsMakeRoom() => MakeRoom();
            // Race and subclass are set and cleared by the console commands a player types.
            public void ClearRace() => global::Console.instance.TryRunCommand("race none");
            public void ClearSubclass() => global::Console.instance.TryRunCommand("subclass none");
            /// <summary>Observant on with a creature near: a scan pins 1 to 5 of them.</summary>
            public void ObservantPinsNearby()
            {
                // The feat is switched on and must then be in effect, not only owned, before the
                // scan runs.
                feats.SetActive(FairyFeat.Observant, true);
                Check(feats.Has(FairyFeat.Observant), "Observant is held but not in effect");
                // The boar dummy is the creature the scan should find near the player.
                Check(GetDummy() != null, "no creature to pin: the Boar prefab is not registered");
                feats.ForceObservantScan();
                // The scan must pin between one and five creatures. The message notes when there
                // is no minimap to put pins on.
                Check(feats.ObservantPinCount >= 1 && feats.ObservantPinCount <= 5, feats.ObservantPinCount + " observant pins" + (Minimap.instance == null ? " (no minimap)" : ""));
            }
            /// <summary>
            /// Both this method and the next dismiss the familiar, each under the name of the stage
            /// that calls it.
            /// </summary>
            public void V112FamiliarDismiss() => FairyFamiliar.Set(player, false);
            public void PhotoFamiliarOff() => FairyFamiliar.Set(player, false);

            /// <summary>
            /// A forced rescan must keep the pin count at five or below.
            /// </summary>
            public void ObservantRescan()
            {
                feats.ForceObservantScan();
                Check(feats.ObservantPinCount <= 5, feats.ObservantPinCount + " pins after a rescan");
            }
            /// <summary>
            /// ObservantOff and ObservantPinsGone run in that order: with the feat off, no pins may
            /// be left.
            /// </summary>
            public void ObservantOff() => feats.SetActive(FairyFeat.Observant, false);
            public void ObservantPinsGone() => Check(feats.ObservantPinCount == 0, feats.ObservantPinCount + " observant pins left with the feat off");
            /// <summary>Produce Flame's first cast puts a flame in the hand.</summary>
            public void HandFlame()
            {
                FairyTraits traits = player.GetComponent<FairyTraits>();
                Check(traits != null, "no spell traits on the player");
                // Resources are filled and any flame from an earlier run is put out, so this cast
                // is a first cast and must light the flame.
                ReadyForCast();
                FairyHandFlame.Extinguish(player);
                traits.DebugCast(FairyAbility.ProduceFlame);
                Check(FairyHandFlame.IsHeld(player), "Produce Flame left no flame in the hand");
            }
            /// <summary>The second cast hurls the held flame, and the hand is empty.</summary>
            public void HandFlameOut()
            {
                ReadyForCast();
                // Runs after HandFlame. With a flame already held, the same ability cast again
                // throws it, and the hand must then be empty.
                player.GetComponent<FairyTraits>().DebugCast(FairyAbility.ProduceFlame);
                Check(!FairyHandFlame.IsHeld(player), "the flame is still in the hand after it was hurled");
            }
            /// <summary>A journal entry is written last; Eikthyr's credit earns the Stag-Slayer, and a chosen title shows.</summary>
            public void JournalAndTitles()
            {
                // The journal data and the selected title are read first and put back before the
                // checks, so the test entry and the title choice do not stay on the player even
                // when a check throws.
                string journal = CD.Get(player, "fef_journal"), title = FairyTitles.Selected(player);
                FairyJournal.Log(player, "selftest entry");
                string last = FairyJournal.Entries(player).LastOrDefault();
                CD.Set(player, "fef_journal", journal);
                // The entry must end with ': selftest entry', whatever the journal writes before
                // the colon.
                Check(last != null && last.EndsWith(": selftest entry"), "the journal's last entry is " + last);
                FairyTitles.Def slayer = FairyTitles.Find("stagslayer");
                // The player must already hold Eikthyr's boss credit for the title to count as
                // earned.
                Check(BossCredit.Has(player, BossKey.Eikthyr) && slayer.Earned(player), "Eikthyr's credit does not earn " + slayer.Name);
                FairyTitles.Select(player, slayer.Id);
                string shown = FairyTitles.DisplayFor(player);
                // The previously chosen title is selected again before the shown title is checked.
                FairyTitles.Select(player, title);
                Check(shown == slayer.Name, "the chosen title shows as '" + shown + "'");
            }
            /// <summary>A Fighter who takes Wizard as a second class (one Wizard level under PHB multiclassing) learns Magic Missile from the Wizard's list.</summary>
            public void MulticlassSpells()
            {
                // The second class's level count is saved first and restored before the checks.
                string secondLevels = CD.Get(player, FefPhbMulticlass.KSecond);
                PlayerClass.Set(player, "Fighter");
                // Subclass and second class are cleared, so a plain Fighter must not yet know
                // Magic Missile.
                Subclass.Set(player, null);
                FairyMulticlass.Set(player, null);
                bool before = SpellAccess.Knows(player, FairyAbility.MagicMissile);
                FairyMulticlass.Set(player, "Wizard");
                // The Wizard side is given one level only when PHB multiclassing is on.
                if (FefPhbMulticlass.On) CD.Set(player, FefPhbMulticlass.KSecond, "1");
                bool after = SpellAccess.Knows(player, FairyAbility.MagicMissile);
                CD.Set(player, FefPhbMulticlass.KSecond, secondLevels);
                Check(FairyMulticlass.Get(player) == "Wizard", "the second class reads " + FairyMulticlass.Get(player));
                // The spell must come with the second class: unknown before, known after.
                Check(!before && after, "a level " + PlayerLevel.Level(player) + " Fighter/Wizard " + (before ? "knew Magic Missile before the second class" : "does not know Magic Missile"));
            }
            /// <summary>A hunt from today's board is accepted and counts its kills until it can be turned in.</summary>
            public void Bounties()
            {
                // Saved bounties are dropped, so the board and the active list start empty.
                player.m_customData.Remove("fef_bounties");
                // Haldor's board is asked for its offers and the first kill hunt is taken. None
                // means no kill target of the player's tier is a registered creature.
                FairyBounties.Bounty hunt = FairyBounties.Offers(player, "Haldor").FirstOrDefault(b => b.Type == "kill");
                Check(hunt != null, "no hunt on the board: no kill target of tier " + PrefabNames.Tier(player) + " is a registered creature");
                Check(FairyBounties.Accept(player, hunt), "the hunt was not accepted");
                // OnKill is called once per kill the hunt needs, with the hunt's own target, so
                // the count is exactly met after the loop.
                for (int i = 0; i < hunt.Needed; i++) FairyBounties.OnKill(player, hunt.Target);
                FairyBounties.Bounty active = FairyBounties.Active(player).FirstOrDefault();
                Check(active != null && FairyBounties.CanTurnIn(player, active), "after " + hunt.Needed + " kills the hunt reads " + active?.Describe());
            }
            /// <summary>An item from ObjectDB in the bag; fails when the item is not registered.</summary>
            public ItemDrop.ItemData GiveNamed(string prefab)
            {
                // An unregistered prefab fails here with a clear message before AddItem is tried.
                // A null item after that means the inventory had no room.
                Check(ObjectDB.instance.GetItemPrefab(prefab) != null, prefab + " is not a registered item");
                ItemDrop.ItemData item = player.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "", false, false);
                Check(item != null, "no room in the bag for " + prefab);
                return item;
            }

            /// <summary>The wand fires at the dummy and loses a charge; the pearl is spent once used.</summary>
            public void WandAndPearl()
            {
                Character target = GetDummy();
                Check(target != null, "no target for the wand: the Boar prefab is not registered");
                // The boar is moved to the ForestMonsters faction, and the player turned to its
                // centre, before the wand is used.
                target.m_faction = Character.Faction.ForestMonsters;
                PlaceDummy(target.GetCenterPoint());
                ItemDrop.ItemData wand = GiveNamed(FairyMagicItems.Wand), pearl = GiveNamed(FairyMagicItems.Pearl);
                player.UseItem(player.GetInventory(), wand, false);
                player.UseItem(player.GetInventory(), pearl, false);
                // A missing key reads as 'all' or 'no', so an item that never wrote its data fails
                // with a readable value. Both items are removed from the inventory before the
                // checks.
                string charges = wand.m_customData.TryGetValue("fef_charges", out string c) ? c : "all", used = pearl.m_customData.TryGetValue("fef_used", out string u) ? u : "no";
                player.GetInventory().RemoveItem(wand);
                player.GetInventory().RemoveItem(pearl);
                // With WandCharges of N, the wand must read N-1 after one use, compared with the
                // string stored under fef_charges.
                Check(charges == (FairyMagicItems.WandCharges - 1).ToString(), "the wand has " + charges + " charges after one use");
                Check(used == "1", "the pearl was not spent by its use");
            }
            /// <summary>The boots, cloak and ring each give their effect while worn.</summary>
            public void EquipMagicItems()
            {
                // Each item is paired with the status effect wearing it should give: boots and
                // Striding, cloak and Elvenkind, ring and FeatherFall.
                foreach ((string prefab, int effect) in new[] { (FairyMagicItems.Boots, FairyStatusEffects.Striding), (FairyMagicItems.Cloak, FairyStatusEffects.Elvenkind), (FairyMagicItems.Ring, FairyStatusEffects.FeatherFall) })
                {
                    ItemDrop.ItemData item = GiveNamed(prefab);
                    player.EquipItem(item, false);
                    // Read while the item is equipped; it is then unequipped and removed before
                    // the check, so a failure leaves nothing worn or held.
                    bool on = player.IsItemEquiped(item) && player.GetSEMan().HaveStatusEffect(effect);
                    player.UnequipItem(item, false);
                    player.GetInventory().RemoveItem(item);
                    Check(on, prefab + " worn gives no effect");
                }
            }
            /// <summary>
            /// Summons a steed and checks that one of the player's steeds is tamed. A failed summon
            /// names the missing Lox prefab when that is the cause. SteedDismiss must then find a
            /// steed to send away.
            /// </summary>
            public void SteedSummon()
            {
                Check(FairySteed.Summon(player), "no steed came" + (ZNetScene.instance.GetPrefab("Lox") == null ? ": the Lox prefab is not registered" : ""));
                Check(FairySteed.MySteeds(player).Any(c => c.IsTamed()), "the steed is not tamed to you");
            }
            public void SteedDismiss() => Check(FairySteed.DismissMine(player), "no steed to dismiss");
            /// <summary>
            /// Calls the raven familiar. V107FamiliarDismiss, the next step, checks that it was
            /// built and sends it away.
            /// </summary>
            public void V107Familiar()
            {
                ShowFamiliar(player, "raven");
                Check(FairyFamiliar.Has(player), "the familiar is not called");
            }
            /// <summary>The raven called by the step before came, and goes.</summary>
            public void V107FamiliarDismiss()
            {
                FairyFamiliar familiar = player.GetComponent<FairyFamiliar>();
                // Whether the raven got its model is read before it is dismissed. A missing crow
                // template is named as the likely cause.
                bool came = familiar != null && familiar.HasModel;
                FairyFamiliar.Set(player, false);
                Check(came, "no familiar came" + (WildShapeDiagnostics.GetTemplate("crow") == null ? ": there is no crow template" : ""));
                Check(!FairyFamiliar.Has(player), "the familiar is still called");
            }
            /// <summary>Prone, Frightened and Restrained as effects count as the 5e conditions.</summary>
            public void Conditions()
            {
                int[] effects = { FairyStatusEffects.Prone, FairyStatusEffects.Frightened, FairyStatusEffects.Restrained };
                // Each effect is applied for one second. FefCond.Active must read all three as
                // conditions, and the effects are removed before the check.
                foreach (int effect in effects) FairyStatusEffects.Apply(player, effect, 1f);
                List<Cond> active = FefCond.Active(player);
                foreach (int effect in effects) player.GetSEMan().RemoveStatusEffect(effect, true);
                Check(active.Contains(Cond.Prone) && active.Contains(Cond.Frightened) && active.Contains(Cond.Restrained), "conditions on: " + string.Join(", ", active));
            }
            /// <summary>The chosen base scores read back and feed the score; modifiers follow the 5e table.</summary>
            public void AbilityScores()
            {
                // Six base scores are set and must read back exactly, in order.
                int[] scores = { 8, 10, 12, 13, 14, 15 };
                FifthEd.SetBaseScores(player, scores);
                Check(FifthEd.BaseScores(player).SequenceEqual(scores), "base scores read back as " + string.Join(",", FifthEd.BaseScores(player)));
                int dex = FifthEd.Score(player, Abil.DEX);
                // Raising one base score by 2 must raise the final DEX score by exactly 2.
                scores[(int)Abil.DEX] = 12;
                FifthEd.SetBaseScores(player, scores);
                Check(FifthEd.Score(player, Abil.DEX) == dex + 2, "DEX base 10 to 12 moved the score " + dex + " to " + FifthEd.Score(player, Abil.DEX));
                // The modifier is floor((score - 10) / 2). 8 and 9 both give -1, 10 gives 0, 15
                // gives 2 and 20 gives 5. 9 shows that rounding goes down, not toward zero.
                Check(FifthEd.Mod(8) == -1 && FifthEd.Mod(9) == -1 && FifthEd.Mod(10) == 0 && FifthEd.Mod(15) == 2 && FifthEd.Mod(20) == 5, "modifiers off the 5e table");
            }
            /// <summary>Proficiency +2 to +6 by level; a Wizard's save DC is 8 + proficiency + INT.</summary>
            public void ProficiencyAndDc()
            {
                // Index i holds level i+1, so pb[0] is level 1 and pb[4] is level 5. Levels 1-4
                // give +2, 5 gives +3, 9 gives +4, 13 gives +5, and 17 and 20 give +6.
                int[] pb = Enumerable.Range(1, 20).Select(l => FifthEd.ProficiencyBonus(l)).ToArray();
                Check(pb[0] == 2 && pb[3] == 2 && pb[4] == 3 && pb[8] == 4 && pb[12] == 5 && pb[16] == 6 && pb[19] == 6, "proficiency by level: " + string.Join(",", pb));
                PlayerClass.Set(player, "Wizard");
                Check(FifthEd.CastingAbility(player) == Abil.INT, "a Wizard casts with " + FifthEd.CastingAbility(player));
                // The DC is 8 + proficiency + INT modifier. A level 5 Wizard with INT 16 gets 8 +
                // 3 + 3 = 14.
                Check(FifthEd.SpellSaveDC(player) == 8 + FifthEd.ProficiencyBonus(player) + FifthEd.Mod(player, Abil.INT), "a Wizard's save DC is " + FifthEd.SpellSaveDC(player));
            }
            /// <summary>Level 5 slots: a Wizard 4/3/2, a Paladin 4/2, a Warlock two 3rd-level pact slots.</summary>
            public void SlotTables()
            {
                // Subclass and second class are cleared and the level is set to 5, so the tables
                // read one class alone.
                Subclass.Set(player, null);
                FairyMulticlass.Set(player, null);
                PlayerLevel.SetLevel(player, 5);
                foreach ((string cls, int[] want) in new[] { ("Wizard", new[] { 4, 3, 2, 0 }), ("Paladin", new[] { 4, 2, 0, 0 }), ("Fighter", new[] { 0, 0, 0, 0 }) })
                {
                    PlayerClass.Set(player, cls);
                    // MaxSlots is indexed by spell level. Skip(1) drops index 0, so the four
                    // values are the 1st- to 4th-level slots.
                    int[] slots = FifthEd.MaxSlots(player).Skip(1).Take(4).ToArray();
                    Check(slots.SequenceEqual(want), "a level 5 " + cls + " has slots " + string.Join("/", slots));
                }
                PlayerClass.Set(player, "Warlock");
                // A Warlock's slots come from PactSlots instead. At level 5 that is two slots,
                // both cast at 3rd level.
                FifthEd.PactSlots(player, out int count, out int level);
                Check(count == 2 && level == 3, "a level 5 Warlock has " + count + " pact slots of level " + level);
            }
            /// <summary>A level 5 Wizard spends the four 1st-level slots, then a 1st-level spell takes a 2nd-level slot.</summary>
            public void SpendAndUpcast()
            {
                PlayerClass.Set(player, "Wizard");
                // The 5e state is removed, so every slot starts unspent.
                player.m_customData.Remove(FifthEd.StateKey);
                Check(FifthEd.UsesSlots(player), "the character casts from Eitr, not slots");
                // The four 1st-level slots of a level 5 Wizard are each spent at 1st level.
                for (int i = 0; i < 4; i++)
                    Check(FifthEd.TrySpendSlot(player, 1, out int at) && at == 1, "1st-level slot " + (i + 1) + " was not spent at 1st level");
                // A fifth 1st-level spell takes the next slot up, at level 2.
                Check(FifthEd.TrySpendSlot(player, 1, out int up) && up == 2, "with no 1st-level slot left the spell went to level " + up);
                // After it, 1st-level slots left are 0 and 2nd-level slots left are 3 - 1 = 2.
                Check(FifthEd.SlotsLeft(player, 1) == 0 && FifthEd.SlotsLeft(player, 2) == 2, "slots left: " + FifthEd.SlotSummary(player, true));
            }
            /// <summary>A Fairy Fighter casts Faerie Fire once per long rest without slots.</summary>
            public void InnateSpell()
            {
                Race.Set(player, "Fairy");
                PlayerClass.Set(player, "Fighter");
                // The 5e state is cleared, so the innate use is unspent.
                player.m_customData.Remove(FifthEd.StateKey);
                Check(FifthEd.IsInnate(player, FairyAbility.FaerieFire), "Faerie Fire is not innate to a level " + PlayerLevel.Level(player) + " Fairy");
                // The first cast is paid by the innate use at level 1. A second cast before a long
                // rest must be refused.
                Check(FifthEd.TrySpendForSpell(player, FairyAbility.FaerieFire, 1, out int at) && at == 1, "the innate cast was refused");
                Check(!FifthEd.TrySpendForSpell(player, FairyAbility.FaerieFire, 1, out _), "a second innate cast went through before a long rest");
            }
            /// <summary>A Fighter's hit points follow the d10; a short rest spends hit dice to heal, a long rest heals fully and gives half of them back.</summary>
            public void HitPointsAndRests()
            {
                PlayerClass.Set(player, "Fighter");
                FairyMulticlass.Set(player, null);
                player.m_customData.Remove(FifthEd.StateKey);
                // Hit points follow the d10: the first level gives 10 + CON and each later level 6
                // + CON, each at least 1. A level 3 Fighter with CON +2 gets 12 + 2 × 8 = 28.
                int level = PlayerLevel.Level(player), con = FifthEd.Mod(player, Abil.CON);
                int hp = Mathf.Max(1, 10 + con) + (level - 1) * Mathf.Max(1, 6 + con);
                Check(FifthEd.FifthEditionHp(player) == hp, "a level " + level + " Fighter has " + FifthEd.FifthEditionHp(player) + " hit points, not " + hp);
                // The food update is forced so the max health is current before health drops to 1
                // for the short rest.
                player.UpdateFood(0f, true);
                player.SetHealth(1f);
                FifthEd.ShortRest(player);
                int left = FifthEd.HitDiceLeft(player);
                // A short rest at 1 health must spend at least one hit die and heal above 1.
                Check(left < level && player.GetHealth() > 1f, "a short rest at 1 health spent " + (level - left) + " hit dice, health " + player.GetHealth());
                FifthEd.LongRest(player);
                Check(player.GetHealth() >= player.GetMaxHealth() - 0.5f, "a long rest left health at " + player.GetHealth() + " of " + player.GetMaxHealth());
                // A long rest gives back half the level in hit dice, at least one, capped at the
                // level. A level 5 Fighter with 2 left gets back 2 and has 4.
                Check(FifthEd.HitDiceLeft(player) == Mathf.Min(level, left + Mathf.Max(1, level / 2)), "a long rest left " + FifthEd.HitDiceLeft(player) + " hit dice from " + left);
            }
            /// <summary>A Barbarian's class hit points are in the max health.</summary>
            public void MaxHealthSetup()
            {
                PlayerClass.Set(player, "Barbarian");
                // A forced food update makes the max health count the class bonus before it is
                // read. The 0.5 margin absorbs float rounding.
                player.UpdateFood(0f, true);
                Check(player.GetMaxHealth() >= player.m_baseHP + FifthEd.BonusMaxHealth(player) - 0.5f, "max health " + player.GetMaxHealth() + " misses the class's +" + FifthEd.BonusMaxHealth(player));
            }
            /// <summary>
            /// MaxHealthFill heals to the full max. MaxHealthSticks, after the step wait, checks
            /// that health stayed within 1 of the max and that the max still holds the Barbarian's
            /// bonus.
            /// </summary>
            public void MaxHealthFill() => player.Heal(player.GetMaxHealth());
            public void MaxHealthSticks() => Check(player.GetHealth() >= player.GetMaxHealth() - 1f && player.GetMaxHealth() >= player.m_baseHP + FifthEd.BonusMaxHealth(player) - 0.5f,
                "health " + player.GetHealth() + " of " + player.GetMaxHealth() + " after filling to the Barbarian's max");
            /// <summary>A Barbarian's Rage uses run out, the next is refused, and a long rest gives them back.</summary>
            public void ClassResources()
            {
                PlayerClass.Set(player, "Barbarian");
                // The 5e state is cleared, so every Rage use starts unspent.
                player.m_customData.Remove(FifthEd.StateKey);
                int max = FifthEd.ResourceMax(player, "Rage");
                Check(max > 0 && FifthEd.ResourceNames(player).Contains("Rage"), "a level " + PlayerLevel.Level(player) + " Barbarian has no Rage");
                // Every use up to the max must be accepted in turn, and the next one refused once
                // none are left.
                for (int i = 0; i < max; i++) Check(FifthEd.TrySpendResource(player, "Rage", 1, true), "Rage use " + (i + 1) + " of " + max + " refused");
                Check(!FifthEd.TrySpendResource(player, "Rage", 1, true) && FifthEd.ResourceLeft(player, "Rage") == 0, "a Rage past the last use went through");
                FifthEd.LongRest(player);
                Check(FifthEd.ResourceLeft(player, "Rage") == max, "a long rest gave back " + FifthEd.ResourceLeft(player, "Rage") + " of " + max + " Rages");
            }
            /// <summary>The Barbarian's class key rages and spends a Rage use; pressed again it ends the rage.</summary>
            public void ClassKeyUsesResource()
            {
                FairyClassState cs = player.GetComponent<FairyClassState>();
                Check(cs != null, "no class state on the player");
                PlayerClass.Set(player, "Barbarian");
                // A rage left on by an earlier step is ended first, so the press below starts a
                // fresh one.
                if (cs.RageActive) cs.TriggerClassKeys("Barbarian", true, false);
                ReadyForCast();
                int left = FifthEd.ResourceLeft(player, "Rage");
                cs.TriggerClassKeys("Barbarian", true, false);
                bool raging = cs.RageActive;
                int after = FifthEd.ResourceLeft(player, "Rage");
                // A rage that started is ended again at once, so the player is not left raging;
                // the last check confirms it ended.
                if (raging) cs.TriggerClassKeys("Barbarian", true, false);
                Check(raging && after == left - 1, "the class key " + (raging ? "raged" : "did not rage") + " and left " + after + " of " + left + " Rages");
                Check(!cs.RageActive, "the class key did not end the rage");
            }
            /// <summary>Melee at a prone target has advantage, and a hit on the dummy rolls a d20.</summary>
            public void AttackRollAndAdvantage()
            {
                Character target = GetDummy();
                Check(target != null, "no target: the Boar prefab is not registered");
                // The dummy is knocked Prone for five seconds. Advantage fills why with its
                // reasons, and the effect is removed before the check.
                FairyStatusEffects.Apply(target, FairyStatusEffects.Prone, 5f);
                List<string> why = new List<string>();
                FifthEdCombat.Advantage(player, target, new HitData(), why);
                target.GetSEMan().RemoveStatusEffect(FairyStatusEffects.Prone, true);
                Check(why.Contains("prone"), "melee at a prone target has no advantage (" + string.Join(", ", why) + ")");
                // LastRollText is cleared, so only the roll made by this hit can pass.
                FifthEdCombat.LastRollText = null;
                HitData hit = new HitData();
                // A 10-slash hit at the dummy's centre, with no attacker set, goes straight to
                // AttackRoll.
                hit.m_damage.m_slash = 10f;
                hit.m_point = target.GetCenterPoint();
                FifthEdCombat.AttackRoll(target, hit);
                Check(FifthEdCombat.LastRollText != null && FifthEdCombat.LastRollText.StartsWith("d20 "), "no attack roll: " + FifthEdCombat.LastRollText);
            }
            /// <summary>Downs the player as a killing blow would, with god mode off for that moment.</summary>
            public FifthEdDowned GoDown()
            {
                FifthEdDowned dv = player.GetComponent<FifthEdDowned>();
                Check(dv != null, "no downed state on the player");
                // God mode is off only for the try; finally turns it back on even when the Check
                // throws. An already downed player passes without a second TryGoDown, because ||
                // stops at the first true.
                player.SetGodMode(false);
                try { Check(dv.Downed || dv.TryGoDown(), "the player did not go down" + (FifthEdCombat.DeathSaves.Value ? "" : ": DeathSaves is off")); }
                finally { player.SetGodMode(true); }
                return dv;
            }

            /// <summary>A success and a failure are counted; a natural 20 stands the player up.</summary>
            public void DeathSaves()
            {
                FifthEdDowned dv = GoDown();
                // A save of 12 counts a success and a 5 counts a failure. A 20 then gets the
                // player up.
                dv.ApplySave(12);
                dv.ApplySave(5);
                Check(dv.Successes == 1 && dv.Failures == 1, "a 12 and a 5 gave " + dv.Successes + " successes, " + dv.Failures + " failures");
                dv.ApplySave(20);
                Check(!dv.Downed, "a natural 20 did not stand the player up");
            }
            public void HealingRevives()
            {
                // Downs the player and heals half the max. HealingRevived, after the wait, checks
                // that the healing brought the player up.
                GoDown();
                player.Heal(player.GetMaxHealth() * 0.5f);
            }
            public void HealingRevived() => Check(!FifthEdDowned.IsDowned(player), "still down after healing, health " + player.GetHealth());
            /// <summary>Going down and a death save show on the player's ZDO for the others.</summary>
            public void DownedIsShared()
            {
                FifthEdDowned dv = GoDown();
                // SharedState reads 1 while down, 2 when stable and 0 when up, as the downview
                // steps also check.
                dv.ApplySave(12);
                FifthEdDowned.SharedSaves(player, out int successes, out int failures);
                Check(FifthEdDowned.SharedState(player) == 1 && successes == 1 && failures == 0,
                    "the ZDO reads state " + FifthEdDowned.SharedState(player) + ", " + successes + " successes, " + failures + " failures");
            }
            /// <summary>The downed player lies in the pose; a DC 10 Medicine stabilizes, and the stable player wakes. The player is up after it either way.</summary>
            public void DownedPoseAndStabilize()
            {
                FifthEdDowned dv = GoDown();
                // The pose, stability and waking are read in turn. GetUp runs before any check, so
                // the player is up even when one of them fails.
                bool posed = player.InEmote();
                dv.ReceiveStabilize("selftest", FifthEdDowned.StabilizeDC);
                // Stable needs both the local flag and a shared state of 2.
                bool stable = dv.Stable && FifthEdDowned.SharedState(player) == 2;
                dv.DebugWakeNow();
                bool woke = !dv.Downed;
                dv.GetUp(0f, "The self-test stands you up.");
                Check(stable, "Medicine " + FifthEdDowned.StabilizeDC + " did not stabilize");
                Check(woke, "the stable player did not wake");
                Check(posed, "the downed player is not in the " + FifthEdCombat.DownedPose.Value + " pose (Player.InEmote is false)");
            }
            public void SessionZeroWindow()
            {
                // DebugExercise returns null on success and a reason otherwise. The message adds a
                // note when Jotunn's GUI is not up.
                string why = FefSessionZero.DebugExercise(player);
                Check(why == null, "session zero: " + why + (FefUI.Ready ? "" : " (Jotunn's GUI front is not up)"));
            }
            /// <summary>At level 20 an ASI of +1/+1 to STR raises it by 2 and spends one pick.</summary>
            public void AbilityScoreImprovement()
            {
                string asi = CD.Get(player, FifthEd.AsiKey);
                // The ASI data is saved and cleared, so the level 20 picks start unspent. It is
                // put back before the checks.
                player.m_customData.Remove(FifthEd.AsiKey);
                PlayerLevel.SetLevel(player, 20);
                int str = FifthEd.Score(player, Abil.STR);
                // Both +1s go to STR, so the bonus must be 2 with one pick used.
                bool took = FifthEd.TakeAsi(player, Abil.STR, Abil.STR);
                int after = FifthEd.Score(player, Abil.STR), bonus = FifthEd.AsiBonus(player)[(int)Abil.STR], picks = FifthEd.AsiPicksUsed(player);
                CD.Set(player, FifthEd.AsiKey, asi);
                Check(took, "no ASI at level 20 (" + PlayerLevel.FeatPicksAvailable(player) + " picks, " + feats?.PicksSpent + " spent)");
                // The score rises by 2 up to its cap: STR 15 becomes 17, while STR 19 with a cap
                // of 20 becomes 20.
                Check(bonus == 2 && picks == 1 && after == Mathf.Min(str + 2, FifthEd.MaxScore(player, Abil.STR)), "STR " + str + " to " + after + ", bonus " + bonus + ", picks " + picks);
            }
            /// <summary>A chosen race and class lock, the lock flags alone lock, and the trader's reset unlocks.</summary>
            public void ChoiceLocks()
            {
                // Both lock flags are saved and written back before the checks.
                string raceLock = CD.Get(player, ChoiceLock.RaceKey), classLock = CD.Get(player, ChoiceLock.ClassKey);
                Race.Set(player, "Fairy");
                PlayerClass.Set(player, "Wizard");
                // Choosing a race and a class must lock both.
                bool chosen = ChoiceLock.RaceLocked(player) && ChoiceLock.ClassLocked(player);
                Race.Set(player, null);
                PlayerClass.Set(player, null);
                // With race and class cleared, the marks alone must lock both, and Clear must then
                // unlock both.
                ChoiceLock.MarkRace(player);
                ChoiceLock.MarkClass(player);
                bool marked = ChoiceLock.RaceLocked(player) && ChoiceLock.ClassLocked(player);
                ChoiceLock.Clear(player);
                bool cleared = !ChoiceLock.RaceLocked(player) && !ChoiceLock.ClassLocked(player);
                CD.Set(player, ChoiceLock.RaceKey, raceLock);
                CD.Set(player, ChoiceLock.ClassKey, classLock);
                Check(chosen, "a chosen race and class do not lock");
                Check(marked, "the lock flags alone do not lock");
                Check(cleared, "the reset does not unlock");
            }
            /// <summary>A window is drawn at the Valheim window scale times the UI scale.</summary>
            public void WindowScale()
            {
                Check(FefUI.Ready, "Jotunn's GUI front is not up");
                // A throwaway 300 by 200 window is made and its scale read; the window is
                // destroyed before the check.
                GameObject window = FefUI.Window("FefSelfTestScale", "scale", 300f, 200f);
                float scale = window.transform.localScale.x;
                UnityEngine.Object.Destroy(window);
                // The expected scale is the product of the two scales: 1.25 × 0.8 gives 1.0.
                // Approximately allows for float error.
                Check(Mathf.Approximately(scale, FefUI.UiScale * FefAccessibility.UiScale), "a window is drawn at " + scale + ", not " + FefUI.UiScale * FefAccessibility.UiScale);
            }
            /// <summary>The sheet shows proficiency and the save DC; spell texts state their cost once.</summary>
            public void SheetAndCostText()
            {
                PlayerClass.Set(player, "Wizard");
                string sheet = FifthEd.SheetBlock(player);
                // Proficiency must appear as Signed formats it, and the DC as the number
                // SpellSaveDC gives.
                Check(sheet.Contains("Proficiency bonus: " + FifthEd.Signed(FifthEd.ProficiencyBonus(player))) && sheet.Contains("save DC " + FifthEd.SpellSaveDC(player)), "the sheet reads: " + sheet);
                string cost = FifthEd.SpellCostText("Darts of force. Costs 10 Eitr.", FairyAbility.MagicMissile);
                // The cost text must drop the description's own 'Costs 10 Eitr.' and state the
                // cost once, by Eitr or by slot as the player casts.
                Check(!cost.Contains("Costs 10 Eitr.") && cost.Contains(FifthEd.UsesEitr(player) ? "Eitr (1st level)" : "1st-level spell slot"), "Magic Missile's cost text: " + cost);
                // A cantrip's text must end with the no-slot note.
                Check(FifthEd.SpellCostText("A mote of fire.", FairyAbility.FireBolt).EndsWith("Cantrip: no slot needed."), "a cantrip's cost text: " + FifthEd.SpellCostText("A mote of fire.", FairyAbility.FireBolt));
            }
            public void FamiliarHeight()
            {
                // The last flight position is cleared first, so a position left by an earlier
                // familiar cannot pass FamiliarHighOverhead.
                FairyFamiliar.DebugLastPosition = null;
                ShowFamiliar(player, "raven");
                Check(FairyFamiliar.Has(player), "the familiar is not called");
            }
            /// <summary>The raven called by the step before flies about FamiliarHeight above the player.</summary>
            public void FamiliarHighOverhead()
            {
                // The position is read, the raven dismissed, then checked. The raven may be at
                // most 1.5 m below FamiliarHeight: with a height of 10 it must fly 8.5 m or more
                // above the player.
                Vector3? at = FairyFamiliar.DebugLastPosition;
                FairyFamiliar.Set(player, false);
                Check(at.HasValue, "the raven never flew" + (WildShapeDiagnostics.GetTemplate("crow") == null ? ": there is no crow template" : ""));
                float above = at.Value.y - player.transform.position.y;
                Check(above >= FairyFamiliar.FamiliarHeight - 1.5f, "the raven flies " + above.ToString("0.0") + " m above you, not about " + FairyFamiliar.FamiliarHeight);
            }
            /// <summary>A Fairy Barbarian's tiles: the class key's ability, Druidcraft and Faerie Fire.</summary>
            public void AbilityTiles()
            {
                Race.Set(player, "Fairy");
                PlayerClass.Set(player, "Barbarian");
                // Names maps tile slots to ability names. The shown string lists them all for the
                // failure messages.
                Dictionary<string, string> names = FefAbilityCd.Names(player);
                string shown = string.Join(", ", names.Select(kv => kv.Key + " " + kv.Value));
                Check(names.TryGetValue(FefAbilityCd.ClassPrimary, out string c1) && c1.Length > 0, "no tile for the class key (" + shown + ")");
                // A Fairy's two race tiles must be Druidcraft and Faerie Fire, in that order.
                Check(names.TryGetValue(FefAbilityCd.RacePrimary, out string r1) && r1 == "Druidcraft" && names.TryGetValue(FefAbilityCd.RaceSecondary, out string r2) && r2 == "Faerie Fire", "race tiles: " + shown);
            }
            /// <summary>Race, class and second class are on the player's ZDO for the other players.</summary>
            public void IdentityOnZdo()
            {
                Race.Set(player, "Fairy");
                PlayerClass.Set(player, "Wizard");
                FairyMulticlass.Set(player, "Cleric");
                // The class is read from the ZDO as a string and the race as an int, where 1 marks
                // a Fairy, both under the stable hash of their key. The second class is read back
                // through CD.ReadMirror.
                ZDO zdo = player.m_nview.GetZDO();
                Check(zdo.GetString(PlayerClass.Key.GetStableHashCode(), "") == "Wizard", "the ZDO's class reads " + zdo.GetString(PlayerClass.Key.GetStableHashCode(), ""));
                Check(zdo.GetInt(Race.Key.GetStableHashCode(), 0) == 1, "the ZDO does not mark a Fairy");
                Check(CD.ReadMirror(player, FairyMulticlass.Key) == "Cleric", "the ZDO's second class reads " + CD.ReadMirror(player, FairyMulticlass.Key));
            }
            /// <summary>A second of flying practises the Flying skill; at 100 flying costs the configured share less stamina.</summary>
            public void FlyingSkill()
            {
                // A Type of 0 means the skill was never registered.
                Check(FefFlyingSkill.Type != 0, "the Flying skill is not registered");
                Skills.Skill skill = player.GetSkills().GetSkill(FefFlyingSkill.Type);
                // The skill level and practice are saved, the level is set to 100 to read the
                // factor, and both are put back before the checks.
                float level = skill.m_level, practice = skill.m_accumulator;
                // Practising 1.1 s, a little over a second, must raise either the level or the
                // accumulator.
                FefFlyingSkill.Practice(player, 1.1f);
                bool raised = skill.m_level > level || skill.m_accumulator > practice;
                skill.m_level = 100f;
                float factor = FefFlyingSkill.StaminaFactor(player);
                skill.m_level = level;
                skill.m_accumulator = practice;
                Check(raised, "a second of flying did not practise the skill");
                // At skill 100 the factor is 1 minus MaxReduction clamped to 0-1: a reduction of
                // 0.3 gives 0.7.
                Check(Mathf.Approximately(factor, 1f - Mathf.Clamp01(FefFlyingSkill.MaxReduction.Value)), "stamina factor at skill 100 is " + factor);
            }
            public void DownviewOff() => FifthEdDowned.DebugSelfView = false;
            /// <summary>
            /// The hash of the low-DC effect SavesByDc picks; LowDcResisted reads it after the
            /// wait.
            /// </summary>
            public int lowDcEffect;

            /// <summary>A DC 99 save fails and a DC 1 one passes; then a DC 99 and a DC 1 monster effect land on the player.</summary>
            public void SavesByDc()
            {
                // The template this player saves best against is chosen, Drained excluded, so the
                // DC 1 save is the likeliest to pass.
                FefMonsterSE low = FefMonsterSE.Templates.Where(t => t.name != "SE_FefMon" + FefMonsterSE.Drained).OrderByDescending(t => FifthEd.SaveBonus(player, t.SaveAbil)).FirstOrDefault();
                Check(low != null, "no monster effects");
                Check(!FefSaves.PlayerSave(player, low.SaveAbil, 99, false, "selftest", out string high), "DC 99 saved: " + high);
                // With a negative save bonus a DC 1 save can fail, so that check is skipped then.
                Check(FifthEd.SaveBonus(player, low.SaveAbil) < 0 || FefSaves.PlayerSave(player, low.SaveAbil, 1, false, "selftest", out _), "DC 1 failed: " + FefSaves.LastLine);
                lowDcEffect = low.name.GetStableHashCode();
                // Drained is applied at DC 99 and the chosen effect at DC 1. Both must be on at
                // first; FailedSaveKeepsEffect and LowDcResisted then read them after the wait.
                FefBestiary.ApplyEffectLocal(player, FefMonsterSE.Hash(FefMonsterSE.Drained), 99, "selftest");
                FefBestiary.ApplyEffectLocal(player, lowDcEffect, 1, "selftest");
                Check(player.GetSEMan().HaveStatusEffect(FefMonsterSE.Hash(FefMonsterSE.Drained)) && player.GetSEMan().HaveStatusEffect(lowDcEffect), "the monster effects did not land (not in ObjectDB)");
            }
            public void FailedSaveKeepsEffect()
            {
                // After the wait the DC 99 effect must still be on. It is removed before the
                // check.
                bool kept = player.GetSEMan().HaveStatusEffect(FefMonsterSE.Hash(FefMonsterSE.Drained));
                player.GetSEMan().RemoveStatusEffect(FefMonsterSE.Hash(FefMonsterSE.Drained), true);
                Check(kept, "the DC 99 effect is gone after its save: " + FefSaves.LastLine);
            }
            public void LowDcResisted()
            {
                bool kept = player.GetSEMan().HaveStatusEffect(lowDcEffect);
                player.GetSEMan().RemoveStatusEffect(lowDcEffect, true);
                // The DC 1 effect may stay only when the last save line holds ') 1' followed by a
                // non-digit. ') 10' or ') 12' do not match.
                Check(!kept || System.Text.RegularExpressions.Regex.IsMatch(FefSaves.LastLine, @"\) 1\D"), "the DC 1 effect stayed: " + FefSaves.LastLine);
            }
            /// <summary>Hits from the registered creature likeliest to carry an on-hit effect put one on the player.</summary>
            public void OnHitEffect()
            {
                // Of the registered creatures with an on-hit effect, the one with the highest A
                // value for that ability is taken.
                FefMonsterDef def = FefBestiaryData.All.Where(d => d.Has(MonAb.OnHitEffect) && ZNetScene.instance.GetPrefab(d.PrefabName) != null)
                    .OrderByDescending(d => d.Get(MonAb.OnHitEffect).A).FirstOrDefault();
                Check(def != null, "no registered bestiary creature has an on-hit effect");
                // A creature may have several on-hit effects; any one of them landing passes.
                int[] effects = def.All(MonAb.OnHitEffect).Select(a => FefMonsterSE.Hash(a.S)).ToArray();
                Character monster = SpawnMonster(player, def).GetComponent<Character>();
                // Up to 40 hits of 1 blunt each, stopping as soon as one of the effects is on the
                // player.
                for (int i = 0; i < 40 && !effects.Any(player.GetSEMan().HaveStatusEffect); i++)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = 1f;
                    hit.m_point = player.GetCenterPoint();
                    hit.SetAttacker(monster);
                    player.Damage(hit);
                }
                bool got = effects.Any(player.GetSEMan().HaveStatusEffect);
                // The effects are removed before the check, so none stays on the player.
                foreach (int effect in effects) player.GetSEMan().RemoveStatusEffect(effect, true);
                Check(got, "40 hits from " + def.Name + " carried none of its on-hit effects");
            }
            /// <summary>A level 2 druid may take the giant rat, not the giant spider (level 8) nor, outside the Circle of the Beast, the air elemental.</summary>
            public void WildShapeRules()
            {
                // The level bonus is saved, the level is set to 2, and the bonus is put back
                // before the checks.
                int bonus = PlayerLevel.Bonus(player);
                PlayerClass.Set(player, "Druid");
                Subclass.Set(player, null);
                PlayerLevel.SetLevel(player, 2);
                string rat = FefWildShapeForms.LockReason(player, "giantrat"), spider = FefWildShapeForms.LockReason(player, "giantspider"), air = FefWildShapeForms.LockReason(player, "airelemental");
                PlayerLevel.SetBonus(player, bonus);
                Check(rat == null, "a level 2 druid may not take the giant rat: " + rat);
                // The spider's lock reason must read 'Level 8', the level it needs.
                Check(spider == "Level 8", "a level 2 druid's giant spider lock reads " + spider);
                Check(air != null, "a druid outside the Circle of the Beast may take the air elemental");
            }
            public void RoomInBags()
            {
                // FefTestInventory frees 8 slots and returns what it took; those stacks join
                // parked.
                parked.AddRange(FefTestInventory.MakeRoom(player, 8, Log));
                Check(player.GetInventory().GetEmptySlots() >= 8, "only " + player.GetInventory().GetEmptySlots() + " slots free after making room");
            }
            public void GiantStrength()
            {
                // The potion is drunk, STR is read with its effect on, and the effect is removed
                // before the check.
                SrdItemDef potion = FefSrdItems.ById("PotionHillGiantStrength");
                ItemDrop.ItemData item = GiveNamed(potion.Prefab);
                Check(player.ConsumeItem(player.GetInventory(), item, false), "couldn't drink " + potion.Name);
                int str = FifthEd.Score(player, Abil.STR);
                player.GetSEMan().RemoveStatusEffect(potion.SEName.GetStableHashCode(), true);
                // STR must be at least the score the potion sets.
                Check(str >= potion.SetsScore[Abil.STR], "STR is " + str + " with " + potion.Name + " drunk");
            }
            /// <summary>Equips the gear, reads the rune on it and gives back the enchantment it got.</summary>
            public string Enchant(string gear, string rune)
            {
                // The rune is read with the gear equipped. Both items are removed before the check
                // of whether the rune was used. EnchOf gives the enchantment's id, or null when
                // the item has none.
                string runePrefab = FefSrdItems.ById(rune).Prefab;
                Check(ObjectDB.instance.GetItemPrefab(runePrefab) != null, runePrefab + " is not a registered item");
                ItemDrop.ItemData item = GiveNamed(gear), runeItem = GiveNamed(runePrefab);
                player.EquipItem(item, false);
                bool used = FefSrdItems.TryUse(player, runeItem);
                string ench = FefSrdItems.EnchOf(item)?.Id;
                player.UnequipItem(item, false);
                player.GetInventory().RemoveItem(item);
                player.GetInventory().RemoveItem(runeItem);
                Check(used, "the " + rune + " was not used");
                return ench;
            }

            /// <summary>
            /// The +1 weapon rune must make an iron sword Weapon1, and the armour rune must make an
            /// iron chest Armor1.
            /// </summary>
            public void RuneEnchant() => Check(Enchant("SwordIron", "RuneWeapon1") == "Weapon1", "the rune did not make the sword +1");
            public void ArmorEnchant() => Check(Enchant("ArmorIronChest", "RuneArmor1") == "Armor1", "the rune did not make the armor +1");
            /// <summary>The stat hooks give sane values, and the class hit points are in the max health.</summary>
            public void StatHooks()
            {
                // A forced food update lets the stats count the current bonuses. Each must be
                // positive or at least zero and none NaN; the message lists all five.
                player.UpdateFood(0f, true);
                float hp = player.GetMaxHealth(), carry = player.GetMaxCarryWeight(), armor = player.GetBodyArmor(), speed = player.GetRunSpeedFactor(), stealth = player.GetStealthFactor();
                string all = "max hp " + hp + ", carry " + carry + ", armor " + armor + ", speed " + speed + ", stealth " + stealth;
                Check(hp > 0f && carry > 0f && armor >= 0f && speed > 0f && stealth >= 0f && !new[] { hp, carry, armor, speed, stealth }.Any(float.IsNaN), all);
                Check(hp >= player.m_baseHP + FifthEd.BonusMaxHealth(player) - 0.5f, all + " misses the class's +" + FifthEd.BonusMaxHealth(player));
            }
        }

        /// <summary>
        /// Race stages share the session and the race ability state. A RaceCase binds one race id,
        /// and a RaceAbilityCase one ability of it.
        /// </summary>
        private sealed class RaceStage
        {
            public Session session;
            public FairyRaceAbilityState ras;
        }

        private sealed class RaceCase
        {
            public RaceStage stage;
            public string id;
            /// <summary>
            /// The race is set through the console command, as a player types it.
            /// </summary>
            internal void SetRace() => global::Console.instance.TryRunCommand("race " + id);
        }

        private sealed class RaceAbilityCase
        {
            public RaceCase raceCase;
            public string rid;
            /// <summary>
            /// Use and ToggleOff trigger the same ability; a lasting ability pressed a second time
            /// is turned off.
            /// </summary>
            internal void Use() => raceCase.stage.ras.TriggerAbility(rid);
            internal void ToggleOff() => raceCase.stage.ras.TriggerAbility(rid);
        }

        /// <summary>
        /// Fairy spell steps. Enlarge and EnlargeOff are the same cast, one to start it and the
        /// next to end it.
        /// </summary>
        private sealed class FairyCase
        {
            public FairyTraits traits;
            internal void Druidcraft() => traits.CastDruidcraft();
            internal void FaerieFire() => traits.DebugCast(FairyAbility.FaerieFire);
            internal void Enlarge() => traits.DebugCast(FairyAbility.EnlargeReduce);
            internal void EnlargeOff() => traits.DebugCast(FairyAbility.EnlargeReduce);
        }

        /// <summary>
        /// Class stages share the session and the class state; ClassCase binds one class id.
        /// </summary>
        private sealed class ClassStage
        {
            public Session session;
            public FairyClassState cs;
        }

        // The class keys: primary, again to close the Druid's picker, secondary, then each
        // again to turn a lasting one off.
        private sealed class ClassCase
        {
            public ClassStage stage;
            public string cid;
            /// <summary>
            /// The class is written directly, not through the console.
            /// </summary>
            internal void SetClass() => PlayerClass.Set(stage.session.player, cid);
            internal void Primary() => stage.cs.TriggerClassKeys(cid, true, false);
            internal void ClosePicker() => stage.cs.TriggerClassKeys(cid, true, false);
            internal void Secondary() => stage.cs.TriggerClassKeys(cid, false, true);
            internal void PrimaryOff() => stage.cs.TriggerClassKeys(cid, true, false);
            internal void SecondaryOff() => stage.cs.TriggerClassKeys(cid, false, true);
        }

        /// <summary>
        /// DismissSummons ends whatever the spell steps conjured.
        /// </summary>
        private sealed class SpellStage
        {
            public Session session;
            public FairyTraits traits;
            internal void DismissSummons() => EndSummons(session.player, traits);
        }

        private sealed class SpellCase
        {
            public SpellStage stage;
            public FairyAbility ab;
            /// <summary>
            /// Casts one ability at the session's dummy, using the session's set of damaging
            /// abilities. ToggleOff casts it again to end a lasting one.
            /// </summary>
            internal void Cast() => CastTestAbility(ab, stage.traits, stage.session.damaging, stage.session.dummy, stage.session.PlaceDummy);
            internal void ToggleOff() => stage.traits.DebugCast(ab);
        }

        private sealed class SubclassStage
        {
            public Session session;
            public FairyClassState cs;
            public FairyTraits traits;
            /// <summary>
            /// Runs the subclass hooks against the session's dummy, with resources topped up
            /// through ReadyForCast.
            /// </summary>
            internal void Hooks() => ExerciseHooks(session.player, session.dummy, traits, session.ReadyForCast);
        }

        private sealed class SubclassCase
        {
            public SubclassStage stage;
            public SubclassDef sd;
            // "subclass none" first: a chosen subclass locks its class's slot until cleared.
            internal void SetSubclass()
            {
                global::Console.instance.TryRunCommand("subclass none");
                global::Console.instance.TryRunCommand("subclass " + sd.Id);
            }
            /// <summary>
            /// After the console commands, the stored subclass must be exactly this one.
            /// </summary>
            internal void CheckActive() => Check(Subclass.GetStored(stage.session.player) == sd.Id, "stored subclass is " + Subclass.GetStored(stage.session.player));
            /// <summary>
            /// Primary, ClosePicker and ToggleOff are the same primary press; Secondary and
            /// ToggleOffAgain are the secondary press.
            /// </summary>
            internal void Primary() => stage.cs.TriggerClassKeys(sd.ClassId, true, false);
            internal void ClosePicker() => stage.cs.TriggerClassKeys(sd.ClassId, true, false);
            internal void Secondary() => stage.cs.TriggerClassKeys(sd.ClassId, false, true);
            internal void ToggleOff() => stage.cs.TriggerClassKeys(sd.ClassId, true, false);
            internal void ToggleOffAgain() => stage.cs.TriggerClassKeys(sd.ClassId, false, true);
        }

        /// <summary>
        /// Feats are switched on and off through the session's feat state. On and off are separate
        /// steps, so the game can act between them.
        /// </summary>
        private sealed class FeatOnCase
        {
            public Session session;
            public FairyFeat ff;
            internal void TurnOn() => session.feats.SetActive(ff, true);
        }

        private sealed class FeatOffCase
        {
            public Session session;
            public FairyFeat ff;
            internal void TurnOff() => session.feats.SetActive(ff, false);
        }

        /// <summary>
        /// v107 steps share the session, the spell traits, the saved Wild Shape seen list, and the
        /// mimic and smelter that one step makes and the next uses.
        /// </summary>
        private sealed class V107Stage
        {
            public Session session;
            public FairyTraits traits107;
            public string wsBefore;
            public Character mimic;
            public Smelter smelter;

            /// <summary>A study unlocks its form once, and the druid's seen list is put back after.</summary>
            internal void WildShapeUnlocks()
            {
                Player p = session.player;
                // Reset must lock the wolf, and one Unlock must unlock it.
                FairyRace.WildShapeUnlocks.Reset(p);
                bool lockedFirst = !FairyRace.WildShapeUnlocks.IsUnlocked(p, "wolf");
                FairyRace.WildShapeUnlocks.Unlock(p, "wolf", false);
                bool unlocked = FairyRace.WildShapeUnlocks.IsUnlocked(p, "wolf");
                // The seen list is put back as it was, removed when there was none, before the
                // checks.
                if (wsBefore == null) p.m_customData.Remove("fef_ws_seen"); else p.m_customData["fef_ws_seen"] = wsBefore;
                Check(lockedFirst, "the wolf was still unlocked after a reset");
                Check(unlocked, "studying a wolf did not unlock it");
            }

            /// <summary>Beginner mode caps the spells known at its allowance.</summary>
            internal void BeginnerMode()
            {
                Player p = session.player;
                FairyBeginnerMode.Set(p, true);
                Check(FairyBeginnerMode.On(p), "beginner mode did not switch on");
                // Without traits the known count is 0. Prepared casting passes whatever the
                // allowance.
                int known = traits107 != null ? traits107.PickerSpellsForTest().Count : 0, allowed = FairyBeginnerMode.Allowance(p);
                Check(FefSpellPrep.Active(p) || known <= allowed, "knows " + known + " spells, over the beginner allowance of " + allowed);
            }

            internal void MimicSpawn()
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(FairyMimic.PrefabName) : null;
                Check(prefab != null, "no prefab " + FairyMimic.PrefabName);
                // The mimic spawns 4 m ahead and 0.3 m up, facing the player, the same as the
                // dummy.
                Vector3 at = session.player.transform.position + session.AimDirection() * 4f + Vector3.up * 0.3f;
                mimic = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-session.AimDirection())).GetComponent<Character>();
                Check(mimic != null, "the mimic has no character");
            }

            /// <summary>Kills the mimic through the damage path.</summary>
            internal void MimicDies()
            {
                Check(mimic != null, "no mimic spawned");
                // Killed through damage, the mimic must be dead or destroyed afterwards.
                KillThroughDamage(mimic);
                Check(mimic == null || mimic.IsDead(), "the mimic is still alive");
            }

            /// <summary>A second concentration spell ends the first.</summary>
            internal void Concentration()
            {
                Check(traits107 != null, "no FairyTraits");
                // Bless must take concentration. Haste cast next must take it over and end Bless.
                // Concentration is ended before the final check.
                traits107.DebugCast(FairyAbility.Bless);
                Check(traits107.Concentrating == FairyAbility.Bless, "Bless gave no concentration (" + traits107.Concentrating + ")");
                traits107.DebugCast(FairyAbility.Haste);
                bool took = traits107.Concentrating == FairyAbility.Haste && !traits107.IsConcentrationSpellActive(FairyAbility.Bless);
                traits107.EndConcentration(false);
                Check(took, "Haste did not take concentration over from Bless (" + traits107.Concentrating + ")");
            }

            /// <summary>A smelter 3 m ahead, fed one ore from the inventory as the picker feeds it.</summary>
            internal void SmelterFeed()
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("smelter") : null;
                Check(prefab != null, "no prefab smelter");
                // Placed 3 m ahead, level with the player, unturned.
                Vector3 at = session.player.transform.position + session.AimDirection() * 3f;
                smelter = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Smelter>();
                Check(smelter != null, "the smelter has no Smelter");
                FairyStationFeeder.Option ore = SmelterOre();
                // One ore is added to the inventory and fed, so the queue must then hold exactly
                // 1.
                session.player.GetInventory().AddItem(ore.Prefab.gameObject, 1);
                Check(FairyStationFeeder.FeedOne(smelter, ore), "feeding " + ore.Name + " failed");
                Check(smelter.GetQueueSize() == 1, "the smelter holds " + smelter.GetQueueSize() + " ore, not 1");
            }

            /// <summary>The second ore comes from the Bag of Holding alone.</summary>
            internal void SmelterFeedAgain()
            {
                Check(smelter != null, "no smelter");
                FairyStationFeeder.Option ore = SmelterOre();
                // A one-item copy of the ore's data, with its drop prefab set, goes into the Bag
                // of Holding. Feeding again must then bring the queue to 2.
                ItemDrop.ItemData one = ore.Prefab.m_itemData.Clone();
                one.m_stack = 1;
                one.m_dropPrefab = ore.Prefab.gameObject;
                Check(FairyBagOfHolding.PutInOwnBag(one), "no Bag of Holding to put the ore in");
                Check(FairyStationFeeder.FeedOne(smelter, ore), "feeding " + ore.Name + " from the bag failed");
                Check(smelter.GetQueueSize() == 2, "the smelter holds " + smelter.GetQueueSize() + " ore, not 2");
            }

            internal void SmelterCleanup()
            {
                // The smelter is destroyed whether the feeds passed or failed, and the field is
                // cleared.
                if (smelter != null) UnityEngine.Object.Destroy(smelter.gameObject);
                smelter = null;
            }

            /// <summary>The first ore the smelter takes.</summary>
            FairyStationFeeder.Option SmelterOre()
            {
                // The first non-fuel option the smelter lists.
                FairyStationFeeder.Option ore = FairyStationFeeder.OptionsFor(smelter).FirstOrDefault(o => !o.IsFuel);
                Check(ore != null, "the smelter takes no ore");
                return ore;
            }
        }

        private sealed class BackgroundCase
        {
            public V107Stage stage;
            public FairyBackgrounds.Def b;
            /// <summary>
            /// Check is the case's own method name, so the static check is called by its full name.
            /// </summary>
            internal void Check()
            {
                // Setting a background must make Is read true for it.
                FairyBackgrounds.Set(stage.session.player, b.Id);
                FairySelfTest.Check(FairyBackgrounds.Is(stage.session.player, b.Id), "background reads " + FairyBackgrounds.Get(stage.session.player));
            }
        }

        private sealed class DeityCase
        {
            public V107Stage stage;
            public FairyDeities.Def dd;
            internal void Check()
            {
                // The deity must read back as the id that was set.
                FairyDeities.Set(stage.session.player, dd.Id);
                FairySelfTest.Check(FairyDeities.Get(stage.session.player) == dd.Id, "deity reads " + FairyDeities.Get(stage.session.player));
            }
        }

        private sealed class ScrollCase
        {
            public V107Stage stage;
            public FairyAbility sa;

            /// <summary>Reads the scroll as the player uses an item, at the dummy when there is one; a cast that went off uses it up.</summary>
            internal void Read()
            {
                Player p = stage.session.player;
                string name = FairyMagicItems.ScrollPrefab(sa);
                // One scroll for the spell is added; a null means the scroll prefab is not
                // registered.
                ItemDrop.ItemData scroll = p.GetInventory().AddItem(name, 1, 1, 0, 0L, "", false, false);
                Check(scroll != null, "no item " + name);
                // Wounded, so a healing scroll has something to heal.
                p.SetHealth(p.GetMaxHealth() * 0.5f);
                Character dummy = stage.session.GetDummy();
                if (dummy != null)
                {
                    // The dummy back 4 m ahead and held there, as the spell stage holds it.
                    Vector3 spot = p.transform.position + stage.session.AimDirection() * 4f;
                    Rigidbody body = dummy.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        // Kinematic, so physics leaves the dummy where it is placed. Both the body
                        // and the transform are moved, and SyncTransforms lets the physics scene
                        // see the new spot before the aim is taken.
                        body.isKinematic = true;
                        body.position = spot;
                    }
                    dummy.transform.position = spot;
                    Physics.SyncTransforms();
                    stage.session.PlaceDummy(dummy.GetCenterPoint());
                }
                // If the scroll is still in the inventory after use, the cast did not go off; it
                // is removed before the check.
                p.UseItem(p.GetInventory(), scroll, true);
                bool kept = p.GetInventory().ContainsItem(scroll);
                if (kept) p.GetInventory().RemoveItem(scroll);
                Check(!kept, "the scroll was kept: " + sa + " did not go off");
            }
        }

        /// <summary>
        /// v110 steps share the traits and the player data saved before them, which Restore writes
        /// back.
        /// </summary>
        private sealed class V110Stage
        {
            public Session session;
            public FairyTraits t110;
            public string abilBefore, stateBefore, raceBefore110, classBefore110, subBefore110, mcBefore110;
            public int bonusBefore110;

            /// <summary>A wizard after a long rest: casting Shield pays one slot (or its Eitr) and starts its wait.</summary>
            internal void CastUsesSlot()
            {
                Player p = session.player;
                PlayerClass.Set(p, "Wizard");
                // A long rest first, so every slot is fresh; paying must lower Paid.
                FifthEd.LongRest(p);
                session.ReadyForCast();
                float before = Paid(p);
                t110.CastAbilityDirect(FairyAbility.Shield);
                Check(Paid(p) < before, "Shield was cast without paying (" + FifthEd.SlotSummary(p, true) + ")");
                // A cast must also start its recharge, read as a positive remaining time.
                Check(t110.GetCantripCooldownRemaining(FairyAbility.Shield) > 0f, "Shield started no recharge");
            }

            /// <summary>With every slot spent the cast is refused: nothing paid, no recharge started.</summary>
            internal void NoSlotsBlocks()
            {
                Player p = session.player;
                FifthEd.State st = FifthEd.GetState(p);
                int[] max = FifthEd.MaxSlots(p);
                // Every slot level is marked used up to its max, within both arrays' length; pact
                // use is set to 99, past any count; and Eitr is drained when the player casts by
                // Eitr.
                for (int l = 1; l < max.Length && l < st.SlotsUsed.Length; l++) st.SlotsUsed[l] = max[l];
                st.PactUsed = 99;
                FifthEd.Save(p, st);
                if (FifthEd.UsesEitr(p)) p.UseEitr(p.GetEitr());
                float before = Paid(p);
                t110.CastAbilityDirect(FairyAbility.Shield);
                // Refused means no recharge started and nothing paid. A long rest after the check
                // refills the slots.
                Check(t110.GetCantripCooldownRemaining(FairyAbility.Shield) <= 0f && Paid(p) >= before, "Shield went off with no slots left");
                FifthEd.LongRest(p);
            }

            /// <summary>What a cast can still pay with: the slots left, or the Eitr.</summary>
            static float Paid(Player p) => FifthEd.UsesEitr(p) ? p.GetEitr()
                : Enumerable.Range(1, 9).Sum(l => FifthEd.SlotsLeft(p, l)) + FifthEd.PactSlotsLeft(p);

            /// <summary>A cleric prepares and a bard knows; a prepared spell is ready, one left unprepared is not.</summary>
            internal void PreparedAndKnownSpells()
            {
                Player p = session.player;
                PlayerClass.Set(p, "Bard");
                // A bard's spells must be known and a cleric's prepared.
                Check(FefSpellPrep.KindOf(p) == FefSpellPrep.Kind.Known, "a bard's spells are " + FefSpellPrep.KindOf(p) + ", not known");
                PlayerClass.Set(p, "Cleric");
                Check(FefSpellPrep.KindOf(p) == FefSpellPrep.Kind.Prepared, "a cleric's spells are " + FefSpellPrep.KindOf(p) + ", not prepared");
                Check(FefSpellPrep.Active(p), "the cleric picks no spells (Eitr casting?)");
                // Open spells are those that can be picked but are not yet picked. Two are needed:
                // one to prepare and one left unprepared as the control.
                List<FairyAbility> open = FefSpellPrep.Pickable(p).Where(a => !FefSpellPrep.Picks(p).Contains(a)).ToList();
                Check(open.Count >= 2, "fewer than two spells left to prepare");
                // Choose returns null on success or a refusal reason.
                string why = FefSpellPrep.Choose(p, open[0]);
                Check(why == null, "preparing " + open[0] + ": " + why);
                bool ready = FefSpellPrep.Usable(p, open[0]), other = FefSpellPrep.Usable(p, open[1]);
                // Choose runs again on the same spell after both readings are taken.
                FefSpellPrep.Choose(p, open[0]);
                Check(ready, open[0] + " is prepared but not castable");
                Check(!other, open[1] + " is castable without being prepared");
            }

            /// <summary>A wizard learns cantrips up to the table and no further.</summary>
            internal void CantripsKnown()
            {
                Player p = session.player;
                PlayerClass.Set(p, "Wizard");
                // The cantrip limit from the table for this wizard.
                int limit = FefSpellPrep.CantripLimit(p);
                Check(limit > 0, "a wizard knows no cantrips");
                var added = new List<FairyAbility>();
                string refused = null;
                // Each unselected cantrip is chosen until Choose refuses one. The count must then
                // equal the limit, and a refusal must have happened.
                foreach (FairyAbility a in FefSpellPrep.CantripCandidates(p).Where(a => !FefSpellPrep.CantripSelection(p).Contains(a)))
                {
                    refused = FefSpellPrep.Choose(p, a);
                    if (refused != null) break;
                    added.Add(a);
                }
                int count = FefSpellPrep.CantripSelection(p).Count;
                // The cantrips added here are chosen again after the count is read.
                foreach (FairyAbility a in added) FefSpellPrep.Choose(p, a);
                Check(count == limit, "knows " + count + " cantrips, the table says " + limit);
                Check(refused != null, "a cantrip past the table was taken");
            }

            /// <summary>Find Familiar cast as a ritual: it begins without a slot and ends with none spent.</summary>
            internal void RitualCasting()
            {
                Player p = session.player;
                PlayerClass.Set(p, "Wizard");
                FifthEd.LongRest(p);
                float before = Paid(p);
                // TestAutoPick 0 makes the picker take its first option; -1 turns auto-pick off
                // again.
                FefPicker.TestAutoPick = 0;
                t110.CastAbilityDirect(FairyAbility.FindFamiliar);
                FefPicker.TestAutoPick = -1;
                Check(FefRitual.Current == FairyAbility.FindFamiliar, "Find Familiar did not begin as a ritual");
                // DebugFinishNow completes the ritual at once. Cancel and the familiar's dismissal
                // run before the checks.
                FefRitual.DebugFinishNow();
                bool done = !FefRitual.Active;
                FefRitual.Cancel(null);
                FairyFamiliar.Set(p, false);
                Check(done, "the ritual did not finish");
                // Nothing may be spent: Paid must be at least as high as before.
                Check(Paid(p) >= before, "the ritual spent a slot");
            }

            /// <summary>Puts back the scores, the 5e state and the identity taken before the v110 steps.</summary>
            internal void Restore()
            {
                Player p = session.player;
                // A null saved value means the key was absent, so it is removed rather than set.
                if (abilBefore == null) p.m_customData.Remove("fef_abil"); else p.m_customData["fef_abil"] = abilBefore;
                if (stateBefore == null) p.m_customData.Remove("fef_5e"); else p.m_customData["fef_5e"] = stateBefore;
                Race.Set(p, raceBefore110);
                PlayerClass.Set(p, classBefore110);
                Subclass.Set(p, subBefore110);
                FairyMulticlass.Set(p, mcBefore110);
                PlayerLevel.SetBonus(p, bonusBefore110);
            }
        }

        /// <summary>
        /// The downview steps run in order: down, alert and pin, stabilize over RPC, stable, wake,
        /// back up. God mode stays off from GoDown until BackUp.
        /// </summary>
        private sealed class DownviewStage
        {
            public Session session;
            public FifthEdDowned dv;

            /// <summary>Out of god mode, a killing blow puts the player down instead.</summary>
            internal void GoDown()
            {
                Check(dv != null, "no FifthEdDowned on the player");
                session.player.SetGodMode(false);
                Check(dv.TryGoDown() && dv.Downed, "the player did not go down (death saves off?)");
            }

            /// <summary>Seen as another player sees it: the down alert and the map pin.</summary>
            internal void AlertAndPin()
            {
                Check(FifthEdDowned.SharedState(session.player) == 1, "the shared state is " + FifthEdDowned.SharedState(session.player) + ", not down");
                Check(FifthEdDowned.DebugLastAlert.Contains("is down"), "no down alert (last: '" + FifthEdDowned.DebugLastAlert + "')");
                Check(dv.HasPin, "no map pin for the down");
            }

            /// <summary>A Medicine 20 sent the way a teammate sends it, over the RPC.</summary>
            internal void StabilizeOverRpc()
            {
                Check(dv.Downed, "not down any more");
                // The request is only sent here; the next step checks stability after the wait.
                dv.RequestStabilizeBy("selftest", 20);
            }

            internal void Stable()
            {
                Check(dv.Stable, "not stable after the stabilize");
                Check(FifthEdDowned.SharedState(session.player) == 2, "the shared state is " + FifthEdDowned.SharedState(session.player) + ", not stable");
            }

            internal void Wake()
            {
                // Woken at once when still down.
                if (dv.Downed) dv.DebugWakeNow();
                Check(!dv.Downed, "still down after waking");
            }

            /// <summary>Up with health, seen as up, the pin gone; god mode back on.</summary>
            internal void BackUp()
            {
                Player p = session.player;
                p.SetGodMode(true);
                Check(!FifthEdDowned.IsDowned(p) && p.GetHealth() > 0f, "not back up (health " + p.GetHealth() + ")");
                Check(FifthEdDowned.SharedState(p) == 0, "the shared state is " + FifthEdDowned.SharedState(p) + ", not up");
                Check(!dv.HasPin, "the down pin is still on the map");
            }
        }

        private sealed class LooksStage
        {
            public Session session;
            public string raceBeforeLooks;
            public RaceLookCommand cmd;

            /// <summary>The race back, and the look camera out of photo mode.</summary>
            internal void Restore()
            {
                Race.Set(session.player, raceBeforeLooks);
                // Photo mode is turned off by running the photo command again while it is on.
                if (RaceLookCommand.Photo) cmd.Run(new[] { "photo" });
            }
        }

        private sealed class LooksCase
        {
            public LooksStage stage;
            public string race;
            /// <summary>
            /// Front uses the face view; Side adds 90.
            /// </summary>
            internal void Front() => Shot(new[] { "face" }, "front");
            internal void Side() => Shot(new[] { "face", "90" }, "side");

            void Shot(string[] look, string side)
            {
                // Sets the race, runs the look command, makes sure the folder exists and writes
                // looks_<race>_<side>.png.
                Race.Set(stage.session.player, race);
                stage.cmd.Run(look);
                Directory.CreateDirectory(PhotoDir);
                ScreenCapture.CaptureScreenshot(Path.Combine(PhotoDir, "looks_" + race + "_" + side + ".png"));
            }
        }

        /// <summary>
        /// Bestiary steps spawn a troll, a golem and a jelly and read their health or count across
        /// waits. hp1 and before carry the readings from one step to the next.
        /// </summary>
        private sealed class BestiaryStage
        {
            public Session session;
            public Character t1, g, jelly;
            public float hp1;
            public int before;

            /// <summary>A troll wounded by half; it should heal before the next step.</summary>
            internal void TrollHeals()
            {
                t1 = SpawnMonster(session.player, FefBestiary.ById("Troll")).GetComponent<Character>();
                Check(t1 != null, "the troll has no character");
                // Half its max health is dealt as blunt, and the health is recorded for
                // FireStopsRegen.
                Hit(t1, t1.GetMaxHealth() * 0.5f, 0f, 0f);
                hp1 = t1.GetHealth();
            }

            internal void FireStopsRegen()
            {
                Check(t1 != null && !t1.IsDead(), "no living troll");
                // After the wait the troll must have regenerated. Then 5 fire is dealt and the
                // health recorded again.
                Check(t1.GetHealth() > hp1, "the troll did not regenerate (" + t1.GetHealth().ToString("0") + " of " + t1.GetMaxHealth().ToString("0") + ")");
                Hit(t1, 0f, 5f, 0f);
                hp1 = t1.GetHealth();
            }

            internal void RegenStaysStopped()
            {
                Check(t1 != null && !t1.IsDead(), "no living troll");
                // The health is recorded once more, so RegenCleanup compares over the following
                // wait.
                hp1 = t1.GetHealth();
            }

            internal void RegenCleanup()
            {
                Check(t1 != null, "no troll");
                float now = t1.GetHealth();
                UnityEngine.Object.Destroy(t1.gameObject);
                // The troll is destroyed before the check; 0.01 allows for float error.
                Check(now <= hp1 + 0.01f, "the troll healed through the fire (" + hp1.ToString("0") + " to " + now.ToString("0") + ")");
            }

            /// <summary>An iron golem wounded, then hit by fire, which it drinks.</summary>
            internal void GolemAbsorbsFire()
            {
                g = SpawnMonster(session.player, FefBestiary.ById("IronGolem")).GetComponent<Character>();
                Check(g != null, "the golem has no character");
                // Wounded by half, its health recorded, then hit by 20 fire.
                Hit(g, g.GetMaxHealth() * 0.5f, 0f, 0f);
                hp1 = g.GetHealth();
                Hit(g, 0f, 20f, 0f);
            }

            internal void AbsorbCheck()
            {
                Check(g != null, "no golem");
                float now = g.GetHealth();
                UnityEngine.Object.Destroy(g.gameObject);
                // The golem is destroyed before the check; its health must be above the reading
                // taken before the fire.
                Check(now > hp1, "the fire did not heal the golem (" + hp1.ToString("0") + " to " + now.ToString("0") + ")");
            }

            /// <summary>An ochre jelly slashed; before counts the jellies ahead of the hit.</summary>
            internal void JellySplits()
            {
                jelly = SpawnMonster(session.player, FefBestiary.ById("OchreJelly")).GetComponent<Character>();
                Check(jelly != null, "the jelly has no character");
                // Jellies are counted before the 10-slash hit.
                before = Jellies().Count;
                Hit(jelly, 0f, 0f, 10f);
            }

            internal void SplitCleanup()
            {
                Check(jelly != null, "no jelly");
                List<Character> now = Jellies();
                // Every jelly is destroyed, then the count must have grown.
                foreach (Character c in now) UnityEngine.Object.Destroy(c.gameObject);
                Check(now.Count > before, "the jelly did not split (" + before + " before, " + now.Count + " after)");
            }

            /// <summary>
            /// Living characters whose prefab name is FEF_OchreJelly.
            /// </summary>
            List<Character> Jellies() => Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "FEF_OchreJelly").ToList();

            /// <summary>A hit through the damage path, as a weapon or a spell lands it.</summary>
            static void Hit(Character c, float blunt, float fire, float slash)
            {
                // The damage is split into the blunt, fire and slash parts given; a zero part adds
                // nothing.
                HitData hit = new HitData();
                hit.m_damage.m_blunt = blunt;
                hit.m_damage.m_fire = fire;
                hit.m_damage.m_slash = slash;
                hit.m_point = c.GetCenterPoint();
                c.Damage(hit);
            }
        }

        /// <summary>The bestiary creature of the def, spawned 5 m ahead of the player.</summary>
        /// <summary>Kills the character through the damage path, so its death hooks run.</summary>
        private static void KillThroughDamage(Character c)
        {
            HitData hit = new HitData();
            // Far more than its max health: 3000 for a creature of 200.
            hit.m_damage.m_damage = c.GetMaxHealth() * 10f + 1000f;
            hit.m_point = c.GetCenterPoint();
            c.Damage(hit);
        }

        private static GameObject SpawnMonster(Player player, FefMonsterDef def)
        {
            // A null def or no ZNetScene gives a null prefab, which fails the check with the def's
            // prefab name.
            GameObject prefab = def != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.PrefabName) : null;
            Check(prefab != null, "no prefab " + def?.PrefabName);
            // 5 m along the player's forward and 0.3 m up, turned to face the player; the forward
            // vector is not flattened here.
            Vector3 at = player.transform.position + player.transform.forward * 5f + Vector3.up * 0.3f;
            return UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward));
        }

        private sealed class BestiaryCase
        {
            public BestiaryStage stage;
            public FefMonsterDef def;
            public GameObject mon;
            /// <summary>
            /// The steps run Spawn, Kill, CheckDead in order; mon holds the spawned object between
            /// them.
            /// </summary>
            internal void Spawn() => mon = SpawnMonster(stage.session.player, def);

            /// <summary>Kills it through the damage path, so its death hooks run.</summary>
            internal void Kill()
            {
                Character c = mon != null ? mon.GetComponent<Character>() : null;
                FairySelfTest.Check(c != null, "nothing spawned");
                KillThroughDamage(c);
            }

            internal void CheckDead()
            {
                Character c = mon != null ? mon.GetComponent<Character>() : null;
                // A destroyed or dead creature passes.
                FairySelfTest.Check(c == null || c.IsDead(), "leftover");
            }
        }

        private sealed class PhotoStage
        {
            public Session session;
            /// <summary>
            /// dir is the folder the photo shots write to.
            /// </summary>
            public string dir;
        }

        private sealed class PhotoCase
        {
            public PhotoStage stage;
            public string id;
            public FefMonsterDef def;
            public GameObject mon;
            public MonsterAI ai;

            internal void Spawn()
            {
                mon = SpawnMonster(stage.session.player, def);
                ai = mon.GetComponent<MonsterAI>();
            }

            internal void FacingYou()
            {
                Check(mon != null, "nothing spawned");
                Vector3 toward = stage.session.player.transform.position - mon.transform.position;
                toward.y = 0f;
                // Turned to face the player on the ground plane; the turn is skipped when within
                // 0.1 m horizontally.
                if (toward.sqrMagnitude > 0.01f) mon.transform.rotation = Quaternion.LookRotation(toward.normalized);
                Shot("_front.png");
            }

            internal void Side()
            {
                Check(mon != null, "nothing spawned");
                // A 90 degree turn about the vertical axis for the side shot.
                mon.transform.Rotate(0f, 90f, 0f);
                Shot("_side.png");
            }

            /// <summary>Walks it across the view, so the next shots catch its walk.</summary>
            internal void Moving()
            {
                Check(ai != null, "no MonsterAI to walk it");
                // Moves toward its own forward, without running.
                ai.MoveTowards(mon.transform.forward, false);
            }

            internal void MovingCapture() => Shot("_walk.png");
            internal void MovingCaptureAgain() => Shot("_walk.png");

            void Shot(string suffix)
            {
                Check(mon != null, "nothing spawned");
                // Each shot writes the id plus the suffix into the stage's folder.
                ScreenCapture.CaptureScreenshot(Path.Combine(stage.dir, id + suffix));
            }

            internal void Cleanup()
            {
                if (mon != null) UnityEngine.Object.Destroy(mon);
            }
        }

        /// <summary>
        /// v112 steps share the traits, the class state and the wild shape visual. garg and pet
        /// carry the bound gargoyle and the companion between steps.
        /// </summary>
        private sealed class V112Stage
        {
            public Session session;
            public FairyTraits tr;
            public FairyClassState cs112;
            public WildShapeVisual ws;
            public string clsBefore, subBefore;
            public Character garg, pet;

            /// <summary>A gargoyle ahead, bound with a save forced to fail; garg is it.</summary>
            internal void PlanarBinding()
            {
                Check(tr != null, "no FairyTraits");
                garg = SpawnMonster(session.player, FefBestiary.ById("Gargoyle")).GetComponent<Character>();
                Check(garg != null, "the gargoyle has no character");
                session.PlaceDummy(garg.GetCenterPoint());
                // TestForceRoll 1 forces the save; finally resets it even if the cast throws.
                FefSummons.TestForceRoll = 1;
                try { tr.DebugCast(FairyAbility.PlanarBinding); }
                finally { FefSummons.TestForceRoll = 0; }
            }

            internal void PlanarBindingResult()
            {
                Check(garg != null, "no gargoyle");
                // Bound needs the kind 'bound' and the player's id as owner, and friendly needs
                // the Players faction. The gargoyle is removed before the checks.
                bool bound = FefSummons.KindOf(garg) == "bound" && FefSummons.OwnerOf(garg) == session.player.GetPlayerID();
                bool friendly = garg.m_faction == Character.Faction.Players;
                FefSummons.Remove(garg, false);
                Check(bound, "the gargoyle is not bound to you");
                Check(friendly, "the bound gargoyle is not on your side");
            }
            /// <summary>
            /// Light attack, heavy attack and revert for the current wild shape.
            /// </summary>
            internal void WildShapeAttack() => ws.TriggerAttack(false);
            internal void WildShapeHeavy() => ws.TriggerAttack(true);
            internal void WildShapeRevert() => ws.Exit();

            /// <summary>A ranger Beast Warden presses the key and takes the first beast offered; pet is it.</summary>
            internal void BeastWardenBond()
            {
                Player p = session.player;
                PlayerClass.Set(p, "Ranger");
                Subclass.Set(p, FefBeastWarden.SubclassId);
                Check(FefBeastWarden.Is(p), "the Beast Warden subclass is not active");
                // Any mourning wait is cleared, so a beast is offered.
                FefBeastWarden.ClearRebond(p);
                FefSummons.SummonOption beast = FefBeastWarden.Options(p).FirstOrDefault();
                Check(beast != null, "no beast to bond with");
                // TestAutoPick 0 takes the first beast offered.
                FefPicker.TestAutoPick = 0;
                FefBeastWarden.OnKey(p);
                FefPicker.TestAutoPick = -1;
                pet = FefBeastWarden.Companion(p);
                Check(pet != null, "no companion after the bond" + (ZNetScene.instance.GetPrefab(beast.Prefab) == null ? ": no prefab " + beast.Prefab : ""));
            }

            /// <summary>The companion carries the warden's power, which its hits are multiplied by (FefSummons_Power_Patch).</summary>
            internal void BeastWardenHitsHarder()
            {
                Check(pet != null, "no companion");
                // The ZDO power defaults to 1, so a missing value fails. It must exceed 1 and lie
                // within 0.01 of the warden's power.
                float power = pet.m_nview.GetZDO().GetFloat(FefSummons.PowerKey, 1f), warden = FefBeastWarden.Power(session.player);
                Check(power > 1.001f && Mathf.Abs(power - warden) < 0.01f, "the companion hits at power " + power.ToString("0.00") + ", the warden's is " + warden.ToString("0.00"));
            }

            /// <summary>The key again opens the companion's commands; the first tells it to stay.</summary>
            internal void BeastWardenCommands()
            {
                Check(pet != null, "no companion");
                FefPicker.TestAutoPick = 0;
                FefBeastWarden.OnKey(session.player);
                FefPicker.TestAutoPick = -1;
                // Stay is read from the ZDO, then cleared before the check.
                bool stays = pet.m_nview.GetZDO().GetBool(FefSummons.StayKey, false);
                FefSummons.SetStay(pet, false);
                Check(stays, "the companion did not stay on command");
            }

            /// <summary>The companion killed: the warden mourns before bonding again.</summary>
            internal void BeastWardenDeath()
            {
                Check(pet != null, "no companion");
                KillThroughDamage(pet);
                Check(pet == null || pet.IsDead(), "the companion survived");
                // CompanionId must be ZDOID.None once the companion has died.
                Check(FefBeastWarden.CompanionId(session.player) == ZDOID.None, "the fallen companion is still bonded");
            }

            internal void BeastWardenRebondWait()
            {
                Player p = session.player;
                Check(p.m_customData.ContainsKey("fef_bw_rebond"), "no mourning wait was set");
                // Pressing the key while mourning must open no picker. The picker is closed and
                // the wait cleared either way.
                FefBeastWarden.OnKey(p);
                bool offered = FefPicker.IsOpen;
                FefPicker.CloseIfOpen();
                FefBeastWarden.ClearRebond(p);
                Check(!offered, "a new beast was offered while still mourning");
            }

            internal void Restore()
            {
                PlayerClass.Set(session.player, clsBefore);
                Subclass.Set(session.player, subBefore);
            }
        }

        private sealed class SummonCase
        {
            public V112Stage stage;
            /// <summary>
            /// c0 holds the spell, the creature's name on its list and how many one cast must
            /// bring.
            /// </summary>
            public (FairyAbility, string, int) c0;

            /// <summary>Casts the conjure with its picker taking the named creature.</summary>
            internal void Cast()
            {
                FairySelfTest.Check(stage.tr != null, "no FairyTraits");
                stage.session.ReadyForCast();
                // The picker index of the named creature; -1 means it is not listed and fails the
                // check.
                FefPicker.TestAutoPick = Options().FindIndex(o => o.Name == c0.Item2);
                FairySelfTest.Check(FefPicker.TestAutoPick >= 0, "no " + c0.Item2 + " on the " + c0.Item1 + " list");
                stage.tr.DebugCast(c0.Item1);
                FefPicker.TestAutoPick = -1;
            }

            /// <summary>The right creature came, as many as its CR allows.</summary>
            internal void Check()
            {
                // The prefab is found by name, the count must match, every creature that came must
                // be that prefab, and concentration must be on the spell.
                string prefab = Options().First(o => o.Name == c0.Item2).Prefab;
                FairySelfTest.Check(ZNetScene.instance.GetPrefab(prefab) != null, "no prefab " + prefab);
                List<Character> came = Mine();
                FairySelfTest.Check(came.Count == c0.Item3, came.Count + " came, not " + c0.Item3);
                FairySelfTest.Check(came.All(c => Utils.GetPrefabName(c.gameObject) == prefab), "not all of them are " + prefab);
                FairySelfTest.Check(stage.tr.Concentrating == c0.Item1, "no concentration on " + c0.Item1);
            }

            /// <summary>Concentration dropped: the elemental breaks free.</summary>
            internal void TurnsHostile()
            {
                FairySelfTest.Check(Mine().Count > 0, "no elemental came");
                // Dropping concentration must turn at least one elemental hostile.
                stage.tr.EndConcentration(false);
                FairySelfTest.Check(Mine().Any(c => FefSummons.IsHostile(c)), "the elemental did not turn hostile");
            }

            internal void StaysHostile()
            {
                List<Character> freed = Mine().Where(FefSummons.IsHostile).ToList();
                FairySelfTest.Check(freed.Count > 0, "no freed elemental");
                // After the wait they must still be off the Players faction. They are removed
                // before the check.
                bool hostile = freed.All(c => c.m_faction != Character.Faction.Players);
                foreach (Character c in freed) FefSummons.Remove(c, false);
                FairySelfTest.Check(hostile, "the freed elemental is back on your side");
            }

            internal void Dismiss()
            {
                stage.tr.EndConcentration(false);
                // Ending concentration must remove every creature the spell conjured.
                FairySelfTest.Check(Mine().Count == 0, Mine().Count + " still here after concentration ended");
            }

            /// <summary>The list the spell's picker shows.</summary>
            List<FefSummons.SummonOption> Options() => c0.Item1 == FairyAbility.ConjureAnimals ? FefSummons.Beasts(2f)
                : c0.Item1 == FairyAbility.ConjureMinorElementals ? FefSummons.Elementals(0f, 2f)
                : FefSummons.Elementals(0f, 6f).Where(o => o.CrV > 2f).ToList();

            /// <summary>
            /// Creatures this player conjured with this spell.
            /// </summary>
            List<Character> Mine() => FefSummons.Mine(stage.session.player, "conjured").Where(c => FefSummons.SpellOf(c) == c0.Item1).ToList();
        }

        private sealed class WildShapeCase
        {
            public V112Stage stage;
            public string k;
            /// <summary>
            /// Enters one form by key and checks its puppet.
            /// </summary>
            internal void Enter() => CheckPuppet(stage.ws, stage.session.player, k);
        }

        private sealed class FamiliarCase
        {
            public V112Stage stage;
            public string fk;
            internal void Summon() => ShowFamiliar(stage.session.player, fk);
            /// <summary>
            /// Summon calls the familiar form and CheckBuilt checks it.
            /// </summary>
            internal void CheckBuilt() => CheckFamiliar(stage.session.player, fk);
        }

        private sealed class Photo112Stage
        {
            public Session session;
            public string dir, clsBefore;
            public FairyTraits tr;
            public WildShapeVisual ws;
            public FairyClassState csP;
            /// <summary>
            /// Each method names one photo step. Cleanup dismisses the summons and restores the
            /// class saved in clsBefore.
            /// </summary>
            internal void Attack() => ws.TriggerAttack(false);
            internal void Exit() => ws.Exit();
            internal void Picker() => OpenConjureAnimalsPicker(tr);
            internal void PickerShot() => ShotConjureAnimalsPicker(dir);
            internal void WildShapePicker() => PressDruidKeys(csP);
            internal void WildShapePickerShot() => ShotWildShapePicker(dir);
            internal void WildShapePickerClose() => FefPicker.CloseIfOpen();
            internal void SummonRats() => SummonGiantRats(tr);
            internal void SummonRatsShot() => ShotRats(dir);
            internal void SummonAir() => SummonAirElemental(session.player, tr);
            internal void SummonAirShot() => ShotAirElemental(dir);
            internal void Cleanup() => DismissSummonsAndRestoreClass(session.player, tr, clsBefore);
        }

        private sealed class PhotoWildShapeCase
        {
            public Photo112Stage stage;
            public string k;
            /// <summary>
            /// Per form key, in order: enter, shot, turn to the front, front shot, turn back,
            /// attack shot.
            /// </summary>
            internal void Enter() => stage.ws.Enter(k);
            internal void Shot() => ShotWildShape(stage.dir, k);
            internal void Turn() => TurnPuppetToFront(stage.session.player, k);
            internal void FrontShot() => ShotWildShapeFront(stage.dir, k);
            internal void TurnBack() => ResetPuppetTurn(stage.session.player, k);
            internal void AttackShot() => ShotWildShapeAttack(stage.dir, k);
        }

        private sealed class PhotoFamiliarCase
        {
            public Photo112Stage stage;
            public string fk;
            /// <summary>
            /// Summons one familiar form; Shot photographs it.
            /// </summary>
            internal void Summon() => ShowFamiliar(stage.session.player, fk);
            internal void Shot() => ShotFamiliar(stage.dir, fk);
        }

        private sealed class TerrainResetStage
        {
            public Session session;
            public Vector3 site;
            /// <summary>
            /// ToSite may change site by ref, so the reset and the ground check use the spot
            /// actually reached.
            /// </summary>
            internal void ToSite() => GoToSite(session.player, ref site);
            internal void ResetZone() => ResetTerrain(site);
            internal void CheckGround() => MeasureGroundDifference(site);
        }

        private sealed class DrinkCase
        {
            public Session session;
            public SrdItemDef d;
            /// <summary>
            /// Each SRD case passes the session's item giver. Wear also passes the unequip, and Use
            /// the dummy, readiness and aim.
            /// </summary>
            internal void Drink() => ConsumeSrdItem(session.player, d, session.GiveItem);
        }

        private sealed class WearCase
        {
            public Session session;
            public SrdItemDef d;
            internal void Wear() => EquipSrdItem(session.player, d, session.GiveItem, session.UnequipAll);
        }

        private sealed class ThrowCase
        {
            public Session session;
            public SrdItemDef d;
            internal void Throw() => UseSrdItem(session.player, d, session.GiveItem);
        }

        private sealed class ChargedCase
        {
            public Session session;
            public SrdItemDef d;
            internal void Use() => UseChargedSrdItem(session.player, d, session.dummy, session.ReadyForCast, session.PlaceDummy, session.GiveItem);
        }

        private sealed class LootTierCase
        {
            public int t;
            internal void Roll() => RollLootTwenty(t);
        }
    }
}
