/*
 * Finds what a level-up newly grants by building the character's feature lines at the old level
 * and at the new level and comparing the two sets. It also announces a tier crossing with a scene
 * card and a journal entry. NewFeatures moves the player's level between both values around two
 * Snapshot calls, then writes the saved bonus back.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // Every level records its newly-arrived abilities, and reaching a new tier
    // announces the new peak to the realm once.
    public static class FefLevelUpGains
    {
        /// <summary>
        /// Counts tier announcements. It is raised before the broadcast, so it still counts when
        /// broadcasting throws.
        /// </summary>
        public static int TierCards;

        public static List<string> NewFeatures(Player p, int fromLevel, int toLevel)
        {
            var gains = new List<string>();
            if (p == null || toLevel <= fromLevel) return gains;
            int bonus = PlayerLevel.Bonus(p);
            try
            {
                // Levels below 1 are raised to 1 for the "before" snapshot. The value read by
                // Bonus above is written back in finally, even if a snapshot throws.
                PlayerLevel.SetLevel(p, Mathf.Max(1, fromLevel));
                var before = Snapshot(p);
                PlayerLevel.SetLevel(p, toLevel);
                // A line counts as gained when its key is new or its text changed, e.g. "3 Rages"
                // becoming "4 Rages" under key "rage". Lines that disappear are not reported.
                foreach (var kv in Snapshot(p))
                    if (!before.TryGetValue(kv.Key, out var b) || b != kv.Value) gains.Add(kv.Value);
            }
            finally { PlayerLevel.SetBonus(p, bonus); }
            return gains;
        }

        private static Dictionary<string, string> Snapshot(Player p)
        {
            var d = new Dictionary<string, string>();
            // Lines are keyed by the text before the first colon, so a later source with the same
            // key overwrites an earlier one.
            foreach (var l in FefPhbGates.SheetLines(p)) d[l.Split(':')[0]] = l;
            foreach (var l in FefClassFeatures20.SheetLines(p)) d[l.Split(':')[0]] = l;
            // All capstone lines share one key, so only the last one survives.
            foreach (var l in FefSubclassCapstones.SheetLines(p)) d["cap"] = l;
            int extra = FefClassFeatures.ExtraAttacks(p);
            if (extra > 0) d["ea"] = "Extra Attack: " + (extra + 1) + " attacks";
            int rage = FifthEd.ResourceMax(p, "Rage");
            if (rage > 0) d["rage"] = rage >= 99 ? "unlimited Rage" : (rage + " Rages");
            int metas = FefClassFeatures.MetamagicKnown(p);
            if (metas > 0) d["mm"] = metas + " Metamagic options";
            int ivs = FefClassFeatures.InvocationsKnown(p);
            if (ivs > 0) d["iv"] = ivs + " Eldritch Invocations";
            if (FefPhbGates.Lvl(p, "Monk") > 0)
                d["ma"] = "Martial Arts d" + FefClassFeatures.MartialArtsDie(p);
            foreach (var res in new[] { "ActionSurge", "Indomitable", "ChannelDivinity", "Ki", "WildShape" })
            {
                int max = FifthEd.ResourceMax(p, res);
                if (max > 0) d[res] = FifthEd.ResourceLabel(res) + " x" + max;
            }
        return d;
        }
    

        public static void OnLevel(Player p, int fromLevel, int toLevel)
        {
            if (p == null || toLevel <= fromLevel) return;
            // Announces only when the tier rises; a level-up inside one tier returns here.
            if (PlayerLevel.Tier(toLevel) <= PlayerLevel.Tier(Mathf.Max(1, fromLevel))) return;
            string name = PlayerLevel.TierName(toLevel);
            TierCards++;
            try { FefSceneCard.Broadcast(name, p.GetPlayerName(), null); } catch { }
            try { FairyJournal.Log(p, "Reached level " + toLevel + ": you are among the " + name + " now."); } catch { }
        }
    }
}
