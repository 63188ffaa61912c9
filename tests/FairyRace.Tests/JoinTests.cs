using System.IO;
using System.Text.RegularExpressions;
using FairyRace;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The parts that the start joins: fef subcommands, a console command, routed handlers, settings and keys, registrations.</summary>
    [Collection("game")]
    public class JoinTests
    {
        private readonly StartedGame m_game;

        public JoinTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>
        /// Joined modules that no job test reaches, one row per branch of the fef console: a group's help
        /// (the sea raid of job 33) and a module's own command (the sheet import of job 62).
        /// </summary>
        [Theory]
        [InlineData("fef help sea", "fef sea raid")]
        [InlineData("fef sheet import cancel", "Import dropped.")]
        public void EachModulesFefCommandAnswers(string line, string answer)
        {
            Assert.Contains(answer, m_game.Type(line));
        }

        /// <summary>Job 53: the world map the DM window's button and the realm texts send to, by command and by its key.</summary>
        [Fact]
        public void TheRealmWorldMapOpensByCommandAndKey()
        {
            FefWorldMap.Close();
            m_game.Type("fef realm worldmap");
            Assert.True(FefWorldMap.Visible);
            FefWorldMap.Close();
            FefRealmPlus.WorldMapKey.Value = new BepInEx.Configuration.KeyboardShortcut(UnityEngine.KeyCode.F11);
            UnityEngine.Input.SetKey(UnityEngine.KeyCode.F11, true);
            Start.Host.RunFrames(2);
            UnityEngine.Input.SetKey(UnityEngine.KeyCode.F11, false);
            Assert.True(FefWorldMap.Visible);
            FefWorldMap.Close();
            FefRealmPlus.WorldMapKey.Value = new BepInEx.Configuration.KeyboardShortcut(UnityEngine.KeyCode.None);
        }

        /// <summary>Job 10: the reset a vendor sells, typed in.</summary>
        [Fact]
        public void ResetCharacterClearsTheRace()
        {
            m_game.Type("race Tiefling");
            Assert.Contains("have been reset", m_game.Type("resetcharacter"));
            Assert.DoesNotContain("Tiefling", m_game.Type("race status"));
        }

        /// <summary>Job 46: a line aimed at another player goes to the server and its answer comes back, both as routed calls;
        /// a friend asked where they are answers with a routed call of its own.</summary>
        [Fact]
        public void RoutedCallsReachTheirHandlers()
        {
            Assert.Contains("Nobody else is online.", m_game.Type("fef join"));
            Assert.Contains("no player named Nobody is online", m_game.Type("fef info Nobody"));

            int answered = FefJoinFriend.Answered;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), FefJoinFriend.RpcWhere, "x");
            Assert.Equal(answered + 1, FefJoinFriend.Answered);
            Assert.True(FefJoinFriend.Answers.ContainsKey(Start.Host.LocalPlayer.GetPlayerName()));
        }

        [Fact]
        public void TheSettingsAndKeysAreInTheCfgFile()
        {
            string cfg = File.ReadAllText(Path.Combine(m_game.Root, "BepInEx", "config", "alvovex.fifthedition.cfg"));
            foreach (string key in new[] { "RealmWorldMap", "CombatLog", "Ribbon", "CompactHud", "JoinFriend", "CreatureMounts", "CreatureFoods", "FairyFemaleRollBody" })
                Assert.Matches(new Regex("(?m)^" + key + " = "), cfg);
        }

        /// <summary>The pieces, eggs, trophies and cooking are registered once the game's prefabs are there: a trophy for
        /// every bestiary creature but the exempt, and the portal and gaming table pieces.</summary>
        [Fact]
        public void ThePiecesTrophiesAndFoodsRegister()
        {
            Assert.True(FefMountBreeding.Registered);
            Assert.True(FefCreatureFoods.ConversionsAdded > 0);
            Assert.Empty(FefCreatureDrops.TrophyFailed);
            Assert.Equal(FefBestiaryData.All.FindAll(d => !FefCreatureDrops.Exempt.Contains(d.Id)).Count, FefCreatureDrops.TrophiesRegistered);
            Assert.True(FefRealmPortalPiece.Registered);
            Assert.True(FefGamePiece.Registered);
        }
    }
}
