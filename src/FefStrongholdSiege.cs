using System.Globalization;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The stronghold under siege: when a raid is due on arrival, a defense
    /// battle starts; winning it adds the raiders' war chest to the
    /// stronghold's gold.
    /// </summary>
    public static class FefStrongholdSiege
    {
        public const string Flag = "siege";

        public static bool Pending => FefRealmPlus.Get("_stronghold", Flag) == "1";

        /// <summary>Call on arrival: when a raid is due, start the stronghold defense.</summary>
        public static string OnArrive(Player p, string key)
        {
            // A siege flag left set without a running defense is stale:
            // clear it and mark the raid as due again.
            if (Pending && !FefSiege.Running)
            {
                FefRealmPlus.Send("set|_stronghold|siege|0");
                // A far-past seen day makes the raid due again on a later arrival.
                FefRealmPlus.Send("set|_stronghold|seen|-999");
                return null;
            }
            if (Pending || !FefStronghold.RaidDue) return null;
            string day = FefStronghold.Today.ToString(CultureInfo.InvariantCulture);
            FefRealmPlus.Send("set|_stronghold|seen|" + day);
            FefRealmPlus.Send("set|_stronghold|day|" + day);
            return Begin(p, FefRep.RealmOf(key)?.Level ?? 1);
        }

        /// <summary>Start the stronghold defense (also for admin test runs).</summary>
        public static string Begin(Player p, int lvl)
        {
            FefRealmPlus.Send("set|_stronghold|siege|1");
            // Two waves plus one for every 5 levels, capped at 6; level 12 gives 4 waves.
            int waves = Mathf.Clamp(2 + lvl / 5, 2, 6);
            string diff = lvl >= 13 ? "hard" : lvl >= 6 ? "medium" : "easy";
            FefSiege.Start(p, waves, diff);
            // Only hard sieges add an invasion; if it fails to start, the siege still runs.
            if (lvl >= 13) { try { FefDmWorld.StartInvasion(p.transform.position); } catch { } }
            FefCampaign.Log("CAMPAIGN", "Raiders besiege the stronghold.");
            return "Raiders are at the gates! Hold the stronghold (" + waves
                + " waves) and the treasury is safe.";
        }

        /// <summary>Call when a defense battle is won: pays the bounty if the stronghold was under siege.</summary>
        public static string Won()
        {
            // Only pays when the siege flag is set, so winning some other defense pays no bounty.
            if (!Pending) return null;
            FefRealmPlus.Send("set|_stronghold|siege|0");
            int coin = FefRep.I(FefRealmPlus.Get("_stronghold", "gold"));
            // 25 coins per realm level, with the level counted as at least 1; level 4 pays 100.
            int bounty = 25 * Mathf.Max(1, FefRep.RealmOf(FefStronghold.Realm)?.Level ?? 1);
            FefRealmPlus.Send("set|_stronghold|gold|" + (coin + bounty));
            FefCampaign.Log("CAMPAIGN", "The siege of the stronghold is lifted.");
            return "The siege is lifted! The raiders' war chest (" + bounty + " coins) goes to the treasury.";
        }
    }
}
