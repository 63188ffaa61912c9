/*
 * Starts an unattended test run and quits the game when it finishes. A run can be requested by a
 * command-line switch, or by a flag file in which every comma-separated scope passes the
 * whitelist. The menu patch reads an autostart file and steps the main menu into a character and
 * world. The spawn patch then passes each spawned player to OnSpawned, which starts Run once, for
 * the local player only. Run ends any active combat, tidies the inventory, runs FairySelfTest once
 * per scope, restores the earlier combat mode and writes all collected lines to the result file.
 * Requested and FlagScope reread the flag file on every call, so its contents at each call decide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Runs the self-test unattended when the launch option `-fefselftest` is given or
    // fef-autoselftest.txt names a known scope. The file can name several scopes separated by
    // commas (`rules151,roundtrip`); they run in that order. The results are written to
    // fef-selftest-result.txt and the game quits when done.
    public static class FairyAutoSelftest
    {
        /// <summary>
        /// Never reset, so later spawns in the same process do not start a second run.
        /// </summary>
        static bool s_started;
        // Set once the notice about an ignored flag file has been logged.
        static bool s_noted;

        /// <summary>
        /// Resolved in the BepInEx root folder on every access.
        /// </summary>
        static string FlagPath => Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-autoselftest.txt");

        /// <summary>
        /// Returns the trimmed, lowercased file text only if it is a known scope or a list of known
        /// scopes; otherwise null. Example: " Rules151 , roundtrip " returns "rules151 ,
        /// roundtrip". A missing file, an empty file, an unknown name or a read error gives null.
        /// </summary>
        static string FlagScope()
        {
            try
            {
                if (!File.Exists(FlagPath)) return null;
                string scope = File.ReadAllText(FlagPath).Trim().ToLowerInvariant();
                // Each piece is trimmed only for the check, and the returned string keeps its
                // inner spaces for Run to trim. One bad piece, including the empty piece after a
                // trailing comma as in "rules151,", rejects the whole list.
                if (scope.Contains(","))
                    return scope.Split(',').Select(x => x.Trim()).All(Valid) ? scope : null;
                return Valid(scope) ? scope : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Exact match only, so the caller must trim and lowercase first. "all" is also the scope
        /// used when only the switch is given.
        /// </summary>
        static bool Valid(string v)
        {
            return v == "all" || v == "v107" || v == "v110" || v == "downview" || v == "looks" || v == "spells"
                || v == "bestiary" || v == "items" || v == "photo" || v == "v112" || v == "photo112"
                || v == "subclasses" || v == "v120" || v == "photo120" || v == "anim" || v == "races" || v == "classes" || v == "feats" || v == "v121" || v == "v122" || v == "v123" || v == "grid" || v == "v124" || v == "v125" || v == "v126" || v == "trailer" || v == "trailergrid" || v == "v129" || v == "realm" || v == "realmtour" || v == "v130" || v == "turns" || v == "v131" || v == "companions" || v == "v132" || v == "fixes" || v == "v133" || v == "tables" || v == "realmtour2" || v == "realmtour3" || v == "subclasstab" || v == "v134" || v == "combatplus" || v == "v135" || v == "realmplus" || v == "v136" || v == "campaignfiles" || v == "v137" || v == "xp" || v == "v138" || v == "scope2" || v == "v139" || v == "wild" || v == "v140" || v == "night" || v == "overnight" || v == "v141" || v == "portal" || v == "v142" || v == "work" || v == "v143" || v == "jobs139" || v == "v144" || v == "tb139" || v == "v145" || v == "paths" || v == "v146" || v == "ui139" || v == "round139" || v == "realmsample" || v == "realmfix139" || v == "roundtrip139" || v == "rtcheck" || v == "v147" || v == "fights139" || v == "perf139" || v == "v148" || v == "round140" || v == "v149" || v == "paths140" || v == "v150" || v == "gauntlet" || v == "chestshot" || v == "v151" || v == "maze" || v == "megamaze" || v == "mazewalk" || v == "v152" || v == "maze2" || v == "v153" || v == "maze3" || v == "v154" || v == "maze4" || v == "v155" || v == "flymaze" || v == "v156" || v == "repair" || v == "v157" || v == "maze5" || v == "v173" || v == "maze6" || v == "v174" || v == "work2" || v == "v171" || v == "story151" || v == "v170" || v == "world151" || v == "v169" || v == "classes151" || v == "v172" || v == "systems151" || v == "v167" || v == "spells151" || v == "v166" || v == "autodm" || v == "v168" || v == "bestiary151" || v == "v165" || v == "ui151" || v == "v159" || v == "turns2" || v == "v164" || v == "summons151" || v == "v158" || v == "roundtrip" || v == "v160" || v == "bugs151" || v == "v162" || v == "races151" || v == "v163" || v == "realmfix151" || v == "v161" || v == "rules151"
                || v == "v175" || v == "round160" || v == "perf160" || v == "v176" || v == "story" || v == "v177" || v == "dm2"
                || v == "v178" || v == "dm3" || v == "v179" || v == "voice" || v == "v180" || v == "gear" || v == "v181" || v == "racelooks" || v == "v182" || v == "armory" || v == "v183" || v == "potions" || v == "v184" || v == "itemfx" || v == "v185" || v == "wings" || v == "v186" || v == "creatures" || v == "v187" || v == "racesliders" || v == "v188" || v == "outfits" || v == "v189" || v == "portraits" || v == "v190" || v == "attacks" || v == "v191" || v == "bows" || v == "v192" || v == "glide" || v == "v193" || v == "joinfriend" || v == "v194" || v == "invopen" || v == "v195" || v == "mmoui" || v == "v196" || v == "spellpick" || v == "v197" || v == "sheettabs" || v == "v198" || v == "logtabs" || v == "v199" || v == "ribbonnav" || v == "v200" || v == "compequip" || v == "v201" || v == "partyhud" || v == "v202" || v == "shrines" || v == "v203" || v == "ammo" || v == "v204" || v == "configmigrate" || v == "v205" || v == "settings" || v == "v206" || v == "houserules" || v == "v207" || v == "eitrcasting" || v == "v208" || v == "swim" || v == "v251" || v == "exportdata" || v == "v250" || v == "phbmulti" || v == "v249" || v == "boons" || v == "v248" || v == "injuries" || v == "v247" || v == "components" || v == "v246" || v == "madness" || v == "v245" || v == "faith" || v == "v244" || v == "tasha" || v == "v243" || v == "underwater" || v == "v242" || v == "sidekicks" || v == "v241" || v == "compspells" || v == "v240" || v == "duels" || v == "v239" || v == "pbp" || v == "v238" || v == "crafting" || v == "v237" || v == "hazards" || v == "v236" || v == "chain" || v == "v235" || v == "naval" || v == "v234" || v == "planes" || v == "v233" || v == "epic" || v == "v232" || v == "mounts" || v == "v231" || v == "curses" || v == "v230" || v == "sentient" || v == "v229" || v == "siege" || v == "v228" || v == "dungeon" || v == "v227" || v == "maze7" || v == "v226" || v == "level20" || v == "v225" || v == "keylink" || v == "v224" || v == "games2" || v == "v223" || v == "petscaling"
                || v == "v222" || v == "deepnorth" || v == "deepnorthdump" || v == "v221" || v == "externalassets" || v == "v220" || v == "lootaudit" || v == "v219" || v == "itemgrowth" || v == "v218"
                || v == "relics" || v == "v217" || v == "campchar" || v == "v216" || v == "chase2" || v == "v215" || v == "compchoose" || v == "v214" || v == "campaign2" || v == "v213" || v == "realmcleanup" || v == "v209" || v == "beastshape" || v == "v210" || v == "levelup" || v == "v211" || v == "dicewarm" || v == "v212" || v == "dmwait" || v == "terrainreset" || v == "testinv";
        }
        public static bool Requested
        {
            get
            {
                // Matches the switch in any letter case, among all command-line arguments.
                bool flag = System.Environment.GetCommandLineArgs().Any(a => a.Equals("-fefselftest", StringComparison.OrdinalIgnoreCase));
                return flag || FlagScope() != null;
            }
        }

        public static void OnSpawned(Player p)
        {
            // OnSpawned also fires for other players' characters in multiplayer; comparing against
            // m_localPlayer skips them.
            if (s_started || p != Player.m_localPlayer) return;
            if (!Requested)
            {
                NoteIgnoredFlag();
                return;
            }
            // Set before the coroutine starts, so a second spawn during the 15 s wait cannot start
            // another run.
            s_started = true;
            Jotunn.Logger.LogInfo("[SELFTEST] " + FlagPath + " asks for \"" + (FlagScope() ?? "all") + "\" - starting in 15 s");
            // Run switches god mode on again after its wait, because it re-fetches the local
            // player then.
            p.SetGodMode(true);
            // Hosted on the plugin instance, so the coroutine does not depend on this Player
            // object staying alive.
            FairyRacePlugin.Instance.StartCoroutine(Run(p));
        }

        // Logs, once, why a flag file that is present did not start a run.
        static void NoteIgnoredFlag()
        {
            // OnSpawned reaches this on every spawn; the flag limits the warning to one per
            // process.
            if (s_noted) return;
            s_noted = true;
            try
            {
                // If the file exists here, FlagScope rejected it: the text is not a known scope,
                // or a read failed. A read failure throws again here and is swallowed below.
                if (File.Exists(FlagPath))
                {
                    string said = File.ReadAllText(FlagPath).Trim();
                    Jotunn.Logger.LogWarning("[SELFTEST] " + FlagPath + " says \"" + said + "\" - not a selftest scope this build (1.8.0) knows, so nothing runs");
                    return;
                }
                // What the file was probably meant to be named.
                string[] near = Directory.GetFiles(BepInEx.Paths.BepInExRootPath, "fef-autoselftest*");
                // Reached only when the exact name is absent, so any match is a differently named
                // file such as fef-autoselftest.txt.txt.
                if (near.Length > 0)
                    Jotunn.Logger.LogWarning("[SELFTEST] no " + FlagPath + ", but found " + string.Join(", ", near.Select(Path.GetFileName).ToArray()) + " - rename it to fef-autoselftest.txt");
            }
            catch { }
        }

        static IEnumerator Run(Player p)
        {
            yield return new WaitForSeconds(15f); // spawn finishing, equipment arriving
            // The player passed in may be stale after the wait. If no local player exists now, all
            // tests are skipped, but the result file is still written and the game still quits.
            p = Player.m_localPlayer;
            // Remembers the combat mode from before the tests so the end of the run can restore
            // it.
            string mode0 = null;
            if (p != null)
            {
                p.SetGodMode(true);
                // Ends any combat so tests start outside it. A mode of "everywhere" is switched to
                // "realms" for the run. A failure is only logged, and the run continues.
                try { mode0 = FefCombat.ModeName; if (FefCombat.Active) FefCombat.ServerEnd("selftest start"); if (mode0 == "everywhere") FefAdmin.RunForTest("combat mode realms"); } catch (Exception e) { Jotunn.Logger.LogWarning("FairyAutoSelftest: " + e.Message); }
                // Gathers the tidy output and then each scope's lines in order; after the loop it
                // becomes the content of FairySelfTest.Lines.
                var log = new List<string>();
                try { foreach (var line in FefTestInventory.Tidy(p)) { log.Add(line); Jotunn.Logger.LogInfo("[testinv] " + line); } } catch (Exception e) { Jotunn.Logger.LogWarning("FairyAutoSelftest: tidy: " + e.Message); }

                // Rereads the flag file, so a file edited during the wait decides the scopes. With
                // no valid file the run uses "all". Scopes run in the order written.
                foreach (string raw in (FlagScope() ?? "all").Split(','))
                {
                    p = Player.m_localPlayer;
                    // If the local player disappears mid-run, the remaining scopes are skipped and
                    // the lines gathered so far are still written.
                    if (p == null) break;
                    // Yielding the started coroutine waits for that scope to finish before its
                    // Lines are copied.
                    yield return FairyRacePlugin.Instance.StartCoroutine(FairySelfTest.Run(p, raw.Trim()));
                    log.AddRange(FairySelfTest.Lines);
                    yield return new WaitForSeconds(2f); // let a screen and its coroutines wind down
                }
                FairySelfTest.Lines.Clear();
                // The write below reads FairySelfTest.Lines, so replacing its contents puts the
                // tidy output and every scope into the file.
                FairySelfTest.Lines.AddRange(log);
                // Ends combat left over from the tests and restores the earlier mode if it
                // changed. Example: "everywhere" was switched to "realms" at the start and is set
                // back here. Errors are swallowed so the results are still written.
                try { if (FefCombat.Active) FefCombat.ServerEnd("selftest end"); if (mode0 != null && FefCombat.ModeName != mode0) FefAdmin.RunForTest("combat mode " + mode0); } catch { }
            }
            yield return new WaitForSeconds(3f);
            // Lines are joined with "\n" and written as UTF-8 to the BepInEx root folder.
            try { File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-selftest-result.txt"), string.Join("\n", FairySelfTest.Lines.ToArray()), Encoding.UTF8); }
            catch (Exception e) { Jotunn.Logger.LogWarning("FairyAutoSelftest: " + e.Message); }
            // Runs even if the write failed.
            Application.Quit();
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FairyAutoSelftest_Spawn_Patch
    {
        /// <summary>
        /// As a postfix, this runs after the game's own spawn handling.
        /// </summary>
        static void Postfix(Player __instance) { FairyAutoSelftest.OnSpawned(__instance); }
    }

    // When a self-test is requested, walks the main menu into the game with the character and
    // world named in `fef-autostart.txt` (two lines, character then world); `off` opts out.
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    public static class FairyAutoSelftest_Menu_Patch
    {
        /// <summary>
        /// Stops a second walk if FejdStartup.Start runs again in the same process.
        /// </summary>
        static bool s_done;

        /// <summary>
        /// Character and world both default to "SelfTest". Blank lines in the file are dropped: the
        /// first remaining line names the character and the second the world. An unreadable file
        /// keeps the defaults.
        /// </summary>
        static void Postfix(FejdStartup __instance)
        {
            if (s_done || !FairyAutoSelftest.Requested) return;
            string ch = "SelfTest", wo = "SelfTest";
            try
            {
                string file = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-autostart.txt");
                if (File.Exists(file))
                {
                    var lines = File.ReadAllLines(file).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    // Returns before s_done is set, so "off" (in any letter case) is checked again
                    // on each later Start.
                    if (lines.Count > 0 && lines[0].ToLowerInvariant() == "off") return;
                    if (lines.Count > 0) ch = lines[0];
                    if (lines.Count > 1) wo = lines[1];
                }
            }
            catch { }
            s_done = true;
            // Keeps timers and coroutines running while the window is unfocused.
            Application.runInBackground = true;
            __instance.StartCoroutine(Walk(__instance, ch, wo));
        }

        /// <summary>
        /// Waits in real time, up to 360 s, for the main menu to be active. Once the 360 s pass,
        /// the menu steps below are attempted anyway.
        /// </summary>
        static IEnumerator Walk(FejdStartup fs, string ch, string wo)
        {
            float until = Time.realtimeSinceStartup + 360f;
            // The first cinematic stop can come after 3 s, and later stops at most every 3 s.
            float skipAt = Time.realtimeSinceStartup + 3f;
            while (fs != null && (fs.m_mainMenu == null || !fs.m_mainMenu.activeInHierarchy)
                && Time.realtimeSinceStartup < until)
            {
                try { if (Time.realtimeSinceStartup > skipAt && CinematicsManager.IsStartedPlaying()) { CinematicsManager.Stop(); skipAt = Time.realtimeSinceStartup + 3f; } } catch { }
                yield return null;
            }
            // Stops if the menu object has been destroyed.
            if (fs == null) yield break;
            yield return new WaitForSecondsRealtime(2f);
            // If no character matched, the menu is left for the player.
            if (!Pick(fs, ch)) yield break;
            yield return new WaitForSecondsRealtime(1.5f);
            Go(fs, ch, wo);
        }

        /// <summary>
        /// Opens character selection, then looks for a profile by display name, then by file name,
        /// both ignoring letter case. The list and the index into it are assigned together before
        /// OnCharacterStart. Returns false on a miss or an exception, after logging it.
        /// </summary>
        static bool Pick(FejdStartup fs, string ch)
        {
            try
            {
                fs.OnStartGame();
                var profiles = SaveSystem.GetAllPlayerProfiles();
                var profile = profiles.FirstOrDefault(x => string.Equals(x.GetName(), ch, StringComparison.OrdinalIgnoreCase))
                    ?? profiles.FirstOrDefault(x => string.Equals(x.GetFilename(), ch, StringComparison.OrdinalIgnoreCase));
                if (profile == null) { Jotunn.Logger.LogWarning("[SELFTEST] auto-start: no character \"" + ch + "\" - pick one by hand"); return false; }
                fs.m_profiles = profiles;
                fs.m_profileIndex = profiles.IndexOf(profile);
                fs.OnCharacterStart();
                return true;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[SELFTEST] auto-start failed at the character: " + e.Message); return false; }
        }

        /// <summary>
        /// Finds the world by m_name, ignoring letter case, and starts it. On a miss it logs a
        /// warning and leaves the menu as it is.
        /// </summary>
        static void Go(FejdStartup fs, string ch, string wo)
        {
            try
            {
                var world = SaveSystem.GetWorldList().FirstOrDefault(x => string.Equals(x.m_name, wo, StringComparison.OrdinalIgnoreCase));
                if (world == null) { Jotunn.Logger.LogWarning("[SELFTEST] auto-start: no world \"" + wo + "\" - pick one by hand"); return; }
                fs.m_world = world;
                Jotunn.Logger.LogInfo("[SELFTEST] auto-start: " + ch + " in " + wo);
                fs.OnWorldStart();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[SELFTEST] auto-start failed at the world: " + e.Message); }
        }
    }
}
