using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// The jobs of groups B and C of ../shared/jobs.md that had no test yet (abilities and magic,
    /// the 5e rules layer), typed and keyed as a player does; then the rules they rest on.
    /// </summary>
    [Collection("game")]
    public class AbilityTests
    {
        private readonly StartedGame m_game;

        public AbilityTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>The pause menu or inventory another test left open is closed, as the player does, so keys reach the game.</summary>
        private void CloseMenus()
        {
            if (Menu.IsVisible())
            {
                m_game.Type("!key Escape");
            }
            if (InventoryGui.IsVisible())
            {
                m_game.Type("!key Tab");
            }
        }

        /// <summary>The wild's own spawns are taken away, so only the creatures a test spawns are near.</summary>
        private static void ClearCreatures()
        {
            Character.GetAllCharacters().FindAll(c => !c.IsPlayer()).ForEach(c => ZNetScene.instance.Destroy(c.gameObject));
            Start.Host.RunFrames(1);
        }

        // ---- B. Abilities and magic (job 11 is in GameRulesTests, 13 in RulesTests) ----

        /// <summary>Job 12: the spellbook latched open with Ctrl+O, a 1st-level spell picked, and P casts it at a foe for its Eitr.</summary>
        [Fact]
        public void ASpellPickedInTheSpellbookIsCastForItsEitr()
        {
            CloseMenus();
            ClearCreatures();
            m_game.Type("class Wizard");
            m_game.Type("fef config set SpellSystem Eitr");
            try
            {
                m_game.Type("!look 0 " + Me.m_lookPitch.ToString(System.Globalization.CultureInfo.InvariantCulture)); // a level view: the cone reaches the kobold
                m_game.Type("fefmonster spawn Kobold");
                // The pool's maximum follows the class within a second; it is full as after a long rest.
                m_game.Type("!wait 1.2");
                FefEitrCasting.Fill(Me);
                m_game.Type("!key LeftControl+O");
                string book = m_game.Type("!screen");
                Assert.Contains("Spellbook", book);
                Assert.Contains("Burning Hands", book);
                m_game.Type("!key 1");
                m_game.Type("!key LeftControl+O");
                m_game.Type("!key O");
                float eitr = FefEitrCasting.Current(Me);
                Assert.Contains("A sheet of flame fans out", m_game.Type("!key P"));
                Assert.Equal(eitr - FefEitrCasting.Cost(1), FefEitrCasting.Current(Me), 0);
            }
            finally
            {
                ClearCreatures();
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 14: a feat's action drops onto its home slot of the hotbar, and that slot's key fires it.</summary>
        [Fact]
        public void AFeatActionOnTheHotbarFiresFromItsSlotKey()
        {
            CloseMenus();
            m_game.Type("feat FeyBlessed");
            try
            {
                m_game.Type("!wait 1.2");
                int slot = Array.IndexOf(FefHotbar.Layout(Me), "F:FeyBlink");
                Assert.Equal(6, slot);
                m_game.Type("!look 0 " + Me.m_lookPitch.ToString(System.Globalization.CultureInfo.InvariantCulture)); // a level view: the blink goes its full 8 m
                Vector3 before = Me.transform.position;
                Assert.Contains("You wink out and back in", m_game.Type("!key " + FefHotbar.KeyLabel(slot)));
                Assert.InRange(Vector3.Distance(before, Me.transform.position), 6f, 9f);
            }
            finally
            {
                m_game.Type("feat FeyBlessed off");
                m_game.Type("!goto 0 0");
            }
        }

        /// <summary>Job 15: the class feature key spends the feature's uses, then refuses.</summary>
        [Fact]
        public void TheClassFeatureKeySpendsItsUses()
        {
            CloseMenus();
            m_game.Type("class Fighter");
            m_game.Type("fef level set me 2");
            try
            {
                Assert.Contains("Action Surge!", m_game.Type("!key G"));
                Assert.Contains("No Action Surge left. A short rest by a fire restores it.", m_game.Type("!key G"));
            }
            finally
            {
                FifthEd.State st = FifthEd.GetState(Me);
                st.ResUsed.Clear();
                FifthEd.Save(Me, st);
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 15: a Rogue's Cunning Action, written "Z / X", puts Dash on the hotbar's Z as well as Hide on X.</summary>
        [Fact]
        public void ARoguesDashFiresFromZ()
        {
            CloseMenus();
            m_game.Type("class Rogue");
            m_game.Type("fef level set me 3");
            try
            {
                m_game.Type("!wait 1.2");
                Assert.Contains("Cunning Action: Dash", m_game.Type("!key Z"));
            }
            finally
            {
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 16: a Druid takes a form from the Wild Shape picker, with its health, and other players are told which.</summary>
        [Fact]
        public void AWildShapeFormIsTakenAndShared()
        {
            CloseMenus();
            m_game.Type("class Druid");
            m_game.Type("fef level set me 2");
            m_game.Type("fefunlock wildshape");
            float health = Me.GetMaxHealth();
            try
            {
                m_game.Type("!wait 1.2");
                m_game.Type("!key Z");
                Assert.Contains("[window Wild Shape]", m_game.Type("!screen"));
                Assert.Contains("You take on a new form.", m_game.Type("!click Wolf"));
                Assert.Equal("wolf", Me.m_nview.GetZDO().GetString(WildShapeSync.SpeciesHash, ""));
                Assert.True(Me.GetMaxHealth() > health);
                Assert.Contains("You return to your normal form.", m_game.Type("!key Z"));
                Assert.Equal("", Me.m_nview.GetZDO().GetString(WildShapeSync.SpeciesHash, ""));
                // A lethal hit in a form, death saves on, only reverts it: not down, the form's effect gone.
                m_game.Type("!key Z");
                m_game.Type("!click Wolf");
                Assert.Contains("reverted to your normal form", m_game.Type("fef dev cmd plkill") + m_game.Type("!wait 0.2"));
                Assert.False(FifthEdDowned.IsDowned(Me) || Me.IsDead());
                Assert.DoesNotContain(Me.GetSEMan().GetStatusEffects(), se => se.name == "SE_WildShapeForm_wolf");
            }
            finally
            {
                m_game.Type("fef revive me");
                m_game.Type("wildshapetest off");
                m_game.Type("fefunlock reset-wildshape");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 17: Conjure Animals brings the group picked, listed and sent away with fef summons.</summary>
        [Fact]
        public void ConjuredAnimalsAreListedAndDismissed()
        {
            CloseMenus();
            m_game.Type("class Druid");
            m_game.Type("fef level set me 5");
            m_game.Type("fef config set SpellSystem Eitr");
            try
            {
                m_game.Type("!wait 1.2");
                FefEitrCasting.Fill(Me);
                m_game.Type("!key LeftControl+O");
                m_game.Type("!key 3");
                m_game.Type("!key LeftControl+O");
                m_game.Type("!key O");
                m_game.Type("!key P");
                Assert.Contains("You call for Brown Bear", m_game.Type("!click 2 x CR 1"));
                Assert.Contains("2 creatures answer your call!", m_game.Type("!wait 5"));
                Assert.Contains("fef: 2 summon(s):", m_game.Type("fef summons list"));
                Assert.Contains("fef: dismissed 2 summon(s).", m_game.Type("fef summons dismiss"));
                Assert.Contains("you have no summons", m_game.Type("fef summons list"));
            }
            finally
            {
                m_game.Type("fef summons dismiss");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 18: the race's active on H: Shell Guard toggles the shell stance on and off.</summary>
        [Fact]
        public void TheRaceActiveTogglesShellGuard()
        {
            CloseMenus();
            int shell = "SE_RaceShellDefense".GetStableHashCode();
            m_game.Type("race Shellfolk");
            try
            {
                m_game.Type("!wait 1.2");
                Assert.Contains("You withdraw into your shell.", m_game.Type("!key H"));
                Assert.True(Me.GetSEMan().HaveStatusEffect(shell));
                Assert.Contains("You emerge from your shell.", m_game.Type("!key H"));
                Assert.False(Me.GetSEMan().HaveStatusEffect(shell));
            }
            finally
            {
                m_game.Type("race none");
            }
        }

        /// <summary>Job 18: an Aesborn's second active, Radiant Awakening, lands on the hotbar and J wakes it.</summary>
        [Fact]
        public void TheAesbornSecondActiveFiresFromJ()
        {
            CloseMenus();
            m_game.Type("race Aesborn");
            m_game.Type("fef level set me 3");
            try
            {
                m_game.Type("!wait 1.2");
                Assert.Contains("Radiant Awakening!", m_game.Type("!key J"));
            }
            finally
            {
                m_game.Type("fef level reset me");
                m_game.Type("race none");
            }
        }

        // ---- C. The 5e rules layer (jobs 19 to 23 are in RulesTests and CombatRulesTests) ----

        /// <summary>Job 21 (rules): the downed pose is held while down, and let go on getting up.</summary>
        [Fact]
        public void TheDownedPoseIsHeldUntilTheCharacterIsUp()
        {
            m_game.Type("fef config set DebugDownedCommand true");
            try
            {
                m_game.Type("fefdownme");
                Assert.True(FifthEdDowned.IsDowned(Me));
                Assert.True(Me.InEmote());
                m_game.Type("!wait 1.5");
                Assert.True(Me.InEmote());
                m_game.Type("fef revive me");
                Assert.False(Me.InEmote());
            }
            finally
            {
                m_game.Type("fef heal me");
                m_game.Type("fef config set DebugDownedCommand false");
            }
        }

        /// <summary>Job 21 (rules): three failed death saves are a real death, which a Scroll of Revivify on the hotbar turns back.</summary>
        [Fact]
        public void AScrollOfRevivifyTurnsBackTheDeathAfterThreeFailures()
        {
            m_game.Type("fef config set DebugDownedCommand true");
            m_game.Type("fef give me FEF_Scroll_Revivify");
            // Max health settles on the game's one-second timer.
            m_game.Type("!wait 1.2");
            float max = Me.GetMaxHealth();
            try
            {
                // Dragged onto the hotbar row.
                Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == FairyMagicItems.RevivifyScroll).m_gridPos = new Vector2i(7, 0);
                m_game.Type("fefdownme");
                m_game.Type("fefdownme");
                string death = m_game.Type("fefdownme");
                Assert.Contains("(0 successes, 4 failures)", death);
                Assert.Contains("Your Scroll of Revivify burns away - you rise again!", death);
                Assert.False(Me.IsDead());
                Assert.False(FifthEdDowned.IsDowned(Me));
                Assert.Equal(max / 3f, Me.GetHealth(), 1);
                Assert.Null(FefRevivifyScroll.OnHotbar(Me));
            }
            finally
            {
                m_game.Type("fefcond exhaustion 0");
                m_game.Type("fef heal me");
                m_game.Type("fef config set DebugDownedCommand false");
            }
        }

        /// <summary>Job 21: a real death leaves the player's tombstone with what they carried, and they stand again about 10 s later at full health.</summary>
        [Fact]
        public void ARealDeathLeavesATombstoneAndThePlayerRespawns()
        {
            CloseMenus();
            m_game.Type("fef config set DeathSaves false");
            m_game.Type("fef give me Wood 5");
            try
            {
                Assert.Contains("dead True", m_game.Type("fef dev cmd plkill"));
                Assert.True(Me.IsDead());
                Assert.Contains("[piece_player_tombstone]", m_game.Type("!screen"));
                m_game.Type("!wait 10");
                Assert.False(Me.IsDead());
                Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
                m_game.Type("!goto Player_tombstone");
                m_game.Type("!key E");
                Assert.Contains("[item_wood] 5", m_game.Type("!screen"));
            }
            finally
            {
                CloseMenus();
                foreach (TombStone grave in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Where(t => t.GetOwnerName() == Me.GetPlayerName()))
                {
                    Me.GetInventory().MoveAll(grave.GetComponent<Container>().GetInventory());
                    ZNetScene.instance.Destroy(grave.gameObject);
                }
                Me.GetInventory().RemoveItem("$item_wood", 5);
                m_game.Type("fef config set DeathSaves true");
            }
        }

        /// <summary>Job 24: T locks the enemy in front, Faerie Fire (J) outlines it, and the lock clears once it is gone.</summary>
        [Fact]
        public void TheTargetLockTakesTheEnemyInFrontAndFaerieFireOutlinesIt()
        {
            CloseMenus();
            ClearCreatures();
            m_game.Type("race Fairy");
            m_game.Type("fef level set me 3");
            try
            {
                m_game.Type("fefmonster spawn Kobold");
                m_game.Type("!wait 1");
                Assert.Contains("Target: Kobold", m_game.Type("!key T"));
                Assert.Matches(@"Faerie Fire outlines (1 creature|0 creatures \(1 saved\))", m_game.Type("!key J"));
                ClearCreatures();
                Assert.Contains("Target lock cleared", m_game.Type("!key T"));
            }
            finally
            {
                ClearCreatures();
                m_game.Type("fef level reset me");
                m_game.Type("race none");
            }
        }

        /// <summary>Job 25: a swimmer breathes at the surface; diving with the crouch key puts the head under and the breath is held.</summary>
        [Fact]
        public void ASwimmerBreathesAtTheSurfaceAndHoldsBreathDiving()
        {
            CloseMenus();
            try
            {
                Assert.DoesNotContain("hold your breath", m_game.Type("!goto 0 5100"));
                m_game.Type("!wait 0.5");
                Assert.True(Me.IsSwimming());
                Assert.False(FefSwimDive.HeadUnder);
                float surface = Me.transform.position.y;
                Assert.Contains("You hold your breath", m_game.Type("!key LeftControl 2"));
                Assert.True(FefSwimDive.HeadUnder);
                Assert.InRange(Me.transform.position.y, surface - 3f, surface - 1f);
            }
            finally
            {
                m_game.Type("!goto 0 0");
                m_game.Type("fef heal me");
            }
        }

        /// <summary>Job 17: a familiar's form is clicked by the name shown on its cell in the Find Familiar picker.</summary>
        [Fact]
        public void AFamiliarFormIsPickedByItsName()
        {
            CloseMenus();
            m_game.Type("class Wizard");
            m_game.Type("fef config set SpellSystem Eitr");
            try
            {
                Me.GetComponent<FairyTraits>().CastAbilityDirect(FairyAbility.FindFamiliar);
                m_game.Type("!wait 0.1");
                Assert.Contains("You begin the ritual of Find Familiar", m_game.Type("!click Rat"));
                Assert.Contains("A spirit rat answers your call!", m_game.Type("!wait 11"));
            }
            finally
            {
                FairyFamiliar.Set(Me, false);
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 15: a Light cleric's Warding Flare halves a creature's hit, and only one hit a round: the next one lands whole.</summary>
        [Fact]
        public void WardingFlareHalvesACreaturesHit()
        {
            CloseMenus();
            ClearCreatures();
            m_game.Type("class Cleric");
            m_game.Type("fef level set me 3");
            m_game.Type("fef subclass set me Light");
            try
            {
                // Max health settles on the game's one-second timer.
                m_game.Type("!wait 1.2");
                m_game.Type("fef heal me");
                m_game.Type("fef dev cmd spawn Greydwarf 1");
                // Each hit's health loss over the part its attack roll lets through (a glancing miss, a critical hit).
                float flared = 0f, whole = 0f;
                for (int i = 0; i < 300 && (flared == 0f || whole == 0f); i++)
                {
                    float hp = Me.GetHealth();
                    string said = m_game.Type("!wait 0.1");
                    if (Me.GetHealth() >= hp)
                    {
                        continue;
                    }
                    string roll = FefDiceLog.Lines.Last(l => l.Contains(" attacks: "));
                    float part = roll.EndsWith("critical hit") ? FefArmor.MonsterCritMultiplier.Value : roll.EndsWith("(glancing)") ? FefArmor.GlancingDamage.Value : 1f;
                    if (said.Contains("Reaction: Warding Flare! (half damage)"))
                    {
                        flared = (hp - Me.GetHealth()) / part;
                    }
                    else
                    {
                        whole = (hp - Me.GetHealth()) / part;
                    }
                    m_game.Type("fef heal me");
                }
                Assert.True(whole > 0f);
                Assert.Equal(whole / 2f, flared, 1);
            }
            finally
            {
                ClearCreatures();
                m_game.Type("fef heal me");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 12: Mending restores a worn quality 3 sword to its quality's full durability, not the base one.</summary>
        [Fact]
        public void MendingRestoresAWornItemToItsQualitysFullDurability()
        {
            var data = Me.m_customData;
            var keep = new Dictionary<string, string>(data);
            var traits = Me.GetComponent<FairyTraits>();
            Inventory inv = Me.GetInventory();
            var had = inv.GetAllItems().ToList();
            if (Menu.IsVisible())
            {
                m_game.Type("!key Escape");
            }
            if (FefSessionZero.IsOpen)
            {
                m_game.Type("!click Later");
            }
            try
            {
                traits.ResetSpellCooldownForTest(FairyAbility.Mending);
                m_game.Type("class Wizard");
                m_game.Type("fef abilities set me DEX 16");
                m_game.Type("fef level set me 5");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("fef give me SwordIron 1");
                ItemDrop.ItemData sword = inv.GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron");
                sword.m_quality = 3;
                Me.EquipItem(sword, false);
                sword.m_durability = sword.m_shared.m_maxDurability; // worn: below quality 3's maximum
                m_game.Type("!wait 1.2");
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.Mending, 0);
                m_game.Type("!key P");
                Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
            }
            finally
            {
                traits.ResetSpellCooldownForTest(FairyAbility.Mending);
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Except(had).ToList())
                {
                    Me.UnequipItem(i, false);
                    inv.RemoveItem(i);
                }
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep)
                {
                    data[kv.Key] = kv.Value;
                }
                Me.GetComponent<FairyFeatState>().ReloadFromSave();
            }
        }

        /// <summary>Presses O until the spellbook's pick (after a jump to the spell's level) is the spell.</summary>
        private void Pick(FairyAbility spell, int level)
        {
            m_game.Type("!key LeftControl+O");
            m_game.Type("!key " + level);
            m_game.Type("!key LeftControl+O");
            for (int i = 0; i < 40 && Me.GetComponent<FairyTraits>().SelectedSpellForHud != spell; i++)
            {
                m_game.Type("!key O");
            }
            Assert.Equal(spell, Me.GetComponent<FairyTraits>().SelectedSpellForHud);
        }

        /// <summary>Job 12: Shapechange cast again while shaped lasts its own time, not the first cast's.</summary>
        [Fact]
        public void ShapechangeCastAgainKeepsTheNewShapeForItsFullTime()
        {
            var v = Me.GetComponent<WildShapeVisual>();
            var traits = Me.GetComponent<FairyTraits>();
            Assert.NotNull(v);
            m_game.Type("race Fairy"); // a fairy may hold a beast's shape
            try
            {
                FefShapechange.Take(Me, "wolf", 3f, traits);
                Start.Host.RunFrames(60);
                FefShapechange.Take(Me, "wolf", 30f, traits);
                Start.Host.RunFrames(4 * 60);
                Assert.True(v.Active, "the second shape ended at the first cast's deadline");
            }
            finally
            {
                if (v.Active) v.Exit();
                FefBuffs.Remove(Me, "Shapechange");
                m_game.Type("race none");
            }
        }

        /// <summary>Job 23: a cleric with no spent slot who harnesses divine power keeps the Channel Divinity for Turn Undead.</summary>
        [Fact]
        public void HarnessWithNoSpentSlotKeepsTheChannelDivinity()
        {
            m_game.Type("fef config set OptionalClassFeatures true");
            m_game.Type("class Cleric");
            m_game.Type("fef level set me 3");
            m_game.Type("!wait 2.5"); // Session Zero opens on its own once a class is picked
            if (FefSessionZero.IsOpen)
            {
                m_game.Type("!click Later");
            }
            try
            {
                FifthEd.LongRest(Me);
                for (int i = 0; i < 6 && FefClassFeatures.Selected(Me)?.Id != "HarnessDivinePower"; i++)
                {
                    m_game.Type("!key LeftShift+G");
                }
                Assert.Contains("you have no spent slot to regain", m_game.Type("!key G"));
                Assert.Equal(1, FifthEd.ResourceLeft(Me, "ChannelDivinity"));
                m_game.Type("!wait 1");
                m_game.Type("!key LeftShift+G");
                Assert.Contains("Turn Undead!", m_game.Type("!key G"));
            }
            finally
            {
                m_game.Type("fef config set OptionalClassFeatures false");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                FifthEd.LongRest(Me);
            }
        }
    }
}
