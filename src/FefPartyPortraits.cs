/*
 * Builds and caches small circular portraits for party members, keyed as players by name,
 * hirelings by network id and monsters by prefab name. Get marks an entry as seen, records the
 * subject and its look hash, and starts the runner on first use. The runner calls Tick each frame:
 * it prunes stale entries every 5 s and, while no job is running, starts at most one capture
 * coroutine per JobGap for the most urgent due entry. Job obtains a cutout from FefPortraits, from
 * a bestiary portrait, a prefab clone or a live clone, and composes it onto a parchment disc. It
 * then stores the result in the entry, or sets a retry delay.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Small round portraits for the party strip. One job at a time clones the
    /// subject, renders it, reads the cutout back and destroys the clone; results are
    /// 128x128 circles on a parchment disc.
    /// At most one job per half second, and a portrait is only revisited while its subject
    /// is marked (the strip marks what it draws): players re-shoot on look change after
    /// 30 s, monsters are shot once.
    /// </summary>
    public static class FefPartyPortraits
    {
        public class Entry
        {
            public Texture2D Tex;
            /// <summary>
            /// Seen is the Time.time of the last Get: Due skips entries unseen for over 2 s, and
            /// Prune drops them after 90 s (players) or 20 s (others). NextTry holds a job back
            /// until that time.
            /// </summary>
            public float Seen, NextTry;
            /// <summary>
            /// Failed attempts since the last success; the retry delay is 10 s per try, capped at
            /// 60 s (1 → 10 s, 3 → 30 s, 7 → 60 s).
            /// </summary>
            public int Tries;
            /// <summary>
            /// Busy is set while a Job owns the entry and keeps Due and Prune away from it. Failed
            /// is set only for monster keys that failed with no texture, and it stops all further
            /// attempts while the entry lives.
            /// </summary>
            public bool Busy, Failed;
            public float Coverage;     // face fill of the composed circle (trace only)
            public Character Who;      // set while marked
            /// <summary>
            /// Due re-shoots a player or hireling when Look differs from ShotLook. Monster keys
            /// never update either value.
            /// </summary>
            public int Look = int.MinValue, ShotLook = int.MinValue;
            /// <summary>
            /// Time of the last success, or of a failed re-shoot; the -999 start keeps MinInterval
            /// from delaying anything before the first shot.
            /// </summary>
            public float At = -999f;
            public string Note = "";   // trace: what the capture did
        }
        /// <summary>
        /// Case-insensitive, so player names that differ only in case share one entry.
        /// </summary>
        private static readonly Dictionary<string, Entry> s_e =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Scratch list reused by Prune, because entries cannot be removed from the dictionary
        /// while enumerating it.
        /// </summary>
        private static readonly List<string> s_drop = new List<string>();
        public const int Out = 128;
        public const float MinInterval = 30f;   // a player look change re-shoots after this
        public const float JobGap = 0.5f;
        private static FefPartyPortraitRunner s_runner;
        /// <summary>
        /// Both start at 0, so the first Tick prunes and may start a job at once.
        /// </summary>
        private static float s_nextJob, s_nextPrune;
        /// <summary>
        /// True from the start of a Job until its finally block; Tick starts nothing while it is
        /// set, so captures never overlap.
        /// </summary>
        private static bool s_working;
        public static int Made, Jobs;
        public static float LastMs;
        private static Sprite s_ring, s_disc;

        public static bool Has(string key) => key != null && s_e.TryGetValue(key, out var e) && e.Tex != null;
        public static Entry Info(string key) => key != null && s_e.TryGetValue(key, out var e) ? e : null;
        public static int Count => s_e.Count;
        public static bool Working => s_working;

        public static string KeyOfPlayer(string name) => "p:" + name;
        /// <summary>
        /// The prefix decides how an entry is treated in Get, Due, Prune and Job. Every monster of
        /// one prefab shares one portrait. A hireling without a valid net view falls back to its
        /// Unity instance id.
        /// </summary>
        public static string KeyOf(Character c)
        {
            if (c == null) return null;
            if (c is Player pl) return KeyOfPlayer(pl.GetPlayerName());
            if (c.GetComponent<FefHireling>() != null)
            {
                var nv = c.m_nview;
                return "h:" + (nv != null && nv.IsValid() ? nv.GetZDO().m_uid.ToString() : c.GetInstanceID().ToString());
            }
            return "m:" + Utils.GetPrefabName(c.gameObject);
        }

        /// <summary>Strip calls this while rebuilding; the key is marked fresh and the
        /// portrait re-shoots if the subject's look changed. Returns null until ready.</summary>
        public static Texture2D Get(string key, Character who)
        {
            // An empty key returns null without creating an entry.
            if (string.IsNullOrEmpty(key)) return null;
            if (!s_e.TryGetValue(key, out var e)) s_e[key] = e = new Entry();
            e.Seen = Time.time;
            if (who != null)
            {
                e.Who = who;
                // Monster keys skip the look hash, since monsters are never re-shot.
                if (!key.StartsWith("m:", StringComparison.Ordinal)) e.Look = LookOf(who);
            }
            EnsureRunner();
            return e.Tex;
        }

        /// <summary>Everything that dresses a character's model, hash-combined: equipment,
        /// hair/beard, model, skin/hair colour and the zdo race key.</summary>
        public static int LookOf(Character c)
        {
            // Combines the visual fields with the usual multiply-by-31 scheme, so the order of
            // terms matters. A character without VisEquipment contributes only the race term, or
            // just 17.
            int h = 17;
            var v = c != null ? c.GetComponent<VisEquipment>() : null;
            if (v != null)
            {
                h = h * 31 + v.m_currentHelmetItemHash;
                h = h * 31 + v.m_currentChestItemHash;
                h = h * 31 + v.m_currentLegItemHash;
                h = h * 31 + v.m_currentShoulderItemHash;
                h = h * 31 + v.m_currentShoulderItemVariant;
                h = h * 31 + v.m_currentUtilityItemHash;
                h = h * 31 + v.m_currentHairItemHash;
                h = h * 31 + v.m_currentBeardItemHash;
                h = h * 31 + v.m_currentModelIndex;
                h = h * 31 + v.m_skinColor.GetHashCode();
                h = h * 31 + v.m_hairColor.GetHashCode();
            }
            // Any exception while reading the ZDO leaves the race string out of the hash instead
            // of failing the caller.
            try
            {
                var nv = c != null ? c.m_nview : null;
                if (nv != null && nv.IsValid()) h = h * 31 + nv.GetZDO().GetString(FairyRaceLooks.ZdoRaceKey, "").GetStableHashCode();
            }
            catch { }
            return h;
        }

        private static void EnsureRunner()
        {
            if (s_runner != null) return;
            var go = new GameObject("fef_party_portrait_runner");
            // Keeps the runner, and so Tick, alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_runner = go.AddComponent<FefPartyPortraitRunner>();
        }

        private static bool Due(string key, Entry e, float now)
        {
            // Example: an entry last seen at t=10 is not due at t=12.5, because the strip has
            // stopped drawing it.
            if (e.Busy || now - e.Seen > 2f || now < e.NextTry) return false;
            bool mon = key.StartsWith("m:", StringComparison.Ordinal);
            // With no texture, a monster is due unless Failed; a player or hireling is due only
            // once Get has supplied its character.
            if (e.Tex == null) return !e.Failed && (mon || e.Who != null);
            if (mon || e.Who == null) return false;
            // A player or hireling with a texture is re-shot only when its look changed and at
            // least MinInterval has passed since At.
            return e.Look != e.ShotLook && now - e.At >= MinInterval;
        }

        internal static void Tick()
        {
            float now = Time.time;
            // Pruning runs at most every 5 s and happens even on frames that cannot start a job.
            if (now >= s_nextPrune) { s_nextPrune = now + 5f; Prune(now); }
            if (s_working || now < s_nextJob || s_runner == null || ZNetScene.instance == null) return;
            string pick = null;
            Entry pe = null;
            foreach (var kv in s_e)
            {
                if (!Due(kv.Key, kv.Value, now)) continue;
                // missing portraits come before re-shoots; the local player goes first
                if (pick == null || (kv.Value.Tex == null && pe.Tex != null) || (kv.Value.Who != null && kv.Value.Who == Player.m_localPlayer)) { pick = kv.Key; pe = kv.Value; }
            }
            if (pick == null) return;
            // The gap is counted from the start of a job; s_working separately holds Tick back
            // until that job ends.
            s_nextJob = now + JobGap;
            s_runner.StartCoroutine(Job(pick, pe));
        }

        private static void Prune(float now)
        {
            s_drop.Clear();
            foreach (var kv in s_e)
            {
                float ttl = kv.Key.StartsWith("p:", StringComparison.Ordinal) ? 90f : 20f;
                // Busy entries are kept so a running Job never finds its entry gone because of
                // Prune.
                if (!kv.Value.Busy && now - kv.Value.Seen > ttl) s_drop.Add(kv.Key);
            }
            for (int i = 0; i < s_drop.Count; i++)
            {
                var e = s_e[s_drop[i]];
                // Destroys the texture explicitly, since removing the entry alone would not
                // release it.
                if (e.Tex != null) UnityEngine.Object.Destroy(e.Tex);
                s_e.Remove(s_drop[i]);
            }
        }

        /// <summary>Destroys every portrait texture and forgets all entries.</summary>
        public static void Clear()
        {
            // A job already running keeps its Entry reference, but its result is destroyed on
            // completion because the key is gone.
            foreach (var e in s_e.Values) if (e.Tex != null) UnityEngine.Object.Destroy(e.Tex);
            s_e.Clear();
        }

        private static System.Collections.IEnumerator Job(string key, Entry e)
        {
            // Both flags are cleared in finally, so an exception in any step cannot leave the
            // queue or the entry stuck.
            s_working = true;
            e.Busy = true;
            bool waiting = false;
            float ms = 0f;
            Color32[] cut = null;
            int size = 0;
            string why = "";
            GameObject go = null;
            try
            {
                if (key.StartsWith("m:", StringComparison.Ordinal))
                {
                    string prefab = key.Substring(2);
                    // bestiary monster: reuse its bestiary portrait, else clone the prefab
                    var mf = FefBestiary.ByPrefab(prefab);
                    if (mf != null && !FefPortraits.Failed.Contains(mf.Id))
                    {
                        // While the bestiary portrait is pending, the job counts neither as a job
                        // nor as a failure; it only sets NextTry to one second later, so the entry
                        // polls once per second.
                        if (!FefPortraits.Has(mf.Id)) { FefPortraits.Request(mf.Id); waiting = true; why = "waiting for the bestiary portrait " + mf.Id; }
                        else { cut = FefPortraits.Cutout(mf.Id); size = 256; why = "bestiary portrait " + mf.Id; }
                    }
                    // A bestiary portrait marked failed falls through to cloning the prefab
                    // itself.
                    if (cut == null && !waiting)
                    {
                        var prefabGo = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                        float t = Time.realtimeSinceStartup;
                        if (prefabGo != null)
                        {
                            try { go = FefPortraits.Clone(prefabGo); go.transform.localPosition = FefPortraits.LiveOffset; }
                            catch (Exception ex) { why = "copy failed: " + ex.Message; go = null; }
                        }
                        else why = "no prefab " + prefab;
                        ms += (Time.realtimeSinceStartup - t) * 1000f;
                        if (go != null)
                        {
                            // Two frames pass between cloning the prefab and rendering it; the
                            // live-clone path waits one.
                            yield return null;
                            yield return null;
                            t = Time.realtimeSinceStartup;
                            try { cut = FefPortraits.Render(go, out why); size = 256; }
                            catch (Exception ex) { why = "render failed: " + ex.Message; }
                            ms += (Time.realtimeSinceStartup - t) * 1000f;
                        }
                    }
                }
                else
                {
                    var who = e.Who;
                    if (who == null) why = "not near";
                    else
                    {
                        float t = Time.realtimeSinceStartup;
                        Transform head = null;
                        // The look is sampled before cloning, so ShotLook describes what was
                        // actually captured. A change during the job leaves Look different and
                        // triggers a later re-shoot.
                        int look = LookOf(who);
                        try { go = FefPortraits.CloneLive(who, out head); }
                        catch (Exception ex) { why = "copy failed: " + ex.Message; go = null; }
                        ms += (Time.realtimeSinceStartup - t) * 1000f;
                        // CloneLive returned null without throwing, so the note is given a reason.
                        if (go == null && why.Length == 0) why = "nothing drawn";
                        if (go != null)
                        {
                            yield return null;
                            t = Time.realtimeSinceStartup;
                            // Head renders come back at Out size, prefab and bestiary cutouts at
                            // 256; Compose samples either down to 128.
                            try { cut = FefPortraits.RenderHead(go, head, out why); size = Out; }
                            catch (Exception ex) { why = "render failed: " + ex.Message; }
                            ms += (Time.realtimeSinceStartup - t) * 1000f;
                            if (cut != null) e.ShotLook = look;
                        }
                    }
                }
                // Jobs counts finished attempts, both successes and failures, but not bestiary
                // waits.
                if (!waiting) Jobs++;
                if (waiting) e.NextTry = Time.time + 1f;
                else if (cut != null)
                {
                    float t = Time.realtimeSinceStartup;
                    var tex = Compose(cut, size, out e.Coverage);
                    ms += (Time.realtimeSinceStartup - t) * 1000f;
                    // Checks by reference: if the key was cleared, or if it now holds a new Entry,
                    // the fresh texture belongs to nobody and is destroyed.
                    if (!s_e.TryGetValue(key, out var now) || now != e)
                        UnityEngine.Object.Destroy(tex); // dropped meanwhile
                    else
                    {
                        if (e.Tex != null) UnityEngine.Object.Destroy(e.Tex);
                        e.Tex = tex; e.At = Time.time; e.Failed = false; e.Tries = 0;
                        Made++;
                    }
                }
                else
                {
                    e.Tries++;
                    // Backoff example: on the fourth failure in a row Tries becomes 4, and the
                    // next try waits 40 s.
                    e.NextTry = Time.time + Mathf.Min(60f, 10f * e.Tries);
                    // A monster that fails with no texture is never retried. One that already had
                    // a texture keeps it, and Failed is cleared.
                    if (key.StartsWith("m:", StringComparison.Ordinal)) e.Failed = e.Tex == null;
                    // A failed re-shoot moves At forward, so the next one waits MinInterval again
                    // as well as the backoff.
                    if (e.Tex != null) e.At = Time.time;
                }
                e.Note = why + ", " + ms.ToString("0.0") + " ms";
                LastMs = ms;
            }
            finally
            {
                // The clone is destroyed whether the render succeeded, failed or threw.
                if (go != null) UnityEngine.Object.Destroy(go);
                e.Busy = false;
                s_working = false;
            }
        }

        /// <summary>The cutout where it is opaque, over a parchment disc darkening outward.</summary>
        public static Texture2D Compose(Color32[] cut, int size, out float coverage)
        {
            // Each output pixel samples the nearest cutout texel; cut must hold size*size texels.
            // With size 256, sx is 2, so output pixel 0 reads texel 1 and pixel 127 reads texel
            // 255.
            var px = new Color32[Out * Out];
            var parch = new Color(0.24f, 0.19f, 0.14f);
            var parchEdge = new Color(0.06f, 0.05f, 0.04f);
            float rad = Out * 0.5f;
            int face = 0, disc = 0;
            float sx = size / (float)Out;
            for (int j = 0; j < Out; j++)
                for (int i = 0; i < Out; i++)
                {
                    float nx = i + 0.5f - rad, ny = j + 0.5f - rad;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // One-pixel antialiased rim: pixels fully inside get alpha 1, pixels on the
                    // boundary get partial alpha, and pixels outside are transparent.
                    float edge = Mathf.Clamp01(rad - r);
                    if (edge <= 0f) { px[j * Out + i] = new Color32(0, 0, 0, 0); continue; }
                    disc++;
                    float t = r / rad;
                    // The 1.05 factor makes the background reach the dark edge colour at about 95
                    // % of the radius, slightly before the rim.
                    var bg = Color.Lerp(parch, parchEdge, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.05f)));
                    int cx = Mathf.Min(size - 1, (int)((i + 0.5f) * sx));
                    int cy = Mathf.Min(size - 1, (int)((j + 0.5f) * sx));
                    var c = cut[cy * size + cx];
                    float a = c.a / 255f;
                    // Coverage is the share of disc pixels whose cutout alpha exceeds one half.
                    if (a > 0.5f) face++;
                    Color fg = Color.Lerp(bg, new Color(c.r / 255f, c.g / 255f, c.b / 255f), a);
                    // Output alpha comes only from the disc edge, so the cutout is blended onto an
                    // opaque disc and never punches holes in it.
                    px[j * Out + i] = new Color32((byte)(fg.r * 255f), (byte)(fg.g * 255f), (byte)(fg.b * 255f), (byte)(edge * 255f));
                }
            coverage = disc > 0 ? face / (float)disc : 0f;
            var tex = new Texture2D(Out, Out, TextureFormat.RGBA32, false) { name = "fef_party_portrait" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read back
            // afterwards.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>The circle frame: a gilt ring on transparent, darker at its inner and
        /// outer edge. Cached.</summary>
        public static Sprite Ring()
        {
            if (s_ring != null) return s_ring;
            var px = new Color32[Out * Out];
            // The ring is 10.88 px wide, inside the outer 64 px radius.
            float rad = Out * 0.5f, outer = rad, inner = outer - 10.88f;
            Color dark = new Color(0.42f, 0.29f, 0.1f), gold = new Color(0.8f, 0.62f, 0.27f), warm = new Color(1f, 0.9f, 0.58f);
            for (int j = 0; j < Out; j++)
                for (int i = 0; i < Out; i++)
                {
                    float nx = i + 0.5f - rad, ny = j + 0.5f - rad;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Antialiases both the outer and the inner boundary by one pixel each.
                    float cov = Mathf.Clamp01(outer - r) * Mathf.Clamp01(r - inner + 1f);
                    if (cov <= 0f) { px[j * Out + i] = new Color32(0, 0, 0, 0); continue; }
                    float band = Mathf.Clamp01((r - inner) / (outer - inner));
                    // band runs from 0 at the inner edge to 1 at the outer edge; hi peaks at band
                    // 0.45 and falls to 0 at 0.95.
                    float hi = 1f - Mathf.Abs(band - 0.45f) * 2f;
                    // Light from the upper left (-0.6, 0.8): facet is 1 on that side and 0
                    // opposite, which brightens the highlight unevenly.
                    float facet = Vector2.Dot(new Vector2(nx, ny) / Mathf.Max(1f, r), new Vector2(-0.6f, 0.8f)) * 0.5f + 0.5f;
                    var col = Color.Lerp(dark, gold, Mathf.Clamp01(hi * 1.2f));
                    col = Color.Lerp(col, warm, Mathf.Clamp01(hi) * facet * 0.75f);
                    if (band < 0.12f || band > 0.9f) col *= 0.55f;
                    px[j * Out + i] = new Color32((byte)(col.r * 255f), (byte)(col.g * 255f), (byte)(col.b * 255f), (byte)(cov * 255f));
                }
            var tex = new Texture2D(Out, Out, TextureFormat.RGBA32, false) { name = "fef_party_ring" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return s_ring = Sprite.Create(tex, new Rect(0, 0, Out, Out), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>A soft white disc (tinted per use), cheap and cached.</summary>
        public static Sprite Disc()
        {
            if (s_disc != null) return s_disc;
            // Alpha falls off over one pixel at the 32 px radius; colour stays white so callers
            // can tint it.
            int n = 64; float rad = 32f;
            var px = new Color32[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    float nx = i + 0.5f - rad, ny = j + 0.5f - rad;
                    float c = Mathf.Clamp01(rad - Mathf.Sqrt(nx * nx + ny * ny));
                    px[j * n + i] = new Color32(255, 255, 255, (byte)(c * 255f));
                }
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "fef_party_disc" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return s_disc = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }
    }

    public class FefPartyPortraitRunner : MonoBehaviour
    {
        private void Update()
        {
            // Exceptions are logged and swallowed, so one bad frame does not stop the Update loop;
            // Tick runs again next frame.
            try { FefPartyPortraits.Tick(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Party portraits: " + e.Message); }
        }
    }

}
