/*
 * Samples the local player's companions every half second while the watch is on. Each sample turns
 * a companion's state into a short overlay block, and into a log line when that state changes,
 * every 15 seconds while it stays the same, when the companion enters or leaves the sample, and
 * for each new route trace entry. Toggle starts and stops the watch and creates the single
 * persistent host object, whose Update drives Sample and whose OnGUI draws the lines Sample leaves
 * in s_overlay. Route maps go to a separate file through Map, either throttled per companion or on
 * request through MapNow. Both files roll over to one old copy once they pass 5 MB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // A watch on your companions: what each one is doing and where its target is - written to a
    // log and shown on screen. Valheim pauses a companion when nobody is near it, so this records
    // what they do as they do it, and notes when one leaves or comes back to the loaded area.
    public class FefCompanionWatch : MonoBehaviour
    {
        /// <summary>
        /// Sits in the BepInEx root folder; Write renames it to fef-companion-watch.old.log once it
        /// grows past 5 MB.
        /// </summary>
        public static string LogPath => System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-companion-watch.log");

        /// <summary>
        /// The single host component, made lazily by Ensure; its Update and OnGUI are what actually
        /// run the watch.
        /// </summary>
        private static FefCompanionWatch s_inst;
        /// <summary>
        /// Gates sampling in Update, drawing in OnGUI and the throttled maps; only Toggle sets it.
        /// </summary>
        public static bool On;
        // The one companion being watched, by name; null watches all of them.
        public static string Only;
        /// <summary>
        /// Running counts of log lines and map entries, bumped only after a successful append;
        /// nothing here resets them.
        /// </summary>
        public static int Lines;
        public static int Maps;

        /// <summary>
        /// Per-companion memory between samples, keyed "name#instanceid"; it is emptied only when
        /// Toggle turns the watch on.
        /// </summary>
        private static readonly Dictionary<string, Seen> s_seen = new Dictionary<string, Seen>();
        /// <summary>
        /// Rebuilt from scratch by each Sample and read by OnGUI; lines starting with three spaces
        /// are detail lines, the rest are headers.
        /// </summary>
        private static readonly List<string> s_overlay = new List<string>();
        /// <summary>
        /// The Time.time before which Update skips sampling; 0 makes the next frame sample at once.
        /// </summary>
        private static float s_nextAt;
        private class Seen
        {
            /// <summary>
            /// The Time.time at which Key last changed; the "same for" overlay note and the "still"
            /// log count are measured from it.
            /// </summary>
            public float ChangedAt;
            /// <summary>
            /// When the last change line or "still" line was written, so "still" lines come at most
            /// once per 15 seconds.
            /// </summary>
            public float StillAt;
            /// <summary>
            /// The time stamp of the newest route trace entry already logged; only later entries
            /// are written.
            /// </summary>
            public float TraceUpTo;
            public string Name;
            /// <summary>
            /// The joined state string from the last sample; it starts empty, so the first sample
            /// always writes a full line.
            /// </summary>
            public string Key = "";
            /// <summary>
            /// Set to false once the companion drops out of a sample, so its leaving and its return
            /// are each logged only once.
            /// </summary>
            public bool Loaded = true;
        }

        /// <summary>
        /// Creates the host object once and keeps it across scene loads, so sampling and drawing
        /// continue after a world change.
        /// </summary>
        private static void Ensure()
        {
            if (s_inst != null) return;
            var go = new GameObject("FEF_CompanionWatch");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefCompanionWatch>();
        }

        // One line to the log, set aside as the old log once it passes 5 MB.
        private static void Write(string line)
        {
            // Any IO failure becomes a warning through Jotunn's logger; the line is lost and the
            // watch carries on.
            try
            {
                var path = LogPath;
                var fi = new System.IO.FileInfo(path);
                // 5 × 1024 × 1024 = 5,242,880 bytes; the rollover replaces any earlier old log, so
                // at most two files exist.
                if (fi.Exists && fi.Length > 5L * 1024 * 1024)
                {
                    var old = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-companion-watch.old.log");
                    if (System.IO.File.Exists(old)) System.IO.File.Delete(old);
                    System.IO.File.Move(path, old);
                }
                // Each line is stamped with the local clock to tenths of a second, followed by two
                // spaces and the text.
                System.IO.File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.f") + "  " + line + Environment.NewLine);
                Lines++;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Companion watch: " + e.Message); }
        }

        /// <summary>
        /// One decimal place, so 3.14159 gives "3.1".
        /// </summary>
        private static string F(float v) { return v.ToString("0.0"); }

        // Route maps, all appended to one file.
        public static string MapPath =>
            Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-companion-map.txt");
        /// <summary>
        /// For each companion key, the Time.time before which an unrequested map is skipped.
        /// </summary>
        private static readonly Dictionary<string, float> s_mapAt = new Dictionary<string, float>();

        // One companion's route as a map of its level: written to the map file, and a line to the
        // watch log if the watch is on. 'asked' is a request from chat, not a new failure: it's
        // written even with the watch off, and not throttled.
        public static void Map(FefHireling h, FefNavPlanner p, bool asked)
        {
            if (h == null) return;
            // A requested map skips all three filters below: the watch being on, the watched name
            // and the throttle.
            if (!asked)
            {
                if (!On) return;
                if (Only != null && !h.Name.Equals(Only, StringComparison.OrdinalIgnoreCase)) return;
                // A jammed companion retries often: one map every 45 seconds is enough.
                var key = h.Name + "#" + h.GetInstanceID();
                // Example: a map written at t = 100 stores 145, so retries before then write
                // nothing.
                if (s_mapAt.TryGetValue(key, out var at) && Time.time < at)
                    return;
                s_mapAt[key] = Time.time + 45f;
            }
            try
            {
                var worker = h.Worker;
                // The header carries the worker's status and task kind when there is a worker,
                // plus a marker when the map was requested.
                var head = (worker != null ? worker.Status + " [" + worker.TaskKind + "]" : "") + (asked ? " (fef companion map)" : "");
                var body = p.Map(20);
                var path = MapPath;
                var fi = new System.IO.FileInfo(path);
                // The same 5 MB rollover as Write, to the map's own old file.
                if (fi.Exists && fi.Length > 5L * 1024 * 1024)
                {
                    var old = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-companion-map.old.txt");
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                System.IO.File.AppendAllText(path, "=== " + DateTime.Now.ToString("HH:mm:ss.f") + "  " + h.Name + ": " + head
                    + Environment.NewLine + body + Environment.NewLine);
                Maps++;
                // The pointer line goes to the watch log only while the watch is on, whether or
                // not the map was requested.
                if (On) Write(h.Name + ":     route: (a map of " + (asked ? "a search to its target" : "that search") + " is in " + path + ")");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Companion watch map: " + e.Message); }
        }

        // 'off', 'all', or the name of the one companion to watch. Nothing named: all of them.
        public static string Toggle(string arg)
        {
            // A null argument counts as empty, which watches all companions.
            arg = (arg ?? "").Trim();
            if (arg.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                if (!On) return "fef: the companion watch is already off.";
                // The closing marker is written before On drops, and the overlay is emptied along
                // with it.
                Write("=== watch off ===");
                On = false;
                s_overlay.Clear();
                return "fef: companion watch off. The log is in " + LogPath;
            }
            var me = Player.m_localPlayer;
            if (me == null) return "fef: no character loaded.";
            // Any argument other than "all" must match one of the player's companions through
            // FefHire.FindMine; Only keeps the name as that companion reports it, and later checks
            // against it ignore case.
            if (arg.Length > 0 && !arg.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                var h = FefHire.FindMine(me, arg);
                if (h == null) return "fef: no companion of yours called " + arg + " is nearby.";
                Only = h.Name;
            }
            else Only = null;
            // Turning the watch on while it is already on restarts it: s_seen is cleared, so every
            // companion is logged "in view" again, and s_nextAt = 0 samples on the next frame.
            On = true;
            s_seen.Clear();
            s_nextAt = 0;
            Ensure();
            Write("=== watch on: " + (Only ?? "all your companions") + " (" + me.GetPlayerName() + ", " + DateTime.Now.ToString("yyyy-MM-dd") + ") ===");
            return "fef: watching " + (Only ?? "all your companions") + " - an overlay on the right, and every change written to "
                + LogPath + ". fef companion watch off to stop.";
        }

        // One companion's route as a map of its level, right now: its search to wherever it's
        // aiming (its current task, otherwise where you are), run again and written out.
        public static string MapNow(string arg)
        {
            var me = Player.m_localPlayer;
            if (me == null) return "fef: no character loaded.";
            arg = (arg ?? "").Trim();
            // An empty argument, "all" or a name matched without regard to case selects
            // companions; entries with a null Hum are left out.
            var mine = FefHire.Mine(me).Where(x => x != null && x.Hum != null
                && (arg.Length == 0 || arg.Equals("all", StringComparison.OrdinalIgnoreCase) || x.Name.Equals(arg, StringComparison.OrdinalIgnoreCase))).ToList();
            if (mine.Count == 0)
                return arg.Length > 0 ? "fef: no companion of yours called " + arg + " is nearby." : "fef: none of your companions is nearby.";
            var msg = new StringBuilder();
            foreach (var h in mine)
            {
                var worker = h.Worker;
                // The search aims at the worker's task position if it has one, otherwise at the
                // player's current position.
                var goal = worker != null && worker.TaskPos.HasValue ? worker.TaskPos.Value : me.transform.position;
                // ProbeMap runs a fresh search, and Map writes it with asked set, so it ignores
                // the watch state and the 45-second throttle.
                var p = FefCompanionNav.ProbeMap(h, goal);
                Map(h, p, true);
                // The distance is horizontal only, rounded to whole metres; the result reads
                // "found a way" or gives the planner's note.
                msg.Append("fef: " + h.Name + " -> " + (worker != null && worker.TaskPos.HasValue ? "its target" : "you") + " " + Utils.DistanceXZ(h.transform.position, goal).ToString("0") + " m: "
                    + (p.Found ? "found a way" : p.Note) + "\n");
            }
            msg.Append("fef: map(s) written to " + MapPath);
            return msg.ToString();
        }

        private void Update()
        {
            // Sampling runs at most every 0.5 seconds, whatever the frame rate.
            if (!On || Time.time < s_nextAt) return;
            // The next slot is booked before the player check, so frames without a player also
            // wait half a second between tries.
            s_nextAt = Time.time + 0.5f;
            var me = Player.m_localPlayer;
            if (me == null) return;
            // An exception in one sample is only logged; the next slot tries again.
            try { Sample(me); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Companion watch: " + e.Message); }
        }

        private static void Sample(Player me)
        {
            var now = Time.time;
            s_overlay.Clear();
            // Keys seen in this sample; they are compared with s_seen afterwards to find
            // companions that dropped out.
            var present = new HashSet<string>();
            // ToList copies FefHire.Mine first, so the loop runs over a snapshot.
            foreach (var h in FefHire.Mine(me).ToList())
            {
                // Companions with a null Hum, and every companion but the watched one when Only is
                // set, are skipped before they are marked present.
                if (h == null || h.Hum == null || (Only != null && !h.Name.Equals(Only, StringComparison.OrdinalIgnoreCase))) continue;
                // Two companions can have the same name, so they are keyed by instance id as well.
                var key = h.Name + "#" + h.GetInstanceID();
                present.Add(key);
                // A key never seen before logs "in view"; a key seen earlier but marked unloaded
                // logs its return.
                if (!s_seen.TryGetValue(key, out var st))
                {
                    // ChangedAt, StillAt and TraceUpTo all start at now, so trace entries from
                    // before the companion was first seen are not replayed.
                    st = new Seen { Name = h.Name, ChangedAt = now, StillAt = now, TraceUpTo = now };
                    s_seen[key] = st;
                    Write(h.Name + ": in view");
                }
                else if (!st.Loaded) { st.Loaded = true; Write(h.Name + ": back in the loaded area"); }

                var worker = h.Worker;
                var nav = h.Nav;
                var pos = h.transform.position;
                var job = h.Job;
                // The job name comes from the worker's current job when there is a worker,
                // otherwise from the hired job; no job gives "?".
                var jobName = job != null ? FefJobs.JobName(worker != null ? worker.Current : job.Job) : "?";
                // The state is checked in this order: downed, told to wait, a working worker's
                // status, and otherwise following.
                var what = h.Downed ? "DOWN"
                    : h.Waiting ? "told to wait"
                    : worker != null && worker.Working ? (string.IsNullOrEmpty(worker.Status) ? "(no status yet)" : worker.Status)
                    : "following you";
                // What Valheim's own fighting says - whatever it has locked on - for telling apart
                // "it really is attacking" from "it is attacked and doing nothing".
                var target = h.Ai != null ? h.Ai.m_targetCreature : null;
                // A locked target wraps the state, e.g. "fighting <name> (following you)".
                if (target != null) what = "fighting " + Localization.instance.Localize(target.m_name) + " (" + what + ")";
                var task = worker != null && worker.TaskKind.Length > 0 ? worker.TaskKind : "-";
                var goal = "-";
                if (worker != null)
                {
                    if (worker.TaskPos.HasValue)
                    {
                        var g = worker.TaskPos.Value;
                        // The horizontal distance and the signed height difference: a companion at
                        // y 10 with its target at y 12.4 gives "+2.4 m up", and a lower target
                        // shows a minus sign.
                        goal = F(Utils.DistanceXZ(pos, g)) + " m off, " + (g.y - pos.y).ToString("+0.0;-0.0") + " m up";
                    }
                }
                var move = nav.Mode + (nav.LastNote.Length > 0 ? " / " + nav.LastNote : "");
                var me_dist = Vector3.Distance(pos, me.transform.position);
                var chest = job != null && job.HasChest ? F(Utils.DistanceXZ(pos, job.ChestPos)) + " m" : "none";
                // Left empty without a worker, which drops the counts from both overlay and log;
                // the optional parts appear only when non-zero or set.
                var counts = worker == null ? "" : "picked " + worker.Picked + ", swings " + worker.Swings + ", put away " + worker.Deposited
                    + ", fed " + worker.Fed + ", out of reach " + worker.Unreachable
                    + (worker.Waiting ? ", WAITING" : "")
                    + (worker.HeldBack > 0 ? ", held back " + worker.HeldBack : "")
                    + (worker.Resumed > 0 ? ", resumed " + worker.Resumed : "")
                    + (worker.BuriedSeen > 0 ? ", buried passed over " + worker.BuriedSeen : "");

                // The overlay: one companion a short block.
                var stuckFor = st.ChangedAt < now - 15 ? "  (same for " + Mathf.RoundToInt(now - st.ChangedAt) + " s)" : "";
                // The "same for" note shows once the state has been unchanged for over 15 seconds:
                // changed at 100 and sampled at 118 gives "(same for 18 s)". The header has no
                // indent, so OnGUI draws it orange.
                s_overlay.Add(h.Name + "  -  " + jobName + stuckFor);
                s_overlay.Add("   " + what);
                s_overlay.Add("   task " + task + (goal != "-" ? ", target " + goal : ""));
                s_overlay.Add("   moving: " + move);
                s_overlay.Add("   you " + F(me_dist) + " m, chest " + chest);
                if (counts.Length > 0) s_overlay.Add("   " + counts);

                // The route: trace lines added since the last sample go to the log.
                for (var i = 0; i < nav.Trace.Count; i++)
                    if (nav.TraceAt[i] > st.TraceUpTo)
                        Write(h.Name + ":     route: " + nav.Trace[i]);
                // Trace and TraceAt are read as parallel lists, and only entries newer than
                // TraceUpTo are written; the mark then moves to the last entry's time and never
                // moves backwards, so no entry at or before it is written twice.
                if (nav.TraceAt.Count > 0) st.TraceUpTo = Mathf.Max(st.TraceUpTo, nav.TraceAt[nav.TraceAt.Count - 1]);

                // Position, distances and counts stay out of the comparison, so movement or
                // changing tallies alone write no line; the task position is rounded to whole
                // metres, so small shifts of the target don't count either.
                var key2 = jobName + "|" + what + "|" + task + "|" + ((worker != null && worker.TaskPos.HasValue) ? worker.TaskPos.Value.ToString("0") : "") + "|" + nav.Mode + "|" + (worker != null && worker.Waiting);
                var where = "at (" + F(pos.x) + ", " + F(pos.y) + ", " + F(pos.z) + "), you " + F(me_dist) + " m, chest " + chest;
                // A change writes a full line and restarts both clocks.
                if (key2 != st.Key)
                {
                    st.Key = key2;
                    st.ChangedAt = now;
                    st.StillAt = now;
                    Write(h.Name + ": [" + jobName + "] " + what + " | task " + task + (goal != "-" ? " -> " + goal : "") + " | " + move + " | " + where
                        + (counts.Length > 0 ? " | " + counts : ""));
                }
                else if (now - st.StillAt >= 15)
                {
                    // Unchanged since a change at 100 gives "still 15 s" at about 115, then "still
                    // 30 s" at about 130.
                    st.StillAt = now;
                    Write(h.Name + ": still " + Mathf.RoundToInt(now - st.ChangedAt) + " s: " + what + " | " + move + " | " + where
                        + (counts.Length > 0 ? " | " + counts : ""));
                }
            }
            // Each remembered companion still marked loaded but absent from this sample is marked
            // unloaded and logged once.
            foreach (var kv in s_seen)
                if (kv.Value.Loaded && !present.Contains(kv.Key)) { kv.Value.Loaded = false; Write(kv.Value.Name + ": out of the loaded area (too far from you - Valheim pauses it until someone is near)"); }
            // An empty sample still leaves one line, so OnGUI keeps drawing a panel that says why.
            if (s_overlay.Count == 0) s_overlay.Add(Only != null ? Only + " isn't in the loaded area" : "No companions of yours in the loaded area");
        }

        private void Awake()
        {
            useGUILayout = false;   // rebuilding the whole sheet's layout every frame is the slow way
        }

        /// <summary>
        /// Built on the first draw from FefImgui.Small at 15 pt, with no wrapping and no rich text,
        /// then reused; only its text colour changes from line to line.
        /// </summary>
        private static GUIStyle s_style;

        private void OnGUI()
        {
            // Draws only on Repaint events, only while the watch is on and only when there are
            // lines to show.
            if (!On || Event.current == null || Event.current.type != EventType.Repaint || s_overlay.Count == 0) return;
            FefImgui.Ensure();
            if (s_style == null) s_style = new GUIStyle(FefImgui.Small) { fontSize = 15, wordWrap = false, richText = false };
            // Begin returns state that End restores in the finally block, even if drawing throws.
            var prev = FefImgui.Begin();
            try
            {
                // The width is the smaller of 560 and 0.42 × FefImgui.W, and the panel sits 12 px
                // in from that edge and 220 down; the height is 20 plus 19 per line, so six lines
                // give 134.
                var width = Mathf.Min(560f, FefImgui.W * 0.42f);
                var lineH = 19f;
                var height = 20f + s_overlay.Count * lineH;
                var r = new Rect(FefImgui.W - width - 12f, 220f, width, height);
                // The backdrop is the white texture tinted black at 0.62 alpha; GUI.color is put
                // back afterwards so the labels aren't tinted.
                var keep = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.62f);
                GUI.DrawTexture(r, FefImgui.White);
                GUI.color = keep;
                for (var i = 0; i < s_overlay.Count; i++)
                {
                    s_style.normal.textColor = s_overlay[i].StartsWith("   ") ? FefImgui.Beige : FefImgui.Orange;
                    GUI.Label(new Rect(r.x + 10f, r.y + 10f + i * lineH, width - 20f, lineH), s_overlay[i], s_style);
                }
            }
            finally { FefImgui.End(prev); }
        }
    }
}
