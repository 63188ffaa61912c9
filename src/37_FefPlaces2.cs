/*
 * Builds caravan routes over the world's eligible towns and answers where each caravan is on a
 * given day. Make sorts and de-duplicates the town keys, shuffles them with a seeded random
 * generator, deals them round-robin into routes of about four stops, then gives each route a name,
 * a master and a random day offset. Where maps a day onto two days per stop: the even day in town,
 * the odd day on the road to the next stop, wrapping back to the first. Plans caches the routes
 * and rebuilds them only when the eligible key list changes; every lookup, the status text and the
 * cart component read through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    // Caravan routes: the world's towns are shuffled into routes of about four stops each.
    // A caravan spends one day in a town and one day on the road to the next stop.
    public static class FefCaravanRoutes
    {
        public const int Stay = 1;
        public const int Road = 1;

        /// <summary>
        /// Joined list of eligible keys the cached plans were built from; it starts null, so the
        /// first Plans call always builds.
        /// </summary>
        private static string s_sig;
        private static List<Plan> s_plans = new List<Plan>();

        private static readonly string[] Names = { "Amber Road", "Salt Wagon", "Silver Mule", "Red Lantern", "Long Wheel", "Wayfarers'", "Copper Kettle", "Grey Ox" };
        private static readonly string[] Masters = { "Ulfar the Carter", "Hroa Saltbeard", "Ingrid Wainwright", "Bram Coppertongue", "Sigrun Longroad", "Odo the Fat", "Tove Mulehand", "Aldric Ninefingers" };

        public class Plan
        {
            public string Name;
            public string Master;
            /// <summary>
            /// Day shift within the cycle, so routes built together don't reach their first stops
            /// on the same day.
            /// </summary>
            public int Offset;
            public readonly List<string> Stops = new List<string>();
            /// <summary>
            /// Two days per stop, one in town and one on the road: three stops give a six-day
            /// cycle.
            /// </summary>
            public int Cycle { get { return Stops.Count * 2; } }
        }

        public struct State
        {
            public string At;
            public string From;
            public string To;
            public int Stop;
            /// <summary>
            /// Where fills At only on in-town days and fills From and To only on road days, so a
            /// null At means travelling.
            /// </summary>
            public bool OnRoad { get { return At == null; } }
        }

        public static List<Plan> Make(IEnumerable<string> towns, string seed)
        {
            // Ordinal sorting before the shuffle makes the result depend only on the set of towns
            // and the seed, not on the order they arrive in.
            var list = towns.Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            var plans = new List<Plan>();
            if (list.Count < 2) return plans;
            var rng = new System.Random((seed + "/caravans/" + string.Join(",", list)).GetStableHashCode());
            // Fisher-Yates shuffle driven by the seeded generator, so the same towns and seed give
            // the same order.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
            // Rounds up to about four stops a route: 9 towns give 3 routes, and 5 towns give 2
            // routes of 3 and 2 stops.
            int count = Mathf.Max(1, (list.Count + 3) / 4);
            for (int i = 0; i < count; i++) plans.Add(new Plan());
            // Round-robin dealing: route i gets shuffled towns i, i+count, i+2*count and so on.
            for (int i = 0; i < list.Count; i++) plans[i % count].Stops.Add(list[i]);
            // A route needs two stops: a short one joins the one before it.
            for (int i = plans.Count - 1; i > 0; i--)
            {
                if (plans[i].Stops.Count < 2)
                {
                    plans[i - 1].Stops.AddRange(plans[i].Stops);
                    plans.RemoveAt(i);
                }
            }
            // Names and masters share one index, so a route's name and master stay paired; past
            // eight routes both repeat.
            int first = rng.Next(Names.Length);
            for (int i = 0; i < plans.Count; i++)
            {
                plans[i].Name = "the " + Names[(first + i) % Names.Length] + " caravan";
                plans[i].Master = Masters[(first + i) % Masters.Length];
                plans[i].Offset = rng.Next(plans[i].Cycle);
            }
            return plans;
        }

        public static State Where(Plan p, int day)
        {
            int cycle = Mathf.Max(1, p.Cycle);
            // The second modulo keeps t non-negative when day plus offset is negative. With day
            // 10, offset 3 and cycle 6, t is 1: stop 0, on the road from the first stop to the
            // second.
            int t = ((day + p.Offset) % cycle + cycle) % cycle;
            int stop = t / 2;
            var s = new State { Stop = stop };
            if (t % 2 < 1)
                s.At = p.Stops[stop];
            else
            {
                s.From = p.Stops[stop];
                // The last stop's road leads back to the first.
                s.To = p.Stops[(stop + 1) % p.Stops.Count];
            }
            return s;
        }

        public static string NextStop(Plan p, int day)
        {
            var s = Where(p, day);
            // On the road the next stop is the destination; in town it is the stop after this one.
            if (s.At == null) return s.To;
            return p.Stops[(s.Stop + 1) % p.Stops.Count];
        }

        // Rebuilt only when the set of eligible towns changes.
        public static List<Plan> Plans()
        {
            // Keys come in Records order, so a reordering of the same towns also changes the
            // signature and forces a rebuild.
            var keys = FefRealm.Records.Where(x => FefCaravan.Eligible(FefRep.RealmOfCached(x.Key))).Select(x => x.Key).ToList();
            string sig = string.Join(",", keys);
            if (sig != s_sig)
            {
                s_sig = sig;
                // The fixed seed means routes depend only on which towns are eligible.
                s_plans = Make(keys, "fef");
            }
            return s_plans;
        }

        public static string KeyOf(Realm r)
        {
            if (r == null) return null;
            // Tries the live instances by reference first, then falls back to the first record
            // with the same seed.
            foreach (var kv in FefRealm.Instances)
                if (kv.Value != null && ReferenceEquals(kv.Value.Realm, r)) return kv.Key;
            var rec = FefRealm.Records.FirstOrDefault(x => x.Seed == r.Seed);
            return rec == null ? null : rec.Key;
        }

        public static bool OnRoute(string key)
        {
            return Plans().Any(p => p.Stops.Contains(key));
        }

        public static Plan PlanFor(string key)
        {
            return Plans().FirstOrDefault(p => p.Stops.Contains(key));
        }

        public static Plan AtTown(string key, int day)
        {
            // Make de-duplicates towns, so a key sits on at most one route; this returns it only
            // on that route's in-town day.
            return Plans().FirstOrDefault(p => p.Stops.Contains(key) && Where(p, day).At == key);
        }

        public static List<Plan> OnRoadBetween(string a, string b, int day)
        {
            return Plans().Where(p =>
            {
                var s = Where(p, day);
                // Matches either direction, so a caller can pass the two towns in any order.
                return s.OnRoad && ((s.From == a && s.To == b) || (s.From == b && s.To == a));
            }).ToList();
        }

        public static string Text()
        {
            var plans = Plans();
            int today = FefCaravan.Today;
            // No plans means fewer than two eligible towns.
            if (plans.Count == 0)
                return "No caravan routes: a world needs two towns (villages, towns, markets, ports, lived castles or roadside inns) for them. Today "
                    + (FefRealm.Records.Count > 0 ? "a lone town sees a caravan one day in four." : "there are no places at all.");
            var sb = new StringBuilder();
            foreach (var p in plans)
            {
                var s = Where(p, today);
                // Each line ends with "> ..." because a route loops back to its start.
                sb.Append(Cap(p.Name)).Append(" (").Append(p.Master).Append("): ")
                  .Append(string.Join(" > ", p.Stops.Select(x => FefRealmPlus.RealmName(x)))).Append(" > ...\n  today ");
                if (s.At != null)
                    sb.Append("in ").Append(FefRealmPlus.RealmName(s.At)).Append(", leaving for ")
                      .Append(FefRealmPlus.RealmName(NextStop(p, today))).Append(" tomorrow.");
                else
                    sb.Append("on the road from ").Append(FefRealmPlus.RealmName(s.From)).Append(" to ")
                      .Append(FefRealmPlus.RealmName(s.To)).Append('.');
                sb.Append('\n');
            }
            var job = FefV170Trade.Escort(Player.m_localPlayer);
            if (job != null)
                sb.Append("You ride guard for ").Append(job.Caravan).Append(" to ")
                  .Append(FefRealmPlus.RealmName(job.Dest)).Append(" - travel there to see it through.");
            // TrimEnd drops the newline left after the last route.
            return sb.ToString().TrimEnd();
        }

        public static string Cap(string s)
        {
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }

    // The caravan's cart in town: shows where it heads next and signs you on as a guard.
    public class FefCaravanCart : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;

        /// <summary>
        /// Looked up again on every access; it is null when no routed caravan is in this town
        /// today.
        /// </summary>
        private FefCaravanRoutes.Plan Plan { get { return FefCaravanRoutes.AtTown(Key, FefCaravan.Today); } }

        public string GetHoverText()
        {
            var plan = Plan;
            if (plan == null)
                return FefLoc.L("<color=#ffcc66>A merchant caravan is in town today: prices here are 10% lower.</color>");
            string next = FefRealmPlus.RealmName(FefCaravanRoutes.NextStop(plan, FefCaravan.Today));
            var job = FefV170Trade.Escort(Player.m_localPlayer);
            // Offers to sign on if the player has no escort job, to step down if the job is with
            // this caravan, and otherwise says which caravan already holds it.
            string action = job == null
                ? "[<color=yellow><b>$KEY_Use</b></color>] Sign on as a guard for the road to " + next
                : job.Caravan == plan.Name
                    ? "You ride guard for them to " + FefRealmPlus.RealmName(job.Dest) + ".\n[<color=yellow><b>$KEY_Use</b></color>] Step down from the job"
                    : "You're already riding guard for " + job.Caravan + ".";
            return FefLoc.L(FefRealmNpc.Loc("<color=#ffcc66>" + FefCaravanRoutes.Cap(plan.Name) + "</color> - in town today (10% off), " + next + " next.\n" + action));
        }

        public string GetHoverName() { return FefLoc.L("Caravan"); }

        public float GetHoverOffset() { return 1.5f; }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var p = user as Player;
            // Held presses and anyone but the local player are ignored.
            if (hold || p == null || p != Player.m_localPlayer) return false;
            var plan = Plan;
            if (plan == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("The caravan is packing up - it doesn't need guards today."));
                return true;
            }
            // SignOn returns the text to show, whether it signs the player on or lets them step
            // down.
            p.Message(MessageHud.MessageType.Center, FefLoc.L(FefV170Trade.SignOn(p, plan, Key)));
            return true;
        }
    }
}
