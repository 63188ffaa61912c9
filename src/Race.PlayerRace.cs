/*
 * Stores a player's race in the player's m_customData and lets other peers see it through the
 * player's ZDO. Set writes the race name, snapshots the original skin and hair colors the first
 * time a player becomes a Fairy, then calls Mirror, which puts a 1/0 Fairy flag on the owner's
 * ZDO. Get reads custom data for the owner; for anyone else it prefers the race string under
 * FairyRaceLooks.ZdoRaceKey and falls back to that flag.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace FairyRace
{
    public static class Race
    {
        public const string Key = "fairyrace.race";
        public const string Fairy = "Fairy";

        private const string OrigSkinKey = "fairyrace.origskin";
        private const string OrigHairKey = "fairyrace.orighair";

        public static readonly Vector3 DefaultSkinColor = new Vector3(0.61f, 0.47f, 0.37f);
        public static readonly Vector3 DefaultHairColor = new Vector3(0.25f, 0.15f, 0.1f);

        /// <summary>
        /// A Fairy flies without any lookup; any other race flies only when RaceDefs returns a
        /// definition for its name with CanFly set.
        /// </summary>
        public static bool CanFlyRace(Player player)
        {
            if (IsFairy(player)) return true;
            RaceDef def = RaceDefs.Get(Get(player));
            return def != null && def.CanFly;
        }

        // The owner reads its own custom data; everyone else reads the player's ZDO.
        public static string Get(Player player)
        {
            if (player == null) return null;
            if (player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner())
            {
                return player.m_customData != null && player.m_customData.TryGetValue(Key, out string v) ? v : null;
            }
            ZDO zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
            if (zdo == null) return null;
            // A race string on the ZDO wins. The int flag can only report Fairy, so without the
            // string a non-Fairy race reads as null on other peers.
            string dataPath = zdo.GetString(FairyRaceLooks.ZdoRaceKey, "");
            if (!string.IsNullOrEmpty(dataPath))
            {
                return dataPath;
            }
            if (zdo.GetInt(ZdoKey, 0) == 1) return Fairy;
            return null;
        }

        public static bool IsFairy(Player player)
        {
            return Get(player) == Fairy;
        }

        // Sets the race (null clears it) and snapshots the original colors on first becoming a Fairy.
        public static void Set(Player player, string race)
        {
            if (player == null) return;
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            // Read before the race changes, so the snapshot happens only on the change into Fairy.
            // The ContainsKey check keeps the first snapshot even if the player leaves and later
            // rejoins the race.
            bool wasFairy = IsFairy(player);
            if (race == Fairy && !wasFairy && !player.m_customData.ContainsKey(OrigSkinKey))
            {
                player.m_customData[OrigSkinKey] = VecToStr(player.m_skinColor);
                player.m_customData[OrigHairKey] = VecToStr(player.m_hairColor);
            }
            if (race == null) player.m_customData.Remove(Key);
            else player.m_customData[Key] = race;
            Mirror(player);
        }

        // Copies the Fairy marker onto the owner's ZDO so other peers can read it.
        public static void Mirror(Player player)
        {
            ZNetView nview = player.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Writes 1 or 0, so the ZDO learns only whether the player is a Fairy, not which other
            // race is set.
            nview.GetZDO().Set(ZdoKey, IsFairy(player) ? 1 : 0);
        }

        static string VecToStr(Vector3 v)
        {
            // The R format keeps enough digits for each float to parse back unchanged; for example
            // (0.61, 0.47, 0.37) becomes 0.61|0.47|0.37 in a culture that uses a dot.
            return string.Format("{0:R}|{1:R}|{2:R}", v.x, v.y, v.z);
        }

        public static Vector3 GetOriginalSkinColor(Player player)
        {
            return player != null && player.m_customData != null && player.m_customData.TryGetValue(OrigSkinKey, out string s) ? StrToVec(s, DefaultSkinColor) : DefaultSkinColor;
        }

        public static Vector3 GetOriginalHairColor(Player player)
        {
            return player != null && player.m_customData != null && player.m_customData.TryGetValue(OrigHairKey, out string s) ? StrToVec(s, DefaultHairColor) : DefaultHairColor;
        }

        static Vector3 StrToVec(string s, Vector3 fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            string[] parts = s.Split('|');
            // Anything but exactly three parseable parts, such as "1|2", returns the fallback
            // instead of throwing.
            return parts.Length == 3 && float.TryParse(parts[0], out float x) && float.TryParse(parts[1], out float y) && float.TryParse(parts[2], out float z) ? new Vector3(x, y, z) : fallback;
        }

        /// <summary>
        /// A stable hash of the same text as Key, used as the int ZDO key by Mirror and Get.
        /// </summary>
        private static readonly int ZdoKey = "fairyrace.race".GetStableHashCode();
    }
}
