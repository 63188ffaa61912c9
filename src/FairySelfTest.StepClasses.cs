/*
 * Holds small step objects whose parameterless methods act on the player: they cast abilities
 * through FairyTraits, summon or remove creatures, equip or use items, move to a terrain site, and
 * save screenshots into a directory. Each object keeps its inputs in public fields, such as a form
 * key, an item definition, an ability or a site. It reaches the shared state of the run through a
 * reference to a kj, lt or ClassScope instance. Checks pass a condition and a failure message to
 * cyl, and terrain results go to Log. The cleanup methods end concentration, remove the player's
 * summons and turn off the familiar or restore the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FairySelfTest
    {
        private sealed partial class lt
        {
            /// <summary>
            /// Saves summon_rats.png into dir; Unity writes the file when the current frame has
            /// finished rendering, not during this call.
            /// </summary>
            internal void CaptureRats()
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "summon_rats.png"));
            }

            /// <summary>
            /// Ends concentration before removing every summon that FefSummons.Mine returns for the
            /// player, then sets the picker index and casts Conjure Elemental.
            /// </summary>
            internal void CleanupRats()
            {
                tr.EndConcentration(false);
                foreach (Character item in FefSummons.Mine(fcg.player, null))
                {
                    FefSummons.Remove(item, false);
                }

                // The index counts positions in the list left after options with CrV of 2 or less
                // are dropped, not in the full Elementals(0, 6) list, and FindIndex gives -1 if no
                // remaining option has Prefab FEF_AirElemental. Example: options with CrV 1, 3, 4,
                // where the third is the air elemental, give index 1.
                FefPicker.TestAutoPick = FefSummons.Elementals(0f, 6f).Where((FefSummons.SummonOption o) => o.CrV > 2f).ToList().FindIndex((FefSummons.SummonOption o) => o.Prefab == "FEF_AirElemental");
                tr.DebugCast(FairyAbility.ConjureElemental);
            }

            internal void CaptureAir()
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "summon_air.png"));
            }

            /// <summary>
            /// Removes the summons before ending concentration, which is the reverse of the order
            /// CleanupRats uses.
            /// </summary>
            internal void CleanupAir()
            {
                foreach (Character item in FefSummons.Mine(fcg.player, null))
                {
                    FefSummons.Remove(item, false);
                }

                tr.EndConcentration(false);
                // Puts back the class saved in clsBefore once the summons and concentration are
                // gone.
                PlayerClass.Set(fcg.player, clsBefore);
            }
        }

        /// <summary>
        /// k is used for the Enter call, the puppet's child name and every screenshot file name, so
        /// all of them refer to one form.
        /// </summary>
        private sealed class WildShapeStep
        {
            public string k;
            public lt owner;

            internal void Enter()
            {
                owner.ws.Enter(k);
            }

            internal void CaptureForm()
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(owner.dir, "ws_" + k + ".png"));
            }

            internal void TurnPuppet()
            {
                // Transform.Find looks for a child named k followed by _WildShapePuppet under the
                // player's transform; if none exists, the step does nothing.
                Transform transform = owner.fcg.player.transform.Find(k + "_WildShapePuppet");
                if ((bool)transform)
                {
                    // A 150 degree turn about the vertical axis, relative to the parent;
                    // ResetPuppet puts back the identity rotation.
                    transform.localRotation = Quaternion.Euler(0f, 150f, 0f);
                }
            }

            internal void CaptureWsFront()
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(owner.dir, "ws_" + k + "_front.png"));
            }

            internal void ResetPuppet()
            {
                Transform transform = owner.fcg.player.transform.Find(k + "_WildShapePuppet");
                if ((bool)transform)
                {
                    transform.localRotation = Quaternion.identity;
                }
            }

            internal void CaptureWsAttack()
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(owner.dir, "ws_" + k + "_attack.png"));
            }
        }

        private sealed class FamiliarStep
        {
            public string fk;
            public lt owner;

            /// <summary>
            /// Sets the form before turning the familiar on.
            /// </summary>
            internal void SetFamForm()
            {
                FairyFamiliar.SetForm(owner.fcg.player, fk);
                FairyFamiliar.Set(owner.fcg.player, true);
            }

            internal void CaptureFam()
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(owner.dir, "familiar_" + fk + ".png"));
            }
        }

        private sealed class TerrainStep
        {
            /// <summary>
            /// site is a mutable field, and MoveSite overwrites its y value, so CheckReset and
            /// VerifyFlattened use the ground-level point once MoveSite has run.
            /// </summary>
            public Vector3 site;
            public kj run;

            internal void MoveSite()
            {
                site.y = ZoneSystem.instance.GetGroundHeight(site);
                // Teleports to 1 m above the ground height just stored in site, with
                // distantTeleport set.
                run.player.TeleportTo(site + Vector3.up, Quaternion.identity, distantTeleport: true);
            }

            internal void CheckReset()
            {
                // Logs whatever FefTerrainReset.Reset returns for the site, indented by two
                // spaces.
                Log("  " + FefTerrainReset.Reset(site));
            }

            /// <summary>
            /// Samples x and z offsets from -12 to +12 in 3 m steps, which is 9 by 9 = 81 points,
            /// and compares the current ground height with the WorldGenerator height at each point.
            /// </summary>
            internal void VerifyFlattened()
            {
                float num = 0f;
                for (float num2 = -12f; num2 <= 12f; num2 += 3f)
                {
                    for (float num3 = -12f; num3 <= 12f; num3 += 3f)
                    {
                        Vector3 vector = site + new Vector3(num2, 0f, num3);
                        // Points where GetGroundHeight returns false are skipped, so if no point
                        // succeeds the logged value stays 0.00.
                        if (ZoneSystem.instance.GetGroundHeight(vector, out var height))
                        {
                            // Keeps the largest absolute gap. Example: ground at 31.4 against a
                            // generated 30.9 gives 0.50.
                            num = Mathf.Max(num, Mathf.Abs(height - WorldGenerator.instance.GetHeight(vector.x, vector.z)));
                        }
                    }
                }

                Log("  largest difference from the generated ground within 12 m: " + num.ToString("0.00") + " m");
            }
        }

        private sealed class VisualStep
        {
            public FairyTraits traits;

            internal void CastDruidcraft()
            {
                traits.CastDruidcraft();
            }

            internal void CastFaerieFire()
            {
                traits.DebugCast(FairyAbility.FaerieFire);
            }

            internal void CastEnlargeReduce()
            {
                traits.DebugCast(FairyAbility.EnlargeReduce);
            }

            internal void CastEnlargeReduceAgain()
            {
                // Casts Enlarge/Reduce again as a separate step, with the same call as
                // CastEnlargeReduce.
                traits.DebugCast(FairyAbility.EnlargeReduce);
            }
        }

        private sealed class ConsumeStep
        {
            public SrdItemDef d;
            public kj run;

            internal void ConsumeEffect()
            {
                ItemDrop.ItemData itemData = run.exr(d);
                // ToList takes a copy, so removing effects inside the loop does not change the
                // collection being enumerated.
                foreach (StatusEffect item in run.player.GetSEMan().GetStatusEffects().ToList())
                {
                    if (FefSrdItems.OfSE(item) != null)
                    {
                        run.player.GetSEMan().RemoveStatusEffect(item, true);
                    }
                }

                bool flag = run.player.ConsumeItem(run.player.GetInventory(), itemData, false);
                // A food that fails to be consumed is only removed from the inventory and is not
                // checked. Every other case, including a consumed food, goes to cyl. A potion must
                // also leave the status effect named by d.SEName, looked up by its stable hash.
                if (d.Kind == SrdKind.Food && !flag)
                {
                    run.player.GetInventory().RemoveItem(itemData);
                }
                else
                {
                    cyl(flag, "couldn't consume");
                    if (d.Kind == SrdKind.Potion)
                    {
                        cyl(run.player.GetSEMan().HaveStatusEffect(d.SEName.GetStableHashCode()), "no effect");
                    }
                }
            }
        }

        private sealed class WearStep
        {
            public SrdItemDef d;
            public kj run;

            internal void SetWorn()
            {
                ItemDrop.ItemData itemData = run.exr(d);
                run.player.EquipItem(itemData, false);
                // Advances that status effect by 0.01 s if the player has it; when it is absent,
                // the null-conditional call skips the update.
                run.player.GetSEMan().GetStatusEffect(d.SEName.GetStableHashCode())?.UpdateStatusEffect(0.01f);
                // The failure message records the item type, attack, dodge, swim and ground
                // states, whether the item is in the bag, and both world levels.
                cyl(run.player.IsItemEquiped(itemData), "not equipped (type " + itemData.m_shared.m_itemType + "; inAttack " + run.player.InAttack() + ", inDodge " + run.player.InDodge() + ", swimming " + run.player.IsSwimming() + ", onGround " + run.player.IsOnGround() + ", in bag " + run.player.GetInventory().ContainsItem(itemData) + ", worldLevel " + Game.m_worldLevel + "/" + itemData.m_worldLevel + ")");
                cyl(run.player.GetSEMan().HaveStatusEffect(d.SEName.GetStableHashCode()), "no equip effect");
                foreach (KeyValuePair<Abil, int> item in d.SetsScore)
                {
                    // Each score must be at least its listed value. Example: an entry of 19 passes
                    // with a score of 19 or 21 and fails with 18.
                    cyl(FifthEd.Score(run.player, item.Key) >= item.Value, item.Key + " not set");
                }

                foreach (string v in d.Immune)
                {
                    // Names whose hash ObjectDB does not know are skipped; for known ones, the
                    // effect is added and the check passes only if the player still lacks it.
                    int num = FefSrdItems.ImmuneHash(v);
                    if (!(ObjectDB.instance.GetStatusEffect(num) == null))
                    {
                        run.player.GetSEMan().AddStatusEffect(num, true);
                        cyl(!run.player.GetSEMan().HaveStatusEffect(num), "not immune to " + v);
                    }
                }

                run.exq();
            }
        }

        private sealed class MagicItemStep
        {
            public SrdItemDef d;
            public kj run;

            internal void CheckMagicItem()
            {
                ItemDrop.ItemData itemData = run.exr(d);
                cyl(FefSrdItems.TryUse(run.player, itemData), "not handled");
                // Removes up to 99 items matching the shared name, not only this instance.
                run.player.GetInventory().RemoveItem(itemData.m_shared.m_name, 99);
            }
        }

        private sealed class ChargedItemStep
        {
            public SrdItemDef d;
            public kj run;

            internal void UseOnDummy()
            {
                run.euz();
                if ((bool)run.dummy)
                {
                    // Only when a dummy exists, run.evb gets the dummy's center point before the
                    // item is used.
                    run.evb(run.dummy.GetCenterPoint());
                }

                ItemDrop.ItemData itemData = run.exr(d);
                cyl(FefSrdItems.TryUse(run.player, itemData), "not handled");
                // After one use, the charges left must be at most d.Charges. After Recharge, an
                // item that is not consumed when empty must be back at exactly d.Charges.
                int num = FefSrdItems.ChargesLeft(itemData, d);
                cyl(num <= d.Charges, "charges " + num);
                FefSrdItems.Recharge(itemData);
                if (!d.ConsumeWhenEmpty)
                {
                    cyl(FefSrdItems.ChargesLeft(itemData, d) == d.Charges, "not recharged");
                }

                run.player.GetInventory().RemoveItem(itemData);
            }
        }

        private sealed class LootStep
        {
            public int t;

            internal void TabletLoot()
            {
                // Rolls loot for t 20 times, and every roll must return something.
                for (int i = 0; i < 20; i++)
                {
                    cyl(FefSrdItems.RollLoot(t) != null, "nothing rolled");
                }
            }
        }

        /// <summary>
        /// Gives several ClassStep objects one shared class state and run.
        /// </summary>
        private sealed class ClassScope
        {
            public FairyClassState cs;
            public kj run;
        }

        private sealed class ClassStep
        {
            public string cid;
            public ClassScope classScope;

            internal void GrantClass()
            {
                PlayerClass.Set(classScope.run.player, cid);
            }

            /// <summary>
            /// Steps 1, 2 and 4 pass (true, false), and steps 3 and 5 pass (false, true), all with
            /// the same class id.
            /// </summary>
            internal void TriggerKeysStep1()
            {
                classScope.cs.TriggerClassKeys(cid, true, false);
            }

            internal void TriggerKeysStep2()
            {
                classScope.cs.TriggerClassKeys(cid, true, false);
            }

            internal void TriggerKeysStep3()
            {
                classScope.cs.TriggerClassKeys(cid, false, true);
            }

            internal void TriggerKeysStep4()
            {
                classScope.cs.TriggerClassKeys(cid, true, false);
            }

            internal void TriggerKeysStep5()
            {
                classScope.cs.TriggerClassKeys(cid, false, true);
            }
        }

        private sealed class CleanupStep
        {
            public FairyTraits traits;
            public kj run;

            internal void EndConcentration()
            {
                // traits may be null; summon removal and switching off the familiar still run.
                traits?.EndConcentration(false);
                foreach (Character item in FefSummons.Mine(run.player, null))
                {
                    FefSummons.Remove(item, false);
                }

                FairyFamiliar.Set(run.player, false);
            }
        }

        private sealed class CastStep
        {
            public FairyAbility ab;
            /// <summary>
            /// Because castScope is a CleanupStep, casting and cleanup share the same traits and
            /// run.
            /// </summary>
            public CleanupStep castScope;

            internal void TestCast()
            {
                // Only abilities listed in run.damaging, and only when a dummy exists, call
                // run.evb with the dummy's center point before the cast.
                if (castScope.run.damaging.Contains(ab) && (bool)castScope.run.dummy)
                {
                    castScope.run.evb(castScope.run.dummy.GetCenterPoint());
                }

                // TestAutoPick is 0 only around this DebugCast and goes back to -1 right after, so
                // the second Produce Flame cast and Cast both run with -1.
                FefPicker.TestAutoPick = 0;
                castScope.traits.DebugCast(ab);
                FefPicker.TestAutoPick = -1;
                if (ab == FairyAbility.ProduceFlame)
                {
                    castScope.traits.DebugCast(ab);
                }
            }

            internal void Cast()
            {
                castScope.traits.DebugCast(ab);
            }
        }

        private sealed class DamageStep
        {
            public FairyClassState cs;
            public FairyTraits traits;
            public kj run;
            public Action after;

            internal void DamageRound()
            {
                run.euz();
                // The results of GetMaxHealth and GetStealthFactor are discarded; only the calls
                // themselves run.
                run.player.GetMaxHealth();
                run.player.GetStealthFactor();
                run.player.UseStamina(0.01f);
                HitData hit = new HitData();
                // The player takes 1 blunt and 1 fire damage at its own center point.
                hit.m_damage.m_blunt = 1f;
                hit.m_damage.m_fire = 1f;
                hit.m_point = run.player.GetCenterPoint();
                run.player.Damage(hit);
                if ((bool)run.dummy)
                {
                    HitData dummyHit = new HitData();
                    dummyHit.m_damage.m_slash = 1f;
                    dummyHit.m_skill = Skills.SkillType.Swords;
                    dummyHit.m_point = run.dummy.GetCenterPoint();
                    // The attacker id is set only when the player's ZNetView exists and is valid;
                    // otherwise the dummy's hit carries no attacker.
                    if ((bool)run.player.m_nview && run.player.m_nview.IsValid())
                    {
                        dummyHit.m_attacker = run.player.m_nview.GetZDO().m_uid;
                    }

                    run.dummy.Damage(dummyHit);
                }

                // Healing Word is cast after both hits, and only if traits is not null.
                traits?.DebugCast(FairyAbility.HealingWord);
            }
        }
    }
}
