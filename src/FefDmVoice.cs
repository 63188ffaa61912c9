/*
 * Turns game text into speech and plays it through one Unity AudioSource, choosing for each line
 * between the Kokoro engine and Windows voices. Prepare builds a Job for a line and queues it
 * under the caller's id. A single background worker takes unfinished jobs in queue order and
 * appends padded sample chunks to each job as they are made. Play makes a job current, and Update,
 * run on the main thread by the runner component, feeds that job's chunks to the source one clip
 * at a time, while Holding tells the caller whether to keep the card up. Warm and the download
 * coroutine get engines and model files ready ahead of time, and Commands exposes all of this
 * through the admin console.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // The DM's voice. One engine for English (Kokoro, a natural 82M-parameter model run offline on the CPU), Windows' own voices for every other
    // language or when Kokoro is off. Off by default.
    //
    // Kokoro is opt-in for the install (the model is 337 MB, downloaded once from GitHub - thewh1teagle/kokoro-onnx, the community-standard
    // distribution of Kokoro-82M). The libraries that run it (ONNX Runtime, the English G2P) come in the separate package
    // "Fifth Edition Fantasy - Voices" with their own licences; without that package English falls back to Windows' voice - the game still plays,
    // the voice just sounds like one. Windows' voice is the fallback in every case: if Kokoro is missing, its package isn't installed, half
    // downloaded, or fails to run, people hear the voice they always have.
    //
    // Latency is the whole game: text is cut into sentences, every sentence is synthesised on a background thread as soon as the DM has the
    // text, and the first one is playing within a beat - so the voice starts while the text is typing itself, not after it. Sounds go through
    // one 2D AudioSource, and the game's own reverb zones and listener effects (the cave-and-hall echo) are bypassed so the voice
    // doesn't inherit them; the only room the player's ears ever hear from the voice is the voice's own AudioReverbFilter when the Room setting is above zero.
    //
    // Every NPC gets a voice of their own, stable per name (a woman's or a man's where their sex is known).
    //
    // Commands and configuration:
    //   fef voice [on|off|test <text>|list|dm <voice>|speed <0.7-1.4>|volume <0-1>|download|windows] / BepInEx/config/org.bepinex.plugins.fef.cfg
    public static class FefDmVoice
    {
        // ---- configuration ----
        public static ConfigEntry<bool> On, NpcVoices, Dialogue, EnglishStandIn;
        /// <summary>
        /// Volume is reapplied every frame while a line plays, Speed is read when each line is
        /// synthesised, and Room is read by ApplyRoom each frame while a line is current.
        /// </summary>
        public static ConfigEntry<float> Volume, Speed, Room;
        public static ConfigEntry<string> DmVoice, WindowsVoice;
        // How many CPU threads Kokoro's ONNX session may use. Sentences are made while the previous one is still playing and a couple are made ahead of
        // playback, so 2 keeps the voice well ahead of speech on a current desktop CPU while using a fraction of the machine. Raise it only if sentences
        // start waiting in silence - and if the PC powers off under load.
        public static ConfigEntry<int> Threads;

        // ---- status for `fef voice` ----
        public static int Spoken, Failed;
        /// <summary>
        /// Written by the worker and warm threads and read by Status; they describe only the most
        /// recent line or problem.
        /// </summary>
        public static string LastEngine = "", LastSpoken = "", LastError = "";
        public static float LastSynthSeconds, LastAudioSeconds;

        /// <summary>
        /// Binds every setting under the "1 Voice" section. Most readers elsewhere fall back to
        /// built-in defaults while an entry is still null, but the console commands read On,
        /// DmVoice, Speed and Volume directly and assume Init has already run.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            On      = cfg.Bind("1 Voice", "Narration", false,
                "Read the DM's narration and NPCs' lines aloud, on this PC. English uses Kokoro, a natural voice: install the " +
                "\"Fifth Edition Fantasy - Voices\" package with your mod manager; the voice model itself (about 337 MB) is downloaded once " +
                "from GitHub into BepInEx/config/FifthEditionFantasy/Voices. Every other language uses Windows' own voices.");
            Volume  = cfg.Bind("1 Voice", "Volume", 0.85f,  new ConfigDescription("How loud the voice is.", new AcceptableValueRange<float>(0f, 1f)));
            Speed   = cfg.Bind("1 Voice", "Speed", 1.0f,    new ConfigDescription("How fast the voice speaks.", new AcceptableValueRange<float>(0.7f, 1.4f)));
            Room    = cfg.Bind("1 Voice", "Room", 0.15f,    new ConfigDescription("How much room echo the narrator's voice has: 0 is dry, as if spoken in your ear; 1 is a stone hall. The game's own cave and hall echo no longer touches the voice.", new AcceptableValueRange<float>(0f, 1f)));
            // The acceptable-values list makes the config reject any name outside EnglishVoices,
            // which is the same set the dm command checks.
            DmVoice = cfg.Bind("1 Voice", "DmVoice", "bm_george",
                new ConfigDescription("The DM's English voice (Kokoro): b = British, a = American, m = man, f = woman.", new AcceptableValueList<string>(EnglishVoices)));
            NpcVoices = cfg.Bind("1 Voice", "NpcVoices", true, "Every NPC speaks in a voice of their own (the same each time), not the DM's.");
            Dialogue  = cfg.Bind("1 Voice", "TownsfolkConversations", true, "Townsfolk speak their lines aloud when you talk to them (press E).");
            EnglishStandIn = cfg.Bind("1 Voice", "WindowsVoiceUntilKokoroIsReady", true,
                "In English, use Windows' voice while Kokoro is downloading or loading.");
            Threads = cfg.Bind("1 Voice", "Threads", 2,
                new ConfigDescription("How many CPU threads Kokoro may use to make the voice. 2 is plenty: lines are made while the card is still up. " +
                    "More is faster but loads the CPU much harder while the game is busy too (some PCs power off under that). Takes effect on the next line spoken.",
                    new AcceptableValueRange<int>(1, 6)));
            WindowsVoice = cfg.Bind("1 Voice", "WindowsVoice", "", "For other languages: part of the name of the Windows voice the DM should use (e.g. \"Hortense\"); empty picks the first one for your language. fef voice windows lists them.");

            // Turning narration on at runtime warms the engines at once. Turning it off does
            // nothing here; the off command stops the current line itself.
            On.SettingChanged += (s, e) => { if (On.Value) Warm(); };
            if (On.Value) Warm();
        }

        public const string PackageName = "Fifth Edition Fantasy - Voices";
        /// <summary>
        /// s_codeScan stamps the last search that found nothing, and s_codeDir holds the last
        /// folder found. s_warming is true while a warm thread runs, and s_toldPackage makes the
        /// install hint appear once per session.
        /// </summary>
        private static DateTime s_codeScan = DateTime.MinValue;
        private static string s_codeDir;
        private static bool s_warming, s_toldPackage;

        // Where the voice code (ONNX Runtime and the English G2P) comes from. Returns the directory that has them, or null. The
        // directory search is slow, so a null result is remembered for 20 seconds.
        public static string CodeDir
        {
            get
            {
                // A remembered folder is rechecked on every call, so if the package disappears
                // this goes back to searching.
                if (s_codeDir != null && FefKokoro.CodeInstalled(s_codeDir)) return s_codeDir;
                // Within 20 seconds of a fruitless search, report "not found" without touching the
                // disk.
                if ((DateTime.UtcNow - s_codeScan).TotalSeconds < 20) return null;
                s_codeScan = DateTime.UtcNow;
                try {
                    // Searches every plugin folder recursively for the G2P assembly and accepts
                    // the first folder where FefKokoro.CodeInstalled confirms the full set; any
                    // file-system error ends the search with null.
                    foreach (string hit in Directory.GetFiles(BepInEx.Paths.PluginPath, "MisakiSharp.dll", SearchOption.AllDirectories))
                    {
                        string dir = Path.GetDirectoryName(hit);
                        if (FefKokoro.CodeInstalled(dir)) { s_codeDir = dir; return dir; }
                    }
                } catch { }
                return null;
            }
        }
        /// <summary>
        /// Forces the next CodeDir read to search again, clearing both the remembered folder and
        /// the 20-second wait.
        /// </summary>
        public static void Rescan() { s_codeDir = null; s_codeScan = DateTime.MinValue; }

        public static string Dir => Path.Combine(Path.Combine(Paths.ConfigPath, "FifthEditionFantasy"), "Voices");
        public static bool Enabled => On != null && On.Value;
        /// <summary>
        /// The Threads setting, capped at 6 and at the CPU count and never below 1. On a 4-core
        /// machine with Threads at 6 this gives 4; before Init it gives 2.
        /// </summary>
        public static int VoiceThreads => Math.Max(1, Math.Min(Math.Min(6, Environment.ProcessorCount), Threads != null ? Threads.Value : 2));
        public static bool English => FefLoc.IsEnglish;
        /// <summary>
        /// KokoroInstalled needs both the code package and the downloaded model files;
        /// VoicesPackage needs only the code.
        /// </summary>
        public static bool KokoroInstalled => FefKokoro.Installed(CodeDir, Dir);
        public static bool VoicesPackage => FefKokoro.CodeInstalled(CodeDir);
        public static readonly FefKokoro Kokoro = new FefKokoro();
        public static readonly FefWinTts Win    = new FefWinTts();
        public static readonly string[] EnglishVoices = { // what the Models download gives, and what the config offers
            "bm_george", "bm_fable", "bm_lewis", "bm_daniel", "bf_emma", "bf_isabella", "bf_alice", "bf_lily",
            "am_michael", "am_fenrir", "am_onyx", "am_puck", "am_echo", "am_eric", "am_liam", "am_adam", "am_santa",
            "af_heart", "af_bella", "af_nicole", "af_sarah", "af_aoede", "af_kore", "af_nova", "af_river", "af_sky", "af_alloy", "af_jessica" };
        /// <summary>
        /// Pools for NPC voices: Women has 10 names and Men has 11. MakeJob removes the DM's
        /// current voice from the pool, so no NPC shares it.
        /// </summary>
        private static readonly string[] Women = { "af_heart", "bf_emma", "af_bella", "bf_isabella", "af_nicole", "bf_alice", "af_sarah", "bf_lily", "af_aoede", "af_kore" };
        private static readonly string[] Men   = { "am_michael", "bm_lewis", "am_fenrir", "bm_daniel", "am_puck", "bm_fable", "am_echo", "am_onyx", "am_eric", "bm_george", "am_liam" };

        // ---- warming (game start / first line, in the background) ----
        public static void Warm()
        {
            // The runner has to exist first, because it owns the AudioSource and is the
            // MonoBehaviour that runs the download coroutine.
            Runner();
            // The download is English-only; the package (running engine) is needed before it, so without the package English uses Windows' voice.
            if (English && VoicesPackage && Missing().Count > 0) { if (!Downloading) StartDownload(false); }
            else if (English && !VoicesPackage && !s_toldPackage) { s_toldPackage = true;
                Tell("For the DM's natural English voice, install \"" + PackageName + "\" with your mod manager. Windows' voice speaks meanwhile."); }
            // Only one warm thread runs at a time. A call made while one is working still does the
            // download and notice checks above, then returns here; the thread clears the flag in
            // its finally.
            if (s_warming) return;
            s_warming = true;
            // Thread count and language are read here on the calling thread, and the background
            // thread works from these copies.
            int threads = VoiceThreads;
            bool english = English;
            var t = new Thread(() =>
            {
                try {
                    // Kokoro is loaded only when every model file is present at full size and no
                    // download is running, so a half-written model isn't opened.
                    if (english && KokoroInstalled && !Downloading && Missing().Count == 0)
                    {
                        Kokoro.Load(CodeDir, Dir, threads);
                        // A load failure is recorded rather than thrown; the worker tries loading
                        // again on the next Kokoro line.
                        if (!Kokoro.Ready) LastError = "Kokoro: " + Kokoro.LastError;
                    }
                    if (FefWinTts.Supported && (!english || EnglishStandIn == null || EnglishStandIn.Value))
                        if (!Win.Alive) { if (!Win.Start(Dir)) LastError = "Windows voices: " + Win.LastError; }
                } catch (Exception e) { LastError = e.Message; } finally { s_warming = false; }
            }) { IsBackground = true, Name = "fef-voice-warm", Priority = ThreadPriority.BelowNormal };
            t.Start();
        }

        // ---- speaking: prepare in the background, play when told ----
        // One queue per line being spoken; the coroutine that shows the card calls Prepare as early as it can (the moment the text is decided)
        // and Play when the card appears. Sentences already made play first; the rest follow.
        private static readonly List<Job> s_jobs = new List<Job>();
        /// <summary>
        /// One spoken line, shared across threads. The worker fills Chunks and sets Done; Update
        /// reads Chunks and advances Played; Play and StopCurrent set Playing, StartedAt and
        /// Cancelled. Engine picks the worker's path. Voice is the Kokoro voice name, while Tags,
        /// Gender, Index and Want steer the choice of Windows voice.
        /// </summary>
        public class Job { public int Id; public string Who, Text, Engine, Voice, Gender, Want; public bool Npc; public int Index; public string[] Tags;
            public volatile bool Done, Cancelled; public bool Playing; public int Played;
            /// <summary>
            /// Chunks is locked on every read and write, because the worker appends while the main
            /// thread reads. Each entry's samples already end with the silence added by Pad.
            /// </summary>
            public readonly List<KeyValuePair<float[], int>> Chunks = new List<KeyValuePair<float[], int>>(); // samples + rate, each sentence
            public float StartedAt = -1f; }
        /// <summary>
        /// Set on each Prepare, so an idle worker picks up a new job at once instead of after its
        /// 2-second wait.
        /// </summary>
        private static readonly AutoResetEvent s_wake = new AutoResetEvent(false);
        private static Thread s_worker;
        /// <summary>
        /// Ids for Say count up from 1000001 through Interlocked.Increment, so calls from any
        /// thread get distinct ids.
        /// </summary>
        private static int s_nextId = 1000000;

        /// <summary>
        /// Builds and queues a job without playing it. It returns quietly when narration is off,
        /// the text is blank, or MakeJob finds nothing to say or no engine to say it; any exception
        /// only sets LastError.
        /// </summary>
        public static void Prepare(int id, string who, string text, bool npc)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(text)) return;
            try {
                var job = MakeJob(id, who, text, npc);
                if (job == null) return;
                // The queue holds at most 24 jobs. Adding a 25th cancels and drops the oldest,
                // finished or not, and the cancel flag stops that job's synthesis at its next
                // check.
                lock (s_jobs) { s_jobs.Add(job); while (s_jobs.Count > 24) { s_jobs[0].Cancelled = true; s_jobs.RemoveAt(0); } }
                EnsureWorker();
                s_wake.Set();
            } catch (Exception e) { LastError = e.Message; }
        }

        /// <summary>
        /// Makes the job with this id current. If no job has that id, because it was never prepared
        /// or has already been dropped from the queue, nothing changes and the previous line keeps
        /// playing. Chunks already made start on the next Update.
        /// </summary>
        public static void Play(int id)
        {
            Job job; lock (s_jobs) job = s_jobs.FirstOrDefault(x => x.Id == id);
            if (job == null) return;
            // Stopping first cancels the old job, which also halts its synthesis if the worker is
            // still on it.
            StopCurrent();
            s_current = job;
            job.Playing = true; job.StartedAt = Time.unscaledTime;
        }

        // Prepares and plays a line in one go; there's no card to wait on.
        public static void Say(string who, string text, bool npc)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(text)) return;
            int id = System.Threading.Interlocked.Increment(ref s_nextId);
            Prepare(id, who, text, npc); Play(id);
        }

        // Is the line still holding the card up for speech?
        public static bool Holding(int id)
        {
            // s_current is copied once, so the checks below all see one job even if Play replaces
            // it meanwhile.
            var job = s_current;
            if (job == null || job.Id != id || job.Cancelled) return false;
            if (job.StartedAt > 0 && Time.unscaledTime - job.StartedAt > 60f) return false; // a stuck engine mustn't keep the card forever
            // Played and Count are read together under the lock so the worker can't append between
            // them.
            bool more; lock (job.Chunks) more = job.Played < job.Chunks.Count;
            // True while synthesis is unfinished, a made chunk is still unplayed, or the source is
            // still sounding. For example, with two sentences made and both played and the worker
            // on the third, Done is false, so the card stays up.
            return !job.Done || more || (s_source != null && s_source.isPlaying);
        }

        public static void StopCurrent()
        {
            // Cancelling stops the worker from making more sentences for this job and makes Update
            // ignore it; clearing s_current also ends Holding.
            if (s_current != null) { s_current.Cancelled = true; s_current.Playing = false; }
            s_current = null;
            try { if (s_source != null) s_source.Stop(); } catch { }
        }

        /// <summary>
        /// Returns null when there is nothing left to say, or when no engine may speak the line.
        /// </summary>
        private static Job MakeJob(int id, string who, string text, bool npc)
        {
            // A line counts as the DM's when it isn't flagged as an NPC's, has no speaker, or is
            // under either DM name; all of these use the DM voice.
            bool dm = !npc || string.IsNullOrEmpty(who) || who == "Dungeon Master" || who == "The DM";
            string spoken = English ? text : FefLoc.L(text); // the panels are translated to the language being spoken; English keeps the English
            if (npc && !dm) // an NPC's own line, without the speaker's name in brackets or stage directions
            {
                // Example: `[Innkeeper] "Well met." (nods)` becomes `"Well met."`, while a line
                // that is only `(sighs)` becomes empty and returns null below.
                spoken = Regex.Replace(spoken, @"^\s*\[[^\]]*\]\s*", "");
                spoken = Regex.Replace(spoken, @"\([^)]*\)", " ").Trim(); // stage direction
                if (spoken.Trim(new[] { '"', ' ', '.' }).Length == 0) return null;
            }
            var job = new Job { Id = id, Who = who ?? "", Text = spoken, Npc = !dm };
            bool female = false; bool inProgress = false;
            // For NPCs, inProgress is true only when GenderOf actually knew the sex; only then is
            // female trusted.
            if (!dm) inProgress = GenderOf(who, out female);
            // The same number picks the Kokoro voice from the pool and the Windows voice index, so
            // one name maps to one voice in either engine.
            int oldHash = Mathf.Abs(StringExtensionMethods.GetStableHashCode(who ?? "")); // stable for a given name across runs (string.GetHashCode isn't)
            if (English && KokoroInstalled)
            {
                job.Engine = "kokoro";
                string dmv = DmVoice != null ? DmVoice.Value : "bm_george";
                if (dm || NpcVoices == null || !NpcVoices.Value) job.Voice = dmv;
                else
                {
                    if (!inProgress) female = (oldHash % 2) == 0; // a guess, stable per name, when the NPC's sex isn't known
                    // Example: with the DM on bm_george, the Men pool shrinks to 10 names. A name
                    // whose hash is 37 and whose sex is unknown is odd, so it gets a man's voice,
                    // and 37 % 10 = 7 picks am_onyx.
                    var pool = (female ? Women : Men).Where(v => v != dmv).ToArray();
                    job.Voice = pool[oldHash % pool.Length];
                }
                return job;
            }
            // Past this point only Windows voices remain; on a system without them the line is
            // dropped silently.
            if (!FefWinTts.Supported) return null;
            if (English && EnglishStandIn != null && !EnglishStandIn.Value) return null;
            job.Engine = "windows"; job.Tags = FefWinTts.Tags(FefLoc.Code);
            // The DM uses index 0 and the configured WindowsVoice name. An NPC gets hash + 1 (hash
            // 41 gives index 42), no name wish, and a gender only when it is known.
            if (dm || NpcVoices == null || !NpcVoices.Value) { job.Gender = ""; job.Index = 0; job.Want = WindowsVoice != null ? WindowsVoice.Value : ""; }
            else { job.Gender = inProgress ? (female ? "Female" : "Male") : ""; job.Index = oldHash + 1; job.Want = ""; } // index 0 is the DM's voice
            return job;
        }

        // The NPC's sex, from a loaded hireling or from the look a realm declares for its NPCs. Returns false when it isn't known; otherwise `female` is what's true.
        public static bool GenderOf(string name, out bool female)
        {
            // Loaded hirelings are checked before realm records, and the first match wins. Errors
            // in either lookup are swallowed, so a failure falls through to the next source or to
            // false.
            female = false;
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                // A hireling is read only when its network view is valid; its stored female flag
                // defaults to false.
                foreach (var h in FefHire.Loaded()) if (h != null && h.Name == name && h.View != null && h.View.IsValid()) { female = h.View.GetZDO().GetBool(FefHire.ZFemale, false); return true; }
            }
            catch { }
            try
            {
                // Walks every realm record; the first NPC with this name and a declared look
                // decides.
                foreach (var rec in FefRealm.Records) { var r = FefRep.RealmOfCached(rec.Key); var npc = r?.Npcs?.FirstOrDefault(x => x.Name == name); if (npc?.Look != null) { female = npc.Look.Female; return true; } } // realms and locations declare the look their NPCs were spawned from (npcs.json)
            }
            catch { }
            return false;
        }

        private static void EnsureWorker()
        {
            // One worker serves the whole process; a new one is started only when none exists or
            // the old one has died.
            if (s_worker != null && s_worker.IsAlive) return;
            s_worker = new Thread(Work) { IsBackground = true, Name = "fef-voice", Priority = ThreadPriority.BelowNormal };
            s_worker.Start();
        }

        /// <summary>
        /// Runs forever on a background thread, one job at a time, always taking the first job that
        /// is neither done nor cancelled. Done is set in the finally even when synthesis throws, so
        /// Holding releases the card and the next job still runs; failures only count in Failed.
        /// </summary>
        private static void Work()
        {
            while (true)
            {
                Job job = null;
                lock (s_jobs) job = s_jobs.FirstOrDefault(x => !x.Done && !x.Cancelled);
                // With nothing to do, the worker sleeps until Prepare signals or 2 seconds pass,
                // then looks again.
                if (job == null) { s_wake.WaitOne(2000); continue; }
                var clock = Stopwatch.StartNew();
                float audio = 0f;
                try
                {
                    if (job.Engine == "kokoro")
                    {
                        // Reloading whenever the Threads setting differs means a change takes
                        // effect on the next Kokoro line.
                        int want = VoiceThreads;
                        if (!Kokoro.Ready || Kokoro.Threads != want) Kokoro.Load(CodeDir, Dir, want); // first use, or the Threads setting changed
                        if (!Kokoro.Ready) throw new Exception("Kokoro didn't load: " + Kokoro.LastError);
                        float spd = Speed != null ? Speed.Value : 1f;
                        // Kokoro hands back one sentence at a time at 24 kHz. Each is padded and
                        // appended as soon as it exists, so Update can play it while later
                        // sentences are still being made. audio counts speech only, not the
                        // padding: 36000 samples add 1.5 s. The last lambda lets Speak stop when
                        // the job is cancelled.
                        Kokoro.Speak(job.Text, job.Voice, spd,
                            s => { lock (job.Chunks) job.Chunks.Add(new KeyValuePair<float[], int>(Pad(s, 24000), 24000)); audio += s.Length / 24000f; },
                            () => job.Cancelled);
                    }
                    else
                    {
                        if (!Win.Alive && !Win.Start(Dir)) throw new Exception("Windows voices: " + Win.LastError);
                        float spd = Speed != null ? Speed.Value : 1f;
                        // The Windows path makes one WAV per piece of text (pieces limited by the
                        // 400 passed here), decodes it at the WAV's own rate, and checks for
                        // cancellation between pieces.
                        foreach (var c in FefKokoro.Chunks(FefKokoro.Speakable(job.Text), 400))
                        {
                            if (job.Cancelled) break;
                            byte[] wav = Win.Speak(job.Tags, c, spd, job.Gender, job.Index, job.Want, Dir);
                            // A null WAV aborts the rest of the line, though pieces already
                            // appended can still play.
                            if (wav == null) throw new Exception(Win.LastError);
                            int rate; var s = FefWav.Read(wav, out rate);
                            if (s != null && s.Length > 0)
                            {
                                lock (job.Chunks) job.Chunks.Add(new KeyValuePair<float[], int>(Pad(s, rate), rate));
                                audio += s.Length / (float)rate;
                            }
                        }
                    }
                    // Reached when no exception was thrown, which includes a Windows line
                    // cancelled partway. Comparing the two timings shows whether synthesis outruns
                    // speech, for example 3.2 s of audio made in 1.1 s.
                    LastEngine = job.Engine + (job.Voice != null ? " (" + job.Voice + ")" : "");
                    LastSpoken = job.Text; LastSynthSeconds = clock.ElapsedMilliseconds / 1000f; LastAudioSeconds = audio;
                    ++Spoken;
                }
                catch (Exception e) { LastError = e.Message; ++Failed; }
                finally { job.Done = true; }
            }
        }

        // A little silence between sentences: 0.2 s.
        private static float[] Pad(float[] s, int rate)
        {
            // Appends rate / 5 zero samples: 4800 at 24000 Hz, 4410 at 22050 Hz. The new array
            // starts zeroed, so only the speech needs copying.
            var o = new float[s.Length + rate / 5];
            Array.Copy(s, o, s.Length);
            return o;
        }

        // ---- playback (main thread, from a MonoBehaviour) ----
        private static AudioSource s_source;
        private static AudioReverbFilter s_room;
        private static AudioClip s_clip;
        private static FefDmVoiceRunner s_runner;

        /// <summary>
        /// The last Room amount written to the filter; it is -1 before the first write.
        /// </summary>
        public static float RoomInUse => s_roomSet;
        /// <summary>
        /// A one-line snapshot of the source, runner, current job, queue size and room filter, for
        /// diagnostics.
        /// </summary>
        public static string Debug()
        {
            var job = s_current;
            int n = 0, played = 0; if (job != null) lock (job.Chunks) { n = job.Chunks.Count; played = job.Played; }
            int queued; lock (s_jobs) queued = s_jobs.Count;
            return "source " + (s_source != null) + (s_source != null ? " (enabled " + s_source.enabled + ", playing " + s_source.isPlaying + ", clip " + (s_source.clip != null ? s_source.clip.length.ToString("0.0") + " s" : "none") + ")" : "") +
                   ", runner " + (s_runner != null && s_runner.isActiveAndEnabled) +
                   ", current " + (job != null ? job.Id + " played " + played + "/" + n + (job.Cancelled ? " CANCELLED" : "") + (job.Done ? " done" : "") : "none") +
                   ", jobs " + queued + ", room " + (s_room != null ? (s_room.enabled ? "on" : "off") : "none") + ", last error " + (LastError ?? "none");
        }
        /// <summary>
        /// True only when the source skips both the reverb zones and the listener effects.
        /// </summary>
        public static bool BypassesGameReverb => s_source != null && s_source.bypassReverbZones && s_source.bypassListenerEffects;

        // The voice's own reverb filter, from the Room setting.
        private static void ApplyRoom()
        {
            if (s_room == null) return;

            // Runs every frame while a line is current, but the filter is rewritten only when Room
            // moves by 0.001 or more; s_roomSet starting at -1 forces the first write.
            float amount = Room != null ? Mathf.Clamp01(Room.Value) : 0.15f;
            if (Mathf.Abs(amount - s_roomSet) < 0.001f) return;

            s_roomSet = amount;
            // At 0 the filter is switched off entirely, leaving the voice dry.
            s_room.enabled = amount > 0.001f;
            s_room.reverbPreset = AudioReverbPreset.User;
            s_room.dryLevel = 0f;
            // Each level is interpolated from the dry end to the hall end. The default 0.15 gives
            // room -2610 mB, decay about 0.54 s and reverbLevel -2285 mB. dryLevel 0 keeps the
            // direct voice at full level underneath.
            s_room.room = Mathf.Lerp(-3000f, -400f, amount);
            s_room.roomHF = Mathf.Lerp(-1500f, -300f, amount);
            s_room.roomLF = 0f;
            s_room.decayTime = Mathf.Lerp(0.35f, 1.6f, amount);
            s_room.decayHFRatio = 0.6f;
            s_room.reflectionsLevel = Mathf.Lerp(-2400f, -600f, amount);
            s_room.reflectionsDelay = 0.008f;
            s_room.reverbLevel = Mathf.Lerp(-2600f, -500f, amount);
            s_room.reverbDelay = 0.012f;
            s_room.diffusion = 80f;
            s_room.density = 70f;
        }

        /// <summary>
        /// Created once and on first use: a persistent object holding the runner, the source and
        /// the voice's reverb filter. DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        private static FefDmVoiceRunner Runner()
        {
            if (s_runner != null) return s_runner;
            var go = new GameObject("FEF_DmVoice");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_runner = go.AddComponent<FefDmVoiceRunner>();
            s_source = go.AddComponent<AudioSource>();
            // spatialBlend 0 makes the source 2D, and ignoreListenerPause lets it keep speaking
            // while the listener is paused.
            s_source.spatialBlend = 0f; s_source.playOnAwake = false; s_source.loop = false;
            s_source.ignoreListenerPause = true;
            // Keep the voice outside the game's reverb zones and listener effects.
            s_source.bypassReverbZones = true;
            s_source.bypassListenerEffects = true;
            s_source.reverbZoneMix = 0f;
            // The filter sits on the same object as the source, so it shapes only the voice.
            s_room = go.AddComponent<AudioReverbFilter>();
            ApplyRoom();
            return s_runner;
        }

        private static Job s_current;
        static float s_roomSet = -1f;
        /// <summary>
        /// Called each frame by the runner, and plays one chunk per clip. While the source is
        /// sounding it only refreshes the volume, so Volume changes apply mid-sentence; once the
        /// source is silent it takes the next made chunk, if there is one, and plays it.
        /// </summary>
        internal static void Update()
        {
            var job = s_current;
            if (job == null || s_source == null || job.Cancelled) return;
            ApplyRoom();
            if (s_source.isPlaying) { s_source.volume = Volume != null ? Volume.Value : 0.85f; return; }
            KeyValuePair<float[], int> next;
            // Played advances inside the lock, so each chunk is taken once even while the worker
            // appends. When the worker is behind, this simply returns and tries again on the next
            // frame.
            lock (job.Chunks) { if (job.Played >= job.Chunks.Count) return; next = job.Chunks[job.Played]; ++job.Played; }
            try
            {
                // Only one clip is kept alive; the previous one is destroyed before the new one
                // replaces it.
                if (s_clip != null) UnityEngine.Object.Destroy(s_clip);
                // A mono, non-streamed clip sized to the chunk at the chunk's own rate, so Kokoro
                // and Windows chunks with different rates each play at the right pitch.
                s_clip = AudioClip.Create("fef_voice", next.Key.Length, 1, next.Value, false);
                SetData(s_clip, next.Key);
                s_source.clip = s_clip; s_source.volume = Volume != null ? Volume.Value : 0.85f;
                s_source.Play();
            }
            catch (Exception e) { LastError = "play: " + e.Message; }
        }

        /// <summary>
        /// The SetData overload is looked up once through reflection and cached. It is always
        /// called with offset 0, so the whole array is written from the clip's start.
        /// </summary>
        private static MethodInfo s_setData;
        private static void SetData(AudioClip clip, float[] data)
        {
            if (s_setData == null) s_setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
            s_setData.Invoke(clip, new object[] { data, 0 });
        }

        /// <summary>
        /// Shuts down the Windows voice host; any error is ignored.
        /// </summary>
        internal static void Quit() { try { Win.Dispose(); } catch { } }

        public static bool IsSpeaking => s_source != null && s_source.isPlaying;

        // ---- the download (only what the individual user needs) ----
        public class Part { public string Url, Sha256, Name; public long Size; public string[][] Take; } // Take = [[entry, dest], ...] pulled out of an archive
        /// <summary>
        /// Returns a fresh list on each call. Neither part has a Take list, so each is checked by
        /// size and moved into Dir as it is; Size and Sha256 are what Missing and the download
        /// compare against.
        /// </summary>
        public static List<Part> Manifest() => new List<Part>
        {
            new Part { Name = "Kokoro-82M (the voice model)",
                Url = "https://github.com/thewh1teagle/kokoro-onnx/releases/download/model-files-v1.0/kokoro-v1.0.onnx",
                Size = 325532387, Sha256 = "7d5df8ecf7d4b1878015a32686053fd0eebe2bc377234608764cc0ef3636a6c5" },
            new Part { Name = "Kokoro voices",
                Url = "https://github.com/thewh1teagle/kokoro-onnx/releases/download/model-files-v1.0/voices-v1.0.bin",
                Size = 28214398, Sha256 = "bca610b8308e8d99f32e6fe4197e7ec01679264efed0cac9140fe9c29f1fbf7d" },
        };
        /// <summary>
        /// The two parts add up to 353,746,785 bytes, which shows as 337 MB after integer division
        /// by 1,048,576.
        /// </summary>
        public static long DownloadSize() => Manifest().Sum(p => p.Size);
        public static bool Downloading { get; private set; }
        public static string Progress = "";

        /// <summary>
        /// The local file name is the last segment of the URL path, placed inside Dir.
        /// </summary>
        private static string FileOf(Part p) => Path.Combine(Dir, Path.GetFileName(new Uri(p.Url).AbsolutePath));
        /// <summary>
        /// A plain part counts as missing when its file is absent or its length differs from Size;
        /// the hash is checked only during the download. An archive part counts as missing unless
        /// every one of its destinations exists.
        /// </summary>
        public static List<Part> Missing() => Manifest().Where(p => p.Take != null ? !p.Take.All(t => File.Exists(Path.Combine(Dir, t[1]))) : !File.Exists(FileOf(p)) || new FileInfo(FileOf(p)).Length != p.Size).ToList();

        public static void StartDownload(bool force)
        {
            if (Downloading) return;
            // With force set and nothing missing, the coroutine still runs, but it skips parts
            // already present, so it only rewrites the licence file and warms again.
            if (Missing().Count == 0 && !force) { Progress = "already installed"; return; }
            Runner().StartCoroutine(DownloadAll());
        }

        /// <summary>
        /// Keeps the text in Progress for Status, shows it translated at the top left of the local
        /// player's screen, and logs it; either of the last two can fail without affecting the
        /// other.
        /// </summary>
        private static void Tell(string text) { Progress = text; try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L(text)); } catch { } try { Jotunn.Logger.LogInfo("fef voice: " + text); } catch { } }

        public static long DownloadedBytes, TotalBytes;
        private static IEnumerator DownloadAll()
        {
            // Runs as a coroutine on the runner, one part at a time. Downloading stays true until
            // either every part succeeds or one part fails all its attempts.
            Downloading = true;
            var parts = Manifest();
            TotalBytes = parts.Sum(p => p.Size); DownloadedBytes = 0;
            Directory.CreateDirectory(Dir);
            Tell("The DM's voice: downloading Kokoro (about " + (TotalBytes / (1024 * 1024)) + " MB, once)..."); // `fef voice` reports the percentage while it runs
            foreach (var part in parts)
            {
                // The same test as Missing, repeated per part, so parts finished before an earlier
                // failure aren't fetched again.
                bool have = part.Take != null ? part.Take.All(t => File.Exists(Path.Combine(Dir, t[1]))) : File.Exists(Path.Combine(Dir, Path.GetFileName(new Uri(part.Url).AbsolutePath))) && new FileInfo(Path.Combine(Dir, Path.GetFileName(new Uri(part.Url).AbsolutePath))).Length == part.Size;
                if (have) { DownloadedBytes += part.Size; continue; }
                // Every part downloads into one temporary file, and a part leaves it only once its
                // hash matches.
                string tmp = Path.Combine(Dir, "download.tmp");
                bool ok = false; string why = "";
                // Up to three attempts per part. A network error, a hash mismatch and a failed
                // move each use up an attempt and leave their reason in why.
                for (int attempt = 0; attempt < 3 && !ok; ++attempt)
                {
                    using (var req = UnityEngine.Networking.UnityWebRequest.Get(part.Url))
                    {
                        req.downloadHandler = new UnityEngine.Networking.DownloadHandlerFile(tmp) { removeFileOnAbort = true };
                        var op = req.SendWebRequest();
                        float lastTold = Time.unscaledTime;
                        while (!op.isDone)
                        {
                            // At most every 8 s, progress is reported as a share of the whole
                            // download: bytes from finished parts plus this part's fraction.
                            // Halfway through the first part this gives 162,766,193 / 353,746,785,
                            // or 46%.
                            if (Time.unscaledTime - lastTold > 8f) { lastTold = Time.unscaledTime; long d = DownloadedBytes + (long)(req.downloadProgress * part.Size); Tell("The DM's voice: " + part.Name + " - " + Mathf.RoundToInt(100f * d / TotalBytes) + "%"); }
                            yield return null;
                        }
                        // The continue inside the using block disposes the request before the next
                        // attempt.
                        if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success) { why = req.error; continue; }
                    }
                    // The checksum (over 300 MB) and moving or unpacking the file run on their own threads so the game doesn't stall.
                    string hash = null; bool hashed = false;
                    // The hash runs on its own thread while the coroutine yields one frame at a
                    // time until the flag flips. On a read error, hash holds an "error" text
                    // instead, which can't match.
                    var hasher = new Thread(() => { try { using (var sha = System.Security.Cryptography.SHA256.Create()) using (var f = File.OpenRead(tmp)) hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); } catch (Exception e) { hash = "error " + e.Message; } hashed = true; }) { IsBackground = true };
                    hasher.Start();
                    while (!hashed) yield return null;
                    // A mismatch deletes the temporary file so the next attempt starts clean.
                    if (hash != part.Sha256) { why = "the file didn't match (" + hash + ")"; try { File.Delete(tmp); } catch { } continue; }
                    string err = null; bool unpacked = false;
                    // A plain part replaces any existing file at its destination. An archive part
                    // extracts each listed entry, using the tar-gzip reader for .tgz URLs and the
                    // zip reader otherwise, and then deletes the archive.
                    new Thread(() => { try { if (part.Take == null) { string dest = Path.Combine(Dir, Path.GetFileName(new Uri(part.Url).AbsolutePath)); if (File.Exists(dest)) File.Delete(dest); File.Move(tmp, dest); } else { foreach (var t in part.Take) { string dest = Path.Combine(Dir, t[1]); if (!(part.Url.EndsWith(".tgz") ? FefTgz.Extract(tmp, t[0], dest) : FefZip.Extract(tmp, t[0], dest))) throw new Exception(t[0] + " isn't in " + part.Name); } File.Delete(tmp); } } catch (Exception e) { err = e.Message; } unpacked = true; }) { IsBackground = true }.Start();
                    while (!unpacked) yield return null;
                    if (err != null) why = err; else ok = true;
                }
                // A part that fails all three attempts ends the whole download, so later parts
                // aren't tried; a later download call resumes with whatever is still missing.
                if (!ok) { Downloading = false; LastError = "download failed: " + part.Name + ": " + why; Tell("The DM's voice: the download failed (" + part.Name + ": " + why + "). Try fef voice download later."); yield break; }
                DownloadedBytes += part.Size;
            }
            // The licence text is written only after every part is in place.
            try { File.WriteAllText(Path.Combine(Dir, "LICENSES.txt"), Licences); } catch { }
            Downloading = false;
            Tell("The DM's voice is ready.");
            // Warms again now that the files exist, so Kokoro loads without waiting for the first
            // line.
            Warm();
        }

        public const string Licences =
@"The DM's voice - the Kokoro model and voices, downloaded by Fifth Edition Fantasy from their publisher on first use.
(The libraries that run it come in the ""Fifth Edition Fantasy - Voices"" package, with their own licence files.)

Kokoro-82M (hexgrad) - model weights and voices - Apache License 2.0 - https://huggingface.co/hexgrad/Kokoro-82M
  ONNX export from kokoro-onnx (thewh1teagle) - MIT - https://github.com/thewh1teagle/kokoro-onnx
  Training data credits: Koniwa (CC BY 3.0), SIWIS (CC BY 4.0).

Apache License 2.0: https://www.apache.org/licenses/LICENSE-2.0
MIT License: https://opensource.org/licenses/MIT
";

        /// <summary>
        /// Builds the text printed by the bare voice command and by any unknown sub-command: on or
        /// off, language, engine readiness, the last line's timings and the last problem.
        /// </summary>
        public static string Status()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Voice narration: " + (Enabled ? "on" : "off (fef voice on)") + ". Language: " + FefLoc.Code + ". ");
            if (English && !VoicesPackage)
                sb.Append("For the natural English voice, install \"" + PackageName + "\" with your mod manager. ");
            else if (English)
            {
                sb.Append(KokoroInstalled ? "Kokoro is installed" + (Kokoro.Ready ? " and loaded (" + Kokoro.LoadMs + " ms)" : "") + "; the DM speaks as " + (DmVoice?.Value ?? "bm_george") + ". "
                    : Downloading ? "Downloading Kokoro: " + (TotalBytes > 0 ? Mathf.RoundToInt(100f * DownloadedBytes / TotalBytes) : 0) + "% (" + Progress + "). "
                    : "Kokoro isn't downloaded (about " + (DownloadSize() / 1048576) + " MB - fef voice download). ");
            }
            // Windows status is shown only where Windows voices are the ones speaking.
            if (FefWinTts.Supported && (!English || !KokoroInstalled))
                sb.Append("Windows voices: " + (Win.Alive ? "ready" : "not started") + ". ");
            if (!FefWinTts.Supported && !English) sb.Append("Other languages need Windows' voices (not on this system). ");
            if (Spoken > 0) sb.Append("Last line: " + LastEngine + ", " + LastAudioSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s of speech made in " + LastSynthSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s. ");
            if (LastError.Length > 0) sb.Append("Last problem: " + LastError);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Registers the voice console command. The first argument picks the action, and the rest
        /// are joined with spaces into its value, so test text can contain spaces.
        /// </summary>
        public static void Commands()
        {
            FefAdmin.With(FefAdmin.Add("voice", "The DM's voice on this PC: fef voice [on|off|test <text>|list|dm <voice>|speed <0.7-1.4>|volume <0-1>|download|windows].", false),
                FefArg.Text, "what", false, FefArg.Text, "value", false).Local = a =>
            {
                string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "";
                string rest = a.Length > 1 ? string.Join(" ", a.Skip(1)) : "";
                switch (sub)
                {
                    // on only sets the flag; the setting's change handler does the warming and
                    // starts any download.
                    case "on": On.Value = true; FefAdmin.Out("Voice narration on. " + (English && !VoicesPackage ? "For the natural English voice, install \"" + PackageName + "\" with your mod manager - Windows' voice speaks meanwhile." : English && !KokoroInstalled ? "Downloading the Kokoro model (about " + (DownloadSize() / 1048576) + " MB, once) - Windows' voice stands in meanwhile." : "")); break;
                    case "off": On.Value = false; StopCurrent(); FefAdmin.Out("Voice narration off."); break;
                    case "download":
                        if (!VoicesPackage) { FefAdmin.Out("Install \"" + PackageName + "\" first (mod manager)."); break; }
                        StartDownload(true); FefAdmin.Out("Downloading the DM's voice (about " + (DownloadSize() / 1048576) + " MB).");
                        break;
                    case "list":
                        FefAdmin.Out("English voices (Kokoro): " + string.Join(", ", EnglishVoices) + ". b = British, a = American; m = man, f = woman.");
                        break;
                    case "dm":
                        // The name must match an entry exactly, including case.
                        if (!EnglishVoices.Contains(rest)) { FefAdmin.Out("Voices: " + string.Join(", ", EnglishVoices)); break; }
                        DmVoice.Value = rest; FefAdmin.Out("The DM now speaks as " + rest + ".");
                        if (Enabled) FefDmSpeech.Show("The DM", "So. This is how I sound now.", false);
                        break;
                    case "speed":
                        // Out-of-range values are clamped rather than rejected: "speed 2" gives
                        // 1.40.
                        if (float.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float sp)) { Speed.Value = Mathf.Clamp(sp, 0.7f, 1.4f); FefAdmin.Out("Voice speed " + Speed.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "."); }
                        else FefAdmin.Out("fef voice speed 0.7-1.4");
                        break;
                    case "volume":
                        if (float.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float vol)) { Volume.Value = Mathf.Clamp01(vol); FefAdmin.Out("Voice volume " + Volume.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "."); }
                        else FefAdmin.Out("fef voice volume 0-1");
                        break;
                    case "windows":
                        // Listing voices may first start the Windows voice host, so it runs on its
                        // own thread; the answer waits in s_pendingOut until FlushOut prints it.
                        new Thread(() => { try { if (!Win.Alive) Win.Start(Dir); var v = Win.Voices(FefWinTts.Tags(FefLoc.Code)); s_pendingOut = v.Count == 0 ? "Windows has no voice for " + FefLoc.Code + " (" + Win.LastError + "). Settings > Time & language > Speech adds voices." : "Windows voices for " + FefLoc.Code + ": " + string.Join("; ", v); }
                            catch (Exception e) { s_pendingOut = "Windows voices: " + e.Message; } }) { IsBackground = true }.Start();
                        FefAdmin.Out("Asking Windows for its voices...");
                        break;
                    case "test":
                        if (!Enabled) { FefAdmin.Out("Voice narration is off (fef voice on)."); break; }
                        FefDmSpeech.Show("The DM", rest.Length > 0 ? rest : "Gather round, adventurers. The road ahead is dark - and something is waiting for you there.", false);
                        FefAdmin.Out("Speaking.");
                        break;
                    default: FefAdmin.Out(Status()); break;
                }
            };
        }

        /// <summary>
        /// Filled by the windows command's thread; FlushOut prints it once and clears it.
        /// </summary>
        private static string s_pendingOut;
        internal static void FlushOut() { var o = s_pendingOut; if (o != null) { s_pendingOut = null; FefAdmin.Out(o); } }
    }
}
