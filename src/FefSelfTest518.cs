/*
 * Tests FefWindowPos and FefTipCard in five checked steps that all use the key in Id. The position
 * steps follow one pattern: Forget, then a fresh Slot whose Begin gets a default rect and a 1920 x
 * 1080 screen, then Save or End, then a new Slot to read back what was stored, so each new Slot
 * acts as a later session. Two steps also call Clamp, Restore and Has directly. The last step
 * checks the text of composed cards and then forgets the key, so no saved position is left after
 * the test.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    /// Step 6b: positions of the mod windows are remembered, windows always stay on the
    /// screen, and the shared tooltip card carries a type line, the body and a footer so
    /// every panel uses the same look.
    public static class FefSelfTest518
    {
        /// <summary>
        /// This key is used for every save here; it is forgotten where a step needs nothing stored,
        /// and again at the end.
        /// </summary>
        private const string Id = "uipostest518";

        [FefScope("uipos", "v518", Doc = "window positions: save and restore through PlayerPrefs, clamp to the screen (negative, too far, NaN), default when nothing is saved; the shared tooltip card carries type line, body, footer")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("uipos: a saved position comes back after a restart", delegate
            {
                // Forgetting first means Begin returns the default rect, not a leftover position.
                FefWindowPos.Forget(Id);
                Rect def = new Rect(400f, 200f, 600f, 500f);
                FefWindowPos.Slot frame1 = new FefWindowPos.Slot(Id);
                Rect first = frame1.Begin(def, 1920f, 1080f);
                E(Mathf.Approximately(first.x, 400f) && Mathf.Approximately(first.y, 200f),
                    "default position " + first);
                // Save stores only a position; the restored width and height come from the default
                // rect passed to Begin, as the size check below expects.
                FefWindowPos.Save(Id, new Vector2(123f, 77f));
                FefWindowPos.Slot frame2 = new FefWindowPos.Slot(Id);
                Rect back = frame2.Begin(def, 1920f, 1080f);
                Log("  restored " + back);
                E(Mathf.Approximately(back.x, 123f) && Mathf.Approximately(back.y, 77f),
                    "restored " + back);
                E(Mathf.Approximately(back.width, 600f) && Mathf.Approximately(back.height, 500f),
                    "size is this frame's: " + back);
            });

            yield return Step("uipos: a dragged window is saved once the mouse is up", delegate
            {
                FefWindowPos.Forget(Id);
                Rect def = new Rect(400f, 200f, 600f, 500f);
                FefWindowPos.Slot slot = new FefWindowPos.Slot(Id);
                slot.Begin(def, 1920f, 1080f);
                slot.End(new Rect(555f, 321f, 600f, 500f));
                Rect back = new FefWindowPos.Slot(Id).Begin(def, 1920f, 1080f);
                Log("  after drag " + back);
                E(Mathf.Approximately(back.x, 555f) && Mathf.Approximately(back.y, 321f),
                    "saved " + back);
            });

            yield return Step("uipos: restored positions are clamped to the screen", delegate
            {
                Rect def = new Rect(400f, 200f, 600f, 500f);
                // Each save overwrites the last one. (1700, 900) is on screen, but a 600 x 500
                // window there would reach 2300 x 1400, so x must drop to 1320 or less and y to
                // 580 or less. The NaN case must also come back on screen.
                foreach (Vector2 p in new Vector2[] { new Vector2(-300f, -50f),
                    new Vector2(5000f, 4000f), new Vector2(1700f, 900f), new Vector2(float.NaN, 10f) })
                {
                    FefWindowPos.Save(Id, p);
                    Rect back = new FefWindowPos.Slot(Id).Begin(def, 1920f, 1080f);
                    Log("  saved " + p + " -> " + back);
                    // The 0.01 slack on the far edges allows for float rounding.
                    E(back.x >= 0f && back.y >= 0f && back.xMax <= 1920f + 0.01f
                        && back.yMax <= 1080f + 0.01f,
                        "off-screen after restore: " + back + " from " + p);
                }
                // A 3000 x 2000 window cannot fit into 1920 x 1080, so the expected result pins it
                // to the top-left corner.
                Rect huge = FefWindowPos.Clamp(new Rect(50f, 50f, 3000f, 2000f), 1920f, 1080f);
                E(huge.x == 0f && huge.y == 0f, "a window larger than the screen sits at the corner: " + huge);
                // Exact equality: a window already inside the screen must keep its position
                // unchanged.
                Rect inside = FefWindowPos.Clamp(new Rect(100f, 100f, 600f, 500f), 1920f, 1080f);
                E(inside.x == 100f && inside.y == 100f, "an on-screen window is left alone: " + inside);
            });

            yield return Step("uipos: nothing saved gives the default; Forget removes it", delegate
            {
                FefWindowPos.Forget(Id);
                E(!FefWindowPos.Has(Id), "still saved after Forget");
                // With nothing saved, Restore must return the default's position.
                Rect r = FefWindowPos.Restore(Id, new Rect(10f, 20f, 300f, 200f), 1920f, 1080f);
                E(r.x == 10f && r.y == 20f, "default " + r);
            });

            yield return Step("uipos: the shared tooltip card carries type line, body and footer; a spell card its title and numbers", delegate
            {
                string text = FefTipCard.Compose("Weapon", "Damage 10", "Click to use it.");
                E(text.Contains("Weapon") && text.Contains("Damage 10") && text.Contains("Click to use it."),
                    "card: " + text);
                // Ordinal IndexOf checks, independent of culture, that the type line, body and
                // footer appear in that order.
                E(text.IndexOf("Weapon", StringComparison.Ordinal) < text.IndexOf("Damage 10", StringComparison.Ordinal)
                    && text.IndexOf("Damage 10", StringComparison.Ordinal) < text.IndexOf("Click", StringComparison.Ordinal),
                    "order: " + text);
                string spell = FefTipCard.ForHotbarId(FefHotbar.SpellId(FairyAbility.FireBolt));
                // Newlines are replaced so the card logs on one line; a null card logs as the word
                // null and fails the check below.
                Log("  spell card: " + (spell ?? "null").Replace("\n", " / "));
                E(spell != null && spell.Contains("Casting time") && spell.Contains("Range")
                    && spell.Contains("Duration"), "spell card: " + spell);
                // Passes when Block gets no card, or when SpellOf does map Block to a spell; it
                // fails only for a card on an id that SpellOf rejects.
                E(FefTipCard.ForHotbarId("Block") == null || FefHotbar.SpellOf("Block").HasValue,
                    "a non-spell id has no spell card");
                // Removes the saved key so the test leaves no stored position behind.
                FefWindowPos.Forget(Id);
            });
        }

        /// <summary>
        /// Throws on a failed check, ending that step's delegate.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }
    }
}
