/*
 * Holds per-player subclass state and shared helpers for subclass effects. FairySubclassState
 * lives on the player object and keeps cooldown timestamps plus a set of targets already hit
 * during the current rage. SubclassMechanics provides level scaling, damage multipliers, a
 * weapon-hit test, direct damage and an enemy search around a point.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The timestamps hold Time.time values; an effect is ready once Time.time reaches them.
    /// </summary>
    public class FairySubclassState : MonoBehaviour
    {
        public readonly HashSet<Character> ZealotHitThisRage = new HashSet<Character>();
        public readonly Dictionary<Character, float> SappedUntil = new Dictionary<Character, float>();
        public float EmpoweredUntil;
        public float StormReadyAt;
        public float MistyEscapeReadyAt;

        private bool _wasRaging;
        private Player _p;
        private FairyClassState _cs;

        void Awake() => _p = GetComponent<Player>();

        /// Cheap rising-edge watch on rage, instead of patching every exit path.
        void Update()
        {
            if (_p == null) _p = GetComponent<Player>();
            var p = _p;
            // Rage is only tracked for the local player; on other players' copies this component
            // does nothing.
            if (p == null || p != Player.m_localPlayer) return;
            if (_cs == null) _cs = p.GetComponent<FairyClassState>();
            bool raging = _cs != null && _cs.RageActive;
            // Clearing only when rage turns on lets each new rage grant the Fervent bonus again,
            // once per target.
            if (raging && !_wasRaging) ZealotHitThisRage.Clear();
            _wasRaging = raging;
        }
    }

    public static class SubclassMechanics
    {
        /// <summary>
        /// Rises linearly by 6% per level above 1: level 1 gives 1.0 and level 11 gives 1.6.
        /// </summary>
        public static float LevelScale(Player p) => 1f + (PlayerLevel.Level(p) - 1) * 0.06f;

        public static void ScaleAll(ref HitData.DamageTypes d, float m)
        {
            d.m_damage *= m; d.m_blunt *= m; d.m_slash *= m; d.m_pierce *= m;
            d.m_chop *= m; d.m_pickaxe *= m; d.m_fire *= m; d.m_frost *= m;
            d.m_lightning *= m; d.m_poison *= m; d.m_spirit *= m;
        }

        public static void ScaleElemental(ref HitData.DamageTypes d, float m)
        {
            d.m_fire *= m; d.m_frost *= m; d.m_lightning *= m; d.m_poison *= m; d.m_spirit *= m;
        }

        /// <summary>
        /// Hits with no skill, or with elemental or blood magic, count as non-weapon hits; every
        /// other skill counts as a weapon hit.
        /// </summary>
        public static bool IsWeaponHit(HitData hit)
        {
            switch (hit.m_skill)
            {
                case Skills.SkillType.None:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Adds the component on demand, so callers always get a state even if the Awake patch has
        /// not added one.
        /// </summary>
        public static FairySubclassState State(Player p)
        {
            var s = p.GetComponent<FairySubclassState>();
            return s != null ? s : p.gameObject.AddComponent<FairySubclassState>();
        }

        public static void DealDamage(Player source, Character target, HitData.DamageTypes dmg)
        {
            if (target == null || target.IsDead()) return;
            var h = new HitData();
            h.m_damage = dmg;
            h.m_point = target.GetCenterPoint();
            // The push direction points from the source toward the target.
            h.m_dir = (target.transform.position - source.transform.position).normalized;
            // The attacker id is only set when the source's network view is valid; otherwise the
            // hit has no attacker.
            if (source.m_nview != null && source.m_nview.IsValid())
                h.m_attacker = source.m_nview.GetZDO().m_uid;
            target.Damage(h);
        }

        public static IEnumerable<Character> EnemiesNear(Vector3 pos, float radius, Character exclude)
        {
            // Iterates over a copy, so callers can damage or kill characters while this lazy
            // enumeration is running.
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c == exclude) continue;
                if (c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (c.m_faction == Character.Faction.Players) continue;
                // The target's own radius is added, so a large creature counts once its edge is in
                // range. Squared distances avoid a square root.
                float r = radius + c.GetRadius();
                if ((c.transform.position - pos).sqrMagnitude <= r * r) yield return c;
            }
        }
    }
}
