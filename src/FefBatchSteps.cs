/*
 * Runs the self-test for one bestiary creature as a coroutine: Creature yields a chain of Step
 * calls, each with a label, an action and a delay, and every action calls E, which throws on a
 * false check. The helpers spawn a prefab in front of the player, kill it with overwhelming
 * damage, poke it with a small blow, collect its spawn entries and search the world generator for
 * a spot in a biome and height band. The steps share locals captured by their lambdas (mon, fm,
 * ai, spot, home), so each one reads what earlier ones set. Order matters: the biome trip restores
 * the player's place and god mode, and each ability check respawns the creature first if it has
 * died.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// Steps for the batch self-test: every creature of the bestiary checked in turn - it exists, its
    /// spawn rules, its stats at home and in its own biome, and that its special behaviour is live:
    /// the flicker, the fright, the skittish flee, the passive temper, the blink and the healing touch.
    public static class FefBatchSteps
    {
        // ---------- for the tests ----------

        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// the ids a test walks: every creature, or only those a filter names ('+' or ',' between names)
        public static IEnumerable<string> Pick(string[] ids, string filter)
        {
            // A null or empty filter returns the whole array unchanged, so no filter means every
            // creature.
            if (string.IsNullOrEmpty(filter)) return ids;
            // Splits on both separators, trims and drops empty pieces, e.g. "Pixie + Sprite,,"
            // gives the two names Pixie and Sprite.
            var want = filter.Split('+', ',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // Keeps the order of ids and matches ignoring case; a filter name that matches no id
            // adds nothing, and ids is walked lazily.
            return ids.Where(i => want.Any(w => w.Equals(i, StringComparison.OrdinalIgnoreCase)));
        }

        /// removes every creature that is neither a player nor tame, and every drop on the ground,
        /// within r of the player
        private static void ClearAround(Player player, float r)
        {
            // Copies the list first, since destroying characters may change the live list while it
            // is walked.
            foreach (var cr in Character.GetAllCharacters().ToList())
            {
                // Players and tamed creatures are always kept.
                if (cr == null || cr.IsPlayer() || cr.IsTamed()) continue;
                // The distance is the full 3D one, so height counts too.
                if ((cr.transform.position - player.transform.position).magnitude > r) continue;
                var z = cr.GetComponent<ZNetView>();
                // Networked objects are removed through ZNetScene; anything without a valid view
                // is destroyed locally.
                if (z != null && z.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(cr.gameObject);
                else UnityEngine.Object.Destroy(cr.gameObject);
            }
            // Drops have no registry like characters, so every loaded ItemDrop is scanned.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                if (d == null || (d.transform.position - player.transform.position).magnitude > r) continue;
                var z = d.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(d.gameObject);
                else UnityEngine.Object.Destroy(d.gameObject);
            }
        }

        /// <summary>
        /// Puts the creature dist metres ahead along the player's facing and 1 m up, with no
        /// rotation; e.g. dist 5 gives 5 m in front and 1 m above the player's feet.
        /// </summary>
        public static Character Spawn(FefMonsterDef def, Player player, float dist)
        {
            var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
            E(prefab != null, "no prefab " + def.PrefabName);
            Vector3 p = player.transform.position + player.transform.forward * dist + Vector3.up;
            var c = UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity).GetComponent<Character>();
            E(c != null, def.Id + " has no Character");
            return c;
        }

        /// logs who killed a creature when it dies - adds a handler to its m_onDeath
        public static void WatchDeath(Character c, string id)
        {
            // A null creature gets no handler.
            if (c == null) return;
            c.m_onDeath += () => {
                // The handler rechecks c, because it runs later and the object may be gone by
                // then.
                var hit = c != null ? c.m_lastHit : null;
                var atk = hit?.GetAttacker();
                FairySelfTest.Log("  DIAG " + id + " died t=" + Time.time.ToString("F1") + " pos=" + (c != null ? c.transform.position.ToString("F0") : "?")
                    + " lastHit=" + (hit == null ? "none" : hit.m_hitType + " dmg=" + hit.GetTotalDamage().ToString("0") + " by=" + (atk != null ? atk.name + " (" + atk.GetFaction() + ")" : "none")));
            };
        }

        /// <summary>
        /// Does nothing to a null or already dead creature.
        /// </summary>
        public static void Kill(Character c, Character by = null)
        {
            if (c == null || c.IsDead()) return;
            var dr = c.GetComponent<CharacterDrop>();
            // Empties the drop list first, so the kill leaves nothing on the ground.
            if (dr != null) dr.m_drops.Clear();
            var hit = new HitData { m_point = c.GetCenterPoint() };
            // Ten million raw damage, far above any health in the table.
            hit.m_damage.m_damage = 10000000f;
            // Without by the hit carries no attacker, and the death log then shows "by=none".
            if (by != null) hit.SetAttacker(by);
            c.Damage(hit);
        }

        /// <summary>
        /// A small blunt blow from the player, used to hurt or provoke a creature; the attacker is
        /// set so it counts as the player's.
        /// </summary>
        public static void Poke(Character c, Player by, float dmg = 1f)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = dmg;
            hit.m_point = c.GetCenterPoint();
            // The direction points from the player to the creature.
            hit.m_dir = (c.transform.position - by.transform.position).normalized;
            hit.SetAttacker(by);
            c.Damage(hit);
        }

        /// <summary>
        /// Searches every loaded SpawnSystemList for entries whose prefab name matches exactly,
        /// then keeps one entry per name, biome and day/night pair, so the same entry seen in more
        /// than one list counts once.
        /// </summary>
        public static List<SpawnSystem.SpawnData> SpawnsOf(string prefab)
        {
            return Resources.FindObjectsOfTypeAll<SpawnSystemList>().SelectMany(l => l.m_spawners)
                .Where(s => s != null && s.m_prefab != null && s.m_prefab.name == prefab)
                .GroupBy(s => s.m_name + "|" + s.m_biome + "|" + s.m_spawnAtDay + s.m_spawnAtNight).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Searches rings every 150 m out to 10400 m, with one sample at the centre and 36 rays,
        /// one every 10 degrees, on each ring; that is at most 69 rings, 2485 points.
        /// </summary>
        public static Vector3? FindBiome(Heightmap.Biome biome, float min, float max)
        {
            var wg = WorldGenerator.instance;
            if (wg == null) return null;
            // Heights are measured from the water level; with no ZoneSystem a level of 30 is used.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            for (float r = 0f; r <= 10400f; r += 150f)
            {
                // At radius 0 every ray hits the same point, so it is sampled once.
                int rays = r == 0f ? 1 : 36;
                for (int a = 0; a < rays; a++)
                {
                    // E.g. a = 9 gives a quarter turn, so at r = 150 the point is x about 0, z =
                    // 150.
                    float ang = a * Mathf.PI * 2f / 36f;
                    float x = Mathf.Cos(ang) * r, z = Mathf.Sin(ang) * r;
                    // The test is bitwise, so a biome mask of several flags matches any of them.
                    if ((wg.GetBiome(x, z) & biome) == 0) continue;
                    float h = wg.GetHeight(x, z) - water;
                    // min and max are above water; the returned point adds the water level back to
                    // give a world height.
                    if (h >= min && h <= max) return new Vector3(x, h + water, z);
                }
            }
            return null;
        }

        /// one creature: from its table row, down to dead
        public static IEnumerator Creature(string id, Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // def is null for an unknown id; the first step reports that.
            FefMonsterDef def = FefBestiary.ById(id);
            yield return Step(id + ": registers", () => {
                E(def != null && def.Id == id, "no row " + id);
                // A missing prefab reports every name FefBestiary lists as failed.
                E(ZNetScene.instance.GetPrefab(def.PrefabName) != null, "no prefab: " + string.Join("; ", FefBestiary.Failed));
                E(FefBestiary.BaseUsed.TryGetValue(id, out var baseName), "no base");
                // The localized token must give exactly the row's name.
                E(global::Localization.instance.Localize("$" + def.Token) == def.Name, "name token");
                E(def.SrdWalk >= 0, "no SRD speed row");
                Log("  " + id + ": base " + baseName + ", CR " + def.Cr + ", " + def.Kind + ", speed " + def.SrdWalk + "/" + def.SrdFly);
            }, 0.1f);
            // All later steps need the row, so the coroutine ends here when there is none.
            if (def == null) yield break;

            // When natural spawns are switched off the whole check is skipped with a log line.
            yield return Step(id + ": spawn rules", () => { if (!FefBestiary.NaturalSpawns.Value) { Log("  natural spawns off: skipped"); return; }
                var sp = SpawnsOf(def.PrefabName);
                // After deduplication there must be one entry for the home biome plus one per
                // extra spawn, e.g. two extras need three entries.
                E(sp.Count == 1 + def.MoreSpawns.Count, "spawn entries " + sp.Count + ", want " + (1 + def.MoreSpawns.Count));
                var main = sp.FirstOrDefault(s => s.m_biome == def.Biome);
                E(main != null, "no spawn in " + def.Biome + " (have " + string.Join(", ", sp.Select(s => s.m_biome.ToString())) + ")");
                // Day spawning is the inverse of NightOnly and night spawning the inverse of
                // DayOnly; a night-only row wants day false and night true.
                E(main.m_spawnAtDay == !def.NightOnly && main.m_spawnAtNight == !def.DayOnly, "day/night " + main.m_spawnAtDay + "/" + main.m_spawnAtNight);
                // The lower bound is checked against MinAltitudeFor, not the raw MinAltitude.
                E(Mathf.Approximately(main.m_minAltitude, FefBestiary.MinAltitudeFor(def)) && Mathf.Approximately(main.m_maxAltitude, def.MaxAltitude), "altitude " + main.m_minAltitude + ".." + main.m_maxAltitude);
                foreach (var m in def.MoreSpawns)
                {
                    // The home entry is excluded, so an extra in the same biome must be a separate
                    // entry.
                    var s = sp.FirstOrDefault(x => x.m_biome == m.Biome && x != main);
                    E(s != null && s.m_spawnAtDay == !m.NightOnly && s.m_spawnAtNight == !m.DayOnly, "second spawn in " + m.Biome);
                }
                // Proves this world has some place in the home biome inside the row's height band.
                var seen = FindBiome(def.Biome, def.MinAltitude, def.MaxAltitude);
                E(seen != null, "no " + def.Biome + " between " + def.MinAltitude + " and " + def.MaxAltitude + " m in this world");
                Log("  " + id + ": spawns in " + def.Biome + (def.NightOnly ? " by night" : def.DayOnly ? " by day" : "")
                    + ", e.g. at " + seen.Value.ToString("F0") + string.Concat(def.MoreSpawns.Select(m => "; also " + m.Biome + (m.NightOnly ? " by night" : ""))));
            }, 0.1f);

            // Visits the first biome that has its own stats line, or the home biome when there is
            // none.
            Heightmap.Biome visit = def.BiomeStats.Count > 0 ? def.BiomeStats[0].Biome : def.Biome;
            Vector3? spot = null;
            // These are refreshed inside the step; the values here only stand until it runs.
            Vector3 home = player.transform.position; var homeRot = player.transform.rotation;
            // Remembered so god mode can be put back after the trip.
            bool god0 = player.InGodMode();
            yield return Step(id + ": go to its biome (" + visit + ")", () => {
                // If no spot is found E throws before the teleport, spot stays null and the trip
                // below is skipped.
                spot = FindBiome(visit, def.MinAltitude, def.MaxAltitude); E(spot != null, "no " + visit + " spot");
                home = player.transform.position; homeRot = player.transform.rotation;
                player.SetGodMode(true);
                // Lands 1.5 m above the found point, keeping the player's rotation.
                player.TeleportTo(spot.Value + Vector3.up * 1.5f, homeRot, true);
            }, 3f);
            if (spot != null)
            {
                Character there = null;
                // Polls once a second for up to 45 s until the teleport ends and the zone is
                // loaded.
                float deadline = Time.time + 45f;
                while (Time.time < deadline && (player.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot.Value)))
                    yield return Step(id + ": go to its biome (loading)", () => { }, 1f);
                yield return Step(id + ": spawns at its test spot", () => {
                    // Fails if the 45 s ran out first.
                    E(!player.IsTeleporting() && ZoneSystem.instance.IsZoneLoaded(spot.Value), "the zone never loaded");
                    ClearAround(player, 70f);
                    there = Spawn(def, player, 5f);
                }, 1.2f);
                yield return Step(id + ": spawns at its test spot - in " + visit + ", with that biome's line", () => {
                    // Expected health comes from the biome under the creature, e.g. HealthIn 200
                    // with multiplier 1.5 wants 300, give or take 1.
                    var tb = WorldGenerator.instance.GetBiome(there.transform.position);
                    float tHealth = def.HealthIn(tb) * FefBestiary.HealthMultiplier.Value;
                    Log("  " + id + " at " + there.transform.position.ToString("F0") + " (" + tb + "): " + there.GetMaxHealth().ToString("0") + " hp");
                    // It must stand in its home biome or in one of its extra spawn biomes.
                    E((tb & def.Biome) != 0 || def.MoreSpawns.Any(m => (m.Biome & tb) != 0), "it stands in " + tb);
                    E(there.GetComponent<FefMonster>() != null, "no FefMonster");
                    E(Mathf.Abs(there.GetMaxHealth() - tHealth) < 1f, "health " + there.GetMaxHealth() + ", want " + tHealth + " for " + tb);
                    // Killed here so the next step, after its delay, can see it dead.
                    Kill(there);
                }, 1f);
                yield return Step(id + ": spawns at its test spot - dies there", () => {
                    // A destroyed creature compares equal to null and counts as dead.
                    E(there == null || there.IsDead(), "still alive");
                    player.TeleportTo(home, homeRot, true);
                }, 3f);
                // A fresh 45 s window for the trip home.
                deadline = Time.time + 45f;
                while (Time.time < deadline && (player.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(home)))
                    yield return Step(id + ": home again (loading)", () => { }, 1f);
                // God mode is restored before the distance check, so it comes back even if that
                // check fails.
                yield return Step(id + ": home again", () => { player.SetGodMode(god0); E(Vector3.Distance(player.transform.position, home) < 10f, "not home: " + player.transform.position.ToString("F0")); }, 0.5f);
            }
            else player.SetGodMode(god0);

            // Shared by every later step; respawns replace both.
            Character mon = null; FefMonster fm = null;
            yield return Step(id + ": spawns with its stats", () => {
                ClearAround(player, 70f);
                mon = Spawn(def, player, 7f);
                WatchDeath(mon, id);
                fm = mon.GetComponent<FefMonster>();
                E(fm != null && fm.Def == def, "no FefMonster");
                // At home the base Health is expected, not a biome line.
                E(Mathf.Abs(mon.GetMaxHealth() - def.Health * FefBestiary.HealthMultiplier.Value) < 1f, "health " + mon.GetMaxHealth() + ", want " + (def.Health * FefBestiary.HealthMultiplier.Value));
                E(mon.GetFaction() == def.Faction, "faction " + mon.GetFaction());
                E(global::Localization.instance.Localize(mon.m_name) == def.Name, "shown name");
                // its speed: the row's walking or flying number
                int turn = FefSpeeds.CreatureFeet(mon, out int fly);
                E(turn == def.SrdWalk || turn == def.SrdFly, "turn speed " + turn);
            }, 0.8f);

            // One step per biome line, each applied to the same live creature, so each overwrites
            // the one before.
            foreach (var biomeStat in def.BiomeStats)
            {
                yield return Step(id + ": stronger in " + biomeStat.Biome, () => {
                    float mult = FefBestiary.HealthMultiplier.Value;
                    fm.ApplyBiomeStats(def, biomeStat.Biome);
                    E(Mathf.Abs(mon.GetMaxHealth() - biomeStat.Health * mult) < 1f, "health " + mon.GetMaxHealth() + ", want " + (biomeStat.Health * mult));
                    E(Mathf.Approximately(fm.BiomeDamageMult, biomeStat.DamageMult), "damage x" + fm.BiomeDamageMult);
                    // Applying a biome line must also leave it at full health, within 1 point.
                    E(mon.GetHealth() >= mon.GetMaxHealth() - 1f, "not at full health: " + mon.GetHealth());
                }, 0.1f);
            }

            if (def.Has(MonAb.MagicResistance))
            {
                yield return Step(id + ": magic resistance", () => E(FefCreatures.Of(mon).MagicResistance, "no magic resistance on its profile"), 0.1f);
            }

            // Each rider names a damage type; a 10 slash hit aimed at the player only passes
            // through OnOutgoingHit and is never dealt, then must carry some of that type.
            foreach (var rider in def.All(MonAb.Rider).ToList())
            {
                yield return Step(id + ": its blows carry " + rider.S, () => {
                    var h = new HitData { m_point = player.GetCenterPoint() };
                    h.m_damage.m_slash = 10f;
                    fm.OnOutgoingHit(player, h);
                    E(FefBestiary.TypeDamage(h, rider.S) > 0f, "no " + rider.S + " damage");
                }, 0.1f);
            }

            // Logs the creature's state and spawns a replacement 3 m away if it vanished or died
            // since it spawned.
            yield return Step(id + ": still there after a second", () => {
                Log("  DIAG " + id + ": mon=" + (mon != null ? mon.name + " ai=" + (mon.GetComponent<MonsterAI>() != null) + " base=" + (mon.GetComponent<BaseAI>() != null) + " faction=" + mon.GetFaction() + " dead=" + mon.IsDead() + " hp=" + mon.GetHealth() : "null"));
                if (mon == null || mon.IsDead())
                {
                    Log("  " + id + " was gone a second after it spawned (culled?) - spawning it again at 3 m");
                    mon = Spawn(def, player, 3f);
                    WatchDeath(mon, id);
                    fm = mon.GetComponent<FefMonster>();
                    E(fm != null, "no FefMonster on the respawn");
                }
            }, 1f);

            // The ability's S names a status effect, looked up by its hash.
            var onHit = def.Get(MonAb.OnHitEffect);
            if (onHit != null)
            {
                yield return Step(id + ": its blows can " + onHit.S, () => {
                    var se = player.GetSEMan();
                    int hash = FefMonsterSE.Hash(onHit.S);
                    bool hit = false;
                    // Up to 60 one-point blows, stopping at the first that leaves the effect on
                    // the player.
                    for (int i = 0; i < 60 && !hit; i++)
                    {
                        var h = new HitData { m_point = player.GetCenterPoint() };
                        h.m_damage.m_slash = 1f;
                        fm.OnOutgoingHit(player, h);
                        hit = se.HaveStatusEffect(hash);
                    }
                    // The effect is removed whether or not it landed, so it cannot carry into
                    // later steps.
                    se.RemoveStatusEffect(hash, true);
                    E(hit, "60 blows and no " + onHit.S + " (mon " + (mon != null ? "alive=" + !mon.IsDead() + " enemy=" + BaseAI.IsEnemy(mon, player) + " fac=" + mon.GetFaction() + " ai=" + (mon.GetComponent<MonsterAI>() != null) : "null") + ")");
                }, 0.2f);
            }

            if (def.Has(MonAb.Lycanthrope))
            {
                yield return Step(id + ": plain steel bites it half", () => {
                    var wpn = player.GetCurrentWeapon();
                    // A weapon counts as silver when its drop prefab name contains "Silver" in any
                    // case; no weapon counts as plain.
                    bool silver = ((wpn?.m_dropPrefab != null) ? wpn.m_dropPrefab.name : "").IndexOf("Silver", StringComparison.OrdinalIgnoreCase) >= 0;
                    var h = new HitData();
                    h.m_damage.m_slash = 10f;
                    // OnHitByLocalPlayer changes h in place.
                    fm.OnHitByLocalPlayer(player, h);
                    // Silver must leave the 10 slash untouched; anything else must halve it to 5.
                    E(silver ? h.m_damage.m_slash == 10f : Mathf.Approximately(h.m_damage.m_slash, 5f), "slash " + h.m_damage.m_slash + (silver ? " (silver)" : ""));
                }, 0.1f);
            }

            MonsterAI ai = null;
            MonAbility flick = def.Get(MonAb.Flicker);
            if (flick != null)
            {
                yield return Step(id + ": still there (invisible)", () => {
                    if (mon == null || mon.IsDead()) { Log("  " + id + " was gone before the invisible check - spawning it again at 3 m"); mon = Spawn(def, player, 3f); WatchDeath(mon, id); fm = mon.GetComponent<FefMonster>(); E(fm != null, "no FefMonster on the respawn"); }
                    ai = mon.GetComponent<MonsterAI>();
                }, 0.5f);
                bool sawHidden = false, sawShown = false;
                // Watches for the flicker period A plus 4 s, e.g. A = 6 gives 10 s, about 25 looks
                // at 0.4 s each.
                float until = Time.time + flick.A + 4f;
                // Stops early once it has been seen both hidden and shown.
                while (Time.time < until && !(sawHidden && sawShown))
                    yield return Step(id + ": turns invisible (watching)", () => {
                        // A respawn resets both flags and restarts the window.
                        if (mon == null || mon.IsDead()) { Log("  " + id + " was gone while watching it flicker - spawning it again at 3 m"); mon = Spawn(def, player, 3f); WatchDeath(mon, id); fm = mon.GetComponent<FefMonster>(); sawHidden = sawShown = false; until = Time.time + flick.A + 4f; return; }
                        if (fm.Hidden) sawHidden = true; else sawShown = true;
                    }, 0.4f);
                yield return Step(id + ": turns invisible", () => E(sawHidden && sawShown, "hidden " + sawHidden + ", shown " + sawShown + " (mon " + (mon != null ? "alive=" + !mon.IsDead() + " pos=" + mon.transform.position.ToString("F1") + " fmOn=" + (fm != null && fm.enabled) + " rend=" + mon.GetComponentsInChildren<Renderer>(true).Length : "DESTROYED") + " t=" + Time.time.ToString("F1") + " day=" + EnvMan.IsDaylight() + ")"), 0.1f);
            }

            // Taken again from the current creature, which the branches above may have replaced.
            ai = mon != null ? mon.GetComponent<MonsterAI>() : null;
            if (def.Has(MonAb.FrightfulPresence))
            {
                yield return Step(id + ": still there (fright)", () => {
                    if (mon == null || mon.IsDead()) { Log("  " + id + " was gone before the fright check - spawning it again at 3 m"); mon = Spawn(def, player, 3f); WatchDeath(mon, id); fm = mon.GetComponent<FefMonster>(); E(fm != null, "no FefMonster on the respawn"); }
                    ai = mon.GetComponent<MonsterAI>();
                }, 0.5f);
                yield return Step(id + ": frightens (target you)", () => {
                    E(ai != null, "no MonsterAI");
                    // Moved 5 m in front of the player.
                    mon.transform.position = player.transform.position + player.transform.forward * 5f + Vector3.up;
                    // A passive creature is hurt first and marked as just hurt, so it will engage.
                    if (def.Has(MonAb.Passive)) { Poke(mon, player, 3f); ai.m_timeSinceHurt = 0f; }
                    ai.SetTarget(player);
                }, 1.6f);
                // Removes the fright effect named by the ability, or "Frightened" when it names
                // none, so it does not linger.
                yield return Step(id + ": frightens", () => { E(fm.FrightenedRecently(player), "no fright roll on you"); player.GetSEMan().RemoveStatusEffect(FefMonsterSE.Hash(def.Get(MonAb.FrightfulPresence).S ?? "Frightened"), true); }, 0.1f);
            }
            if (def.Has(MonAb.Skittish))
            {
                int before = 0;
                yield return Step(id + ": still there (skittish)", () => {
                    if (mon == null || mon.IsDead()) { Log("  " + id + " was gone before the skittish check - spawning it again at 3 m"); mon = Spawn(def, player, 3f); WatchDeath(mon, id); fm = mon.GetComponent<FefMonster>(); E(fm != null, "no FefMonster on the respawn"); }
                    ai = mon.GetComponent<MonsterAI>();
                }, 0.5f);
                // Reads the flee counter before the blow; the step after compares against it.
                yield return Step(id + ": skittish (hurt it)", () => { E(ai != null, "no MonsterAI"); before = FefBestiaryBatch.Flees; Poke(mon, player); }, 1.5f);
                // After the blow the counter must have risen and the creature must have no target.
                yield return Step(id + ": skittish - it bolts and won't attack", () => { E(FefBestiaryBatch.Flees > before, "it never fled"); E(ai.m_targetCreature == null, "it targets " + ai.m_targetCreature?.m_name); }, 0.1f);
            }

            MonAbility passive = def.Get(MonAb.Passive);
            if (passive != null)
            {
                // The player's alignment before the test, put back in the last passive step.
                string align = CD.Get(player, "fef_alignment");
                yield return Step(id + ": still there (passive)", () => {
                    if (mon == null || mon.IsDead()) { Log("  " + id + " was gone before the passive check - spawning it again at 3 m"); mon = Spawn(def, player, 3f); WatchDeath(mon, id); fm = mon.GetComponent<FefMonster>(); E(fm != null, "no FefMonster on the respawn"); }
                    ai = mon.GetComponent<MonsterAI>();
                }, 0.5f);
                yield return Step(id + ": passive (stand near it)", () => {
                    E(ai != null, "no MonsterAI");
                    // Sets a good alignment, and 999 seconds since hurt, so nothing should provoke
                    // it.
                    CD.Set(player, "fef_alignment", "NG");
                    ai.m_timeSinceHurt = 999f;
                    mon.transform.position = player.transform.position + player.transform.forward * 4f + Vector3.up;
                    // Forces the player as target, to see whether the passive rule lets it go.
                    ai.SetTarget(player);
                }, 2f);
                // For an "evil" temper it also checks that a CE alignment provokes, then goes back
                // to NG; the closing poke sets up the next step.
                yield return Step(id + ": passive - it leaves a good player alone", () => { E(ai.m_targetCreature != player, "it targets you"); E(!FefBestiaryBatch.Provoked(ai, def, player), "provoked by standing there"); if (passive.S == "evil") { CD.Set(player, "fef_alignment", "CE"); E(FefBestiaryBatch.Provoked(ai, def, player), "an evil player doesn't provoke it"); CD.Set(player, "fef_alignment", "NG"); } Poke(mon, player); }, 1f);
                yield return Step(id + ": passive - hurt, it fights back", () => {
                    // Restores the saved alignment, or an empty one if there was none.
                    CD.Set(player, "fef_alignment", align ?? "");
                    E(FefBestiaryBatch.Provoked(ai, def, player), "not provoked by a blow");
                    Log("  " + id + " target after the blow: " + (ai.m_targetCreature != null ? ai.m_targetCreature.m_name : "none"));
                }, 0.1f);
            }

            if (def.Has(MonAb.Blink))
            {
                yield return Step(id + ": still there (blink)", () => {
                    if (mon == null || mon.IsDead()) { Log("  " + id + " was gone before the blink check - spawning it again at 3 m"); mon = Spawn(def, player, 3f); WatchDeath(mon, id); fm = mon.GetComponent<FefMonster>(); E(fm != null, "no FefMonster on the respawn"); }
                    ai = mon.GetComponent<MonsterAI>();
                }, 0.5f);
                yield return Step(id + ": blinks (provoke, target you from 12 m)", () => {
                    E(ai != null, "no MonsterAI");
                    // Provokes it, and zeroes the blink timer so a blink is allowed at once.
                    Poke(mon, player);
                    fm._nextBlink = 0f;
                    Vector3 d = player.transform.position + player.transform.forward * 12f;
                    // Set on the ground 0.3 m up when a ground height is found, else at the
                    // player's height.
                    if (ZoneSystem.instance.GetGroundHeight(d, out float g)) d.y = g + 0.3f;
                    mon.transform.position = d;
                    // The rigidbody is moved as well as the transform.
                    if (mon.m_body != null) mon.m_body.position = d;
                    ai.SetTarget(player);
                }, 1.6f);
                // After 1.6 s it must be within 6 m of the player.
                yield return Step(id + ": blinks next to you", () => { float dd = Vector3.Distance(mon.transform.position, player.transform.position); E(dd < 6f, "still " + dd.ToString("0.0") + " m away"); }, 0.1f);
            }

            if (def.Get(MonAb.HealingTouch) != null)
            {
                float hp0 = 0f;
                int heals0 = 0;
                yield return Step(id + ": still there (healing)", () => {
                    if (mon == null || mon.IsDead()) { Log("  " + id + " was gone before the healing check - spawning it again at 3 m"); mon = Spawn(def, player, 3f); WatchDeath(mon, id); fm = mon.GetComponent<FefMonster>(); E(fm != null, "no FefMonster on the respawn"); }
                    ai = mon.GetComponent<MonsterAI>();
                }, 0.5f);
                // Drops health to 40 percent, e.g. 100 max gives 40, and records the heal counter.
                yield return Step(id + ": healing touch (hurt it)", () => { heals0 = FefBestiaryBatch.Heals; mon.SetHealth(mon.GetMaxHealth() * 0.4f); hp0 = mon.GetHealth(); }, 1.6f);
                // Needs a new heal and health above the start plus 1, e.g. over 41.
                yield return Step(id + ": healing touch", () => { E(FefBestiaryBatch.Heals > heals0, "no healing touch"); E(mon.GetHealth() > hp0 + 1f, "health " + hp0 + " -> " + mon.GetHealth()); }, 0.1f);
            }

            yield return Step(id + ": dies", () => Kill(mon), 1f);
            yield return Step(id + ": dead and gone", () => {
                E(mon == null || mon.IsDead(), "still alive: " + (mon != null ? mon.GetHealth().ToString("0") : "?"));
                // A destroyed Unity object compares equal to null, so every key being non-null
                // means no dead creature's AI is still in Temper.
                E(FefBestiaryBatch.Temper.Keys.All(k => k != null), "a dead creature's AI is still listed");
            }, 0.1f);
        }
    }
}
