/*
 * Converts per-part shape variance between bounded values and a packed string, and applies it to
 * part geometry. Each part kind decides which of scale, length, width and curl apply, and Clamp
 * bounds every field. Format and Parse convert to and from text, with a neutral shape written as
 * empty text. Apply turns a parsed shape into a scaled clone of a LookPart and counts each
 * reshape. Body height is read clamped for each player, and the last applied height is kept in a
 * weak table so ReapplyHeight can divide it out of the current Visual scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using static Jotunn.Configs.CreatureConfig;
using static Jotunn.Configs.ItemConfig;
using static Jotunn.Configs.StatusEffectConfig;

namespace FairyRace
{
    /// <summary>Pure shaping for per-part variance and body height: a neutral default, clamps and the packed text form.</summary>
    public static class FefRaceShape
    {
        public const float Min = 0.7f, Max = 1.3f;
        public const float CurlMin = 0.4f, CurlMax = 1.6f, AngleMax = 25f;
        public const float HeightMin = 0.85f, HeightMax = 1.15f;
        public static int Rebuilds, Reshaped;

        /// <summary>
        /// Null, empty and "glider" kinds are never reshaped; both Apply and Kinds filter through
        /// this.
        /// </summary>
        public static bool Shapeable(string kind) => !string.IsNullOrEmpty(kind) && kind != "glider";
        public static bool HasLen(string kind) => kind != "shell" && kind != "dragonwing" && kind != "orb";
        public static bool HasWid(string kind) => kind != "dragonwing" && kind != "claw" && kind != "cuff";
        public enum CurlKind { None, Curl, Angle }
        public static CurlKind CurlOf(string kind)
        {
            switch (kind)
            {
                case "horn": case "tail": case "tusk": case "beak": case "trunk": return CurlKind.Curl;
                case "ear": case "fin": return CurlKind.Angle; // rest angle delta: -25..25, neutral 0 = no delta
                default: return CurlKind.None;
            }
        }
        /// <summary>
        /// Angle kinds treat Curl as an added number of degrees, so their neutral value is 0. Curl
        /// kinds multiply by it, so theirs is 1. Kinds with neither also get 1, which matches what
        /// Clamp forces.
        /// </summary>
        public static PartShape Identity(string kind) => new PartShape { Scale = 1, Len = 1, Wid = 1, Curl = CurlOf(kind) == CurlKind.Angle ? 0 : 1 };
        public static bool IsIdentity(string kind, PartShape s)
        {
            PartShape i = Identity(kind);
            // The 0.001 tolerance lets tiny float drift from editing or parsing still count as
            // neutral.
            return Mathf.Abs(s.Scale - i.Scale) < 0.001f && Mathf.Abs(s.Len - i.Len) < 0.001f && Mathf.Abs(s.Wid - i.Wid) < 0.001f && Mathf.Abs(s.Curl - i.Curl) < 0.001f;
        }
        public static PartShape Clamp(string kind, PartShape s)
        {
            s.Scale = Mathf.Clamp(s.Scale, Min, Max); s.Len = Mathf.Clamp(s.Len, Min, Max); s.Wid = Mathf.Clamp(s.Wid, Min, Max);
            CurlKind c = CurlOf(kind);
            // Example: an ear with Curl 40 becomes 25, and a horn with 2 becomes 1.6.
            s.Curl = c == CurlKind.Angle ? Mathf.Clamp(s.Curl, -AngleMax, AngleMax) : c == CurlKind.Curl ? Mathf.Clamp(s.Curl, CurlMin, CurlMax) : 1;
            return s;
        }
        // Variance encoding: "" = neutral.  Otherwise four '|'-separated invariant-culture floats.
        public static string Format(string kind, PartShape s)
        {
            // Clamping before the identity test means a value that clamps back to neutral still
            // formats as "".
            s = Clamp(kind, s);
            if (IsIdentity(kind, s)) return "";
            CultureInfo c = CultureInfo.InvariantCulture;
            // Example: Scale 1.1, Len 0.95, Wid 1 and Curl 1 give "1.1|0.95|1|1".
            return s.Scale.ToString("0.###", c) + "|" + s.Len.ToString("0.###", c) + "|" + s.Wid.ToString("0.###", c) + "|" + s.Curl.ToString("0.###", c);
        }
        public static PartShape Parse(string kind, string packed)
        {
            PartShape s = Identity(kind);
            if (string.IsNullOrEmpty(packed)) return s;
            string[] f = packed.Split('|');
            // A missing, unparsable or NaN field keeps that field's identity default, so "1.2"
            // alone sets only Scale. An infinity still parses and is then bounded by Clamp.
            float P(int i, float d) => f.Length > i && float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && !float.IsNaN(v) ? v : d;
            s.Scale = P(0, s.Scale); s.Len = P(1, s.Len); s.Wid = P(2, s.Wid); s.Curl = P(3, s.Curl);
            return Clamp(kind, s);
        }
        public static PartShape Get(Player p, string kind) => Parse(kind, PlayerAppearanceCustom.GetShapeRaw(p, kind));
        public static List<string> Kinds(LookSpec spec)
        {
            List<string> r = new List<string>();
            if (spec == null) return r;
            // Duplicate kinds are dropped and first-appearance order is kept, so Signature builds
            // its entries in a fixed order.
            foreach (LookPart q in spec.Parts) if (Shapeable(q.Kind) && !r.Contains(q.Kind)) r.Add(q.Kind);
            return r;
        }
        /// <summary>Canonical signature of THIS player's accepted shape entries, restricted to the kinds the spec has. Empty for a pure spec.</summary>
        public static string Signature(Player p, LookSpec spec)
        {
            if (p == null || spec == null) return "";
            string sig = "";
            // Only non-empty raw entries are added, as text such as "horn=1.1|1|1|1;". The raw
            // text is used unparsed.
            foreach (string k in Kinds(spec)) { string raw = PlayerAppearanceCustom.GetShapeRaw(p, k); if (!string.IsNullOrEmpty(raw)) sig += k + "=" + raw + ";"; }
            return sig;
        }
        // Geometry scaling per part.  Neutral/pure returns the ORIGINAL object.
        public static LookPart Apply(LookPart p, PartShape s)
        {
            if (p == null || !Shapeable(p.Kind) || IsIdentity(p.Kind, s)) return p;
            s = Clamp(p.Kind, s);
            LookPart o = FefRaceParts.Clone(p);
            // Example: a horn with Scale 1.2 and Len 0.8 gets ax = 0.96, so Len is multiplied by
            // 0.96. Width, radius and thickness are multiplied by 1.2 times Wid.
            float ax = s.Scale * (HasLen(p.Kind) ? s.Len : 1), ay = s.Scale * (HasWid(p.Kind) ? s.Wid : 1);
            o.Len = p.Len * ax; o.Wid = p.Wid * ay; o.Rad = p.Rad * ay; o.Thick = p.Thick * ay;
            switch (CurlOf(p.Kind))
            {
                case CurlKind.Curl: o.Curl = p.Curl * s.Curl; break;
                case CurlKind.Angle:
                    // The angle delta is added to z, and also to the open pose when the part has
                    // one, so both poses tilt by the same amount.
                    o.Rot = new Vector3(p.Rot.x, p.Rot.y, p.Rot.z + s.Curl);
                    if (p.HasOpen) o.Open = new Vector3(p.Open.x, p.Open.y, p.Open.z + s.Curl);
                    break;
            }
            // Only the clones made here are counted; parts returned unchanged are not.
            Reshaped++;
            return o;
        }
        public static readonly int ZVisualScale = "fairyrace.vscale".GetStableHashCode();
        /// <summary>
        /// ConditionalWeakTable entries do not keep their Player key alive.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, Box> s_applied = new System.Runtime.CompilerServices.ConditionalWeakTable<Player, Box>();
        class Box { public float V = 1f; }
        public static float HeightFor(Player p) => p == null ? 1 : Mathf.Clamp(PlayerAppearanceCustom.GetHeight(p), HeightMin, HeightMax);
        public static float AppliedHeight(Player p) => p != null && s_applied.TryGetValue(p, out Box b) ? b.V : 1;
        /// <summary>
        /// The first call for a player creates its Box, and later calls overwrite its value.
        /// </summary>
        public static void NoteApplied(Player p, float h) { if (p != null) s_applied.GetValue(p, _ => new Box()).V = h; }

        /// <summary>Re-apply the recorded height to the CURRENT Visual.</summary>
        public static void ReapplyHeight(Player p)
        {
            Transform tf = p != null ? p.transform.Find("Visual") : null;
            if (tf == null) return;
            // The 0.01 floor prevents division by zero. With no record, AppliedHeight gives 1.
            float cur = Mathf.Max(0.01f, AppliedHeight(p));
            // Example: with localScale.x at 1.1 and a recorded height of 1.1, this passes 1.0.
            RaceVisuals.ApplyScale(p, tf.localScale.x / cur);
        }
    }
}
