/*
 * Publishes the local owner's aura state onto their network ZDO and lets any client query auras
 * from nearby players' ZDOs. Publish writes protection, courage, countercharm, devotion radius and
 * shield values only while the caller owns the network view. The query helpers read those keys
 * back from valid, living players within range.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static FairyRace.CD;

// Auras: owners publish on their ZDO; others read it.

namespace FairyRace
{
    public static class FefAuras
    {
        /// <summary>
        /// ZDO keys shared by Publish and the readers; each key must be read with the same type it
        /// is written with: int, bool or float.
        /// </summary>
        public const string ZDevotion = "fef_aura_devotion";
        public const string ZProt = "fef_aura_prot";
        public const string ZCourage = "fef_aura_courage";
        public const string ZCounter = "fef_countercharm";
        public const string ZShield = "fef_shield";

        public static void Publish(Player p)
        {
            // Only the owner writes its ZDO; other clients only read their copy.
            var nv = p.m_nview; if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var d = nv.GetZDO();
            int pa = FefPhbGates.Lvl(p, "Paladin"), ba = FefPhbGates.Lvl(p, "Bard");
            bool alive = !FifthEdDowned.IsDowned(p) && !FefCond.Incapacitated(p);
            // Paladin 6 and alive publishes at least 1: a CHA modifier of -1 publishes 1, a
            // modifier of 3 publishes 3, and otherwise 0 is published.
            d.Set(ZProt, pa >= 6 && alive ? Mathf.Max(1, FifthEd.Mod(p, Abil.CHA)) : 0);
            d.Set(ZCourage, pa >= 10 && alive);
            d.Set(ZCounter, ba >= 6 && alive);
            d.Set(ZDevotion, alive ? FefSubclassLadder.DevotionRadius(p) : 0f);
            d.Set(ZShield, FefArmor.HasShield(p));
            Mirror(p, "fef_style",
                FefClassFeatures.FightingStyle(p) ?? "");
        }

        /// <summary>
        /// Lazily yields the ZDOs of living, networked players within r, the calling player
        /// included.
        /// </summary>
        static IEnumerable<ZDO> Near(Player me, float r)
        {
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o.IsDead() || o.m_nview == null || !o.m_nview.IsValid()) continue;
                if (Vector3.Distance(o.transform.position, me.transform.position) > r) continue;
                yield return o.m_nview.GetZDO();
            }
        }

        public static int ProtectionBonus(Player me)
            => Near(me, 3.5f).Select(z => z.GetInt(ZProt, 0)).DefaultIfEmpty(0).Max();

        public static bool CourageNear(Player me)
            => Near(me, 3.5f).Any(z => z.GetBool(ZCourage, false));

        public static bool DevotionNear(Player me)
            => Player.GetAllPlayers().Any(o
               => o != null && o != me && !o.IsDead() && o.m_nview != null && o.m_nview.IsValid()
               && Vector3.Distance(o.transform.position, me.transform.position)
                   <= o.m_nview.GetZDO().GetFloat(ZDevotion, 0f));

        public static bool CountercharmNear(Player me)
            => Near(me, 9f).Any(z => z.GetBool(ZCounter, false));
    }
}
