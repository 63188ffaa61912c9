using System.IO;
using System.Text.RegularExpressions;
using FairyRace;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The story's stages, the DM's wrap-up vote and the reset between self-test scopes.</summary>
    [Collection("game")]
    public class Tmp61StoryTests
    {
        private readonly StartedGame m_game;

        public Tmp61StoryTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>Job 52: a chapter's stage is kept, so the next stage adds one lead quest and finishes the one before.</summary>
        [Fact]
        public void AChaptersStageIsKeptAndTheNextOneFinishesTheLeadBefore()
        {
            m_game.Type("fef autodm start");
            try
            {
                m_game.Type("fef tale stage 1");
                Assert.Matches(@"\[now\] Chapter \d+: [^\n]* - hooked", m_game.Type("fef tale"));
                string trail = m_game.Type("fef tale stage 2");
                Assert.Single(Regex.Matches(trail, "New quest: Lead"));
                Assert.Contains("Quest complete: Lead", trail);
                Assert.Matches(@"\[now\] Chapter \d+: [^\n]* - on the trail", m_game.Type("fef tale"));
            }
            finally
            {
                m_game.Type("fef tale stage 0");
                m_game.Type("fef autodm stop");
            }
        }

        /// <summary>Job 50: the DM stopped while the table votes ends that vote; the next session neither finishes it nor stops itself.</summary>
        [Fact]
        public void AVoteCutShortByTheDmsStopDoesNotEndTheNextSession()
        {
            m_game.Type("!player Bob");
            try
            {
                m_game.Type("fef autodm start");
                m_game.Type("fef autodm wrapup");
                m_game.Type("!wait 20");
                Assert.True(FefDmPersona.Voting);
                m_game.Type("fef autodm stop");
                Assert.False(FefDmPersona.Voting);
                m_game.Type("fef autodm start");
                m_game.Type("!wait 70"); // past the old vote's minute and the stop that followed it
                Assert.Contains("Auto DM: running", m_game.Type("fef autodm status"));
            }
            finally
            {
                m_game.Type("fef autodm stop");
                Player bob = Player.GetAllPlayers().Find(p => p != Me && p.GetPlayerName() == "Bob");
                ZNet.instance.InternalKick(ZNet.instance.GetPeers().Find(p => p.m_playerName == "Bob"));
                ZNetScene.instance.Destroy(bob.gameObject);
            }
        }

        /// <summary>Job 66: the force-delete between scopes keeps the tamed animal the round started with and clears a new one.</summary>
        [Fact]
        public void TheForceDeleteKeepsTheRoundsTamedAnimal()
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            string name = profile.GetName();
            string flag = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-autoselftest.txt");
            Vector3 was = Me.transform.position;
            GameObject kept = null, late = null;
            try
            {
                profile.SetName(FefTestInventory.TestCharacter);
                File.WriteAllText(flag, "cleanslate2");
                m_game.Type("!goto 3000 -3000"); // away from what other tests place
                kept = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), Me.transform.position + Me.transform.right * 3f, Quaternion.identity);
                kept.GetComponent<Tameable>().Tame();
                Assert.Contains("1 companions/tamed nearby", FefScopeReset.Snapshot(Me));
                late = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), Me.transform.position - Me.transform.right * 3f, Quaternion.identity);
                late.GetComponent<Tameable>().Tame();
                FefScopeReset.ForceDelete(Me);
                Start.Host.RunFrames(2);
                Assert.True(kept != null && kept.GetComponent<ZNetView>().IsValid());
                Assert.True(late == null || !late.GetComponent<ZNetView>().IsValid());
            }
            finally
            {
                if (kept != null) kept.GetComponent<ZNetView>().Destroy();
                profile.SetName(name);
                File.Delete(flag);
                FefScopeReset.Snapshot(Me); // refused now: drops the snapshot
                m_game.Type("!goto " + was.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + was.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
