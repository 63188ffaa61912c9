using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Element-Bound and Venomcrafter: a creature resistant to the element takes the player's spell of the
    /// configured element, and the player's poison, in full.
    /// </summary>
    [Collection("game")]
    public class TmpResistTests
    {
        private readonly StartedGame m_game;

        public TmpResistTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        [Fact]
        public void ElementBoundSpellsAndVenomcrafterPoisonIgnoreResistance()
        {
            var data = Me.m_customData;
            var keep = new Dictionary<string, string>(data);
            string bound = FairyRacePlugin.ElementBoundType.Value.ToString();
            string dice = FairyCombat.DiceRolls.Value ? "true" : "false";
            if (FefSessionZero.IsOpen)
            {
                m_game.Type("!click Later");
            }
            try
            {
                Character.GetAllCharacters().FindAll(c => !c.IsPlayer()).ForEach(c => ZNetScene.instance.Destroy(c.gameObject));
                m_game.Type("!goto -620 410");
                m_game.Type("fef config set Combat.DiceRolls false"); // no d20 to double, halve or miss a hit
                m_game.Type("class Wizard");
                m_game.Type("feat MagicInitiate on");
                m_game.Type("feat ElementBound on");
                m_game.Type("race Serpentblood"); // Poison Spray on H, a bolt of poison that is no spell
                m_game.Type("fef spawn me ShamblingMound 1"); // resists fire, cold and poison
                Character mound = Character.GetAllCharacters().Single(c => !c.IsPlayer());
                Assert.Equal(HitData.DamageModifier.Resistant, mound.GetDamageModifiers().m_fire);
                Assert.Equal(HitData.DamageModifier.Resistant, mound.GetDamageModifiers().m_poison);
                m_game.Type("fef freeze nearest ShamblingMound"); // it doesn't down the player between casts
                m_game.Type("!goto ShamblingMound");

                // Element-Bound: Fire Bolt with fire set lands twice what it does with frost set.
                for (int i = 0; i < 10 && Me.GetComponent<FairyTraits>().SelectedSpellForHud != FairyAbility.FireBolt; i++)
                {
                    m_game.Type("!key O");
                }
                m_game.Type("fef config set ElementBoundType Frost");
                float resisted = Taken(mound, "P", h => h.m_fire);
                m_game.Type("fef config set ElementBoundType Fire");
                Me.GetComponent<FairyTraits>().ResetSpellCooldownForTest(FairyAbility.FireBolt);
                float full = Taken(mound, "P", h => h.m_fire);
                Assert.True(resisted > 0f);
                Assert.Equal(2f * resisted, full, 3);

                // Venomcrafter: Serpentblood's Poison Spray lands twice what it does without the feat.
                resisted = Taken(mound, "H", h => h.m_poison);
                m_game.Type("feat Venomcrafter on");
                m_game.Type("!wait 6.5");
                full = Taken(mound, "H", h => h.m_poison);
                Assert.True(resisted > 0f);
                Assert.Equal(2f * resisted, full, 3);
            }
            finally
            {
                m_game.Type("!look 0 " + Me.m_lookPitch.ToString(CultureInfo.InvariantCulture));
                m_game.Type("!wait 1.5");
                m_game.Type("fef unfreeze nearest ShamblingMound");
                m_game.Type("fef despawn");
                m_game.Type("fef config set ElementBoundType " + bound);
                m_game.Type("fef config set Combat.DiceRolls " + dice);
                m_game.Type("fef revive me");
                m_game.Type("fef heal me");
                m_game.Type("race none");
                m_game.Type("class none");
                Me.GetComponent<FairyTraits>().ResetSpellCooldownForTest(FairyAbility.FireBolt);
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
                Me.GetComponent<FairyFeatState>().ReloadFromSave();
                m_game.Type("!goto 0 0");
            }
        }

        /// <summary>Presses the key that casts at the creature; the part of the hit it took in one element.</summary>
        private float Taken(Character target, string key, System.Func<HitData.DamageTypes, float> part)
        {
            target.m_lastHit = null;
            m_game.Type("!goto ShamblingMound");
            m_game.Type("!key " + key);
            m_game.Type("!wait 0.3");
            Assert.NotNull(target.m_lastHit);
            return part(target.m_lastHit.m_damage);
        }
    }
}
