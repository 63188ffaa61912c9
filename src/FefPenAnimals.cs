/*
 * Keeps live tame animals in fenced pens around village, farm and town places, with the host
 * topping the pens up and owners pulling strays back. Pens() derives the pen list from the realm's
 * seed, and the same list feeds the fence builder, the host's daily top-up and the admin "pens"
 * readout. ServerTick finds surviving animals by their pen mark and spawns only the shortfall
 * through SpawnOne, and Keep and the two Harmony patches use the same mark to hold, refuse and
 * stop breeding of those animals. FefV170World ties the features together: it runs the per-frame
 * hooks, registers the admin commands and carries the "s:"/"c:" RPC lines between host and
 * clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // ==================================================================
    //  ANIMALS IN THEIR PENS ([3 Realm Forge] LiveAnimals).
    //
    //  Villages, farms and towns keep wooden pens of real animals - tame
    //  hens and boars on a farm, a lox on a plains or badlands farm, a
    //  watchdog wolf in a town - that the HOST spawns in: spawn_point and
    //  patrol_point on the ZDO (the patrol point is the pen's centre),
    //  patrol on, tamed, level 1. Every pen animal carries ONE modded ZDO
    //  MARK - the pen key; a mark means ALIVE, so the host only tops each
    //  pen up once a day while a player is near.
    // ==================================================================
    public static class FefPenAnimals
    {
        public const string ZPen = "fef_pen";
        /// <summary>
        /// Hashed once so every ZDO lookup of the pen mark reuses the same int key instead of
        /// hashing the string again.
        /// </summary>
        private static readonly int ZPenHash = StringExtensionMethods.GetStableHashCode(ZPen);
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Running totals for status output: animals spawned, strays pulled back by Keep, and
        /// follow requests refused by the Interact patch.
        /// </summary>
        public static int Spawned;
        public static int Herded;
        public static int Refused;
        public static string LastEvent = "";
        /// <summary>
        /// Countdown for the host's 10 s cadence and the Time.time at which Keep may run again.
        /// </summary>
        private static float s_tick, s_keep;
        /// <summary>
        /// Realm record key mapped to the in-game day it was last topped up, so each place is
        /// filled at most once per day.
        /// </summary>
        private static readonly Dictionary<string, int> s_topped = new Dictionary<string, int>();
        /// <summary>
        /// Instances built from cached realms for places that are not live, reused while the cached
        /// Realm object stays the same.
        /// </summary>
        private static readonly Dictionary<string, FefRealmBuild.Instance> s_shape =
            new Dictionary<string, FefRealmBuild.Instance>();

        /// <summary>
        /// One pen: which prefab, how many of it, its centre in the realm's flat x/z layout
        /// coordinates, and the ring radius the animals stay inside.
        /// </summary>
        public class Pen
        {
            public string Prefab;
            public int Count;
            public Vector2 Centre;
            public float Radius = 5f;
        }

        public static void Init(ConfigFile cfg)
        {
            // Bound under the admin-only wrapper so the setting follows the server's value.
            Enabled = cfg.Bind("3 Realm Forge", "LiveAnimals", true,
                FairyRacePlugin.AdminOnly("Villages, farms and towns keep real animals (tame hens and boars, a lox on a plains farm, a watchdog wolf in towns) in pens, instead of still-life hens."));
        }

        /// <summary>
        /// A null entry counts as on, so calls made before Init follow FefLife2 alone.
        /// </summary>
        public static bool On => FefLife2.On && (Enabled == null || Enabled.Value);

        // ---------------- shaping (build, snapshot and host all call this)

        public static List<Pen> Pens(FefRealmBuild.Instance inst)
        {
            // Taverns, deep-anchored places and sea places return an empty list, as do places that
            // are neither farm nor town.
            List<Pen> pens = new List<Pen>();
            Realm rl = inst?.Realm;
            if (rl?.Layout == null || rl.Site == null) return pens;
            string kind = rl.Site.Kind ?? "";
            string id = rl.Site.Id ?? "";
            string biome = rl.Biome?.Id ?? "";
            if (kind == "tavern" || rl.AnchorMode == "deep" || inst.Sea)
                return pens;
            // Farm is tested first, so a place that matches both rules gets the farm stock through
            // the if/else below.
            bool farm = kind == "village" || id.Contains("farm");
            bool town = kind == "town" || id.Contains("market")
                || (kind == "castle" && FefRepTest.Lived(rl)
                    && !id.Contains("ruin") && !id.Contains("bandit"));
            if (!farm && !town) return pens;
            List<(string, int)> want = new List<(string, int)>();
            if (farm)
            {
                want.Add(("Hen", 3));
                want.Add(("Boar", 2));
                if (biome == "plains" || (id.Contains("farm") && biome == "badlands"))
                    want.Add(("Lox", 1));
            }
            else
            {
                want.Add(("Hen", 2));
                want.Add(("Wolf", 1));
            }
            // The generator is seeded from the realm seed plus a fixed label, so each call for the
            // same realm draws the same sequence and the builder, snapshot and host see matching
            // pens.
            RealmRng rng = new RealmRng(rl.Seed, "pens");
            // Only standing buildings can host a pen; tents, burnt, ghost, field and wagon
            // structures are excluded.
            List<RStruct> homes = rl.Layout.Structs.Where(s => s != null && !s.Tent
                && !s.Burnt && !s.Ghost && !s.Field && !s.Wagon).ToList();
            if (homes.Count == 0) return pens;
            // Each kind gets up to 10 tries; failed tries still consume random draws, and a kind
            // that fails all 10 simply has no pen.
            foreach ((string prefab, int count) in want)
            {
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    // The modulo keeps the index inside the list even if the product reaches
                    // Count.
                    RStruct home = homes[(int)(rng.F() * homes.Count) % homes.Count];
                    double ang = rng.Range(0, Math.PI * 2);
                    // Half the larger footprint side plus 5 plus up to 3: a building of W 8 and D
                    // 6 puts the pen 9 to 12 m from its centre.
                    double dist = Math.Max(home.W, home.D) / 2.0 + 5.0
                        + rng.Range(0, 3.0);
                    float x = (float)(home.X + Math.Cos(ang) * dist);
                    float z = (float)(home.Z + Math.Sin(ang) * dist);
                    // livestock want shorter fences than a lox
                    float rad = prefab == "Lox" ? 7f : prefab == "Wolf" ? 4f : 4.5f;
                    // Rejects a spot unless Clear accepts a 2 m radius around it, then rejects
                    // overlap with an earlier pen (centres closer than the two radii summed) and
                    // spots within 8 of a gate.
                    if (!FefRealmBuild.Clear(inst, x, z, 2f)) continue;
                    if (pens.Any(p => (p.Centre
                        - new Vector2(x, z)).magnitude < p.Radius + rad)) continue;
                    if (FefRealmBuild.NearGate(inst, x, z, 8.0)) continue;
                    pens.Add(new Pen { Prefab = prefab, Count = count,
                        Centre = new Vector2(x, z), Radius = rad });
                    break;
                }
            }
            return pens;
        }

        // ---------------- shaped pieces

        public static int Fences(FefRealmBuild.Instance inst, Transform parent)
        {
            // Uses the realm kit's pole template, falling back to the named pole prefabs; with no
            // template no fence is built.
            RealmTpl pole = FefRealmBuild.Tpl(inst.Realm?.Kit?.Pole,
                "wood_pole_log", "wood_pole");
            if (pole == null) return 0;
            int rails = 0;
            foreach (Pen pen in Pens(inst))
            {
                float r = pen.Radius + 1.2f;   // outside the animals
                // One post per roughly 1.8 m of ring, minimum 8: a hen pen (4.5 + 1.2 = 5.7 m)
                // gets round(35.8 / 1.8) = 20 posts, a lox pen (8.2 m) gets 29.
                int posts = Mathf.Max(8, Mathf.RoundToInt(6.2831855f * r / 1.8f));
                // The gate slot comes from the prefab name's stable hash, so it lands in the same
                // place on every build.
                int gap = Mathf.Abs(StringExtensionMethods.GetStableHashCode(pen.Prefab)) % posts;
                for (int k = 0; k < posts; k++)
                {
                    // With integer k this skips exactly the one post where k equals gap, leaving
                    // the gate opening.
                    if (Mathf.Abs(k - gap) < 0.5f) continue;     // the gate
                    float a = k * Mathf.PI * 2f / posts;
                    float x = pen.Centre.x + Mathf.Cos(a) * r;
                    float z = pen.Centre.y + Mathf.Sin(a) * r;
                    // Posts that would stand in water are dropped, leaving extra holes in the
                    // ring.
                    if (inst.Realm.Layout.IsWater(x, z)) continue;
                    // The y scale divides 1.1 by pole.B.size.y with a 0.5 floor on the divisor,
                    // keeping posts a similar height across pole models.
                    FefRealmBuild.PlaceBase(pole, inst.World(x, z, -0.1f),
                        Quaternion.identity,
                        new Vector3(0.7f, 1.1f / Mathf.Max(0.5f, pole.B.size.y),
                            0.7f), parent);
                    rails++;
                }
            }
            return rails;
        }

        // ---------------- the host works (ServerSide, every 10 s)

        public static void ServerTick(float dt)
        {
            // Only the server spawns, and only once the networking and ZDO singletons exist.
            if (!On) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || ZNetScene.instance == null || ZDOMan.instance == null) return;
            s_tick -= dt;
            if (s_tick > 0f) return;
            s_tick = 10f;
            List<Vector3> pos = FefV170World.PlayerPositions();
            // With nobody online no place is topped up, so the daily check waits for a player.
            if (pos.Count == 0) return;
            int day = FefRealmPlus.Day;
            // Iterates a copy so the record collection can change during the loop; each record
            // gets its own try so one failure doesn't stop the others.
            foreach (RealmRecord rec in FefRealm.Records.ToList())
            {
                try
                {
                    if (s_topped.TryGetValue(rec.Key, out int d) && d == day) continue;
                    FefRealmBuild.Instance inst = Shape(rec);
                    // A place is only handled while some player position passes inst.Contains with
                    // the 1.15 factor.
                    if (inst == null
                        || !pos.Any(p => inst.Contains(p, 1.15f)))
                        continue;
                    // The day is recorded before pens are built or counted, so a place that throws
                    // or has no pens is not retried until the day changes.
                    s_topped[rec.Key] = day;
                    List<Pen> pens = Pens(inst);
                    if (pens.Count == 0) continue;
                    // mark-scan: animals still alive keep their place in the pen
                    List<ZDO> marked = FefV170World.ZdosNear(inst.Anchor,
                        inst.Radius * 1.3f)
                        .Where(z => z.GetString(ZPenHash, "") == rec.Key).ToList();
                    int spawned = 0;
                    for (int p = 0; p < pens.Count; p++)
                    {
                        Pen pen = pens[p];
                        string key = rec.Key;
                        int hash = StringExtensionMethods.GetStableHashCode(pen.Prefab);
                        Vector3 centre = inst.World(pen.Centre.x, pen.Centre.y, 0f);
                        // An animal counts for this pen when its prefab matches and its patrol
                        // point (its position if unset) lies within 1 m of the pen centre; a pen
                        // with 3 hens and 1 survivor spawns 2.
                        int alive = marked.Count(z => z.GetPrefab() == hash
                            && Utils.DistanceXZ(z.GetVec3(
                                ZDOVars.s_patrolPoint, z.GetPosition()), centre) < 1f);
                        GameObject go = ZNetScene.instance.GetPrefab(pen.Prefab);
                        // A prefab missing from the scene skips only that pen.
                        if (go == null) continue;
                        // If more animals are alive than the pen holds, this loop runs zero times
                        // and nothing is removed.
                        for (int i = alive; i < pen.Count; i++)
                        {
                            if (SpawnOne(go, key, inst, pen, centre)) spawned++;
                        }
                    }
                    if (spawned > 0)
                    {
                        Spawned += spawned;
                        LastEvent = inst.Realm.Name + ": " + spawned
                            + " animals into their pens (day " + day + ").";
                        Jotunn.Logger.LogInfo("Realm Forge: " + LastEvent);
                    }
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Realm Forge pens (" + rec.Key + "): " + e.Message);
                }
            }
        }

        /// <summary>
        /// Prefers the live instance; otherwise builds one from the cached realm and keeps it in
        /// s_shape until that record's cached Realm object changes.
        /// </summary>
        private static FefRealmBuild.Instance Shape(RealmRecord rec)
        {
            FefRealmBuild.Instance live = FefRealm.Find(rec.Key);
            if (live != null) return live;
            Realm cached = FefRep.RealmOfCached(rec.Key);
            if (cached == null) return null;
            // Reference equality rather than content: any new Realm object for the key forces a
            // fresh MakeInstance.
            if (s_shape.TryGetValue(rec.Key, out FefRealmBuild.Instance hit)
                && ReferenceEquals(hit.Realm, cached))
                return hit;
            hit = FefRealmBuild.MakeInstance(rec.Key, cached, rec.Slot);
            s_shape[rec.Key] = hit;
            return hit;
        }

        private static bool SpawnOne(GameObject prefab, string key,
            FefRealmBuild.Instance inst, Pen pen, Vector3 centre)
        {
            // Scatters each animal within 60% of the pen radius and 0.4 above the ground so they
            // don't spawn stacked.
            Vector2 j = UnityEngine.Random.insideUnitCircle * pen.Radius * 0.6f;
            Vector3 at = inst.World(pen.Centre.x + j.x, pen.Centre.y + j.y, 0.4f);
            GameObject go = UnityEngine.Object.Instantiate(prefab, at,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView view = go.GetComponent<ZNetView>();
            // An instance without a valid network view is destroyed and reported as not spawned,
            // so the counter only counts real spawns.
            if (view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return false;
            }
            ZDO zdo = view.GetZDO();
            // The pen mark is the realm key; ServerTick counts it, and IsPen, Keep and both
            // patches test it for non-empty.
            zdo.Set(ZPen, key);
            // Spawn and patrol points are the pen centre, which is what ServerTick's 1 m test and
            // Keep's return point read.
            zdo.Set(ZDOVars.s_spawnPoint, centre);
            zdo.Set(ZDOVars.s_patrolPoint, centre);
            zdo.Set(ZDOVars.s_patrol, true);
            zdo.Set(ZDOVars.s_tamed, true);
            Character ch = go.GetComponent<Character>();
            if (ch != null)
            {
                // The tamed flag and level are set on the component too, alongside the ZDO values
                // written above.
                ch.m_tamed = true;
                ch.SetLevel(1);
            }
            return true;
        }

        public static bool IsPen(Component c)
        {
            // Any non-empty pen mark qualifies, whichever realm it names.
            ZNetView view = c?.GetComponent<ZNetView>();
            return view != null && view.IsValid()
                && !string.IsNullOrEmpty(view.GetZDO().GetString(ZPenHash, ""));
        }

        // herding: a pen animal may graze BESIDE its pen but not run far off
        public static void Keep()
        {
            // Runs at most every 2 s of game time on each machine, which handles only the
            // characters it owns.
            if (Time.time < s_keep) return;
            s_keep = Time.time + 2f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c is Player) continue;
                ZNetView view = c.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                ZDO zdo = view.GetZDO();
                if (string.IsNullOrEmpty(zdo.GetString(ZPenHash, ""))) continue;
                Vector3 home = zdo.GetVec3(ZDOVars.s_patrolPoint,
                    c.transform.position);
                BaseAI ai = c.GetBaseAI();
                // Wandering ranges above 5 are cut to 4 so the animal grazes near the pen; ranges
                // of 5 or less are left alone.
                if (ai != null && ai.m_randomMoveRange > 5f) ai.m_randomMoveRange = 4f;
                float d = Utils.DistanceXZ(home, c.transform.position);
                // Beyond 16 m on the flat the animal is moved back onto its patrol point, half a
                // metre up, with its velocity cleared so it doesn't keep sliding.
                if (d > 16f)
                {
                    c.transform.position = home + Vector3.up * 0.5f;
                    Rigidbody rb = c.GetComponent<Rigidbody>();
                    if (rb != null) rb.velocity = Vector3.zero;
                    Herded++;
                }
            }
        }
    }

    // the refusal for the wheel: a pen animal won't follow anyone
    [HarmonyPatch(typeof(Tameable), "Interact")]
    public static class FefPenAnimals_Command_Patch
    {
        /// <summary>
        /// A held interaction passes through to the game unchanged; otherwise a pen animal shows
        /// who owns it and returns false with the original method skipped.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user,
            bool hold, ref bool __result)
        {
            try
            {
                if (hold || !FefPenAnimals.IsPen(__instance)) return true;
                FefRealmBuild.Instance inst = FefRealm.InstanceAt(__instance.transform.position);
                if (user is Player lp)
                    lp.Message(MessageHud.MessageType.Center,
                        FefLoc.L("It belongs to " + (inst?.Realm?.Name ?? "the village")
                            + " - it won't follow you."));
                FefPenAnimals.Refused++;
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }

    // pen animals don't breed
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    public static class FefPenAnimals_Breed_Patch
    {
        private static bool Prefix(Procreation __instance)
        {
            // Returning false skips Procreate for pen animals; on error breeding proceeds
            // normally.
            try { return !FefPenAnimals.IsPen(__instance); }
            catch { return true; }
        }
    }

    // ==================================================================
    //  THE WORLD (1.7.0): the townsfolk's schedule, the animal pens and
    //  the trade hooks, with the pack's custom RPC between host and
    //  clients.
    // ==================================================================
    public static class FefV170World
    {
        public const string Rpc = "FEF_V170";
        /// <summary>
        /// The ZRoutedRpc instance the handler was registered on, used to register again when a new
        /// instance appears.
        /// </summary>
        private static ZRoutedRpc s_rpcFor;

        public static void Init(ConfigFile cfg)
        {
            FefSchedule.Init(cfg);
            FefPenAnimals.Init(cfg);
            FefV170Trade.Init(cfg);
        }

        public static void Commands()
        {
            // Both commands run locally and print text built on this machine.
            FefAdmin.Add("schedule", "Townsfolk's day here: the hour, where each one is going, and the town-work counters ([3 Realm Forge] LiveClock, TownWork, GuardsFight).",
                false).Local = a => FefAdmin.Out(FefSchedule.Status());
            FefAdmin.Add("pens", "The animal pens of the place you're in ([3 Realm Forge] LiveAnimals).",
                false).Local = a => FefAdmin.Out(PensText());
            FefV170Trade.Commands();
        }

        private static string PensText()
        {
            Player p = Player.m_localPlayer;
            FefRealmBuild.Instance inst = p != null
                ? FefRealm.InstanceAt(p.transform.position) : null;
            // Answers from the local player's position, so it needs a local player inside a place.
            if (inst == null) return "Stand in a Realm Forge place first.";
            if (!FefPenAnimals.On)
                return "[3 Realm Forge] LiveAnimals is off: still-life hens only.";
            List<FefPenAnimals.Pen> pens = FefPenAnimals.Pens(inst);
            if (pens.Count == 0) return inst.Realm.Name + " keeps no animals.";
            // Counts loaded live pen animals inside the place, which can differ from the planned
            // counts while animals are unloaded or dead.
            int loaded = Character.GetAllCharacters().Where(c => c != null
                && !c.IsDead() && FefPenAnimals.IsPen(c)
                && inst.Contains(c.transform.position, 1.15f)).Count();
            string line = inst.Realm.Name + " keeps: "
                + string.Join(", ", pens.Select(pn => pn.Count + " " + pn.Prefab))
                + ". Loaded near you: " + loaded + ".";
            return line + (string.IsNullOrEmpty(FefPenAnimals.LastEvent) ? ""
                : "\nLast: " + FefPenAnimals.LastEvent);
        }

        /// <summary>
        /// The two server ticks are wrapped separately so a failure in one doesn't stop the other.
        /// </summary>
        public static void Always()
        {
            EnsureRpc();
            try { FefPenAnimals.ServerTick(Time.deltaTime); }
            catch (Exception e) { Jotunn.Logger.LogWarning("fef pens: " + e.Message); }
            try { FefV170Trade.ServerTick(Time.deltaTime); }
            catch (Exception e) { Jotunn.Logger.LogWarning("fef 1.7.0 server: " + e.Message); }
        }

        public static void Tick(Player p)
        {
            FefSchedule.Tick();
            // Keep runs from the per-player tick, so each client keeps its own owned animals
            // herded.
            FefPenAnimals.Keep();
            FefV170Trade.Tick(p);
        }

        // ---------------- the pack's custom RPC ("s:"/"c:" lines)

        private static void EnsureRpc()
        {
            ZRoutedRpc api = ZRoutedRpc.instance;
            // Registration happens once per ZRoutedRpc instance; reconnecting creates a new one
            // and triggers registration again.
            if (api == null || ReferenceEquals(api, s_rpcFor)) return;
            s_rpcFor = api;
            try
            {
                // Errors inside a handled line are logged, not thrown back into the RPC dispatch.
                api.Register<string>(Rpc, (sender, line) =>
                {
                    try { Receive(sender, line); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("fef 1.7.0 rpc: " + e.Message); }
                });
            }
            catch (ArgumentException) { }
        }

        public static void ToServer(string line)
        {
            EnsureRpc();
            // Without an RPC system or network, or when already on the server, the line is handled
            // directly with the local UID (0 without ZNet).
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer())
            {
                Receive(ZNet.instance != null ? ZNet.GetUID() : 0L, "s:" + line);
                return;
            }
            // The routed call without a target peer is used to reach the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, new object[] { "s:" + line });
        }

        public static void ToClient(long peer, string line)
        {
            // Lines addressed to this machine, to peer 0, or sent with no network are handled
            // locally as client lines.
            if (ZRoutedRpc.instance == null || ZNet.instance == null
                || peer == ZNet.GetUID() || peer == 0L)
            {
                Receive(peer, "c:" + line);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, Rpc, new object[] { "c:" + line });
        }

        private static void Receive(long sender, string line)
        {
            // Only the two-character prefix decides the route; the rest is split on '|' into
            // fields.
            if (string.IsNullOrEmpty(line) || line.Length < 2) return;
            if (line.StartsWith("s:"))
            {
                // Server lines are acted on only by the server or when no network exists.
                if (ZNet.instance == null || ZNet.instance.IsServer())
                    FefV170Trade.OnServer(sender, line.Substring(2).Split('|'));
            }
            else if (line.StartsWith("c:"))
                FefV170Trade.OnClient(line.Substring(2).Split('|'));
        }

        /// <summary>
        /// Replaces the field separator and newlines so a value can't break the '|'-split message
        /// into extra fields.
        /// </summary>
        public static string Esc(string s) =>
            (s ?? "").Replace("|", "/").Replace("\n", " ");

        // positions of the local player and of every connected peer
        public static List<Vector3> PlayerPositions()
        {
            List<Vector3> pos = new List<Vector3>();
            Player me = Player.m_localPlayer;
            // The local player counts only while alive; peers count whenever their reference
            // position is non-zero.
            if (me != null && !me.IsDead()) pos.Add(me.transform.position);
            ZNet net = ZNet.instance;
            if (net != null)
                foreach (ZNetPeer peer in net.GetPeers())
                    if (peer != null && peer.m_refPos != Vector3.zero)
                        pos.Add(peer.m_refPos);
            return pos;
        }

        // the ZDO sweep for the pens' mark-scans
        public static List<ZDO> ZdosNear(Vector3 centre, float radius)
        {
            List<ZDO> found = new List<ZDO>();
            ZDOMan zm = ZDOMan.instance;
            if (zm == null || zm.m_objectsBySector == null) return found;
            Vector2s sz = ZoneSystem.GetZone(centre);
            // Sectors are taken as 64 m wide with one extra ring: radius 100 gives ceil(1.56) + 1
            // = 3, a 7 by 7 block of sectors around the centre's zone.
            int rz = Mathf.CeilToInt(radius / 64f) + 1;
            for (int dx = -rz; dx <= rz; dx++)
                for (int dy = -rz; dy <= rz; dy++)
                {
                    ZoneSystem.SectorIndex ix = ZoneSystem.SectorToIndex(sz.x + dx, sz.y + dy);
                    // Index 0 and indices past the sector array are skipped.
                    if (ix.Sector == 0 || ix.Sector >= zm.m_objectsBySector.Length) continue;
                    List<ZDO> sec = zm.m_objectsBySector[(int)ix.Sector];
                    if (sec == null) continue;
                    foreach (ZDO z in sec)
                        if (z != null && z.IsValid()
                            && Utils.DistanceXZ(z.GetPosition(), centre) <= radius)
                            found.Add(z);
                }
            return found;
        }
    }
}
