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
        /// For the steps whose check is not in this source: the step fails and says so, so a run
        /// shows which checks it could not make.
        /// </summary>
        private static void NoCheck() => throw new Exception("no check: this step's code is not in the source");

        private static bool IsDrinkable(SrdItemDef d) => d.Kind == SrdKind.Potion || d.Kind == SrdKind.Food;
        private static bool IsWearable(SrdItemDef d) => d.Kind == SrdKind.Worn;
        private static bool IsThrowable(SrdItemDef d) => d.Kind == SrdKind.Throwable;
        private static bool IsCharged(SrdItemDef d) => d.Kind == SrdKind.Charged;

        private static string PhotoDir => Path.Combine(Paths.BepInExRootPath, "fef-photos");

        /// <summary>Every controller binding the plug-in binds parses: a chord to modifier + button, None to unbound.</summary>
        private static void CheckControllerBindingParse()
        {
            FairyPad.Binding chord = FairyPad.Parse("LB+RT");
            Check(chord.Modifier == "JoyLBumper" && chord.Main == "JoyRTrigger", "LB+RT parsed to " + chord.Modifier + "+" + chord.Main);
            Check(FairyPad.Parse("None").Main == null && FairyPad.Parse("LB+LB").Main == null, "None or a broken chord is not unbound");
            List<string> bad = FairyPad.AllEntries().Where(e => e == null || e.Value != "None" && FairyPad.Parse(e.Value).Main == null)
                .Select(e => e == null ? "(unbound entry)" : e.Definition.Key + "=" + e.Value).ToList();
            Check(bad.Count == 0, "bindings that do not parse: " + string.Join(", ", bad));
        }

        /// <summary>Every FairyStatusEffects hash is a status effect in ObjectDB.</summary>
        private static void CheckStatusEffectsRegistered()
        {
            List<string> missing = typeof(FairyStatusEffects).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(f => f.FieldType == typeof(int) && ObjectDB.instance.GetStatusEffect((int)f.GetValue(null)) == null).Select(f => f.Name).ToList();
            Check(missing.Count == 0, "status effects not in ObjectDB: " + string.Join(", ", missing));
        }

        /// <summary>The worn and usable magic items and every scroll are items in ObjectDB.</summary>
        private static void CheckV107ItemsRegistered()
        {
            List<string> missing = new[] { FairyMagicItems.Boots, FairyMagicItems.Cloak, FairyMagicItems.Ring, FairyMagicItems.Wand, FairyMagicItems.Pearl, FairyMagicItems.RevivifyScroll }
                .Concat(FairyMagicItems.ScrollSpells.Select(FairyMagicItems.ScrollPrefab)).Where(n => ObjectDB.instance.GetItemPrefab(n) == null).ToList();
            Check(missing.Count == 0, missing.Count + " magic items not registered: " + string.Join(", ", missing.Take(8)) + (missing.Count > 8 ? ", ..." : ""));
        }

        /// <summary>The wayshrine, druid grove and wizard's ruin are in the zone system's locations, each with its shrine.</summary>
        private static void CheckV107LocationsRegistered()
        {
            foreach (string name in new[] { "FEF_Wayshrine", "FEF_DruidGrove", "FEF_WizardRuin" })
            {
                ZoneSystem.ZoneLocation loc = ZoneSystem.instance.m_locations.FirstOrDefault(l => l.m_prefabName == name);
                Check(loc != null, "location " + name + " is not in the zone system");
                Check(loc.m_prefab.Asset != null && loc.m_prefab.Asset.GetComponentInChildren<FairyShrine>(true) != null, name + " has no shrine");
            }
        }

        /// <summary>The chat dice: 2d6+3 adds up within 5-15, a lone d20 shows its roll, bad specs give null.</summary>
        private static void CheckDice()
        {
            string r = FairyDice.Roll("2d6+3");
            Check(r != null && r.StartsWith("rolls 2d6+3: "), "2d6+3 gave " + r);
            int total = int.Parse(r.Substring(r.LastIndexOf('=') + 1).Trim());
            Check(total >= 5 && total <= 15, "2d6+3 totalled " + total);
            Check(FairyDice.Roll("") != null && FairyDice.Roll("d20").StartsWith("rolls d20: "), "a plain d20 gave " + FairyDice.Roll("d20"));
            Check(FairyDice.Roll("21d6") == null && FairyDice.Roll("d1") == null && FairyDice.Roll("fireball") == null, "a bad spec was rolled");
        }

        /// <summary>The plug-in's strings are in the game's localization and the compat report lists the loaded plug-ins.</summary>
        private static void CheckTranslationsAndCompat()
        {
            Dictionary<string, string> english = FairyTranslations.CollectEnglish();
            Check(english.Count > 0, "no fairy_/fef_ strings in the game's localization");
            KeyValuePair<string, string> one = english.First();
            Check(Localization.instance.Localize("$" + one.Key) == one.Value, "$" + one.Key + " localizes to " + Localization.instance.Localize("$" + one.Key));
            string report = FairyCompat.Report();
            Check(report.Contains("[" + FairyRacePlugin.GUID + "]") && report.Contains("Required."), "the compat report misses this plug-in or Jotunn: " + report);
        }

        /// <summary>Point buy prices the standard array at the full budget; 4d6-drop-lowest stays in 3-18; rolls go to the class's abilities.</summary>
        private static void CheckPointBuyAndRolls()
        {
            Check(FefSessionZero.PointsSpent(FifthEd.StandardArray) == FefSessionZero.PointBudget, "the standard array costs " + FefSessionZero.PointsSpent(FifthEd.StandardArray));
            Check(FefSessionZero.PointsSpent(new[] { 8, 8, 8, 8, 8, 8 }) == 0, "all 8s cost " + FefSessionZero.PointsSpent(new[] { 8, 8, 8, 8, 8, 8 }));
            int[] rolls = Enumerable.Range(0, 60).Select(_ => FefSessionZero.Roll4d6()).ToArray();
            Check(rolls.All(v => v >= 3 && v <= 18), "a 4d6 roll out of 3-18: " + string.Join(", ", rolls));
            int[] wizard = FefSessionZero.AssignByClass(new[] { 9, 17, 11, 13, 12, 10 }, "Wizard");
            Check(wizard[(int)Abil.INT] == 17 && wizard[(int)Abil.STR] == 9, "a Wizard's rolls went to " + string.Join(",", wizard));
        }

        /// <summary>Watches your own downed state as another player would see it.</summary>
        private static void DownviewOn() => FifthEdDowned.DebugSelfView = true;

        /// <summary>Every bestiary creature is a prefab in ZNetScene.</summary>
        private static void CheckBestiaryRegistered()
        {
            List<string> missing = FefBestiaryData.All.Where(d => ZNetScene.instance.GetPrefab(d.PrefabName) == null).Select(d => d.PrefabName).ToList();
            Check(missing.Count == 0, missing.Count + " of " + FefBestiaryData.All.Count + " bestiary creatures not registered: " + string.Join(", ", missing.Take(8))
                + (missing.Count > 8 ? ", ..." : "") + (FefBestiary.Failed.Count > 0 ? "; failed: " + string.Join(", ", FefBestiary.Failed.Take(8)) : ""));
        }

        /// <summary>Every registered creature that has a model in the creature bundle wears it.</summary>
        private static void CheckBestiaryRealModels()
        {
            List<string> bare = FefBestiaryData.All.Where(d => FefCreatureModels.Wants(d.Id) && ZNetScene.instance.GetPrefab(d.PrefabName) != null
                && !FefCreatureModels.Applied.Contains(d.Id)).Select(d => d.Id).ToList();
            Check(FefCreatureModels.Problems.Count == 0, "creature model problems: " + string.Join("; ", FefCreatureModels.Problems.Take(5)));
            Check(bare.Count == 0, bare.Count + " creatures without their model" + (FefCreatureModels.BundleLoaded ? "" : " (the fefcreatures bundle is not loaded)")
                + ": " + string.Join(", ", bare.Take(8)));
        }

        /// <summary>Removes the bestiary creatures the steps left alive.</summary>
        private static void BestiaryCleanup()
        {
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && FefBestiary.Of(c) != null && c.m_nview != null && c.m_nview.IsValid()).ToList())
                c.m_nview.Destroy();
        }

        /// <summary>Every spell and every familiar form has its embedded icon.</summary>
        private static void CheckIconsEmbedded()
        {
            List<string> missing = FairySpellDefs.All.Select(d => FairyTraits.IconFor(d.Id)).Where(i => !FairyEmbeddedIcons.Has(i))
                .Concat(FairyFamiliar.Forms.Where(f => FairyFamiliar.IconFor(f.Key) == null).Select(f => "familiar " + f.Key)).Distinct().ToList();
            Check(missing.Count == 0, missing.Count + " icons not embedded (" + FairyEmbeddedIcons.Count + " embedded): " + string.Join(", ", missing.Take(8)));
        }

        /// <summary>The conjure catalogs list the creatures the v112 casts summon, in their counts, and each is a registered prefab.</summary>
        private static void CheckSummonCatalogs()
        {
            List<FefSummons.SummonOption> beasts = FefSummons.Beasts(2f), elementals = FefSummons.Elementals(0f, 6f);
            foreach ((List<FefSummons.SummonOption> list, string name, int count) in new[] { (beasts, "Giant Rat", 8), (elementals, "Ice Mephit", 4), (elementals, "Air Elemental", 1) })
            {
                FefSummons.SummonOption o = list.FirstOrDefault(x => x.Name == name);
                Check(o != null, "no " + name + " in the summon catalogs");
                Check(FefSummons.CountForCr(o.CrV) == count, name + " (CR " + o.Cr + ") comes " + FefSummons.CountForCr(o.CrV) + " at a time, not " + count);
            }
            List<string> missing = beasts.Concat(elementals).Select(o => o.Prefab).Distinct().Where(n => ZNetScene.instance.GetPrefab(n) == null).ToList();
            Check(missing.Count == 0, missing.Count + " summonable creatures not registered: " + string.Join(", ", missing.Take(8)));
        }

        /// <summary>Logs each Deep North creature: its prefab and its 5e profile.</summary>
        private static void DumpDeepNorth()
        {
            foreach (string name in FefSelfTest222.Creatures)
            {
                FefProfile profile = FefCreatures.ForPrefab(name);
                Log("  " + name + ": " + (ZNetScene.instance.GetPrefab(name) != null ? "prefab" : "no prefab") + ", " + (profile != null ? profile.Type + " CR " + profile.Cr : "no 5e profile"));
            }
        }

        /// <summary>Every SRD item is an item in ObjectDB.</summary>
        private static void CheckItemsRegistered()
        {
            List<string> missing = FefSrdItemsData.Items.Where(d => ObjectDB.instance.GetItemPrefab(d.Prefab) == null).Select(d => d.Id).ToList();
            Check(missing.Count == 0, missing.Count + " of " + FefSrdItemsData.Items.Count + " SRD items not registered: " + string.Join(", ", missing.Take(8))
                + (FefSrdItems.Failed.Count > 0 ? "; failed: " + string.Join(", ", FefSrdItems.Failed.Take(8)) : ""));
        }

        /// <summary>Closes an open picker window.</summary>
        private static void ClosePicker() => FefPicker.CloseIfOpen();

        private sealed class Session
        {
            public Player player;
            public int pass, fail;
            public List<string> failures;
            public FairyFeatState feats;
            public List<ItemDrop.ItemData> parked;
            public Character dummy;
            public HashSet<FairyAbility> damaging;

            /// <summary>
            /// Runs one step: PASS or FAIL with the reason, and any Unity errors it raised, then
            /// waits before the next step.
            /// </summary>
            public IEnumerator Step(string name, Action action, float wait)
            {
                int errors = _unityErrors.Count;
                try
                {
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
                yield return new WaitForSeconds(wait);
            }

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
                Vector3 f = player.transform.forward;
                f.y = 0f;
                return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
            }

            /// <summary>The target dummy, a boar; a new one 4 m ahead when there is none or it died.</summary>
            public Character GetDummy()
            {
                if (dummy != null && !dummy.IsDead()) return dummy;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Boar") : null;
                if (prefab == null) return dummy = null;
                Vector3 at = player.transform.position + AimDirection() * 4f + Vector3.up * 0.3f;
                dummy = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-AimDirection())).GetComponent<Character>();
                return dummy;
            }

            /// <summary>Turns the player to look at the point, so aimed casts go there.</summary>
            public void PlaceDummy(Vector3 at) => player.SetLookDir((at - player.GetEyePoint()).normalized, 0f);

            public ItemDrop.ItemData GiveItem(SrdItemDef d) => player.GetInventory().AddItem(d.Prefab, 1, 1, 0, 0L, "", false, false);

            public void UnequipAll() => player.UnequipAllItems();

            /// <summary>Moves every unequipped stack aside; the restore gives them back.</summary>
            public void MakeRoom()
            {
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => !i.m_equipped).ToList())
                {
                    parked.Add(item);
                    player.GetInventory().RemoveItem(item);
                }
            }

            public void ItemsMakeRoom() => MakeRoom();
            // Race and subclass are set and cleared by the console commands a player types.
            public void ClearRace() => global::Console.instance.TryRunCommand("race none");
            public void ClearSubclass() => global::Console.instance.TryRunCommand("subclass none");
            public void ObservantPinsNearby() => NoCheck();
            public void V112FamiliarDismiss() => FairyFamiliar.Set(player, false);
            public void PhotoFamiliarOff() => FairyFamiliar.Set(player, false);

            public void ObservantRescan() => NoCheck();
            public void ObservantOff() => NoCheck();
            public void ObservantPinsGone() => NoCheck();
            public void HandFlame() => NoCheck();
            public void HandFlameOut() => NoCheck();
            public void JournalAndTitles() => NoCheck();
            public void MulticlassSpells() => NoCheck();
            public void Bounties() => NoCheck();
            public void WandAndPearl() => NoCheck();
            public void EquipMagicItems() => NoCheck();
            public void SteedSummon() => NoCheck();
            public void SteedDismiss() => NoCheck();
            public void V107Familiar() => NoCheck();
            public void V107FamiliarDismiss() => NoCheck();
            public void Conditions() => NoCheck();
            public void AbilityScores() => NoCheck();
            public void ProficiencyAndDc() => NoCheck();
            public void SlotTables() => NoCheck();
            public void SpendAndUpcast() => NoCheck();
            public void InnateSpell() => NoCheck();
            public void HitPointsAndRests() => NoCheck();
            public void MaxHealthSetup() => NoCheck();
            public void MaxHealthFill() => NoCheck();
            public void MaxHealthSticks() => NoCheck();
            public void ClassResources() => NoCheck();
            public void ClassKeyUsesResource() => NoCheck();
            public void AttackRollAndAdvantage() => NoCheck();
            public void DeathSaves() => NoCheck();
            public void HealingRevives() => NoCheck();
            public void HealingRevived() => NoCheck();
            public void DownedIsShared() => NoCheck();
            public void DownedPoseAndStabilize() => NoCheck();
            public void SessionZeroWindow() => NoCheck();
            public void AbilityScoreImprovement() => NoCheck();
            public void ChoiceLocks() => NoCheck();
            public void WindowScale() => NoCheck();
            public void SheetAndCostText() => NoCheck();
            public void FamiliarHeight() => NoCheck();
            public void FamiliarHighOverhead() => NoCheck();
            public void AbilityTiles() => NoCheck();
            public void IdentityOnZdo() => NoCheck();
            public void FlyingSkill() => NoCheck();
            public void DownviewOff() => NoCheck();
            public void SavesByDc() => NoCheck();
            public void FailedSaveKeepsEffect() => NoCheck();
            public void LowDcResisted() => NoCheck();
            public void OnHitEffect() => NoCheck();
            public void WildShapeRules() => NoCheck();
            public void RoomInBags() => NoCheck();
            public void GiantStrength() => NoCheck();
            public void RuneEnchant() => NoCheck();
            public void ArmorEnchant() => NoCheck();
            public void StatHooks() => NoCheck();
        }

        private sealed class RaceStage
        {
            public Session session;
            public FairyRaceAbilityState ras;
        }

        private sealed class RaceCase
        {
            public RaceStage stage;
            public string id;
            internal void SetRace() => global::Console.instance.TryRunCommand("race " + id);
        }

        private sealed class RaceAbilityCase
        {
            public RaceCase raceCase;
            public string rid;
            internal void Use() => raceCase.stage.ras.TriggerAbility(rid);
            internal void ToggleOff() => raceCase.stage.ras.TriggerAbility(rid);
        }

        private sealed class FairyCase
        {
            public FairyTraits traits;
            internal void Druidcraft() => traits.CastDruidcraft();
            internal void FaerieFire() => traits.DebugCast(FairyAbility.FaerieFire);
            internal void Enlarge() => traits.DebugCast(FairyAbility.EnlargeReduce);
            internal void EnlargeOff() => traits.DebugCast(FairyAbility.EnlargeReduce);
        }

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
            internal void SetClass() => PlayerClass.Set(stage.session.player, cid);
            internal void Primary() => stage.cs.TriggerClassKeys(cid, true, false);
            internal void ClosePicker() => stage.cs.TriggerClassKeys(cid, true, false);
            internal void Secondary() => stage.cs.TriggerClassKeys(cid, false, true);
            internal void PrimaryOff() => stage.cs.TriggerClassKeys(cid, true, false);
            internal void SecondaryOff() => stage.cs.TriggerClassKeys(cid, false, true);
        }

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
            internal void Cast() => CastTestAbility(ab, stage.traits, stage.session.damaging, stage.session.dummy, stage.session.PlaceDummy);
            internal void ToggleOff() => stage.traits.DebugCast(ab);
        }

        private sealed class SubclassStage
        {
            public Session session;
            public FairyClassState cs;
            public FairyTraits traits;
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
            internal void CheckActive() => Check(Subclass.GetStored(stage.session.player) == sd.Id, "stored subclass is " + Subclass.GetStored(stage.session.player));
            internal void Primary() => stage.cs.TriggerClassKeys(sd.ClassId, true, false);
            internal void ClosePicker() => stage.cs.TriggerClassKeys(sd.ClassId, true, false);
            internal void Secondary() => stage.cs.TriggerClassKeys(sd.ClassId, false, true);
            internal void ToggleOff() => stage.cs.TriggerClassKeys(sd.ClassId, true, false);
            internal void ToggleOffAgain() => stage.cs.TriggerClassKeys(sd.ClassId, false, true);
        }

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

        private sealed class V107Stage
        {
            public Session session;
            public FairyTraits traits107;
            public string wsBefore;
            public Character mimic;
            public Smelter smelter;
            internal void WildShapeUnlocks() => NoCheck();
            internal void BeginnerMode() => NoCheck();
            internal void MimicSpawn() => NoCheck();
            internal void MimicDies() => NoCheck();
            internal void Concentration() => NoCheck();
            internal void SmelterFeed() => NoCheck();
            internal void SmelterFeedAgain() => NoCheck();
            internal void SmelterCleanup() => NoCheck();
        }

        private sealed class BackgroundCase
        {
            public V107Stage stage;
            public FairyBackgrounds.Def b;
            internal void Check()
            {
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
                FairyDeities.Set(stage.session.player, dd.Id);
                FairySelfTest.Check(FairyDeities.Get(stage.session.player) == dd.Id, "deity reads " + FairyDeities.Get(stage.session.player));
            }
        }

        private sealed class ScrollCase
        {
            public V107Stage stage;
            public FairyAbility sa;
            internal void Read() => NoCheck();
        }

        private sealed class V110Stage
        {
            public Session session;
            public FairyTraits t110;
            public string abilBefore, stateBefore, raceBefore110, classBefore110, subBefore110, mcBefore110;
            public int bonusBefore110;
            internal void CastUsesSlot() => NoCheck();
            internal void NoSlotsBlocks() => NoCheck();
            internal void PreparedAndKnownSpells() => NoCheck();
            internal void CantripsKnown() => NoCheck();
            internal void RitualCasting() => NoCheck();

            /// <summary>Puts back the scores, the 5e state and the identity taken before the v110 steps.</summary>
            internal void Restore()
            {
                Player p = session.player;
                if (abilBefore == null) p.m_customData.Remove("fef_abil"); else p.m_customData["fef_abil"] = abilBefore;
                if (stateBefore == null) p.m_customData.Remove("fef_5e"); else p.m_customData["fef_5e"] = stateBefore;
                Race.Set(p, raceBefore110);
                PlayerClass.Set(p, classBefore110);
                Subclass.Set(p, subBefore110);
                FairyMulticlass.Set(p, mcBefore110);
                PlayerLevel.SetBonus(p, bonusBefore110);
            }
        }

        private sealed class DownviewStage
        {
            public Session session;
            public FifthEdDowned dv;
            internal void GoDown() => NoCheck();
            internal void AlertAndPin() => NoCheck();
            internal void StabilizeOverRpc() => NoCheck();
            internal void Stable() => NoCheck();
            internal void Wake() => NoCheck();
            internal void BackUp() => NoCheck();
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
                if (RaceLookCommand.Photo) cmd.Run(new[] { "photo" });
            }
        }

        private sealed class LooksCase
        {
            public LooksStage stage;
            public string race;
            internal void Front() => Shot(new[] { "face" }, "front");
            internal void Side() => Shot(new[] { "face", "90" }, "side");

            void Shot(string[] look, string side)
            {
                Race.Set(stage.session.player, race);
                stage.cmd.Run(look);
                Directory.CreateDirectory(PhotoDir);
                ScreenCapture.CaptureScreenshot(Path.Combine(PhotoDir, "looks_" + race + "_" + side + ".png"));
            }
        }

        private sealed class BestiaryStage
        {
            public Session session;
            public Character t1, g, jelly;
            public float hp1;
            public int before;
            internal void TrollHeals() => NoCheck();
            internal void FireStopsRegen() => NoCheck();
            internal void RegenStaysStopped() => NoCheck();
            internal void RegenCleanup() => NoCheck();
            internal void GolemAbsorbsFire() => NoCheck();
            internal void AbsorbCheck() => NoCheck();
            internal void JellySplits() => NoCheck();
            internal void SplitCleanup() => NoCheck();
        }

        /// <summary>The bestiary creature of the def, spawned 5 m ahead of the player.</summary>
        private static GameObject SpawnMonster(Player player, FefMonsterDef def)
        {
            GameObject prefab = def != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.PrefabName) : null;
            Check(prefab != null, "no prefab " + def?.PrefabName);
            Vector3 at = player.transform.position + player.transform.forward * 5f + Vector3.up * 0.3f;
            return UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward));
        }

        private sealed class BestiaryCase
        {
            public BestiaryStage stage;
            public FefMonsterDef def;
            public GameObject mon;
            internal void Spawn() => mon = SpawnMonster(stage.session.player, def);

            /// <summary>Kills it through the damage path, so its death hooks run.</summary>
            internal void Kill()
            {
                Character c = mon != null ? mon.GetComponent<Character>() : null;
                FairySelfTest.Check(c != null, "nothing spawned");
                HitData hit = new HitData();
                hit.m_damage.m_damage = c.GetMaxHealth() * 10f + 1000f;
                hit.m_point = c.GetCenterPoint();
                c.Damage(hit);
            }

            internal void CheckDead()
            {
                Character c = mon != null ? mon.GetComponent<Character>() : null;
                FairySelfTest.Check(c == null || c.IsDead(), "leftover");
            }
        }

        private sealed class PhotoStage
        {
            public Session session;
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

            internal void FacingYou() => NoCheck();
            internal void Side() => NoCheck();
            internal void Moving() => NoCheck();
            internal void MovingCapture() => NoCheck();
            internal void MovingCaptureAgain() => NoCheck();

            internal void Cleanup()
            {
                if (mon != null) UnityEngine.Object.Destroy(mon);
            }
        }

        private sealed class V112Stage
        {
            public Session session;
            public FairyTraits tr;
            public FairyClassState cs112;
            public WildShapeVisual ws;
            public string clsBefore, subBefore;
            public Character garg, pet;
            internal void PlanarBinding() => NoCheck();
            internal void PlanarBindingResult() => NoCheck();
            internal void WildShapeAttack() => ws.TriggerAttack(false);
            internal void WildShapeHeavy() => ws.TriggerAttack(true);
            internal void WildShapeRevert() => ws.Exit();
            internal void BeastWardenBond() => NoCheck();
            internal void BeastWardenHitsHarder() => NoCheck();
            internal void BeastWardenCommands() => NoCheck();
            internal void BeastWardenDeath() => NoCheck();
            internal void BeastWardenRebondWait() => NoCheck();

            internal void Restore()
            {
                PlayerClass.Set(session.player, clsBefore);
                Subclass.Set(session.player, subBefore);
            }
        }

        private sealed class SummonCase
        {
            public V112Stage stage;
            public (FairyAbility, string, int) c0;
            internal void Cast() => NoCheck();
            internal void Check() => NoCheck();
            internal void TurnsHostile() => NoCheck();
            internal void StaysHostile() => NoCheck();
            internal void Dismiss() => NoCheck();
        }

        private sealed class WildShapeCase
        {
            public V112Stage stage;
            public string k;
            internal void Enter() => CheckPuppet(stage.ws, stage.session.player, k);
        }

        private sealed class FamiliarCase
        {
            public V112Stage stage;
            public string fk;
            internal void Summon() => ShowFamiliar(stage.session.player, fk);
            internal void CheckBuilt() => CheckFamiliar(stage.session.player, fk);
        }

        private sealed class Photo112Stage
        {
            public Session session;
            public string dir, clsBefore;
            public FairyTraits tr;
            public WildShapeVisual ws;
            public FairyClassState csP;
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
            internal void Summon() => ShowFamiliar(stage.session.player, fk);
            internal void Shot() => ShotFamiliar(stage.dir, fk);
        }

        private sealed class TerrainResetStage
        {
            public Session session;
            public Vector3 site;
            internal void ToSite() => GoToSite(session.player, ref site);
            internal void ResetZone() => ResetTerrain(site);
            internal void CheckGround() => MeasureGroundDifference(site);
        }

        private sealed class DrinkCase
        {
            public Session session;
            public SrdItemDef d;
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
