using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Feats whose texts no line read: Witch Hunter, Seasoned Rider and War Chief.</summary>
    [Collection("game")]
    public class TmpGuardTests
    {
        private readonly StartedGame m_game;

        public TmpGuardTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>The health a 10-fire hit (from by, if given) takes off c at full health, with the same dice every time.</summary>
        private static float Drop(Character c, Character by)
        {
            c.SetHealth(c.GetMaxHealth());
            float before = c.GetHealth();
            Random.InitState(7);
            c.Damage(new HitData { m_damage = { m_fire = 10f }, m_point = c.GetCenterPoint(), m_dir = Vector3.forward, m_attacker = by != null ? by.GetZDOID() : ZDOID.None });
            return before - c.GetHealth();
        }

        /// <summary>
        /// Taken with the feat command: Witch Hunter takes 30% less from a Charred Mage's hit, Seasoned Rider's ridden
        /// Lox takes 30% less, and War Chief's night in a bed gives +15 max health.
        /// </summary>
        [Fact]
        public void WitchHunterSeasonedRiderAndWarChiefDoWhatTheirTextsSay()
        {
            var data = Me.m_customData;
            var keep = new Dictionary<string, string>(data);
            double clock = ZNet.instance.GetTimeSeconds();
            var mine = new List<GameObject>();
            if (FefSessionZero.IsOpen)
            {
                m_game.Type("!click Later");
            }
            m_game.Type("!goto -260 170"); // a spot no other test uses
            try
            {
                m_game.Type("fef dev cmd spawn Charred_Mage 6");
                Character mage = FefDevLoop.LastSpawn.GetComponent<Character>();
                mine.Add(mage.gameObject);
                float plain = Drop(Me, mage);
                m_game.Type("feat WitchHunter");
                Assert.Equal(plain * 0.7f, Drop(Me, mage), 3);
                ZNetScene.instance.Destroy(mage.gameObject);

                m_game.Type("fef dev cmd spawn Lox 3");
                Character lox = FefDevLoop.LastSpawn.GetComponent<Character>();
                mine.Add(lox.gameObject);
                m_game.Type("fef dev cmd saddle on");
                m_game.Type("!wait 1");
                FefMounted.TestRoll = 15;
                m_game.Type("!goto Lox");
                m_game.Type("!look 0 20");
                m_game.Type("!key E");
                m_game.Type("!look 0 -20");
                Assert.True(Me.IsRiding());
                plain = Drop(lox, null); // the rider's own blow would be a mounted one
                m_game.Type("feat SeasonedRider");
                Assert.Equal(plain * 0.7f, Drop(lox, null), 3);
                Me.StopDoodadControl();

                ZNet.instance.SetNetTime(clock + 10 * EnvMan.instance.m_dayLengthSec); // a day no other test slept on
                float max = Me.GetMaxHealth();
                m_game.Type("feat WarChief");
                m_game.Type("fef dev cmd spawn bed 2");
                mine.Add(FefDevLoop.LastSpawn);
                m_game.Type("fef time night");
                Assert.Contains("Long rest", m_game.Type("!key E"));
                m_game.Type("!wait 1");
                Assert.Matches(@"health \d+/" + (max + 15) + ",", m_game.Type("fef info me"));
            }
            finally
            {
                FefMounted.TestRoll = -1;
                Me.StopDoodadControl();
                FefBuffs.Remove(Me, "WarChief");
                mine.FindAll(go => go != null).ForEach(go => ZNetScene.instance.Destroy(go));
                ZNet.instance.SetNetTime(clock);
                data.Clear();
                foreach (var kv in keep)
                {
                    data[kv.Key] = kv.Value;
                }
                Me.GetComponent<FairyFeatState>().ReloadFromSave();
                m_game.Type("fef heal me");
                m_game.Type("!goto 0 0");
            }
        }
    }
}
