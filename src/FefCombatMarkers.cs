using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace {
    // The red/green marker system, entirely local - nothing here is a ZNetView or crosses the network.
    // Red = an enemy on the fight's roster. Green = a player still in the fight, or a friendly creature.
    // The creature whose turn it is gets a brighter, wider ring.
    // Who's an enemy comes from FefCombat's per-fight ROSTER; only that decides friend vs foe.
    public static class FefCombatMarkers
    {
        private class Ring { public LineRenderer L; public bool Enemy, Cur; public float Rad; public bool Spiked; }
        private static readonly Dictionary<Character, Ring> s_rings = new Dictionary<Character, Ring>();
        private static readonly Dictionary<Character, bool> s_want = new Dictionary<Character, bool>();
        private static readonly HashSet<string> s_listed = new HashSet<string>();
        private static readonly List<Character> s_ringKeys = new List<Character>();
        // ZDOID strings cached per Character so the 4 Hz refresh doesn't re-allocate one per creature per pass.
        // Stale entries are harmless (a listed key is only ever matched against live keys), and the
        // whole thing is dropped when it grows large enough to be worth the memory.
        private static readonly Dictionary<Character, string> s_keys = new Dictionary<Character, string>();
        private static float s_next;
        private static Material s_mat;

        // Colour-blind safe palette (red+green alone is unreadable): vermilion enemy + spiked ring,
        // bluish-green ally. Blue-collapse swaps the ally hue and the allied figures to a blue.
        public static Color EnemyColor => FefAccessibility.Swap(new Color(0.95f, 0.18f, 0.12f, 0.9f), false);
        public static Color AllyColor => FefAccessibility.Swap(new Color(0.25f, 0.95f, 0.30f, 0.9f), true);

        // QA accessors (FefSelfTest): live counts + per-entity state, all local data.
        public static int Count => s_rings.Count(kv => kv.Key != null && kv.Value.L != null && kv.Value.L.enabled);
        public static int Enemies => s_rings.Count(kv => kv.Key != null && kv.Value.L != null && kv.Value.L.enabled && kv.Value.Enemy);
        public static int Allies => s_rings.Count(kv => kv.Key != null && kv.Value.L != null && kv.Value.L.enabled && !kv.Value.Enemy);
        public static bool IsEnemyMarked(Character c) { return c != null && s_rings.TryGetValue(c, out Ring r) && r.L != null && r.L.enabled && r.Enemy; }
        public static bool IsAllyMarked(Character c) { return c != null && s_rings.TryGetValue(c, out Ring r) && r.L != null && r.L.enabled && !r.Enemy; }

        // Rings follow their creature on every call; which creatures are marked is refreshed at 4 Hz.
        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (!FefCombat.Active || me == null || !FefCombat.InFight(me.transform.position)
                || (FefCombat.ShowMarkers != null && !FefCombat.ShowMarkers.Value))
            {
                // Leaving the fight, losing the local player or turning markers off destroys every
                // ring at once.
                if (s_rings.Count > 0) { Clear(); }
                return;
            }
            foreach (var kv in s_rings)
            {
                if (kv.Key != null && kv.Value.L != null)
                { kv.Value.L.transform.position = kv.Key.transform.position + Vector3.up * 0.08f; }
            }
            // Repositioning above runs every call, but the marker set is recomputed at most every
            // 0.25 s.
            if (Time.time < s_next) { return; }
            s_next = Time.time + 0.25f;

            Dictionary<Character, bool> want = s_want; want.Clear();
            HashSet<string> listed = s_listed; listed.Clear();
            foreach (FefCombat.Entry e in FefCombat.Order)
            {
                if (!e.Gone && e.Key != null) { listed.Add(e.Key); }
            }
            // Past 1024 cached keys the whole cache is dropped and rebuilt lazily by KeyOf on the
            // next passes.
            if (s_keys.Count > 1024) { s_keys.Clear(); }
            FefCombat.Entry cur = FefCombat.Current;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !FefCombat.InFight(c.transform.position)) { continue; }
                if (c is Player pp)
                {
                    // A player is only ringed while not listed in FefCombat.DmOut, and always
                    // green; no player is ever marked as an enemy.
                    if (!FefCombat.DmOut.Contains(pp.GetPlayerName())) { want[c] = false; }
                    continue;
                }
                // Friendly creatures are allies; of the rest only the roster's are enemies, so nothing
                // off the roster (wolves, boars, ...) is ever lit.
                string key = KeyOf(c);
                bool enemy = listed.Contains(key);
                // Friendliness is checked before the roster, so a friendly creature that is also
                // listed still gets a green ring.
                if (FefCombat.IsFriendly(c)) { want[c] = false; }
                else if (enemy) { want[c] = true; }
            }

            s_ringKeys.Clear();
            foreach (Character k in s_rings.Keys) { s_ringKeys.Add(k); }
            for (int i = 0; i < s_ringKeys.Count; i++)
            {
                Character k = s_ringKeys[i];
                // Keys are copied into s_ringKeys first so rings can be removed from s_rings
                // without changing the dictionary while it is being enumerated.
                if (k == null || !want.ContainsKey(k)) { KillRing(s_rings[k]); s_rings.Remove(k); }
            }
            foreach (var kv in want)
            {
                Character c = kv.Key;
                // A player's turn is matched by name, case-insensitively; a creature's turn is
                // matched by the same ZDOID key the roster uses.
                bool isCur = cur != null && (cur.IsPlayer
                    ? (c is Player pl && cur.Name.Equals(pl.GetPlayerName(), StringComparison.OrdinalIgnoreCase))
                    : cur.Key == KeyOf(c));
                if (!s_rings.TryGetValue(c, out Ring r) || r.L == null)
                {
                    r = Make(c);
                    s_rings[c] = r;
                }
                // Restyling only on a change avoids resetting colours every refresh; the enabled
                // check restyles a freshly made ring, whose colour and width are not yet set.
                if (r.Enemy != kv.Value || r.Cur != isCur || !r.L.enabled) { Style(r, kv.Value, isCur); }
            }
        }

        private static string KeyOf(Character c)
        {
            ZDOID id = c.GetZDOID();
            // A creature with no ZDOID is not cached; every such creature maps to the same key, so
            // a roster key built the same way would match all of them.
            if (id == ZDOID.None) { return "c:" + id; }
            if (s_keys.TryGetValue(c, out string k) && k != null) { return k; }
            return s_keys[c] = "c:" + id;
        }

        // Rings are plain local objects, born at the creature's current position so there is no
        // visible spawn-lag frame before the next reposition.
        private static Ring Make(Character c)
        {
            // One shared material serves every ring and is created once, on first use.
            if (s_mat == null) { s_mat = new Material(Shader.Find("Sprites/Default")); }
            var go = new GameObject("FEF_SideRing") { transform = { position = c.transform.position + Vector3.up * 0.08f } };
            var lr = go.AddComponent<LineRenderer>();
            // Local space: the line is only ever a circle around the ring object, which follows the creature.
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.material = s_mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            // Ring radius is the creature radius plus 0.35, clamped to 0.6..4; e.g. radius 0.5
            // gives 0.85, radius 5 gives 4.
            float rad = Mathf.Clamp(c.GetRadius() + 0.35f, 0.6f, 4f);
            Ring r = new Ring { L = lr, Rad = rad };
            Shape(r, false);
            return r;
        }

        // spiked = the redundant enemy cue: a star instead of a circle, for vermilion/green colour-blindness.
        private static void Shape(Ring r, bool spiked)
        {
            // The plain circle uses 40 points; the spiked ring uses 48, a multiple of 4, so the
            // spikes are spaced evenly.
            int points = spiked ? 48 : 40;
            r.L.positionCount = points;
            for (int i = 0; i < points; i++)
            {
                float ang = (float)i / points * Mathf.PI * 2f;
                // Every fourth point sits 22% further out, so 48 points give 12 spikes; e.g. Rad
                // 1.0 puts spike tips at 1.22.
                float rad = spiked && (i % 4) == 0 ? r.Rad * 1.22f : r.Rad;
                r.L.SetPosition(i, new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad));
            }
            r.Spiked = spiked;
        }

        private static void Style(Ring r, bool enemy, bool cur)
        {
            r.Enemy = enemy; r.Cur = cur;
            // Spikes only appear on enemies and only while FefAccessibility.Cues is on; allies
            // always stay circles.
            bool spiked = enemy && FefAccessibility.Cues;
            if (spiked != r.Spiked) { Shape(r, spiked); }
            Color col = enemy ? EnemyColor : AllyColor;
            // The acting creature's colour moves a quarter of the way toward white and its line
            // doubles in width.
            if (cur) { col = Color.Lerp(col, Color.white, 0.25f); }
            r.L.startColor = r.L.endColor = col;
            r.L.widthMultiplier = cur ? 0.16f : 0.08f;
            r.L.enabled = true;
        }

        private static void KillRing(Ring r)
        {
            if (r?.L != null) { UnityEngine.Object.Destroy(r.L.gameObject); }
        }

        public static void Clear()
        {
            foreach (Ring r in s_rings.Values) { KillRing(r); }
            s_rings.Clear();
            // Clearing the key cache with the rings means a later fight starts with fresh ZDOID
            // strings.
            s_keys.Clear();
        }
    }
}
