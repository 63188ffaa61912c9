using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    /// <summary>
    /// Game slots for testing: Local copies of the ClaudeTest world + character, named
    /// ClaudeTest1..N, one for each copy of the whole install (SlotRoot\slotN).
    /// </summary>
    public static class FefSlots
    {
        /// <summary>
        /// Slot n's world is named BaseName followed by n and its character uses the lowercase form
        /// of that name; the source world and character are also looked up under this name.
        /// </summary>
        public const string BaseName = "ClaudeTest";
        /// <summary>
        /// Default text that FindSourceWorld matches against backup file or chunk-folder names when
        /// no source word is given.
        /// </summary>
        public const string DefaultSource = "ClaudeTest_backup_auto-20261013-174845";
        /// <summary>
        /// Number of slots cloned when no number is given; CloneCommand raises a zero or negative
        /// count to 1.
        /// </summary>
        public const int DefaultCount = 5;
        // fef slots clone [source] [count] [--only N] [--force]
        //   source - a backup whose file or chunk-folder name contains the text (default: the one above);
        //            "live" = the world as it is now.
        //   count  - how many (default 5). --only N - that one slot.
        //   --force replaces what's already there.
        // Writes fef-autostart.txt in each slot so the copy starts into its own save.

        static Shader s_standIn;

        /// <summary>Where the test install lives (env FEF_SLOT_ROOT overrides). No slash on the end.</summary>
        public static string SlotRoot
        {
            get
            {
                // Any exception from the environment or the BepInEx path lookup falls through to
                // the fixed fallback folder.
                try
                {
                    var env = Environment.GetEnvironmentVariable("FEF_SLOT_ROOT");
                    if (!string.IsNullOrEmpty(env)) return env;

                    var bep = BepInEx.Paths.GameRootPath;
                    // When the game runs from a folder whose name starts with slot, the parent
                    // folder is the slot root; e.g. a game root ending in \Slots\slot3\ trims to
                    // slot3 and yields the \Slots folder. Only the prefix is checked here, unlike
                    // InSlot's slot-plus-digits rule.
                    if (Path.GetFileName(bep.TrimEnd('\\', '/')).StartsWith("slot", StringComparison.OrdinalIgnoreCase))
                        return Path.GetDirectoryName(bep.TrimEnd('\\', '/'));
                }
                catch { }
                // Used when neither the variable nor a slot folder gives the root.
                return @"F:\ValheimSlots";
            }
        }

        public static void Commands()
        {
            // Registers "slots clone" with three optional text arguments; the handler assigned to
            // Local gets the argument array and prints CloneCommand's report through FefAdmin.Out.
            FefAdmin.With(
                FefAdmin.Add("slots clone", "Game slots (testing): make the Local worlds and characters " + BaseName +
                    "1..count from a ClaudeTest backup (default " + DefaultSource +
                    ", or live) and point each slot at its own. fef slots clone [source] [count] [--only N] [--force]", true),
                FefArg.Text, "source", false, FefArg.Text, "count", false, FefArg.Text, "--only N / --force", false
            ).Local = s => FefAdmin.Out(CloneCommand(s));
        }

        // ---- clone -------------------------------------------------------

        public static string CloneCommand(string[] args)
        {
            var source = DefaultSource;
            var count = DefaultCount;
            var only = 0;           // 0 = all
            var force = false;
            var words = new List<string>();

            // Switches are taken first, so they can appear anywhere. --only consumes the next
            // argument; if that isn't a number, TryParse leaves only at 0 and every slot is
            // cloned. A trailing --only with nothing after it is kept as a plain word.
            for (int i = 0; i < args.Length; i++)
            {
                var t = args[i];
                if (t.Equals("--force", StringComparison.OrdinalIgnoreCase) || t.Equals("-force", StringComparison.OrdinalIgnoreCase))
                { force = true; continue; }
                if ((t.Equals("--only", StringComparison.OrdinalIgnoreCase) || t.Equals("-only", StringComparison.OrdinalIgnoreCase))
                    && i + 1 < args.Length)
                { int.TryParse(args[++i], out only); continue; }
                words.Add(t);
            }
            // For the remaining words, any integer becomes the count and anything else the source,
            // with the last of each kind winning; e.g. "live 3" clones slots 1 to 3 from the live
            // world.
            foreach (var w in words)
            {
                if (int.TryParse(w, out var n)) count = n; else source = w;
            }

            var sb = new StringBuilder();
            // --only N clones just slot N; otherwise slots 1 to count, with count raised to at
            // least 1, so "fef slots clone 0" still does slot 1.
            var indices = only > 0 ? new[] { only } : Enumerable.Range(1, Math.Max(1, count)).ToArray();
            int done = 0, failed = 0;
            foreach (int n in indices)
            {
                var name = BaseName + n;
                var r = CloneOne(source, name, force);
                sb.AppendLine(r.Summary);
                // Skipped slots count as neither ready nor failed, but they still get their
                // autostart file, so an existing copy can be pointed at without --force.
                if (r.Ok) done++; else if (!r.Skipped) failed++;
                if (r.Ok || r.Skipped) sb.AppendLine("  " + WriteAutostart(n));
            }
            sb.Append("slots clone: " + done + " ready, " + failed + " failed (source " + source + ")");
            return sb.ToString();
        }

        /// <summary>The source world: the live one (source "live"), or the first backup whose
        /// file or chunk-folder name contains the text.</summary>
        public static SaveFile FindSourceWorld(string source, out string err)
        {
            err = null;
            // The cache is dropped first so the lookup sees saves made or deleted since it was
            // filled, e.g. by an earlier CloneOne.
            SaveSystem.InvalidateCache(SaveDataType.World);
            if (!SaveSystem.TryGetSaveByName(BaseName, SaveDataType.World, out var w) || w.IsDeleted)
            { err = "no world " + BaseName; return null; }

            // An empty source or "live" returns the current primary world file instead of a
            // backup.
            if (string.IsNullOrEmpty(source) || source.Equals("live", StringComparison.OrdinalIgnoreCase))
                return w.PrimaryFile;

            foreach (var b in w.BackupFiles)
            {
                // Chunked backups are matched by their folder and others by their primary file
                // path. Slashes are turned into '/' and the test is a case-insensitive substring
                // match, so the first match in BackupFiles order wins.
                var n = b.IsChunked ? b.ChunkedDirectory : b.PathPrimary;
                if (n == null) n = "";
                if (n.Replace('\\', '/').IndexOf(source, StringComparison.OrdinalIgnoreCase) >= 0)
                    return b;
            }
            // The error lists every backup's file or folder name, so the right text can be picked
            // on the next try.
            err = "no backup of " + BaseName + " matching \"" + source + "\" (have: " +
                  string.Join(", ", w.BackupFiles.Select(b => Path.GetFileName((b.IsChunked ? b.ChunkedDirectory : b.PathPrimary) ?? "?"))) + ")";
            return null;
        }

        public static SaveFile FindSourceCharacter(out string err)
        {
            err = null;
            SaveSystem.InvalidateCache(SaveDataType.Character);
            // The character is looked up by the lowercase base name, while the world uses the name
            // as written.
            if (!SaveSystem.TryGetSaveByName(BaseName.ToLowerInvariant(), SaveDataType.Character, out var c) || c.IsDeleted)
            { err = "no character " + BaseName.ToLowerInvariant(); return null; }
            return c.PrimaryFile;
        }

        /// <summary>
        /// True only for a save that is found, non-null and not marked deleted.
        /// </summary>
        static bool Exists(string name, SaveDataType type, out SaveWithBackups save)
        {
            return SaveSystem.TryGetSaveByName(name, type, out save) && save != null && !save.IsDeleted;
        }

        /// <summary>Delete a Local save and all of its files. # of files removed.</summary>
        public static int DeleteLocal(string name, SaveDataType type)
        {
            int removed = 0;
            // The cache is refreshed before the lookup and again before returning, so both this
            // lookup and later callers see the current files.
            SaveSystem.InvalidateCache(type);
            if (!Exists(name, type, out var s)) return 0;
            foreach (var f in s.AllFiles.ToList())
            {
                if (FileSourceHelper.IsCloud(f.m_source)) continue;   // we only ever hold Local copies
                // Only deletes that report success are counted.
                if (SaveSystem.Delete(f)) removed++;
            }
            if (type == SaveDataType.Character)
            {
                // a character can also leave a .old file beside it
                try
                {
                    // The .old file beside the Local character path is removed directly; any
                    // failure here is ignored and simply not counted.
                    var old = SaveSystem.GetCharacterPath(FileHelpers.FileSource.Local, name) + ".old";
                    if (File.Exists(old)) { File.Delete(old); removed++; }
                }
                catch { }
            }
            SaveSystem.InvalidateCache(type);
            return removed;
        }

        // ---- one save ----

        public class Result
        {
            /// <summary>
            /// Ok and Skipped are separate outcomes; when both are false the clone failed and
            /// Summary holds the reason.
            /// </summary>
            public bool Ok, Skipped;
            public string Name, Summary = "";
            /// <summary>
            /// Seed and Uid are filled only once the copied world has loaded.
            /// </summary>
            public int Seed;
            public long Uid;
            public string SourceName;
        }

        public static Result CloneOne(string source, string name, bool force)
        {
            // Every exit returns this Result; an early failure leaves Ok false and puts the reason
            // in Summary.
            var r = new Result { Name = name };
            var characterName = name.ToLowerInvariant();
            // Records whether this call mounted Local save access, so the finally block unmounts
            // only what it mounted.
            bool mounted = false;

            try
            {
                // Local storage is mounted only where cloud storage is supported, and the return
                // value decides whether it is unmounted later.
                if (FileHelpers.CloudStorageSupported)
                    mounted = FileHelpers.Mount(Splatform.SaveDataAccess.Local);

                var src = FindSourceWorld(source, out var err);
                if (src == null) { r.Summary = name + ": " + err; return r; }
                var srcChar = FindSourceCharacter(out err);
                if (srcChar == null) { r.Summary = name + ": " + err; return r; }

                // Name of the source file or chunk folder, reported in the summary.
                r.SourceName = Path.GetFileName((src.IsChunked ? src.ChunkedDirectory : src.PathPrimary) ?? "?");

                bool hadWorld = Exists(name, SaveDataType.World, out _);
                bool hadChar = Exists(characterName, SaveDataType.Character, out _);
                // An existing world or character blocks the clone unless forced; with force,
                // whichever exists is deleted first so the new copy doesn't collide with it.
                if ((hadWorld || hadChar) && !force)
                { r.Skipped = true; r.Summary = name + ": already there (world " + hadWorld + ", character " + hadChar + ") - --force replaces it"; return r; }
                if (hadWorld) DeleteLocal(name, SaveDataType.World);
                if (hadChar) DeleteLocal(characterName, SaveDataType.Character);

                // copies the world onto Local
                if (!SaveSystem.Copy(src, name, FileHelpers.FileSource.Local))
                { r.Summary = name + ": SaveSystem.Copy of the world failed"; return r; }
                // Both world caches are cleared so the following Exists sees the new copy.
                SaveSystem.InvalidateCache(SaveDataType.World);
                SaveSystem.ClearWorldListCache(false);

                // The copy has to exist and be Local, because the next steps load it and rewrite
                // it as a Local save.
                if (!Exists(name, SaveDataType.World, out var copy) || !FileSourceHelper.IsLocal(copy.PrimaryFile.m_source))
                { r.Summary = name + ": the copied world isn't a Local save"; return r; }

                // it has to load; if it still carries another name, it is renamed to the slot name
                var w = World.LoadWorld(copy);
                // A copy that doesn't load, or loads with a data error, stops the clone here,
                // before the character is copied.
                if (w == null || w.m_dataError != World.SaveDataError.None)
                { r.Summary = name + ": the copied world doesn't load (" + (w == null ? "null" : w.m_dataError.ToString()) + ")"; return r; }
                r.Seed = w.m_seed;
                r.Uid = w.m_uid;
                // The metadata is rewritten only when the loaded name differs from the slot name;
                // e.g. a copy still named BaseName becomes BaseName plus the slot number.
                if (w.m_name != name)
                {
                    // the metadata is saved under the copy's own save number, then the old one is put back
                    var oldNumber = SaveSystem.s_saveNumber;
                    // The save number is global state, so it isn't swapped while the game is
                    // saving; the caller is asked to try again instead.
                    if (SaveSystem.s_saving)
                    { r.Summary = name + ": the game is saving - try again"; return r; }
                    try
                    {
                        // The finally block puts the previous save number back even if writing the
                        // metadata throws.
                        SaveSystem.SetSaveNumber(w.SaveNumber());
                        w.m_name = name;
                        w.m_worldName = name;
                        w.SaveWorldFWLData(System.DateTime.Now);
                    }
                    finally { SaveSystem.SetSaveNumber(oldNumber); }
                    SaveSystem.InvalidateCache(SaveDataType.World);
                    SaveSystem.ClearWorldListCache(false);
                }

                // The character is copied only after the world is ready. If this step fails, the
                // world copy stays, so a rerun then needs --force.
                if (!SaveSystem.Copy(srcChar, characterName, FileHelpers.FileSource.Local))
                { r.Summary = name + ": SaveSystem.Copy of the character failed"; return r; }
                SaveSystem.InvalidateCache(SaveDataType.Character);
                // The copy is loaded by its lowercase file name, given the slot name as its
                // display name, and saved back.
                var prof = new PlayerProfile(characterName, FileHelpers.FileSource.Local);
                if (!prof.Load()) { r.Summary = name + ": the copied character doesn't load"; return r; }
                prof.SetName(name);
                if (!prof.Save()) { r.Summary = name + ": saving the renamed character failed"; return r; }
                SaveSystem.InvalidateCache(SaveDataType.Character);

                r.Ok = true;
                r.Summary = name + ": world (Local, seed " + r.Seed + ", uid " + r.Uid + ") and character " +
                            characterName + " from " + r.SourceName;
                Jotunn.Logger.LogInfo("[SLOTS] " + r.Summary);
            }
            catch (Exception e)
            {
                // Exceptions become the summary, so one bad slot doesn't stop CloneCommand's loop
                // over the others.
                r.Summary = name + ": " + e.GetType().Name + " " + e.Message;
                Jotunn.Logger.LogWarning("[SLOTS] clone " + name + ": " + e);
            }
            finally
            {
                // unmount what was mounted above
                if (mounted) FileHelpers.Unmount(Splatform.UnmountMode.Normal);
            }
            return r;
        }

        /// <summary>Write slot n's BepInEx/fef-autostart.txt: the slot's save name on two lines.</summary>
        public static string WriteAutostart(int n)
        {
            // Errors come back as the returned message, which CloneCommand prints under that
            // slot's line.
            try
            {
                // Slot n's folder is SlotRoot\slotN; e.g. slot 2 writes
                // SlotRoot\slot2\BepInEx\fef-autostart.txt.
                var slot = Path.Combine(SlotRoot, "slot" + n);
                var dir = Path.Combine(slot, "BepInEx");
                // No folder is created; for a missing slot, the message states what the file
                // should contain.
                if (!Directory.Exists(dir))
                    return "no slot folder " + dir + " - its fef-autostart.txt should say " + BaseName + n + " on two lines";
                var path = Path.Combine(dir, "fef-autostart.txt");
                // The name is written twice, separated by CRLF, replacing any earlier file.
                File.WriteAllText(path, BaseName + n + "\r\n" + BaseName + n + "\r\n");
                return "slot " + n + " autostarts into " + BaseName + n;
            }
            catch (Exception e) { return "slot " + n + ": " + e.Message; }
        }

        // ---- running a slot -------------------------------------------------

        public static bool InSlot
        {
            get
            {
                // True only when the game root folder is named slot followed by digits, ignoring
                // case, e.g. slot12; any exception counts as not being in a slot.
                try { return Regex.IsMatch(Path.GetFileName(BepInEx.Paths.GameRootPath.TrimEnd('\\', '/')), @"^slot\d+$", RegexOptions.IgnoreCase); }
                catch { return false; }
            }
        }

        public static bool Headless
        {
            get
            {
                // No graphics device means a headless run; the Harmony patches below check this in
                // Prepare.
                try { return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null; }
                catch { return false; }
            }
        }

        /// <summary>The shader given to materials made without one when there is no graphics device.</summary>
        internal static Shader StandInShader()
        {
            // A found shader is cached for the rest of the session; a null result is looked up
            // again on the next call.
            if (s_standIn != null) return s_standIn;
            try
            {
                // Order of preference: Unity's internal error shader, then any loaded shader named
                // Standard, then the first loaded shader of any name.
                s_standIn = Shader.Find("Hidden/InternalErrorShader");
                if (s_standIn == null)
                {
                    var all = Resources.FindObjectsOfTypeAll<Shader>();
                    s_standIn = all.FirstOrDefault(x => x != null && x.name == "Standard")
                                ?? all.FirstOrDefault(x => x != null);
                }
                Jotunn.Logger.LogInfo("[SLOTS] headless: materials made without a shader get " +
                    (s_standIn != null ? s_standIn.name : "none (none loaded yet)"));
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[SLOTS] headless stand-in shader: " + e.Message); }
            return s_standIn;
        }

        /// <summary>A command-line switch's value: null without the switch, "" when no value follows it.</summary>
        internal static string Arg(string name)
        {
            // Matching is case-insensitive, and only the first occurrence of the switch counts.
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                // A following word that starts with '-' is taken as the next switch, so
                // "-fefwindow -feflowgfx" gives -fefwindow an empty value.
                if (i + 1 >= args.Length || args[i + 1].StartsWith("-")) return "";
                return args[i + 1];
            }
            return null;
        }

        // display and profile settings every slot shares - put back after a run
        static readonly string[] s_intPrefs = new[]
        {
            "Screenmanager Resolution Width", "Screenmanager Resolution Height",
            "Screenmanager Fullscreen mode", "Screenmanager Resolution Window Width",
            "Screenmanager Resolution Window Height", "Screenmanager Resolution Use Native",
        };
        /// <summary>
        /// These keys go through PlatformPrefs with an empty default, while the int keys go through
        /// PlayerPrefs.
        /// </summary>
        static readonly string[] s_strPrefs = new[] { "profile", "world" };
        /// <summary>
        /// Snapshot filled by RememberPrefs; it stays null until then, and RestorePrefs does
        /// nothing while it is null.
        /// </summary>
        static Dictionary<string, int> s_ints;
        static Dictionary<string, string> s_strs;

        /// <summary>
        /// Int keys are recorded only if they exist, so absent ones aren't created on restore;
        /// string keys are always recorded, with missing ones stored as empty.
        /// </summary>
        static void RememberPrefs()
        {
            s_ints = new Dictionary<string, int>();
            s_strs = new Dictionary<string, string>();
            foreach (var k in s_intPrefs)
                if (PlayerPrefs.HasKey(k)) s_ints[k] = PlayerPrefs.GetInt(k);
            foreach (var k in s_strPrefs)
                s_strs[k] = PlatformPrefs.GetString(k, "");
        }

        internal static void RestorePrefs()
        {
            // Without a snapshot there is nothing to put back.
            if (s_ints == null) return;
            try
            {
                // Each group is saved right after it is set, so the values are on disk before
                // AfterGameQuit kills the process.
                foreach (var kv in s_ints) PlayerPrefs.SetInt(kv.Key, kv.Value);
                PlayerPrefs.Save();
                foreach (var kv in s_strs) PlatformPrefs.SetString(kv.Key, kv.Value);
                PlatformPrefs.Save();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[SLOTS] restoring the display settings: " + e.Message); }
        }

        /// <summary>After FejdStartup.Start: mutes slot copies and applies -fefwindow / -feflowgfx for this run.</summary>
        internal static void OnMenu(FejdStartup fs)
        {
            // The setup runs once per process; later menu starts return here.
            if (s_started) return;
            s_started = true;

            var winArg = Arg("-fefwindow");
            var gfxArg = Arg("-feflowgfx");
            // Slot games and runs started with -fefmute are muted, and a FefMute object kept
            // across scene loads holds the volume at zero.
            if (InSlot || Environment.GetCommandLineArgs().Contains("-fefmute"))
            {
                AudioListener.volume = 0f;
                var m = new GameObject("FefMute");
                UnityEngine.Object.DontDestroyOnLoad(m);
                m.AddComponent<FefMute>();
                Jotunn.Logger.LogInfo("[SLOTS] muted (automation game)");
            }
            // A non-slot run without either switch changes no shared settings, so it needs no
            // snapshot.
            if (winArg == null && gfxArg == null && !InSlot) return;
            // The snapshot is taken before the window or graphics change, so it holds the values
            // all slots share.
            RememberPrefs();

            // put the shared settings back when the game quits
            Application.quitting += RestorePrefs;

            // -feflowgfx with any value lowers graphics; the value tiny also applies the tiny
            // settings.
            if (gfxArg != null)
                LowGraphics(gfxArg.Equals("tiny", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(winArg))
            {
                // The expected form is WIDTHxHEIGHT, e.g. -fefwindow 960x540 gives a 960 by 540
                // window; any other value is ignored without a message.
                var parts = winArg.ToLowerInvariant().Split('x');
                if (parts.Length == 2 && int.TryParse(parts[0], out int ww) && int.TryParse(parts[1], out int wh))
                {
                    Screen.SetResolution(ww, wh, FullScreenMode.Windowed);
                    // Marks a windowed run, so AfterGameQuit restores the settings and ends the
                    // process.
                    s_windowed = true;
                    Jotunn.Logger.LogInfo("[SLOTS] windowed " + ww + "x" + wh + (gfxArg != null ? ", low graphics" : ""));
                }
            }
            // The coroutine runs on the start menu object and keeps putting the snapshot back for
            // a while after the resolution change.
            if (fs != null) fs.StartCoroutine(PutPrefsBack());
        }

        static bool s_started;
        /// <summary>
        /// Set only when a window size was applied.
        /// </summary>
        static bool s_windowed;

        /// <summary>On game exit after a windowed run: put the shared settings back and end the process.</summary>
        internal static void AfterGameQuit()
        {
            // Only windowed runs are ended this way; other runs quit normally and rely on the
            // quitting handler.
            if (!s_windowed) return;
            RestorePrefs();
            Jotunn.Logger.LogInfo("[SLOTS] shared settings put back - ending the slot's game here " +
                "so Unity doesn't write its window size over them");
            try
            {
                // The BepInEx disk logs are flushed first, because Kill ends the process without a
                // normal shutdown.
                BepInEx.Logging.Logger.Listeners.OfType<BepInEx.Logging.DiskLogListener>().ToList().ForEach(l => l.LogWriter?.Flush());
            }
            catch { /* the game is quitting */ }
            Process.GetCurrentProcess().Kill();
        }
        static IEnumerator PutPrefsBack()
        {
            // Runs 45 passes two real-time seconds apart, each one rewriting the snapshot, so
            // anything that changes these prefs during that time is overwritten.
            for (int i = 0; i < 45; i++)       // ~90 s
            { yield return new WaitForSecondsRealtime(2f); RestorePrefs(); }
        }

        static void TinyGraphics()
        {
            // what the settings below don't reach: texture resolution, shadows,
            // reflection probes, the 3D render height
            QualitySettings.globalTextureMipmapLimit = 3;
            QualitySettings.shadows = ShadowQuality.Disable;
            QualitySettings.shadowDistance = 0f;
            QualitySettings.realtimeReflectionProbes = false;
            // The render-height fields are static fields of UpscaledFrameBuffer reached by
            // reflection; if a field isn't found, the null-conditional skips it.
            UfbField("m_autoTargetResolution")?.SetValue(null, false);
            // The render height is the larger of 240 and the lowest allowed PixelPerfectUIHeight.
            UfbField("m_targetResolutionVertical")?.SetValue(
                null, (uint)Mathf.Max(240, GraphicsSettingIntExtentions.GetRange(GraphicsSettingInt.PixelPerfectUIHeight).m_minValue));
        }
        /// <summary>
        /// Finds a static field of any visibility; returns null when no field has that name.
        /// </summary>
        static FieldInfo UfbField(string name)
        {
            return typeof(UpscaledFrameBuffer).GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }
        /// <summary>
        /// Reports the values actually in effect, with n/a when the height field is missing.
        /// </summary>
        static string TinyInfo()
        {
            return "texture mip limit " + QualitySettings.globalTextureMipmapLimit +
                   ", shadows " + QualitySettings.shadows + ", LOD bias " + QualitySettings.lodBias +
                   ", 3D height " + (UfbField("m_targetResolutionVertical")?.GetValue(null) ?? "n/a");
        }

        /// <summary>Lowest grass, particle, wind and LOD values, reflections off, render height down -
        /// applied to this session only, not saved.</summary>
        static void LowGraphics(bool tiny = false)
        {
            try
            {
                var g = GraphicsSettingsManager.Instance;
                // Without the manager nothing changes; only a warning is logged.
                if (g == null) { Jotunn.Logger.LogWarning("[SLOTS] no GraphicsSettingsManager - low graphics skipped"); return; }
                var s = g.m_currentPlayerSettings;
                // Each listed setting is set to the bottom of its own range.
                foreach (var set in new[] { GraphicsSettingInt.GrassAmountPercent, GraphicsSettingInt.GrassDistancePercent,
                    GraphicsSettingInt.ParticlesMaxEmitterCount, GraphicsSettingInt.ParticlesEffectDistancePercent,
                    GraphicsSettingInt.WindAndLeafDistancePercent, GraphicsSettingInt.LodDistancePercent,
                    GraphicsSettingInt.ParticlesMinEmitterCount, GraphicsSettingInt.DetailDistancePercent })
                    s.SetValue(set, set.GetRange().m_minValue);
                var res = GraphicsSettingInt.PixelPerfectUIHeight.GetRange();
                // The UI height is 540 clamped to the setting's range; e.g. a range of 720 to 2160
                // gives 720.
                s.SetValue(GraphicsSettingInt.PixelPerfectUIHeight, Mathf.Clamp(540, res.m_minValue, res.m_maxValue));
                foreach (var b in new[] { GraphicsSettingBool.ReflectionPlanarEnable, GraphicsSettingBool.ReflectionPlanarRoughEnable,
                    GraphicsSettingBool.ReflectionPlanarRoughRtEnable, GraphicsSettingBool.ReflectionPlanarRtEnable,
                    GraphicsSettingBool.ReflectionCubemapEnable, GraphicsSettingBool.ReflectionCubemapRoughEnable,
                    GraphicsSettingBool.ReflectionCubemapRtEnable, GraphicsSettingBool.ReflectionCubemapRtLightingEnable,
                    GraphicsSettingBool.ReflectionScreenspaceEnable, GraphicsSettingBool.ReflectionScreenspaceMipRayMarchEnable })
                    s.SetValue(b, false);
                // The changed settings are written back to the manager and then applied to this
                // session only.
                g.m_currentPlayerSettings = s;
                g.m_currentPresetID = 100;
                g.ApplyGraphicsSettingsToCurrentSession();
                if (tiny) TinyGraphics();
                Jotunn.Logger.LogInfo("[SLOTS] low graphics for this run (not saved)" + (tiny ? ", tiny: " + TinyInfo() : ""));
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[SLOTS] low graphics: " + e.Message); }
        }
    }

    /// <summary>Headless: a material made without a shader gets the stand-in.</summary>
    [HarmonyPatch(typeof(Material), MethodType.Constructor, new Type[] { typeof(Shader) })]
    public static class FefSlots_HeadlessShader_Patch
    {
        // When Prepare returns false, Harmony skips the patch, so each headless patch is applied
        // only when there is no graphics device at patching time.
        static bool Prepare() { return FefSlots.Headless; }
        static void Prefix(ref Shader shader)
        {
            if (shader == null) shader = FefSlots.StandInShader();
        }
    }

    /// <summary>Headless: no instanced rendering.</summary>
    [HarmonyPatch(typeof(InstanceRenderer), "CustomUpdate")]
    public static class FefSlots_HeadlessInstances_Patch
    {
        static bool Prepare() { return FefSlots.Headless; }
        /// <summary>
        /// A prefix returning false skips the original method entirely.
        /// </summary>
        static bool Prefix() { return false; }
    }

    /// <summary>Headless: cameras don't render.</summary>
    [HarmonyPatch(typeof(Camera), "Render")]
    public static class FefSlots_HeadlessRender_Patch
    {
        static bool Prepare() { return FefSlots.Headless; }
        /// <summary>
        /// Rendering is skipped for every camera.
        /// </summary>
        static bool Prefix() { return false; }
    }

    /// <summary>Headless: Texture2D.ReadPixels does nothing.</summary>
    [HarmonyPatch]
    public static class FefSlots_HeadlessReadPixels_Patch
    {
        static bool Prepare() { return FefSlots.Headless; }
        /// <summary>
        /// Every public instance overload named ReadPixels is patched.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Texture2D).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name == "ReadPixels")
                .Cast<MethodBase>();
        }
        static bool Prefix() { return false; }
    }

    [HarmonyPatch(typeof(Game), "OnApplicationQuit")]
    public static class FefSlots_Quit_Patch
    {
        static void Postfix()
        {
            // Runs after the game's own quit handling; exceptions are logged so quitting goes on.
            try { FefSlots.AfterGameQuit(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("[SLOTS] " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "Start")]
    public static class FefSlots_Menu_Patch
    {
        static void Postfix(FejdStartup __instance)
        {
            // Runs after the start menu's Start, passing the menu so OnMenu can run the coroutine
            // on it.
            try { FefSlots.OnMenu(__instance); }
            catch (Exception e) { Jotunn.Logger.LogWarning("[SLOTS] " + e.Message); }
        }
    }

    /// <summary>Keeps the audio listener at zero volume.</summary>
    public class FefMute : MonoBehaviour
    {
        /// <summary>
        /// Checked every frame after the updates, so anything that raises the volume is reset in
        /// the same frame.
        /// </summary>
        void LateUpdate()
        { if (AudioListener.volume != 0f) AudioListener.volume = 0f; }
    }
}
