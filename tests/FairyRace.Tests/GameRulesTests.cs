using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The jobs that rest on the game's own rules: saving the character, health, ground and motion, the world, cheats, translations, terrain.</summary>
    [Collection("game")]
    public class GameRulesTests
    {
        private readonly StartedGame m_game;

        public GameRulesTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>A race and class chosen, then fairylogout: a second start on the same folder has them back.</summary>
        [Fact]
        public void ACharacterSurvivesALogoutAndASecondStart()
        {
            string root = Path.Combine(Path.GetTempPath(), "fairyrace-save-" + Guid.NewGuid().ToString("N"));
            StartedGame.RunStart(root, "devcommands", "race Tiefling", "class Artificer", "fairylogout");
            string second = StartedGame.RunStart(root, "devcommands", "race status", "class status");
            Directory.Delete(root, true);
            Assert.Contains("current race = Tiefling", second);
            Assert.Contains("current class = Runesmith", second);
        }

        /// <summary>Tough adds 30 to the food total; the game's one-second timer brings max health up to it.</summary>
        [Fact]
        public void ToughRaisesMaxHealthWithinASecond()
        {
            float before = Start.Host.LocalPlayer.GetMaxHealth();
            m_game.Type("feat Tough");
            try
            {
                m_game.Type("!wait 1");
                Assert.Matches(@"health \d+/" + (before + 30) + ",", m_game.Type("fef info me"));
            }
            finally
            {
                m_game.Type("fef feat revoke me Tough");
            }
        }

        /// <summary>A Fairy takes off with the flight key, climbs while ascend is held, then lands and glides back to the ground.</summary>
        [Fact]
        public void AFairyTakesOffClimbsAndGlidesBackToTheGround()
        {
            Player player = Start.Host.LocalPlayer;
            m_game.Type("race Fairy");
            try
            {
                float ground = ZoneSystem.instance.GetGroundHeight(player.transform.position);
                Assert.True(player.IsOnGround());
                m_game.Type("!key F");
                m_game.Type("!key Space 1");
                Assert.False(player.IsOnGround());
                float high = player.transform.position.y;
                Assert.True(high > ground + 2f, "height " + high + " over ground " + ground);

                m_game.Type("!key F");
                m_game.Type("!wait 1");
                Assert.InRange(player.transform.position.y, ground, high - 1f);
                m_game.Type("!wait 10");
                Assert.True(player.IsOnGround());
                Assert.Equal(ground, player.transform.position.y, 2);
            }
            finally
            {
                m_game.Type("race none");
            }
        }

        /// <summary>Job 32: wizard's ruins need mountains, plains or mistlands, all within the retrofit's reach; a druid grove it
        /// placed is found, walked to and used.</summary>
        [Fact]
        public void TheShrinesRetrofitPlacesShrinesThePlayerWalksToAndUses()
        {
            Assert.Contains("FEF_WizardRuin +1 (1 now", m_game.Type("fef shrines retrofit 1"));
            try
            {
                Assert.Contains("m from Druid Grove", m_game.Type("!goto Druid Grove"));
                Assert.Contains("The grove's spirits favor you", m_game.Type("!key E"));
            }
            finally
            {
                Start.Host.LocalPlayer.GetSEMan().RemoveStatusEffect(FairyRace.FairyStatusEffects.GroveFavor);
                m_game.Type("!goto 0 0");
            }
        }

        /// <summary>A sea raid needs shallows: found beside the sea, not in the middle of the land.</summary>
        [Fact]
        public void ASeaRaidFindsShallowsOnlyNearTheShore()
        {
            Assert.False(FefSeaRaid.FindShore(Vector3.zero, out _));
            Assert.True(FefSeaRaid.FindShore(new Vector3(0f, 0f, 4900f), out Vector3 spot));
            Assert.Equal(ZoneSystem.instance.m_waterLevel + 0.3f, spot.y, 3);
        }

        /// <summary>The game was started with devcommands: the character and the world count as cheated, so achievements stay off.</summary>
        [Fact]
        public void DevcommandsMarkTheCharacterAndTheWorldAsCheated()
        {
            string status = m_game.Type("achievementstatus");
            Assert.Contains("Character used cheats: True", status);
            Assert.Contains("World has cheated modifiers: True", status);
            Assert.Contains("Achievements can progress: False", status);
        }

        /// <summary>Mold Earth cast at the ground leaves the edit on the zone's terrain compiler, which terrain reset removes.</summary>
        [Fact]
        public void AMoldEarthEditIsKeptUntilTheTerrainResetRemovesIt()
        {
            Player player = Start.Host.LocalPlayer;
            player.SetMouseLook(new Vector2(0f, -60f));
            try
            {
                player.GetComponent<FairyTraits>().DebugCast(FairyAbility.ShapeSoil);
                Start.Host.RunFrames(1);
                Assert.NotNull(TerrainComp.FindTerrainCompiler(player.transform.position));
                Assert.Matches("removed 1 terrain compiler, rebuilding [1-9]", m_game.Type("fef terrain reset"));
                Assert.Contains("removed 0 terrain compilers", m_game.Type("fef terrain reset"));
            }
            finally
            {
                player.SetMouseLook(new Vector2(0f, 60f));
            }
        }
    }
}
