using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Accessibility: interface and text scaling, and the modes that change which colours good/bad use and make
    /// unclear states readable without them.
    /// </summary>
    public static class FefAccessibility
    {
        public static ConfigEntry<float> TextScale;
        public static ConfigEntry<FefColorblindMode> ColorblindMode;

        public static void Bind(ConfigFile cfg)
        {
            TextScale = cfg.Bind("1 Interface", "TextScale",
                1f, new ConfigDescription("Text size in the mod's windows (1 = normal). Scales the text only; [1 Interface] Scale scales whole windows.", new AcceptableValueRange<float>(0.8f, 1.6f)));
            ColorblindMode = cfg.Bind("1 Interface", "ColorblindMode", FefColorblindMode.Off,
                "Colours the mod uses for good / bad (success and failure, allies and enemies, health and durability): Off = green / red; Deuteranopia or Protanopia = blue / orange; Tritanopia = teal / pink. Any mode also adds letter or shape cues where colour alone told them apart.");
        }

        /// <summary>
        /// The interface scale toggle's multiplier, clamped so a bad config can't blank the UI.
        /// </summary>
        public static float UiScale
        {
            get
            {
                float v = FefV135Extra.UiScale != null ? FefV135Extra.UiScale.Value : 1f;
                // NaN would slip past the clamp and scale the GUI to nothing, so it falls back to
                // 1.
                return float.IsNaN(v) ? 1f : Mathf.Clamp(v, 0.75f, 2f);
            }
        }

        /// <summary>
        /// Combines the screen-based window scale with the interface scale.
        /// </summary>
        public static float Combine(float screenScale, float ui) => screenScale * ui;

        public static Matrix4x4 MatrixFor(float scale) => Matrix4x4.Scale(new Vector3(scale, scale, 1f));

        public static float GuiScale => Combine(FairyGuiScale.Scale, UiScale);

        /// <summary>
        /// Lift the matrix so the windows' own units are whatever the effective scale makes them, returning
        /// the unscaled width and height to draw in.
        /// </summary>
        public static Matrix4x4 PushGui(out float sw, out float sh)
        {
            Matrix4x4 before = GUI.matrix;
            float k = GuiScale;
            GUI.matrix = MatrixFor(k);
            // Dividing by k gives the screen size in scaled units: at k = 2 a 1920-wide screen
            // draws as 960.
            sw = Screen.width / k;
            sh = Screen.height / k;
            return before;
        }

        /// <summary>
        /// The text slider, clamped like <see cref="UiScale"/> so a bad config can't blank the windows.
        /// </summary>
        public static float Text
        {
            get
            {
                float v = TextScale != null ? TextScale.Value : 1f;
                return float.IsNaN(v) ? 1f : Mathf.Clamp(v, 0.8f, 1.6f);
            }
        }

        /// <summary>
        /// A GUIStyle font size scaled with the text slider. Sizes <c>0</c> mean Unity's default (16).
        /// </summary>
        public static int ScaledSize(int baseSize, float k, int zeroSize = 16)
        {
            // At a scale of 1 the stored size is kept as is, so a 0 (Unity's default) stays 0 and
            // is not pinned to 16.
            if (Mathf.Abs(k - 1f) < 0.001f)
            {
                return baseSize;
            }
            int b = baseSize > 0 ? baseSize : zeroSize;
            // Sizes never go below 6: 10 at 0.5 becomes 6, and 0 at 1.2 becomes 19.
            return Mathf.Max(6, Mathf.RoundToInt(b * k));
        }

        /// <summary>
        /// Caches a GUIStyle set's base font sizes and re-scales them when the slider moves.
        /// </summary>
        public sealed class FontScaler
        {
            private readonly GUIStyle[] _styles;
            private readonly int[] _base;
            private readonly int _zero;
            private float _applied = 1f;

            public FontScaler(int zeroSize, params GUIStyle[] styles)
            {
                _zero = zeroSize > 0 ? zeroSize : 16;
                _styles = styles ?? new GUIStyle[0];
                _base = new int[_styles.Length];
                for (int i = 0; i < _styles.Length; i++)
                {
                    // Base sizes are read once here, so each rescale works from these and errors
                    // don't build up over repeated moves.
                    _base[i] = _styles[i] != null ? _styles[i].fontSize : 0;
                }
            }

            public float Applied => _applied;

            public void Apply() => Apply(FefAccessibility.Text);

            public void Apply(float k)
            {
                // Skips the work when the scale hasn't changed since the last apply.
                if (Mathf.Abs(k - _applied) < 0.001f)
                {
                    return;
                }
                _applied = k;
                for (int i = 0; i < _styles.Length; i++)
                {
                    if (_styles[i] != null)
                    {
                        _styles[i].fontSize = FefAccessibility.ScaledSize(_base[i], k, _zero);
                    }
                }
            }
        }

        public static FefColorblindMode Mode => ColorblindMode != null ? ColorblindMode.Value : FefColorblindMode.Off;

        public static bool Cues => Mode != FefColorblindMode.Off;

        public static Color GoodFor(FefColorblindMode m)
        {
            switch (m)
            {
                case FefColorblindMode.Deuteranopia:
                    return new Color(0.45f, 0.7f, 1f);
                case FefColorblindMode.Protanopia:
                    return new Color(0.4f, 0.68f, 1f);
                case FefColorblindMode.Tritanopia:
                    return new Color(0.3f, 0.85f, 0.85f);
                default:
                    return OffGood;
            }
        }

        public static Color BadFor(FefColorblindMode m)
        {
            switch (m)
            {
                case FefColorblindMode.Deuteranopia:
                    return new Color(1f, 0.62f, 0.15f);
                case FefColorblindMode.Protanopia:
                    return new Color(1f, 0.78f, 0.2f);
                case FefColorblindMode.Tritanopia:
                    return new Color(1f, 0.35f, 0.55f);
                default:
                    return OffBad;
            }
        }

        public static Color Good => GoodFor(Mode);

        public static Color Bad => BadFor(Mode);

        /// <summary>
        /// The colour to draw good/bad with: the mode's colour with the original's alpha kept, or the original
        /// itself when the mode is off.
        /// </summary>
        public static Color Swap(Color original, bool good)
        {
            FefColorblindMode m = Mode;
            if (m == FefColorblindMode.Off)
            {
                return original;
            }
            Color c = good ? GoodFor(m) : BadFor(m);
            // The alpha is kept so that fades and translucent overlays still work.
            c.a = original.a;
            return c;
        }

        /// <summary>
        /// The text cue for a good/bad line, empty when cues are off.
        /// </summary>
        public static string Cue(bool good) => !Cues ? "" : good ? "+ " : "x ";

        /// <summary>
        /// The current settings, for the debug overlay.
        /// </summary>
        public static string Describe() =>
            "ui scale " + UiScale.ToString("0.00") + " (1.0.7 windows " + GuiScale.ToString("0.00") + ", FefImgui " + FefImgui.Scale.ToString("0.00") + "), text " + Text.ToString("0.00") + ", colour " + Mode + (Cues ? " with cues" : "");

        private static readonly Color OffGood = new Color(0.55f, 0.9f, 0.45f);
        private static readonly Color OffBad = new Color(1f, 0.5f, 0.35f);
    }
}
