/*
 * Runs the caravan trade features: special vendors whose shop stock is replaced, guard jobs saved
 * per player as a pipe-joined string, and bandit ambushes at a caravan's destination. SignOn
 * writes the job, and the Travel postfix calls OnJourney, which arms a pending ambush when the
 * player heads for the job's destination. Tick, run per frame, then asks the host for an ambush
 * once the player has stood there for a few seconds. The host spawns creatures in ServerAmbush,
 * polls their health in ServerTick, and reports the result through pay, fail or msg messages that
 * OnClient handles. Static fields carry the pending ride, the last realm stood in and the running
 * ambushes between these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v1.7.0 - Caravan Trade: night markets, routes you can ride, roadside camps and a season at the forge.
    ///
    /// Special shops are make-shift per-NPC shops whose wares come from <see cref="FefShop.Pool"/> one tier up;
    /// escorting hooks <see cref="FefJourney"/>; ambushes are spawned by the host with the existing
    /// <see cref="FefDm"/> helpers.
    /// </summary>
    public static class FefV170Trade
    {
        /// <summary>
        /// Running tallies that the methods below only increment; nothing shown here resets them.
        /// </summary>
        public static int Escorts;
        public static int Ambushes;
        public static int Paid;
        public static int Lost;
        public static int Meetings;

        // ----- traders: caravan / night market -------------------------------------------------

        /// <summary>Build a one-vendor making-shift shop at a point the caller worked out (player stance, square
        /// rules, etc). Returns null when there is no prefab to wear.</summary>
        public static FefRealmNpc MakeVendor(FefRealmBuild.Instance inst, Transform parent, string kind, string name,
            string role, Vector3 pos, Quaternion rot, int index)
        {
            Realm realm = inst.Realm;
            // The trait line is picked by kind: "night" gets one text and every other kind gets
            // the caravan text.
            RNpc npc = new RNpc { Name = name, Race = "Human", Role = role, Trait = kind == "night" ? "keeps one eye on the street" : "talks of every road between here and the sea", Want = "", Secret = "", At = "" };

            GameObject go = null;
            if (FefTownsfolk.On)
            {
                // The look key joins kind, index and name, so the same vendor slot in a realm with
                // the same seed gets the same look each time.
                FolkLook look = FefTownsfolk.LookFor(name, "Human", role, realm.Culture, realm.Seed, kind + "|" + index + "|" + name, false, FefHire.Tier());
                npc.Look = look;
                go = FefTownsfolk.Make(look, pos, rot, parent, false);
            }
            // This fallback is used when townsfolk are off or Make gave nothing. If the template
            // is also missing, null is returned before any component is added.
            if (go == null)
            {
                RealmTpl t = FefRealmBuild.Tpl("Haldor", "Hildir");
                if (t == null) return null;
                go = FefRealmBuild.PlacePivot(t, pos, rot, Vector3.one * 0.95f, parent);
            }
            go.name = "npc_" + name;
            CapsuleCollider col = go.AddComponent<CapsuleCollider>();
            // The center is turned into the object's local space, so the 1.9 m capsule rises from
            // the feet at pos, with its middle 0.95 m up.
            col.height = 1.9f; col.radius = 0.45f; col.center = go.transform.InverseTransformPoint(pos + Vector3.up * 0.95f);
            go.layer = LayerMask.NameToLayer("character_net");
            // This marker is what the Stock patch looks for when it swaps a normal shop's wares
            // for SpecialStock.
            go.AddComponent<FefSpecialVendor>().Kind = kind;

            FefRealmNpc guide = go.AddComponent<FefRealmNpc>();
            guide.Npc = npc; guide.Realm = realm; guide.Index = index; guide.Keeper = false;
            return guide;
        }

        /// <summary>The shop's stock for a special vendor: caravan goods up to the highest tier the caravan's
        /// routes reach, or an opportunist pack that is a tier up, marked up, with a luxury.</summary>
        public static List<FefShop.Ware> SpecialStock(FefSpecialVendor v, FefRealmNpc npc, int tier)
        {
            // The seed joins realm seed, kind, index and FefRealmPlus.Day, so a vendor's stock
            // stays the same all day and reshuffles on the next day.
            System.Random rng = new System.Random((npc.Realm.Seed + "/" + v.Kind + "/" + npc.Index + "/" + FefRealmPlus.Day).GetStableHashCode());
            if (v.Kind == "caravan")
            {
                // top starts at the caller's tier and rises to the highest tier among the plan's
                // stops that have a record. Stops with no record are skipped.
                FefCaravanRoutes.Plan plan = FefCaravanRoutes.PlanFor(FefCaravanRoutes.KeyOf(npc.Realm));
                int top = tier;
                if (plan != null)
                    foreach (string k in plan.Stops)
                    {
                        RealmRecord rec = FefRealm.Records.FirstOrDefault(x => x.Key == k);
                        if (rec != null) top = Mathf.Max(top, FefRealmPlus.TierOf(rec.Level));
                    }
                // The pool is capped at tier 6. Wares at tier top-1 or higher sort first, with
                // random order inside each group, and nine are kept. For example, with top 4, the
                // tier 3 and 4 goods come before the rest.
                return FefShop.Pool(Mathf.Min(6, top)).OrderByDescending(w => w.Tier >= top - 1 ? 1 : 0).ThenBy(_ => rng.Next()).Take(9).ToList();
            }
            // The opportunist pack goes one tier up but never past 6. At tier 6 the filter below
            // therefore keeps only tier 6 goods.
            int up = Mathf.Min(6, tier + 1);
            // Up to six wares of the two tiers, highest first, are kept as fresh copies priced at
            // 1.25x, rounded. A price of 80 becomes 100.
            List<FefShop.Ware> list = FefShop.Pool(up).Where(w => w.Tier == up || w.Tier == tier).OrderByDescending(w => w.Tier).ThenBy(_ => rng.Next()).Take(6)
                .Select(w => new FefShop.Ware { Prefab = w.Prefab, Tier = w.Tier, Kind = w.Kind, Ammo = w.Ammo, Qty = w.Qty, Price = Mathf.RoundToInt(w.Price * 1.25f) }).ToList();
            // The luxury names are shuffled with the same seeded rng. Only the first one that
            // ObjectDB knows is added, so the pack has at most one luxury and none when ObjectDB
            // is missing. BeltStrength costs 400+60*up (up 3 gives 580); the others cost 40+15*up
            // (up 3 gives 85).
            foreach (string p in new[] { "MeadTasty", "BeltStrength", "Ruby", "AmberPearl", "MeadBzerker" }.OrderBy(_ => rng.Next()))
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(p) != null)
                {
                    list.Add(new FefShop.Ware { Prefab = p, Tier = up, Kind = "t", Qty = 1, Price = p == "BeltStrength" ? 400 + 60 * up : 40 + 15 * up });
                    break;
                }
            return list;
        }

        // ----- escort jobs ---------------------------------------------------------------------

        public const string EscortKey = "fef_escort";
        /// <summary>
        /// Parsed from the saved value "caravan|from|dest|day". SignOn writes the fields in that
        /// same order.
        /// </summary>
        public class EscortJob { public string Caravan; public string From, Dest; public int Day; }

        /// <summary>The ride you've signed on for (null when none, or when it has gone stale).</summary>
        public static EscortJob Escort(Player p)
        {
            // A missing player or an empty value means no job. Fewer than four fields also gives
            // null.
            string v = p != null ? CD.Get(p, EscortKey, "") : "";
            if (string.IsNullOrEmpty(v)) return null;
            string[] f = v.Split('|');
            if (f.Length < 4) return null;
            EscortJob j = new EscortJob { Caravan = f[0], From = f[1], Dest = f[2], Day = RQuest.I(f[3]) };
            // A job signed on day 10 is returned through day 12 and is null from day 13. The
            // stored string itself stays as it is.
            return FefRealmPlus.Day - j.Day <= 2 ? j : null;
        }

        /// <summary>A guard post talk: sign on to ride the caravan's next leg, or step down.</summary>
        public static string SignOn(Player p, FefCaravanRoutes.Plan plan, string here)
        {
            // Talking to the post of the caravan you already guard steps you down. A job with
            // another caravan blocks signing on.
            EscortJob cur = Escort(p);
            if (cur != null && cur.Caravan == plan.Name) return Quit(p, "You step down from guarding " + plan.Name + ".");
            if (cur != null) return "You already ride guard for " + cur.Caravan + " (fef caravan quit).";
            // The destination is the plan's next stop for today. The ride only counts if the
            // player then travels to exactly this key.
            string next = FefCaravanRoutes.NextStop(plan, FefCaravan.Today);
            CD.Set(p, EscortKey, FefV170World.Esc(plan.Name) + "|" + here + "|" + next + "|" + FefRealmPlus.Day.ToString(CultureInfo.InvariantCulture));
            // Clears any ambush still armed from an earlier ride, so it cannot fire for the new
            // job.
            s_pending = null;
            Escorts++;
            string line = plan.Master + ": \"Glad of the company. We make for " + FefRealmPlus.RealmName(next) + " - travel there and we roll with you. Keep your blade loose; that road's been bad.\"";
            // Journal errors are swallowed so that signing on still returns the master's line.
            try { FairyJournal.Log(p, "Signed on as a guard with " + plan.Name + " for the road to " + FefRealmPlus.RealmName(next) + "."); } catch { }
            return line;
        }

        /// <summary>
        /// Clears the saved job and any armed ambush. The given line is returned only when a live
        /// job existed.
        /// </summary>
        public static string Quit(Player p, string line)
        {
            if (p == null) return "No character loaded.";
            if (Escort(p) == null) return "You aren't riding guard for any caravan.";
            CD.Set(p, EscortKey, "");
            s_pending = null;
            return line;
        }

        /// <summary>A travel happened this frame (any kind). The escortee rides with their caravan; caravans
        /// passed on the road share their news.</summary>
        public static string OnJourney(Player p, string to)
        {
            List<string> lines = new List<string>();
            int today = FefCaravan.Today;
            // The starting realm is whatever Tick last recorded. Until Tick has seen the player
            // inside a place it is null, and no road meetings are checked.
            string from = s_lastRealm;
            EscortJob esc = Escort(p);

            // Travelling to the job's destination arms the ambush timer. Any other trip leaves the
            // caravan behind, and the job is cleared further down.
            if (esc != null && esc.Dest == to)
            {
                s_pending = new Pending { Dest = to, Caravan = esc.Caravan, Since = Time.time };
                lines.Add("You ride with " + esc.Caravan + ". The wagons creak; the drivers watch the treeline.");
            }
            else if (esc != null) lines.Add("You leave " + esc.Caravan + " to make its own way.");

            // Each caravan on the road between the two places today, other than your own, adds a
            // meeting line, calls Cheer and counts a meeting.
            if (from != null)
                foreach (FefCaravanRoutes.Plan plan in FefCaravanRoutes.OnRoadBetween(from, to, today))
                    if (esc == null || plan.Name != esc.Caravan)
                    {
                        string dest = FefRealmPlus.RealmName(FefCaravanRoutes.Where(plan, today).To);
                        lines.Add("On the road you pass " + plan.Name + ", bound for " + dest + "; " + plan.Master + " shares news and a pull from a wineskin.");
                        FefV135World.Cheer(p, null);
                        Meetings++;
                    }
            // The job is cleared only after the meeting loop, because that loop still needs
            // esc.Caravan to skip your own caravan.
            if (esc != null && esc.Dest != to) CD.Set(p, EscortKey, "");
            // LastRoad is set on every call and becomes an empty string when nothing happened.
            LastRoad = string.Join(" ", lines);
            return lines.Count == 0 ? null : LastRoad;
        }

        private class Pending { public string Dest, Caravan; public float Since; }
        private static Pending s_pending;
        private static string s_lastRealm;

        // ----- roadside ambushes ---------------------------------------------------------------

        /// <summary>Once an escort has arrived in the caravan's destination and stood there a few seconds,
        /// the host is asked to send bandits for the wagons.</summary>
        public static void Tick(Player p)
        {
            // The realm is recorded only while not teleporting, so during a trip s_lastRealm still
            // holds the place that was left, which OnJourney reads as the starting point.
            FefRealmBuild.Instance inst = FefRealm.InstanceAt(p.transform.position);
            if (inst != null && !p.IsTeleporting()) s_lastRealm = inst.Key;
            Pending pen = s_pending;
            if (pen == null) return;
            // After 180 seconds an armed ambush is dropped and never requested.
            if (Time.time - pen.Since > 180f) { s_pending = null; return; }
            // The player must be inside the destination, not teleporting, and at least 4 s past
            // arming. If armed at t=100, the request goes out between t=104 and t=280.
            if (inst == null || inst.Key != pen.Dest || p.IsTeleporting() || Time.time - pen.Since < 4f) return;
            // Cleared before sending, so each arming makes one request at most.
            s_pending = null;
            Vector3 at = p.transform.position;
            // The field order is ambush, kind, realm key, x, y, z, caravan, player. OnServer reads
            // f[1] to f[7] in this order.
            FefV170World.ToServer("ambush|caravan|" + pen.Dest + "|" + F(at.x) + "|" + F(at.y) + "|" + F(at.z) + "|" + FefV170World.Esc(pen.Caravan) + "|" + FefV170World.Esc(p.GetPlayerName()));
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot, so the numbers survive the pipe split
        /// on any locale. P returns 0 for text it cannot parse.
        /// </summary>
        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        private static float P(string s) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0; }

        /// <summary>
        /// Until is the deadline for the fight, Coins is the reward, and Ids are the spawned
        /// creatures that ServerTick watches.
        /// </summary>
        private class Ambush { public string Kind; public string Tag; public string Realm; public string Who; public long Peer; public float Until; public int Coins; public readonly List<ZDOID> Ids = new List<ZDOID>(); }
        private static readonly List<Ambush> s_ambush = new List<Ambush>();
        /// <summary>
        /// A regex alternation that is tested as a substring match against the lowercased creature
        /// name and id.
        /// </summary>
        private static readonly string Bandits = "bandit|brigand|thug|raider|outlaw|cultist|goblin|orc|gnoll|kobold|hobgoblin|bugbear|highway";
        public static string LastAmbush = "";
        public static string LastPay = "";
        public static string LastRoad = "";

        public static void OnServer(long sender, string[] f)
        {
            if (f.Length == 0) return;
            // Messages with fewer than eight fields, or any other first field, are ignored.
            if (f[0] == "ambush" && f.Length >= 8)
                ServerAmbush(sender, f[1], f[2], new Vector3(P(f[3]), P(f[4]), P(f[5])), f[6], f[7]);
        }

        private static void ServerAmbush(long peer, string kind, string key, Vector3 near, string tag, string who)
        {
            // A second request for the same realm and caravan is dropped while the first ambush is
            // still tracked.
            if (s_ambush.Any(x => x.Realm == key && x.Tag == tag)) return;
            RealmRecord rec = FefRealm.Records.FirstOrDefault(x => x.Key == key);
            Realm r = rec != null ? FefRep.RealmOfCached(key) : null;
            // Uses the loaded instance, or builds one from the cached realm. There is none when no
            // record exists for the key.
            FefRealmBuild.Instance inst = rec == null ? null : FefRealm.Find(key) ?? (r != null ? FefRealmBuild.MakeInstance(key, r, rec.Slot) : null);
            if (r == null && inst != null) r = inst.Realm;
            int tier = rec != null ? FefRealmPlus.TierOf(rec.Level) : 1;
            // The window is 480 s. Coins are round(25*tier^1.3+15): tier 1 gives 40, tier 2 gives
            // 77 and tier 3 gives 119. Tier is 1 when there is no record.
            Ambush a = new Ambush { Kind = kind, Tag = tag, Realm = key, Who = who, Peer = peer, Until = Time.time + 480f, Coins = Mathf.RoundToInt(25f * Mathf.Pow(tier, 1.3f) + 15f) };

            // Counts players inside the place, checked with a 1.15 scale, with a minimum of 1.
            int near1 = Mathf.Max(1, FefV170World.PlayerPositions().Count(p => inst != null && inst.Contains(p, 1.15f)));
            // A caravan ambush uses one more than the player count, kept between 2 and 5, so one
            // player gets 2 and four or more get 5. A camp gets 2 and anything else gets 1.
            int n = kind == "caravan" ? Mathf.Clamp(1 + near1, 2, 5) : (kind == "camp" ? 2 : 1);
            // No prefab is picked without both an instance and a realm, or when combat is active
            // and a fight is already going at the spot.
            GameObject prefab = inst != null && r != null && (!FefCombat.Active || !FefCombat.InFight(near)) ? Pick(r, kind) : null;
            if (prefab != null)
            {
                for (int i = 0; i < n; i++)
                {
                    Vector3 at = Vector3.zero; bool got = false;
                    // Up to 16 random points are tried on a ring around the player, 14-22 m out
                    // for a caravan and 6-10 m otherwise. Points beyond 90% of the place's radius
                    // or over water are rejected, and accepted points are set 0.5 m above the
                    // ground.
                    for (int t = 0; t < 16 && !got; t++)
                    {
                        float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                        float dist = kind == "caravan" ? UnityEngine.Random.Range(14f, 22f) : UnityEngine.Random.Range(6f, 10f);
                        Vector3 g = near + new Vector3(Mathf.Cos(ang) * dist, 0, Mathf.Sin(ang) * dist);
                        Vector3 rel = g - inst.Anchor;
                        if (new Vector2(rel.x, rel.z).magnitude > inst.Radius * 0.9f || r.Layout.IsWater(rel.x, rel.z)) continue;
                        g.y = inst.Anchor.y + inst.Ground(rel.x, rel.z) + 0.5f;
                        at = g; got = true;
                    }
                    // If no point was found, that creature is skipped, so fewer than n may spawn.
                    if (!got) continue;
                    // Each creature is turned horizontally to face the player's spot. The ring
                    // distance is at least 6 m, so the direction is never zero.
                    GameObject go = FefDm.SpawnOne(prefab, at, Quaternion.LookRotation(new Vector3(near.x - at.x, 0, near.z - at.z).normalized), 1);
                    ZNetView zn = go != null ? go.GetComponent<ZNetView>() : null;
                    // Only creatures with a valid network view are tracked, and ServerTick counts
                    // only these.
                    if (zn != null && zn.IsValid()) a.Ids.Add(zn.GetZDO().m_uid);
                }
            }
            Ambushes++;
            string where = FefRealmPlus.RealmName(key);
            // When nothing spawned, a caravan is paid at once as if the road was quiet, and other
            // kinds get a message. The Ambushes tally has already counted it either way.
            if (a.Ids.Count == 0)
            {
                LastAmbush = where + ": " + kind + " - nothing came.";
                if (kind == "caravan") Pay(a, "The road was quiet - " + tag + " rolls in untroubled.");
                else FefV170World.ToClient(peer, "msg|" + FefV170World.Esc("Nothing comes. Whoever was here is long gone."));
                return;
            }
            s_ambush.Add(a);
            LastAmbush = where + ": " + kind + ", " + a.Ids.Count + " x " + prefab.name;
            FefCampaign.Log("DM", (kind == "caravan" ? "Bandits fall on " + tag : "The " + kind + "'s owners come for " + who) + " at " + where + " (" + a.Ids.Count + " x " + prefab.name + ").");
            string head = kind == "caravan" ? "Ambush! Bandits break from cover and fall on the wagons of " + tag + "!" :
                (kind == "camp" ? "The camp's owners are back - and they've seen you!" : "Something crawls out of the dark!");
            FefV170World.ToClient(peer, "msg|" + FefV170World.Esc(head));
        }

        private static GameObject Pick(Realm r, string kind)
        {
            // Only encounters that are not social, not deadly and have a count above zero are
            // kept.
            List<REnc> pool = (r != null ? r.Encounters : null) ?? new List<REnc>();
            pool = pool.Where(e => !e.Social && e.Count > 0 && !e.Deadly).ToList();
            if (kind == "caravan")
            {
                // A caravan prefers bandit-like encounters but falls back to the whole pool when
                // none match.
                List<REnc> robbers = pool.Where(e => System.Text.RegularExpressions.Regex.IsMatch((e.Creature + " " + e.Id).ToLowerInvariant(), Bandits)).ToList();
                if (robbers.Count > 0) pool = robbers;
            }
            // Tries encounters in random order, resolving each by Id and then by Creature. The
            // first one that resolves wins.
            foreach (REnc e in pool.OrderBy(_ => UnityEngine.Random.value))
            {
                GameObject g = FefDm.CreaturePrefab(e.Id) ?? FefDm.CreaturePrefab(e.Creature);
                if (g != null) return g;
            }
            // A fixed fallback list looked up in ZNetScene. The result is null when none of these
            // exist either.
            foreach (string id in new[] { "Greyling", "Skeleton", "Greydwarf" })
            {
                GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(id) : null;
                if (g != null) return g;
            }
            return null;
        }

        // the host does not wait for a client to look: it watches its own ambush patrols and pays the roll
        public static void ServerTick(float dt)
        {
            // Runs only on the server while ambushes exist. s_tick throttles the work to one pass
            // every 2 s.
            if (s_ambush.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            s_tick -= dt;
            if (s_tick > 0) return;
            s_tick = 2f;
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = s_ambush.Count - 1; i >= 0; i--)
            {
                Ambush a = s_ambush[i];
                // An id is dropped when its ZDO is gone or its health is at or below 0. A missing
                // health value reads as 1, which counts as alive.
                a.Ids.RemoveAll(id => { ZDO z = ZDOMan.instance.GetZDO(id); return z == null || z.GetFloat(ZDOVars.s_health, 1f) <= 0; });
                // Once every creature is down, a caravan is paid and other kinds get a closing
                // message.
                if (a.Ids.Count == 0)
                {
                    s_ambush.RemoveAt(i);
                    if (a.Kind == "caravan") Pay(a, null);
                    else FefV170World.ToClient(a.Peer, "msg|" + FefV170World.Esc(a.Kind == "camp" ? "The last of them falls. The camp is yours to search." : "It's quiet in the dark again."));
                }
                else if (Time.time > a.Until)
                {
                    // Past the deadline the entry is dropped. A caravan counts as lost and its
                    // guard gets a fail message; other kinds end without a message.
                    s_ambush.RemoveAt(i);
                    if (a.Kind == "caravan") { Lost++; FefV170World.ToClient(a.Peer, "fail|" + FefV170World.Esc("The bandits make off with a wagon of " + a.Tag + ". No pay for this road.")); }
                }
            }
        }
        private static float s_tick;

        /// <summary>
        /// Looks up the caravan master by the ambush tag and sends "pay|coins|text" to the guard
        /// who asked. OnClient reads the coins from field 1.
        /// </summary>
        private static void Pay(Ambush a, string head)
        {
            Paid++;
            FefCaravanRoutes.Plan plan = FefCaravanRoutes.Plans().FirstOrDefault(p => p.Name == a.Tag);
            // A null head comes from ServerTick after a real fight; ServerAmbush passes its own
            // line when the road was quiet.
            string head2 = (head != null ? head + " " : "The last bandit falls. ") +
                (plan != null ? plan.Master : "The caravan master") + " counts out " + a.Coins + " coins: \"Couldn't have made it without you.\"";
            LastPay = head2;
            FefCampaign.Log("QUEST", a.Who + " saw " + a.Tag + " safely to " + FefRealmPlus.RealmName(a.Realm) + ".");
            FefV170World.ToClient(a.Peer, "pay|" + a.Coins.ToString(CultureInfo.InvariantCulture) + "|" + FefV170World.Esc(head2));
        }

        /// <summary>
        /// Needs at least two fields and a local player. pay and fail both clear the saved guard
        /// job, so the job ends on this client however the road went.
        /// </summary>
        public static void OnClient(string[] f)
        {
            Player me = Player.m_localPlayer;
            if (f.Length < 2 || me == null) return;
            if (f[0] == "msg") { me.Message(MessageHud.MessageType.Center, FefLoc.L(f[1])); FefDiceLog.Add(f[1]); }
            else if (f[0] == "pay" && f.Length >= 3)
            {
                // Coins are given only when the parsed amount is positive.
                int coins = RQuest.I(f[1]); if (coins > 0) FefGames.GiveCoins(me, coins);
                CD.Set(me, EscortKey, ""); me.Message(MessageHud.MessageType.Center, FefLoc.L(f[2])); FefDiceLog.Add(f[2]);
                try { FairyJournal.Log(me, f[2]); } catch { }
            }
            else if (f[0] == "fail") { CD.Set(me, EscortKey, ""); me.Message(MessageHud.MessageType.Center, FefLoc.L(f[1])); FefDiceLog.Add(f[1]); }
        }

        // ----- hooks ---------------------------------------------------------------------------

        /// <summary>Config for the night market, the side sites and the season.</summary>
        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            // Both switches are bound under the same config section, and each description is
            // wrapped by AdminOnly.
            FefNightBazaar.Enabled = cfg.Bind("3 Realm Forge", "NightMarkets", true, FairyRacePlugin.AdminOnly("After dark a night market sets up in towns, villages, markets and ports: smugglers selling the next tier up and a rarity or two."));
            FefSideSites.Enabled = cfg.Bind("3 Realm Forge", "SideSites", true, FairyRacePlugin.AdminOnly("Campaign places (or, with no campaign, every outdoor place) have a small optional site on their edge: a shrine, an abandoned camp or a cave."));
            FefSeason.Init(cfg);
        }

        /// <summary>Routes, side sites and the night market.</summary>
        public static void Commands()
        {
            // "quit" is matched case-insensitively as the first argument. Anything else prints the
            // route listing.
            FefAdmin.Add("caravan", "The caravans' routes and where they are today; fef caravan quit drops a guard job you signed on for.", false)
                .With(FefArg.Text, "quit", false).Local = a =>
                {
                    if (a.Length > 0 && (a[0] ?? "").Equals("quit", StringComparison.OrdinalIgnoreCase)) FefAdmin.Out(Quit(Player.m_localPlayer, "You step down from the caravan job."));
                    else FefAdmin.Out(FefCaravanRoutes.Text());
                };
            FefAdmin.Add("sites", "Side sites you've found: shrines, camps and caves off the campaign road.", false)
                .Local = _ => FefAdmin.Out(FefSideSites.Text());
            FefAdmin.Add("nightmarket", "Is the night market open here, and when it opens.", false)
                .Local = _ => FefAdmin.Out(NightText());
        }

        private static string NightText()
        {
            // Checks in order: standing in a place, the feature being on, the realm fitting, then
            // open or closed. A note is added when the place keeps its own hour instead of the
            // live clock.
            Player p = Player.m_localPlayer; FefRealmBuild.Instance inst = p != null ? FefRealm.InstanceAt(p.transform.position) : null;
            if (inst == null) return "Stand in a Realm Forge place first.";
            if (!FefNightBazaar.On) return "[3 Realm Forge] NightMarkets is off.";
            if (!FefNightBazaar.Fits(inst.Realm)) return inst.Realm.Name + " has no night market (towns, villages, markets and ports do).";
            bool open = FefNightBazaar.Open(inst.Realm);
            return inst.Realm.Name + ": the night market is " + (open ? "open - look for the lanterns." : "packed away; it sets up at dusk.") +
                (FefSchedule.LiveClock ? "" : " (This place keeps its own hour: " + (inst.Realm.Time?.Name ?? "?").ToLowerInvariant() + ".)");
        }

        /// <summary>Dressing of fresh instances only (night market, roadside sites, season at the forge).</summary>
        public static void AfterDetails(FefRealmBuild.Instance inst, Transform parent)
        {
            // Each dressing step has its own try, so one failure logs a warning and the other
            // steps still run.
            try { FefNightBazaar.Place(inst, parent); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: night market: " + e.Message); }
            try { FefSideSites.Place(inst, parent); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: side sites: " + e.Message); }
            try { FefSeason.Decorate(inst, parent); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: season: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefV170Trade_Build_Patch
    {
        private static void Prefix(FefRealmBuild.Instance inst, out bool __state)
        {
            // Records whether Details was still null before BuildDetails ran, which marks a fresh
            // build.
            __state = inst != null && inst.Details == null;
        }

        private static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            // Dresses only fresh builds that now have Details, so repeat builds of a place that
            // already has them add nothing.
            if (!__state || inst == null || inst.Details == null) return;
            FefV170Trade.AfterDetails(inst, inst.Details.transform);
        }
    }

    [HarmonyPatch(typeof(FefShop), "Stock")]
    public static class FefV170Trade_Stock_Patch
    {
        private static void Postfix(FefRealmNpc npc, int tier, ref List<FefShop.Ware> __result)
        {
            try
            {
                FefSpecialVendor sv = npc != null ? npc.GetComponent<FefSpecialVendor>() : null;
                // A special vendor's stock is replaced entirely. Other shops only gain the
                // seasonal ware, and only when that prefab is not already listed.
                if (sv != null) __result = FefV170Trade.SpecialStock(sv, npc, tier);
                else
                {
                    FefShop.Ware add = FefSeason.SeasonalWare(npc);
                    if (add != null && __result != null && !__result.Any(x => x.Prefab == add.Prefab)) __result.Add(add);
                }
                // With season effects on, each ware's price is multiplied by its kind's factor. A
                // factor of 1 keeps the ware as is; otherwise a copy gets max(1, round(price*m)),
                // so 100 at 0.8 becomes 80 and a price of 1 never drops to 0.
                if (__result != null && FefSeason.EffectsOn)
                    __result = __result.Select(x =>
                    {
                        float m = FefSeason.PriceMul(x.Kind);
                        return Mathf.Approximately(m, 1f) ? x : new FefShop.Ware { Prefab = x.Prefab, Tier = x.Tier, Kind = x.Kind, Ammo = x.Ammo, Qty = x.Qty, Price = Mathf.Max(1, Mathf.RoundToInt(x.Price * m)) };
                    }).ToList();
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Plant), "GetGrowTime")]
    public static class FefSeason_Grow_Patch
    {
        private static void Postfix(Plant __instance, ref float __result)
        {
            // Only plants that need cultivated ground have their grow time multiplied.
            try { if (__instance != null && __instance.m_needCultivatedGround) __result *= FefSeason.GrowMul; } catch { }
        }
    }

    [HarmonyPatch(typeof(FefJourney), "Travel")]
    public static class FefV170Trade_Journey_Patch
    {
        private static void Postfix(Player p, string to, bool dry, ref string __result)
        {
            // Dry runs, null players and players other than the local one are skipped.
            if (dry || p == null || p != Player.m_localPlayer) return;
            try
            {
                string road = FefV170Trade.OnJourney(p, to);
                if (road == null) return;
                // With no travel text, the road news shows as a top-left message; otherwise it is
                // appended to the travel result.
                if (__result == null) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(road));
                else __result += " " + road;
                FefDiceLog.Add(road);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("fef caravan road: " + e.Message); }
        }
    }
}
