/*
 * Adjusts damage on Character.Damage and tracks which spell is being cast. A prefix at last
 * priority passes any player's hit to boss adaptation. For the local player's own hits it then
 * rolls a d20, or hands off to FifthEdCombat's attack roll when that setting is on, and knocks
 * non-boss targets prone for a set of spells. CurrentSpell holds the ability only while
 * CastByAbility runs and is cleared in a finalizer, so only damage and status effects raised
 * during that call can see it. Boss adaptation keeps per-boss memory in a static dictionary that
 * lasts between hits.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// d20 rolls on your hits, boss adaptive resistance, and spell side effects.
    /// </summary>
    public static class FairyCombat
    {
        /// <summary>
        /// Null until Init binds it, and RollDice treats null as off.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> DiceRolls;
        public static BepInEx.Configuration.ConfigEntry<bool> AdaptiveBosses;
        /// <summary>
        /// Non-null only inside a CastByAbility call, set by the cast patch below.
        /// </summary>
        public static FairyAbility? CurrentSpell;

        /// <summary>
        /// Both entries stay null, so both features stay off, until this runs.
        /// </summary>
        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            DiceRolls = cfg.Bind("2 Combat", "DiceRolls", true,
                FairyRacePlugin.AdminOnly("Every hit you land rolls a d20: a natural 20 deals double damage, a natural 1 half."));
            AdaptiveBosses = cfg.Bind("2 Combat", "AdaptiveBosses", true,
                FairyRacePlugin.AdminOnly("Bosses hit with mostly one damage type for a while grow resistant to it for 30 seconds."));
        }

        /// <summary>
        /// Only these eight channels feed adaptation, so chop and pickaxe damage never count toward
        /// it.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, float>> Types(HitData.DamageTypes d)
        {
            yield return new KeyValuePair<string, float>("blunt", d.m_blunt);
            yield return new KeyValuePair<string, float>("slash", d.m_slash);
            yield return new KeyValuePair<string, float>("pierce", d.m_pierce);
            yield return new KeyValuePair<string, float>("fire", d.m_fire);
            yield return new KeyValuePair<string, float>("frost", d.m_frost);
            yield return new KeyValuePair<string, float>("lightning", d.m_lightning);
            yield return new KeyValuePair<string, float>("poison", d.m_poison);
            yield return new KeyValuePair<string, float>("spirit", d.m_spirit);
        }

        /// <summary>
        /// The type names must match the keys Types yields; any other name leaves the damage
        /// unchanged.
        /// </summary>
        private static void Scale(ref HitData.DamageTypes d, string type, float m)
        {
            switch (type)
            {
                case "blunt": d.m_blunt *= m; break;
                case "slash": d.m_slash *= m; break;
                case "pierce": d.m_pierce *= m; break;
                case "fire": d.m_fire *= m; break;
                case "frost": d.m_frost *= m; break;
                case "lightning": d.m_lightning *= m; break;
                case "poison": d.m_poison *= m; break;
                case "spirit": d.m_spirit *= m; break;
            }
        }

        /// <summary>
        /// WindowStart opens a 30 second tally, Recent sums damage per type name within it, and
        /// Adapted names the resisted type until AdaptedUntil, or is null.
        /// </summary>
        private class BossMemory
        {
            public float WindowStart;
            public readonly Dictionary<string, float> Recent = new Dictionary<string, float>();
            public string Adapted;
            public float AdaptedUntil;
        }

        /// <summary>
        /// Keyed by Character reference; entries are removed only when they compare equal to null.
        /// </summary>
        private static readonly Dictionary<Character, BossMemory> s_bosses = new Dictionary<Character, BossMemory>();

        public static void AdaptBoss(Character boss, HitData hit)
        {
            // Runs for hits from any player, not only the local one.
            if (AdaptiveBosses == null || !AdaptiveBosses.Value || boss == null || !boss.IsBoss()) return;
            if (!s_bosses.TryGetValue(boss, out var m))
            {
                // Unity's overloaded == makes destroyed Character keys equal null, so dead bosses
                // are purged whenever a new boss is added.
                foreach (var k in s_bosses.Keys.Where(k => k == null).ToList()) s_bosses.Remove(k);
                m = new BossMemory { WindowStart = Time.time };
                s_bosses[boss] = m;
            }
            // The cut is applied before this hit is tallied below, so Recent adds the reduced
            // numbers; an expired adaptation is cleared so a new one can start.
            if (m.Adapted != null && Time.time < m.AdaptedUntil) Scale(ref hit.m_damage, m.Adapted, 0.7f); // adapted wounds hurt 30% less
            else m.Adapted = null;

            // The window resets 30 seconds after it opened, not 30 seconds after the last hit.
            if (Time.time - m.WindowStart > 30f)
            {
                m.Recent.Clear();
                m.WindowStart = Time.time;
            }
            foreach (var kv in Types(hit.m_damage))
            {
                if (kv.Value > 0f) m.Recent[kv.Key] = (m.Recent.TryGetValue(kv.Key, out var v) ? v : 0f) + kv.Value;
            }
            float total = m.Recent.Values.Sum();
            // No new adaptation starts while one is active. Example: 200 slash and 60 fire total
            // 260, and 200/260 ≈ 0.77 adapts to slash; 180 slash and 80 fire give 0.69 and do not.
            if (m.Adapted == null && total > 250f)
            {
                var top = m.Recent.OrderByDescending(kv => kv.Value).First();
                if (top.Value / total > 0.75f) // one type is three quarters of everything you throw
                {
                    m.Adapted = top.Key;
                    m.AdaptedUntil = Time.time + 30f;
                    // Clearing the tally means that once the resistance ends, a fresh 250 damage
                    // is needed to adapt again.
                    m.Recent.Clear();
                    m.WindowStart = Time.time;
                    // The message goes to the local player even when another player's hit
                    // triggered it.
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize(boss.m_name) + " hardens against " + top.Key + "! Try another damage type."));
                }
            }
        }

        public static readonly HashSet<FairyAbility> ProneSpells = new HashSet<FairyAbility>
        {
            FairyAbility.Thunderwave, FairyAbility.Shatter, FairyAbility.ThunderStrike
        };

        /// <summary>
        /// The damage patch calls this only for the local player's hits on non-player targets.
        /// </summary>
        public static void RollDice(Character target, HitData hit)
        {
            if (DiceRolls == null || !DiceRolls.Value) return;
            if (target == null || target.IsPlayer()) return;
            // With attack rolls on, that system replaces the plain d20 entirely.
            if (FifthEdCombat.AttackRolls != null && FifthEdCombat.AttackRolls.Value)
            {
                FifthEdCombat.AttackRoll(target, hit);
                return;
            }
            // Unity's integer Random.Range excludes its upper bound, so each result from 1 to 20
            // has a 1 in 20 chance.
            int roll = Random.Range(1, 21);
            var me = Player.m_localPlayer;
            if (roll == 20)
            {
                hit.m_damage.Modify(2f);
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, hit.m_point + Vector3.up * 0.5f, "Natural 20!", true);
                CD.Add(me, "fef_nat20", 1);
                // This runs in a prefix, so the health checked is the target's health before this
                // doubled hit lands.
                if (target.GetHealthPercentage() < 0.5f && !target.IsBoss())
                    FairyStatusEffects.Apply(target, FairyStatusEffects.Frightened, 4f);
            }
            else if (roll == 1)
            {
                hit.m_damage.Modify(0.5f);
                DamageText.instance?.ShowText(DamageText.TextType.Resistant, hit.m_point + Vector3.up * 0.5f, "Natural 1...", true);
            }
        }
    }

    /// <summary>Tracks the cast context so damage patches know which spell hit.</summary>
    [HarmonyPatch(typeof(FairyTraits), nameof(FairyTraits.CastByAbility))]
    public static class FairyCombat_SpellContext_Patch
    {
        private static void Prefix(FairyAbility ability) => FairyCombat.CurrentSpell = ability;

        // Reset the context even if the cast throws.
        private static System.Exception Finalizer(System.Exception __exception)
        {
            // Returning the incoming exception keeps it propagating after the context is cleared;
            // returning null would swallow it.
            FairyCombat.CurrentSpell = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
    public static class FairyCombat_Damage_Patch
    {
        /// <summary>
        /// Priority.Last makes this prefix run after default-priority prefixes, so class
        /// multipliers are already in the hit when it is tallied and rolled.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, HitData hit)
        {
            var me = Player.m_localPlayer;
            // Also stops when there is no local player, and ignores hits on the local player.
            if (me == null || hit == null || __instance == null || __instance == me) return;

            var attackerChar = hit.GetAttacker();
            if (attackerChar != null && attackerChar.IsPlayer()) FairyCombat.AdaptBoss(__instance, hit);
            // Everything below applies only to the local player's own hits.
            if (attackerChar != me) return;

            FairyCombat.RollDice(__instance, hit);

            // prone spells knock the target flat
            if (FairyCombat.CurrentSpell != null && FairyCombat.ProneSpells.Contains(FairyCombat.CurrentSpell.Value) && !__instance.IsBoss())
            {
                // A successful save recorded for this same target cancels the knockdown and
                // stagger.
                if (!(FefSaves.LastSaveTarget == __instance && FefSaves.LastSaveOk))
                {
                    FairyStatusEffects.Apply(__instance, FairyStatusEffects.Prone, 2f);
                    __instance.Stagger(hit.m_dir);
                }
            }
        }
    }

    /// <summary>Hold Person: held creatures are restrained, not just stunned.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
    public static class FairyCombat_HoldPerson_Patch
    {
        /// <summary>
        /// The stable hash of the stun effect's name; it must match the name used when that stun is
        /// added.
        /// </summary>
        private static readonly int StunHash = StringExtensionMethods.GetStableHashCode("SE_FairyStun");

        private static void Postfix(SEMan __instance, int nameHash)
        {
            // Only stuns added while Hold Person is being cast also restrain.
            if (nameHash != StunHash || FairyCombat.CurrentSpell != FairyAbility.HoldPerson) return;
            var c = __instance.m_character;
            if (c != null && !c.IsBoss()) FairyStatusEffects.Apply(c, FairyStatusEffects.Restrained, 4f);
        }
    }
}
