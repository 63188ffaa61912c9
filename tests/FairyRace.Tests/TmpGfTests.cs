using Xunit;

namespace FairyRace.Tests
{
    [Collection("game")]
    public class TmpGfTests
    {
        private readonly StartedGame m_game;
        public TmpGfTests(StartedGame game) { m_game = game; }

        /// <summary>At a hold'em table with raises capped at 20, betting more than one's stack is held under the cap, as "allin" is.</summary>
        [Fact]
        public void ABetPastTheStackStaysUnderTheTableCap()
        {
            var t = new GTable { Key = "tmpgf:cap", Game = "holdem", Big = 2, MinBet = 2, MaxBet = 20 };
            t.S[0] = new GSeat { Name = "Me", Peer = 11, Stack = 50, Cards = new System.Collections.Generic.List<int> { 1, 2 } };
            t.S[1] = new GSeat { Name = "Bob", Npc = true, Stack = 200, Cards = new System.Collections.Generic.List<int> { 3, 4 } };
            t.Phase = "act"; t.Turn = 0; t.CurrentBet = 0; t.MinRaise = 2;
            Assert.Null(GRules.Act(t, 0, "bet 500"));
            Assert.Equal(20, t.S[0].Bet);
            Assert.Equal(30, t.S[0].Stack);
            Assert.Equal(20, t.CurrentBet);
        }
    }
}
