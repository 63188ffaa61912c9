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
