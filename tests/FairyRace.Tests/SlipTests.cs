using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Jobs a new user runs from the start, each resting on a rule that was slipped (issue 22).</summary>
    [Collection("game")]
    public class SlipTests
    {
        private readonly StartedGame m_game;

        public SlipTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>Tab in the console after `fef` completes the word being typed from the words before it.</summary>
        [Fact]
        public void TabCompletesTheWordTypedAfterTheWordsBeforeIt()
        {
            Assert.Equal("fef race", Tab("fef rac"));
            Assert.Equal("fef level set me 1", Tab("fef level set me "));
            Assert.Equal("fef realm roll", Tab("fef realm ro"));
        }

        /// <summary>F9 opens the DM window alone and F10 the talk with the DM alone.</summary>
        [Fact]
        public void F9OpensTheDmWindowAndF10TheDmTalk()
        {
            Press(KeyCode.F9);
            Assert.True(FefDmWindow.IsOpen);
            Assert.False(FefDmTalkWindow.Visible);
            Press(KeyCode.F9);
            Press(KeyCode.F10);
            Assert.False(FefDmWindow.IsOpen);
            Assert.True(FefDmTalkWindow.Visible);
            Press(KeyCode.F10);
        }

        /// <summary>With the automated DM running, a search is an Investigation check whose outcome the DM tells.</summary>
        [Fact]
        public void TheAutoDmTellsTheOutcomeOfTheCheckItCalls()
        {
            Assert.Matches(@"Perception \d+\+\d+ = \d+ vs DC 10 - (success|failure)$", m_game.Type("fef check me Perception 10"));
            m_game.Type("fef autodm start");
            try
            {
                FefAutoDm.LastReply = "";
                m_game.Type("fef dm I search the room");
                Assert.Matches(@"^([^.]*\.+ )?Player (succeeds|fails)", FefAutoDm.LastReply); // the DM's style may open the line
            }
            finally
            {
                m_game.Type("fef autodm stop");
            }
        }

        /// <summary>A picked class holds the levels so far; under PHB multiclassing each later level waits for a class until given one.</summary>
        [Fact]
        public void EveryLevelGivenAClassLeavesNoneToAssign()
        {
            var data = Start.Host.LocalPlayer.m_customData;
            var keep = new System.Collections.Generic.Dictionary<string, string>(data);
            try
            {
                m_game.Type("class Cleric");
                Assert.Equal("Cleric 1. PHB multiclassing: 13 in the key abilities of the new class and of yours.", m_game.Type("fef multiclass"));
                m_game.Type("fef level set me 4");
                Assert.Contains("3 levels to give a class", m_game.Type("fef multiclass"));
                m_game.Type("fef multiclass level Fighter");
                m_game.Type("fef multiclass level Cleric");
                Assert.Equal("Level 4 goes to your Cleric. Cleric 3 / Fighter 1", m_game.Type("fef multiclass level Cleric"));
                Assert.Equal("Cleric 3 / Fighter 1 (caster level 3).", m_game.Type("fef multiclass"));
            }
            finally
            {
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        private static string Tab(string text)
        {
            var con = global::Console.instance;
            con.m_input.text = text;
            con.m_tabCaretPosition = -1;
            typeof(Terminal).GetMethod("tabCycle", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(con, new object[] { "", new System.Collections.Generic.List<string>(), false });
            string got = con.m_input.text;
            con.m_input.text = "";
            return got;
        }

        private static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Start.Host.RunFrames(1);
            Input.SetKey(key, false);
            Start.Host.RunFrames(1);
        }
    }
}
