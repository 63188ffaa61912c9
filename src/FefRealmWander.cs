/*
 * Runs the wandering-monster loop on the server and shows the result on clients. RegisterRpcs
 * registers the message handler and starts Runner, whose Update calls ServerTick every frame.
 * ServerTick does real work about every five seconds: it finds the built places that have players
 * in them, keeps a due time per place and, once that time passes, rolls against Chance and calls
 * Arrive. Arrive picks an encounter row and a spawn point, spawns the group and keeps its ZDOIDs
 * so that later rolls wait until the group is dead. It then sends the omen through the routed RPC
 * to Show. The realm wander command reaches Arrive or the config through FefAdmin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// Wandering monsters in Realm Forge places when no DM is running them.
    /// Every few minutes, while a player is in a place, a roll may bring a
    /// creature or a small group from the place's own encounter table, at
    /// some distance from a player. At night, the place's night row may take
    /// its place. This runs on the server. The omen is shown to the players
    /// who stand in that place. The DM can turn it off: fef realm wander off.
    public static class FefRealmWander
    {
        /// <summary>
        /// This is both the routed RPC name and the name of the GameObject that carries Runner.
        /// </summary>
        public const string RpcMsg = "FEF_RealmWander";
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Minutes;
        public static ConfigEntry<float> Chance;

        /// <summary>
        /// Countdown in seconds. ServerTick scans records only when it reaches zero, then sets it
        /// back to 5. DueNow zeroes it so the next frame scans.
        /// </summary>
        private static float s_tick;
        /// <summary>
        /// Maps each record key to the Time.time when its next roll is due. The entry is dropped
        /// when nobody is in the place, so a returning player waits a full interval again.
        /// </summary>
        private static readonly Dictionary<string, float> s_next = new Dictionary<string, float>();
        /// <summary>
        /// Maps each record key to the ZDOIDs of every creature spawned there. Entries build up
        /// across arrivals and are pruned only by GroupAlive.
        /// </summary>
        private static readonly Dictionary<string, List<ZDOID>> s_alive = new Dictionary<string, List<ZDOID>>();
        // Realm Forge instances for records that aren't live: the arrival
        // needs a place to spawn against, made from the record's seed and slot.
        private static readonly Dictionary<string, FefRealmBuild.Instance> s_shape = new Dictionary<string, FefRealmBuild.Instance>();

        /// <summary>
        /// Counts arrivals, not creatures. LastAt and LastNear hold the spawn point and the player
        /// position of the latest arrival.
        /// </summary>
        public static int Spawned;
        public static string LastEvent = "";
        public static Vector3 LastAt, LastNear;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 Realm Forge", "WanderingMonsters", true,
                FairyRacePlugin.AdminOnly("Encounters happen by themselves in Realm Forge places: every few minutes a roll may bring " +
                "a group from the place's own encounter table. Turn off when a DM runs the encounters by hand (fef realm wander off)."));
            Minutes = cfg.Bind("3 Realm Forge", "WanderMinutes", 3f,
                FairyRacePlugin.AdminOnly("Minutes between wandering-monster rolls in a place with players in it."));
            Chance = cfg.Bind("3 Realm Forge", "WanderChance", 0.35f,
                FairyRacePlugin.AdminOnly("Chance (0-1) that a roll brings an encounter."));
            FefRealmNight.Init(cfg);
            FefRealmSetPieces.Init(cfg);
        }

        /// <summary>
        /// An unbound entry (Init not run yet) counts as on.
        /// </summary>
        public static bool On { get { return Enabled == null || Enabled.Value; } }

        // --- announces -------------------------------------------------------

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) { return; }
            // An ArgumentException from a repeated registration is swallowed, so a second call
            // still reaches Runner.Ensure.
            try { ZRoutedRpc.instance.Register<string, string>(RpcMsg, (sender, key, text) => { Show(key, text); }); }
            catch (ArgumentException) { }
            // ServerTick is driven from the Update of a MonoBehaviour that is started here.
            Runner.Ensure();
        }

        private static void Show(string key, string text)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) { return; }
            FefRealmBuild.Instance inst = FefRealm.InstanceAt(pl.transform.position);
            if (inst == null || inst.Key != key) { return; } // not you: you've moved on
            pl.Message(MessageHud.MessageType.Center, FefLoc.L(text));
            FefDiceLog.Add(text);
        }

        // --- server: the roll ------------------------------------------------

        private static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            Player lp = Player.m_localPlayer;
            // A dead local player is left out. A dedicated server has no local player and relies
            // on the peers alone.
            if (lp != null && !lp.IsDead()) { list.Add(lp.transform.position); }
            ZNet net = ZNet.instance;
            if (net != null)
            {
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    // A peer whose m_refPos is still exactly zero is skipped, so it is not counted
                    // as standing at the world origin.
                    if (peer != null && peer.m_refPos != Vector3.zero) { list.Add(peer.m_refPos); }
                }
            }
            return list;
        }

        /// The place's instance. This is the live build if one exists. If
        /// not, it is made from the stored seed and slot and cached while the
        /// anchor still matches.
        private static FefRealmBuild.Instance Shape(RealmRecord rec)
        {
            FefRealmBuild.Instance live = FefRealm.Find(rec.Key);
            if (live != null) { return live; }
            FefRealmBuild.Instance cached;
            // A cached shape is reused only while its anchor equals the anchor that the record's
            // slot gives now. Otherwise the shape is made again from the seed and stored.
            if (s_shape.TryGetValue(rec.Key, out cached) && cached.Anchor == FefRealmBuild.AnchorFor(rec.Slot, cached.Realm.AnchorMode)) { return cached; }
            cached = FefRealmBuild.MakeInstance(rec.Key, FefRealm.Gen(rec), rec.Slot);
            s_shape[rec.Key] = cached;
            return cached;
        }

        private static bool GroupAlive(string key)
        {
            List<ZDOID> list;
            if (!s_alive.TryGetValue(key, out list) || ZDOMan.instance == null) { return false; }
            // Drops ids whose ZDO is gone or whose health is 0 or less. The default of 1 means a
            // ZDO with no stored health counts as alive.
            list.RemoveAll(id =>
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                return zdo == null || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f;
            });
            return list.Count > 0;
        }

        public static void ServerTick(float dt)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !On) { return; }
            // Subtracts frame time until the countdown runs out. With 60 fps this body runs about
            // once per 300 frames.
            s_tick -= dt;
            if (s_tick > 0f) { return; }
            s_tick = 5f;

            List<Vector3> players = PlayerPositions();
            if (players.Count == 0) { return; }
            // Interval in seconds, with a floor of half a minute: 3 gives 180 s, and 0.1 gives 30
            // s.
            float every = Mathf.Max(0.5f, Minutes != null ? Minutes.Value : 3f) * 60f;
            // Loops over a ToList copy, and each record has its own try. A throw for one place is
            // logged and the other places still roll.
            foreach (RealmRecord rec in FefRealm.Records.ToList())
            {
                try
                {
                    FefRealmBuild.Instance inst = Shape(rec);
                    // Only positions that inst.Contains accepts with the 1.15f argument count as
                    // players in this place.
                    List<Vector3> here = players.Where(p => inst.Contains(p, 1.15f)).ToList();
                    if (here.Count == 0) { s_next.Remove(rec.Key); continue; }
                    float due;
                    // On the first sighting the place only gets a due time, with no roll. A player
                    // who enters waits one full interval.
                    if (!s_next.TryGetValue(rec.Key, out due)) { s_next[rec.Key] = Time.time + every; continue; }
                    if (Time.time < due) { continue; }
                    // The next due time is set before the roll and is jittered to 0.8 to 1.2 times
                    // the interval, for example 144 to 216 s at 180 s. A miss or a refused Arrive
                    // therefore still waits.
                    s_next[rec.Key] = Time.time + every * UnityEngine.Random.Range(0.8f, 1.2f);
                    float chanceNow = Chance != null ? Mathf.Clamp01(Chance.Value) : 0.35f;
                    float roll = UnityEngine.Random.value;
                    // With Chance 0.35, a roll of 0.20 brings an encounter and a roll of 0.50 does
                    // not.
                    if (roll >= chanceNow)
                    {
                        LastEvent = inst.Realm.Name + ": rolled " + roll.ToString("0.00") + ", nothing comes.";
                        continue;
                    }
                    // The arrival is centred on one randomly chosen player inside the place.
                    LastEvent = Arrive(rec, inst, here[UnityEngine.Random.Range(0, here.Count)], false);
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge wandering monsters (" + rec.Key + "): " + e.Message); }
            }
        }

        /// Bring the place's wanderers now (the roll and fef realm wander now).
        public static string Arrive(RealmRecord rec, FefRealmBuild.Instance inst, Vector3 near, bool forced)
        {
            Realm realm = inst.Realm;
            // The checks run in order: taverns never get wanderers, then a running fight blocks
            // the arrival, then a surviving group blocks it unless forced.
            if (realm.Kind != null && realm.Kind.Id == "tavern") { return realm.Name + " is a tavern - no wandering monsters there."; }
            if (FefCombat.Active && (FefCombat.Realm == rec.Key || FefCombat.InFight(near))) { return "a fight is already running there."; }
            if (!forced && GroupAlive(rec.Key)) { return realm.Name + ": the last group is still about."; }

            // Prefers rows that are neither social nor deadly and have creatures. Only if none
            // exist are deadly rows allowed.
            List<REnc> pool = (realm.Encounters ?? new List<REnc>()).Where(e => !e.Social && !e.Deadly && e.Count > 0).ToList();
            if (pool.Count == 0) { pool = (realm.Encounters ?? new List<REnc>()).Where(e => !e.Social && e.Count > 0).ToList(); }
            if (pool.Count == 0) { return realm.Name + " has no creatures on its encounter table."; }
            REnc row = pool[UnityEngine.Random.Range(0, pool.Count)];
            // The place's night row, if there is one and its creature exists,
            // replaces the rolled row.
            bool nightSwap = false;
            REnc night = FefRealmNight.NightRow(realm, row);
            // The night row is used only if its prefab resolves, by Id first and then by creature
            // name. If not, the day row stays.
            if (night != null && (FefDm.CreaturePrefab(night.Id) ?? FefDm.CreaturePrefab(night.Creature)) != null)
            {
                row = night;
                nightSwap = true;
            }
            GameObject prefab = FefDm.CreaturePrefab(row.Id) ?? FefDm.CreaturePrefab(row.Creature);
            if (prefab == null) { return "can't spawn " + row.Creature + " (not registered)."; }

            Vector3 at = Vector3.zero;
            bool found = false;
            // A sea creature that gets a water spot sets found, so the land search below is
            // skipped.
            if (FefRealmGen.SeaCreature(row.Id))
            {
                // Sea creatures come up out of deep water near the players.
                if (!WaterSpot(inst, near, 25f, 45f, out at)) { return realm.Name + ": no deep water near the players for " + row.Creature + "."; }
                found = true;
            }
            // Up to 16 tries on a ring 20 to 30 m from the player. A point is rejected past 85% of
            // the radius from the anchor (85 m for radius 100) or on layout water. It is then
            // lifted 0.5 m above the ground.
            for (int tries = 0; tries < 16 && !found; tries++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(20f, 30f);
                var p = near + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                var local = p - inst.Anchor;
                if (new Vector2(local.x, local.z).magnitude > inst.Radius * 0.85f) { continue; }
                if (realm.Layout != null && realm.Layout.IsWater(local.x, local.z)) { continue; }
                p.y = inst.Anchor.y + inst.Ground(local.x, local.z) + 0.5f;
                at = p;
                found = true;
            }
            if (!found) { return realm.Name + ": no room for an encounter near the players."; }

            List<ZDOID> list;
            // The id list is made once per record and shared by every later arrival there.
            if (!s_alive.TryGetValue(rec.Key, out list)) { list = s_alive[rec.Key] = new List<ZDOID>(); }
            // The group faces the player. The spawn point is at least 20 m away, so the direction
            // is never zero.
            var rot = Quaternion.LookRotation(new Vector3(near.x - at.x, 0f, near.z - at.z).normalized);
            // The creature count is held to 1..8, so a row with 12 brings 8.
            var n = Mathf.Clamp(row.Count, 1, 8);
            for (int i = 0; i < n; i++)
            {
                // The scatter circle grows with the index: 1.2 m for the first creature and 6.1 m
                // for the eighth.
                Vector2 scatter = UnityEngine.Random.insideUnitCircle * (1.2f + i * 0.7f);
                GameObject spawned = FefDm.SpawnOne(prefab, at + new Vector3(scatter.x, 0f, scatter.y),
                    rot, 1);
                ZNetView nview = spawned != null ? spawned.GetComponent<ZNetView>() : null;
                // Only creatures with a valid ZNetView are tracked, so untracked ones never hold
                // back the next roll.
                if (nview != null && nview.IsValid()) { list.Add(nview.GetZDO().m_uid); }
            }
            Spawned++;
            LastAt = at;
            LastNear = near;
            string what = n + " x " + row.Creature + (nightSwap ? " (night)" : "");
            FefCampaign.Log("DM", "Wandering monsters in " + realm.Name + ": " + what + ".");
            string omen = nightSwap ? FefRealmNight.Omen() : Omen(row);
            // The omen goes to every peer with the place key. Show on each client drops it unless
            // the local player is in that same place.
            if (ZRoutedRpc.instance != null) { ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcMsg, rec.Key, omen); }
            else { Show(rec.Key, omen); } // single player: server is the player
            Jotunn.Logger.LogInfo("Realm Forge: wandering monsters in " + realm.Name + " - " + what + " at " + at);
            // A negative CR is shown as "?".
            return "Wandering monsters in " + realm.Name + ": " + what + " (CR " +
                (row.Cr < 0d ? "?" : row.Cr.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)) + ").";
        }

        // A point on a sea place's deep water, between `min` and `max` from `near`.
        public static bool WaterSpot(FefRealmBuild.Instance inst, Vector3 near, float min, float max, out Vector3 at)
        {
            at = Vector3.zero;
            // Non-sea places never give a water spot, so a sea creature rolled on land fails here.
            if (inst == null || !inst.Sea) { return false; }
            float waterY = inst.WaterY;
            for (int tries = 0; tries < 32; tries++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(min, max);
                var p = near + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                var local = p - inst.Anchor;
                // The water search allows up to 110% of the radius, which is wider than the 85%
                // used on land.
                if (new Vector2(local.x, local.z).magnitude > inst.Radius * 1.1f) { continue; }
                // The ground must lie at least 2 m below the water level there, so the spot is
                // deep water.
                if (inst.Ground(local.x, local.z) > waterY - 2f) { continue; }
                p.y = inst.Anchor.y + waterY;
                at = p;
                return true;
            }
            return false;
        }

        private static readonly string[] Omens =
        {
            "Something is coming...",
            "You hear movement nearby.",
            "The birds go quiet.",
            "Footsteps, and not yours.",
            "You are not alone here.",
        };
        /// <summary>
        /// The row is ignored, and any omen from the list may come.
        /// </summary>
        private static string Omen(REnc row) { return Omens[UnityEngine.Random.Range(0, Omens.Length)]; }

        // --- commands --------------------------------------------------------

        public static void Commands()
        {
            var wander = FefAdmin.With(FefAdmin.Add("realm wander",
                "Wandering monsters in Realm Forge places (encounters without a DM): on, off, now (one arrives near you), status.", true),
                FefArg.Text, "on|off|now|status", false);
            // Runs on the issuing client. For "now" it sends the place key and the player's
            // position as invariant-culture text, because the server has no other way to know
            // where the player stands.
            wander.Local = a =>
            {
                // With no argument the command reports status.
                string sub = a.Length > 0 ? (a[0] ?? "").ToLowerInvariant() : "status";
                Player pl = Player.m_localPlayer;
                if (sub == "now")
                {
                    FefRealmBuild.Instance here = pl != null ? FefRealm.InstanceAt(pl.transform.position) : null;
                    if (here == null) { FefAdmin.Out("fef: stand in a realm first."); return; }
                    FefAdmin.ServerLocal(wander, "now", here.Key,
                        S(pl.transform.position.x), S(pl.transform.position.y), S(pl.transform.position.z));
                }
                else { FefAdmin.ServerLocal(wander, sub); }
            };
            wander.Server = a =>
            {
                string sub = a.Length > 0 ? (a[0] ?? "").ToLowerInvariant() : "status";
                switch (sub)
                {
                    case "on":
                    case "off":
                        // Saves the new value to the config file and broadcasts it as FEF_AdminCfg
                        // with its key and serialized value.
                        if (Enabled != null) { Enabled.Value = sub == "on"; }
                        try { FairyRacePlugin.Instance?.Config?.Save(); } catch {}
                        if (Enabled != null && ZRoutedRpc.instance != null && ZNet.instance != null)
                        { ZRoutedRpc.instance.InvokeRoutedRPC(0L, "FEF_AdminCfg", FefAdmin.KeyOf(Enabled), Enabled.GetSerializedValue()); }
                        return sub == "on"
                            ? "Wandering monsters on: every " + S(Minutes?.Value ?? 3f) + " min a " +
                              Mathf.RoundToInt((Chance?.Value ?? 0.35f) * 100f) + "% chance in places with players."
                            : "Wandering monsters off - encounters only when the DM spawns them.";
                    case "now":
                        // "now" needs five parts: the word, the place key and x, y, z.
                        if (a.Length < 5) { return "fef: realm wander now needs you to stand in a realm."; }
                        RealmRecord rec = FefRealm.Records.FirstOrDefault(x => x.Key == a[1]);
                        if (rec == null) { return "fef: that realm isn't built."; }
                        // A coordinate that fails to parse becomes 0.
                        var near = new Vector3(P(a[2]), P(a[3]), P(a[4]));
                        // now: at once, even while the last group is still about.
                        return Arrive(rec, Shape(rec), near, true);
                    default:
                        return "Wandering monsters: " + (On ? "on" : "off") +
                            ", every " + S(Minutes?.Value ?? 3f) + " min, " +
                            Mathf.RoundToInt((Chance?.Value ?? 0.35f) * 100f) + "% chance." +
                            (string.IsNullOrEmpty(LastEvent) ? "" : " Last: " + LastEvent);
                }
            };
        }

        /// <summary>
        /// Uses invariant culture so that decimals read the same on machines with different
        /// locales. P does the same when parsing and gives 0 on failure.
        /// </summary>
        private static string S(float f) { return f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        private static float P(string s)
        {
            float f;
            return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : 0f;
        }

        /// <summary>
        /// Spawned and the tick countdown are not cleared.
        /// </summary>
        public static void Reset()
        {
            s_next.Clear();
            s_alive.Clear();
            s_shape.Clear();
            LastEvent = "";
        }

        /// <summary>
        /// A due time of 0 is already past, so the next scan rolls for this key. The chance still
        /// applies, and the entry is dropped if nobody is in the place.
        /// </summary>
        public static void DueNow(string key) { s_next[key] = 0f; s_tick = 0f; }

        // --- server-tick driver (started from RegisterRpcs) ---

        public class Runner : MonoBehaviour
        {
            private static Runner s_inst;
            /// <summary>
            /// Makes one Runner on a GameObject that survives scene loads. Later calls do nothing
            /// while it exists.
            /// </summary>
            public static void Ensure()
            {
                if (s_inst != null) { return; }
                var go = new GameObject(RpcMsg);
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<Runner>();
            }
            /// <summary>
            /// Runs on every machine each frame. ServerTick returns at once unless this machine is
            /// the server.
            /// </summary>
            private void Update() { try { ServerTick(Time.deltaTime); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge wandering monsters: " + e.Message); } }
        }
    }
}
