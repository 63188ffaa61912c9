/*
 * Reads error, fatal and warning entries from the newest BepInEx disk log, or from an in-memory
 * listener when that log can't be read, and shows them in a Unity IMGUI window opened by a hotkey
 * or console command. Init must run first: it binds the settings, installs the listener and
 * creates the persistent instance that every static accessor reads. Opening the window queues
 * Reload on a thread-pool thread, which swaps in the parsed entries and sets a dirty flag. The
 * next OnGUI then calls Rebuild on the main thread to filter, dedupe, format and split the report,
 * which the user copies part by part, copies whole or saves to a file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // A real window: the newest log, every error, duplicates removed, pasteable parts so a
    // report never has to be a file.
    public class FefLogViewer : MonoBehaviour
    {
        public static ConfigEntry<KeyboardShortcut> Key;
        /// <summary>
        /// Upper bound on characters per copied part, including the part header and code fence that
        /// SplitForDiscord wraps around each chunk.
        /// </summary>
        private static ConfigEntry<int> s_partSize;

        public static void Init(ConfigFile cfg)
        {
            Key = FefHotkeys.Bind(cfg, "ErrorLog", new KeyboardShortcut(KeyCode.F7),
                "Opens the error log window: every error in this session's log, duplicates removed, split into Discord-sized parts to copy and paste.",
                "Support.ErrorLogKey");
            s_partSize = cfg.Bind("9 Debug", "ErrorLogPartSize", 1900,
                new ConfigDescription("Maximum characters per copied part (Discord's limit without Nitro is 2000).",
                    new AcceptableValueRange<int>(500, 3900)));
            // Installing the listener here means errors are captured from this point on, so the
            // in-memory fallback only holds what was logged after Init ran.
            MemoryLog.Install();
            // The viewer lives on its own GameObject marked DontDestroyOnLoad, so scene changes
            // don't destroy the window or its loaded report.
            var go = new GameObject("FefLogViewer");
            DontDestroyOnLoad(go);
            s_instance = go.AddComponent<FefLogViewer>();
        }

        /// <summary>
        /// These static accessors return closed, not loading, zero parts and an empty string when
        /// Init has not created an instance yet.
        /// </summary>
        public static bool IsOpen => s_instance != null && s_instance._open;
        public static void Toggle()
        {
            if (s_instance != null)
                s_instance.SetOpen(!s_instance._open);
        }
        public static bool Loading => s_instance != null && s_instance._loading;
        public static int PartCount => s_instance?._parts?.Count ?? 0;
        public static string FirstPart => s_instance != null && s_instance._parts is { Count: > 0 } ? s_instance._parts[0] : "";

        private static FefLogViewer s_instance;

        /// <summary>
        /// Runs every frame: the main key must go down this frame and every configured modifier
        /// must be held, otherwise nothing happens.
        /// </summary>
        private void Update()
        {
            if (Key == null) return;
            var k = Key.Value;
            if (k.MainKey == KeyCode.None || !FefKeys.Down(k.MainKey)) return;
            foreach (var m in k.Modifiers)
                if (!FefKeys.Held(m)) return;
            // Typing chat must not trip it (and never while the viewer owns the keyboard),
            // but Esc and the rebound key always close it.
            if (!_open && Typing()) return;
            SetOpen(!_open);
        }

        /// <summary>
        /// Any exception from the console, chat or text-input checks counts as not typing, so the
        /// hotkey still works when those objects aren't ready.
        /// </summary>
        private static bool Typing()
        {
            try
            {
                if (global::Console.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (TextInput.IsVisible()) return true;
            }
            catch { }
            return false;
        }

        private bool _open;
        /// <summary>
        /// Setting the same state again is a no-op, so BlockInput is never called twice in a row
        /// with the same value. Each opening starts at part 1 with the scroll reset and rereads the
        /// log, so the report reflects errors logged since it was last closed.
        /// </summary>
        private void SetOpen(bool open)
        {
            if (open == _open) return;
            _open = open;
            try { GUIManager.BlockInput(open); } catch { }
            if (open)
            {
                _part = 0;
                _scroll = Vector2.zero;
                Reload();
            }
        }

        private bool _warnings;
        private bool _modOnly;
        private bool _fullStacks;

        /// <summary>
        /// Volatile because the worker thread clears it and OnGUI reads it on the main thread to
        /// decide when the new entries may be used.
        /// </summary>
        private volatile bool _loading;
        private List<LogEntry> _entries;
        private int _shownUnique;
        private int _shownTotal;
        /// <summary>
        /// The early return keeps a second Refresh or reopen from queueing another read while one
        /// is still running.
        /// </summary>
        private void Reload()
        {
            if (_loading) return;
            _loading = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<LogEntry> entries;
                string source;
                // The disk log is tried first; a null result (no LogOutput file) or any exception
                // falls through to the in-memory capture, with the reason kept in the source text,
                // e.g. "in-game capture - no LogOutput.log".
                try { entries = LogParser.ReadDiskLog(out source); }
                catch (Exception e) { entries = null; source = "log file unreadable (" + e.GetType().Name + ")"; }
                if (entries == null)
                {
                    entries = MemoryLog.Snapshot();
                    source = "in-game capture" + (string.IsNullOrEmpty(source) ? "" : " - " + source);
                }
                // Entries and source are stored before _loading is cleared, and _dirty tells OnGUI
                // to rebuild the report from them on the main thread.
                _entries = entries;
                _source = source;
                _dirty = true;
                _loading = false;
            });
        }

        /// <summary>
        /// Turns the loaded entries into the report: keep errors and fatals (plus warnings if
        /// ticked), optionally only this mod's entries, dedupe, then build one text block per
        /// unique entry after a summary header.
        /// </summary>
        private void Rebuild()
        {
            _dirty = false;
            IEnumerable<LogEntry> all = _entries ?? new List<LogEntry>();
            var kept = all.Where(e => e.Level == LogLevel.Error || e.Level == LogLevel.Fatal || (_warnings && e.Level == LogLevel.Warning));
            if (_modOnly) kept = kept.Where(e => e.IsOurs);
            var list = kept.ToList();
            var unique = LogParser.Dedupe(list);
            _shownUnique = unique.Count;
            // Total counts every occurrence, e.g. two unique errors seen 3 and 1 times give "2
            // unique, 4 total".
            _shownTotal = unique.Sum(u => u.Count);

            string header;
            // If the reporter's header throws, a fixed fallback header naming the exception type
            // is used so the report still builds.
            try { header = FairyErrorReporter.Header(); } catch (Exception e) { header = "Fifth Edition Fantasy 1.8.0 (header failed: " + e.GetType().Name + ")"; }
            header = header.TrimEnd() + "\n" + (_warnings ? "Errors + warnings" : "Errors") + (_modOnly ? " from this mod" : " from all mods")
                   + ": " + _shownUnique + " unique, " + _shownTotal + " total";

            // Each entry shows up to 6 stack lines, or 40 when Full stack traces is ticked.
            int stack = _fullStacks ? 40 : 6;
            var blocks = new List<string> { header };
            foreach (var u in unique)
                blocks.Add(u.Format(stack));
            if (unique.Count == 0)
                blocks.Add("(no " + (_warnings ? "errors or warnings" : "errors") + " found)");

            // The whole report is the same blocks joined by blank lines without part headers or
            // fences, used by Copy all and Save file.
            _full = string.Join("\n\n", blocks.Select(LogParser.Clean));
            _parts = LogParser.SplitForDiscord(blocks, s_partSize?.Value ?? 1900);
            // A rebuild can yield fewer parts than before, so an out-of-range current part goes
            // back to the first.
            if (_part >= _parts.Count) _part = 0;
        }

        /// <summary>
        /// Copies the current part and moves on to the next one, so pressing the button repeatedly
        /// walks through the report; at the last part it stays put and says it is done.
        /// </summary>
        private void CopyPart()
        {
            if (_parts.Count == 0) return;
            GUIUtility.systemCopyBuffer = _parts[_part];
            int at = _part + 1;
            if (_part < _parts.Count - 1)
            {
                _part++;
                _scroll = Vector2.zero;
                Say("Part " + at + " of " + _parts.Count + " copied - paste it into Discord, then press Copy part again for part " + (at + 1) + ".");
            }
            else
                Say(_parts.Count == 1 ? "Copied - paste it into Discord." : "Last part (" + at + " of " + _parts.Count + ") copied. All done!");
        }

        private void CopyAll()
        {
            GUIUtility.systemCopyBuffer = _full;
            Say("Whole report copied (" + _full.Length + " characters). Discord will offer to send it as a file.");
        }

        /// <summary>
        /// Writes the whole report into the BepInEx root folder, overwriting any earlier report; a
        /// failure is shown in the status line instead of thrown.
        /// </summary>
        private void SaveFile()
        {
            try
            {
                string path = System.IO.Path.Combine(Paths.BepInExRootPath, "FEF-ErrorReport.txt");
                System.IO.File.WriteAllText(path, _full);
                Say("Saved to " + path);
            }
            catch (Exception e) { Say("Couldn't save: " + e.Message); }
        }

        /// <summary>
        /// Status messages stay visible for 12 seconds of real time, measured independently of game
        /// time scaling.
        /// </summary>
        private void Say(string s)
        {
            _status = s;
            _statusUntil = Time.realtimeSinceStartup + 12f;
        }

        private string _status = "";
        private string _source = "";
        private float _statusUntil;
        private bool _dirty = true;
        private Vector2 _scroll;
        private int _part;

        private void OnGUI()
        {
            if (!_open) return;
            // The report is rebuilt here, not in the worker, because it reads the toggle fields
            // and the configured part size on the main thread.
            if (!_loading && _dirty && _entries != null) Rebuild();

            // Scale + backdrop.
            FefImguiSkin.Use();
            GUI.depth = -1000;
            // Push swaps in a scaled GUI matrix; restoring it in finally keeps the scaling from
            // leaking into other IMGUI drawing even if Draw throws.
            var gui = FairyGuiScale.Push(out float sw, out float sh);
            try { Draw(sw, sh); }
            finally { GUI.matrix = gui; }
        }

        private void Draw(float sw, float sh)
        {
            var ev = Event.current;
            // Esc is consumed so other IMGUI handlers in the same frame don't also react to it.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { ev.Use(); SetOpen(false); return; }

            // The window is at most 1100 by 780 and keeps a 20-unit margin on each side of smaller
            // screens, e.g. a 1000-wide screen gives a 960-wide window.
            float w = Mathf.Min(1100, sw - 40), h = Mathf.Min(780, sh - 40);
            var r = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            FairyGuiScale.Backdrop(r);
            GUI.Box(r, GUIContent.none);
            GUILayout.BeginArea(new Rect(r.x + 18, r.y + 14, r.width - 36, r.height - 28));

            var title = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = FefImgui.Orange;
            GUILayout.Label(FefLoc.L("Error Log"), title, GUILayout.Height(36));

            var sub = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
            sub.normal.textColor = FefImgui.Dim;
            var keyHint = FairyKeybinds.Describe(Key);
            GUILayout.Label(FefLoc.L(_loading ? "Reading the log..." : ((_shownUnique + " unique " + (_warnings ? "errors and warnings" : "errors") + " (" + _shownTotal + " total). Source: " + _source + ". Share with Copy part (one Discord message at a time) or Copy all. " + keyHint + " or Esc closes."))), sub);

            GUILayout.BeginHorizontal();
            var bug = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow, alignment = TextAnchor.MiddleLeft };
            bug.normal.textColor = FefImgui.Orange;
            GUILayout.Label(FefLoc.L("Report bugs: chat.example/fef-support  (use /bug)"), bug, GUILayout.Height(32), GUILayout.MinWidth(460));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(FefLoc.L("Open Discord"), GUILayout.Width(160), GUILayout.Height(32)))
            {
                Application.OpenURL("https://chat.example/fef-support");
                Say("Opening chat.example/fef-support in your browser.");
            }
            if (GUILayout.Button(FefLoc.L("Copy link"), GUILayout.Width(130), GUILayout.Height(32)))
            {
                GUIUtility.systemCopyBuffer = "https://chat.example/fef-support";
                Say("Discord link copied: https://chat.example/fef-support");
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            bool w0 = GUILayout.Toggle(_warnings, FefLoc.L(" Include warnings"), GUILayout.Width(220));
            bool m0 = GUILayout.Toggle(_modOnly, FefLoc.L(" Only Fifth Edition Fantasy"), GUILayout.Width(290));
            bool f0 = GUILayout.Toggle(_fullStacks, FefLoc.L(" Full stack traces"), GUILayout.Width(220));
            // Any toggle change marks the report dirty and returns to part 1; the rebuild happens
            // on the next OnGUI pass, using the already loaded entries without rereading the log.
            if (w0 != _warnings || m0 != _modOnly || f0 != _fullStacks)
            {
                _warnings = w0; _modOnly = m0; _fullStacks = f0;
                _dirty = true;
                _part = 0;
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(FefLoc.L("Refresh"), GUILayout.Width(120), GUILayout.Height(32))) Reload();
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            // The previous and next buttons are disabled at the ends, which keeps _part inside the
            // range of _parts.
            GUI.enabled = _parts.Count > 1 && _part > 0;
            if (GUILayout.Button("<", GUILayout.Width(46), GUILayout.Height(32))) { _part--; _scroll = Vector2.zero; }
            GUI.enabled = true;
            var part = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            part.normal.textColor = FefImgui.Beige;
            GUILayout.Label(FefLoc.L((_parts.Count == 0 ? "-" : ("Part " + (_part + 1) + " of " + _parts.Count + (_parts.Count > 0 ? "  (" + _parts[_part].Length + " characters)" : ""))))
                 , part, GUILayout.Width(330), GUILayout.Height(32));
            GUI.enabled = _parts.Count > 1 && _part < _parts.Count - 1;
            if (GUILayout.Button(">", GUILayout.Width(46), GUILayout.Height(32))) { _part++; _scroll = Vector2.zero; }
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            var area = new GUIStyle(GUI.skin.textArea) { fontSize = 14, wordWrap = true };
            area.normal.textColor = FefImgui.Beige;
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            GUILayout.TextArea(_parts.Count > 0 ? _parts[_part] : "", area, GUILayout.ExpandHeight(true));
            GUILayout.EndScrollView();

            var status = new GUIStyle(sub) { fontSize = 16 };
            status.normal.textColor = FefImgui.Good;
            GUILayout.Label(FefLoc.L(Time.realtimeSinceStartup < _statusUntil ? _status : " "), status, GUILayout.Height(24));

            GUILayout.BeginHorizontal();
            // The copy and save buttons stay disabled while a reload runs and while there are no
            // parts; Close stays enabled.
            GUI.enabled = !_loading && _parts.Count > 0;
            if (GUILayout.Button(FefLoc.L(_parts.Count > 1 ? "Copy part " + (_part + 1) + "/" + _parts.Count : "Copy"), GUILayout.Height(42))) CopyPart();
            if (GUILayout.Button(FefLoc.L("Copy all"), GUILayout.Height(42))) CopyAll();
            if (GUILayout.Button(FefLoc.L("Save file"), GUILayout.Height(42))) SaveFile();
            GUI.enabled = true;
            if (GUILayout.Button(FefLoc.L("Close"), GUILayout.Height(42))) SetOpen(false);
            GUILayout.EndHorizontal();

            GUILayout.EndArea();
        }

        private string _full = "";
        private List<string> _parts = new List<string>();

        /// <summary>
        /// Level is a flags enum, so the most severe bit wins: Fatal before Error before Warning,
        /// otherwise the enum's own name.
        /// </summary>
        private static string LevelName(LogLevel l) => (l & LogLevel.Fatal) != 0 ? "Fatal" : (l & LogLevel.Error) != 0 ? "Error" : (l & LogLevel.Warning) != 0 ? "Warning" : l.ToString();

        /// <summary>
        /// Strings longer than n are cut to n characters with "..." appended, so the result can be
        /// n + 3 long.
        /// </summary>
        private static string Trunc(string s, int n) => s.Length <= n ? s : s.Substring(0, n) + "...";

        /// <summary>
        /// One log entry: the header line plus every continuation (stack-trace) line. BepInEx
        /// splits multi-line events into one line each, so these must be stitched back together
        /// or the dedupe below never sees a trace.
        /// </summary>
        public class LogEntry
        {
            public LogLevel Level;
            /// <summary>
            /// True when the source, the message or any continuation line mentions the mod; the
            /// continuation check finds entries whose stack trace passes through the mod's
            /// namespace even when another source logged them.
            /// </summary>
            public bool IsOurs
            {
                get
                {
                    if (Source.IndexOf("Fifth", StringComparison.OrdinalIgnoreCase) >= 0 || Source.IndexOf("FairyRace", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    if (Message.Contains("FairyRace") || Message.Contains("Fifth Edition"))
                        return true;
                    foreach (var line in Extra)
                        if (line.Contains("FairyRace.") || line.Contains("FifthEdition"))
                            return true;
                    return false;
                }
            }
            public string Source = "";
            public string Message = "";
            public List<string> Extra = new List<string>();
        }

        /// <summary>
        /// One representative entry plus how many entries shared its dedupe key.
        /// </summary>
        public class UniqueEntry
        {
            public LogEntry First;
            public int Count;
            /// <summary>
            /// Builds "[Level: Source] message (xN)" followed by indented stack lines, skipping
            /// blank and "Stack trace:" lines. With stackLines 6 and 10 non-blank continuation
            /// lines, six are printed and the seventh turns into "...(4 more lines)".
            /// </summary>
            public string Format(int stackLines)
            {
                var sb = new StringBuilder();
                sb.Append('[').Append(LevelName(First.Level)).Append(": ").Append(First.Source.Trim()).Append("] ");
                sb.Append(Trunc(First.Message, 400));
                if (Count > 1) sb.Append("  (x").Append(Count).Append(')');
                int n = 0;
                foreach (var line in First.Extra)
                {
                    var t = line.TrimEnd();
                    if (t.Length == 0 || t == "Stack trace:") continue;
                    if (n++ >= stackLines) { sb.Append("\n  ...(" + (First.Extra.Count - stackLines) + " more lines)"); break; }
                    sb.Append("\n  ").Append(Trunc(t.Trim(), 220));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads the newest disk log (LogOutput*.log). Returns null when there is none, so the
        /// caller falls back to what this session captured itself.
        /// </summary>
        public static class LogParser
        {
            /// <summary>
            /// Picks the LogOutput*.log file in the BepInEx root with the latest write time,
            /// because several may exist.
            /// </summary>
            public static List<LogEntry> ReadDiskLog(out string source)
            {
                source = "";
                var file = new System.IO.DirectoryInfo(Paths.BepInExRootPath)
                    .GetFiles("LogOutput*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (file == null) { source = "no LogOutput.log"; return null; }
                source = file.Name;
                var list = new List<LogEntry>();
                LogEntry current = null;
                // Sharing read, write and delete lets the file be read while BepInEx still has it
                // open for writing.
                using (var fs = new System.IO.FileStream(file.FullName, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                using (var sr = new System.IO.StreamReader(fs, Encoding.UTF8, true))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // A line matching the header pattern starts a new entry; any other line is
                        // a continuation of the current one, capped at 200 lines per entry.
                        var m = Head.Match(line);
                        if (m.Success)
                        {
                            // Cleared on every header so continuation lines after a Message, Info
                            // or Debug header are dropped instead of being added to the previous
                            // warning or error.
                            current = null;
                            var level = Parse(m.Groups[1].Value);
                            if (level == LogLevel.Error || level == LogLevel.Fatal || level == LogLevel.Warning)
                                list.Add(current = new LogEntry { Level = level, Source = m.Groups[2].Value.Trim(), Message = m.Groups[3].Value.Trim() });
                        }
                        else if (current != null && current.Extra.Count < 200)
                            current.Extra.Add(line);
                    }
                }
                foreach (var e in list) Normalize(e);
                return list;
            }

            /// <summary>
            /// Message, Info, Debug and anything unknown all map to Info, which the caller then
            /// ignores.
            /// </summary>
            private static LogLevel Parse(string s)
            {
                switch (s)
                {
                    case "Fatal": return LogLevel.Fatal;
                    case "Error": return LogLevel.Error;
                    case "Warning": return LogLevel.Warning;
                    default: return LogLevel.Info;
                }
            }

            /// <summary>
            /// An empty message is replaced by the first continuation line until a non-empty one is
            /// found, then trailing blank continuation lines are removed.
            /// </summary>
            public static void Normalize(LogEntry e)
            {
                while (e.Message.Length == 0 && e.Extra.Count > 0)
                {
                    e.Message = e.Extra[0].Trim();
                    e.Extra.RemoveAt(0);
                }
                while (e.Extra.Count > 0 && e.Extra[e.Extra.Count - 1].Trim().Length == 0)
                    e.Extra.RemoveAt(e.Extra.Count - 1);
            }

            /// <summary>
            /// Groups entries by level, source, message and first meaningful stack line, keeping
            /// first-seen order and the first entry of each group.
            /// </summary>
            public static List<UniqueEntry> Dedupe(List<LogEntry> list)
            {
                var map = new Dictionary<string, UniqueEntry>();
                var order = new List<UniqueEntry>();
                foreach (var e in list)
                {
                    var firstLine = e.Extra.Count > 0 ? (e.Extra.FirstOrDefault(x => x.Trim().Length > 0 && x.Trim() != "Stack trace:") ?? "") : "";
                    // Hex and decimal numbers become "#", so "Failed at 0x1F3 id 42" and "Failed
                    // at 0x2A0 id 7" share one key and count as duplicates.
                    string key = LevelName(e.Level) + "|" + e.Source + "|" + Digits.Replace(e.Message, "#") + "|" + (e.Extra.Count > 0 ? Digits.Replace(firstLine, "#") : "");
                    if (map.TryGetValue(key, out var u)) { u.Count++; continue; }
                    u = new UniqueEntry { First = e, Count = 1 };
                    map[key] = u;
                    order.Add(u);
                }
                return order;
            }

            /// <summary>
            /// Groups are the level, the source up to the first closing bracket, and the rest of
            /// the line as the message.
            /// </summary>
            private static readonly Regex Head = new Regex(@"^\[(Fatal|Error|Warning|Message|Info|Debug)\s*:\s*(.*?)\]\s?(.*)$", RegexOptions.Compiled);
            private static readonly Regex Digits = new Regex(@"0x[0-9a-fA-F]+|\d+", RegexOptions.Compiled);

            /// <summary>
            /// Triple backticks are swapped for quotes so log text cannot end the code block each
            /// part is wrapped in.
            /// </summary>
            public static string Clean(string s) => (s ?? "").Replace("\r", "").Replace("```", "'''");

            /// <summary>
            /// Cuts the running report into pieces Discord accepts. Blocks are whole errors, so a
            /// piece never ends halfway through one unless the block alone is too long.
            /// </summary>
            public static List<string> SplitForDiscord(List<string> blocks, int limit)
            {
                // Leaves room for the bold part header and the code fence added at the end, e.g. a
                // limit of 1900 gives a 1852-character body.
                int body = Mathf.Max(200, limit - 48);
                var chunks = new List<string>();
                var cur = new StringBuilder();

                // Flush is skipped on an empty builder, so no empty chunk is ever emitted.
                void Flush() { if (cur.Length > 0) { chunks.Add(cur.ToString()); cur.Length = 0; } }

                // Starts a new chunk when adding the separator and piece would pass the body size;
                // a piece bigger than the body can only arrive as the first piece of a chunk.
                void Add(string piece, string sep)
                {
                    if (cur.Length > 0 && cur.Length + sep.Length + piece.Length > body) Flush();
                    if (cur.Length > 0) cur.Append(sep);
                    cur.Append(piece);
                }

                foreach (var raw in blocks)
                {
                    var block = Clean(raw);
                    // A block that fits goes in whole with a blank-line separator; otherwise its
                    // lines are added one by one, the first after a blank line and the rest after
                    // single newlines.
                    if (block.Length <= body) { Add(block, "\n\n"); continue; }
                    // A block with more lines than fit (a long stack trace) is cut at line
                    // boundaries, so nothing is silently dropped.
                    bool first = true;
                    foreach (var raw2 in block.Split('\n'))
                    {
                        var line = raw2;
                        // A single line longer than the body is cut into body-sized slices, e.g. a
                        // 4000-character line with body 1852 becomes 1852, 1852 and 296
                        // characters.
                        while (line.Length > body)
                        {
                            Add(line.Substring(0, body), first ? "\n\n" : "\n"); first = false;
                            line = line.Substring(body);
                        }
                        Add(line, first ? "\n\n" : "\n"); first = false;
                    }
                }
                Flush();
                // Even an empty report yields one part, so the window and copy buttons always have
                // something to show.
                if (chunks.Count == 0) chunks.Add("(empty)");

                // Each part is one Discord message: a small header naming the part, then the
                // body inside a code block so the trace keeps its layout on every platform.
                var parts = new List<string>();
                // Numbering uses the final chunk count, e.g. "log 2/3", so every header knows the
                // total.
                for (int i = 0; i < chunks.Count; i++)
                    parts.Add("**Fifth Edition Fantasy log " + (i + 1) + "/" + chunks.Count + "**\n```\n" + chunks[i] + "\n```");
                return parts;
            }
        }

        // A second log: BepInEx's own writer can be held open by another process on locked-down
        // accounts, so every error is also kept here for the life of the session.
        private class MemoryLog : ILogListener
        {
            /// <summary>
            /// Shared by the listener and Snapshot across threads, so every access goes through a
            /// lock on the list itself.
            /// </summary>
            private static readonly List<LogEntry> s_list = new List<LogEntry>();

            /// <summary>
            /// The flag keeps repeated Init calls from registering more than one listener and
            /// recording each event more than once.
            /// </summary>
            public static void Install()
            {
                if (s_installed) return;
                s_installed = true;
                global::BepInEx.Logging.Logger.Listeners.Add(new MemoryLog());
            }
            private static bool s_installed;

            /// <summary>
            /// Returns a copy so the worker thread can work on it while new events keep arriving.
            /// </summary>
            public static List<LogEntry> Snapshot()
            {
                lock (s_list) return new List<LogEntry>(s_list);
            }

            /// <summary>
            /// Keeps only fatal, error and warning events; the first line of the event text becomes
            /// the message and up to 199 following lines are stored as continuation lines.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs ev)
            {
                if ((ev.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) == 0) return;
                var lines = (ev.Data?.ToString() ?? "").Replace("\r", "").Split('\n');
                var e = new LogEntry { Level = (ev.Level & LogLevel.Fatal) != 0 ? LogLevel.Fatal : (ev.Level & LogLevel.Error) != 0 ? LogLevel.Error : LogLevel.Warning, Source = ev.Source?.SourceName ?? "", Message = lines[0].Trim() };
                for (int i = 1; i < lines.Length && i < 200; i++) e.Extra.Add(lines[i]);
                LogParser.Normalize(e);
                lock (s_list)
                {
                    s_list.Add(e);
                    // Past 5000 entries the oldest 1000 are dropped, leaving 4001, so memory stays
                    // bounded over a long session.
                    if (s_list.Count > 5000) s_list.RemoveRange(0, 1000);
                }
            }

            public void Dispose() { }
        }
    }

    /// <summary>
    /// Console command that opens or closes the same window as the hotkey, doing nothing before
    /// Init has created the viewer.
    /// </summary>
    public class FefLogCommand : ConsoleCommand
    {
        public override string Name => "feflog";
        public override string Help => "Fifth Edition Fantasy: open the error log window (same as the Error log key, F7 by default).";
        public override void Run(string[] args) => FefLogViewer.Toggle();
    }
}
