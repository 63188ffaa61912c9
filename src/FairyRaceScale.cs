using BepInEx;
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Utils;
using Transform = UnityEngine.Transform;

namespace FairyRace
{
    /// <summary>
    /// Where a look part sits on a race and what it was measured against, for judging its placement
    /// and skin coverage.
    /// </summary>
    public class RaceFit
    {
        public LookPart Part;
        public bool HasPos;
        public Vector3 Pos;
        /// <summary>The racial model's own body: its pieces will sit on its surface.
        /// null: a stock model, planted by the base size of the race.</summary>
        public GearBody Body;
        public string Bone;                        // the bone name handed to the harness
        public Vector3 BonePos;                    // where that bone was taken from
        public bool Mirrored;
        /// <summary>
        /// Needs both a body and a surface on it; without them Skin gives NaN instead of probing.
        /// </summary>
        public bool HasBody => Body != null && Body.HasSurf;
        /// <summary>Model -> visual-root space: turns a point or direction on the part
        /// into the space of the racial body it is measured against.</summary>
        public Matrix4x4 PartToVisual = Matrix4x4.identity;
        /// <summary>How the place was judged: the harness in use, each probe's hit or
        /// miss, the verdict.</summary>
        public string Info = "";
        /// <summary>Skin coverage of a spot viewed from dir, on the racial body.
        /// NaN without a racial model to measure.</summary>
        public float Skin(Vector3 p, Vector3 dir, float r = 0.016f, float win = 0.08f)
        {
            if (!HasBody) return float.NaN;
            // The point takes the matrix's translation; the direction below does not, and is
            // renormalized because any scale in the matrix would change its length.
            var a = PartToVisual.MultiplyPoint3x4(p);
            var b = PartToVisual.MultiplyVector(dir).normalized;
            return FefRaceParts.Exit(Body, a, b, r, win);
        }
    }

    public static class FefRaceShape
    {
        /// <summary>How a kind grows away from its anchor, and the range of that growth.</summary>
        public enum CurlKind { None, Curl, Angle }
        public static int Rebuilds, Reshaped;
        /// <summary>
        /// Scale, Len and Wid share 0.7 to 1.3. Curl kinds multiply their curl by 0.4 to 1.6. Angle
        /// kinds add up to 25 either way to the part's roll, in the same units as its Rot.
        /// </summary>
        public const float Min = 0.7f, Max = 1.3f, CurlMin = 0.4f, CurlMax = 1.6f, AngleMax = 25f;
        // Whole body: how far the race height may go.
        public const float HeightMin = 0.85f, HeightMax = 1.15f;

        /// <summary>
        /// A null or empty kind and "glider" are never reshaped.
        /// </summary>
        public static bool Shapeable(string kind) => !string.IsNullOrEmpty(kind) && kind != "glider";
        public static bool Shapeable(LookPart p) => p != null && Shapeable(p.Kind) && !IsGeneratedKit(p);

        /// <summary>Head plates built from a model: their fit is the generated one, so they
        /// are not reshaped.</summary>
        public static bool IsGeneratedKit(LookPart p) =>
            p != null && p.Kind == "plate" && p.Bone == "Head" && !string.IsNullOrEmpty(p.Model);

        /// <summary>Which axes mean anything for a kind.</summary>
        public static bool HasLen(string kind) => kind != "shell" && kind != "dragonwing" && kind != "orb";
        public static bool HasWid(string kind) => kind != "dragonwing" && kind != "claw" && kind != "cuff";
        /// <summary>
        /// Curl kinds scale their Curl, Angle kinds offset their roll, and None kinds have Curl
        /// pinned to 1 by Clamp.
        /// </summary>
        public static CurlKind CurlOf(string kind)
        {
            switch (kind)
            {
                case "horn": case "tail": case "tusk": case "beak": case "trunk":
                    return CurlKind.Curl;
                case "ear": case "fin":               // swept by their roll: folded back or forward
                    return CurlKind.Angle;
                default: return CurlKind.None;
            }
        }

        /// <summary>
        /// The neutral curl is 0 for Angle kinds, since it is an added offset, and 1 for the rest,
        /// since it is a multiplier.
        /// </summary>
        public static PartShape Identity(string kind) => new PartShape
            { Scale = 1f, Len = 1f, Wid = 1f, Curl = CurlOf(kind) == CurlKind.Angle ? 0f : 1f };
        /// <summary>
        /// The 0.001 tolerance lets values rounded to three places by Format still count as
        /// neutral.
        /// </summary>
        public static bool IsIdentity(string kind, PartShape s)
        {
            var foc = Identity(kind);
            return Mathf.Abs(s.Scale - foc.Scale) < 0.001f && Mathf.Abs(s.Len - foc.Len) < 0.001f
                && Mathf.Abs(s.Wid - foc.Wid) < 0.001f && Mathf.Abs(s.Curl - foc.Curl) < 0.001f;
        }
        /// <summary>
        /// Pinning Curl to 1 for None kinds keeps a stray curl in a save from making the shape look
        /// non-neutral. Example: Scale 2 becomes 1.3.
        /// </summary>
        public static PartShape Clamp(string kind, PartShape s)
        {
            s.Scale = Mathf.Clamp(s.Scale, Min, Max);
            s.Len = Mathf.Clamp(s.Len, Min, Max);
            s.Wid = Mathf.Clamp(s.Wid, Min, Max);
            switch (CurlOf(kind))
            {
                case CurlKind.Curl: s.Curl = Mathf.Clamp(s.Curl, CurlMin, CurlMax); break;
                case CurlKind.Angle: s.Curl = Mathf.Clamp(s.Curl, -AngleMax, AngleMax); break;
                default: s.Curl = 1f; break;
            }
            return s;
        }

        public static string Format(string kind, PartShape s)
        {
            s = Clamp(kind, s);
            // A neutral shape is stored as an empty string, the same as no setting, and Parse
            // reads it back as neutral.
            if (IsIdentity(kind, s)) return "";
            // Invariant culture keeps the decimal point a "." on every locale. Example: 1.2, 0.9,
            // 1, 1.5 packs as "1.2|0.9|1|1.5".
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return s.Scale.ToString("0.###", c) + "|" + s.Len.ToString("0.###", c) + "|"
                + s.Wid.ToString("0.###", c) + "|" + s.Curl.ToString("0.###", c);
        }
        /// <summary>A setting's worth back out, clamped: an old save with no shape, a
        /// corrupt string, or a file edited by hand, all read as a clean one.</summary>
        public static PartShape Parse(string kind, string packed)
        {
            var r = Identity(kind);
            if (string.IsNullOrEmpty(packed)) return r;
            var f = packed.Split('|');
            float P(int i, float d)
            {
                // Missing or unreadable fields keep the neutral value. NaN is refused here because
                // Clamp would pass it through unchanged; infinities are clamped. Example: "1.1|x"
                // gives Scale 1.1 with Len, Wid and Curl neutral.
                if (f.Length <= i || !float.TryParse(f[i],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v)
                    || float.IsNaN(v)) return d;
                return v;
            }
            r.Scale = P(0, r.Scale); r.Len = P(1, r.Len); r.Wid = P(2, r.Wid); r.Curl = P(3, r.Curl);
            return Clamp(kind, r);
        }

        public static PartShape Get(Player p, string kind) => Parse(kind, PlayerAppearanceCustom.GetShapeRaw(p, kind));

        /// <summary>
        /// The stable hash gives every process the same key for this name.
        /// </summary>
        public static readonly int ZVisualScale = "fairyrace.vscale".GetStableHashCode();

        /// <summary>
        /// Each kind once, in part order: two horns in a spec share one setting.
        /// </summary>
        public static List<string> Kinds(LookSpec spec)
        {
            var r = new List<string>();
            if (spec == null) return r;
            foreach (var pt in spec.Parts)
                if (Shapeable(pt) && !r.Contains(pt.Kind)) r.Add(pt.Kind);
            return r;
        }

        /// <summary>The shape settings only, packed: kind=value; for every shapeable kind
        /// that has a setting.</summary>
        public static string Signature(Player p, LookSpec spec)
        {
            if (p == null || spec == null) return "";
            var s = "";
            foreach (var k in Kinds(spec))
            {
                var raw = PlayerAppearanceCustom.GetShapeRaw(p, k);
                if (!string.IsNullOrEmpty(raw)) s += k + "=" + raw + ";";
            }
            return s;
        }

        /// <summary>The part scaled about its own anchor. Its pose never moves: a horn
        /// lengthened at its root sits exactly where the stock horn sat.</summary>
        public static LookPart Apply(LookPart p, PartShape s)
        {
            // An untouched part is returned as the same instance. Any change goes to a clone so
            // the shared spec part is never altered.
            if (p == null || !Shapeable(p) || IsIdentity(p.Kind, s)) return p;
            s = Clamp(p.Kind, s);
            var np = FefRaceParts.Clone(p);
            // Length and width follow the race scale; the axes the kind has carry their own.
            float mul(float own) => s.Scale * own;
            // Example: a horn at Scale 1.2, Len 1.1, Wid 0.9 gives along 1.32 and across 1.08. A
            // shell has no length axis, so its along is just 1.2.
            float along = mul(HasLen(p.Kind) ? s.Len : 1f);
            float across = mul(HasWid(p.Kind) ? s.Wid : 1f);
            np.Len = p.Len * along; np.Wid = p.Wid * across;
            np.Rad = p.Rad * across; np.Thick = p.Thick * across;   // every kind uses one of them
            switch (CurlOf(p.Kind))
            {
                case CurlKind.Curl: np.Curl = p.Curl * s.Curl; break;
                // The angle is added to the part's roll, and to its open pose if it has one.
                case CurlKind.Angle:
                    // Only the roll, z, moves; pitch and yaw stay as authored.
                    np.Rot = new Vector3(p.Rot.x, p.Rot.y, p.Rot.z + s.Curl);
                    if (p.HasOpen) np.Open = new Vector3(p.Open.x, p.Open.y, p.Open.z + s.Curl);
                    break;
            }
            // Counts only the parts that were actually cloned.
            Reshaped++;
            return np;
        }

        // ---------------- whole body ----------------
        public static float HeightFor(Player p)
        {
            // No player, or any stored value, ends up between 0.85 and 1.15.
            if (p == null) return 1f;
            return Mathf.Clamp(PlayerAppearanceCustom.GetHeight(p), HeightMin, HeightMax);
        }
        /// <summary>The height last applied to each player's visual root, held weakly so a
        /// player that is gone drops out.</summary>
        private class Box { public float V = 1f; }
        /// <summary>
        /// The weak table does not keep a player alive; its entry goes when the player is
        /// collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Box> s_applied = new ConditionalWeakTable<Player, Box>();
        /// <summary>
        /// 1 when nothing was recorded, which is the same as no height applied.
        /// </summary>
        public static float AppliedHeight(Player p) =>
            p != null && s_applied.TryGetValue(p, out var h) ? h.V : 1f;
        public static void NoteApplied(Player p, float h)
        { if (p != null) s_applied.GetValue(p, _ => new Box()).V = h; }
        /// <summary>Reland the visual root on the height it is meant to have: divide out
        /// the height applied before and hand the rest back to the race scaling.</summary>
        public static void ReapplyHeight(Player p)
        {
            var t = p != null ? p.transform.Find("Visual") : null;
            if (t == null) return;
            // Only x is read, so the root's scale is taken as uniform. The 0.01 floor keeps the
            // division off zero. Example: x 0.99 under height 1.1 hands 0.9 back.
            float old = Mathf.Max(0.01f, AppliedHeight(p));
            RaceVisuals.ApplyScale(p, t.localScale.x / old);
        }
    }
}
