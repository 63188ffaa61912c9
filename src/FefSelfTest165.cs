/*
 * Runs a fixed sequence of self-test steps for UI scale, text size, colourblind palettes and
 * controller navigation, handing each one to the caller's Step builder. Each step is a delegate
 * that passes silently or throws through E. The three settings are read once before any step. The
 * steps that change them put them back in a finally through the shared restore delegate, so a
 * failed check cannot leave them altered. The last steps open the inventory, inspect the character
 * panel, close it, and confirm the settings match the snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // Self-test for "[UI] Scale", the Accessibility text-size and colourblind-mode
    // settings, and controller support for the rebound inventory.
    public static class FefSelfTest165
    {
        /// <summary>
        /// Every check goes through this: a false condition throws an Exception whose message is
        /// the text describing what was seen.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Default tolerance is 0.002, so 1.501 against 1.5 passes and 1.503 fails.
        /// </summary>
        private static bool Near(float a, float b, float eps = 0.002f) { return Mathf.Abs(a - b) <= eps; }
        /// <summary>
        /// Compares all four channels, alpha included, each within Near's default tolerance.
        /// </summary>
        private static bool Same(Color a, Color b) { return Near(a.r, b.r) && Near(a.g, b.g) && Near(a.b, b.b) && Near(a.a, b.a); }

        /// <summary>
        /// Formats only red, green and blue to two decimals, for failure messages; alpha is left
        /// out, e.g. "(0.55, 0.90, 0.45)".
        /// </summary>
        private static string C(Color c) { return "(" + c.r.ToString("0.00") + ", " + c.g.ToString("0.00") + ", " + c.b.ToString("0.00") + ")"; }

        /// <summary>
        /// Forwards each object from Steps unchanged as an IEnumerator.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object step in Steps(player, Step, Log))
                yield return step;
        }

        /// <summary>
        /// An iterator, so nothing here runs until the caller advances it; the settings snapshot is
        /// taken on the first advance, not at call time.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Settings - restored at the end.
            if (FefV135Extra.UiScale == null || FefAccessibility.TextScale == null || FefAccessibility.ColorblindMode == null)
            {
                // With any binding missing, one failing step is yielded and the sequence ends,
                // since every later step reads .Value on these bindings.
                yield return Step("v165 the accessibility settings are bound", () => E(false, "the accessibility settings aren't bound"), 0.1f);
                yield break;
            }
            // Snapshot of the three settings; restore writes these back and the final step
            // compares against them.
            float ui0 = FefV135Extra.UiScale.Value;
            float text0 = FefAccessibility.TextScale.Value;
            var mode0 = FefAccessibility.ColorblindMode.Value;
            Log("  settings before: " + FefAccessibility.Describe());
            // Shared by steps 1 to 3 and the final step; Ensure runs after the writes so the
            // shared styles are rebuilt at the restored text scale.
            Action restore = delegate
            {
                FefV135Extra.UiScale.Value = ui0;
                FefAccessibility.TextScale.Value = text0;
                FefAccessibility.ColorblindMode.Value = mode0;
                FefImgui.Ensure();
            };

            // 1. [UI] Scale.
            yield return Step("v165 UI scale: defaults unchanged, [UI] Scale reaches every window scale and matrix", delegate
            {
                try
                {
                    // Screen height over 1080, never below 1: a 2160-pixel screen gives 2, a
                    // 720-pixel one gives 1.
                    float native = Mathf.Max(1f, Screen.height / 1080f);
                    FefV135Extra.UiScale.Value = 1f;
                    // At UI scale 1 both scales must equal their unscaled values, which is the
                    // check that defaults are unchanged.
                    E(Near(FefImgui.Scale, native), "FefImgui.Scale at UI scale 1 = " + FefImgui.Scale + ", expected the old " + native);
                    E(Near(FefAccessibility.GuiScale, FairyGuiScale.Scale), "1.0.7 windows at UI scale 1 = " + FefAccessibility.GuiScale + ", expected the old " + FairyGuiScale.Scale);

                    FefV135Extra.UiScale.Value = 1.5f;
                    E(Near(FefAccessibility.UiScale, 1.5f), "UiScale reads " + FefAccessibility.UiScale);
                    // The multiplier stacks on the native scale: on a 2160-pixel screen that is 2
                    // × 1.5 = 3.
                    E(Near(FefImgui.Scale, native * 1.5f), "FefImgui.Scale at 1.5 = " + FefImgui.Scale);
                    float s = FefAccessibility.GuiScale;
                    E(Near(s, FairyGuiScale.Scale * 1.5f), "1.0.7 windows at 1.5 = " + s);
                    var m = FefAccessibility.MatrixFor(s);
                    // The matrix must scale x and y by s and leave z at 1.
                    E(Near(m.m00, s) && Near(m.m11, s) && Near(m.m22, 1f), "matrix " + m.m00 + "/" + m.m11 + "/" + m.m22);
                    var p = m.MultiplyPoint3x4(new Vector3(100f, 50f, 0f));
                    // With s = 1.5, (100, 50) must land at (150, 75), within 0.01.
                    E(Near(p.x, 100f * s, 0.01f) && Near(p.y, 50f * s, 0.01f), "the matrix maps (100, 50) to " + p);
                    // An out-of-range setting: only the value read back through
                    // FefAccessibility.UiScale is checked against the cap of 2, not the stored
                    // setting.
                    FefV135Extra.UiScale.Value = 9f;
                    E(FefAccessibility.UiScale <= 2f, "UiScale not clamped: " + FefAccessibility.UiScale);
                    Log("  scale at 1.5: FefImgui " + (native * 1.5f).ToString("0.00") + ", 1.0.7 windows " + s.ToString("0.00"));
                }
                finally { restore(); }
            }, 0.2f);

            // 2. Text size.
            yield return Step("v165 text size: [Accessibility] TextScale sizes the shared styles, 1 gives the old sizes back", delegate
            {
                try
                {
                    // Ensure runs after each TextScale change because the font sizes are read from
                    // the shared styles once it has rebuilt them.
                    FefImgui.Ensure();
                    FefAccessibility.TextScale.Value = 1f;
                    FefImgui.Ensure();
                    // 19, 22 and 34 are the body, header and title sizes expected at text scale 1.
                    E(FefImgui.Body.fontSize == 19 && FefImgui.Header.fontSize == 22 && FefImgui.Title.fontSize == 34,
                        "sizes at 1: body " + FefImgui.Body.fontSize + ", header " + FefImgui.Header.fontSize + ", title " + FefImgui.Title.fontSize);
                    FefAccessibility.TextScale.Value = 1.5f;
                    FefImgui.Ensure();
                    E(FefImgui.Body.fontSize == FefAccessibility.ScaledSize(19, 1.5f) && FefImgui.Body.fontSize > 19, "body at 1.5 = " + FefImgui.Body.fontSize);
                    E(FefImgui.Small.fontSize == FefAccessibility.ScaledSize(17, 1.5f), "small at 1.5 = " + FefImgui.Small.fontSize);
                    // Size 0 stays 0 at scale 1, but at 1.5 it is expected to be treated as 16 and
                    // rounded: 16 × 1.5 + 0.5 = 24.5, truncated to 24.
                    E(FefAccessibility.ScaledSize(0, 1f) == 0 && FefAccessibility.ScaledSize(0, 1.5f) == (int)(16 * 1.5f + 0.5f), "a 0 (font's own) size: " + FefAccessibility.ScaledSize(0, 1.5f));
                    Log("  body 19 -> " + FefImgui.Body.fontSize + " at 1.5");
                    FefAccessibility.TextScale.Value = 1f;
                    FefImgui.Ensure();
                    E(FefImgui.Body.fontSize == 19, "body back at 1 = " + FefImgui.Body.fontSize);
                }
                finally { restore(); }
            }, 0.2f);

            // 3. Colourblind palettes.
            yield return Step("v165 colourblind palettes: Off keeps green / red, each mode swaps them", delegate
            {
                try
                {
                    FefAccessibility.ColorblindMode.Value = FefColorblindMode.Off;
                    // With Off, Good and Bad must be exactly the listed green and red, alpha 1.
                    E(Same(FefImgui.Good, new Color(0.55f, 0.9f, 0.45f)) && Same(FefImgui.Bad, new Color(1f, 0.5f, 0.35f)), "Off changed the colours: " + C(FefImgui.Good) + " / " + C(FefImgui.Bad));
                    Color o = new Color(0.95f, 0.18f, 0.12f, 0.9f);
                    E(Same(FefAccessibility.Swap(o, false), o), "Off swapped a colour");
                    E(Same(FefCombatMarkers.EnemyColor, o), "enemy ring colour changed with Off");
                    // Cues are off and Cue returns the empty string while Off.
                    E(!FefAccessibility.Cues && FefAccessibility.Cue(true) == "", "cues while Off");

                    FefAccessibility.ColorblindMode.Value = FefColorblindMode.Deuteranopia;
                    Color g = FefImgui.Good, b = FefImgui.Bad;
                    E(g.b > g.r && g.b > g.g, "Deuteranopia good isn't blue: " + C(g));
                    E(b.r > b.g && b.g > b.b, "Deuteranopia bad isn't orange: " + C(b));
                    // Any palette turns cues on; Cue(false) must give "x ".
                    E(FefAccessibility.Cues && FefAccessibility.Cue(false) == "x ", "no cues with a palette on");
                    Color swapped = FefAccessibility.Swap(o, false);
                    // Swap of a "bad" colour takes the palette's bad RGB but keeps the input's 0.9
                    // alpha, so RGB is compared with alpha forced to 1 and alpha checked apart.
                    E(Same(new Color(swapped.r, swapped.g, swapped.b, 1f), new Color(b.r, b.g, b.b, 1f)) && Near(swapped.a, 0.9f), "Swap didn't give the palette's bad with the alpha kept: " + C(swapped) + " a " + swapped.a);
                    // The ally ring must be the palette's good RGB at alpha 0.9.
                    E(Same(FefCombatMarkers.AllyColor, new Color(g.r, g.g, g.b, 0.9f)), "ally ring isn't the palette's good: " + C(FefCombatMarkers.AllyColor));

                    FefAccessibility.ColorblindMode.Value = FefColorblindMode.Protanopia;
                    g = FefImgui.Good;
                    b = FefImgui.Bad;
                    E(g.b > g.r && b.r > b.b && b.g > 0.6f, "Protanopia palette: " + C(g) + " / " + C(b));

                    FefAccessibility.ColorblindMode.Value = FefColorblindMode.Tritanopia;
                    g = FefImgui.Good;
                    b = FefImgui.Bad;
                    E(g.g > g.r && g.b > g.r, "Tritanopia good isn't teal: " + C(g));
                    E(b.r > b.g && b.r > b.b, "Tritanopia bad isn't pink-red: " + C(b));
                    // GoodFor and BadFor give a mode's colours directly, without changing the
                    // setting.
                    Log("  palettes ok (Deuteranopia " + C(FefAccessibility.GoodFor(FefColorblindMode.Deuteranopia)) + " / " + C(FefAccessibility.BadFor(FefColorblindMode.Deuteranopia)) + ")");
                }
                finally { restore(); }
            }, 0.2f);

            // 4. Controller for inventory tabs and the panel.
            yield return Step("v165 controller: tab taps quiet without a pad, neighbour picking, IMGUI focus idle", delegate
            {
                // No try/finally here: this step changes no settings.
                E(FairyPad.InventoryPrevTab != null && FairyPad.InventoryNextTab != null, "the tab bindings aren't bound");
                // && binds tighter than ||, so this passes when the pair is LT / RT, or else when
                // the previous-tab text parses with a non-null Main.
                E(FairyPad.InventoryPrevTab.Value == "LT" && FairyPad.InventoryNextTab.Value == "RT" || FairyPad.Parse(FairyPad.InventoryPrevTab.Value).Main != null, "tab bindings unreadable: " + FairyPad.InventoryPrevTab.Value + " / " + FairyPad.InventoryNextTab.Value);
                // A null binding must never count as tapped, pad or no pad.
                E(!FairyPad.Tapped(null, 0.45f), "a null binding tapped");
                // The tap and ownership checks run only when no pad is active; with one active,
                // both results are left unchecked.
                if (!FairyPad.GamepadActive())
                {
                    E(!FairyPad.Tapped(FairyPad.InventoryPrevTab, 0.45f) && !FairyPad.Tapped(FairyPad.InventoryNextTab, 0.45f), "a tab tap with no pad");
                    E(FefPadGui.Owner == null, "an IMGUI window holds the pad with no pad in use: " + FefPadGui.Owner);
                }
                // Neighbour picking over a small grid.
                var rects = new List<Rect>();
                // Three columns by two rows of 60×40 cells at 100 and 80 spacing: index i sits at
                // ((i % 3) × 100, (i / 3) × 80), so 4 is at (100, 80).
                for (int i = 0; i < 6; i++) rects.Add(new Rect((i % 3) * 100f, (i / 3) * 80f, 60f, 40f));
                E(FefPadGui.Neighbor(rects, 0, new Vector2Int(1, 0)) == 1, "right of 0");
                E(FefPadGui.Neighbor(rects, 1, new Vector2Int(0, 1)) == 4, "below 1");
                E(FefPadGui.Neighbor(rects, 5, new Vector2Int(-1, 0)) == 4, "left of 5");
                E(FefPadGui.Neighbor(rects, 4, new Vector2Int(0, -1)) == 1, "above 4");
                // With nothing in that direction, Neighbor returns the starting index.
                E(FefPadGui.Neighbor(rects, 2, new Vector2Int(1, 0)) == 2, "nothing right of 2: stays");
                E(FefPadGui.Neighbor(rects, 3, new Vector2Int(0, 1)) == 3, "nothing below 3: stays");
                // A taller neighbour is picked when it's the closest edge to travel from.
                rects.Add(new Rect(400f, 10f, 60f, 200f));
                // The added rect at x 400 spans y 10 to 210, covering both rows, and must now be
                // picked to the right of 2.
                E(FefPadGui.Neighbor(rects, 2, new Vector2Int(1, 0)) == 6, "right of 2 to the tall one");
                // An empty list also returns the starting index rather than failing.
                E(FefPadGui.Neighbor(new List<Rect>(), 0, new Vector2Int(1, 0)) == 0, "empty list");
            }, 0.2f);

            // The null-conditional makes this a no-op when there is no inventory instance.
            yield return Step("v165 open the inventory", delegate { InventoryGui.instance?.Show(null); }, 1.5f);

            yield return Step("v165 the character panel's controller stops", delegate
            {
                Log("  panel: " + FefInventoryUi.Describe());
                // A null Enabled binding is treated as on; only an explicit false skips the panel
                // checks.
                if (FefInventoryUi.Enabled != null && !FefInventoryUi.Enabled.Value)
                {
                    Log("  ([UI] CharacterPanel is off - nothing to check)");
                    return;
                }
                E(FefInventoryUi.Instance != null, "no panel component");
                // The panel must expose at least 15 controller stops.
                E(FefInventoryUi.PadCount >= 15, "only " + FefInventoryUi.PadCount + " controller stops");
                // The panel may hold pad focus only while a pad is active.
                E(!FefInventoryUi.PadFocused || FairyPad.GamepadActive(), "the panel holds the pad with no pad in use");
                Log("  " + FefInventoryUi.PadCount + " stops, in focus: " + FefInventoryUi.PadCurrent);
            }, 0.3f);

            yield return Step("v165 close the inventory, settings as they were", delegate
            {
                // Hide is called before restore, and the values are then compared with the
                // snapshot taken before step 1.
                InventoryGui.instance?.Hide();
                restore();
                E(Near(FefV135Extra.UiScale.Value, ui0) && Near(FefAccessibility.TextScale.Value, text0) && FefAccessibility.ColorblindMode.Value == mode0, "settings not restored");
                Log("  settings after: " + FefAccessibility.Describe());
            }, 0.5f);
        }
    }
}
