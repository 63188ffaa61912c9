using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// The wild as a player meets it (jobs 30 and 34 of ../shared/jobs.md): the bestiary's creatures spawning in their
    /// biomes, and a creature noticing a foe near it.
    /// </summary>
    [Collection("game")]
    public class WildTests
    {
        private readonly StartedGame m_game;

        public WildTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>Job 30: in a start of its own (the shared world spawns nothing), with the bestiary's spawn chances
        /// raised in the .cfg, goblins come out of the Black Forest around you, and no Meadows snake follows you there.</summary>
        [Fact]
        public void BestiaryCreaturesSpawnInTheirBiome()
        {
            string root = Path.Combine(Path.GetTempPath(), "fairyrace-wild-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "alvovex.fifthedition.cfg"), "[3 Bestiary]\nSpawnChanceMultiplier = 100\n");
            var psi = new ProcessStartInfo("dotnet", "\"" + typeof(Start.Host).Assembly.Location + "\" \"" + root + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            string output;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write("devcommands\n!goto 900 0\n!wait 1\nfef freeze nearest Goblin\nfef freeze nearest GiantPoisonousSnake\n");
                p.StandardInput.Close();
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
            }
            Directory.Delete(root, true);
            output = output.Substring(output.IndexOf("> !goto 900 0", StringComparison.Ordinal));
            Assert.DoesNotContain("no Goblin within 200 m", output);
            Assert.Contains("no GiantPoisonousSnake within 200 m", output);
        }

        /// <summary>Job 30: a Kobold cut down with a sword swung on Mouse0 (held helpless by Paralyzed, so it neither
        /// runs nor hits back) counts in the bestiary, and its loot drops (each drop has its chance, so one Kobold in fifty
        /// drops nothing: up to three are slain).</summary>
        [Fact]
        public void AKoboldSlainWithASwordCountsInTheBestiaryAndDropsLoot()
        {
            Player me = Start.Host.LocalPlayer;
            Vector3 from = me.transform.position;
            int kills = FefBestiary.KillCount(me, "Kobold");
            var before = Character.GetAllCharacters().ToList();
            var drops = ItemDrop.s_instances.ToList();
            var carried = me.GetInventory().GetAllItems().ToList();
            int Loot() => me.GetInventory().NrOfItems() + ItemDrop.s_instances.Count(d => d != null && !drops.Contains(d));
            int slain = 0;
            try
            {
                m_game.Type("fef dev cmd equip SwordIron");
                m_game.Type("!look 0 -10");
                int loot = Loot();
                for (; slain < 3 && Loot() == loot; slain++)
                {
                    m_game.Type("fef dev cmd spawn Kobold 3");
                    Character kobold = Character.GetAllCharacters().Last();
                    Assert.Contains("Paralyzed applied to Kobold", m_game.Type("fefcond paralyzed 60"));
                    for (int i = 0; i < 20 && !kobold.IsDead(); i++)
                    {
                        // Each hit knocks it back: step up to a metre from it, then swing.
                        Vector3 to = kobold.transform.position - me.transform.position;
                        Vector3 at = me.transform.position + to.normalized * (to.magnitude - 1f);
                        m_game.Type(FormattableString.Invariant($"!goto {at.x} {at.z}"));
                        m_game.Type("!key Mouse0");
                        m_game.Type("!wait 1.5");
                    }
                    Assert.True(kobold.IsDead());
                }
                Assert.Equal(kills + slain, FefBestiary.KillCount(me, "Kobold"));
                Assert.True(Loot() > loot);
            }
            finally
            {
                foreach (Character c in Character.GetAllCharacters().Except(before).ToList())
                {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
                foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d != null && !drops.Contains(d)).ToList())
                {
                    drop.GetComponent<ZNetView>().Destroy();
                }
                foreach (ItemDrop.ItemData item in me.GetInventory().GetAllItems().Except(carried).ToList())
                {
                    me.UnequipItem(item, false);
                    me.GetInventory().RemoveItem(item);
                }
                m_game.Type("!look 0 10");
                m_game.Type(FormattableString.Invariant($"!goto {from.x} {from.z}"));
            }
        }

        /// <summary>Job 34: an Aggressive companion (set in its window) picks up a kobold that comes near, on its own.</summary>
        [Fact]
        public void AnAggressiveCompanionPicksUpAFoeNearIt()
        {
            string name = Regex.Match(m_game.Type("fef companion spawn male Dwarf Fighter"), @"fef: (\w+) \(").Groups[1].Value;
            var before = Character.GetAllCharacters().ToList();
            try
            {
                m_game.Type("!key E");
                m_game.Type("!click Aggressive");
                FefHirelingWindow.Close();
                m_game.Type("fef companion watch " + name);
                m_game.Type("fefmonster spawn Kobold");
                m_game.Type("!wait 4");
                Assert.Contains("fighting Kobold", m_game.Type("!screen"));
            }
            finally
            {
                m_game.Type("fef companion watch off");
                m_game.Type("fef companion dismiss " + name);
                foreach (Character c in Character.GetAllCharacters().Except(before).ToList())
                {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
                foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d != null && Vector3.Distance(d.transform.position, Start.Host.LocalPlayer.transform.position) < 6f).ToList())
                {
                    drop.GetComponent<ZNetView>().Destroy();
                }
            }
        }

        /// <summary>Job 37: a sword handed to a companion through its pack and worn from its window stays in its hand
        /// through a fight (its AI's weapon pick goes through the game's EquipBestWeapon, which the plug-in skips for companions).</summary>
        [Fact]
        public void ACompanionKeepsTheSwordItWasGivenInAFight()
        {
            Player me = Start.Host.LocalPlayer;
            string name = Regex.Match(m_game.Type("fef companion spawn male Human Fighter"), @"fef: (\w+) \(").Groups[1].Value;
            FefHireling companion = FefHire.FindMine(me, name);
            var before = Character.GetAllCharacters().ToList();
            try
            {
                m_game.Type("fef give me SwordIron 1");
                m_game.Type("!key E");
                m_game.Type("!click Open their pack");
                m_game.Type("!click [item_swordiron]");
                m_game.Type("!click slot 8 #2");
                m_game.Type("!key Tab");
                m_game.Type("!key E");
                m_game.Type("!click [item_swordiron]");
                FefHirelingWindow.Close();
                m_game.Type("fefmonster spawn Kobold");
                for (int i = 0; i < 8; i++)
                {
                    m_game.Type("!wait 0.5");
                    Assert.Equal("$item_swordiron", companion.Hum.GetCurrentWeapon()?.m_shared.m_name);
                }
            }
            finally
            {
                m_game.Type("fef companion dismiss " + name);
                foreach (Character c in Character.GetAllCharacters().Except(before).ToList())
                {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
                foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d != null && Vector3.Distance(d.transform.position, me.transform.position) < 6f).ToList())
                {
                    drop.GetComponent<ZNetView>().Destroy();
                }
            }
        }

        /// <summary>Job 30: an Imp always flies and has only its strike; spawned beside the player, it hits them.</summary>
        [Fact]
        public void AnImpThatAlwaysFliesAttacksWithItsStrike()
        {
            var before = Character.GetAllCharacters().ToList();
            m_game.Type("fef heal me");
            m_game.Type("fefmonster spawn Imp 1 1");
            Character imp = Character.GetAllCharacters().Except(before).Single();
            try
            {
                Assert.True(imp.IsFlying());
                for (int i = 0; i < 16 && Start.Host.LocalPlayer.GetHealth() >= Start.Host.LocalPlayer.GetMaxHealth(); i++)
                {
                    m_game.Type("!wait 0.5");
                }
                Assert.True(Start.Host.LocalPlayer.GetHealth() < Start.Host.LocalPlayer.GetMaxHealth(), "the Imp never attacked");
            }
            finally
            {
                ZNetScene.instance.Destroy(imp.gameObject);
                m_game.Type("fef heal me");
            }
        }
    }
}
