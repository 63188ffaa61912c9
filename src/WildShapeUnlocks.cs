/*
 * Keeps, for each player, a log of bestiary species they have seen in person, which unlocks those
 * species as Wild Shape forms. The log is a sorted, pipe-joined string in Player.m_customData.
 * Every read parses it again into a fresh set, and every change writes the whole set back. The
 * Update patch drives Tick for the local player. Every two seconds Tick matches the prefab hashes
 * of networked instances against the Sources table and unlocks any species found within
 * SightRange. The Load patch runs Migrate once per player, which gives a player who is a druid at
 * that load every picker species.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // "You've studied the X": sighting any living member of a bestiary species
    // nearby is the study that unlocks it as a Wild Shape form. The log lives on
    // the player.
    public static class WildShapeUnlocks
    {
        // Seen as a pipe list, stored in Player.m_customData as a string.
        const string SeenKey       = "fef_ws_seen";
        /// <summary>
        /// Only the presence of this key is checked; "1" is just a filler value.
        /// </summary>
        const string MigratedKey   = "fef_ws_v";

        // bestiary species -> its prefabs
        static readonly Dictionary<string, string[]> Sources = new Dictionary<string, string[]>
        {
            { "boar",    new[] { "Boar", "Boar_piggy" } },
            { "bear",    new[] { "Bjorn", "Unbjorn" } },
            { "wolf",    new[] { "Wolf", "Wolf_cub" } },
            { "deer",    new[] { "Deer" } },
            { "neck",    new[] { "Neck" } },
            { "lox",     new[] { "Lox", "Lox_Calf" } },
            { "moose",   new[] { "Moose" } },
            { "asksvin", new[] { "Asksvin", "Asksvin_hatchling" } },
            { "gull",    new[] { "Seagal" } },
            { "crow",    new[] { "Crow" } },
            { "bat",     new[] { "Bat" } },
            { "volture", new[] { "Volture" } },
            { "seal",    new[] { "Seal" } },
            { "fish",    new[] { "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6",
                                 "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" } },
            // The mod's own bestiary creatures
            { "giantrat",    new[] { "FEF_GiantRat" } },
            { "giantfrog",   new[] { "FEF_GiantFrog" } },
            { "giantsnake",  new[] { "FEF_GiantPoisonousSnake" } },
            { "giantspider", new[] { "FEF_GiantSpider" } },
            { "stirge",  new[] { "FEF_Stirge" } },
            { "airelemental", new[] { "FEF_AirElemental" } },
            { "owlbear", new[] { "FEF_Owlbear" } }
        };

        /// <summary>
        /// Built lazily from Sources, so one species can have several prefabs (e.g. "Wolf" and
        /// "Wolf_cub" both map to "wolf").
        /// </summary>
        static Dictionary<int, string> s_hashToSpecies;
        static Dictionary<int, string> HashToSpecies
        {
            get
            {
                if (s_hashToSpecies != null) return s_hashToSpecies;
                s_hashToSpecies = new Dictionary<int, string>();
                foreach (var kv in Sources)
                    foreach (string pre in kv.Value)
                        s_hashToSpecies[pre.GetStableHashCode()] = kv.Key;
                return s_hashToSpecies;
            }
        }

        /// <summary>
        /// Returns a new set each call, so callers must pass any changes to Save. A null player or
        /// a missing entry gives an empty set, and empty segments are skipped.
        /// </summary>
        public static HashSet<string> Seen(Player p)
        {
            HashSet<string> set = new HashSet<string>();
            string v;
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(SeenKey, out v) && !string.IsNullOrEmpty(v))
                foreach (string s in v.Split('|')) if (s.Length > 0) set.Add(s);
            return set;
        }

        public static bool IsUnlocked(Player p, string species)
        {
            return Seen(p).Contains(species);
        }

        public static void Unlock(Player p, string species, bool announce)
        {
            if (p == null || string.IsNullOrEmpty(species)) return;
            HashSet<string> set = Seen(p);
            // A species already logged returns here, so repeat sightings neither save nor announce
            // again.
            if (!set.Add(species)) return;
            Save(p, set);
            // Non-druids still get the species logged, but only druids see the message and the
            // journal entry.
            if (announce && PlayerClass.Get(p) == "Druid")
            {
                string name = FefWildShapeForms.DisplayName(species);
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You've studied the " + name + ". You can now Wild Shape into it!"), 0, null);
                FairyJournal.Log(p, "Studied a " + name + " (new Wild Shape form)");
            }
        }

        public static void UnlockAll(Player p)
        {
            HashSet<string> set = Seen(p);
            // Adds the picker's species list, not the Sources keys, so the result can include
            // species that Tick never detects.
            foreach (string s in FairyClassAbilities.WildShapePickerSpecies) set.Add(s);
            Save(p, set);
        }

        public static void Reset(Player p)
        {
            if (p == null || p.m_customData == null) return;
            // Only the log is cleared; the migration marker stays, so Migrate won't grant
            // everything again.
            p.m_customData.Remove(SeenKey);
        }

        static void Save(Player p, HashSet<string> set)
        {
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            // An empty set removes the entry rather than storing an empty string.
            if (set.Count == 0) { p.m_customData.Remove(SeenKey); return; }
            // Sorting keeps the stored string the same for the same set, e.g. {"wolf", "boar"} ->
            // "boar|wolf".
            p.m_customData[SeenKey] = string.Join("|", set.OrderBy(x => x));
        }

        // Existing druids keep every form they already had. Runs once per player,
        // guarded by the marker.
        public static void Migrate(Player p)
        {
            if (p == null) return;
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            // The marker is written whatever the class, so a player who becomes a druid after
            // their first load is never migrated.
            if (p.m_customData.ContainsKey(MigratedKey)) return;
            if (PlayerClass.Get(p) == "Druid") UnlockAll(p);
            p.m_customData[MigratedKey] = "1";
        }

        // --- Detection ------------------------------------------------------

        // Every 2 s, any instance of a bestiary species within 30 m of the
        // local druid counts as studied.
        public const float SightRange = 30f;
        /// <summary>
        /// Static, so one throttle is shared by whichever local player is ticking.
        /// </summary>
        static float s_nextScan;

        public static void Tick(Player p)
        {
            if (p == null || p != Player.m_localPlayer || Time.time < s_nextScan) return;
            // The next scan time is set before the class check, so non-druids are also polled only
            // every two seconds.
            s_nextScan = Time.time + 2f;
            if (PlayerClass.Get(p) != "Druid" || ZNetScene.instance == null) return;
            HashSet<string> seen = Seen(p);
            // Skips the scan once the log holds at least as many entries as Sources has species.
            if (seen.Count >= Sources.Count) return;
            Vector3 me = p.transform.position;
            float rangeSqr = SightRange * SightRange;
            foreach (var kv in ZNetScene.instance.m_instances)
            {
                ZDO zdo = kv.Key;
                if (zdo == null) continue;
                string species;
                if (!HashToSpecies.TryGetValue(zdo.GetPrefab(), out species) || seen.Contains(species)) continue;
                // Compares squared distances, 30 m against 900, to avoid a square root.
                if ((zdo.GetPosition() - me).sqrMagnitude > rangeSqr) continue;
                Unlock(p, species, true);
                // Marks the species locally so later instances of it in this pass are skipped;
                // Unlock itself has already saved the log.
                seen.Add(species);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    public static class WildShapeUnlocks_Load_Patch
    {
        static void Postfix(Player __instance) { WildShapeUnlocks.Migrate(__instance); }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class WildShapeUnlocks_Update_Patch
    {
        static void Postfix(Player __instance)
        {
            // Tick checks for the local player as well, so this guard only avoids the call.
            if (__instance == Player.m_localPlayer) WildShapeUnlocks.Tick(__instance);
        }
    }
}
