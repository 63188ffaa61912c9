using System;
using System.Linq;
using BepInEx.Configuration;

namespace FairyRace
{
    /// <summary>The dark shifts: in a realm whose hour is night, half of the wandering-monster rolls bring one of the
    /// biome's night creatures instead of the rolled row, never tougher than that row.</summary>
    public static class FefRealmNight
    {
        public static ConfigEntry<bool> Enabled;
        /// <summary>Pins the night roll for tests: 0 always brings a night creature, 0.99 keeps the row; below 0
        /// the roll is random.</summary>
        public static float TestRoll = -1f;

        private static readonly string[] Omens =
        {
            "The dark thickens between the houses, and something moves in it.",
            "Every dog in the place starts howling at once, then stops.",
            "A cold wind puts out the nearest torch. Eyes shine at the edge of the light.",
            "Something large steps softly out there, where the moonlight doesn't reach.",
            "The crickets fall silent. Whatever hunts at night has come.",
        };

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 Realm Forge", "NightCreatures", true,
                FairyRacePlugin.AdminOnly("At night, half of the wandering monsters in Realm Forge places are the biome's night creatures."));
        }

        /// <summary>Counts as on before Init has bound the config.</summary>
        public static bool On => Enabled == null || Enabled.Value;

        public static bool IsNight(Realm r)
        {
            return r != null && r.Time != null && r.Time.Night;
        }

        /// <summary>The night group that replaces the row, or null when the row stays: by day, with the feature
        /// off, when the biome has no night creatures, or on half of the rolls.</summary>
        public static REnc NightRow(Realm r, REnc row)
        {
            if (!On || row == null || !IsNight(r) || r.Biome == null || r.Biome.Night.Count == 0) return null;
            double roll = TestRoll >= 0f ? TestRoll : UnityEngine.Random.value;
            if (roll >= 0.5) return null;
            // The swimmers come only where there is sea.
            var fit = r.Biome.Night.Where(c => r.AnchorMode == "edge" || !FefRealmGen.SeaCreature(c.Id)).ToList();
            if (fit.Count == 0) return null;
            double cap = Math.Max(row.Cr, fit.Min(c => c.Cr));
            var under = fit.Where(c => c.Cr <= cap).ToList();
            RCreature pick = under[UnityEngine.Random.Range(0, under.Count)];
            // About the same XP as the row it replaces, one to eight of them; a swimmer comes alone.
            int xp = FefRealmGen.Xp(row.Cr) * Math.Max(1, row.Count);
            int count = FefRealmGen.SeaCreature(pick.Id) ? 1 : Math.Max(1, Math.Min(8, (int)Math.Round(xp / (double)FefRealmGen.Xp(pick.Cr))));
            return new REnc { Creature = pick.Name, Id = pick.Id, Cr = pick.Cr, Count = count };
        }

        /// <summary>What the players in the place are told when the night brings its creatures.</summary>
        public static string Omen()
        {
            return Omens[UnityEngine.Random.Range(0, Omens.Length)];
        }
    }
}
