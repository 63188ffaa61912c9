/*
 * Audits each bestiary creature's spawn entries against its bestiary row, then spawns every
 * creature once to confirm it arrives alive and above ground, and writes a markdown report. Run is
 * a coroutine of steps. The first step groups all spawn entries by prefab name through Registered,
 * grades them with Check and fills the table lines. Then, for each batch of six, one step
 * instantiates the creatures in front of the player and the next inspects and removes them. The
 * steps share the lines list, the spawned list and the spawnProblems dictionary, so each check
 * step depends on the spawn step just before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest266
    {
        /// <summary>
        /// Throws with the given message when the condition is false, which is how a step reports
        /// failure.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// A null filter matches every id; otherwise it is a case-insensitive substring test, so
        /// "wolf" matches "DireWolf".
        /// </summary>
        static bool Match(string id, string filter) =>
            filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        // Prefab name -> its spawn entries, looked up for the whole game.
        public static Dictionary<string, List<SpawnSystem.SpawnData>> Registered()
        {
            var map = new Dictionary<string, List<SpawnSystem.SpawnData>>();
            // A set, because the same list can be reached through a spawn system and through the
            // scene search.
            var lists = new HashSet<SpawnSystemList>();
            foreach (var sys in SpawnSystem.m_instances)
                if (sys != null) foreach (var l in sys.m_spawnLists) if (l != null) lists.Add(l);
            // Inactive lists are included, so lists that no live spawn system holds are still
            // found.
            foreach (var l in UnityEngine.Object.FindObjectsByType<SpawnSystemList>(
                FindObjectsInactive.Include, FindObjectsSortMode.None)) lists.Add(l);
            foreach (var list in lists)
                foreach (var s in list.m_spawners)
                {
                    if (s?.m_prefab == null) continue;
                    // Groups entries under their prefab name, creating the list on first sight.
                    if (!map.TryGetValue(s.m_prefab.name, out var l)) map[s.m_prefab.name] = l = new List<SpawnSystem.SpawnData>();
                    // An entry that is already in the list is not added a second time.
                    if (!l.Contains(s)) l.Add(s);
                }
            return map;
        }

        // Whatever is wrong with a spawn entry, measured against its bestiary row.
        public static List<string> Check(FefMonsterDef d, SpawnSystem.SpawnData s)
        {
            // An empty result means the entry matches its row.
            var p = new List<string>();
            if (!s.m_enabled) p.Add("disabled");
            if (s.m_biome != d.Biome) p.Add("biome " + s.m_biome + " (row says " + d.Biome + ")");
            // Chance must lie in (0, 100], so 0 and 150 are both reported.
            if (s.m_spawnChance <= 0 || s.m_spawnChance > 100) p.Add("chance " + s.m_spawnChance);
            if (s.m_spawnInterval < 60) p.Add("interval " + s.m_spawnInterval + " s");
            if (s.m_maxSpawned < 1) p.Add("max spawned " + s.m_maxSpawned);
            // For example, 3-2 is reported because the minimum exceeds the maximum, and 2-9
            // because the maximum is above 8.
            if (s.m_groupSizeMin < 1 || s.m_groupSizeMin > s.m_groupSizeMax || s.m_groupSizeMax > 8)
                p.Add("group " + s.m_groupSizeMin + "-" + s.m_groupSizeMax);
            if (s.m_maxLevel < 1 || s.m_maxLevel > 5 || s.m_minLevel > s.m_maxLevel) p.Add("stars " + s.m_minLevel + "-" + s.m_maxLevel);
            // Every creature must be able to spawn at night unless its row is DayOnly.
            if (!s.m_spawnAtNight && !d.DayOnly) p.Add("never at night");
            if (!s.m_spawnAtDay && !s.m_spawnAtNight) p.Add("never spawns");
            if (d.Has(MonAb.SunlightSensitivity) && s.m_spawnAtDay) p.Add("sunlight-sensitive but spawns by day");
            if (d.NightOnly && s.m_spawnAtDay) p.Add("night-only row spawns by day");
            if (d.Sea)
            {
                if (s.m_minOceanDepth <= 0) p.Add("sea creature without a minimum depth");
            }
            else
            {
                // A land entry may not reach below the biome's land floor; the 0.01 m slack
                // absorbs float rounding.
                if (s.m_minAltitude < FefBestiary.LandFloor(s.m_biome) - 0.01f) p.Add("spawns down to " + s.m_minAltitude + " m (under water)");
                if (s.m_maxOceanDepth > 0) p.Add("land creature over the ocean");
            }
            if (s.m_maxAltitude <= s.m_minAltitude) p.Add("altitude " + s.m_minAltitude + ".." + s.m_maxAltitude);
            return p;
        }

        [FefScope("spawnaudit", "v266",
            Doc = "every bestiary creature's spawn entry is sane (biome, day/night, altitude) and each spawns; filter = creature id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            var creatures = FefBestiaryData.All.Where(d => Match(d.Id, filter)).ToList();
            var lines = new List<string>();
            var spawned = new List<(FefMonsterDef, GameObject)>();
            var spawnProblems = new Dictionary<string, string>(); // creature -> a one-line reason
            // Saved so the report step can put god mode back the way it was.
            var god0 = player.InGodMode();

            yield return Step("spawnaudit: every creature's spawn entry is sane", () =>
            {
                var reg = Registered();
                var problems = new List<string>();
                // A missing NaturalSpawns setting counts as natural spawns being on.
                var natural = FefBestiary.NaturalSpawns == null || FefBestiary.NaturalSpawns.Value;
                foreach (var d in creatures)
                {
                    string verdict;
                    // Creatures without a home biome skip the lookup and always pass.
                    if (d.Biome == Heightmap.Biome.None) verdict = "(no home biome: summon, quest or campaign only) | - | ok";
                    else if (!natural || FefBestiary.IsDisabled(d) || (FefBestiary.SpawnChanceMultiplier != null && FefBestiary.SpawnChanceMultiplier.Value <= 0))
                        verdict = d.Biome + " | (natural spawns off for it) | ok";
                    else if (!reg.TryGetValue(d.PrefabName, out var entries) || entries.Count == 0)
                    {
                        verdict = d.Biome + " | - | **no spawn entry**";
                        problems.Add(d.Id + ": no spawn entry");
                    }
                    else
                    {
                        // The first entry is the main one and is compared with the row's Biome.
                        // Each later entry must have a biome listed in MoreSpawns.
                        var s = entries[0];
                        var p = Check(d, s);
                        foreach (var more in entries.Skip(1))
                            if (!d.MoreSpawns.Any(m => m.Biome == more.m_biome)) p.Add("an extra entry in " + more.m_biome + " the row doesn't name");
                        // Later entries are checked in full, but their biome mismatch is expected
                        // and dropped. Problems are tagged with the entry's biome and not
                        // repeated.
                        foreach (var more in entries.Skip(1))
                            foreach (var q in Check(d, more))
                                if (!q.StartsWith("biome ") && !p.Contains(q)) p.Add(q + " (" + more.m_biome + ")");
                        // Surplus entries are flagged only when they carry more than one distinct
                        // name.
                        if (entries.Count > 1 + d.MoreSpawns.Count && entries.Select(x => x.m_name).Distinct().Count() > 1) p.Add(entries.Count + " entries");
                        foreach (var q in p) problems.Add(d.Id + ": " + q);
                        // The verdict fills the Biome, Spawn entry and Problems cells, with
                        // problems shown in bold.
                        verdict = d.Biome + " | " + s.m_spawnChance.ToString("0.##") + "% / " + s.m_spawnInterval.ToString("0") + " s, max " + s.m_maxSpawned +
                            ", group " + s.m_groupSizeMin + "-" + s.m_groupSizeMax + ", " + (s.m_spawnAtDay ? "day+night" : "night") +
                            ", alt " + s.m_minAltitude.ToString("0.#") + (d.Sea ? ", depth " + s.m_minOceanDepth.ToString("0") + "+" : "") +
                            (string.IsNullOrEmpty(s.m_requiredGlobalKey) ? "" : ", after " + s.m_requiredGlobalKey) +
                            " | " + (p.Count > 0 ? "**" + string.Join("; ", p) + "**" : "ok");
                    }
                    lines.Add("| " + d.Name + " | " + d.Cr + " | " + verdict);
                }
                Log("  " + creatures.Count + " creatures, " + reg.Count + " prefabs in the spawn lists, " +
                    creatures.Count(d => d.Biome == Heightmap.Biome.None) + " without a home biome");
                // Only the first 15 problems are logged, but the failure message carries the full
                // count.
                foreach (var p in problems.Take(15)) Log("  BREAK " + p);
                E(problems.Count == 0, problems.Count + " spawn problems (see the log)");
            }, 0.1f);

            // Batches of six, so 14 creatures give batches starting at 0, 6 and 12, sized 6, 6 and
            // 2.
            for (int done = 0; done < creatures.Count; done += 6) {
            var chunk = creatures.Skip(done).Take(6).ToList();
            yield return Step("spawnaudit: spawn " + string.Join(", ", chunk.Select(d => d.Id).ToArray()), () =>
            {
                // God mode keeps the player alive while the creatures are spawned nearby.
                player.SetGodMode(true);
                var dir = player.transform.forward; dir.y = 0; dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
                var side = Vector3.Cross(Vector3.up, dir);
                for (int i = 0; i < chunk.Count; i++)
                {
                    var d = chunk[i];
                    var prefab = ZNetScene.instance.GetPrefab(d.PrefabName);
                    if (prefab == null) { spawnProblems[d.Id] = "no prefab"; continue; }
                    // Even slots sit 18 m ahead and odd slots 24 m. Sideways they are spaced 7 m
                    // apart around the centre, so a batch of six sits at -21, -14, -7, 0, 7 and 14
                    // m.
                    var pos = player.transform.position + dir * (18 + i % 2 * 6) + side * ((i - chunk.Count / 2f) * 7);
                    // Lifts the position to just above solid ground when the ground height is
                    // found.
                    if (ZoneSystem.instance.GetSolidHeight(pos, out var h, 1000)) pos.y = h + 0.3f;
                    // Each creature faces back toward the player.
                    var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-dir));
                    FefSelfTest186.Inert(go); spawned.Add((d, go));
                }
            }, 1.5f);

            yield return Step("spawnaudit: check and remove batch " + (done / 6 + 1), () =>
            {
                foreach (var (d, go) in spawned)
                {
                    // A destroyed object is recorded as vanished.
                    if (go == null) { spawnProblems[d.Id] = "vanished"; continue; }
                    var c = go.GetComponent<Character>();
                    if (c == null) { spawnProblems[d.Id] = "no Character"; }
                    else if (c.IsDead() || c.GetHealth() <= 0) spawnProblems[d.Id] = "dead on arrival";
                    else if (ZoneSystem.instance.GetSolidHeight(go.transform.position, out var h, 1000) && go.transform.position.y < h - 1.5f && !d.Sea)
                        spawnProblems[d.Id] = "fell through the ground (" + (go.transform.position.y - h).ToString("0.0") + " m)";
                    FefSelfTest186.Remove(go);
                }
                // Cleared so the next check step sees only its own batch.
                spawned.Clear();
                // Fails only for this batch's creatures, so an earlier batch's failures are not
                // reported again.
                var bad = chunk.Where(d => spawnProblems.ContainsKey(d.Id)).ToList();
                E(bad.Count == 0, string.Join("; ", bad.Select(d => d.Id + ": " + spawnProblems[d.Id]).ToArray()));
            }, 0.3f);
            }

            yield return Step("spawnaudit: report", () =>
            {
                player.SetGodMode(god0);
                var sb = new StringBuilder();
                sb.AppendLine("# Spawn audit: every bestiary creature (bestiary plan §0.7)");
                sb.AppendLine();
                sb.AppendLine("Written by the selftest `spawnaudit` (v266). Creatures: " + creatures.Count +
                    ", spawned one each: " + (creatures.Count - spawnProblems.Count) + " ok.");
                sb.AppendLine();
                sb.AppendLine("| Creature | CR | Biome | Spawn entry | Problems |");
                sb.AppendLine("|---|---|---|---|---|");
                foreach (var l in lines) sb.AppendLine(l + " |");
                // Overwrites any previous report in the BepInEx root folder.
                var path = Path.Combine(Paths.BepInExRootPath, "fef-spawn-audit.md");
                File.WriteAllText(path, sb.ToString());
                Log("  report " + path);
            }, 0.1f);
        }
    }
}
