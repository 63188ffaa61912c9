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
    }
}
