using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>MP-56: the held castle. One claimed place the party comes back to: it
    /// outlives instances (held flags are per realm key), collects a daily treasury
    /// while you're away (deterministic catch-up on arrival - no host time loop), and
    /// is raided after too long away. All host-written realm flags; nothing per-client.</summary>
    public static class FefStronghold
    {
        public const string Key = "_stronghold";
        public static int TestDay = -1;    // -1 = the host's own clock (tests inject)
        public static int Today => TestDay >= 0 ? TestDay : (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0);

        /// <summary>
        /// An empty value or "0" both mean no stronghold. Callers check for both.
        /// </summary>
        public static string Realm => FefRealmPlus.Get(Key, "realm");     // "" or "0" = none

        /// <summary>
        /// Strictly greater: with RaidDays 5, a raid comes on the sixth day away, not the fifth.
        /// </summary>
        public static bool RaidDue => Today - FefRep.I(FefRealmPlus.Get(Key, "seen")) > FefStrongholdPlus.RaidDays;

        /// <summary>Claim the castle you're standing in. Cleared castles only (MP-19);
        /// one claim replaces another.</summary>
        public static string Claim(Player p)
        {
            if (p == null) return "fef: no character loaded.";
            var inst = FefRealm.InstanceAt(p.transform.position);
            if (inst == null) return "Stand in the castle or keep you want to claim.";
            // Accepts site kind "castle", or an id containing "keep", "castle" or "fort". The id
            // matches are case-sensitive.
            if ((inst.Realm.Site?.Kind ?? "") != "castle" &&
                !(inst.Realm.Site?.Id ?? "").Contains("keep") && !(inst.Realm.Site?.Id ?? "").Contains("castle") && !(inst.Realm.Site?.Id ?? "").Contains("fort"))
                return "Only a castle, keep or fort can be a stronghold.";
            if (!FefRealmPlus.Has(inst.Key, "cleared")) return "Clear it first.";
            if (Realm == inst.Key) return inst.Realm.Name + " is already your stronghold.";
            var today = Today.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A new claim resets day, seen and gold. Any gold in a previously held castle's
            // treasury is lost.
            FefRealmPlus.Send("set|" + Key + "|realm|" + inst.Key);
            FefRealmPlus.Send("set|" + Key + "|day|" + today);
            FefRealmPlus.Send("set|" + Key + "|seen|" + today);
            FefRealmPlus.Send("set|" + Key + "|gold|0");
            FefCampaign.Log("CAMPAIGN", "The party claims " + inst.Realm.Name + " as its stronghold.");
            return inst.Realm.Name + " is yours. Its treasury fills every day (fef stronghold collect) - but don't leave it alone too long.";
        }

        /// <summary>Catch-up settlement (host, on arrival or on demand): the treasury
        /// grows by the days since the last settlement, scaled by the castle's level,
        /// unless raiders came because the party stayed away too long.</summary>
        public static string Settle(string arrivedKey)
        {
            var held = Realm;
            if (string.IsNullOrEmpty(held) || held == "0") return null;
            // A null arrivedKey means settling on demand. That path updates day but leaves seen
            // alone, so settling from afar doesn't delay a raid.
            if (arrivedKey != null && arrivedKey != held) return null;   // visiting an ordinary place
            var day = FefRep.I(FefRealmPlus.Get(Key, "day"));
            var seen = FefRep.I(FefRealmPlus.Get(Key, "seen"));
            var gold = FefRep.I(FefRealmPlus.Get(Key, "gold"));
            var rlm = FefRep.RealmOf(held);
            // An unknown realm is treated as level 1.
            int level = rlm?.Level ?? 1;
            int elapsed = Mathf.Max(0, Today - day);
            string threat;
            // Level 3, 2 days, IncomeMul 1 gives 2 * 10 * 3 = 60 coins.
            int income = Mathf.RoundToInt(elapsed * 10 * level * FefStrongholdPlus.IncomeMul);
            if (Today - seen > FefStrongholdPlus.RaidDays)
            {
                // During a raid the elapsed income is dropped. With walls at level 3 or more, 25
                // stored gold becomes 12. Otherwise the treasury goes to 0.
                gold = FefStrongholdPlus.Level("walls") >= 3 ? gold / 2 : 0;
                // When gold was already 0, the half-taken wording isn't used and the empty message
                // is shown.
                threat = gold > 0 ? "Raiders came while you were away; the walls held and they took only half."
                                  : "Raiders came while you were away. The treasury is empty.";
            }
            else
            {
                gold += income;
                threat = elapsed > 0 ? "The stronghold's treasury grew by " + income + " coins." : null;
            }
            var today = Today.ToString(System.Globalization.CultureInfo.InvariantCulture);
            FefRealmPlus.Send("set|" + Key + "|gold|" + gold.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Moving day forward keeps the same days from being paid twice.
            FefRealmPlus.Send("set|" + Key + "|day|" + today);
            if (arrivedKey != null) FefRealmPlus.Send("set|" + Key + "|seen|" + today);   // the party delivered
            return threat;
        }

        public static string Collect(Player p)
        {
            if (p == null) return "fef: no character loaded.";
            var held = Realm;
            if (string.IsNullOrEmpty(held) || held == "0") return "You have no stronghold (fef stronghold claim, in a cleared castle).";
            var here = FefRealm.InstanceAt(p.transform.position);
            if (here?.Key != held) return "Collect it in person, at the stronghold.";
            // Passing the held key counts as a visit, so collecting also resets the raid timer.
            var note = Settle(held);
            int gold = FefRep.I(FefRealmPlus.Get(Key, "gold"));
            if (gold <= 0) return (note != null ? note + " " : "") + "The treasury is empty.";
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (prefab == null || !p.GetInventory().CanAddItem(prefab, gold))
                return (note != null ? note + " " : "") + "You can't carry the treasury right now.";
            p.GetInventory().AddItem(prefab, gold);
            // Coins are added before the treasury is zeroed. If they can't be carried, the gold
            // stays in the treasury.
            FefRealmPlus.Send("set|" + Key + "|gold|0");
            return (note != null ? note + " " : "") + "You take " + gold + " coins from the treasury.";
        }

        public static string Text()
        {
            var held = Realm;
            if (string.IsNullOrEmpty(held) || held == "0")
                return "You have no stronghold. Clear a castle, keep or fort and use fef stronghold claim there.";
            var seen = FefRep.I(FefRealmPlus.Get(Key, "seen"));
            return "Stronghold: " + FefRealmPlus.RealmName(held) + ". Treasury " + FefRealmPlus.Get(Key, "gold") + " coins (before today's income). "
                + "Last visit " + (Today - seen) + " day(s) ago" + (Today - seen > FefStrongholdPlus.RaidDays - 2 ? " - raiders will come soon" : "") + "."
                + "\n" + FefStrongholdPlus.Text();
        }

        /// <summary>Host, on arrival: a royal siege speaks first and alone; otherwise
        /// settle the treasury and announce the result.</summary>
        public static void OnArrive(FefRealmBuild.Instance inst, Player p)
        {
            if (inst == null || inst.Key != Realm) return;
            // When a siege reply comes back, the treasury is not settled on this arrival, so seen
            // is not moved.
            var srv = FefStrongholdSiege.OnArrive(p, inst.Key);
            if (srv != null)
            {
                ((Character)p).Message(MessageHud.MessageType.Center, FefLoc.L(srv));
                // Errors from the extra arrival hooks are swallowed so they can't stop the arrival
                // message.
                try { FefStrongholdPlus.OnArrive(p); } catch { }
                return;
            }

            var threat = Settle(inst.Key);
            if (threat != null) ((Character)p).Message(MessageHud.MessageType.Center, FefLoc.L(threat));
            try { FefStrongholdPlus.OnArrive(p); } catch { }
        }
    }
}
