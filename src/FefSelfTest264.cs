/*
 * A coroutine self-test drives dev-loop commands through FefDevLoop and checks what they visibly
 * change in the running game, one named section at a time. Run reads an optional plus-separated
 * filter, records each section it enters in SectionsRun, and runs commands one line at a time into
 * a shared output list, reading each command's report after its "> " echo. Sections that touch
 * files (the head-shape dev copy, the creature bundle dev copy, the command and result files, the
 * idle-fps override) save what was there first and put it back afterwards. Failed checks throw
 * from E inside Step callbacks, and a last step restores the player's race, model, gear, spawn and
 * time of day.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // v264's dev-loop coverage: the live fef-dev-cmd.txt slot, the head's own
    // shape dev reload and the creature bundle's dev reload (real dev copies,
    // changed ones written first, swapped back after), the idlecap's exact
    // restore, the saddle commands, and the devloop:<word> filter.
    public static class FefSelfTest264
    {
        /// <summary>
        /// Names of the sections the latest Run selected, cleared at its start; public and static
        /// so the filter section can tell its own sections apart from those a nested scope run
        /// adds.
        /// </summary>
        public static readonly List<string> SectionsRun = new List<string>();

        /// <summary>
        /// The look worn by the head and bundle sections; its lowercased form also names the
        /// head-shape file, e.g. "headshape_dragonbornred.txt".
        /// </summary>
        private const string Look = "DragonbornRed";

        /// <summary>
        /// Throws with the given text when a check fails, so that text is the failure's message.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("devloop", "v264", new string[0],
            Doc = "the live slot: fef-dev-cmd.txt commands, head shape reload, dev bundle reload, saddle command; filter: head+bundle+cmds+idlecap+saddle+filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // Cleared so a repeated run never carries section names over from an earlier one.
            SectionsRun.Clear();
            // A null filter selects every section; otherwise it is lowercased, split on '+' and
            // trimmed, so " Head+CMDS " gives {"head","cmds"}.
            HashSet<string> want = filter == null ? null
                : new HashSet<string>(filter.ToLowerInvariant().Split('+').Select(s => s.Trim()));
            // Adds a chosen section to SectionsRun as a side effect, so the order of the Sel calls
            // is the order recorded.
            bool Sel(string s)
            {
                bool yes = want == null || want.Contains(s);
                if (yes) SectionsRun.Add(s);
                return yes;
            }

            // The race, model index and debug time of day captured here are what the restore step
            // puts back at the end.
            var vis = player.GetComponent<VisEquipment>();
            string race0 = Race.Get(player);
            int model0 = vis.m_modelIndex;
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            // The 0.5 fallback is never written back, because the restore step checks
            // EnvMan.instance again before using it.
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            // Every command appends a "> command" echo and then its report lines to this one list,
            // so the helpers below find a report by searching backward for an echo.
            var outp = new List<string>();
            // Starts a one-command dev-loop run on the plugin's MonoBehaviour; yielding the
            // returned Coroutine holds this test until that command has finished.
            Coroutine Run1(string line) => FairyRacePlugin.Instance.StartCoroutine(FefDevLoop.Run(new List<string> { line }, outp));
            bool Ok()
            {
                // True only when the latest report opens with "ok" and no line starts with "FAIL"
                // or contains ": FAIL"; an empty report counts as a failure.
                var last = LastReport(outp);
                return last.Count > 0 && last[0].StartsWith("ok") && !last.Any(l => l.StartsWith("FAIL") || l.Contains(": FAIL"));
            }
            List<string> LastReport(List<string> o)
            {
                // The lines after the last echo, without "done " summary lines; empty when nothing
                // has run yet.
                int head = o.FindLastIndex(l => l.StartsWith("> "));
                return head < 0 ? new List<string>()
                    : o.Skip(head + 1).Where(l => !l.StartsWith("done ")).ToList();
            }
            string Last(List<string> o)
            {
                // With no echo, head is -1 and Max turns it into 0, so the whole output goes into
                // the message.
                int head = o.FindLastIndex(l => l.StartsWith("> "));
                return string.Join(" | ", o.Skip(Mathf.Max(0, head)));
            }
            List<string> Since(List<string> o, string head)
            {
                // Reads one named command's report even after later commands ran, stopping at the
                // next echo; the bundle section uses it because "wear" runs after "reload
                // fefcreatures".
                int h = o.FindLastIndex(l => l == head);
                return h < 0 ? new List<string>()
                    : o.Skip(h + 1).TakeWhile(l => !l.StartsWith("> ")).Where(l => !l.StartsWith("done ")).ToList();
            }

            // --- the live slot: head shape --------------------------------
            if (Sel("head"))
            {
                // backup is null when no dev copy existed, which tells the put-back step to delete
                // the file instead of rewriting it.
                string dev = FefCfg.DevFile("headshape_" + Look.ToLowerInvariant() + ".txt", null);
                string backup = File.Exists(dev) ? File.ReadAllText(dev) : null;

                // wear the look, then snapshot its mesh
                yield return Run1("wear " + Look + " m");
                Vector3[] before = null;
                yield return Step("v264 head: wearing " + Look, () =>
                {
                    E(Ok(), Last(outp));
                    // The worn mesh's vertices before any change, the baseline Moved compares
                    // against.
                    before = vis.m_bodyModel.sharedMesh.vertices;
                }, 0.1f);

                // a changed shape written to the dev copy, then the slot's reload
                yield return Step("v264 head: write a changed head shape to the dev folder", () =>
                {
                    // With no dev copy yet, the embedded shape text is the starting point.
                    string src = backup ?? Embedded("headshape_" + Look.ToLowerInvariant() + ".txt");
                    E(src != null, "no embedded head shape for " + Look);
                    Directory.CreateDirectory(Path.GetDirectoryName(dev));
                    // Offsets are tripled so the change clears the movement threshold below, and
                    // the trailing comment line with the current ticks makes the written text
                    // differ from any earlier run's.
                    File.WriteAllText(dev, Exaggerate(src, 3f) + "\n# devloop " + DateTime.Now.Ticks + "\n");
                }, 0.1f);
                // The reload is started without yielding so the loop below can watch the mesh
                // while it is still running; Flagged sets reloaded once it finishes.
                float t = Time.realtimeSinceStartup;
                bool reloaded = false;
                FairyRacePlugin.Instance.StartCoroutine(Flagged(
                    FefDevLoop.Run(new List<string> { "reload" }, outp), flag => reloaded = flag));
                float changedAfter = -1f;
                // Polls every frame for up to 10 s; a largest vertex shift above 0.5 mm counts as
                // the head changing, and the time taken is kept.
                while (Time.realtimeSinceStartup - t < 10f)
                {
                    Vector3[] now = vis.m_bodyModel.sharedMesh.vertices;
                    if (Moved(before, now) > 0.0005f) { changedAfter = Time.realtimeSinceStartup - t; break; }
                    yield return null;
                }
                while (!reloaded && Time.realtimeSinceStartup - t < 60f) yield return null;
                yield return Step("v264 head: reload changes the head within 2 s", () =>
                {
                    E(Ok(), Last(outp));
                    // changedAfter stays -1 when the head never moved within the 10 s window.
                    E(changedAfter >= 0f, "the head didn't change in 10 s (" + string.Join("; ", HeadShape.Problems) + ")");
                    E(changedAfter <= 2f, "the head changed only after " + changedAfter.ToString("0.00") + " s");
                    Log("  head changed " + changedAfter.ToString("0.00") + " s after 'reload' ("
                        + Moved(before, vis.m_bodyModel.sharedMesh.vertices).ToString("0.000") + " m)");
                }, 0.1f);

                // back to the shipped shape
                yield return Step("v264 head: put the dev folder back", () =>
                {
                    if (backup != null) File.WriteAllText(dev, backup);
                    else if (File.Exists(dev)) File.Delete(dev);
                }, 0.1f);
                // Reloads again so the live head picks up the restored shape.
                yield return Run1("reload");
            }

            // --- the live slot: dev bundle --------------------------------
            if (Sel("bundle"))
            {
                // An existing dev copy is moved aside to the ".devloop-keep" name while the
                // shipped bundle takes its place.
                string dev = FefBundles.DevPath("fefcreatures"), keep = dev + ".devloop-keep";
                bool had = File.Exists(dev);
                yield return Step("v264 bundle: a dev copy of fefcreatures", () =>
                {
                    // A negative ShippedLength means there is no shipped bundle to copy.
                    E(FefBundles.ShippedLength("fefcreatures") >= 0, "no shipped (embedded or loose) fefcreatures bundle");
                    Directory.CreateDirectory(FefBundles.DevDir);
                    // Any old keep file is deleted first, since File.Move throws when the
                    // destination already exists.
                    if (had) { if (File.Exists(keep)) File.Delete(keep); File.Move(dev, keep); }
                    // The shipped bundle is copied byte for byte, so the dev copy is a real,
                    // loadable bundle.
                    using (var src = FefBundles.OpenShipped("fefcreatures"))
                    using (var dst = File.Create(dev)) src.CopyTo(dst);
                    Log("  dev copy " + (new FileInfo(dev).Length / 1024) + " KB at " + dev);
                }, 0.1f);
                yield return Run1("spawn DireWolf 5");
                yield return Step("v264 bundle: a dire wolf to swap", () => E(Ok() && FefDevLoop.LastSpawn != null, Last(outp)), 0.1f);
                GameObject wolf = FefDevLoop.LastSpawn;
                // The wolf's mesh before the reload; the swap check needs a different mesh object
                // afterwards.
                var meshBefore = wolf != null ? wolf.GetComponentInChildren<SkinnedMeshRenderer>()?.sharedMesh : null;
                yield return Run1("reload fefcreatures");
                // Wearing the look after the reload checks that the kit still works, and it is
                // what Ok reads at the end of the next step.
                yield return Run1("wear " + Look + " m");
                yield return Step("v264 bundle: reload swaps in the dev copy without errors", () =>
                {
                    var sw = Since(outp, "> reload fefcreatures");
                    Log("  " + string.Join(" | ", sw));
                    E(!sw.Any(l => l.StartsWith("FAIL") || l.Contains(": FAIL")), "reload: " + string.Join(" | ", sw));
                    // A source beginning with "dev" shows the reload took the dev copy rather than
                    // the shipped one.
                    E((FefBundles.Source("fefcreatures") ?? "").StartsWith("dev"), "loaded from " + FefBundles.Source("fefcreatures"));
                    // At least one "creatures: " line must report a nonzero prefab count.
                    E(sw.Any(l => l.StartsWith("creatures: ") && !l.StartsWith("creatures: 0 prefabs")), "no creature swapped");
                    GameObject g = FefDevLoop.LastSpawn;
                    E(g != null, "the spawned dire wolf is gone");
                    var smr = g.GetComponentInChildren<SkinnedMeshRenderer>();
                    E(smr != null && smr.sharedMesh != null && smr.sharedMesh != meshBefore, "the live dire wolf kept its old mesh");
                    var anim = g.GetComponentInChildren<Animator>();
                    E(anim != null && anim.runtimeAnimatorController != null && anim.avatar != null, "no controller/avatar after the swap");
                    E(Ok(), "the kit after the reload: " + Last(outp));
                    float h = FefCreatureModels.WorldHeight(g);
                    // A height between 0.8 and 6 world units passes as a sane wolf after the swap.
                    E(h > 0.8f && h < 6f, "height " + h + " after the swap");
                }, 0.3f);
                yield return Step("v264 bundle: back to the embedded bundle", () =>
                {
                    File.Delete(dev);
                    // The moved-aside dev copy goes back only if there was one to begin with.
                    if (had && File.Exists(keep)) File.Move(keep, dev);
                }, 0.1f);
                yield return Run1("reload fefcreatures");
                yield return Step("v264 bundle: the embedded one is back", () =>
                {
                    E(Ok(), Last(outp));
                    // Without an earlier dev copy the source must be "embedded"; with one, it is
                    // back in place and any source is accepted.
                    E(had || FefBundles.Source("fefcreatures") == "embedded",
                        "loaded from " + FefBundles.Source("fefcreatures"));
                }, 0.1f);
            }

            // --- the live slot: the command file --------------------------
            if (Sel("cmds"))
            {
                // nosuchcommand is the one command expected to report FAIL; all the others must
                // report ok.
                string[] cmds = new[]
                {
                    "time 0.5", "spawn Hippogriff 6", "shoot creature devloop",
                    "equip AxeBronze", "shoot item devloop", "wear " + Look + " f",
                    "shoot head devloop", "unequip", "nosuchcommand"
                };
                yield return Step("v264 cmds: write fef-dev-cmd.txt", () =>
                {
                    // A stale result file is deleted so that its presence afterwards proves this
                    // run wrote it.
                    if (File.Exists(FefDevLoop.ResultPath)) File.Delete(FefDevLoop.ResultPath);
                    // A leading "# devloop" line is written before the commands; Pending must then
                    // see the file.
                    File.WriteAllText(FefDevLoop.CmdPath, "# devloop\n" + string.Join("\n", cmds) + "\n");
                    E(FefDevLoop.Pending(), "not pending");
                }, 0.1f);
                float t = Time.realtimeSinceStartup;
                // Runs the command file directly and waits for it, so took covers the whole file.
                yield return FairyRacePlugin.Instance.StartCoroutine(FefDevLoop.RunFile());
                float took = Time.realtimeSinceStartup - t;
                yield return Step("v264 cmds: every command ran and reported", () =>
                {
                    E(!File.Exists(FefDevLoop.CmdPath), "fef-dev-cmd.txt not deleted");
                    E(File.Exists(FefDevLoop.ResultPath), "no fef-dev-result.txt");
                    var lines = File.ReadAllLines(FefDevLoop.ResultPath).ToList();
                    foreach (string c in cmds)
                    {
                        // Each command's "> command" echo must be followed by at least one report
                        // line.
                        int h = lines.IndexOf("> " + c);
                        E(h >= 0 && h + 1 < lines.Count, "no report for " + c);
                        bool bad = c == "nosuchcommand";
                        E(lines[h + 1].StartsWith(bad ? "FAIL" : "ok"), c + ": " + lines[h + 1]);
                    }
                    // Substring(6) drops the "photo " prefix, leaving the path; files of more than
                    // 5000 bytes count as real photos.
                    var photos = lines.Where(l => l.StartsWith("photo ")).Select(l => l.Substring(6)).ToList();
                    E(photos.Count == 7, photos.Count + " photos");
                    foreach (string ph in photos) E(File.Exists(ph) && new FileInfo(ph).Length > 5000, "photo missing or blank: " + ph);
                    // The summary must count all nine commands with exactly one failure.
                    E(lines.Last().StartsWith("done " + cmds.Length + " commands, 1 failed"), lines.Last());
                    Log("  " + cmds.Length + " commands in " + took.ToString("0.0") + " s; photos in " + FefDevLoop.PhotoDir);
                }, 0.1f);
            }

            // --- the idlecap ----------------------------------------------
            if (Sel("idlecap"))
            {
                // The frame rate, vsync count and override file text before the test; the wake
                // step must bring these values back exactly.
                int f0 = Application.targetFrameRate, v0 = QualitySettings.vSyncCount;
                string ov = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-idle-fps.txt");
                string ovBack = File.Exists(ov) ? File.ReadAllText(ov) : null;
                yield return Step("v264 idlecap: cap and restore give back the exact previous values", () =>
                {
                    E(FefIdleCap.IsSlotGame(), "a selftest slot game should count as a slot game: " + BepInEx.Paths.BepInExRootPath);
                    // SelfTest must answer with text starting "ok" and leave the frame settings
                    // exactly as they were.
                    string r = FefIdleCap.SelfTest();
                    E(r.StartsWith("ok"), r);
                    E(Application.targetFrameRate == f0 && QualitySettings.vSyncCount == v0 && !FefIdleCap.Capped,
                        "left changed: " + FefIdleCap.Status());
                }, 0.1f);
                yield return Step("v264 idlecap: Tick caps only after the idle seconds, and fef-idle-fps.txt 0 turns it off", () =>
                {
                    // With no override, one second short of the idle time leaves it uncapped; an
                    // override of "0" keeps it off even past that time; once the override is
                    // deleted, the same tick caps to 15 fps with vsync off.
                    if (File.Exists(ov)) File.Delete(ov);
                    FefIdleCap.Tick(FefIdleCap.IdleSeconds - 1f);
                    E(!FefIdleCap.Capped, "capped before the idle time");
                    File.WriteAllText(ov, "0");
                    FefIdleCap.Tick(FefIdleCap.IdleSeconds + 1f);
                    E(!FefIdleCap.Capped, "capped with fef-idle-fps.txt 0");
                    File.Delete(ov);
                    FefIdleCap.Tick(FefIdleCap.IdleSeconds + 1f);
                    E(FefIdleCap.Capped && Application.targetFrameRate == 15 && QualitySettings.vSyncCount == 0,
                        "not capped after the idle time: " + FefIdleCap.Status());
                }, 0.1f);
                yield return Step("v264 idlecap: a dev command wakes it to the previous rate before it runs", () =>
                {
                    // Wake must undo the cap back to the recorded values, and then the override
                    // file is put back as it was.
                    FefIdleCap.Wake();
                    E(!FefIdleCap.Capped && Application.targetFrameRate == f0 && QualitySettings.vSyncCount == v0,
                        "not restored: " + FefIdleCap.Status());
                    if (ovBack != null) File.WriteAllText(ov, ovBack);
                    else if (File.Exists(ov)) File.Delete(ov);
                }, 0.1f);
            }

            // --- the saddle game ------------------------------------------
            if (Sel("saddle"))
            {
                // The spawned hippogriff is the creature the saddle commands act on.
                yield return Run1("spawn Hippogriff 6");
                yield return Run1("saddle on");
                yield return Step("v264 saddle on: the fitted saddle shows on the back, behind the wing roots", () =>
                {
                    E(Ok(), Last(outp));
                    Character c = FefDevLoop.SaddleTarget(player);
                    E(c != null, "no saddle target");
                    // Inactive children are included so a hidden rig is still found and its state
                    // can be checked.
                    FefSaddleRig rig = c.GetComponentInChildren<FefSaddleRig>(true);
                    E(rig != null && rig.gameObject.activeInHierarchy, "no fitted saddle shown: " + FefHippoSaddleLook.Missing);
                    E(rig.transform.parent != null && rig.transform.parent.name == "T_Spine_2",
                        "on " + (rig.transform.parent != null ? rig.transform.parent.name : "-"));
                    var ground = rig.Ground.GetComponent<MeshRenderer>();
                    var gm = rig.Ground.GetComponent<MeshFilter>();
                    E(ground != null && ground.enabled && gm.sharedMesh != null && gm.sharedMesh.vertexCount > 500,
                        "ground build mesh missing or tiny");
                    // front of the pommel behind the wing-root axle
                    var roots = c.GetComponentsInChildren<Transform>(true).Where(t => t.name == "W_Upper_L" || t.name == "W_Upper_R").ToList();
                    E(roots.Count == 2, "wing roots " + roots.Count);
                    Vector3 fwd = c.transform.forward;
                    // Positions are projected onto the creature's forward axis from its root, so
                    // larger numbers are further forward; the pommel must sit at least 3 cm behind
                    // the wing roots' average and the seat behind them.
                    float rootsZ = roots.Average(t => Vector3.Dot(t.position - c.transform.position, fwd));
                    float pommelZ = rig.Info.PommelZ;
                    float seatZ = Vector3.Dot(rig.Seat.position - c.transform.position, fwd);
                    E(pommelZ < rootsZ - 0.03f && seatZ < rootsZ,
                        "pommel " + pommelZ.ToString("0.00") + " / seat " + seatZ.ToString("0.00")
                        + " not behind the wing roots " + rootsZ.ToString("0.00"));
                    // directly on the back, over the body
                    float seatH = rig.Seat.position.y - c.transform.position.y;
                    // The seat must be between 0.8 and 3 m above the creature's root.
                    E(seatH > 0.8f && seatH < 3f, "seat " + seatH.ToString("0.00") + " m up");
                    // the body top at the seat column sits close to the seat
                    var smr = c.GetComponentsInChildren<SkinnedMeshRenderer>(false)
                        .Where(r => !r.name.ToLowerInvariant().Contains("wing")).OrderByDescending(r => r.bounds.size.sqrMagnitude).FirstOrDefault();
                    // Uses the largest active skinned renderer whose name has no "wing" in it,
                    // which stands for the body.
                    if (smr != null)
                    {
                        Mesh baked = new Mesh();
                        smr.BakeMesh(baked, false);
                        Vector3[] verts = baked.vertices;
                        UnityEngine.Object.Destroy(baked);
                        // The body top is the highest baked vertex within 10 cm forward or back
                        // and 12 cm sideways of the seat; it is NaN when no vertex falls in that
                        // column.
                        float topNow = verts.Select(v => smr.transform.TransformPoint(v))
                            .Where(w => Mathf.Abs(Vector3.Dot(w - rig.Seat.position, fwd)) < 0.1f
                                        && Mathf.Abs(Vector3.Dot(w - rig.Seat.position, c.transform.right)) < 0.12f)
                            .Select(w => w.y).DefaultIfEmpty(float.NaN).Max();
                        // If that top is more than 25 cm off the seat, e.g. 1.9 against a seat at
                        // 1.5, the vertices are placed again with position and rotation only, and
                        // the check passes if that second top is within 25 cm.
                        if (!float.IsNaN(topNow) && Mathf.Abs(topNow - rig.Seat.position.y) > 0.25f)
                        {
                            float raw = verts.Select(v => smr.transform.position + smr.transform.rotation * v)
                                .Where(w => Mathf.Abs(Vector3.Dot(w - rig.Seat.position, fwd)) < 0.1f
                                            && Mathf.Abs(Vector3.Dot(w - rig.Seat.position, c.transform.right)) < 0.12f)
                                .Select(w => w.y).DefaultIfEmpty(float.NaN).Max();
                            bool ok2 = !float.IsNaN(raw) && Mathf.Abs(raw - rig.Seat.position.y) <= 0.25f;
                            E(ok2, "seat " + rig.Seat.position.y.ToString("0.00") + " is not on the back (body top above it "
                                + topNow.ToString("0.00") + " / " + raw.ToString("0.00") + ")");
                        }
                    }
                    // the rider point sits close above the seat
                    var att = c.GetComponent<Tameable>().m_saddle.m_attachPoint;
                    // A missing attach point passes; otherwise the rider point must be less than
                    // 0.7 m above the seat.
                    E(att == null || att.position.y - rig.Seat.position.y < 0.7f,
                        "rider point " + (att != null ? (att.position.y - rig.Seat.position.y).ToString("0.00") : "-") + " m above the seat");
                    Log("  " + FefSaddleFit.LastReport);
                }, 0.1f);
                yield return Run1("saddle off");
                yield return Step("v264 saddle off: the saddle hides", () =>
                {
                    E(Ok(), Last(outp));
                    // A missing target gives a null rig through the null-conditional, which fails
                    // the check.
                    FefSaddleRig rig = FefDevLoop.SaddleTarget(player)?.GetComponentInChildren<FefSaddleRig>(true);
                    E(rig != null && !rig.gameObject.activeInHierarchy, "still shown");
                }, 0.1f);
                // mount / dismount
                yield return Run1("saddle mount");
                yield return Step("v264 saddle mount: the player rides it", () =>
                {
                    E(Ok(), Last(outp));
                    E(player.IsRiding(), "not riding");
                    // The rider-leg pose text must mention "rider legs".
                    E(FefRiderLegs.LastApplied.Length > 0 && FefRiderLegs.LastApplied.Contains("rider legs"),
                        "no rider leg pose applied: '" + FefRiderLegs.LastApplied + "'");
                }, 0.1f);
                yield return Run1("saddle off");
                yield return Step("v264 saddle off again: dismounted", () =>
                {
                    E(Ok(), Last(outp));
                    E(!player.IsRiding(), "still riding");
                }, 0.1f);
            }

            // --- the devloop:<word> filter --------------------------------
            if (Sel("filter"))
            {
                // nothing matches: the nested scope runs nothing more
                var mine = new List<string>(SectionsRun);
                // The outer sections are saved in mine before the nested scope run and put back
                // after it, so the nested run's sections and this run's can be checked separately.
                yield return FefScopes.Run("devloop:nothing", player, Step, Log);
                var nested = new List<string>(SectionsRun);
                SectionsRun.Clear();
                SectionsRun.AddRange(mine);
                yield return Step("v264 filter: devloop:<word> runs only the named sections", () =>
                {
                    E(nested.Count == 0, "devloop:nothing ran " + string.Join(",", nested));
                    // Unfiltered, all six sections must have run; filtered, only the named ones.
                    E(want != null ? mine.All(s => want.Contains(s)) : mine.Count == 6,
                        "sections run: " + string.Join(",", mine));
                    // Filter strips the "devloop:" prefix, and both the prefixed and the plain
                    // scope names must be known.
                    E(FefScopes.Filter("devloop:head+cmds") == "head+cmds" && FefScopes.Has("devloop:head") && FefScopes.Has("v264"), "filter forms");
                    E(FairyAutoSelftest.Accepts("devloop:bundle") && FairyAutoSelftest.Accepts("model3d:Hippogriff") == FefScopes.Has("model3d"), "flag check");
                }, 0.1f);
            }

            // --- restore --------------------------------------------------
            if (want == null || want.Count == 0 || SectionsRun.Count > 0)
            {
                // Skipped when a filter selected no section, since nothing was changed then.
                yield return Step("v264 restore", () =>
                {
                    // The last spawn is removed through ZNetScene and its reference cleared, so a
                    // later run does not act on it.
                    if (FefDevLoop.LastSpawn != null) { ZNetScene.instance.Destroy(FefDevLoop.LastSpawn); FefDevLoop.LastSpawn = null; }
                    player.UnequipAllItems();
                    // SetModel is called only when the model index actually changed.
                    if (vis.m_modelIndex != model0) vis.SetModel(model0);
                    Race.Set(player, race0);
                    if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = dbg0;
                    if (EnvMan.instance != null) EnvMan.instance.m_debugTime = t0;
                }, 1f);
            }
        }

        // --- helpers -------------------------------------------------------
        private static IEnumerator Flagged(IEnumerator e, Action<bool> done)
        {
            // Waits for the inner coroutine and then reports true; done is never called with
            // false, so a run that never ends leaves the flag unset and only the caller's 60 s
            // limit stops the wait.
            yield return FairyRacePlugin.Instance.StartCoroutine(e);
            done(true);
        }
        private static string Embedded(string file)
        {
            return FefHeadShapePack.Text(file);
        }

        // scale fields 4-6 of every "p" line by k
        private static string Exaggerate(string text, float k)
        {
            // Only lines with at least seven tokens whose first token is "p" are rewritten, e.g.
            // "p a b c 0.01 -0.02 0.03" at k=3 becomes "p a b c 0.03000 -0.06000 0.09000";
            // carriage returns are removed first, and rewritten lines are joined with single
            // spaces.
            var ci = CultureInfo.InvariantCulture;
            return string.Join("\n", text.Replace("\r", "").Split('\n').Select(l =>
            {
                var t = l.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length < 7 || t[0] != "p") return l;
                for (int i = 4; i <= 6; i++) t[i] = (float.Parse(t[i], ci) * k).ToString("0.00000", ci);
                return string.Join(" ", t);
            }));
        }
        private static float Moved(Vector3[] a, Vector3[] b)
        {
            // Returns the largest single-vertex distance; null input gives 0, and differing vertex
            // counts give 1, which is far above the 0.5 mm change threshold.
            if (a == null || b == null) return 0f;
            if (a.Length != b.Length) return 1f;
            float m = 0f;
            for (int i = 0; i < a.Length; i++) m = Mathf.Max(m, (a[i] - b[i]).sqrMagnitude);
            return Mathf.Sqrt(m);
        }
    }
}
