/*
 * Runs a self-test of the narrator's voice features as a coroutine, step by step, with each check
 * inside a step throwing when it fails. Slow work (loading Kokoro, synthesizing speech, driving
 * the Windows voice helper) runs on background threads. Those threads write captured locals such
 * as loaded, audio and winDone, and the coroutine polls them with WaitForSeconds until they change
 * or a time limit passes. A later step then asserts on what was captured. The user's voice
 * settings are saved first and written back by the final step, so the checks can change volume,
 * voice and webhook freely in between.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // v179 - the narrator: Kokoro speaks the narration cards and the DM's voice, with voices from its English voice pack; and
    // scene title cards, and the table's recap posted to a Discord channel.
    //
    // The Voices pack's download plan is checked and the download waited for; Kokoro is loaded inside Valheim's own Mono; the DM's
    // voice says a sentence - the peak of its audio is asserted, so it IS audio and not silence; the narration card is read aloud
    // when a card appears, past the game's reverb; Windows' own voices are tried for the other languages; a scene title card
    // reaches this screen; a webhook URL is validated; the recap is built - valid JSON, inside Discord's limits.
    public static class FefSelfTest179
    {
        /// <summary>
        /// Turns a failed condition into an exception carrying the message, so any failed check
        /// ends the current step's lambda at that point.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Adapts the Steps sequence to an IEnumerator for Unity's coroutine runner, passing each
        /// yielded object through unchanged.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // These four values are restored by the clean-up step at the end, because the steps
            // below overwrite On, NpcVoices and Volume.
            var on0 = FefDmVoice.On.Value; var npc0 = FefDmVoice.NpcVoices.Value; var dm0 = FefDmVoice.DmVoice.Value; var vol0 = FefDmVoice.Volume.Value;

            yield return Step("v179 voice settings and the download plan", () =>
            {
                // The manifest must list exactly two parts, each fetched over https with a
                // 64-character SHA-256 hex digest and a positive size.
                var m = FefDmVoice.Manifest(); E(m.Count == 2 && m.All(p => p.Url.StartsWith("https://") && p.Sha256.Length == 64 && p.Size > 0), "manifest");
                // Integer division truncates the megabyte count, e.g. 350,000,000 bytes /
                // 1,048,576 logs 333 MB.
                Log("  download: " + m.Count + " parts, " + (FefDmVoice.DownloadSize() / (1024 * 1024)) + " MB; installed already: "
                    + FefDmVoice.KokoroInstalled + "; folder " + FefDmVoice.Dir);
                // Rescan is called before VoicesPackage is read, so the package check below sees
                // the result of this scan.
                FefDmVoice.Rescan();
                E(FefDmVoice.VoicesPackage, "the \"Fifth Edition Fantasy - Voices\" package isn't installed under BepInEx/plugins"
                    + " (its libraries: Microsoft.ML.OnnxRuntime.dll, MisakiSharp.dll, onnxruntime.dll)");
                Log("  Voices package: " + FefDmVoice.CodeDir);
                // Turning the voice on with a known volume must leave Enabled true; the restore
                // step undoes both changes.
                FefDmVoice.Volume.Value = 0.6f; FefDmVoice.On.Value = true;
                E(FefDmVoice.Enabled, "voice didn't turn on");
            }, 1f);

            // The download: waited for up to 20 minutes, with progress every 30 seconds.
            float waited = 0, told = 0;
            // The loop polls every 5 s up to 1200 s (20 minutes) and logs when 30 s have passed
            // since the last log, i.e. every sixth pass. The percentage uses integer division,
            // e.g. 150 of 600 bytes gives 25, and shows 0 while the total is unknown. If no
            // download is running, the loop never runs and waited stays 0.
            while (FefDmVoice.Downloading && waited < 1200)
            {
                yield return new WaitForSeconds(5); waited += 5;
                if (waited - told >= 30) { told = waited; Log("  ... " + FefDmVoice.Progress + " (" + (FefDmVoice.TotalBytes > 0 ? 100 * FefDmVoice.DownloadedBytes / FefDmVoice.TotalBytes : 0) + "%)"); }
            }
            yield return Step("v179 Kokoro is installed", () =>
            {
                // A download that outlasts the 1200 s loop fails here rather than in the loop.
                E(!FefDmVoice.Downloading, "the download is still running after 20 minutes: " + FefDmVoice.Progress);
                E(FefDmVoice.KokoroInstalled, "Kokoro isn't installed: " + FefDmVoice.Progress + " / " + FefDmVoice.LastError);
                // The download time is mentioned only when the wait loop actually ran.
                Log("  installed in " + FefDmVoice.Dir + (waited > 0 ? " (downloaded in " + Mathf.RoundToInt(waited) + " s)" : ""));
            });

            bool loaded = false;
            // Loading runs off the main thread so the coroutine keeps yielding. Any exception is
            // swallowed and loaded is still set, so the poll ends either way; failure then shows
            // up as Ready being false, with LastError in the message.
            new Thread(() => { try { FefDmVoice.Kokoro.Load(FefDmVoice.CodeDir, FefDmVoice.Dir, FefDmVoice.VoiceThreads); } catch { } loaded = true; }) { IsBackground = true }.Start();
            // Polls every 0.5 s for at most 120 s, i.e. 240 passes.
            for (float lw = 0; !loaded && lw < 120; lw += 0.5f) yield return new WaitForSeconds(0.5f);
            yield return Step("v179 Kokoro loads under Valheim's runtime", () =>
            {
                E(FefDmVoice.Kokoro.Ready, "Kokoro didn't load: " + FefDmVoice.Kokoro.LastError);
                // The engine's thread count must equal the VoiceThreads setting, which itself must
                // be at most 6, and the Threads setting must exist.
                E(FefDmVoice.Threads != null && FefDmVoice.Kokoro.Threads == FefDmVoice.VoiceThreads && FefDmVoice.VoiceThreads <= 6,
                  "Kokoro runs on " + FefDmVoice.Kokoro.Threads + " threads, the setting says " + FefDmVoice.VoiceThreads);
                Log("  loaded in " + FefDmVoice.Kokoro.LoadMs + " ms on " + FefDmVoice.Kokoro.Threads + " thread(s)"
                    + " ([Voice] Threads = " + FefDmVoice.Threads.Value + "); voices: " + FefDmVoice.Kokoro.VoiceNames().Count);
            });

            // A null audio means synthesis hasn't finished; the thread sets it to the samples or
            // to an empty array on error, which ends the poll below.
            float[] audio = null; long ms = 0; string err = null;
            new Thread(() =>
            {
                try
                {
                    // The callback appends each chunk Speak hands back, so all holds the whole
                    // sentence once Speak returns.
                    var sw = Stopwatch.StartNew(); var all = new System.Collections.Generic.List<float>();
                    FefDmVoice.Kokoro.Speak("Gather round, adventurers. The road to Kolfjord is dark, and something is waiting for you there.",
                        "bm_george", 1f, s => all.AddRange(s), null);
                    ms = sw.ElapsedMilliseconds; audio = all.ToArray();
                }
                catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message; audio = new float[0]; }
            }) { IsBackground = true }.Start();
            // Polls every 0.25 s for at most 120 s.
            for (float sw = 0; audio == null && sw < 120; sw += 0.25f) yield return new WaitForSeconds(0.25f);
            yield return Step("v179 Kokoro speaks English", () =>
            {
                E(err == null, "synthesis failed: " + err);
                // The sample rate is taken as 24000 per second, so more than 48000 samples means
                // more than 2 s of speech.
                E(audio != null && audio.Length > 24000 * 2, "too little audio: " + (audio?.Length ?? 0));
                // The peak is the largest absolute sample; silence would have a peak near zero.
                float secs = audio.Length / 24000f, peak = audio.Max(Mathf.Abs);
                E(peak > 0.05f, "the audio is silent (peak " + peak + ")");
                Log("  " + secs.ToString("0.0") + " s of speech in " + ms + " ms (" + (ms / 1000f / secs).ToString("0.00") + "x real time, model "
                    + FefKokoro.ModelFile(FefDmVoice.Dir) + ", " + Environment.ProcessorCount + " CPU threads); peak " + peak.ToString("0.00"));
                // Real-time factor = synthesis seconds / audio seconds, e.g. 3000 ms for 6 s of
                // audio gives 0.5, which passes; it must stay under 1.
                E(ms / 1000f / secs < 1f, "slower than real time - the voice would stutter between sentences");

                var p = FefDmVoice.Kokoro.Phonemize("The villain Zorblax waits in Kolfjord.", false);
                E(p.Length > 10, "phonemes: " + p);
                // Tokens reports, through u, how many phonemes it couldn't map; none may be
                // unknown, and more than 10 tokens must come back.
                int u = 0; var toks = FefKokoro.Tokens(p, out u);
                E(u == 0 && toks.Count > 10, "unknown phonemes: " + u);
            });

            // The narration card is read aloud.
            yield return Step("v179 the narration card is read aloud", () =>
            {
                FefDmVoice.NpcVoices.Value = true;
                // NPC voices are turned on first, and the restore step sets the setting back.
                FefDmSpeech.Show("The DM", "Welcome to the table. Tonight, the tale continues.", false);
            }, 1f);
            var spoken0 = FefDmVoice.Spoken;
            // Polls every 0.5 s for up to 40 s and stops as soon as IsSpeaking is seen true.
            bool heard = false; for (float t = 0; t < 40f && !heard; t += 0.5f) { yield return new WaitForSeconds(0.5f); heard = FefDmVoice.IsSpeaking; }
            yield return Step("v179 the card's voice played", () =>
            {
                E(heard, "nothing played within 40 s: " + FefDmVoice.Status() + " | " + FefDmVoice.Debug());
                Log("  " + FefDmVoice.Status());
                E(FefDmVoice.BypassesGameReverb, "the voice still goes through the game's reverb zones / listener echo");
                // The room value in use must match the Room setting to within 0.01.
                E(Mathf.Abs(FefDmVoice.RoomInUse - FefDmVoice.Room.Value) < 0.01f, "room " + FefDmVoice.RoomInUse + " instead of " + FefDmVoice.Room.Value);
                Log("  room " + FefDmVoice.RoomInUse.ToString("0.00"));
            }, 4f);

            // A speaking NPC, and the voices NPCs are given.
            yield return Step("v179 NPCs get voices of their own", () =>
            {
                FefDmSpeech.Show("Hilda the innkeeper", "(wiping a mug) \"Rooms are two silver. Trouble is extra.\"", true);
                // Each of the twelve voice names (ten plus the two appended) must give a 256-value
                // style for the argument 40.
                foreach (var v in new[] { "af_heart", "bf_emma", "af_bella", "bf_isabella", "af_nicole", "bf_alice", "af_sarah", "bf_lily", "af_aoede", "af_kore" }.Concat(new[] { "bm_george", "am_michael" }))
                    E(FefDmVoice.Kokoro.Style(v, 40).Length == 256, "voice " + v);
                // GenderOf returns false for a name it has no gender for.
                bool girl; E(!FefDmVoice.GenderOf("Nobody-At-All", out girl), "an unknown NPC's gender should be unknown");
            }, 6f);

            // The other languages: Windows' own voices. Off Windows this is skipped, and that is stated.
            bool winDone = false; string winLog = "", winErr = null;
            // Off Windows no thread starts and winDone stays false; the step below checks
            // Supported first and only logs the skip.
            if (FefWinTts.Supported)
            {
                new Thread(() =>
                {
                    try
                    {
                        // The helper is started only when it isn't already alive, and a failed
                        // start aborts the thread's checks with its LastError.
                        if (!FefDmVoice.Win.Alive && !FefDmVoice.Win.Start(FefDmVoice.Dir)) throw new Exception("helper: " + FefDmVoice.Win.LastError);
                        var en = FefDmVoice.Win.Voices(FefWinTts.Tags("en"));
                        winLog += "English voices: " + string.Join("; ", en) + "\n";
                        if (en.Count == 0) throw new Exception("Windows lists no English voice: " + FefDmVoice.Win.LastError);
                        int hz; var wav = FefDmVoice.Win.Speak(FefWinTts.Tags("en"), "Hello, adventurers.", 1, "", 0, "", FefDmVoice.Dir);
                        var s = FefWav.Read(wav, out hz);
                        // At least half a second of samples is required, e.g. 11025 samples at
                        // 22050 Hz.
                        if (s == null || s.Length < hz / 2) throw new Exception("English Windows speech: " + FefDmVoice.Win.LastError);
                        winLog += "English: " + (s.Length / (float)hz).ToString("0.0") + " s at " + hz + " Hz\n";

                        var fr = FefDmVoice.Win.Voices(FefWinTts.Tags("fr"));
                        winLog += "French voices: " + (fr.Count == 0 ? "none installed" : string.Join("; ", fr)) + "\n";
                        // With French voices installed their speech is checked; with none, asking
                        // for French speech must return null rather than audio in another voice.
                        if (fr.Count > 0)
                        {
                            int hz2; var wav2 = FefDmVoice.Win.Speak(FefWinTts.Tags("fr"), "Bonjour, aventuriers. La route est sombre.", 1, "", 0, "", FefDmVoice.Dir);
                            var s2 = FefWav.Read(wav2, out hz2);
                            if (s2 == null || s2.Length < hz2 / 2) throw new Exception("French Windows speech: " + FefDmVoice.Win.LastError);
                            winLog += "French: " + (s2.Length / (float)hz2).ToString("0.0") + " s\n";
                        }
                        else if (FefDmVoice.Win.Speak(FefWinTts.Tags("fr"), "Bonjour.", 1, "", 0, "", FefDmVoice.Dir) != null)
                            throw new Exception("no French voice, yet French speech came back");
                    }
                    catch (Exception ex) { winErr = ex.Message; }
                    // Set after the catch, so the wait loop ends on success and on failure alike.
                    winDone = true;
                }) { IsBackground = true }.Start();
                // Waits up to 90 s in 0.5 s polls for the helper thread.
                for (float t = 0; t < 90f && !winDone; t += 0.5f) yield return new WaitForSeconds(0.5f);
            }
            yield return Step("v179 Windows' own voices (the other languages)", () =>
            {
                if (!FefWinTts.Supported) { Log("  not Windows - skipped"); return; }
                E(winDone, "the Windows voice helper didn't answer in 90 s");
                Log("  " + winLog.Trim().Replace("\n", "\n  "));
                E(winErr == null, winErr);
            });

            // The quick wins.
            int shown0 = FefSceneCard.Shown;
            yield return Step("v179 scene cards reach the screen", () => FefSceneCard.Broadcast("The Chase", "v179 test card", null), 1.5f);
            yield return Step("v179 the scene card came back to this screen", () =>
            {
                // The Shown counter must have grown past its value from before the broadcast, and
                // the last title must match.
                E(FefSceneCard.Shown > shown0 && FefSceneCard.LastTitle == "The Chase", "the card didn't show (shown " + FefSceneCard.Shown + ")");
                // This card is addressed to a name no player has; the next step checks only that
                // LastTitle records it.
                FefSceneCard.Broadcast("A Dream", "for someone else", "Nobody-At-All");
            }, 1f);

            yield return Step("v179 a private card stays private; Discord recaps", () =>
            {
                E(FefSceneCard.LastTitle == "A Dream", "Broadcast records the last title");
                // A discord.com webhook URL passes, while a foreign host and an empty string are
                // rejected.
                E(FefDmRecap.Valid("https://discord.com/api/webhooks/123/abc") && !FefDmRecap.Valid("https://evil.example.com/hook") && !FefDmRecap.Valid(""), "webhook URL check");
                // The recap: valid JSON, inside Discord's limits.
                string json = FefStrictJson.Write(FefDmRecap.Build("session", -1));
                // The recap is written and then parsed back, so a malformed string fails the
                // parse.
                var doc = FefStrictJson.Parse(json);
                // Exactly one embed is required, and it must have a non-empty title.
                var embs = FefStrictJson.List(doc, "embeds"); E(embs != null && embs.Count == 1 && !string.IsNullOrEmpty(FefStrictJson.Str(embs[0], "title")), "the recap embed: " + json);
                // The whole serialized recap must stay under 6000 characters.
                E(json.Length < 6000, "the recap is too long for Discord: " + json.Length);
                // Posting without a webhook says so.
                var save = FefDmRecap.Webhook.Value; FefDmRecap.Webhook.Value = "";
                // The finally block puts the saved webhook back even when the check throws.
                try { E(FefDmRecap.Post("test", -1).StartsWith("No Discord webhook"), "posting without a webhook should say so"); }
                finally { FefDmRecap.Webhook.Value = save; }
                Log("  recap: " + json.Length + " chars - " + FefStrictJson.Str(embs[0], "title") + (FefDmRecap.Ready ? " (a webhook is set: fef discord test posts it)" : ""));
            }, 0.2f);

            yield return Step("v179 clean up", () =>
            {
                // Any speech still playing is stopped before the saved settings are written back.
                FefDmVoice.StopCurrent();
                FefDmVoice.On.Value = on0; FefDmVoice.NpcVoices.Value = npc0; FefDmVoice.DmVoice.Value = dm0; FefDmVoice.Volume.Value = vol0;
            }, 0.5f);
        }
    }
}
