/*
 * Runs an in-game test of the level 20 spells and judges each one by what it does in the world.
 * Run yields a chain of Step calls in this order: set up the player, check shaders, check the data
 * rows, then for each Spec spawn a Greydwarf dummy, cast, optionally wait until settled and take
 * photos, judge, and give a verdict. The Water Walk group runs next, and the last step cleans up
 * and writes the table. Results collect in the static Rows list, which the spell loop and
 * WaterGroup both append to. Before, Judge, After and Why closures in Specs share local counters
 * such as lost0 and home, and Before always runs before the cast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v364: the 22 level 20 spells, cast in the game and judged by their effect.
    /// The pass writes BepInEx/fef-spells22.txt and, with the filter "photo", day and night photos to BepInEx/fef-photos.
    /// </summary>
    public static class FefSelfTest364
    {
        /// <summary>
        /// Ground height under the Water Walk home spot, read again before each case. Deep cases
        /// put the liquid 60 m above it and shallow cases put it Off metres above it.
        /// </summary>
        private static float s_g;
        /// <summary>
        /// Time.time when the walk starts, so the test wave starts at the phase set by 0.5x + 0.3z
        /// and not at an arbitrary clock value.
        /// </summary>
        private static float s_t0;
        /// <summary>
        /// Wind intensity read when the walk starts. It scales AmpWind into the wave height and is
        /// printed in the evidence.
        /// </summary>
        private static float s_wind;

        /// <summary>
        /// One spell under test. Judge returns an evidence string on success and null for no effect
        /// yet. Retry gives up to six casts with forced failed saves; without it there is a single
        /// cast.
        /// </summary>
        private sealed class Spec
        {
            public string Name;
            public FairyAbility Ability;
            /// <summary>
            /// The default of 8000 keeps the dummy alive through most damaging casts until it is
            /// judged. Divine Word lowers it to 50 so a kill can be seen.
            /// </summary>
            public float DummyHp = 8000;
            /// <summary>
            /// Metres from the player to the dummy along the direction ClearDir picks.
            /// </summary>
            public float DummyDist = 5;
            public Func<Player, Character, string> Judge;
            /// <summary>
            /// Runs at the end of the prepare step, after the dummy is spawned and the player is
            /// aimed, and before the cast.
            /// </summary>
            public Action<Player, Character> Before;
            /// <summary>
            /// Runs in the verdict step before the failing assertion, so its cleanup also happens
            /// on a NO.
            /// </summary>
            public Action<Player, Character> After;
            public bool Retry = true;
            /// <summary>
            /// Seconds passed to Step after the cast, before a Ready poll, photos or the judge.
            /// </summary>
            public float Wait = 1f;
            /// <summary>
            /// Polled after the cast wait, every half second or so, for at most 24 extra waits.
            /// Null skips the settle loop.
            /// </summary>
            public Func<Player, Character, bool> Ready;
            /// <summary>
            /// Diagnostic text that is logged only when the verdict is NO.
            /// </summary>
            public Func<Player, Character, string> Why;
        }

        /// <summary>
        /// Throws with the given message when the condition is false. Inside a Step action, this
        /// throw is how a check reports failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Looks for a horizontal direction with no collider within 9 m, tested from 1.2 m above
        /// the feet. It starts at the flattened forward and turns 45° at a time for up to 8
        /// directions, which covers the full circle. The first free direction is returned, or plain
        /// forward if all eight are blocked.
        /// </summary>
        private static Vector3 ClearDir(Player p)
        {
            // The vertical part is dropped so a look tilted up or down does not aim the ray into
            // the ground or the sky.
            var f = p.transform.forward; f.y = 0; f.Normalize();
            for (int s = 0; s < 8; s++)
            {
                var d = Quaternion.Euler(0, s * 45f, 0) * f;
                if (!Physics.Raycast(p.transform.position + Vector3.up * 1.2f, d, 9f)) return d;
            }
            return f;
        }

        /// <summary>
        /// Spawns a Greydwarf as the target dummy. It stands dist metres along dir, 0.3 m above the
        /// ground height there, in the ForestMonsters faction with its maximum and current health
        /// both set to hp.
        /// </summary>
        private static Character Dummy(Player p, Vector3 dir, float dist, float hp)
        {
            var pos = p.transform.position + dir * dist;
            // Snapping to ground height plus 0.3 m keeps the dummy from spawning inside the
            // terrain or high in the air when the ground slopes.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.3f;
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), pos, Quaternion.identity);
            var ch = go.GetComponent<Character>();
            ch.m_faction = Character.Faction.ForestMonsters;
            ch.SetMaxHealth(hp); ch.SetHealth(hp);
            // With MonsterAI disabled the dummy does not walk off or attack while a spell is
            // judged. The null check allows prefabs that lack the component.
            var ai = go.GetComponent<MonsterAI>(); if (ai != null) ai.enabled = false;
            return ch;
        }

        /// <summary>
        /// Sum of all damage types on the hit, as the game computes it.
        /// </summary>
        private static float Total(HitData h) { return h.m_damage.GetTotalDamage(); }

        /// <summary>
        /// v364: runs a 100-damage hit from the dummy through the spell hooks and returns what arrives
        /// </summary>
        private static float HitAfterHook(Player p, Character from)
        {
            // Builds a fresh hit credited to the dummy with 100 slash and nothing else, so the
            // returned total is exactly what FefSpellHooks.AfterMonsterAttack left of 100. Judges
            // compare it to a threshold: under 80 for Holy Aura and Foresight, under 30 for
            // Etherealness.
            var hit = new HitData { m_attacker = from.GetZDOID() };
            hit.m_damage.m_slash = 100;
            FefSpellHooks.AfterMonsterAttack(p, from, hit);
            return Total(hit);
        }

        /// <summary>
        /// Run is an iterator. Each yield hands the caller's Step a label, an action and a number
        /// of seconds. Filter text picks spells by name, and any filter containing "photo" runs
        /// every spell and takes photos.
        /// </summary>
        [FefScope("spells22", "v364", Doc = "the 22 level-20 spells of the 2026-10-29 round cast in game and judged by their effect (table in BepInEx/fef-spells22.txt); filter: spell name text, 'photo' adds a day and a night photo per spell")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            var traits = player.GetComponent<FairyTraits>();
            // The god mode state at the start, put back in the final clean-up step.
            var god0 = player.InGodMode();
            // "photo" is matched case-insensitively anywhere in the filter. For example, "Maze
            // photo" sets photo and drops the name filter, so all spells run with photos.
            bool photo = !string.IsNullOrEmpty(filter) && filter.IndexOf("photo", StringComparison.OrdinalIgnoreCase) >= 0;
            string name = photo ? null : filter;
            // The dummy of the current attempt. It lives across steps and is destroyed at the
            // start of the next prepare step or in clean-up.
            Character d = null;
            Vector3 dir = Vector3.forward;
            string evidence = null;
            // Rows is static, so it is cleared here to keep rows from an earlier run out of this
            // table.
            Rows.Clear();

            // Setup makes a level 20 Wizard with no subclass in god mode and fills eitr. The spell
            // list assumes this character.
            yield return Step("v364 set up: a level 20 Wizard, god mode", () =>
            {
                E(traits != null, "no FairyTraits on the player");
                player.SetGodMode(true);
                PlayerClass.Set(player, "Wizard");
                Subclass.Set(player, null);
                PlayerLevel.SetLevel(player, 20);
                player.AddEitr(1000);
                dir = ClearDir(player);
            }, 0.2f);

            // Missing or unsupported shaders are only logged. Only the effect shader from
            // FefPrismaticWall.FxShader must exist, be supported and not be the error shader.
            yield return Step("v364 shader check: every Shader.Find name the mod uses, and the effect shader renders", () =>
            {
                foreach (var n in new[] { "Sprites/Default", "Standard", "Unlit/Color", "Diffuse", "Custom/Piece", "Custom/Creature",
                    "Legacy Shaders/Particles/Additive", "Hidden/InternalErrorShader" })
                {
                    var s = Shader.Find(n);
                    Log("  shader " + n + ": " + (s == null ? "NULL (missing in this build)" : s.isSupported ? "ok" : "found but NOT supported"));
                }
                var fx = FefPrismaticWall.FxShader();
                // The fx null check comes first, so the next line can read fx.name without risk of
                // a null reference.
                E(fx != null && fx.isSupported, "the effect shader for Forcecage/Prismatic Wall/Clone vessel is missing or unsupported");
                E(fx.name != "Hidden/InternalErrorShader", "the effect shader is the error shader (magenta)");
            }, 0.1f);

            // Checks that each Spec has a FefSpellData row with the same name and that the row is
            // marked Custom. Resurrection and True Resurrection are exempt from the Custom flag.
            yield return Step("v364 definitions: every spell has a data row and a cast", () =>
            {
                foreach (var s in Specs())
                {
                    E(FefSpellData.TryGet(s.Ability, out var row), s.Name + " has no data row");
                    E(row.Name == s.Name, s.Name + " row is named " + row.Name);
                    E(row.Custom || s.Ability == FairyAbility.Resurrection || s.Ability == FairyAbility.TrueResurrection, s.Name + " is not a custom spell");
                }
            }, 0.1f);

            // Specs() builds new Spec objects and new closure locals on every call. These loop
            // specs are separate from the ones checked in the definitions step.
            foreach (var s in Specs())
            {
                // The name filter is split on '+', and a spell runs if any part is a
                // case-insensitive substring of its name. For example, "wall+clone" runs Prismatic
                // Wall and Clone.
                if (!string.IsNullOrEmpty(name) && !name.Split('+').Any(n => s.Name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                string verdict = null;
                // A retried spell gets up to 6 attempts and any other spell gets 1. The loop below
                // stops as soon as a judge returns evidence.
                int tries = s.Retry ? 6 : 1;
                for (int attempt = 1; attempt <= tries && verdict == null; attempt++)
                {
                    string tag = s.Name + (tries > 1 ? " (try " + attempt + ")" : "");
                    // Resets the world for the attempt: the old dummy, every condition, buffs, the
                    // player's summons and any concentration are removed, then a new dummy is
                    // spawned in a clear direction and the player is healed, turned and aimed at
                    // it.
                    yield return Step("v364 prepare " + tag, () =>
                    {
                        // The validity check skips a dummy that is already gone, for example
                        // killed or taken out of the world by the last spell.
                        if (d != null && d.m_nview != null && d.m_nview.IsValid()) ZNetScene.instance.Destroy(d.gameObject);
                        foreach (Cond c in Enum.GetValues(typeof(Cond))) FefCond.Remove(player, c);
                        FefBuffs.Clear();
                        // ToList takes a snapshot, so removing summons does not change the
                        // sequence being walked.
                        foreach (var x in FefSummons.Mine(player).ToList()) FefSummons.Remove(x, false);
                        if (traits.Concentrating != null) traits.EndConcentration(false);
                        dir = ClearDir(player);
                        d = Dummy(player, dir, s.DummyDist, s.DummyHp);
                        player.SetHealth(player.GetMaxHealth());
                        player.transform.rotation = Quaternion.LookRotation(dir);
                        // Syncs the new rotation and the spawned dummy into physics before the
                        // look direction is computed and the cast runs its queries.
                        Physics.SyncTransforms();
                        player.SetLookDir((d.GetCenterPoint() - player.GetEyePoint()).normalized, 0);
                        player.AddEitr(1000);
                        // Runs last so Before sees the new dummy and the refreshed player.
                        // Counters recorded here are the baseline the Judge compares against.
                        s.Before?.Invoke(player, d);
                    }, 0.25f);
                    // Aims again because the dummy may have settled or moved during the 0.25 s
                    // pause. The area point is the dummy's position. Both test overrides are reset
                    // in finally, even if DebugCast throws.
                    yield return Step("v364 aim and cast " + tag, () =>
                    {
                        player.SetLookDir((d.GetCenterPoint() - player.GetEyePoint()).normalized, 0);
                        FefSpellData.DebugAreaPoint = d.transform.position;
                        // Forced failed saves are on only for spells marked Retry. A spell without
                        // Retry is cast with saves left as they are.
                        FefSaves.TestFailAll = s.Retry;
                        try { traits.DebugCast(s.Ability); }
                        finally { FefSpellData.DebugAreaPoint = null; FefSaves.TestFailAll = false; }
                    }, s.Wait);
                    // v364: spells that finish after the fixed cast wait get settle time,
                    // or the test judges a cast that has not happened yet
                    if (s.Ready != null)
                    {
                        // Each round is a 0.05 s check step, then, unless the spell is ready, a
                        // 0.5 s wait step. The 24-wait cap allows about 12 s beyond the cast wait.
                        // For example, ready at the third check means waited is 2 and the log says
                        // 1.0 s.
                        bool rdy = false; int waited = 0;
                        while (true)
                        {
                            int w = waited;
                            yield return Step("v364 settled? " + s.Name + " (" + w + ")", () => { rdy = s.Ready(player, d); }, 0.05f);
                            // The check comes before the wait, so no wait is added after success
                            // or after the 24th wait.
                            if (rdy || waited >= 24) break;
                            yield return Step("v364 settle wait " + s.Name + " (" + (waited + 1) + ")", () => { }, 0.5f);
                            waited++;
                        }
                        Log("  " + s.Name + " settled after " + (waited * 0.5f).ToString("0.0") + " s beyond the cast wait: " + rdy);
                    }
                    // Photos use the same spot and view: debug time 0.5 for the day and 0.02 for
                    // the night, with 0.6 s for the lighting to change before each shot. The day
                    // time is set back at the end.
                    if (photo)
                    {
                        // v364: the effect is photographed before judging: day and night, same spot and angle
                        yield return Step("v364 photo day " + s.Name, () => { SetTime(0.5f); }, 0.6f);
                        yield return Step("v364 photo day shot " + s.Name, () => { Shot(s.Name, "day"); }, 0.4f);
                        yield return Step("v364 photo night " + s.Name, () => { SetTime(0.02f); }, 0.6f);
                        yield return Step("v364 photo night shot " + s.Name, () => { Shot(s.Name, "night"); }, 0.4f);
                        yield return Step("v364 photo restore the day", () => { SetTime(0.5f); }, 0.1f);
                    }
                    // An exception from Judge is logged and counts as no evidence, so a retried
                    // spell moves on to its next attempt.
                    yield return Step("v364 judge " + tag, () =>
                    {
                        evidence = null;
                        try { evidence = s.Judge(player, d); }
                        catch (Exception ex) { Log("  judge threw: " + ex.Message); }
                        if (evidence != null) verdict = "YES";
                    }, 0.1f);
                }
                // Spells with no evidence after every attempt get status NO and the text "no
                // measurable effect".
                Rows.Add(new[] { s.Name, verdict ?? "NO", verdict != null ? evidence : "no measurable effect" });
                // The row is held in a local so the verdict lambda reads this spell's entry and
                // not a later one.
                var row = Rows.Last();
                // Logs the row and the Why text on NO, runs After, then throws on NO. After
                // therefore cleans up before the failure is raised.
                yield return Step("v364 verdict " + s.Name + ": " + row[1], () =>
                {
                    Log("  " + row[0] + " " + row[1] + " - " + row[2]);
                    if (row[1] == "NO")
                    {
                        // Why is wrapped in try so a diagnostic that throws still leaves a why
                        // line. The last cast's spent value and whether the dummy still has a
                        // valid network view are added.
                        string w; try { w = (s.Why != null ? s.Why(player, d) : "") + " | castSpent=" + traits.LastCastSpent + " dummy=" + (d != null && d.m_nview != null && d.m_nview.IsValid() ? "alive" : "gone"); } catch (Exception we) { w = "why threw " + we.Message; }
                        Log("  why: " + w);
                    }
                    s.After?.Invoke(player, d);
                    E(row[1] != "NO", s.Name + " has no effect");
                }, 0.1f);
            }

            // The water group runs with no name filter, in photo runs where the name is null, or
            // when the filter contains "water".
            if (string.IsNullOrEmpty(name) || name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Steps through the nested iterator by hand and yields each of its values, so its
                // steps run inside this same coroutine.
                var wg = WaterGroup(player, Step, Log);
                while (wg.MoveNext()) yield return wg.Current;
            }

            // Clean-up clears the same state as the prepare step, puts god mode back, and writes a
            // tab-separated table: a header line and then one line per row, water rows included.
            yield return Step("v364 clean up and write the table", () =>
            {
                if (d != null && d.m_nview != null && d.m_nview.IsValid()) ZNetScene.instance.Destroy(d.gameObject);
                foreach (Cond c in Enum.GetValues(typeof(Cond))) FefCond.Remove(player, c);
                FefBuffs.Clear();
                if (traits.Concentrating != null) traits.EndConcentration(false);
                foreach (var x in FefSummons.Mine(player).ToList()) FefSummons.Remove(x, false);
                player.SetGodMode(god0);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("spell\tstatus\tevidence");
                foreach (var r in Rows) sb.AppendLine(string.Join("\t", r));
                System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.BepInExRootPath, "fef-spells22.txt"), sb.ToString());
                Log("  table written to BepInEx/fef-spells22.txt (" + Rows.Count + " spells)");
            }, 0.2f);
        }

        /// <summary>
        /// Each entry is { name, status, evidence }. Status is YES or NO, and SKIP for the water
        /// cases that cannot run here. WaterGroup's row helper adds its own entries with a
        /// "WaterWalkWeather: " prefix.
        /// </summary>
        private static readonly List<string[]> Rows = new List<string[]>();

        /// <summary>
        /// Reflection handle to Character's non-public m_maxAirAltitude. If the field is missing it
        /// is null, and the fall case reports "no fall field".
        /// </summary>
        private static readonly FieldInfo AirAltF = typeof(Character).GetField("m_maxAirAltitude", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Harmony prefix on ZNetScene.Destroy that records who destroyed a dummy. It acts only
        /// while On is set, only for an object named "Greydwarf(Clone)", and only while Last still
        /// reads "nothing seen", so it keeps the first such destroy after Mirage Arcane arms it.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        public static class FefDestroyTrace
        {
            public static bool On;
            public static string Last = "-";

            private static void Prefix(GameObject go)
            {
                if (!On || go == null || go.name != "Greydwarf(Clone)" || Last != "nothing seen") return;
                // StackTrace(1, false) skips the prefix's own frame and leaves out file data.
                // Newlines become " <- " so the trace fits on one log line, and it is cut to 700
                // characters; a 1500-character trace keeps its first 700.
                var trace = new System.Diagnostics.StackTrace(1, false).ToString().Replace("\n", " <- ");
                Last = trace.Length > 700 ? trace.Substring(0, 700) : trace;
            }
        }

        // ---------- v364: the Water Walk group ----------

        private sealed class WCase { public string Name, Env; public float Wind = -1, Off, Amp, AmpWind, Period = 4, Seconds = 3; public bool Deep = true, Tar; public string Motion = "stand"; public float MaxGapOk = 0.35f; }

        /// <summary>
        /// Defaults: Wind -1 leaves the wind alone, a null Env leaves the weather alone, Deep puts
        /// the liquid 60 m up, Period is 4 s, the walk lasts 3 s and the allowed gap is 0.35 m.
        /// Wave height is Amp + AmpWind × wind, so a storm case that reads wind 1.0 gets 0.10 + 1.0
        /// = 1.10 m.
        /// </summary>
        private static List<WCase> WaterCases()
        {
            return new List<WCase> {
                new WCase { Name = "calm open water", Seconds = 3 },
                new WCase { Name = "Thunderstorm", Env = "ThunderStorm", Wind = 1f, Amp = 0.10f, AmpWind = 1.0f, Period = 3.0f },
                new WCase { Name = "Rain", Env = "Rain", Wind = 0.6f, Amp = 0.10f, AmpWind = 1.0f, Period = 3.5f },
                new WCase { Name = "Misty", Env = "Misty", Wind = 0.2f, Amp = 0.10f, AmpWind = 1.0f },
                new WCase { Name = "Snow", Env = "Snow", Wind = 0.4f, Amp = 0.10f, AmpWind = 1.0f },
                new WCase { Name = "strong wind", Env = "Clear", Wind = 1f, Amp = 0.10f, AmpWind = 1.0f, Period = 3.0f },
                new WCase { Name = "rough ocean waves 1.1 m", Amp = 1.10f, Period = 3.0f },
                new WCase { Name = "river, 0.35 m deep", Deep = false, Off = 0.35f },
                new WCase { Name = "swamp water, 0.6 m deep in swamp rain", Deep = false, Off = 0.6f, Env = "SwampRain", Wind = 0.3f },
                new WCase { Name = "tar", Deep = false, Off = 0.5f, Tar = true },
                new WCase { Name = "run speed and turning on rough water", Amp = 0.8f, Period = 3.0f, Motion = "run", Seconds = 4 },
                new WCase { Name = "jumping and landing", Motion = "jump", Seconds = 3f, MaxGapOk = 3f }
            };
        }

        /// <summary>
        /// Moves the player for secs seconds of physics time. Each fixed step turns the yaw by turn
        /// × dt and sets the horizontal velocity to speed along the new heading, keeping the
        /// vertical velocity. The run case, 6.5 m/s at 120°/s for 4 s, turns 480° in total.
        /// </summary>
        private static IEnumerator Drive(Player p, float secs, float speed, float turn)
        {
            float t = 0, yaw = p.transform.eulerAngles.y;
            while (t < secs && p != null)
            {
                // Waiting for the fixed update puts each velocity write in step with the physics
                // steps whose dt it adds.
                yield return new WaitForFixedUpdate();
                t += Time.fixedDeltaTime;
                yaw += turn * Time.fixedDeltaTime;
                var fwd = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                // Only x and z are replaced, so gravity, jumps and the water lift still control
                // the height.
                var v = p.m_body.velocity; p.m_body.velocity = new Vector3(fwd.x * speed, v.y, fwd.z * speed);
            }
        }

        /// <summary>
        /// Zeroes velocity and sets both the rigidbody and transform positions to the same point,
        /// then syncs, so physics and the next probe tick both start from there.
        /// </summary>
        private static void Place(Player p, Vector3 at)
        {
            p.m_body.velocity = Vector3.zero;
            p.m_body.position = at;
            p.transform.position = at;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Zeroes every probe counter and min/max, then turns the probe on. Callers turn it off
        /// before reading, so the numbers cover only the window between the two calls.
        /// </summary>
        private static void ProbeStart()
        {
            FefRealmBuffs.ProbeMaxFall = FefRealmBuffs.ProbeSamples = FefRealmBuffs.ProbeFalls = FefRealmBuffs.ProbeSwimFlips = FefRealmBuffs.ProbeLifts = 0;
            FefRealmBuffs.ProbeMinGap = FefRealmBuffs.ProbeMaxGap = FefRealmBuffs.ProbeDrift = 0;
            FefRealmBuffs.Probe = true;
        }

        /// <summary>
        /// Tests Water Walk by replacing the game's liquid level with FefRealmBuffs.TestLevel and
        /// reading the probe counters FefRealmBuffs fills while the probe is on. Every case is
        /// placed relative to home. Each case adds a row and throws if it fails.
        /// </summary>
        private static IEnumerator WaterGroup(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var traits = player.GetComponent<FairyTraits>();
            // A first value for home; the setup step reads it again once the group actually
            // starts.
            var home = player.transform.position;
            float stam0 = 0;
            Action<string, string, string> row = (n, s, ev) => { Rows.Add(new[] { "WaterWalkWeather: " + n, s, ev }); Log("  WaterWalkWeather " + n + " " + s + " - " + ev); };

            // The one real Water Walk cast. It must give the buff and attach the FefRealmBuffs
            // upkeep; later cases only add the buff again for 600 s.
            yield return Step("v364 WaterWalkWeather set up: Water Walk cast on the caster", () =>
            {
                home = player.transform.position;
                s_g = ZoneSystem.instance.GetGroundHeight(home);
                FefBuffs.Clear();
                traits.DebugCast(FairyAbility.WaterWalk);
                E(FefBuffs.Has(player, "WaterWalk"), "the cast gave no Water Walk buff");
                E(player.GetComponent<FefRealmBuffs>() != null, "no FefRealmBuffs upkeep on the caster");
            }, 0.5f);

            // Each case runs four steps: set the weather, walk, measure, and restore. The restore
            // step puts the liquid, the weather and the player back for the next case.
            foreach (var c in WaterCases())
            {
                yield return Step("v364 WaterWalkWeather " + c.Name + ": set the weather", () =>
                {
                    var ea = EnvMan.instance;
                    // Weather and wind are forced only when the case sets them. When either is set
                    // the step waits 2.5 s so it can take hold, otherwise 0.2 s.
                    if (ea != null) { if (c.Env != null) ea.SetForceEnvironment(c.Env); if (c.Wind >= 0) ea.SetDebugWind(0f, c.Wind); }
                    s_g = ZoneSystem.instance.GetGroundHeight(home);
                    // Adds the buff for 600 s again, which keeps it from running out partway
                    // through the group.
                    FefBuffs.Add(player, "WaterWalk", 600f);
                }, c.Env != null || c.Wind >= 0 ? 2.5f : 0.2f);
                yield return Step("v364 WaterWalkWeather " + c.Name + ": walk on the surface", () =>
                {
                    s_wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
                    float amp = c.Amp + c.AmpWind * s_wind;
                    float cx = home.x, cz = home.z;
                    // Deep liquid sits 60 m above the ground, and shallow liquid sits Off metres
                    // above it. For example, the river case makes a surface 0.35 m above the
                    // ground, and the swamp case 0.6 m.
                    float baseY = c.Deep ? s_g + 60f : s_g + c.Off;
                    s_t0 = Time.time;
                    FefRealmBuffs.TestType = c.Tar ? LiquidType.Tar : LiquidType.Water;
                    // A sine surface: baseY + amp × sin(2π(t − t0)/Period + 0.5x + 0.3z), so the
                    // surface moves in time and slopes across space. For example, with amp 1.1 and
                    // Period 3 at a spot where 0.5x + 0.3z is 0, the level is baseY at t0 and
                    // baseY + 1.1 m at 0.75 s.
                    FefRealmBuffs.TestLevel = pos =>
                    {
                        return baseY + amp * Mathf.Sin((Time.time - s_t0) * 6.2832f / c.Period + 0.5f * pos.x + 0.3f * pos.z);
                    };
                    // The level at the player's own spot right now. The player is placed 0.02 m
                    // above it, just on the surface.
                    var lvl = FefRealmBuffs.TestLevel(new Vector3(cx, 0, cz));
                    Place(player, new Vector3(cx, lvl + 0.02f, cz));
                    stam0 = player.GetStamina();
                    ProbeStart();
                    // The run case drives the player in a separate coroutine on the Player
                    // component for the length of the case. The jump case starts with a 5.5 m/s
                    // upward push.
                    if (c.Motion == "run") player.StartCoroutine(Drive(player, c.Seconds, 6.5f, 120f));
                    if (c.Motion == "jump") player.m_body.velocity = new Vector3(0, 5.5f, 0);
                }, c.Seconds);
                yield return Step("v364 WaterWalkWeather " + c.Name + ": measure", () =>
                {
                    // The probe is turned off before any counter is read, so the measure step's
                    // own work is not counted.
                    FefRealmBuffs.Probe = false;
                    float drain = stam0 - player.GetStamina();
                    var se = player.GetSEMan();
                    bool tared = se != null && se.HaveStatusEffect(SEMan.s_statusEffectTared);
                    string e = "gap " + FefRealmBuffs.ProbeMinGap.ToString("0.00") + ".." + FefRealmBuffs.ProbeMaxGap.ToString("0.00") + " m, final " +
                        FefRealmBuffs.ProbeDrift.ToString("0.00") + " m, fall-throughs " + FefRealmBuffs.ProbeFalls + ", swim flips " + FefRealmBuffs.ProbeSwimFlips + ", max stored fall " +
                        FefRealmBuffs.ProbeMaxFall.ToString("0.0") + " m, stamina -" + drain.ToString("0.0") + ", wind " + s_wind.ToString("0.00") + ", tarred " + tared +
                        ", " + FefRealmBuffs.ProbeSamples + " ticks, lifts " + FefRealmBuffs.ProbeLifts + ", last skip: " + FefRealmBuffs.DbgWhy +
                        ", buff " + FefBuffs.Has(player, "WaterWalk") + ", y " + player.m_body.position.y.ToString("0.0") + ", ground " + s_g.ToString("0.0");
                    string err = null;
                    // The first failing check gives the reason. The checks, in order: at least 20
                    // ticks, no fall-through, no swim flips, gap no more than MaxGapOk (3 m when
                    // jumping), final drift within 0.35 m, stored fall no more than 0.6 m (4 m
                    // when jumping), stamina drain no more than 1.5, and not tarred.
                    if (FefRealmBuffs.ProbeSamples < 20) err = "too few ticks";
                    else if (FefRealmBuffs.ProbeFalls > 0) err = "fell through the surface";
                    else if (FefRealmBuffs.ProbeSwimFlips > 0) err = "swim state flickered";
                    else if (FefRealmBuffs.ProbeMaxGap > c.MaxGapOk) err = "floated above the surface";
                    else if (Mathf.Abs(FefRealmBuffs.ProbeDrift) > 0.35f) err = "ended off the surface";
                    else if (FefRealmBuffs.ProbeMaxFall > (c.Motion == "jump" ? 4f : 0.6f)) err = "stored a fall that would hurt on the shore";
                    else if (drain > 1.5f) err = "stamina drained";
                    else if (tared) err = "got tarred while walking on top";
                    // The row is written before the assertion, so a failing case still appears in
                    // the table with its reason and measurements.
                    row(c.Name, err == null ? "YES" : "NO", err == null ? e : err + " (" + e + ")");
                    E(err == null, c.Name + ": " + err + " " + e);
                }, 0.1f);
                // Clears the test surface, sets the liquid type back to water, puts the player
                // home, and clears the forced environment and debug wind.
                yield return Step("v364 WaterWalkWeather " + c.Name + ": restore", () =>
                {
                    FefRealmBuffs.TestLevel = null;
                    FefRealmBuffs.TestType = LiquidType.Water;
                    Place(player, home);
                    if (EnvMan.instance != null) { EnvMan.instance.SetForceEnvironment(""); EnvMan.instance.ResetDebugWind(); }
                }, 0.3f);
            }

            // Flat sea at ground + 60 m and the player on it, with 1.5 s to settle before the buff
            // is removed.
            yield return Step("v364 WaterWalkWeather buff ends over deep water: stand on the sea", () =>
            {
                s_g = ZoneSystem.instance.GetGroundHeight(home);
                float seaY = s_g + 60f;
                FefBuffs.Add(player, "WaterWalk", 600f);
                FefRealmBuffs.TestLevel = pos => seaY;
                Place(player, new Vector3(home.x, seaY + 0.02f, home.z));
            }, 1.5f);
            yield return Step("v364 WaterWalkWeather buff ends over deep water: the buff ends", () =>
            {
                // Precondition: the body must be within 0.2 m of the sea, otherwise the buff-end
                // result would mean nothing.
                E(Mathf.Abs(player.m_body.position.y - (s_g + 60f)) < 0.2f, "not on the sea before the buff ended: " + (player.m_body.position.y - s_g - 60f));
                ProbeStart();
                // The probe runs from the moment the buff is removed, so the fall stored during
                // the drop into the water is recorded. The 4 s pause lets the player settle.
                FefBuffs.Remove(player, "WaterWalk");
            }, 4f);
            yield return Step("v364 WaterWalkWeather buff ends over deep water: measure", () =>
            {
                FefRealmBuffs.Probe = false;
                // The gap is body height minus sea level. It passes from −2.8 m to 0.1 m, so a
                // body floating 1.5 m under the surface (gap −1.5) passes, while one 0.3 m above
                // fails.
                float gap = player.m_body.position.y - (s_g + 60f);
                float vy = player.m_body.velocity.y;
                string e = "gap " + gap.ToString("0.00") + " m, vy " + vy.ToString("0.00") + ", swimming " + player.IsSwimming() + ", max stored fall " + FefRealmBuffs.ProbeMaxFall.ToString("0.0") + " m (damage above 4 m)";
                string err = null;
                if (!player.IsSwimming()) err = "not swimming";
                else if (gap > 0.1f || gap < -2.8f) err = "not in the water";
                else if (Mathf.Abs(vy) > 2f) err = "still moving vertically";
                else if (FefRealmBuffs.ProbeMaxFall > 4f) err = "a fall damage spike";
                row("the buff ends over deep water", err == null ? "YES" : "NO", err == null ? e : err + " (" + e + ")");
                // The test surface is removed and the player sent home before the assertion, so a
                // failure does not leave the sea in place.
                FefRealmBuffs.TestLevel = null;
                Place(player, home);
                E(err == null, "buff end: " + err + " " + e);
            }, 0.1f);

            // The liquid is at ground + 0.5 m and the player starts 30 m above the ground, a 29.5
            // m drop, with 3 s to land.
            yield return Step("v364 WaterWalkWeather fall from 30 m onto the water, then the shore", () =>
            {
                s_g = ZoneSystem.instance.GetGroundHeight(home);
                FefBuffs.Add(player, "WaterWalk", 600f);
                float lvl = s_g + 0.5f;
                FefRealmBuffs.TestLevel = pos => lvl;
                Place(player, new Vector3(home.x, s_g + 30f, home.z));
                ProbeStart();
            }, 3f);
            yield return Step("v364 WaterWalkWeather fall from 30 m: measure", () =>
            {
                FefRealmBuffs.Probe = false;
                // The fall the game would charge on reaching land is its highest air altitude
                // minus the current body height, never below 0, or −1 when the field is missing.
                // It passes only at 1 m or less; if a 30 m peak were still held while the body sat
                // on the water, it would read about 29.5.
                float stored = AirAltF != null ? Mathf.Max(0f, (float)AirAltF.GetValue(player) - player.m_body.position.y) : -1f;
                string e = "gap " + (player.m_body.position.y - s_g - 0.5f).ToString("0.00") + " m, fall stored for the shore " + stored.ToString("0.0") + " m (damage above 4 m), swim flips " + FefRealmBuffs.ProbeSwimFlips;
                string err = stored < 0 ? "no fall field" : stored > 1f ? "the 30 m fall is still stored and would hurt on the shore" : null;
                row("fall onto the water then the shore", err == null ? "YES" : "NO", err == null ? e : err + " (" + e + ")");
                FefRealmBuffs.TestLevel = null;
                Place(player, home);
                E(err == null, "fall: " + err + " " + e);
            }, 0.1f);

            // Raft state shared between the boat's place and measure steps.
            GameObject raft = null;
            Vector3 raft0 = Vector3.zero;
            // A Raft is placed 4 m along +x at the flat test level, with every rigidbody, inactive
            // children included, stopped and made kinematic. The player then walks the same
            // surface nearby.
            yield return Step("v364 WaterWalkWeather a boat nearby: place a Raft 4 m away and walk the surface", () =>
            {
                s_g = ZoneSystem.instance.GetGroundHeight(home);
                var prefab = ZNetScene.instance.GetPrefab("Raft");
                E(prefab != null, "no Raft prefab");
                var bp = home + Vector3.right * 4f;
                bp.y = s_g + 0.5f;
                raft = UnityEngine.Object.Instantiate(prefab, bp, Quaternion.identity);
                foreach (var rb in raft.GetComponentsInChildren<Rigidbody>(true)) { rb.velocity = Vector3.zero; rb.isKinematic = true; }
                raft0 = raft.transform.position;
                float lvl = s_g + 0.5f;
                FefBuffs.Add(player, "WaterWalk", 600f);
                FefRealmBuffs.TestLevel = pos => lvl;
                Place(player, new Vector3(home.x, lvl + 0.02f, home.z));
                ProbeStart();
            }, 3f);
            yield return Step("v364 WaterWalkWeather a boat nearby: measure", () =>
            {
                FefRealmBuffs.Probe = false;
                // How far the raft moved is only reported, and −1 means it is gone. The pass test
                // looks only at fall-throughs, swim flips and the tick count.
                float moved = raft != null ? (raft.transform.position - raft0).magnitude : -1f;
                string e = "gap " + FefRealmBuffs.ProbeMinGap.ToString("0.00") + ".." + FefRealmBuffs.ProbeMaxGap.ToString("0.00") + " m, swim flips " + FefRealmBuffs.ProbeSwimFlips + ", fall-throughs " + FefRealmBuffs.ProbeFalls + ", boat moved " + moved.ToString("0.00") + " m (no real water under it, it settles on its own)";
                string err = FefRealmBuffs.ProbeFalls > 0 ? "fell through" : FefRealmBuffs.ProbeSwimFlips > 0 ? "swim state flickered" : FefRealmBuffs.ProbeSamples < 20 ? "too few ticks" : null;
                row("a boat nearby", err == null ? "YES" : "NO", err == null ? e : err + " (" + e + ")");
                if (raft != null)
                {
                    var nv = raft.GetComponent<ZNetView>();
                    // A raft with a valid network view is destroyed through ZNetScene, otherwise
                    // with Unity's Destroy.
                    if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(raft); else UnityEngine.Object.Destroy(raft);
                }
                FefRealmBuffs.TestLevel = null;
                Place(player, home);
                E(err == null, "boat: " + err + " " + e);
            }, 0.1f);

            // Adds the buff for 600 s, then teleports 80 m along +x and 2 m up, which moves the
            // player across terrain while the buff is active.
            yield return Step("v364 WaterWalkWeather zone change while the buff is active: teleport 80 m and back", () =>
            {
                FefBuffs.Add(player, "WaterWalk", 600f);
                player.TeleportTo(home + Vector3.right * 80f + Vector3.up * 2f, player.transform.rotation, false);
            }, 3f);
            int zw = 0;
            // Waits in 2 s steps while the teleport is still running, up to 20 waits or about 40
            // s. k copies the counter for the label.
            while (zw  < 20 && player.IsTeleporting()) { int k = zw; yield return Step("v364 WaterWalkWeather zone change: still teleporting, wait " + k, () => { }, 2f); zw++; }
            // Passes when the buff and the upkeep component both survived and the teleport has
            // finished. The teleport home is started before the assertion so the player returns
            // either way.
            yield return Step("v364 WaterWalkWeather zone change: back and measure", () =>
            {
                bool buff = FefBuffs.Has(player, "WaterWalk") && player.GetComponent<FefRealmBuffs>() != null;
                bool tel = player.IsTeleporting();
                row("zone change while the buff is active", buff && !tel ? "YES" : "NO", "buff kept " + buff + ", still teleporting " + tel + ", moved " + (player.transform.position - home).magnitude.ToString("0") + " m");
                player.TeleportTo(home, player.transform.rotation, false);
                E(buff && !tel, "zone change lost the buff or hung");
            }, 3f);
            // The counter is reset so the return trip gets its own 20 waits.
            zw = 0;
            while (zw  < 20 && player.IsTeleporting()) { int k = zw; yield return Step("v364 WaterWalkWeather zone change: still returning, wait " + k, () => { }, 2f); zw++; }
            yield return Step("v364 WaterWalkWeather zone change: settled", () => { }, 2f);

            // Records the cases this single-client test world cannot run as SKIP rows, then
            // removes the test surface, the probe and the buff and sends the player home.
            yield return Step("v364 WaterWalkWeather conditions that cannot be tested here", () =>
            {
                row("lava", "SKIP", "Water Walk lifts water and tar (the liquid surface the game reports); lava is not a liquid surface in Valheim but a heat floor (m_lavaTimer, Ashlands only), so the spell deliberately gives no protection; no lava exists in the test world");
                row("ally on another client", "SKIP", "the selftest runs one game; the buff reaches an ally through FefSpellData.SendBuff and each client lifts only its own local player (FixedUpdate checks Player.m_localPlayer), so the host-plus-client case runs the same code as the caster; not run with two clients");
                row("relog while the buff is active", "SKIP", "FefBuffs is the per-session list of timed buffs; logging out ends the session and drops the buff like every other timed buff, so there is nothing to test beyond the zone change above");
                row("standing on a ship deck", "SKIP", "a floating ship needs a real WaterVolume; the lift returns at once for GetStandingOnShip, IsAttachedToShip, IsAttached, IsRiding and IsTeleporting (code review); the nearby-boat case above ran against a Raft");
                FefRealmBuffs.TestLevel = null;
                FefRealmBuffs.Probe = false;
                FefBuffs.Remove(player, "WaterWalk");
                Place(player, home);
            }, 0.2f);
        }

        // ---------- spells ----------

        private static Spec[] Specs()
        {
            // Builds a new list each call. The locals declared between entries are captured by
            // that entry's Before, Judge, After and Why, so a baseline set by Before is what Judge
            // compares against.
            var specs = new List<Spec>();
            // Spider Climb is judged by physics. The dummy stands 12 m off, and a temporary cube 6
            // m wide, 14 m tall and 0.4 m thick is placed 1 m in front of the caster with its
            // centre 3 m up. The wall is always destroyed in finally.
            specs.Add(new Spec {
                Name = "Spider Climb", Ability = FairyAbility.SpiderClimb, Retry = false, DummyDist = 12,
                Judge = (p, c) =>
                {
                    if (!FefBuffs.Has(p, "SpiderClimb")) return null;
                    if (p.GetComponent<FefRealmBuffs>() == null) return null;
                    var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    try
                    {
                        var f = p.transform.forward; f.y = 0; f.Normalize();
                        wall.transform.position = p.transform.position + f * 1.0f + Vector3.up * 3f;
                        wall.transform.localScale = new Vector3(6f, 14f, 0.4f);
                        wall.transform.rotation = Quaternion.LookRotation(f);
                        // Syncs the new cube into physics, so ClimbStep's queries find the wall in
                        // the same frame.
                        Physics.SyncTransforms();
                        float y0 = p.transform.position.y;
                        int steps = 0;
                        // Twenty climb steps of 0.02 s each. The spell passes if more than 10 of
                        // them climbed and the body rose more than 0.8 m; for example, 15 steps
                        // and 1.2 m pass.
                        for (int i = 0; i < 20; i++) if (FefRealmBuffs.ClimbStep(p, 0.02f)) steps++;
                        float rose = p.m_body.position.y - y0;
                        return steps > 10 && rose > 0.8f ? "buff on; against a wall " + steps + " climb steps raised the body " + rose.ToString("0.0") + " m" : null;
                    }
                    finally { UnityEngine.Object.Destroy(wall); }
                }
            });
            // the WaterWalkWeather group walks the full set (calm, weather, swells, depths, run/turn/jump,
            // buff end, fall, boat, zone change)
            specs.Add(new Spec { Name = "Water Walk", Ability = FairyAbility.WaterWalk, Retry = false,
                Judge = (p, c) => FefBuffs.Has(p, "WaterWalk") && p.GetComponent<FefRealmBuffs>() != null ? "buff on the caster and the water-walk upkeep is attached (dry ground and every water: the WaterWalkWeather group)" : null });
            // v364: the proof is the effect on a monster's hit
            specs.Add(new Spec { Name = "Holy Aura", Ability = FairyAbility.HolyAura, Retry = false,
                Judge = (p, c) =>
                {
                    // Needs the buff, then a 100-damage hit from the dummy must arrive under 80,
                    // so at least 21 must be taken off.
                    if (!FefBuffs.Has(p, "HolyAura")) return null;
                    float hit = HitAfterHook(p, c);
                    return hit < 80 ? "buff on; a 100-damage hit arrives as " + hit.ToString("0") : null;
                } });
            specs.Add(new Spec { Name = "Foresight", Ability = FairyAbility.Foresight, Retry = false,
                Judge = (p, c) =>
                {
                    if (!FefBuffs.Has(p, "Foresight")) return null;
                    // Same check as Holy Aura: buff present and the 100-damage test hit cut below
                    // 80.
                    float hit = HitAfterHook(p, c);
                    return hit < 80 ? "buff on; a 100-damage hit arrives as " + hit.ToString("0") : null;
                } });

            // A 50-health dummy 4 m off. It passes if the dummy object is gone, dead, or at 0
            // health or less. Retry is left on.
            specs.Add(new Spec {
                Name = "Divine Word", Ability = FairyAbility.DivineWord, DummyHp = 50, DummyDist = 4,
                Judge = (p, c) => c == null || c.IsDead() || c.GetHealth() <= 0 ? "the 50-health dummy died at once (" + FairyTraits.DivineWordKilled + " killed)" : null
            });
            // Passes when the dummy itself appears in the caster's summon list.
            specs.Add(new Spec {
                Name = "Dominate Monster", Ability = FairyAbility.DominateMonster,
                Judge = (p, c) => FefSummons.Mine(p).Contains(c) ? "the dummy is bound to the caster (FefSummons)" : null
            });

            // Captured by Teleport's closures: Before stores the start spot, Judge measures from
            // it and After returns to it.
            var home = Vector3.zero;
            // Before sets a test destination 40 m along +x, and Wait 6 s gives the teleport time.
            // A jump of more than 20 m passes, and After clears the destination and teleports
            // back.
            specs.Add(new Spec {
                Name = "Teleport", Ability = FairyAbility.Teleport, Retry = false, Wait = 6f,
                Before = (p, c) => { home = p.transform.position; FairyTraits.TeleportTestDest = home + p.transform.forward * -0f + new Vector3(40f, 0, 0); },
                Judge = (p, c) => Vector3.Distance(p.transform.position, home) > 20 ? "the party jumped " + Vector3.Distance(p.transform.position, home).ToString("0") + " m (" + FairyTraits.TeleportedWith + " came along)" : null,
                After = (p, c) => { FairyTraits.TeleportTestDest = null; p.TeleportTo(home, p.transform.rotation, false); },
                Why = (p, c) => "moved " + Vector3.Distance(p.transform.position, home).ToString("0.0") + " m, teleporting=" + p.IsTeleporting() + ", picker=" + FefPicker.IsOpen + "/" + FefPicker.LastTitle + ", with=" + FairyTraits.TeleportedWith
            });
            // Needs both the buff and the Invisible condition, and the 100-damage test hit must
            // arrive under 30.
            specs.Add(new Spec {
                Name = "Etherealness", Ability = FairyAbility.Etherealness, Retry = false,
                Judge = (p, c) =>
                {
                    if (!FefBuffs.Has(p, "Etherealness") || !FefCond.Has(p, Cond.Invisible)) return null;
                    float hit = HitAfterHook(p, c);
                    return hit < 30 ? "buff on, invisible; a 100-damage hit arrives as " + hit.ToString("0") : null;
                }
            });
            // Finds the first live cage, requires the dummy's centre inside it, then casts one 4 m
            // ray each way along the four horizontal axes. A side counts when any non-trigger hit
            // belongs to a FefCage, and all four must count.
            specs.Add(new Spec {
                Name = "Forcecage", Ability = FairyAbility.Forcecage, Retry = false,
                Judge = (p, c) =>
                {
                    var cage = FefCage.Active.FirstOrDefault(x => x != null);
                    if (cage == null || !cage.Inside(c.GetCenterPoint())) return null;
                    // v364: four sides, not the count: one ray each way round the dummy must meet the cage
                    int sides = 0;
                    foreach (var dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                    {
                        // RaycastAll with mask ~0 tests every layer and ignores triggers, so a
                        // cage wall is found even if other colliders lie in the way.
                        foreach (var hit in Physics.RaycastAll(c.GetCenterPoint(), dir, 4f, ~0, QueryTriggerInteraction.Ignore))
                            if (hit.collider.GetComponentInParent<FefCage>() != null) { sides++; break; }
                    }
                    return sides == 4 ? "cage with " + cage.Walls + " walls stands round the dummy; all four sides are solid" : null;
                },
                After = (p, c) => { foreach (var x in FefCage.Active.ToList()) if (x != null) UnityEngine.Object.Destroy(x.gameObject); }
            });
            // The field must cover a point 1 m above the caster but not one 20 m along +x. A Light
            // cast inside it must then raise the Blocked counter by exactly one.
            specs.Add(new Spec {
                Name = "Antimagic Field", Ability = FairyAbility.AntimagicField, Retry = false,
                Judge = (p, c) =>
                {
                    if (!FefAntimagic.Inside(p.transform.position + Vector3.up) || FefAntimagic.Inside(p.transform.position + Vector3.up + Vector3.right * 20)) return null;
                    var before = FefAntimagic.Blocked;
                    p.GetComponent<FairyTraits>().DebugCast(FairyAbility.Light);
                    return FefAntimagic.Blocked == before + 1 ? "the field covers the caster, not a point 20 m off, and a cast inside it fizzled" : null;
                },
                After = (p, c) => FefAntimagic.Remove(p)
            });
            // After a 2.5 s wait the first live wall must have 7 panels, at least one recorded
            // hit, and a dummy that lost more than 0.5 health or carries any condition.
            specs.Add(new Spec {
                Name = "Prismatic Wall", Ability = FairyAbility.PrismaticWall, Retry = false, Wait = 2.5f,
                Judge = (p, c) =>
                {
                    var pw = FefPrismaticWall.Active.FirstOrDefault(x => x != null);
                    if (pw == null || pw.Panels != 7) return null;
                    return FefPrismaticWall.Hits > 0 && (c.GetHealth() < c.GetMaxHealth() - 0.5f || FefCond.Active(c).Count > 0)
                        ? "seven panels; the dummy at the wall was hit (" + FefPrismaticWall.Hits + " layer effects, health " + c.GetHealth().ToString("0") + ")" : null;
                },
                After = (p, c) => { foreach (var x in FefPrismaticWall.Active.ToList()) if (x != null) UnityEngine.Object.Destroy(x.gameObject); }
            });
            // Adds one spec each for Resurrection and True Resurrection; which holds the spell for
            // that spec's closures.
            foreach (var rv in new[] { FairyAbility.Resurrection, FairyAbility.TrueResurrection })
            {
                var which = rv;
                specs.Add(new Spec
                {
                    Name = which == FairyAbility.Resurrection ? "Resurrection" : "True Resurrection", Ability = which, Retry = false, Wait = 0.5f,
                    // v364: the spell must widen the revive window beyond Raise Dead's (True Resurrection: unlimited), and the revive call must name the spell
                    Judge = (p, c) =>
                    {
                        // True Resurrection passes this gate only with a window of 0, which the
                        // evidence calls unlimited. Resurrection's window must be greater than
                        // Raise Dead's; for example, 60 against 60 returns null.
                        double mine = FefRevive.Window(which), raise = FefRevive.Window(FairyAbility.RaiseDead);
                        if (which == FairyAbility.TrueResurrection ? mine != 0 : mine <= raise) return null;
                        // per-spell truth: the test drives the queued fall through its own spell, so the receipt name is that spell's, and the cost is its own table row
                        FefRevive.LastResult = null; FefRevive.ResetGuard();
                        // Queues a fallen record for the caster at the current spot, 99999 s ago,
                        // through this spell, then applies pending revives right away.
                        FefRevive.Send(new FefRevive.Fallen { Name = p.GetPlayerName(), Pos = p.transform.position, SecondsAgo = 99999 }, which, p);
                        FefRevive.TryApplyPending();
                        string word = which == FairyAbility.Resurrection ? "Resurrection" : "True Resurrection";
                        // A FefCostlyComponents entry is also required, so a revive that works but
                        // has no component cost still fails.
                        bool cost = FefCostlyComponents.Table.ContainsKey(which);
                        return (FefRevive.LastResult != null && FefRevive.LastResult.Contains(word)) && cost
                            ? "window " + (mine == 0 ? "unlimited" : mine.ToString("0") + " s (Raise Dead " + raise.ToString("0") + " s)") + "; the revive call came back as '" + FefRevive.LastResult + "'; costs rubies" : null;
                    },
                    Why = (p, c) => "window " + FefRevive.Window(which) + " raise " + FefRevive.Window(FairyAbility.RaiseDead) + " last=" + FefRevive.LastResult + " costly=" + FefCostlyComponents.Table.ContainsKey(which)
                });
            }
            // Start spot recorded by Before and used by After to teleport the caster back.
            Vector3 cloneHome = Vector3.zero;
            // Before clears the stored "fef_clone" value so an old vessel cannot pass. Judge calls
            // OnDeath directly and requires: the vessel took the death, Woke rose by one, the
            // revive result names Clone, and the stored position is now cleared.
            specs.Add(new Spec {
                Name = "Clone", Ability = FairyAbility.Clone, Retry = false,
                Before = (p, c) => { cloneHome = p.transform.position; CD.Set(p, "fef_clone", null); },
                Judge = (p, c) =>
                {
                    if (FefClone.Position(p) == null || FefClone.Vessel == null) return null;
                    int woke0 = FefClone.Woke;
                    FefRevive.LastResult = null; FefRevive.ResetGuard();
                    bool took = FefClone.OnDeath(p);
                    FefRevive.TryApplyPending();
                    return took && FefClone.Woke == woke0 + 1 && FefRevive.LastResult != null && FefRevive.LastResult.Contains("Clone") && FefClone.Position(p) == null
                        ? "vessel grown; on death the player is sent back through the revive call ('" + FefRevive.LastResult + "'), vessel used up" : null;
                },
                After = (p, c) => { CD.Set(p, "fef_clone", null); p.TeleportTo(cloneHome, p.transform.rotation, false); },
                Why = (p, c) => "pos=" + FefClone.Position(p) + " vessel=" + (FefClone.Vessel != null) + " raw=" + CD.Get(p, "fef_clone", "-") + " last=" + FefRevive.LastResult
            });
            // Why lists each summon's name, spell and maximum health, and the upkeep counters,
            // including each network copy's fef_fixmax value.
            specs.Add(new Spec {
                Name = "Simulacrum", Ability = FairyAbility.Simulacrum, Retry = false,
                Why = (p, c) => "mine=" + string.Join(",", FefSummons.Mine(p).Select(x => x.name + "/" + FefSummons.SpellOf(x) + "/" + x.GetMaxHealth().ToString("0")).ToArray()) + " casterMax=" + p.GetMaxHealth()
                    + " castTimeMax=" + FefRealms2.SimulacrumCasterMax + " applyCalls=" + FefSummonUpkeep.ApplyCalls + " fixes=" + FefSummonUpkeep.FixedFixes
                    + " fixmax=" + string.Join(",", FefSummons.Mine(p).Where(x => x.m_nview != null && x.m_nview.IsValid()).Select(x => x.m_nview.GetZDO().GetFloat("fef_fixmax", 0f) + "/owner=" + x.m_nview.IsOwner() + "/hp=" + x.GetHealth().ToString("0")).ToArray()),
                Judge = (p, c) =>
                {
                    var s = FefSummons.Mine(p).FirstOrDefault(x => FefSummons.SpellOf(x) == FairyAbility.Simulacrum);
                    // Expected health is half the caster's recorded maximum, but never under 20; a
                    // 300 caster gives 150 and a 30 caster gives 20. It passes if the double's
                    // maximum health or its stored fef_fixmax is within 1 of that value.
                    float mx = Mathf.Max(20f, FefRealms2.SimulacrumCasterMax / 2f);
                    if (s == null) return null;
                    if (s.m_nview != null && s.m_nview.IsValid()) s.m_nview.GetZDO().GetFloat(FefSummons.HpMultKey, 1f);
                    return Mathf.Abs(s.GetMaxHealth() - mx) < 1f || (s.m_nview != null && s.m_nview.IsValid() && Mathf.Abs(s.m_nview.GetZDO().GetFloat("fef_fixmax", 0f) - mx) < 1f)
                        ? "a snow double stands beside the caster with half the caster's health (" + s.GetMaxHealth().ToString("0") + ")" : null;
                }
            });
            specs.Add(new Spec {
                Name = "Project Image", Ability = FairyAbility.ProjectImage, Retry = false,
                Why = (p, c) => "images held=" + FefSummons.Mine(p).Count(x => FefSummons.SpellOf(x) == FairyAbility.ProjectImage) + " spawned=" + FefRealms2.ImageSpawned + " day=" + EnvMan.IsDay(),
                Judge = (p, c) =>
                {
                    // Exactly one image must have been spawned and held, standing more than 3 m
                    // from the caster.
                    var im = FefSummons.Mine(p).FirstOrDefault(x => FefSummons.SpellOf(x) == FairyAbility.ProjectImage);
                    if (im == null || FefRealms2.ImageSpawned != 1) return null;
                    float dist = Vector3.Distance(im.transform.position, p.transform.position);
                    return dist > 3 ? "the image stands " + dist.ToString("0") + " m from the caster, at the aimed spot" : null;
                }
            });

            // v364: the maze's proof: the dummy is hidden and held, and the count of lost dummies moved
            int lost0 = 0;
            // Retry stays on. Before records the Lost counter. It passes when Lost rose and every
            // renderer on the dummy is off, though particle renderers may stay on.
            specs.Add(new Spec {
                Name = "Maze", Ability = FairyAbility.Maze,
                Why = (p, c) => "lost+" + (FefMaze.Lost - lost0) + " returned=" + FefMaze.Returned + " renderers=" + (c != null ? string.Join(",", c.GetComponentsInChildren<Renderer>().Select(r => r.enabled ? "on" : "off").Distinct().ToArray()) : "-"),
                Before = (p, c) => lost0 = FefMaze.Lost,
                Judge = (p, c) => FefMaze.Lost > lost0 && c != null && c.GetComponentsInChildren<Renderer>().All(r => !r.enabled || r is ParticleSystemRenderer) ? "the dummy is out of the world (hidden and held) in the labyrinth" : null
            });

            // Demiplane baselines: the arrival count, the start spot, and whether the caster was
            // already inside a realm.
            int arrivals0 = 0;
            Vector3 demiHome = Vector3.zero;
            bool demiInRealm0 = false;
            // Wait 8 s, then Ready polls until an arrival is counted, the teleport has finished
            // and the caster is inside the demiplane. After returns the caster from the realm and
            // then teleports back to the recorded start.
            specs.Add(new Spec {
                Name = "Demiplane", Ability = FairyAbility.Demiplane, Retry = false, Wait = 8f,
                Why = (p, c) => "arrivals+" + (FefPlanes.Arrivals - arrivals0) + " inside=" + FefDemiplane.Inside(p.transform.position) + " inRealmAtStart=" + demiInRealm0 + " now inRealm=" + (FefRealm.InstanceAt(p.transform.position) != null) + " teleporting=" + p.IsTeleporting() + " cooldown=" + p.m_teleportCooldown.ToString("0.0") + " lastKey=" + FefDemiplane.LastKey + " instKey=" + (FefRealm.InstanceAt(p.transform.position)?.Key ?? "none") + " realmRecordOnClient=" + (FefRealm.InstanceAt(p.transform.position)?.Realm != null) + " seed=\"" + (FefRealm.InstanceAt(p.transform.position)?.Realm?.Seed ?? "null") + "\" at " + p.transform.position.ToString("0") + " home " + demiHome.ToString("0") + " | instances " + string.Join("; ", FefRealm.Instances.Select(kv => kv.Key + " seed=\"" + (kv.Value.Realm?.Seed ?? "null") + "\" dist=" + Vector2.Distance(new Vector2(kv.Value.Anchor.x, kv.Value.Anchor.z), new Vector2(p.transform.position.x, p.transform.position.z)).ToString("0") + " r=" + kv.Value.Radius.ToString("0")).ToArray()) + " | records " + string.Join("; ", FefRealm.Records.Select(r => r.Key + "=" + r.Seed).ToArray()),
                Before = (p, c) => { arrivals0 = FefPlanes.Arrivals; demiHome = p.transform.position; demiInRealm0 = FefRealm.InstanceAt(p.transform.position) != null; UnityEngine.Debug.Log("[SELFTEST] v364 demiplane start: inRealm " + demiInRealm0 + ", teleporting " + p.IsTeleporting() + ", cooldown " + p.m_teleportCooldown.ToString("0.0")); },
                Judge = (p, c) => FefPlanes.Arrivals > arrivals0 && FefDemiplane.Inside(p.transform.position) ? "the caster stands in realm " + FefDemiplane.LastKey + ", a private meadow demiplane" : null,
                Ready = (p, c) => FefPlanes.Arrivals > arrivals0 && !p.IsTeleporting() && FefDemiplane.Inside(p.transform.position),
                After = (p, c) => { FefRealm.ReturnHome(p); p.TeleportTo(demiHome, p.transform.rotation, false); }
            });

            int sym0 = 0;
            // The dummy stands only 2 m from the caster. The spell passes when the Triggered
            // counter rose after the cast.
            specs.Add(new Spec {
                Name = "Symbol", Ability = FairyAbility.Symbol, Retry = false, Wait = 2f, DummyDist = 2,
                Before = (p, c) => sym0 = FefSymbol.Triggered,
                Judge = (p, c) => FefSymbol.Triggered > sym0 ? "an enemy came within 3 m and the rune went off (" + FefSymbol.Active.Count + " left)" : null
            });
            int conf0 = 0;
            // Retry is on and Wait is 2.5 s. Before arms FefDestroyTrace, so if the dummy
            // vanishes, Why can show the stack that destroyed it. It passes when a mirage is
            // active and the Seen counter rose.
            specs.Add(new Spec {
                Name = "Mirage Arcane", Ability = FairyAbility.MirageArcane, Retry = true, Wait = 2.5f,
                Why = (p, c) => "destroyed by: " + FefDestroyTrace.Last + " | dummy unityNull=" + (c == null) + " dead=" + (c != null && c.IsDead()) + " hp=" + (c != null ? c.GetHealth().ToString("0") : "-")
                    + " | active=" + FefMirage.Active.Count + " confused+" + (FefMirage.Confused - conf0) + " ai=" + (c != null && c.GetComponent<BaseAI>() != null),
                Before = (p, c) => { conf0 = FefMirage.Seen; FefDestroyTrace.Last = "nothing seen"; FefDestroyTrace.On = true; },
                Judge = (p, c) => FefMirage.Active.Count > 0 && FefMirage.Seen > conf0 ? "the dream is laid (" + FefMirage.Active.Count + ") and an enemy stands in it (" + (FefMirage.Seen - conf0) + " ticks, " + FefMirage.Confused + " confused)" : null,
                After = (p, c) => { FefDestroyTrace.On = false; foreach (var x in FefMirage.Active.ToList()) UnityEngine.Object.Destroy(x.gameObject); }
            });

            // v364: the shape's own proof is the displayed body, not the caster's look (364-concept #2)
            specs.Add(new Spec {
                Name = "Shapechange", Ability = FairyAbility.Shapechange, Retry = false, Wait = 1.5f,
                Judge = (p, c) =>
                {
                    // Before sets the test form to "wolf". The spell passes only if the
                    // WildShapeVisual is active and shows a wolf, and After clears the form,
                    // leaves the shape and removes the buff.
                    var v = p.GetComponent<WildShapeVisual>();
                    return v != null && v.Active && v.Species == "wolf" ? "the caster is a " + v.Species : null;
                },
                After = (p, c) => { FairyTraits.ShapechangeTestForm = null; var v = p.GetComponent<WildShapeVisual>(); if (v != null && v.Active) v.Exit(); FefBuffs.Remove(p, "Shapechange"); },
                Why = (p, c) => { var v = p.GetComponent<WildShapeVisual>(); return "visual=" + (v != null) + " active=" + (v != null && v.Active) + " species=" + (v != null ? v.Species : "-") + " activeRightAfterEnter=" + FefShapechange.ActiveAfter + " last=" + FefShapechange.Last + " changes=" + FefShapechange.Changes + " picker=" + FefPicker.IsOpen + "/" + FefPicker.LastTitle; },
                Before = (p, c) => FairyTraits.ShapechangeTestForm = "wolf"
            });

            // Before records the Made counter. Judge needs it to have risen and at least one
            // "companion" summon held. After removes only companions made by this spell, leaving
            // any others.
            int made0 = 0;
            specs.Add(new Spec {
                Name = "True Polymorph", Ability = FairyAbility.TruePolymorph,
                Before = (p, c) => made0 = FefTruePoly.Made,
                Judge = (p, c) => FefTruePoly.Made > made0 && FefSummons.Mine(p, "companion").Count > 0
                    ? "the dummy became a permanent companion (" + FefSummons.Mine(p, "companion").Count + " held, limit " + 4 + ")" : null,
                After = (p, c) => { foreach (var x in FefSummons.Mine(p, "companion").Where(x => FefSummons.SpellOf(x) == FairyAbility.TruePolymorph).ToList()) FefSummons.Remove(x, false); },
                Why = (p, c) => "made+" + (FefTruePoly.Made - made0) + " companions=" + FefSummons.Mine(p, "companion").Count + " limit=" + 4
            });
            return specs.ToArray();
        }

        // fixes the time of day for the photos through the game's debug time
        private static void SetTime(float t)
        {
            // Without an EnvMan nothing changes. Otherwise the debug time flag is turned on and t
            // is set, 0.5 for day photos and 0.02 for night ones.
            if (EnvMan.instance == null) return;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = t;
        }

        private static void Shot(string spell, string when)
        {
            var dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos");
            System.IO.Directory.CreateDirectory(dir);
            // The file name keeps only the spell's letters and digits. For example, Prismatic Wall
            // by day becomes spells22-PrismaticWall-day.png in BepInEx/fef-photos, created if
            // missing.
            var file = System.IO.Path.Combine(dir, "spells22-" + new string(spell.Where(char.IsLetterOrDigit).ToArray()) + "-" + when + ".png");
            var cam = Camera.main;
            // particle systems near the player are logged with their shader, so a missing or unsupported shader shows in the log
            try
            {
                var player = Player.m_localPlayer;
                if (player != null)
                {
                    // Scans enabled, active particle renderers within 40 m of the player (squared
                    // distance against 1600) that have live particles, and logs each one's
                    // material and shader.
                    foreach (var r in UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>())
                    {
                        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                        if ((r.transform.position - player.transform.position).sqrMagnitude > 40f * 40f) continue;
                        var ps = r.GetComponent<ParticleSystem>();
                        if (ps == null || ps.particleCount == 0) continue;
                        var m = r.sharedMaterial;
                        // the hierarchy path says which effect this particle belongs to
                        string path = r.name;
                        // Adds parent names in front of the renderer name until there is no parent
                        // or the path reaches 90 characters.
                        for (var up = r.transform.parent; up != null && path.Length < 90; up = up.parent) path = up.name + "/" + path;
                        Jotunn.Logger.LogInfo("  fxscan " + spell + " " + when + ": " + path + " shader=" + (m == null ? "NO MATERIAL" : m.shader == null ? "null" : m.shader.name + (m.shader.isSupported ? "" : " UNSUPPORTED")) + " mat=" + (m == null ? "-" : m.name) + " particles=" + ps.particleCount + " dist=" + (r.transform.position - player.transform.position).magnitude.ToString("0.0"));
                    }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogInfo("  fxscan failed: " + e.Message); }
            // With no main camera it falls back to ScreenCapture, which writes the file later in
            // the frame and not here.
            if (cam == null) { ScreenCapture.CaptureScreenshot(file); return; }
            // the capture is rendered to a texture rather than queued as a screenshot
            var rt = new RenderTexture(1280, 720, 24, RenderTextureFormat.ARGB32);
            // The camera's target and the active render texture are saved so finally can put them
            // back.
            var prev = cam.targetTexture;
            var prevActive = RenderTexture.active;
            try
            {
                // Renders one frame of the main camera into the 1280×720 texture, then reads it
                // back through RenderTexture.active into a CPU texture for PNG encoding.
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                var tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                tex.Apply();
                System.IO.File.WriteAllBytes(file, tex.EncodeToPNG());
                // The readback texture is destroyed at once, so a texture does not pile up for
                // each photo.
                UnityEngine.Object.Destroy(tex);
            }
            finally
            {
                // Puts the camera and the active render texture back and releases the temporary
                // texture, even if reading or writing threw, so the game view returns to the
                // screen.
                cam.targetTexture = prev;
                RenderTexture.active = prevActive;
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
        }
    }
}
