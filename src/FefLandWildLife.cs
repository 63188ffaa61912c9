/*
 * FefWild runs travel encounters on a distance clock. Tick adds the player's horizontal movement
 * to Travelled until it nears Next. It then warns, and 2.5 s later spawns a group chosen by
 * Encounter from the hostile entries of the live spawn table, rolling a new Next. Every 6 s Tick
 * also runs Sweep, which destroys owned hostile creatures that WhyKept does not spare. Sweep also
 * rebuilds s_nests, the nest list that WhyKept reads. Two Harmony patches stop the spawn system's
 * hostile spawns and random events while encounters are on, unless raids are allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Wild encounters: with hostile creatures kept out of the open world, travel is
    // run by a distance clock. Walk far enough and a group from the local spawn table
    // intercepts you. The world's own hostiles outside camps, nests and dungeons
    // are cleared so the wild stays empty between encounters.
    public static class FefWild
    {
        /// <summary>
        /// Mode holds "Auto", "On" or "Off" and is read by On; Distance is the mean metres between
        /// encounters, in the range 100 to 5000.
        /// </summary>
        public static ConfigEntry<string> Mode;
        public static ConfigEntry<float> Distance;
        public static ConfigEntry<bool> Raids;
        public static ConfigEntry<bool> ClearWild;

        /// <summary>
        /// A bool under this hash marks each encounter creature's ZDO, so WhyKept never clears it.
        /// </summary>
        public static readonly int ZEnc = StringExtensionMethods.GetStableHashCode("fef_enc");

        /// <summary>
        /// Metres counted toward Next. Next starts at -1, meaning not yet rolled, and Tick rolls it
        /// on its first active call.
        /// </summary>
        public static float Travelled;
        public static float Next = -1f;
        public static string Last = "";
        public static string LastWhy = "";
        public static int Spawned;
        public static int Cleared;
        /// <summary>
        /// The position from the previous Tick. When s_have is false, the next Tick only records
        /// the position and adds no distance.
        /// </summary>
        static Vector3 s_lastPos;
        static bool s_have;
        static float s_nextSweep;
        /// <summary>
        /// The cached Safe result and its reason, kept for 0.5 s or until a different player is
        /// ticked.
        /// </summary>
        static bool s_safe;
        static string s_safeWhy;
        static float s_safeUntil;
        static Player s_safeFor;
        /// <summary>
        /// The time at which an announced encounter fires, or -1 when none is pending.
        /// </summary>
        static float s_warnAt = -1f;

        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            Mode = cfg.Bind("2 Turn-based", "WildEncounters", "Auto", FairyRacePlugin.AdminOnly("No hostile creatures roam the wild; fights come as encounters (like Realm Forge places). Auto: on whenever turn-based fights are set to everywhere. Camps, villages, dungeons and creature nests keep their monsters.", new BepInEx.Configuration.AcceptableValueList<string>("Auto", "On", "Off")));
            Distance = cfg.Bind("2 Turn-based", "EncounterDistance", 415f, FairyRacePlugin.AdminOnly("Wild encounters: about how many metres you travel between encounters (a bit less at night).", new BepInEx.Configuration.AcceptableValueRange<float>(100f, 5000f)));
            // A saved value of exactly 450 is rewritten to 415; any other value is left as it is.
            if (Mathf.Abs(Distance.Value - 450f) < 0.01f) Distance.Value = 415f; // retune last release's packaged default once
            Raids = cfg.Bind("2 Turn-based", "EncounterRaids", false, FairyRacePlugin.AdminOnly("Wild encounters: let raids on your base still happen."));
            ClearWild = cfg.Bind("2 Turn-based", "EncounterClearWild", true, FairyRacePlugin.AdminOnly("Wild encounters: hostile creatures already wandering the wild (outside camps, nests and dungeons) are cleared away."));
        }

        // Follows turn-based 'everywhere'.
        public static bool On
        {
            get
            {
                // Any value other than On or Off, compared without case, behaves as Auto and
                // follows the turn-based everywhere setting.
                string m = Mode != null ? Mode.Value : "Auto";
                if (string.Equals(m, "On", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(m, "Off", StringComparison.OrdinalIgnoreCase)) return false;
                return FefCombat.EverywhereOn;
            }
        }

        // A creature prefab that hunts players: not a player, not passive, and with a monster AI.
        public static bool Hostile(GameObject prefab)
        {
            if (prefab == null) return false;
            Character c = prefab.GetComponent<Character>();
            if (c == null || c is Player) return false;
            // Creatures in the AnimalsVeg or Players faction are never hostile, even when they
            // carry a MonsterAI.
            if (c.m_faction == Character.Faction.AnimalsVeg || c.m_faction == Character.Faction.Players) return false;
            return prefab.GetComponent<MonsterAI>() != null;
        }

        /// <summary>
        /// Each Sweep replaces this list, so WhyKept sees the nests from the last sweep and none
        /// before the first one.
        /// </summary>
        static List<SpawnArea> s_nests = new List<SpawnArea>();

        // A creature in a sanctuary is kept.
        public static bool Kept(Character c)
        {
            return WhyKept(c) != null;
        }

        // Why a creature is left alone, or null to clear it.
        public static string WhyKept(Character c)
        {
            Vector3 pos = c.transform.position;
            // A position above 1000 m is treated as a dungeon, as Safe does for players.
            if (Character.InInterior(pos) || pos.y > 1000f) return "dungeon";
            if (c.IsBoss() || c.IsTamed() || FefCombat.IsFriendly(c)) return "boss/tame";
            ZDO zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // Creatures spawned by Encounter, or carrying the FefDm.ZSpawn flag, are spared.
            if (zdo != null && (zdo.GetBool(ZEnc, false) || zdo.GetBool(FefDm.ZSpawn, false))) return "encounter/DM";
            try
            {
                // Errors from the location lookups are ignored, and the check falls through to the
                // nests.
                Location loc = Location.GetLocation(pos, true);
                if (loc) return "location " + loc.name;
                if (Location.IsInsideLocation(pos, 12f)) return "near a location";
            }
            catch { }
            foreach (var na in s_nests)
                if (na != null && (na.transform.position - pos).sqrMagnitude < 45 * 45) return "nest " + na.name;
            // A creature that is already in the active fight's order under its "c:" ZDOID key is
            // spared.
            if (FefCombat.Active && FefCombat.Order.Any(e => e.Key == "c:" + c.GetZDOID())) return "in the fight";
            return null;
        }

        // --- The clock ---
        public static void Tick(Player p)
        {
            // When off or there is no player, s_have is cleared so the jump in position on
            // resuming is not counted as travel.
            if (p == null || !On) { s_have = false; return; }
            if (Next < 0) Next = Roll();

            Vector3 pos = p.transform.position;
            bool quiet = false;
            // During a fight the safety check is skipped; quiet stays false, but walking is still
            // false, and LastWhy keeps its old value.
            if (!FefCombat.Active)
            {
                // These walk the instance lists per frame, so they are sampled.
                if (Time.time >= s_safeUntil || !ReferenceEquals(s_safeFor, p))
                {
                    s_safe = Safe(p, out s_safeWhy);
                    s_safeUntil = Time.time + 0.5f; s_safeFor = p;
                }
                quiet = s_safe;
                LastWhy = s_safeWhy;
            }
            bool walking = !FefCombat.Active && !quiet;
            if (s_have && walking)
            {
                Vector3 d = pos - s_lastPos; d.y = 0f;
                float m = d.magnitude;
                // Only real locomotion counts (no jumps in position), and time on the road adds a little.
                if (m < 20f) Travelled += m * (EnvMan.IsNight() ? 1.4f : 1f);
                // On top of distance, each second of walking adds 0.5 m, even when standing still.
                Travelled += Time.deltaTime * 0.5f;
            }
            // Example: with Next at 400 and Travelled at 380, a fight cuts Travelled to 200.
            if (FefCombat.Active && Travelled > Next * 0.5f) Travelled = Next * 0.5f; // keeps its place between fights

            s_lastPos = pos; s_have = true;

            // The warning fires once, within 25 m of Next; s_warnAt being set blocks any repeat
            // until it fires.
            if (walking && Travelled >= Next - 25f && s_warnAt < 0)
            {
                s_warnAt = Time.time + 2.5f; // an encounter never lands unannounced
                p.Message(MessageHud.MessageType.Center, FefLoc.L(Warning(p)), 0, null);
            }
            if (s_warnAt > 0 && Time.time >= s_warnAt)
            {
                s_warnAt = -1f;
                // If the player is no longer walking, the counters stay unchanged. Travelled is
                // still within 25 m of Next, so the next walking frame warns again.
                if (walking) { Last = Encounter(p, false); Travelled = 0f; Next = Roll(); }
                // Got interrupted since: the warning has played; next step tries again.
            }

            if (Time.time >= s_nextSweep)
            {
                s_nextSweep = Time.time + 6f;
                // Sweeps run on their own 6 s timer, in or out of combat, paused or not.
                Sweep(p, false);
            }
        }

        public static float Roll()
        {
            // Seasons scale the whole encounter rate.
            return (Distance != null ? Distance.Value : 415f) * UnityEngine.Random.Range(0.6f, 1.4f) * FefSeason.EncounterMul;
        }

        public static bool Safe(Player p, out string why)
        {
            why = null;
            if (p.IsDead()) { why = "dead"; return true; }
            if (FefRealm.InstanceAt(p.transform.position) != null) { why = "in a realm"; return true; }
            if (p.InInterior() || p.transform.position.y > 1000f) { why = "in a dungeon"; return true; }
            if (p.IsAttached() || p.GetStandingOnShip() != null) { why = "aboard"; return true; }
            if (p.IsTeleporting() || p.IsSleeping() || p.InCutscene()) { why = "busy"; return true; }
            try
            {
                // Standing within 30 m of a player base area pauses the clock.
                if ((bool)EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.PlayerBase, 30f)) { why = "home"; return true; }
            }
            catch { }
            return false;
        }

        // --- The lead-in and the encounter ---

        static string Warning(Player p)
        {
            Heightmap.Biome b = Heightmap.Biome.Meadows;
            try { b = WorldGenerator.instance.GetBiome(p.transform.position); } catch { }
            // Meadows, Ocean and any other biome fall to the default, which depends on day or
            // night.
            switch (b)
            {
                case Heightmap.Biome.BlackForest: return "Branches snap somewhere close...";
                case Heightmap.Biome.Swamp: return "Something sloshes through the muck nearby...";
                case Heightmap.Biome.Mountain: return "A howl carries on the wind...";
                case Heightmap.Biome.Plains: return "Dust rises on the horizon...";
                case Heightmap.Biome.Mistlands: return "Clicking in the mist...";
                case Heightmap.Biome.AshLands: return "The ash stirs...";
                case Heightmap.Biome.DeepNorth: return "The snow shifts...";
                default: return EnvMan.IsNight() ? "Eyes in the dark..." : "You're being watched...";
            }
        }

        // The hostile spawn entries that could appear here, now, as
        // (prefab, chance) - the same table the world would use.
        public static List<SpawnSystem.SpawnData> Table(Vector3 pos)
        {
            var list = new List<SpawnSystem.SpawnData>();
            Heightmap.Biome biome = Heightmap.Biome.Meadows;
            try { biome = WorldGenerator.instance.GetBiome(pos); } catch { }
            bool ocean = false;
            // Terrain below height 29 counts as ocean; a failed lookup leaves it as land.
            try { ocean = WorldGenerator.instance.GetHeight(pos.x, pos.z) < 29f; } catch { }
            var seen = new HashSet<string>();
            foreach (var inst in SpawnSystem.m_instances)
            {
                if (inst == null) continue;
                foreach (var g in inst.m_spawnLists)
                    foreach (var d in g.m_spawners)
                    {
                        if (d == null || !d.m_enabled || d.m_devDisabled || d.m_prefab == null) continue;
                        if (!Hostile(d.m_prefab)) continue;
                        if ((d.m_biome & biome) == 0) continue;
                        if (!string.IsNullOrEmpty(d.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(d.m_requiredGlobalKey)) continue;
                        if (!string.IsNullOrEmpty(d.m_requiredPersistentEvent)) continue;
                        if (d.m_requiredEnvironments.Count > 0 && !EnvMan.instance.IsEnvironment(d.m_requiredEnvironments)) continue;
                        if (!d.m_spawnAtDay && EnvMan.IsDay()) continue;
                        if (!d.m_spawnAtNight && EnvMan.IsNight()) continue;
                        // Entries that need an ocean depth are used only at sea, and all others
                        // only on land.
                        if ((d.m_minOceanDepth > 0f) != ocean) continue;
                        if (!seen.Add(d.m_name + "/" + d.m_prefab.name)) continue; // two instances, same entry
                        list.Add(d);
                    }
                // Only the first non-null spawn system instance is scanned.
                break; // the set of enabled spawn lists is the same on every instance
            }
            return list;
        }

        // A weighted pick from the local table, in a group sized to the players nearby,
        // set on the traveller from in front of them.
        public static string Encounter(Player p, bool forced)
        {
            if (p == null) return "fef: no character loaded.";
            var table = Table(p.transform.position);
            if (table.Count == 0) return "Nothing hunts here right now.";
            // Weights are floored at 1, so entries with zero chance can still come up. Example:
            // chances 0 and 10 give weights 1 and 10, out of a total of 11.
            float total = table.Sum(s => Mathf.Max(1f, s.m_spawnChance));
            float roll = UnityEngine.Random.value * total;
            // table[0] is the fallback, in case rounding leaves the roll just above zero after the
            // loop.
            SpawnSystem.SpawnData pick = table[0];
            foreach (var s in table) { roll -= Mathf.Max(1f, s.m_spawnChance); if (roll <= 0) { pick = s; break; } }

            // The count includes the traveller when alive, so playing alone gives 1 and adds no
            // extra creatures.
            int guests = Player.GetAllPlayers().Count(o => o != null && !o.IsDead() && Vector3.Distance(o.transform.position, p.transform.position) < 40f);
            // Example: a group size of 2 to 3 with three players near gives 2 or 3, plus 2, so 4
            // or 5, capped at 6.
            int n = Mathf.Clamp(UnityEngine.Random.Range(pick.m_groupSizeMin, pick.m_groupSizeMax + 1) + Mathf.Min(2, guests - 1), 1, 6);
            // A solitary entry becomes a small pack 35% of the time: 2 for a lone player, at most
            // 3.
            if (pick.m_groupSizeMax <= 1 && UnityEngine.Random.value < 0.35f) n = Mathf.Min(3, 1 + guests);
            Vector3 approach = p.GetVelocity(); approach.y = 0f;
            // Below 1 m/s the player's facing is used instead of their velocity.
            if (approach.sqrMagnitude < 1f) approach = p.transform.forward;
            approach.Normalize();
            Vector3 at;
            if (!FindSpot(p.transform.position, approach, out at)) return "No room for an encounter here.";
            var spawned = new List<Character>();
            for (int i = 0; i < n; i++)
            {
                // The group stands in a 2.5 m circle, spaced evenly at 360/n degrees; a single
                // creature stands on the spot.
                Vector3 offset = Quaternion.Euler(0, i * (360f / n), 0) * Vector3.forward * (n == 1 ? 0f : 2.5f);
                Vector3 pos = at + offset;
                try { pos.y = ZoneSystem.instance.GetSolidHeight(pos) + 0.3f; } catch { }
                // Each creature is turned to face back along the approach, toward the player.
                GameObject go = (GameObject)UnityEngine.Object.Instantiate(pick.m_prefab, pos, Quaternion.LookRotation(-approach));
                var c = go.GetComponent<Character>();
                if (c == null) continue;
                try
                {
                    int level = pick.m_minLevel; float up = SpawnSystem.GetLevelUpChance(pos, pick);
                    while (level < pick.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= up) level++;
                    if (level > 1) c.SetLevel(level);
                }
                catch { }
                var zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
                // The ZEnc mark keeps Sweep from clearing the group.
                if (zdo != null) zdo.Set(ZEnc, true);
                spawned.Add(c);
            }
            Spawned += spawned.Count;
            // The banner uses the first spawned creature's localized name, or the entry name when
            // nothing spawned.
            string name = Localization.instance != null ? Localization.instance.Localize(spawned.FirstOrDefault()?.m_name ?? pick.m_name) : pick.m_name;
            foreach (var c in spawned)
            {
                var ai = c.GetComponent<MonsterAI>();
                if (ai == null) continue;
                try { ai.SetHuntPlayer(true); ai.m_targetCreature = p; ai.SetAlerted(true); } catch { }
            }
            // The banner is skipped while the self-test runs; the campaign log is still written.
            if (!FairySelfTest.Running) FefLegendaryHud.Banner("Encounter!", spawned.Count + " " + name + (spawned.Count > 1 ? "s" : ""));
            FefCampaign.Log("NOTE", p.GetPlayerName(), "Encounter: " + spawned.Count + " x " + name);
            return spawned.Count + " x " + name + " (" + pick.m_name + ")";
        }

        // In a ring out in front of the traveller, on dry land near their height,
        // or false when there is no room (islands, solid rock).
        static bool FindSpot(Vector3 from, Vector3 dir, out Vector3 at)
        {
            for (int i = 0; i < 10; i++)
            {
                // The first try is straight ahead, the next tries are within 75 degrees either
                // side, and tries 6 to 9 are turned 180 degrees to look behind.
                float a = (i == 0 ? 0f : UnityEngine.Random.Range(-75f, 75f)) + (i >= 6 ? 180f : 0f);
                // Candidates lie 13 to 17 m from the player.
                Vector3 cand = from + Quaternion.Euler(0, a, 0) * dir * UnityEngine.Random.Range(13f, 17f);
                float h;
                try { h = ZoneSystem.instance.GetSolidHeight(cand); }
                catch { continue; }
                bool land;
                // A spot counts as land when either the solid height or the terrain height is at
                // least 29.5; a failed terrain lookup counts as land.
                try { land = h >= 29.5f || WorldGenerator.instance.GetHeight(cand.x, cand.z) >= 29.5f; }
                catch { land = true; }
                // Spots more than 12 m above or below the player are rejected.
                if (!land || Mathf.Abs(h - from.y) > 12f) continue;
                at = new Vector3(cand.x, h + 0.3f, cand.z);
                return true;
            }
            // A point is still written before returning false, but Encounter gives up without
            // using it.
            at = from + dir * 15;
            return false;
        }

        // --- Keeping the wild hostile-free ---
        // Usable anywhere, creatures already standing around or not.
        public static int Sweep(Player p, bool force)
        {
            // force overrides the ClearWild setting, but never On.
            if (!On || ClearWild == null || (!ClearWild.Value && !force)) return 0;
            // SpawnAreas are the network's own inventory of where its creatures were placed.
            s_nests = new List<SpawnArea>(FefLive.Live<SpawnArea>(FefLive.Nests));
            int destroyed = 0;
            List<Character> all = Character.GetAllCharacters().ToList();
            foreach (var c in all)
            {
                if (c == null || c is Player || c.IsDead()) continue;
                if (!FefCombat.Fightable(c)) continue;
                // Only the peer that owns a creature destroys it.
                if (c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;
                if (FefRealm.InstanceAt(c.transform.position) != null) continue;
                // Unless forced, creatures within 35 m of the player are left alone, so nothing
                // vanishes in plain sight.
                if (!force && p != null && Vector3.Distance(p.transform.position, c.transform.position) < 35f) continue;
                if (Kept(c)) continue;
                c.m_nview.Destroy();
                destroyed++;
            }
            Cleared += destroyed;
            return destroyed;
        }

        // --- DM tools ---

        public static void Commands()
        {
            // Each command runs on the local client against the local player and prints the
            // returned text.
            FefAdmin.Add("wild", "Wild encounters: on or off, and how far to the next one.", false)
                .Local = a => FefAdmin.Out(Status(Player.m_localPlayer));
            FefAdmin.Add("wild encounter", "DM: an encounter from the local spawn table, now, in front of you.", true)
                .Local = a => FefAdmin.Out(Encounter(Player.m_localPlayer, true));
            FefAdmin.Add("wild clear", "DM: clear hostile creatures wandering the wild (not camps, nests or dungeons) right now.", true)
                .Local = a => FefAdmin.Out("Cleared " + Sweep(Player.m_localPlayer, true) + " creature(s) from the wild.");
        }

        public static string Status(Player p)
        {
            string why = null;
            // Safe is called here directly rather than read from Tick's cache.
            bool quiet = p != null && Safe(p, out why);
            return "Wild encounters: " + (On ? "on" : "off") + " (" + (Mode != null ? Mode.Value : "Auto")
                + ", turn-based " + FefCombat.ModeName + "). "
                + (On ? "Next in about " + Mathf.Max(0, Mathf.RoundToInt(Next - Travelled)) + " m"
                    + (quiet ? " (paused: " + why + ")" : "") + ". " : "")
                + (string.IsNullOrEmpty(Last) ? "" : "Last: " + Last + ". ")
                + "This session: " + Spawned + " met, " + Cleared + " cleared from the wild.";
        }
    }

    // --- Turn-based 'everywhere': the world's own hostile spawns are dropped ---
    // Encounters instantiate their creatures directly, so this does not touch them;
    // raids have their own toggle.
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    public static class FefWild_Spawn_Patch
    {
        public static int Blocked;
        static bool Prefix(SpawnSystem.SpawnData critter, bool eventSpawner)
        {
            // Spawns go through unchanged while encounters are off, and for any creature that is
            // not hostile.
            if (!FefWild.On || critter == null || !FefWild.Hostile(critter.m_prefab)) return true;
            // Event spawns go through only when raids are allowed.
            if (eventSpawner && FefWild.Raids != null && FefWild.Raids.Value) return true;
            // Counts each hostile spawn that is skipped.
            Blocked++;
            return false;
        }
    }

    // No raids while the wild is off-limits to monsters, unless they are allowed.
    [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
    public static class FefWild_Raids_Patch
    {
        /// <summary>
        /// Random events run only while encounters are off or raids are allowed.
        /// </summary>
        static bool Prefix() { return !FefWild.On || (FefWild.Raids != null && FefWild.Raids.Value); }
    }
}
