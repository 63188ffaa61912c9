using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // The aura powers - Protection, Courage, Countercharm, the shield in hand -
    // reach the people standing by, and Countercharm runs over nine metres. So
    // the caster's client writes a small mark on her own ZDO, and whoever needs
    // to know reads that mark out of its own copy.
    public static class FefAuras
    {
        public const string ZProt = "fef_aura_prot";
        public const string ZCourage = "fef_aura_courage";
        public const string ZCounter = "fef_countercharm";
        public const string ZShield = "fef_shield";

        public static void Publish(Player p)
        {
            var nv = p.m_nview;
            // Only the owner writes the marks, so each client publishes its own player's aura and
            // never another's.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var zdo = nv.GetZDO();
            bool pal = PlayerClass.Get(p) == "Paladin";
            int lvl = PlayerLevel.Level(p);
            // A downed or incapacitated caster projects no aura, so every mark drops to zero or
            // false while she is down.
            bool up = !FifthEdDowned.IsDowned(p) && !FefCond.Incapacitated(p);
            // The mark carries the bonus itself, the Charisma modifier with a floor of 1, so
            // readers need not know the caster's scores; 0 means no aura.
            zdo.Set(ZProt, pal && lvl >= 6 && up ? Mathf.Max(1, FifthEd.Mod(p, Abil.CHA)) : 0);
            zdo.Set(ZCourage, pal && lvl >= 10 && up);
            zdo.Set(ZCounter, PlayerClass.Get(p) == "Bard" && lvl >= 6 && up);
            zdo.Set(ZShield, FefArmor.HasShield(p));
            // The active Fighting Style, mirrored for the others.
            FefCharacterData.Mirror(p, "fef_style", FefClassFeatures.FightingStyle(p) ?? "");
        }

        // The marks of the people close enough to be in an aura.
        private static IEnumerable<ZDO> Near(Player me, float r)
        {
            foreach (var o in Player.GetAllPlayers())
            {
                if (o == null || o.IsDead() || o.m_nview == null || !o.m_nview.IsValid()) continue;
                // The reader is included too, since it appears in GetAllPlayers at distance 0, so
                // a paladin counts her own aura.
                if (Vector3.Distance(o.transform.position, me.transform.position) > r) continue;
                yield return o.m_nview.GetZDO();
            }
        }
        public static int ProtectionBonus(Player me)
        {
            // The strongest aura wins and they don't stack: marks of 2 and 3 nearby give 3, and
            // nobody near gives 0.
            return Near(me, 3.5f).Select(z => z.GetInt(ZProt, 0)).DefaultIfEmpty(0).Max();
        }
        public static bool CourageNear(Player me) { return Near(me, 3.5f).Any(z => z.GetBool(ZCourage, false)); }
        public static bool CountercharmNear(Player me) { return Near(me, 9f).Any(z => z.GetBool(ZCounter, false)); }
    }

    // Timed buffs on the local player, by id.
    public static class FefBuffs
    {
        private static readonly Dictionary<string, float> s_until = new Dictionary<string, float>();

        public static void Add(Player p, string id, float seconds)
        {
            // Only the local player's buffs are kept; for anyone else Add does nothing and Has is
            // always false.
            if (p == Player.m_localPlayer) s_until[id] = Time.time + seconds;
        }
        public static bool Has(Player p, string id)
        {
            return p == Player.m_localPlayer && s_until.TryGetValue(id, out var t) && Time.time < t;
        }
        public static void Clear() { s_until.Clear(); }
        public static void Remove(Player p, string id) { if (p == Player.m_localPlayer) s_until.Remove(id); }
        /// <summary>
        /// Returns true once per live buff, removing it; an expired entry gives false and is left
        /// in place.
        /// </summary>
        public static bool Consume(Player p, string id)
        {
            bool h = Has(p, id);
            if (h) s_until.Remove(id);
            return h;
        }
    }
}
