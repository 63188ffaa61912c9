using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FairyRace;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Group E's mends that a run shows: a Rogue's expertise and the stronghold's treasury.</summary>
    [Collection("game")]
    public class TmpGeTests
    {
        private readonly StartedGame m_game;

        public TmpGeTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>A Rogue who never chose expertise and takes one of the two default skills off keeps the other.</summary>
        [Fact]
        public void TakingOffADefaultExpertiseKeepsTheOther()
        {
            var keep = new Dictionary<string, string>(Me.m_customData);
            try
            {
                PlayerClass.Set(Me, "Rogue");
                FefSkills.ClearPicks(Me);
                List<Skill> defaults = FefSkills.Expertise(Me);
                Assert.Equal(2, defaults.Count);
                Assert.True(FefSkills.ToggleExpertise(Me, defaults[0]));
                Assert.Equal(new[] { defaults[1] }, FefSkills.Expertise(Me));
            }
            finally
            {
                Me.m_customData.Clear();
                foreach (var kv in keep) Me.m_customData[kv.Key] = kv.Value;
            }
        }

        /// <summary>Collecting the treasury with a full pack keeps the gold: in the pack or still in the treasury.</summary>
        [Fact]
        public void CollectingWithAFullPackLosesNoGold()
        {
            Match built = Regex.Match(m_game.Type("fef realm build tw site=village level=3"), @"Built realm (\d+):");
            Assert.True(built.Success);
            string key = built.Groups[1].Value;
            string held = FefStronghold.Realm, gold0 = FefRealmPlus.Get(FefStronghold.Key, "gold");
            string day0 = FefRealmPlus.Get(FefStronghold.Key, "day"), seen0 = FefRealmPlus.Get(FefStronghold.Key, "seen");
            Inventory inv = Me.GetInventory();
            var mine = inv.GetAllItems().ToList();
            try
            {
                m_game.Type("fef realm open " + key);
                Start.Host.RunFrames(300);
                string today = FefStronghold.Today.ToString();
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|realm|" + key);
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|day|" + today);
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|seen|" + today);
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|gold|500");
                while (inv.GetEmptySlots() > 0) inv.AddItem("SwordIron", 1, 1, 0, 0, "");
                int coins = inv.CountItems("$item_coins");
                m_game.Type("fef stronghold collect");
                int left = int.Parse(FefRealmPlus.Get(FefStronghold.Key, "gold") ?? "0");
                Assert.Equal(500, left + inv.CountItems("$item_coins") - coins);
            }
            finally
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(i => !mine.Contains(i)).ToList()) inv.RemoveItem(it);
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|realm|" + (string.IsNullOrEmpty(held) ? "0" : held));
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|gold|" + (gold0 ?? "0"));
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|day|" + (day0 ?? "0"));
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|seen|" + (seen0 ?? "0"));
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(300);
                m_game.Type("fef realm remove " + key);
            }
        }
    }
}
