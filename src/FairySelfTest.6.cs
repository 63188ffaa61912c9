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

        private static void CheckControllerBindingParse() => NoCheck();
        private static void CheckStatusEffectsRegistered() => NoCheck();
        private static void CheckV107ItemsRegistered() => NoCheck();
        private static void CheckV107LocationsRegistered() => NoCheck();
        private static void CheckDice() => NoCheck();
        private static void CheckTranslationsAndCompat() => NoCheck();
        private static void CheckPointBuyAndRolls() => NoCheck();
        private static void DownviewOn() => NoCheck();
        private static void CheckBestiaryRegistered() => NoCheck();
        private static void CheckBestiaryRealModels() => NoCheck();
        private static void BestiaryCleanup() => NoCheck();
        private static void CheckIconsEmbedded() => NoCheck();
        private static void CheckSummonCatalogs() => NoCheck();
        private static void DumpDeepNorth() => NoCheck();
        private static void CheckItemsRegistered() => NoCheck();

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

            /// <summary>A study unlocks its form once, and the druid's seen list is put back after.</summary>
            internal void WildShapeUnlocks()
            {
                Player p = session.player;
                FairyRace.WildShapeUnlocks.Reset(p);
                bool lockedFirst = !FairyRace.WildShapeUnlocks.IsUnlocked(p, "wolf");
                FairyRace.WildShapeUnlocks.Unlock(p, "wolf", false);
                bool unlocked = FairyRace.WildShapeUnlocks.IsUnlocked(p, "wolf");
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
                int known = traits107 != null ? traits107.PickerSpellsForTest().Count : 0, allowed = FairyBeginnerMode.Allowance(p);
                Check(FefSpellPrep.Active(p) || known <= allowed, "knows " + known + " spells, over the beginner allowance of " + allowed);
            }

            internal void MimicSpawn()
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(FairyMimic.PrefabName) : null;
                Check(prefab != null, "no prefab " + FairyMimic.PrefabName);
                Vector3 at = session.player.transform.position + session.AimDirection() * 4f + Vector3.up * 0.3f;
                mimic = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-session.AimDirection())).GetComponent<Character>();
                Check(mimic != null, "the mimic has no character");
            }

            /// <summary>Kills the mimic through the damage path.</summary>
            internal void MimicDies()
            {
                Check(mimic != null, "no mimic spawned");
                HitData hit = new HitData();
                hit.m_damage.m_damage = mimic.GetMaxHealth() * 10f + 1000f;
                hit.m_point = mimic.GetCenterPoint();
                mimic.Damage(hit);
                Check(mimic == null || mimic.IsDead(), "the mimic is still alive");
            }

            /// <summary>A second concentration spell ends the first.</summary>
            internal void Concentration()
            {
                Check(traits107 != null, "no FairyTraits");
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
                Vector3 at = session.player.transform.position + session.AimDirection() * 3f;
                smelter = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Smelter>();
                Check(smelter != null, "the smelter has no Smelter");
                FairyStationFeeder.Option ore = SmelterOre();
                session.player.GetInventory().AddItem(ore.Prefab.gameObject, 1);
                Check(FairyStationFeeder.FeedOne(smelter, ore), "feeding " + ore.Name + " failed");
                Check(smelter.GetQueueSize() == 1, "the smelter holds " + smelter.GetQueueSize() + " ore, not 1");
            }

            /// <summary>The second ore comes from the Bag of Holding alone.</summary>
            internal void SmelterFeedAgain()
            {
                Check(smelter != null, "no smelter");
                FairyStationFeeder.Option ore = SmelterOre();
                ItemDrop.ItemData one = ore.Prefab.m_itemData.Clone();
                one.m_stack = 1;
                one.m_dropPrefab = ore.Prefab.gameObject;
                Check(FairyBagOfHolding.PutInOwnBag(one), "no Bag of Holding to put the ore in");
                Check(FairyStationFeeder.FeedOne(smelter, ore), "feeding " + ore.Name + " from the bag failed");
                Check(smelter.GetQueueSize() == 2, "the smelter holds " + smelter.GetQueueSize() + " ore, not 2");
            }

            internal void SmelterCleanup()
            {
                if (smelter != null) UnityEngine.Object.Destroy(smelter.gameObject);
                smelter = null;
            }

            /// <summary>The first ore the smelter takes.</summary>
            FairyStationFeeder.Option SmelterOre()
            {
                FairyStationFeeder.Option ore = FairyStationFeeder.OptionsFor(smelter).FirstOrDefault(o => !o.IsFuel);
                Check(ore != null, "the smelter takes no ore");
                return ore;
            }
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

            /// <summary>Reads the scroll as the player uses an item, at the dummy when there is one; a cast that went off uses it up.</summary>
            internal void Read()
            {
                Player p = stage.session.player;
                string name = FairyMagicItems.ScrollPrefab(sa);
                ItemDrop.ItemData scroll = p.GetInventory().AddItem(name, 1, 1, 0, 0L, "", false, false);
                Check(scroll != null, "no item " + name);
                // Wounded, so a healing scroll has something to heal.
                p.SetHealth(p.GetMaxHealth() * 0.5f);
                Character dummy = stage.session.GetDummy();
                if (dummy != null) stage.session.PlaceDummy(dummy.GetCenterPoint());
                p.UseItem(p.GetInventory(), scroll, true);
                bool kept = p.GetInventory().ContainsItem(scroll);
                if (kept) p.GetInventory().RemoveItem(scroll);
                Check(!kept, "the scroll was kept: " + sa + " did not go off");
            }
        }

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
                FifthEd.LongRest(p);
                session.ReadyForCast();
                float before = Paid(p);
                t110.CastAbilityDirect(FairyAbility.Shield);
                Check(Paid(p) < before, "Shield was cast without paying (" + FifthEd.SlotSummary(p, true) + ")");
                Check(t110.GetCantripCooldownRemaining(FairyAbility.Shield) > 0f, "Shield started no recharge");
            }

            /// <summary>With every slot spent the cast is refused: nothing paid, no recharge started.</summary>
            internal void NoSlotsBlocks()
            {
                Player p = session.player;
                FifthEd.State st = FifthEd.GetState(p);
                int[] max = FifthEd.MaxSlots(p);
                for (int l = 1; l < max.Length && l < st.SlotsUsed.Length; l++) st.SlotsUsed[l] = max[l];
                st.PactUsed = 99;
                FifthEd.Save(p, st);
                if (FifthEd.UsesEitr(p)) p.UseEitr(p.GetEitr());
                float before = Paid(p);
                t110.CastAbilityDirect(FairyAbility.Shield);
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
                Check(FefSpellPrep.KindOf(p) == FefSpellPrep.Kind.Known, "a bard's spells are " + FefSpellPrep.KindOf(p) + ", not known");
                PlayerClass.Set(p, "Cleric");
                Check(FefSpellPrep.KindOf(p) == FefSpellPrep.Kind.Prepared, "a cleric's spells are " + FefSpellPrep.KindOf(p) + ", not prepared");
                Check(FefSpellPrep.Active(p), "the cleric picks no spells (Eitr casting?)");
                List<FairyAbility> open = FefSpellPrep.Pickable(p).Where(a => !FefSpellPrep.Picks(p).Contains(a)).ToList();
                Check(open.Count >= 2, "fewer than two spells left to prepare");
                string why = FefSpellPrep.Choose(p, open[0]);
                Check(why == null, "preparing " + open[0] + ": " + why);
                bool ready = FefSpellPrep.Usable(p, open[0]), other = FefSpellPrep.Usable(p, open[1]);
                FefSpellPrep.Choose(p, open[0]);
                Check(ready, open[0] + " is prepared but not castable");
                Check(!other, open[1] + " is castable without being prepared");
            }

            /// <summary>A wizard learns cantrips up to the table and no further.</summary>
            internal void CantripsKnown()
            {
                Player p = session.player;
                PlayerClass.Set(p, "Wizard");
                int limit = FefSpellPrep.CantripLimit(p);
                Check(limit > 0, "a wizard knows no cantrips");
                var added = new List<FairyAbility>();
                string refused = null;
                foreach (FairyAbility a in FefSpellPrep.CantripCandidates(p).Where(a => !FefSpellPrep.CantripSelection(p).Contains(a)))
                {
                    refused = FefSpellPrep.Choose(p, a);
                    if (refused != null) break;
                    added.Add(a);
                }
                int count = FefSpellPrep.CantripSelection(p).Count;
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
                FefPicker.TestAutoPick = 0;
                t110.CastAbilityDirect(FairyAbility.FindFamiliar);
                FefPicker.TestAutoPick = -1;
                Check(FefRitual.Current == FairyAbility.FindFamiliar, "Find Familiar did not begin as a ritual");
                FefRitual.DebugFinishNow();
                bool done = !FefRitual.Active;
                FefRitual.Cancel(null);
                FairyFamiliar.Set(p, false);
                Check(done, "the ritual did not finish");
                Check(Paid(p) >= before, "the ritual spent a slot");
            }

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
                dv.RequestStabilizeBy("selftest", 20);
            }

            internal void Stable()
            {
                Check(dv.Stable, "not stable after the stabilize");
                Check(FifthEdDowned.SharedState(session.player) == 2, "the shared state is " + FifthEdDowned.SharedState(session.player) + ", not stable");
            }

            internal void Wake()
            {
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

            /// <summary>A troll wounded by half; it should heal before the next step.</summary>
            internal void TrollHeals()
            {
                t1 = SpawnMonster(session.player, FefBestiary.ById("Troll")).GetComponent<Character>();
                Check(t1 != null, "the troll has no character");
                Hit(t1, t1.GetMaxHealth() * 0.5f, 0f, 0f);
                hp1 = t1.GetHealth();
            }

            internal void FireStopsRegen()
            {
                Check(t1 != null && !t1.IsDead(), "no living troll");
                Check(t1.GetHealth() > hp1, "the troll did not regenerate (" + t1.GetHealth().ToString("0") + " of " + t1.GetMaxHealth().ToString("0") + ")");
                Hit(t1, 0f, 5f, 0f);
                hp1 = t1.GetHealth();
            }

            internal void RegenStaysStopped()
            {
                Check(t1 != null && !t1.IsDead(), "no living troll");
                hp1 = t1.GetHealth();
            }

            internal void RegenCleanup()
            {
                Check(t1 != null, "no troll");
                float now = t1.GetHealth();
                UnityEngine.Object.Destroy(t1.gameObject);
                Check(now <= hp1 + 0.01f, "the troll healed through the fire (" + hp1.ToString("0") + " to " + now.ToString("0") + ")");
            }

            /// <summary>An iron golem wounded, then hit by fire, which it drinks.</summary>
            internal void GolemAbsorbsFire()
            {
                g = SpawnMonster(session.player, FefBestiary.ById("IronGolem")).GetComponent<Character>();
                Check(g != null, "the golem has no character");
                Hit(g, g.GetMaxHealth() * 0.5f, 0f, 0f);
                hp1 = g.GetHealth();
                Hit(g, 0f, 20f, 0f);
            }

            internal void AbsorbCheck()
            {
                Check(g != null, "no golem");
                float now = g.GetHealth();
                UnityEngine.Object.Destroy(g.gameObject);
                Check(now > hp1, "the fire did not heal the golem (" + hp1.ToString("0") + " to " + now.ToString("0") + ")");
            }

            /// <summary>An ochre jelly slashed; before counts the jellies ahead of the hit.</summary>
            internal void JellySplits()
            {
                jelly = SpawnMonster(session.player, FefBestiary.ById("OchreJelly")).GetComponent<Character>();
                Check(jelly != null, "the jelly has no character");
                before = Jellies().Count;
                Hit(jelly, 0f, 0f, 10f);
            }

            internal void SplitCleanup()
            {
                Check(jelly != null, "no jelly");
                List<Character> now = Jellies();
                foreach (Character c in now) UnityEngine.Object.Destroy(c.gameObject);
                Check(now.Count > before, "the jelly did not split (" + before + " before, " + now.Count + " after)");
            }

            List<Character> Jellies() => Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "FEF_OchreJelly").ToList();

            /// <summary>A hit through the damage path, as a weapon or a spell lands it.</summary>
            static void Hit(Character c, float blunt, float fire, float slash)
            {
                HitData hit = new HitData();
                hit.m_damage.m_blunt = blunt;
                hit.m_damage.m_fire = fire;
                hit.m_damage.m_slash = slash;
                hit.m_point = c.GetCenterPoint();
                c.Damage(hit);
            }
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

            internal void FacingYou()
            {
                Check(mon != null, "nothing spawned");
                Vector3 toward = stage.session.player.transform.position - mon.transform.position;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f) mon.transform.rotation = Quaternion.LookRotation(toward.normalized);
                Shot("_front.png");
            }

            internal void Side()
            {
                Check(mon != null, "nothing spawned");
                mon.transform.Rotate(0f, 90f, 0f);
                Shot("_side.png");
            }

            /// <summary>Walks it across the view, so the next shots catch its walk.</summary>
            internal void Moving()
            {
                Check(ai != null, "no MonsterAI to walk it");
                ai.MoveTowards(mon.transform.forward, false);
            }

            internal void MovingCapture() => Shot("_walk.png");
            internal void MovingCaptureAgain() => Shot("_walk.png");

            void Shot(string suffix)
            {
                Check(mon != null, "nothing spawned");
                ScreenCapture.CaptureScreenshot(Path.Combine(stage.dir, id + suffix));
            }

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

            /// <summary>A gargoyle ahead, bound with a save forced to fail; garg is it.</summary>
            internal void PlanarBinding()
            {
                Check(tr != null, "no FairyTraits");
                garg = SpawnMonster(session.player, FefBestiary.ById("Gargoyle")).GetComponent<Character>();
                Check(garg != null, "the gargoyle has no character");
                session.PlaceDummy(garg.GetCenterPoint());
                FefSummons.TestForceRoll = 1;
                try { tr.DebugCast(FairyAbility.PlanarBinding); }
                finally { FefSummons.TestForceRoll = 0; }
            }

            internal void PlanarBindingResult()
            {
                Check(garg != null, "no gargoyle");
                bool bound = FefSummons.KindOf(garg) == "bound" && FefSummons.OwnerOf(garg) == session.player.GetPlayerID();
                bool friendly = garg.m_faction == Character.Faction.Players;
                FefSummons.Remove(garg, false);
                Check(bound, "the gargoyle is not bound to you");
                Check(friendly, "the bound gargoyle is not on your side");
            }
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
                FefBeastWarden.ClearRebond(p);
                FefSummons.SummonOption beast = FefBeastWarden.Options(p).FirstOrDefault();
                Check(beast != null, "no beast to bond with");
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
                bool stays = pet.m_nview.GetZDO().GetBool(FefSummons.StayKey, false);
                FefSummons.SetStay(pet, false);
                Check(stays, "the companion did not stay on command");
            }

            /// <summary>The companion killed: the warden mourns before bonding again.</summary>
            internal void BeastWardenDeath()
            {
                Check(pet != null, "no companion");
                HitData hit = new HitData();
                hit.m_damage.m_damage = pet.GetMaxHealth() * 10f + 1000f;
                hit.m_point = pet.GetCenterPoint();
                pet.Damage(hit);
                Check(pet == null || pet.IsDead(), "the companion survived");
                Check(FefBeastWarden.CompanionId(session.player) == ZDOID.None, "the fallen companion is still bonded");
            }

            internal void BeastWardenRebondWait()
            {
                Player p = session.player;
                Check(p.m_customData.ContainsKey("fef_bw_rebond"), "no mourning wait was set");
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
            public (FairyAbility, string, int) c0;

            /// <summary>Casts the conjure with its picker taking the named creature.</summary>
            internal void Cast()
            {
                FairySelfTest.Check(stage.tr != null, "no FairyTraits");
                stage.session.ReadyForCast();
                FefPicker.TestAutoPick = Options().FindIndex(o => o.Name == c0.Item2);
                FairySelfTest.Check(FefPicker.TestAutoPick >= 0, "no " + c0.Item2 + " on the " + c0.Item1 + " list");
                stage.tr.DebugCast(c0.Item1);
                FefPicker.TestAutoPick = -1;
            }

            /// <summary>The right creature came, as many as its CR allows.</summary>
            internal void Check()
            {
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
                stage.tr.EndConcentration(false);
                FairySelfTest.Check(Mine().Any(c => FefSummons.IsHostile(c)), "the elemental did not turn hostile");
            }

            internal void StaysHostile()
            {
                List<Character> freed = Mine().Where(FefSummons.IsHostile).ToList();
                FairySelfTest.Check(freed.Count > 0, "no freed elemental");
                bool hostile = freed.All(c => c.m_faction != Character.Faction.Players);
                foreach (Character c in freed) FefSummons.Remove(c, false);
                FairySelfTest.Check(hostile, "the freed elemental is back on your side");
            }

            internal void Dismiss()
            {
                stage.tr.EndConcentration(false);
                FairySelfTest.Check(Mine().Count == 0, Mine().Count + " still here after concentration ended");
            }

            /// <summary>The list the spell's picker shows.</summary>
            List<FefSummons.SummonOption> Options() => c0.Item1 == FairyAbility.ConjureAnimals ? FefSummons.Beasts(2f)
                : c0.Item1 == FairyAbility.ConjureMinorElementals ? FefSummons.Elementals(0f, 2f)
                : FefSummons.Elementals(0f, 6f).Where(o => o.CrV > 2f).ToList();

            List<Character> Mine() => FefSummons.Mine(stage.session.player, "conjured").Where(c => FefSummons.SpellOf(c) == c0.Item1).ToList();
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
