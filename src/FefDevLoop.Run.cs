/*
 * The dev loop's batch runner. RunFile reads the command file, deletes it, drives Run over its
 * lines and writes the collected report to ResultPath. Run looks each line's first word up in
 * s_cmds, gets an IEnumerator from the handler and steps it by hand, so an exception in one
 * command becomes a FAIL line and the batch goes on. Commands share static state across lines:
 * LastSpawn, the stage object and StageOn. That means spawn, stage, kill and clearinv change what
 * later lines in the same batch see. Small helpers (F, Line, Lines, Done) turn plain results into
 * coroutines and parse numbers culture-independently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The dev loop's runner: a list of command lines (from fef-dev-cmd.txt, the "dev cmd" console
    /// command or a selftest) runs one after the other. Each line gets a "> line" header, then its
    /// report, whose first line starts with "ok" or "FAIL"; the batch ends with
    /// "done N commands, K failed". Lines that start with '#' are comments.
    /// </summary>
    public static partial class FefDevLoop
    {
        /// <summary>
        /// Pending only checks whether CmdPath exists, so creating that file is what queues a
        /// batch.
        /// </summary>
        public static string CmdPath => Path.Combine(Paths.BepInExRootPath, "fef-dev-cmd.txt");
        public static string ResultPath => Path.Combine(Paths.BepInExRootPath, "fef-dev-result.txt");
        /// <summary>Where every dev photo and dump goes.</summary>
        public static string PhotoDir => Path.Combine(Paths.BepInExRootPath, "fef-photos");

        /// <summary>A command file waits to be run.</summary>
        public static bool Pending() => File.Exists(CmdPath);

        /// <summary>Runs the command file, deletes it and writes the report to ResultPath.</summary>
        public static IEnumerator RunFile()
        {
            // The file is deleted right after reading and before any command runs, so a batch that
            // takes many frames still runs only once. A file written meanwhile becomes the next
            // pending batch. If reading or deleting throws, the warning is logged, nothing runs
            // and no result file is written.
            List<string> lines;
            try
            {
                lines = File.ReadAllLines(CmdPath).ToList();
                File.Delete(CmdPath);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[DEV] " + CmdPath + ": " + e.Message); yield break; }
            var res = new List<string>();
            // Run is stepped here rather than yielded as a whole, forwarding each value it yields
            // (WaitForSeconds, null) to whatever drives RunFile.
            IEnumerator run = Run(lines, res);
            while (run.MoveNext()) yield return run.Current;
            // The report is written once, at the end: lines joined with \n plus a trailing
            // newline, and UTF8Encoding(false) leaves out the BOM. A file of only blanks and
            // comments gives just "done 0 commands, 0 failed".
            try { File.WriteAllText(ResultPath, string.Join("\n", res) + "\n", new UTF8Encoding(false)); }
            catch (Exception e) { Jotunn.Logger.LogWarning("[DEV] " + ResultPath + ": " + e.Message); }
        }

        /// <summary>
        /// Run only appends to res, which the caller owns, so it can be given a list that already
        /// has lines in it, as One does.
        /// </summary>
        public static IEnumerator Run(List<string> lines, List<string> res)
        {
            // count includes only real command lines; failed counts the lines whose report
            // contains any line starting with FAIL.
            int count = 0, failed = 0;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Trimming first means indented comments and whitespace-only lines are skipped
                // too. Any line that survives splits into at least one word, so a[0] always exists
                // below.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                count++;
                res.Add("> " + line);
                // Splits on runs of spaces and tabs: "spawn   Boar\t6" gives a =
                // {"spawn","Boar","6"}. The command word stays at a[0], so every handler reads its
                // arguments from index 1.
                string[] a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Only the lookup key is lower-cased; handlers get the arguments in their typed
                // casing, which matters for prefab and item names.
                string word = a[0].ToLowerInvariant();
                // Each command reports into its own list, so a handler can Insert at index 0
                // without touching earlier commands' output in res.
                var report = new List<string>();
                Func<string[], Player, List<string>, IEnumerator> cmd;
                // An unknown word is reported as a failed command, and the batch carries on with
                // the next line.
                if (!s_cmds.TryGetValue(word, out cmd)) report.Add("FAIL unknown command " + a[0]);
                else
                {
                    // it stays null if calling the handler throws, which skips the loop. Handlers
                    // written as iterator methods only run their body on MoveNext. Lambdas such as
                    // Line(...) or Lines(Shoot(...)) compute their argument immediately, so their
                    // errors surface here instead.
                    IEnumerator it = null;
                    // p is the local player and may be null; each handler checks it itself.
                    try { it = cmd(a, Player.m_localPlayer, report); }
                    catch (Exception e) { report.Add("FAIL " + word + " threw: " + e.Message); }
                    while (it != null)
                    {
                        // Only MoveNext sits inside the try, because C# allows no yield return
                        // inside a try that has a catch. A throw ends just this command, keeping
                        // whatever it had already reported.
                        try { if (!it.MoveNext()) break; }
                        catch (Exception e) { report.Add("FAIL " + word + " threw: " + e.Message); break; }
                        yield return it.Current;
                    }
                }
                // The first line says how it went, whatever the command itself wrote first.
                bool bad = report.Any(l => l.StartsWith("FAIL"));
                // A report that is empty or starts with anything else gets a status line in front.
                // For example, a report holding only "pose: ..." becomes "ok word" then that line,
                // and "x" followed by "FAIL y" becomes "FAIL word" first. A report already
                // starting with ok stays as is even if a later line is FAIL, but failed still
                // counts it.
                if (report.Count == 0 || !(report[0].StartsWith("ok") || report[0].StartsWith("FAIL")))
                    report.Insert(0, (bad ? "FAIL " : "ok ") + word);
                // Example: three commands where one reported a FAIL line end the batch with "done
                // 3 commands, 1 failed".
                if (bad) failed++;
                res.AddRange(report);
            }
            res.Add("done " + count + " commands, " + failed + " failed");
        }

        /// <summary>One command line, reported into res.</summary>
        static IEnumerator One(string line, List<string> res) => Run(new List<string> { line }, res);

        /// <summary>
        /// Lines, Line and Done do their work on the first MoveNext and end without yielding, so
        /// such commands finish in the same frame they start.
        /// </summary>
        static IEnumerator Lines(IEnumerable<string> lines, List<string> res) { res.AddRange(lines); yield break; }
        static IEnumerator Line(string line, List<string> res) { res.Add(line); yield break; }
        static IEnumerator Done(Action act) { act(); yield break; }

        /// <summary>
        /// Keys must be lower case, since Run lower-cases the word before the lookup. Several words
        /// share one handler: wait/settle and openspot/goto do the same, and swing/block differ
        /// only in the last flag. Each factory gets the split words, the local player (possibly
        /// null) and the report list.
        /// </summary>
        static readonly Dictionary<string, Func<string[], Player, List<string>, IEnumerator>> s_cmds =
            new Dictionary<string, Func<string[], Player, List<string>, IEnumerator>>
        {
            { "wait", (a, p, r) => WaitCmd(a, r) },
            { "settle", (a, p, r) => WaitCmd(a, r) },
            { "time", (a, p, r) => TimeCmd(a, r) },
            { "spawn", SpawnCmd },
            { "kill", (a, p, r) => Done(() => { Kill(LastSpawn, true); LastSpawn = null; r.Add("ok kill"); }) },
            { "equip", EquipCmd },
            { "unequip", (a, p, r) => Done(() => { if (p == null) r.Add("FAIL no local player"); else { p.UnequipAllItems(); r.Add("ok unequip"); } }) },
            { "clearinv", (a, p, r) => Line(p == null ? "FAIL no local player" : "ok clearinv " + ClearInventoryAndStage(p) + " stacks", r) },
            { "wear", WearCmd },
            { "shoot", (a, p, r) => p == null || a.Length < 2 ? Line("FAIL shoot <preset> [tag] [headDist] (no player or no preset)", r)
                : Lines(Shoot(p, a[1], a.Length > 2 ? a[2] : null, a.Length > 3 ? F(a[3], 1f) : 1f), r) },
            { "reload", (a, p, r) => a.Length > 1 ? Lines(ReloadBundle(a[1]), r) : Done(() => { RaceLooks.Load(); r.Add("ok reload: " + RaceLooks.Specs.Count + " looks from " + RaceLooks.Source); }) },
            { "stage", StageCmd },
            { "scope", ScopeCmd },
            { "aiprobe", (a, p, r) => AiProbeCmd(a, r) },
            { "aiwatch", (a, p, r) => AiWatchCmd(a, r) },
            { "armdump", (a, p, r) => ArmDumpCmd(a, r) },
            { "bonelines", (a, p, r) => BoneLinesCmd(a, r) },
            { "cwalk", (a, p, r) => CreatureWalkCmd(a, r) },
            { "csweep", (a, p, r) => ClipSweepCmd(a, r) },
            { "cwings", (a, p, r) => Line(CreatureWingsCmd(a), r) },
            { "cscrub", (a, p, r) => Line(CreatureScrubCmd(a), r) },
            { "cfly", (a, p, r) => Line(CreatureFlyCmd(a), r) },
            { "dropphoto", (a, p, r) => DropPhotoCmd(a, r) },
            { "feetdump", (a, p, r) => Done(() => FeetDump(p, a.Length > 1 ? a[1] : "feet", r)) },
            { "chold", (a, p, r) => CreatureHoldCmd(a, r) },
            { "cheight", (a, p, r) => CreatureHeightCmd(a, p, r) },
            { "icondark", (a, p, r) => Done(() => IconDarkCmd(a, r)) },
            { "iconthin", (a, p, r) => Done(() => IconThinCmd(a, r)) },
            { "itemshot", (a, p, r) => ItemShotCmd(a, r) },
            { "matprops", (a, p, r) => MatProps(a, r, p) },
            { "nckill", (a, p, r) => NoCorpseKillCmd(a, r) },
            { "normexp", (a, p, r) => NormExpCmd(a, r) },
            { "normdump", (a, p, r) => NormDumpCmd(a, r) },
            { "openspot", OpenSpotCmd },
            { "goto", OpenSpotCmd },
            { "pieceshow", PieceShowCmd },
            { "plmortal", (a, p, r) => Line(PlayerMortalCmd(p, a), r) },
            { "plhp", (a, p, r) => Line(PlayerHpCmd(p), r) },
            { "plheal", (a, p, r) => Line(PlayerHealCmd(p, a), r) },
            { "plmax", (a, p, r) => Line(PlayerMaxCmd(p, a), r) },
            { "plkill", (a, p, r) => Line(PlayerKillCmd(p), r) },
            { "cpoke", (a, p, r) => PokeCmd(a, r) },
            { "prenderers", PRenderersCmd },
            { "creach", (a, p, r) => Line(CreatureReachCmd(), r) },
            { "rend", RendCmd },
            { "isl", IslCmd },
            { "pscale", SteedScaleCmd },
            { "catkinfo", (a, p, r) => Line(CreatureAttackInfoCmd(p), r) },
            { "cheal", (a, p, r) => Line(PlayerHealCmd(p), r) },
            { "saddle", SaddleCmd },
            { "shoregoto", ShoreGotoCmd },
            { "fdpoll", (a, p, r) => FdPollCmd(a, r) },
            { "slice", SliceCmd },
            { "swap_tex", (a, p, r) => SwapTex(a, r) },
            { "mesh", (a, p, r) => SwapMesh(a, r) },
            { "swing", (a, p, r) => SwingCmd(a, p, r, false) },
            { "block", (a, p, r) => SwingCmd(a, p, r, true) },
            { "swingmeasure", SwingMeasureCmd },
            { "trophy", (a, p, r) => TrophyCmd(a, r) },
            { "trophyface", (a, p, r) => TrophyFaceCmd(a, r) },
            { "tubedump", (a, p, r) => Done(() => TubeDumpCmd(a, r)) },
            { "tint", (a, p, r) => Tune("tint", a, r) },
            { "normal", (a, p, r) => Tune("normal", a, r) },
            { "smooth", (a, p, r) => Tune("smooth", a, r) },
            { "tune-dump", (a, p, r) => Tune("tune-dump", a, r) },
            { "tune-list", (a, p, r) => Tune("tune-list", a, r) },
            { "csubject", (a, p, r) => Done(() => SubjectCmd(a, p, r)) },
            { "cshot", (a, p, r) => CloseShotCmd(a, r) },
            { "cattack", (a, p, r) => RunCreatureChecks(p, a, r) },
            { "fm", (a, p, r) => FmCmd(p, a, r) },
            { "grip", (a, p, r) => RunGrip(p, r) },
            { "handdump", (a, p, r) => RunHandDump(p, r, a) },
            { "visdump", (a, p, r) => VisDump(p, a, r) },
            { "cstride", (a, p, r) => CycleStride(p, a, r) },
            { "wedge", (a, p, r) => Wedge(p, a, r) },
            { "cai", (a, p, r) => CreatureAiCmd(a, r) },
            { "chipscan", (a, p, r) => Line(ChipScanCmd(a), r) },
            { "wingdump", (a, p, r) => WingDumpCmd(a, r) },
            { "ground", (a, p, r) => GroundCmd(a, r) },
            { "cstage", (a, p, r) => CreatureStageLiveCmd(r) },
            { "cfeet", CreatureFeetCmd },
            { "cground", (a, p, r) => CreatureGroundCmd(a, r) },
            { "cbase", (a, p, r) => CreatureBaseCmd(r) },
            { "chips", (a, p, r) => CreatureHipsCmd(a, r) },
            { "rigdump", (a, p, r) => RigDumpCmd(a, r) },
            { "clip", (a, p, r) => ClipCmd(a, r) },
            { "jitter", JitterCmd },
            { "soles", SolesCmd },
            { "kraken", (a, p, r) => KrakenDumpCmd(a, r) },
            { "krakenwatch", (a, p, r) => KrakenWatchCmd(a, r) },
            { "clearveg", ClearVegCmd },
            { "cequip", (a, p, r) => CreatureEquipCmd(p, r) },
            { "csoles", (a, p, r) => CreatureSolesCmd(a, r) },
            { "rdump", (a, p, r) => RDumpCmd2(a, r) },
            { "cgod", (a, p, r) => GodCmd(r) },
            { "wingfold", (a, p, r) => Line(WingFoldCmd(a, p), r) },
            { "wings", (a, p, r) => FairyWingsCmd(a, p, p != null ? p.GetComponent<FefRaceModelBody>() : null, r) },
        };

        /// <summary>
        /// Seconds come from a[1]; a missing or unparsable value means 1. The report echoes a[0] as
        /// typed, so "settle 2.5" reports "ok settle 2.5 s".
        /// </summary>
        static IEnumerator WaitCmd(string[] a, List<string> res)
        {
            float s = a.Length > 1 ? F(a[1], 1f) : 1f;
            yield return new WaitForSeconds(s);
            res.Add("ok " + a[0] + " " + s.ToString("0.##", CultureInfo.InvariantCulture) + " s");
        }

        /// <summary>time &lt;0..1&gt;: holds the time of day there (0.5 is noon).</summary>
        static IEnumerator TimeCmd(string[] a, List<string> res)
        {
            // Both the environment manager and an argument must be there before any state is
            // touched.
            if (EnvMan.instance == null || a.Length < 2) { res.Add("FAIL time <0..1> (no EnvMan or no time)"); yield break; }
            // The debug time flag stays on after this command; nothing here turns it off again.
            EnvMan.instance.m_debugTimeOfDay = true;
            // Mathf.Repeat wraps into [0,1): 1.25 gives 0.25, -0.25 gives 0.75 and 1 gives 0. An
            // unparsable value means 0.5.
            EnvMan.instance.m_debugTime = Mathf.Repeat(F(a[1], 0.5f), 1f);
            res.Add("ok time " + EnvMan.instance.m_debugTime.ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// spawn &lt;prefab&gt; [dist=4]: the prefab (or FEF_&lt;prefab&gt;) dist metres ahead on the ground,
        /// or on the stage, facing the player, its game drivers off; the previous spawn is removed.
        /// </summary>
        static IEnumerator SpawnCmd(string[] a, Player p, List<string> res)
        {
            if (p == null || a.Length < 2) { res.Add("FAIL spawn <prefab> [dist] (no player or no prefab)"); yield break; }
            // Tries the name as typed first, then with the FEF_ prefix.
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(a[1]) ?? ZNetScene.instance.GetPrefab("FEF_" + a[1]) : null;
            if (pf == null) { res.Add("FAIL spawn: no prefab " + a[1]); yield break; }
            // The previous spawn is removed outright, and one frame passes so Unity's end-of-frame
            // destroy happens before the new one appears.
            if (LastSpawn != null) { Kill(LastSpawn, true); LastSpawn = null; yield return null; }
            float dist = a.Length > 2 ? F(a[2], 4f) : 4f;
            // The forward direction is flattened to the ground plane. When the player looks nearly
            // straight up or down, the result is near zero (sqrMagnitude at most 1e-6), so world
            // forward is used instead.
            Vector3 fw = p.transform.forward; fw.y = 0f;
            fw = fw.sqrMagnitude > 1e-6f ? fw.normalized : Vector3.forward;
            // With the stage on, dist is ignored and the spawn goes to StagePos. Otherwise it is
            // placed dist metres ahead, 4 by default.
            Vector3 pos = StageOn ? StagePos : p.transform.position + fw * dist;
            // Ground snapping happens only off the stage; if no ground height is found, pos keeps
            // the player's height.
            if (!StageOn && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float gy)) pos.y = gy;
            // Lifted 0.05 m above the chosen point and rotated to face -fw, that is, back toward
            // the player.
            GameObject go = UnityEngine.Object.Instantiate(pf, pos + Vector3.up * 0.05f, Quaternion.LookRotation(-fw));
            LastSpawn = go;
            FaceSpawn(go, Quaternion.LookRotation(-fw));
            DisableGameDrivers(go, res);
            // Inserted at index 0 so the ok line leads the report ahead of whatever
            // DisableGameDrivers wrote, and Run adds no status line of its own. A FAIL written
            // there still counts as a failure.
            res.Insert(0, "ok spawn " + go.name + " at " + go.transform.position.ToString("0.0"));
        }

        /// <summary>equip &lt;item&gt;: gives the item (or FEF_SRD_&lt;item&gt;) and equips it.</summary>
        static IEnumerator EquipCmd(string[] a, Player p, List<string> res)
        {
            if (p == null || a.Length < 2 || ObjectDB.instance == null) { res.Add("FAIL equip <item> (no player or no item)"); yield break; }
            // The exact item name is tried before the FEF_SRD_ form.
            GameObject pf = ObjectDB.instance.GetItemPrefab(a[1]) ?? ObjectDB.instance.GetItemPrefab("FEF_SRD_" + a[1]);
            if (pf == null) { res.Add("FAIL equip: no item " + a[1]); yield break; }
            // Adds one of the item; a null result is taken as no room in the inventory.
            ItemDrop.ItemData item = p.GetInventory().AddItem(pf.name, 1, 1, 0, 0L, "", false, false);
            if (item == null) { res.Add("FAIL equip: no room for " + pf.name); yield break; }
            p.EquipItem(item, false);
            // One frame passes before checking, and the added item stays in the inventory even if
            // it did not go on.
            yield return null;
            res.Add(p.IsItemEquiped(item) ? "ok equip " + pf.name : "FAIL equip: " + pf.name + " did not go on");
        }

        /// <summary>wear &lt;race|none&gt; [m|f]: the race's body and the body model of that sex.</summary>
        static IEnumerator WearCmd(string[] a, Player p, List<string> res)
        {
            VisEquipment vis = p != null ? p.GetComponent<VisEquipment>() : null;
            if (vis == null || a.Length < 2) { res.Add("FAIL wear <race|none> [m|f] (no player or no race)"); yield break; }
            // "none" in any casing clears the race by passing null.
            string race = a[1].Equals("none", StringComparison.OrdinalIgnoreCase) ? null : a[1];
            Race.Set(p, race);
            // Only "f" in any casing picks model 1; a missing or different third word picks 0.
            vis.SetModel(a.Length > 2 && a[2].Equals("f", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            yield return null;
            // Model and body are read back after a frame, so the report shows what actually
            // applied rather than what was asked.
            res.Add("ok wear " + (race ?? "none") + " " + (vis.m_modelIndex == 1 ? "f" : "m") + ", body " + ActiveBodyName(p));
        }

        /// <summary>
        /// stage on|off: the photo stage at StagePos - a floor with its reference grid, the
        /// stage light - with the player stood on it; off takes it down again.
        /// </summary>
        static IEnumerator StageCmd(string[] a, Player p, List<string> res)
        {
            // "off" is matched exactly; "OFF", any other word or no argument all turn the stage
            // on. Taking it down needs no player.
            if (a.Length > 1 && a[1] == "off")
            {
                if (s_stage != null) UnityEngine.Object.Destroy(s_stage);
                s_stage = null;
                StageLightOff();
                StageOn = false;
                res.Add("ok stage off");
                yield break;
            }
            if (p == null) { res.Add("FAIL stage: no local player"); yield break; }
            // The stage is built only once and then reused, so a second "stage on" just moves the
            // player back onto it.
            if (s_stage == null)
            {
                s_stage = new GameObject("FEF_Stage");
                s_stage.transform.position = StagePos;
                GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                floor.name = "StageFloor";
                floor.transform.SetParent(s_stage.transform, false);
                // The cube is 0.2 m thick and lowered 0.1 m, so its top face lies exactly at
                // StagePos.y.
                floor.transform.localPosition = new Vector3(0f, -0.1f, 0f);
                floor.transform.localScale = new Vector3(16f, 0.2f, 16f);
                floor.GetComponent<Renderer>().sharedMaterial = StageMat(new Color(0.32f, 0.31f, 0.30f), false);
                AddFloorRef(s_stage);
            }
            StageOn = true;
            Rigidbody body = p.GetComponent<Rigidbody>();
            // The player is set 0.05 m above the floor top. The rigidbody's position and velocity
            // are set too, so the physics body matches the transform and keeps no leftover speed.
            p.transform.position = StagePos + Vector3.up * 0.05f;
            if (body != null) { body.position = p.transform.position; body.velocity = Vector3.zero; }
            StageLightOn();
            // Half a second passes for things to settle before the ok line.
            yield return new WaitForSeconds(0.5f);
            res.Add("ok stage on at " + StagePos.ToString("0"));
        }

        /// <summary>scope &lt;name[:filter]&gt;: a selftest scope; its PASS and FAIL lines are the report.</summary>
        static IEnumerator ScopeCmd(string[] a, Player p, List<string> res)
        {
            if (p == null || a.Length < 2) { res.Add("FAIL scope <name> (no player or no scope)"); yield break; }
            // The selftest is stepped by hand and its Lines copied only once it ends. Those lines
            // start with PASS or FAIL, so Run puts "ok scope" or "FAIL scope" ahead of them unless
            // the first line is FAIL.
            IEnumerator run = FairySelfTest.Run(p, a[1]);
            while (run.MoveNext()) yield return run.Current;
            res.AddRange(FairySelfTest.Lines);
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same in any locale, and NumberStyles.Float
        /// also accepts forms such as "1e-2". Anything unparsable returns def.
        /// </summary>
        static float F(string s, float def = 0f) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;

        /// <summary>Removes the object at once (remove), or kills its character so it dies as in play.</summary>
        static void Kill(GameObject go, bool remove)
        {
            // A null or already destroyed object is ignored.
            if (go == null) return;
            Character c = go.GetComponent<Character>();
            if (!remove && c != null)
            {
                HitData hit = new HitData();
                // The damage is ten times max health plus 1000, so for max health 200 the hit
                // deals 3000. Only a Character goes this way; other objects are removed even when
                // remove is false.
                hit.m_damage.m_damage = c.GetMaxHealth() * 10f + 1000f;
                hit.m_point = c.GetCenterPoint();
                c.Damage(hit);
                return;
            }
            // Objects with a valid ZNetView are destroyed through it; the rest get a plain Unity
            // Destroy.
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.Destroy();
            else UnityEngine.Object.Destroy(go);
        }

        /// <summary>Empties the player's bags and, with the stage on, the drops lying on it.</summary>
        public static int ClearInventoryAndStage(Player p)
        {
            // The returned count is the stacks the inventory reset reports; drops cleared from the
            // stage are not counted.
            int n = FefScopeReset.ClearInventory(p);
            if (StageOn) ClearStageDrops();
            return n;
        }

        static void ClearStageDrops()
        {
            // Removes every ItemDrop within 30 m of StagePos, comparing squared distances (30f *
            // 30f) to skip the square root.
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d != null && (d.transform.position - StagePos).sqrMagnitude < 30f * 30f)
                    UnityEngine.Object.Destroy(d.gameObject);
        }

        /// <summary>
        /// Builds a new material on every call, with the Unlit/Color shader when unlit and Standard
        /// otherwise.
        /// </summary>
        static Material StageMat(Color c, bool unlit) => new Material(Shader.Find(unlit ? "Unlit/Color" : "Standard")) { color = c };

        /// <summary>The object a dev command works on: the last spawn, else the player.</summary>
        static GameObject DevTarget(string filter, Player p) => LastSpawn != null ? LastSpawn : p != null ? p.gameObject : null;

        /// <summary>
        /// ReloadBundle hands the bundle name on and returns its report lines unchanged; reload
        /// without a name loads RaceLooks instead.
        /// </summary>
        internal static List<string> ReloadBundle(string name) => FefBundles.Reload(name);

        /// <summary>cshot &lt;tag&gt; &lt;view&gt; [bone|centre] [dist] [fov]: the close shot of the last spawn.</summary>
        static IEnumerator CloseShotCmd(string[] a, List<string> res) => ShotCamRun(a, res);

        /// <summary>
        /// Same as VisDump, with the arguments put in handler order.
        /// </summary>
        static IEnumerator VisDumpCmd(string[] a, Player p, List<string> res) => VisDump(p, a, res);

        /// <summary>The clips the player's animator plays on layer 0, with their weights.</summary>
        static void ShootPoseDiag(Player p, List<string> lines) => lines.Add("pose: " + AnimStateName(p.m_animator));

        /// <summary>
        /// Joins the clip names on layer 0 with '+', adding the weight only below 1, e.g. two clips
        /// at 0.65 and 0.35 read "A*0.65+B*0.35". A null animator gives "-", and no clips give an
        /// empty string.
        /// </summary>
        static string AnimStateName(Animator anim) => anim == null ? "-"
            : string.Join("+", anim.GetCurrentAnimatorClipInfo(0).Where(c => c.clip != null)
                .Select(c => c.clip.name + (c.weight < 1f ? "*" + c.weight.ToString("0.00", CultureInfo.InvariantCulture) : "")).ToArray());

        /// <summary>
        /// HeightCm, FormatCm and FindBone pass straight through to their counterparts, FormatCm
        /// with the invariant culture.
        /// </summary>
        static float HeightCm(Transform t, float floor) => HeightAboveFloorCm(t, floor);
        static string FormatCm(float cm) => HeightText(cm, CultureInfo.InvariantCulture);
        static Transform FindBone(SkinnedMeshRenderer smr, string bn) => BoneByName(smr, bn);

        // Decompiler names of helpers written out under their own names in FefDevLoop's parts.
        static void glv(string n, Vector3 eye, Vector3 at, float fov, ref ShotPlan plan) => AddShot(plan.shots, n, eye, at, fov);
        /// <summary>
        /// glw reads the head height and distance from the plan it is given.
        /// </summary>
        static float glw(float fov, ref ShotPlan plan) => HeadFrameValue(fov, plan.headH, plan.headDist);
        static string gmb(string full) => ShortItemName(full);
        static float gmc(string full) => ThinStrengthFor(full);
        /// <summary>
        /// gmi and gmj both return VertexKey(q), so they give the same key for the same point.
        /// </summary>
        static long gmi(Vector3 q) => VertexKey(q);
        static long gmj(Vector3 q) => VertexKey(q);
        /// <summary>
        /// gmk hands u's S and S2 arrays by ref to SmoothStep together with its neighbour lists and
        /// factor f.
        /// </summary>
        static void gmk(float f, ref atl u) => SmoothStep(ref u.S, ref u.S2, u.nb, f);
        static Character gmn(GameObject g) => SaddledCharacter(g);
        static string glo(GameObject[] arr) => DbNames(arr);

        /// <summary>The full item name of an id typed with or without its FEF_/FEF_SRD_/FEF_ARM_ prefix.</summary>
        static string ogn(string id)
        {
            // With no ObjectDB, and when no form matches, the id comes back unchanged.
            ObjectDB odb = ObjectDB.instance;
            if (odb == null) return id;
            // The first form that exists wins, in this order: as typed, FEF_SRD_, FEF_ARM_, FEF_.
            // If "X" and "FEF_SRD_X" both exist, "X" is returned.
            foreach (string full in new[] { id, "FEF_SRD_" + id, "FEF_ARM_" + id, "FEF_" + id })
                if (odb.GetItemPrefab(full) != null) return full;
            return id;
        }

        /// <summary>
        /// ogo gives exactly what ogn gives.
        /// </summary>
        static string ogo(string id) => ogn(id);

        /// <summary>A control item for iconthin: one the thin pass left alone.</summary>
        static bool ogp(string full) => ThinStrengthFor(full) <= 0.01f;

        /// <summary>One worn piece in the gear audit: what it is, how it is bound, and its baked mesh.</summary>
        internal sealed class AuPiece
        {
            /// <summary>
            /// A piece starts with Status "ok", an empty Kind and scale 1 on each axis; the numbers
            /// are filled in later.
            /// </summary>
            public string Item, Source, Slot, Status = "ok", Kind = "";
            public float Sx = 1f, Sy = 1f, Sz = 1f, OffMean, OffMax, VertUnmappedPct, ClothMotion;
            public int BonesTotal, BonesNull, BonesUnmapped, PieceVerts;
            public bool Cloth;
            /// <summary>
            /// These lists are readonly fields, so each piece keeps the same list objects and only
            /// their contents change.
            /// </summary>
            public readonly List<Renderer> Rends = new List<Renderer>();
            public readonly List<Mesh> Meshes = new List<Mesh>();
            public readonly List<Vector3[]> Verts = new List<Vector3[]>();
            public readonly List<int[]> Tris = new List<int[]>();
        }

        /// <summary>The Laplacian smoothing state: neighbours, positions and the scratch copy.</summary>
        struct atl
        {
            /// <summary>
            /// nb holds one neighbour list per vertex index.
            /// </summary>
            public List<int>[] nb;
            /// <summary>
            /// S and S2 are the two position buffers SmoothStep gets by ref, so it may swap or
            /// replace them.
            /// </summary>
            public Vector3[] S, S2;
        }
    }
}
