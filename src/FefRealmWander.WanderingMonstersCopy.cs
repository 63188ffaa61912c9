/*
 * Runs unprompted encounters in built realm places on the server. A Runner object, made once
 * routed RPCs can be registered, calls ServerTick every frame; every 5 seconds the tick collects
 * player positions and, for each realm record with someone inside, keeps a per-key due time and
 * rolls against Chance when it comes due. Arrive then picks an encounter row, swapping in the
 * night row when its creature exists, finds open ground 20–30 m from one of those players, spawns
 * up to eight creatures, and remembers their ZDO ids so no new group comes while one still lives.
 * The omen text is broadcast, and only clients standing in that same realm show it. The admin
 * command forwards on, off, now and status to the server, where "now" calls Arrive with forced
 * set, skipping the live-group check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // Wandering monsters (#157): encounters in realm places that happen by themselves. Every few minutes a roll decides whether a
    // group from the place's own encounter table shows up near whoever is there - the night-combat table after dark.
    public static class FefRealmWander
    {
        /// <summary>
        /// Also used as the name of the Runner's GameObject.
        /// </summary>
        public const string RpcMsg = "FEF_RealmWander";   // local omen so a random arrival isn't a surprise spawn

        /// <summary>
        /// These stay null until Init binds them; every reader falls back to on, 3 minutes and
        /// 0.35.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        public static BepInEx.Configuration.ConfigEntry<float> Minutes;
        public static BepInEx.Configuration.ConfigEntry<float> Chance;

        /// <summary>
        /// Per realm key, the Time.time when the next roll is due; the entry is dropped when nobody
        /// is inside, so coming back restarts a full interval.
        /// </summary>
        private static readonly Dictionary<string, float> s_next = new Dictionary<string, float>();
        /// <summary>
        /// Per realm key, the ZDO ids of creatures from past arrivals, pruned each time GroupAlive
        /// checks them.
        /// </summary>
        private static readonly Dictionary<string, List<ZDOID>> s_alive = new Dictionary<string, List<ZDOID>>();
        /// <summary>
        /// Shapes grown for records that have no live instance, so their bounds and ground stay the
        /// same between ticks.
        /// </summary>
        private static readonly Dictionary<string, FefRealmBuild.Instance> s_shape = new Dictionary<string, FefRealmBuild.Instance>();
        public static string LastEvent = "";
        /// <summary>
        /// Seconds left until the next scan of the records.
        /// </summary>
        private static float s_tick;
        public static int Spawned;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 Realm Forge", "WanderingMonsters", true, FairyRacePlugin.AdminOnly(
                "Encounters happen by themselves in Realm Forge places: every few minutes a roll may bring a group from the place's own encounter table. Turn off when a DM runs the encounters by hand (fef realm wander off)."));
            Minutes = cfg.Bind("3 Realm Forge", "WanderMinutes", 3f, FairyRacePlugin.AdminOnly("Minutes between wandering-monster rolls in a place with players in it."));
            Chance = cfg.Bind("3 Realm Forge", "WanderChance", 0.35f, FairyRacePlugin.AdminOnly("Chance (0-1) that a roll brings an encounter."));
            FefRealmNight.Init(cfg);      // the dark shifts (#158)
            FefRealmSetPieces.Init(cfg);  // Fell's trove the first time anyone clears the guardian (#159)
        }

        /// <summary>
        /// Before Init has bound the entry, the feature counts as on.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        /// <summary>Every client listens for the local omen, so a random arrival says what it is.</summary>
        public static void RegisterRpcs()
        {
            // Returning here also skips Runner.Ensure, so no tick driver exists until routing is
            // up.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<string, string>(RpcMsg, (long sender, string key, string text) => Show(key, text));
            }
            catch (ArgumentException)
            {
                // Already registered (a rescan, or the dedicated server following an earlier run).
            }
            // Ensure does nothing when a Runner already exists, so repeated registration adds no
            // second driver.
            Runner.Ensure();
        }

        /// <summary>
        /// Every client gets the broadcast; only a local player inside the realm with the matching
        /// key sees the message and gets the log line.
        /// </summary>
        private static void Show(string key, string text)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            FefRealmBuild.Instance here = FefRealm.InstanceAt(p.transform.position);
            if (here == null || here.Key != key) return;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(text));
            FefDiceLog.Add(text);
        }

        /// <summary>Player positions the server knows (itself included).</summary>
        private static List<Vector3> PlayerPositions()
        {
            List<Vector3> outPos = new List<Vector3>();
            Player local = Player.m_localPlayer;
            if (local != null && !local.IsDead()) outPos.Add(local.transform.position);
            ZNet net = ZNet.instance;
            // Peers reporting a zero reference position are left out, as is a dead local player.
            if (net != null) foreach (ZNetPeer peer in net.GetPeers()) if (peer != null && peer.m_refPos != Vector3.zero) outPos.Add(peer.m_refPos);
            return outPos;
        }

        /// <summary>Grown at this record's slot, and remembered - the forest does not move because nobody walked there.</summary>
        private static FefRealmBuild.Instance Shape(RealmRecord rec)
        {
            // A live instance always wins; a cached shape is reused only while its anchor still
            // matches what the record's slot gives, otherwise it is grown again and replaces the
            // cache entry.
            FefRealmBuild.Instance live = FefRealm.Find(rec.Key);
            if (live != null) return live;
            FefRealmBuild.Instance grown;
            if (s_shape.TryGetValue(rec.Key, out grown) && grown.Anchor == FefRealmBuild.AnchorFor(rec.Slot, grown.Realm.AnchorMode)) return grown;
            grown = FefRealmBuild.MakeInstance(rec.Key, FefRealm.Gen(rec), rec.Slot);
            s_shape[rec.Key] = grown;
            return grown;
        }

        /// <summary>The last arrival still standing - a new group waits until that one is gone.</summary>
        private static bool GroupAlive(string key)
        {
            List<ZDOID> ids;
            if (!s_alive.TryGetValue(key, out ids) || ZDOMan.instance == null) return false;
            // Drops ids whose ZDO is gone or whose health is 0 or below; a ZDO with no health
            // value reads 1 and counts as alive.
            ids.RemoveAll(id => { ZDO zdo = ZDOMan.instance.GetZDO(id); return zdo == null || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f; });
            return ids.Count > 0;
        }

        // --- the roll ---

        public static void ServerTick(float dt)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !On) return;
            s_tick -= dt;
            if (s_tick > 0f) return;
            // With the default 3 minutes the interval is 180 s; the 0.5 floor means any setting
            // gives at least 30 s.
            s_tick = 5f;
            List<Vector3> positions = PlayerPositions();
            if (positions.Count == 0) return;
            float interval = Mathf.Max(0.5f, Minutes != null ? Minutes.Value : 3f) * 60f;
            // Iterates a copy of the record list.
            foreach (RealmRecord rec in FefRealm.Records.ToList())
            {
                try
                {
                    FefRealmBuild.Instance inst = Shape(rec);
                    List<Vector3> here = positions.Where(p => inst.Contains(p, 1.15f)).ToList();
                    if (here.Count == 0) { s_next.Remove(rec.Key); continue; }
                    float next;
                    // The first time players are seen only arms the timer, so the first roll comes
                    // a full interval after they arrive.
                    if (!s_next.TryGetValue(rec.Key, out next)) { s_next[rec.Key] = Time.time + interval; continue; }
                    if (Time.time < next) continue;
                    // The next due time is set before rolling, so a miss also waits; 180 s jitters
                    // to between 144 and 216 s.
                    s_next[rec.Key] = Time.time + interval * UnityEngine.Random.Range(0.8f, 1.2f);
                    float chance = Chance != null ? Mathf.Clamp01(Chance.Value) : 0.35f;
                    float roll = UnityEngine.Random.value;
                    // For example, a roll of 0.50 against the default 0.35 brings nothing and only
                    // updates LastEvent.
                    if (roll >= chance) { LastEvent = inst.Realm.Name + ": rolled " + roll.ToString("0.00") + ", nothing comes."; continue; }
                    // The group is centred on one randomly chosen player inside the place.
                    LastEvent = Arrive(rec, inst, here[UnityEngine.Random.Range(0, here.Count)], false);
                }
                catch (Exception ex) { Jotunn.Logger.LogWarning("Realm Forge wandering monsters (" + rec.Key + "): " + ex.Message); }
            }
        }

        /// <summary>One encounter row: a group near the players who were there, with their omen spoken.</summary>
        public static string Arrive(RealmRecord rec, FefRealmBuild.Instance inst, Vector3 near, bool forced)
        {
            Realm realm = inst.Realm;
            // Taverns are refused even when forced.
            if (realm.Kind != null && realm.Kind.Id == "tavern") return realm.Name + " is a tavern - no wandering monsters there.";
            if (FefCombat.Active)
            {
                // Refused when the running fight belongs to this realm or covers the chosen point.
                if (FefCombat.Realm == rec.Key || FefCombat.InFight(near)) return "a fight is already running there.";
            }
            // A forced arrival ignores a living previous group.
            if (!forced && GroupAlive(rec.Key)) return realm.Name + ": the last group is still about.";
            // Prefers rows that are neither social nor deadly and have a positive count; if none
            // exist, deadly rows are allowed too.
            List<REnc> pool = (realm.Encounters ?? new List<REnc>()).Where(e => !e.Social && !e.Deadly && e.Count > 0).ToList();
            if (pool.Count == 0) pool = (realm.Encounters ?? new List<REnc>()).Where(e => !e.Social && e.Count > 0).ToList();
            if (pool.Count == 0) return realm.Name + " has no creatures on its encounter table.";
            REnc row = pool[UnityEngine.Random.Range(0, pool.Count)];
            bool night = false;
            // The night row is used only when a prefab resolves for its Id or Creature name.
            REnc at = FefRealmNight.NightRow(realm, row);
            if (at != null)
            {
                bool has = FefDm.CreaturePrefab(at.Id) != null || FefDm.CreaturePrefab(at.Creature) != null;
                if (has) { row = at; night = true; }
            }
            GameObject prefab = FefDm.CreaturePrefab(row.Id) ?? FefDm.CreaturePrefab(row.Creature);
            if (prefab == null) return "can't spawn " + row.Creature + " (not registered).";

            // Find footing near the players: a point in the realm, off anything that is not ground.
            Vector3 spot = Vector3.zero;
            bool found = false;
            // Up to 16 random tries; a point is rejected beyond 85% of the radius from the anchor
            // or on layout water, and placed 0.5 m above the instance's ground.
            for (int i = 0; i < 16 && !found; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float d = UnityEngine.Random.Range(20f, 30f);
                Vector3 point = near + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                Vector3 off = point - inst.Anchor;
                if (new Vector2(off.x, off.z).magnitude > inst.Radius * 0.85f) continue;
                if (realm.Layout != null && realm.Layout.IsWater(off.x, off.z)) continue;
                point.y = inst.Anchor.y + inst.Ground(off.x, off.z) + 0.5f;
                spot = point; found = true;
            }
            if (!found) return realm.Name + ": no room for an encounter near the players.";
            List<ZDOID> alive;
            // The list persists across arrivals, so forced groups are tracked too.
            if (!s_alive.TryGetValue(rec.Key, out alive)) s_alive[rec.Key] = alive = new List<ZDOID>();
            // The group faces toward the player point.
            Quaternion rot = Quaternion.LookRotation(new Vector3(near.x - spot.x, 0f, near.z - spot.z).normalized);
            // Creature i lands within 1.2 + 0.7·i m of the spot, so the eighth lands within 6.1 m.
            int size = Mathf.Clamp(row.Count, 1, 8);
            for (int i = 0; i < size; i++)
            {
                Vector2 ring = UnityEngine.Random.insideUnitCircle * (1.2f + i * 0.7f);
                GameObject made = FefDm.SpawnOne(prefab, spot + new Vector3(ring.x, 0f, ring.y), rot, 1);
                ZNetView nview = made != null ? made.GetComponent<ZNetView>() : null;
                // Only spawns with a valid network view are tracked, so GroupAlive ignores the
                // others.
                if (nview != null && nview.IsValid()) alive.Add(nview.GetZDO().m_uid);
            }
            Spawned++;
            string what = size + " x " + row.Creature + (night ? " (night)" : "");
            FefCampaign.Log("DM", "Wandering monsters in " + realm.Name + ": " + what + ".");
            string omen = night ? FefRealmNight.Omen() : Omen(row);
            // Target 0 sends to every peer; without routing, the omen is shown locally instead.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcMsg, rec.Key, omen); else Show(rec.Key, omen);
            Jotunn.Logger.LogInfo("Realm Forge: wandering monsters in " + realm.Name + " - " + what + " at " + spot);
            // A CR below zero shows as "?".
            return "Wandering monsters in " + realm.Name + ": " + what + " (CR " + (row.Cr < 0 ? "?" : row.Cr.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)) + ").";
        }

        private static readonly string[] Omens = {
            "Something is coming...",
            "You hear movement nearby.",
            "The birds go quiet.",
            "Footsteps, and not yours.",
            "You are not alone here."
        };
        /// <summary>
        /// The line is picked at random; the row does not affect it.
        /// </summary>
        private static string Omen(REnc row) => Omens[UnityEngine.Random.Range(0, Omens.Length)];

        // --- admin ---

        public static void Commands()
        {
            FefCmd cmd = FefAdmin.With(FefAdmin.Add("realm wander", "Wandering monsters in Realm Forge places (encounters without a DM): on, off, now (one arrives near you), status.", true), FefArg.Text, "on|off|now|status", false);
            // Client side: "now" needs the caller inside a realm and sends its key and position as
            // invariant-culture strings for the server to parse.
            cmd.Local = args =>
            {
                string sub = args.Length > 0 ? (args[0] ?? "").ToLowerInvariant() : "status";
                Player p = Player.m_localPlayer;
                if (sub == "now")
                {
                    FefRealmBuild.Instance here = p != null ? FefRealm.InstanceAt(p.transform.position) : null;
                    if (here == null) { FefAdmin.Out("fef: stand in a realm first."); return; }
                    FefAdmin.ServerLocal(cmd, "now", here.Key, S(p.transform.position.x), S(p.transform.position.y), S(p.transform.position.z));
                }
                else FefAdmin.ServerLocal(cmd, sub);
            };
            // Server side: anything other than on, off or now reports status.
            cmd.Server = args =>
            {
                string sub = args.Length > 0 ? (args[0] ?? "").ToLowerInvariant() : "status";
                if (sub == "on" || sub == "off")
                {
                    // The new value is saved and broadcast so clients' copies of the setting
                    // follow.
                    if (Enabled != null) Enabled.Value = sub == "on";
                    try { FairyRacePlugin.Instance?.Config?.Save(); } catch { }
                    if (Enabled != null && ZRoutedRpc.instance != null && ZNet.instance != null)
                        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "FEF_AdminCfg", FefAdmin.KeyOf(Enabled), Enabled.GetSerializedValue());
                    return sub == "on"
                        ? "Wandering monsters on: every " + S(Minutes?.Value ?? 3f) + " min a " + Mathf.RoundToInt((Chance?.Value ?? 0.35f) * 100f) + "% chance in places with players."
                        : "Wandering monsters off - encounters only when the DM spawns them.";
                }
                if (sub == "now")
                {
                    // Needs the key plus three coordinates after "now".
                    if (args.Length < 5) return "fef: realm wander now needs you to stand in a realm.";
                    RealmRecord rec = FefRealm.Records.FirstOrDefault(x => x.Key == args[1]);
                    if (rec == null) return "fef: that realm isn't built.";
                    // A coordinate that doesn't parse becomes 0.
                    Vector3 where = new Vector3(P(args[2]), P(args[3]), P(args[4]));
                    return Arrive(rec, Shape(rec), where, true);
                }
                return "Wandering monsters: " + (On ? "on" : "off") + ", every " + S(Minutes?.Value ?? 3f) + " min, " + Mathf.RoundToInt((Chance?.Value ?? 0.35f) * 100f) + "% chance."
                    + (string.IsNullOrEmpty(LastEvent) ? "" : " Last: " + LastEvent);
            };
        }

        /// <summary>
        /// At most two decimals, invariant culture, so the server's P reads it back.
        /// </summary>
        private static string S(float f) => f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        private static float P(string s) { float f; return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : 0f; }

        /// <summary>Fresh rolls and shapes (test worlds).</summary>
        public static void Reset()
        {
            // s_tick and Spawned are kept.
            s_next.Clear(); s_alive.Clear(); s_shape.Clear(); LastEvent = "";
        }

        /// <summary>Make the next roll come immediately (DM tools).</summary>
        public static void DueNow(string key)
        {
            // The key is due at once and the next tick scans immediately, but the roll only
            // happens if players are still inside; otherwise the entry is removed.
            s_next[key] = 0f; s_tick = 0f;
        }

        /// <summary>Drives the server tick from the local player's world.</summary>
        public class Runner : MonoBehaviour
        {
            /// <summary>
            /// A single instance, kept across scene loads.
            /// </summary>
            private static Runner s_inst;
            public static void Ensure()
            {
                if (s_inst != null) return;
                GameObject go = new GameObject(RpcMsg);
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<Runner>();
            }
            private void Update()
            {
                // ServerTick returns at once off the server, so runners on clients do nothing.
                try { FefRealmWander.ServerTick(Time.deltaTime); } catch (Exception ex) { Jotunn.Logger.LogWarning("Realm Forge wandering monsters: " + ex.Message); }
            }
        }
    }
}
