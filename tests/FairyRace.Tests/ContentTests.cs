/*
 * Types content commands into the console through m_game.Type and checks the live objects they
 * produce: spawned characters, inventory items, companions, the player's race and wild shape, a
 * status effect and saved scene objects. Each test removes what it created, either in a finally
 * block or before asserting, so the game stays as the next test expects it. Objects are told apart
 * by prefab name. New ones are found by comparing against a list taken before the command.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FairyRace;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The jobs that clone the game's prefabs or read the plug-in's own art and looks, typed as a player does.</summary>
    [Collection("game")]
    public class ContentTests
    {
        private readonly StartedGame m_game;

        public ContentTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>
        /// Returns every character whose game object has the FEF_Kobold prefab name, wherever it
        /// came from.
        /// </summary>
        private static List<Character> Kobolds()
        {
            return Character.GetAllCharacters().FindAll(c => Utils.GetPrefabName(c.gameObject) == "FEF_Kobold");
        }

        /// <summary>
        /// The null check skips items without a drop prefab; the rest are matched on that prefab's
        /// name.
        /// </summary>
        private static List<ItemDrop.ItemData> Carried(string prefab)
        {
            return Start.Host.LocalPlayer.GetInventory().GetAllItems().FindAll(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        [Fact]
        public void FefmonsterSpawnPutsTheKoboldsNearThePlayer()
        {
            List<Character> before = Kobolds();
            Assert.Contains("fefmonster: spawned 2 x Kobold (level 1).", m_game.Type("fefmonster spawn Kobold 1 2"));
            // Only kobolds that were absent before the command count, so earlier ones are neither
            // asserted on nor destroyed.
            List<Character> made = Kobolds().FindAll(k => !before.Contains(k));
            try
            {
                Assert.Equal(2, made.Count);
                // Each new kobold must stand within 20 units of the player.
                Assert.All(made, k => Assert.True(Vector3.Distance(k.transform.position, Start.Host.LocalPlayer.transform.position) < 20f));
            }
            finally
            {
                made.ForEach(k => ZNetScene.instance.Destroy(k.gameObject));
            }
        }

        [Fact]
        public void FefGiveMeTheBagOfHoldingPutsItInTheInventory()
        {
            Assert.Contains("received 1 x Bag of Holding.", m_game.Type("fef give me FEF_BagOfHolding 1"));
            List<ItemDrop.ItemData> bags = Carried("FEF_BagOfHolding");
            // The bags are removed before the assert, so a failing count still leaves the
            // inventory as it was.
            bags.ForEach(b => Start.Host.LocalPlayer.GetInventory().RemoveItem(b));
            Assert.Single(bags);
        }

        [Fact]
        public void FefitemGiveAddsTheSrdPotions()
        {
            Assert.Contains("fefitem: gave 2 x Potion of Healing", m_game.Type("fefitem give PotionHealing 2"));
            List<ItemDrop.ItemData> potions = Carried("FEF_SRD_PotionHealing");
            potions.ForEach(p => Start.Host.LocalPlayer.GetInventory().RemoveItem(p));
            // Stacks are summed, so one stack of 2 and two stacks of 1 both pass.
            Assert.Equal(2, potions.ConvertAll(p => p.m_stack).Sum());
        }

        [Fact]
        public void ASpawnedCompanionIsFoundByTheCompanionCommands()
        {
            Match joined = Regex.Match(m_game.Type("fef companion spawn female WoodElf Wizard"), @"fef: (\S+) \(Wood Elf Wizard");
            Assert.True(joined.Success);
            string name = joined.Groups[1].Value;
            // The log is opened with FileShare.ReadWrite because the game still holds it open for
            // writing; each call counts the warning across the whole file.
            int OutOfReachLines()
            {
                using (var r = new System.IO.StreamReader(new System.IO.FileStream(System.IO.Path.Combine(m_game.Root, "BepInEx", "LogOutput.log"), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                {
                    return Regex.Matches(r.ReadToEnd(), "the companion went out of reach before its chest could be saved").Count;
                }
            }
            // Warnings already in the log form the baseline, so the final check sees only new
            // ones.
            int unsaved = OutOfReachLines();
            try
            {
                Assert.Matches(name + @" - Wood Elf Wizard \(School of Evocation\), level 1", m_game.Type("fef companion list"));
            }
            finally
            {
                m_game.Type("fef companion dismiss " + name);
            }
            Assert.DoesNotContain(name + " - ", m_game.Type("fef companion list"));
            // Once gone, their chest is no longer saved: no "out of reach" warning follows, frame after frame.
            m_game.Type("!wait 1");
            Assert.Equal(unsaved, OutOfReachLines());
        }

        [Fact]
        public void AFairyWildShapesIntoAWolfAndBuildsHerOwnParts()
        {
            Player player = Start.Host.LocalPlayer;
            string race = Race.Get(player);
            // RaceLooks.Version must be the same after the race switch, the shift and the revert.
            int loads = RaceLooks.Version;
            try
            {
                m_game.Type("race Fairy");
                string parts = m_game.Type("racelook parts");
                // The two leading spaces match the indented part lines of the racelook parts
                // reply.
                Assert.Contains("  ear on ", parts);
                Assert.Contains("  tail on ", parts);
                Assert.Contains("  gossamer on ", parts);
                Assert.Contains("shifted into wolf form", m_game.Type("wildshapetest wolf"));
                Assert.True(player.GetComponent<WildShapeVisual>().Active);
                Assert.Contains("reverted to your normal form", m_game.Type("wildshapetest off"));
                Assert.Equal(loads, RaceLooks.Version);
            }
            finally
            {
                Race.Set(player, race);
            }
        }

        [Fact]
        public void FaerieFireIsRegisteredFromThePlugInsBundle()
        {
            try
            {
                Assert.Contains("ObjectDB lookup for SE_FaerieFire = FOUND", m_game.Type("faeriefiredebug on"));
            }
            finally
            {
                // Debug mode is turned off even when the lookup line is missing.
                m_game.Type("faeriefiredebug off");
            }
        }

        /// <summary>A saved object of a retired debug prefab, which the scene has no prefab for, is deleted when the scene meets it.</summary>
        [Fact]
        public void ALeftoverWildShapeObjectIsCleanedUp()
        {
            // Created at the player's position under the hash of the retired prefab name; after
            // two frames IsValid must be false, showing the object was deleted.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Start.Host.LocalPlayer.transform.position, "FairyRace_WildShapeDebug_Wolf".GetStableHashCode());
            Start.Host.RunFrames(2);
            Assert.False(zdo.IsValid());
        }
    }
}
