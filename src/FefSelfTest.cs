/*
 * Drives an automated in-game test run that starts only when the -fefselftest switch is on the
 * command line or a flag file in the BepInEx root names an accepted scope. A postfix on
 * FejdStartup.Start walks the menu to a character and a world. A postfix on Player.OnSpawned then
 * calls OnSpawned, which starts either the one-shot Run coroutine or the Live loop. Each scope
 * goes through FefScopeReset.Before, FairySelfTest.Run and FefScopeReset.After, and the collected
 * lines are written to a result file. The static flags s_started, s_noted and s_done make each
 * entry point act at most once per process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using BepInEx;
using Jotunn;
using HarmonyLib;

namespace FairyRace
{
    /// <summary>
    /// Runs the self-test once the local player has spawned. It does nothing without the
    /// flag file or the command-line switch, so a build a player ends up with skips it completely.
    /// </summary>
    public static class FairyAutoSelftest
    {
        /// <summary>
        /// Set before any coroutine starts, so a later OnSpawned call for the local player never
        /// starts a second run.
        /// </summary>
        static bool s_started;
        // One line in the log, once, when the flag names a scope this build does not know.
        static bool s_noted;
        /// <summary>
        /// Only this exact file name counts as the flag; NoteIgnoredFlag separately looks for
        /// near-miss names with the same prefix.
        /// </summary>
        static string FlagPath => Path.Combine(Paths.BepInExRootPath, "fef-autoselftest.txt");

        /// <summary>A scope the runner actually has, not merely one that sits in a first LINE.</summary>
        public static bool Accepts(string v) => FefScopes.Has(v) || Valid(v);

        /// <summary>The scope(s) the flag names, lower-cased; null when there is no flag.
        /// A file like "spells, items" is several scopes, not one scope with a space in it.</summary>
        static string FlagScope()
        {
            // A missing file, a read error and an unknown scope all collapse to null, which
            // Requested and the callers treat as "no flag".
            try
            {
                if (!File.Exists(FlagPath)) return null;
                string raw = File.ReadAllText(FlagPath).Trim().ToLowerInvariant();
                // For "spells, items" each trimmed part must be accepted, and one unknown part
                // nulls the whole file. The untrimmed raw text is what gets returned, so every
                // caller splits on commas and trims each part again.
                if (raw.Contains(","))       // a typo must wave the whole request off, not contain a hole
                    return raw.Split(',').Select(x => x.Trim()).All(x => Accepts(x)) ? raw : null;
                // Without a comma the whole text is checked as one scope, so "spells items" is
                // refused unless that exact string is known.
                return Accepts(raw) ? raw : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Plain == comparisons, so matching is case-sensitive and relies on the caller
        /// lower-casing first. Only the dragonborn3d: and slotsaves: families accept any suffix
        /// after the colon, as in slotsaves:2.
        /// </summary>
        static bool Valid(string v) => v == "all" || v == "v107" || v == "v110" || v == "downview" || v == "looks"
            || v == "spells" || v == "bestiary" || v == "items" || v == "photo" || v == "v112" || v == "photo112" || v == "subclasses"
            || v == "v120" || v == "photo120" || v == "anim" || v == "races" || v == "classes" || v == "feats" || v == "v121" || v == "v122" || v == "v123" || v == "grid" || v == "v124" || v == "v125" || v == "v126" || v == "trailer" || v == "trailergrid" || v == "v129" || v == "realm" || v == "realmtour" || v == "v130" || v == "turns" || v == "v131" || v == "companions" || v == "v132" || v == "fixes" || v == "v133" || v == "tables" || v == "realmtour2"
            || v == "realmtour3" || v == "subclasstab" || v == "v134" || v == "combatplus" || v == "v135" || v == "realmplus" || v == "v136" || v == "campaignfiles" || v == "v137" || v == "xp" || v == "v138" || v == "scope2" || v == "v139"
            || v == "wild" || v == "v140" || v == "night" || v == "overnight" || v == "v141" || v == "portal" || v == "v142" || v == "work" || v == "v143" || v == "jobs139" || v == "v144" || v == "tb139" || v == "v145" || v == "paths"
            || v == "v146" || v == "ui139" || v == "round139" || v == "realmsample" || v == "realmfix139" || v == "roundtrip139" || v == "rtcheck" || v == "v147" || v == "fights139" || v == "perf139"
            || v == "v148" || v == "round140" || v == "v149" || v == "paths140" || v == "v150" || v == "gauntlet" || v == "chestshot" || v == "v151" || v == "maze" || v == "megamaze" || v == "mazewalk" || v == "v152" || v == "maze2" || v == "v153" || v == "maze3" || v == "v154" || v == "maze4" || v == "v155" || v == "flymaze" || v == "v156" || v == "repair" || v == "v157" || v == "maze5" || v == "v173" || v == "maze6" || v == "v174" || v == "work2" || v == "v171" || v == "story151" || v == "v170" || v == "world151" || v == "v169" || v == "classes151" || v == "v172" || v == "systems151" || v == "v167" || v == "spells151" || v == "v166" || v == "autodm" || v == "v168" || v == "bestiary151" || v == "v165" || v == "ui151" || v == "v159" || v == "turns2" || v == "v164" || v == "summons151" || v == "v158" || v == "roundtrip" || v == "v160" || v == "bugs151" || v == "v162" || v == "races151" || v == "v163" || v == "realmfix151" || v == "v161" || v == "rules151" || v == "v175" || v == "round160" || v == "perf160" || v == "v176" || v == "story" || v == "v177"
            || v == "dm2" || v == "v178" || v == "dm3" || v == "v179" || v == "voice" || v == "v180" || v == "gear" || v == "v181" || v == "racelooks" || v == "v182" || v == "armory" || v == "v183" || v == "potions" || v == "v184" || v == "itemfx" || v == "v185" || v == "wings" || v == "v186" || v == "creatures"
            || v == "v187" || v == "racesliders" || v == "v188" || v == "outfits" || v == "v189" || v == "portraits" || v == "v190" || v == "attacks" || v == "v191" || v == "bows" || v == "v192" || v == "glide" || v == "v193" || v == "joinfriend" || v == "v194" || v == "invopen" || v == "v195" || v == "mmoui" || v == "v196" || v == "spellpick" || v == "v197" || v == "sheettabs" || v == "v198" || v == "logtabs" || v == "v199" || v == "ribbonnav" || v == "v200" || v == "compequip" || v == "v201" || v == "partyhud" || v == "v202" || v == "shrines" || v == "v203" || v == "ammo" || v == "v204" || v == "configmigrate" || v == "v205"
            || v == "settings" || v == "v206" || v == "houserules" || v == "v207" || v == "eitrcasting" || v == "v208" || v == "swim" || v == "v251" || v == "exportdata" || v == "v250" || v == "phbmulti" || v == "v249" || v == "boons" || v == "v248" || v == "injuries" || v == "v247" || v == "components" || v == "v246"
            || v == "madness" || v == "v245" || v == "faith" || v == "v244" || v == "tasha" || v == "v243" || v == "underwater" || v == "v242" || v == "sidekicks" || v == "v241" || v == "compspells" || v == "v240" || v == "duels" || v == "v239" || v == "pbp" || v == "v238"
            || v == "crafting" || v == "v237" || v == "hazards" || v == "v236" || v == "chain" || v == "v235" || v == "naval" || v == "v234" || v == "planes" || v == "v233" || v == "epic" || v == "v232" || v == "mounts" || v == "v231" || v == "curses" || v == "v230"
            || v == "sentient" || v == "v229" || v == "siege" || v == "v228"
            || v == "dungeon" || v == "v227" || v == "maze7" || v == "v226" || v == "level20" || v == "v225" || v == "keylink" || v == "v224" || v == "games2" || v == "v223" || v == "petscaling" || v == "v222" || v == "deepnorth" || v == "deepnorthdump" || v == "v221" || v == "externalassets" || v == "v220" || v == "lootaudit" || v == "v219" || v == "itemgrowth" || v == "v218" || v == "relics" || v == "v217" || v == "campchar" || v == "v216" || v == "chase2" || v == "v215" || v == "compchoose" || v == "v214" || v == "campaign2" || v == "v213" || v == "realmcleanup"
            || v == "v209" || v == "beastshape" || v == "v210" || v == "levelup" || v == "v211" || v == "dicewarm" || v == "v212" || v == "dmwait" || v == "terrainreset" || v == "testinv" || v == "v252" || v == "hippogriff3d" || v == "v254" || v == "hippomount" || v == "v253" || v == "orc3d" || v == "v255" || v == "dragonborn3d" || v.StartsWith("dragonborn3d:")
            || v == "v274" || v == "slotsaves" || v.StartsWith("slotsaves:") || v == "live";
        /// <summary>Asked for by -fefselftest on the command line or by a flag file naming a known scope.</summary>
        public static bool Requested => Environment.GetCommandLineArgs().Any(a => a.Equals("-fefselftest", StringComparison.OrdinalIgnoreCase))
                                     || FlagScope() != null;

        // Live runs go through the same helpers as the fresh run: reset -> call -> write.
        public static bool LiveRunning { get; private set; }
        /// <summary>
        /// Public and writable, so other code can change the limit. Live multiplies it by 60, so
        /// the default 45 gives 2700 seconds.
        /// </summary>
        public static float LiveIdleMinutes = 45f;
        // ---- live dev loop: drive the RUNNING game from outside -----------------------
        static string LivePath    => Path.Combine(Paths.BepInExRootPath, "fef-live.txt");
        /// <summary>
        /// Overwritten after every live request with the lines from all scopes that request ran.
        /// </summary>
        static string LiveResult  => Path.Combine(Paths.BepInExRootPath, "fef-live-result.txt");
        /// <summary>
        /// Written once, holding a round-trip timestamp, when the live loop begins polling for
        /// requests.
        /// </summary>
        static string LiveReady   => Path.Combine(Paths.BepInExRootPath, "fef-live-ready.txt");


        public static void OnSpawned(Player p)
        {
            // Spawns of any Player other than the local one are ignored, as is every spawn after a
            // run has begun.
            if (s_started || p != Player.m_localPlayer) return;
            // Reached on every local spawn until a run starts, so NoteIgnoredFlag guards its own
            // once-only logging.
            if (!Requested) { NoteIgnoredFlag(); return; }
            s_started = true;
            Jotunn.Logger.LogInfo("[SELFTEST] " + FlagPath + " asks for \"" + (FlagScope() ?? "all") + "\" - starting in 15 s");
            p.SetGodMode(true);
            // Only a flag that is exactly "live" takes this path. "live" inside a comma list falls
            // through to Run and is handed to FairySelfTest.Run as an ordinary scope.
            if (FlagScope() == "live")
            {
                LiveRunning = true;
                // Both coroutines are started on the plugin instance, so their lifetime follows
                // that object rather than the Player passed in.
                FairyRacePlugin.Instance.StartCoroutine(Live());
                return;
            }
            FairyRacePlugin.Instance.StartCoroutine(Run(p));
        }

        /// <summary>
        /// The flag was there and was refused: say so once.
        /// </summary>
        static void NoteIgnoredFlag()
        {
            // s_noted makes the warning one-off, even though OnSpawned may call this on each
            // spawn.
            if (s_noted) return;
            s_noted = true;
            try
            {
                // The exact file exists but FlagScope returned null, so its contents were refused
                // or could not be read.
                if (File.Exists(FlagPath))
                    Jotunn.Logger.LogWarning("[SELFTEST] " + FlagPath + " says \"" + File.ReadAllText(FlagPath).Trim()
                        + "\" - not a selftest scope this build (1.8.6) knows, so nothing runs");
                else
                {
                    // With no exact file, any file whose name merely starts with fef-autoselftest
                    // (for example one with a doubled .txt extension) is reported as a likely
                    // misnaming.
                    string[] strays = Directory.GetFiles(Paths.BepInExRootPath, "fef-autoselftest*");
                    if (strays.Length > 0)
                        Jotunn.Logger.LogWarning("[SELFTEST] no " + FlagPath + ", but found " + string.Join(", ", strays.Select(Path.GetFileName))
                            + " - rename it to fef-autoselftest.txt");
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps the game open and runs each scope written to the live file, or the commands
        /// the dev loop picks up, until "quit" arrives or the game has been idle too long.
        /// </summary>
        static IEnumerator Live()
        {
            // Scaled-time wait before touching the player, and before the ready file signals that
            // requests will be read.
            yield return new WaitForSeconds(12f);
            Player p = Player.m_localPlayer;
            if (p != null) p.SetGodMode(true);
            try { File.WriteAllText(LiveReady, DateTime.Now.ToString("o")); } catch { }
            Jotunn.Logger.LogInfo("[LIVE] waiting for requests in " + LivePath + " and " + FefDevLoop.CmdPath);
            // idle holds the time of the last activity, not a duration. It is reset whenever a
            // request arrives or finishes.
            float idle = Time.realtimeSinceStartup;
            while (true)
            {
                yield return new WaitForSeconds(1f);
                // Dev-loop commands are checked first each second, ahead of the live file. idle is
                // reset before and after the command, so a long command never counts as idle time.
                if (FefDevLoop.Pending())
                {
                    FefIdleCap.Wake();
                    idle = Time.realtimeSinceStartup;
                    // Yielding on the nested coroutine blocks polling until RunFile has finished.
                    yield return FairyRacePlugin.Instance.StartCoroutine(FefDevLoop.RunFile());
                    idle = Time.realtimeSinceStartup;
                    continue;
                }
                FefIdleCap.Tick(Time.realtimeSinceStartup - idle);
                // With the default limit the game quits after 2700 s with no request of either
                // kind.
                if (Time.realtimeSinceStartup - idle > LiveIdleMinutes * 60f)
                {
                    Jotunn.Logger.LogInfo("[LIVE] idle " + LiveIdleMinutes + " min - closing the live game (frees the photo slot)");
                    Application.Quit();
                    yield break;
                }
                // The file is deleted right after reading, so each request runs once. Any read or
                // delete error leaves scope null, and the loop just polls again.
                string scope = null;
                try
                {
                    if (File.Exists(LivePath))
                    {
                        scope = File.ReadAllText(LivePath).Trim().ToLowerInvariant();
                        File.Delete(LivePath);
                    }
                }
                catch { scope = null; }
                if (string.IsNullOrEmpty(scope)) continue;

                FefIdleCap.Wake();
                idle = Time.realtimeSinceStartup;
                if (scope == "quit")
                {
                    Application.Quit();
                    yield break;
                }
                // The request file is already gone at this point, so a request arriving while
                // there is no local player is dropped, not retried.
                p = Player.m_localPlayer;
                if (p == null) continue;

                // t0 is taken before the RaceLooks reload, so the reported time covers the reload,
                // any deep clean and every scope.
                float t0 = Time.realtimeSinceStartup;
                // A reload failure is only logged, and the scopes still run.
                try { RaceLooks.Load(); }
                catch (Exception e) { Jotunn.Logger.LogWarning("[LIVE] reload: " + e.Message); }
                Jotunn.Logger.LogInfo("[LIVE] running " + scope);
                var all = new List<string>();
                // The deep clean and snapshot run only while FefScopeReset reports no snapshot,
                // typically the first request. Later requests rely on the per-scope Before step
                // alone.
                if (!FefScopeReset.HasSnapshot)
                {
                    yield return FairyRacePlugin.Instance.StartCoroutine(FefScopeReset.DeepClean(p, all.Add));
                    // The player is re-read because DeepClean yields across frames.
                    p = Player.m_localPlayer;
                    try { all.Add(FefScopeReset.Snapshot(p)); } catch { }
                }
                // Each comma-separated part runs Before, then the test, then After, in that order.
                // The test's Lines are copied into all right after each part.
                foreach (string sc in scope.Split(','))
                {
                    yield return FairyRacePlugin.Instance.StartCoroutine(FefScopeReset.Before(p, sc.Trim(), all.Add));
                    yield return FairyRacePlugin.Instance.StartCoroutine(FairySelfTest.Run(p, sc.Trim()));
                    all.AddRange(FairySelfTest.Lines);
                    FefScopeReset.After(p, sc.Trim(), all.Add);
                }
                all.Add("live: " + scope + " in " + (Time.realtimeSinceStartup - t0).ToString("0.0") + " s");
                // Each request replaces the previous result file instead of appending to it.
                try { File.WriteAllText(LiveResult, string.Join("\n", all), Encoding.UTF8); }
                catch (Exception e) { Jotunn.Logger.LogWarning("[LIVE] " + e.Message); }
            }
        }

        /// <summary>
        /// Every action of the self-test, in order: combat off -> tidy the bag -> a deep clean ->
        /// each scope the flag names -> combat back. Writes the result file and closes the game.
        /// </summary>
        static IEnumerator Run(Player p)
        {
            // Scaled-time wait for the world to settle after spawning.
            yield return new WaitForSeconds(15f);
            // Re-fetched after the wait. If there is no player, all testing is skipped, but the
            // result file is still written and the game still quits.
            p = Player.m_localPlayer;
            string mode = null;
            if (p != null)
            {
                var all = new List<string>();
                // Lines sent through log go both into the result and into the game log with the
                // [SELFTEST] tag.
                Action<string> log = l =>
                {
                    all.Add(l);
                    Jotunn.Logger.LogInfo("[SELFTEST] " + l);
                };
                p.SetGodMode(true);
                try
                {
                    // The mode name is saved first so it can be put back at the end. An active
                    // encounter is ended, and "everywhere" mode is switched to realms for the
                    // length of the run.
                    mode = FefCombat.ModeName;
                    if (FefCombat.Active) FefCombat.ServerEnd("selftest start");
                    if (mode == "everywhere") FefAdmin.RunForTest("combat mode realms");
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("FairyAutoSelftest: " + e.Message); }

                try
                {
                    // Tidy's lines reach the result directly under a [testinv] log tag rather than
                    // through log.
                    foreach (string line in FefTestInventory.Tidy(p))
                    {
                        all.Add(line);
                        Jotunn.Logger.LogInfo("[testinv] " + line);
                    }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("FairyAutoSelftest: tidy: " + e.Message); }

                // SetRound receives the full list of untrimmed scope names before the deep clean
                // and before any scope runs.
                FefScopeReset.SetRound((FlagScope() ?? "all").Split(','));
                yield return FairyRacePlugin.Instance.StartCoroutine(FefScopeReset.DeepClean(p, log));
                p = Player.m_localPlayer;
                // The snapshot is taken after the deep clean, on the re-read player.
                try { log(FefScopeReset.Snapshot(p)); }
                catch (Exception e) { Jotunn.Logger.LogWarning("FairyAutoSelftest: snapshot: " + e.Message); }

                // Ends as the last scope that ran; it stays null if the player was lost before the
                // first one.
                string last = null;
                foreach (string sc in (FlagScope() ?? "all").Split(','))
                {
                    p = Player.m_localPlayer;
                    // A lost player ends the round early, and the remaining scopes do not run.
                    if (p == null) break;
                    yield return FairyRacePlugin.Instance.StartCoroutine(FefScopeReset.Before(p, sc.Trim(), log));
                    yield return FairyRacePlugin.Instance.StartCoroutine(FairySelfTest.Run(p, sc.Trim()));
                    all.AddRange(FairySelfTest.Lines);
                    FefScopeReset.After(Player.m_localPlayer, sc.Trim(), log);
                    last = sc.Trim();
                    // A 2 s scaled pause separates consecutive scopes.
                    yield return new WaitForSeconds(2f);
                }

                p = Player.m_localPlayer;
                // One final Reset runs only for a last scope that FefScopeReset.KeepsState does
                // not mark as keeping its state.
                if (p != null && last != null && !FefScopeReset.KeepsState(last))
                    yield return FairyRacePlugin.Instance.StartCoroutine(FefScopeReset.Reset(p, log, last));

                // Lines is replaced by everything gathered here, so the result file holds the
                // setup lines plus every scope's output, not just the last scope's.
                FairySelfTest.Lines.Clear();
                FairySelfTest.Lines.AddRange(all);
                try
                {
                    if (FefCombat.Active) FefCombat.ServerEnd("selftest end");
                    // The restore command is issued only when the current name differs from the
                    // saved one, as after the everywhere-to-realms switch at the start.
                    if (mode != null && FefCombat.ModeName != mode) FefAdmin.RunForTest("combat mode " + mode);
                }
                catch { }
            }

            yield return new WaitForSeconds(3f);
            try
            {
                // Written whether or not a player existed. A write failure is only logged, and the
                // game quits regardless.
                File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-selftest-result.txt"),
                    string.Join("\n", FairySelfTest.Lines), Encoding.UTF8);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("FairyAutoSelftest: " + e.Message); }
            Application.Quit();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class FairyAutoSelftest_Spawn_Patch
    {
        /// <summary>
        /// Every Player spawn passes through here; OnSpawned does all the filtering.
        /// </summary>
        static void Postfix(Player __instance) => FairyAutoSelftest.OnSpawned(__instance);
    }


    /// <summary>
    /// When a self-test is requested, walks the main menu into the scripted character and
    /// world, as a player would.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
    public static class FairyAutoSelftest_Menu_Patch
    {
        private static bool s_done;

        /// <summary>
        /// Returns without setting s_done while no test is requested, so each later Start checks
        /// again.
        /// </summary>
        static void Postfix(FejdStartup __instance)
        {            if (s_done || !FairyAutoSelftest.Requested) return;
            // Character and world names used when no autostart file overrides them.
            string ch = "ClaudeTest", wo = "ClaudeTest";
            try
            {
                // Blank lines are dropped first. The first remaining line names the character, the
                // second the world, and a first line of "off" returns before s_done is set.
                string f = Path.Combine(Paths.BepInExRootPath, "fef-autostart.txt");
                if (File.Exists(f))
                {
                    var lines = File.ReadAllLines(f).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    if (lines.Count > 0 && lines[0].ToLowerInvariant() == "off")
                        return;                          // opt out: log in by hand, like a player
                    if (lines.Count > 0) ch = lines[0];
                    if (lines.Count > 1) wo = lines[1];
                }            }            catch { }
            s_done = true;
            Application.runInBackground = true;   // the file-driven live run must not stop when tabbed away from
            // The walk runs on the FejdStartup object, so it stops if that menu object is
            // destroyed.
            __instance.StartCoroutine(Walk(__instance, ch, wo));
        }

        static IEnumerator Walk(FejdStartup fs, string ch, string wo)
        {
            // Wait up to six minutes for the main menu.
            float until = Time.realtimeSinceStartup + 360f;
            // Cinematic skipping only begins 3 s in, and then retries at most every 3 s.
            float skipAt = Time.realtimeSinceStartup + 3f;
            // Leaves once the main menu is active, the menu object is gone, or 360 s pass. After a
            // timeout it still goes on to try picking the character.
            while (fs != null && (fs.m_mainMenu == null || !fs.m_mainMenu.activeInHierarchy)
                   && Time.realtimeSinceStartup < until)
            {
                // Stop a playing cinematic, again every 3 s while it keeps playing.
                try { if (Time.realtimeSinceStartup > skipAt && CinematicsManager.IsStartedPlaying()) { CinematicsManager.Stop(); skipAt = Time.realtimeSinceStartup + 3f; } } catch { }
                yield return null;
            }
            if (fs == null) yield break;
            // Unscaled waits here, unlike the scaled waits in the test coroutines.
            yield return new WaitForSecondsRealtime(2f);

            // A failed pick stops the walk; no world is chosen.
            if (!Pick(fs, ch)) yield break;
            yield return new WaitForSecondsRealtime(1.5f);
Go(fs, ch, wo);
        }

        /// <summary>Select the character by name or by file name.</summary>
        static bool Pick(FejdStartup fs, string ch)
        {
            try
            {
                // The menu's own start-game handler runs first, and its profile list and index are
                // then overridden.
                fs.OnStartGame();
                List<PlayerProfile> all = SaveSystem.GetAllPlayerProfiles();
                // A display-name match wins. The file name is tried only when no display name
                // matches, and both comparisons ignore case.
                PlayerProfile pp = all.FirstOrDefault(x => string.Equals(x.GetName(), ch, StringComparison.OrdinalIgnoreCase))
                                ?? all.FirstOrDefault(x => string.Equals(x.GetFilename(), ch, StringComparison.OrdinalIgnoreCase));
                if (pp == null)
                {
                    Jotunn.Logger.LogWarning($"[SELFTEST] auto-start: no character \"{ch}\" - pick one by hand");
                    return false;
                }
                // The list and index are assigned together, so the index points into the very list
                // the menu reads.
                fs.m_profiles = all;
                fs.m_profileIndex = all.IndexOf(pp);
                fs.OnCharacterStart();
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[SELFTEST] auto-start failed at the character: " + e.Message);
                return false;
            }
        }

        static void Go(FejdStartup fs, string ch, string wo)
        {
            try
            {
                // The first world whose name matches ignoring case is taken. With no match the
                // walk stops and the menu is left for manual use.
                World wr = SaveSystem.GetWorldList()
                               .FirstOrDefault(x => string.Equals(x.m_name, wo, StringComparison.OrdinalIgnoreCase));
                if (wr == null)
                {
                    Jotunn.Logger.LogWarning($"[SELFTEST] auto-start: no world \"{wo}\" - pick one by hand");
                    return;
                }
                fs.m_world = wr;
                Jotunn.Logger.LogInfo($"[SELFTEST] auto-start: {ch} in {wo}");
                // Started only after m_world is set, so the menu launches the chosen world.
                fs.OnWorldStart();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[SELFTEST] auto-start failed at the world: " + e.Message);
            }
        }
    }
}
