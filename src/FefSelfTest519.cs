/*
 * Tests UI helpers in seven checked steps, each calling static helpers with fixed or seeded inputs
 * and throwing through E at the first failed check. The steps cover the text of a weapon tooltip
 * and a sheet spell card, card placement against a hotbar strip and the screen edges, and the
 * number-type, range and step rules of FefSettingsWindow, plus a scan of the live config entries.
 * They also cover label placement by FefMapLabels on a 700 x 400 map, and FefMapPins.Declutter.
 * The spell card step creates a GameObject and destroys it in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// Mod UI step 6b: card footer colour, the card above the hotbar strip and next to
    /// the mouse on screen, the sheet's spell hover on the shared card, slider/stepper for
    /// every number type, and declutter of the world map place names.
    public static class FefSelfTest519
    {
        /// <summary>
        /// Throws on a failed check so later checks in that step never run; this is why a null
        /// tooltip fails the first check before Contains is called on it.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("uistep6b", "v519", Doc = "UI step 6b: item card mod lines readable, card kept above the hotbar strip, hover card near the mouse on screen, sheet spell hover on FefTipCard, Settings numbers as slider or stepper for every number type (range of any type), map label declutter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("uistep6b: weapon mod lines use the card's footer colour", delegate
            {
                // A missing ObjectDB or SwordIron prefab leaves item null and fails the first
                // check.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SwordIron") : null;
                ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData : null;
                E(item != null, "SwordIron not found");
                string tip = FefWeaponAbility.Tooltip(player, item);
                Log("  " + (tip ?? "null").Replace("\n", " / "));
                E(!string.IsNullOrEmpty(tip) && tip.Contains("Attack roll") && tip.Contains("Uses"),
                    "no mod lines: " + tip);
                // The footer colour code must appear, and the two other codes must not.
                E(tip.Contains("#D9B880"), "footer colour missing: " + tip);
                E(!tip.Contains("9A8C78") && !tip.Contains("CDB48C"), "the dim colours are still there: " + tip);
            });

            yield return Step("uistep6b: a card never covers the hotbar strip; a hover card stays on screen next to the mouse", delegate
            {
                // The bar spans x 700-1220 and y 940-1060. The roomy card spans y 700-1000, so it
                // overlaps the bar's top by 60 and must end at or above y 940 with its x and size
                // kept.
                Rect bar = new Rect(700f, 940f, 520f, 120f);
                Rect roomy = new Rect(760f, 700f, 420f, 300f);
                Rect moved = FefTipCard.AboveBar(roomy, bar, 8f);
                E(moved.yMax <= bar.yMin, "card still over the strip: " + moved);
                E(moved.x == 760f && moved.width == 420f && moved.height == 300f, "card size/x changed: " + moved);
                Rect clear = new Rect(760f, 300f, 420f, 200f);
                E(FefTipCard.AboveBar(clear, bar, 8f) == clear, "a card clear of the strip was moved");
                // This card overlaps the bar's rows (y 900-1050) but ends at x 400, left of the
                // bar's 700, so it must stay put.
                Rect beside = new Rect(100f, 900f, 300f, 150f);
                E(FefTipCard.AboveBar(beside, bar, 8f) == beside, "a card beside the strip was moved");
                // A 2000-high card cannot fit above y 940; the check only asks that it not start
                // above y 4.
                Rect tall = FefTipCard.AboveBar(new Rect(760f, 500f, 420f, 2000f), bar, 8f);
                E(tall.y >= 4f, "card above the screen top: " + tall);
                // Rect.zero as the bar means there is no strip, so even the moved card must come
                // back unchanged.
                E(FefTipCard.AboveBar(moved, Rect.zero, 8f) == moved, "an empty bar must be ignored");

                // With room, the card must start to the right of and below the mouse (x above 500,
                // y above 400).
                Rect m1 = FefTipCard.PlaceNearMouse(new Vector2(500f, 400f), new Vector2(420f, 300f), 1920f, 1080f, 18f);
                E(m1.x > 500f && m1.y > 400f, "not right-below: " + m1);
                // At 1850, 1050 a 420 x 300 card fits neither right nor below within 1920 x 1080,
                // so it must sit to the left of and above the mouse.
                Rect m2 = FefTipCard.PlaceNearMouse(new Vector2(1850f, 1050f), new Vector2(420f, 300f), 1920f, 1080f, 18f);
                E(m2.xMax < 1850f && m2.yMax < 1050f, "not flipped: " + m2);
                // Corners and an edge midpoint check that the card stays on screen whichever side
                // is chosen.
                foreach (Vector2 corner in new Vector2[] { new Vector2(0f, 0f), new Vector2(1919f, 1079f),
                    new Vector2(960f, 1079f), new Vector2(1919f, 0f) })
                {
                    Rect r = FefTipCard.PlaceNearMouse(corner, new Vector2(420f, 300f), 1920f, 1080f, 18f);
                    E(r.x >= 0f && r.y >= 0f && r.xMax <= 1920f && r.yMax <= 1080f,
                        "off screen for mouse " + corner + ": " + r);
                }
            });

            yield return Step("uistep6b: the sheet's spell hover is a FefTipCard card", delegate
            {
                string card = FairyCharacterSheetPanel.SpellHoverCardText(FairyAbility.FireBolt);
                Log("  " + card.Replace("\n", " / "));
                E(card.Contains("#FF9E33") && card.Contains("Casting time") && card.Contains("Duration"),
                    "card: " + card);
                // Show needs an owner object; the finally block destroys it and hides the card, so
                // a failed check leaves neither behind.
                GameObject owner = new GameObject("uistep6b_owner");
                try
                {
                    FefTipCard.Show(card, owner);
                    E(FefTipCard.HoverText == card, "hover not set");
                    FefTipCard.Hide();
                    E(FefTipCard.HoverText == null, "hover not cleared");
                }
                finally
                {
                    UnityEngine.Object.Destroy(owner);
                    FefTipCard.Hide();
                }
            });

            yield return Step("uistep6b: Settings numbers are slider or stepper for every number type, steps from the range", delegate
            {
                // Each of these eight types must count as a number widget type.
                foreach (Type t in new Type[] { typeof(int), typeof(float), typeof(double), typeof(long),
                    typeof(uint), typeof(short), typeof(byte), typeof(decimal) })
                {
                    E(FefSettingsWindow.IsNumberType(t), t.Name + " is not a number widget type");
                }
                E(!FefSettingsWindow.IsNumberType(typeof(string)) && !FefSettingsWindow.IsNumberType(typeof(bool)),
                    "string or bool counted as number");
                E(FefSettingsWindow.IsWholeType(typeof(long)) && !FefSettingsWindow.IsWholeType(typeof(double)), "whole / decimal wrong");

                float a, b;
                bool whole;
                // Range reports min and max as floats plus a whole-number flag, and must return
                // false for a non-numeric range or for null.
                E(FefSettingsWindow.Range(new AcceptableValueRange<double>(0.5, 4.0), out a, out b, out whole)
                    && a == 0.5f && b == 4f && !whole,
                    "double range " + a + ".." + b + " whole " + whole);
                E(FefSettingsWindow.Range(new AcceptableValueRange<long>(10L, 5000L), out a, out b, out whole)
                    && a == 10f && b == 5000f && whole, "long range");
                E(FefSettingsWindow.Range(new AcceptableValueRange<int>(1, 20), out a, out b, out whole) && whole, "int range");
                E(!FefSettingsWindow.Range(new AcceptableValueRange<string>("a", "b"), out a, out b, out whole), "a string range counted");
                E(!FefSettingsWindow.Range(null, out a, out b, out whole), "null range counted");

                // Expected steps with the third argument false: whole 0 gives 1, whole 300 gives
                // 30 (a tenth) and decimal 0 gives 0.05. With it true, bounds 0-100 whole give 5
                // and 0-2 decimal give 0.1, each a twentieth of the span.
                E(FefSettingsWindow.StepFor(0f, true, false, 0f, 0f) == 1f, "whole 0 step");
                E(FefSettingsWindow.StepFor(300f, true, false, 0f, 0f) == 30f, "whole 300 step " + FefSettingsWindow.StepFor(300f, true, false, 0f, 0f));
                E(FefSettingsWindow.StepFor(0f, false, false, 0f, 0f) == 0.05f, "decimal 0 step");
                E(FefSettingsWindow.StepFor(0f, true, true, 0f, 100f) == 5f, "range 0..100 whole step");
                // Approximately is used because 0.1 has no exact float form.
                E(Mathf.Approximately(FefSettingsWindow.StepFor(0f, false, true, 0f, 2f), 0.1f), "range 0..2 decimal step");
            });

            yield return Step("uistep6b: no number entry of ours is left as a text box", delegate
            {
                int numbers = 0;
                int textBoxes = 0;
                List<string> asText = new List<string>();
                List<ConfigEntryBase> all = new List<ConfigEntryBase>();
                // With no Config the list stays empty, and the check that numbers exist fails
                // below.
                if (FefSettingsWindow.Config != null)
                {
                    foreach (FefSettingsCatalog.Page page in (FefSettingsCatalog.Page[])Enum.GetValues(typeof(FefSettingsCatalog.Page)))
                    {
                        all.AddRange(FefSettingsCatalog.Entries(FefSettingsWindow.Config, page));
                    }
                }
                foreach (ConfigEntryBase entry in all)
                {
                    if (FefSettingsWindow.IsNumberType(entry.SettingType))
                    {
                        numbers++;
                        continue;
                    }
                    // A string entry without options is a free text box; it is flagged when its
                    // saved text parses as a number.
                    if (entry.SettingType == typeof(string) && FefSettingsWindow.Options(entry) == null)
                    {
                        textBoxes++;
                        string raw = entry.GetSerializedValue();
                        double unused;
                        // Invariant culture makes 0.5 parse the same on any machine locale; empty
                        // values are never flagged.
                        if (!string.IsNullOrEmpty(raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out unused))
                        {
                            asText.Add(entry.Definition.Key + "=" + raw);
                        }
                    }
                }
                Log("  number entries " + numbers + ", free text entries " + textBoxes + ", text entries holding a number: "
                    + (asText.Count == 0 ? "none" : string.Join(", ", asText.ToArray())));
                E(numbers > 0, "no number entries found");
                E(asText.Count == 0, "a number is typed as raw text: " + string.Join(", ", asText.ToArray()));
            });

            yield return Step("uistep6b: world map place names never overlap each other or a marker, and stay on the map", delegate
            {
                Rect map = new Rect(0, 0, 700, 400);
                // The fixed seed 519 makes every run lay out the same pins.
                System.Random rnd = new System.Random(519);
                for (int trial = 0; trial < 40; trial++)
                {
                    // Pin counts cycle from 6 to 25: trial 0 gives 6, trial 19 gives 25, and trial
                    // 20 gives 6 again.
                    int n = 6 + trial % 20;
                    List<Rect> pins = new List<Rect>();
                    List<Vector2> sizes = new List<Vector2>();
                    List<int> prio = new List<int>();
                    for (int i = 0; i < n; i++)
                    {
                        // Pins are 24 x 24 around points in x 40-660 and y 30-360, so each pin
                        // lies inside the 700 x 400 map. Labels are 70-190 wide and 18 high, and
                        // the priority equals the index.
                        float x = 40 + (float)rnd.NextDouble() * 620;
                        float y = 30 + (float)rnd.NextDouble() * 330;
                        pins.Add(new Rect(x - 12, y - 12, 24, 24));
                        sizes.Add(new Vector2(70 + (float)rnd.NextDouble() * 120, 18));
                        prio.Add(i);
                    }
                    Rect?[] placed = FefMapLabels.Place(pins, sizes, prio, map, 2f);
                    for (int i = 0; i < n; i++)
                    {
                        // A null entry means the label was dropped, so it is exempt from the
                        // checks.
                        if (!placed[i].HasValue) continue;
                        Rect r = placed[i].Value;
                        E(r.x >= 0f && r.y >= 0f && r.xMax <= 700f && r.yMax <= 400f, "label off the map: " + r);
                        for (int j = 0; j < n; j++)
                        {
                            // A label may touch only its own pin; the j > i test checks each pair
                            // of labels once.
                            if (j != i) E(!r.Overlaps(pins[j]), "label " + i + " over marker " + j);
                            if (j > i && placed[j].HasValue) E(!r.Overlaps(placed[j].Value), "label " + i + " over label " + j + " round " + trial);
                        }
                    }
                    if (trial == 0)
                    {
                        int got = 0;
                        for (int i = 0; i < n; i++) if (placed[i].HasValue) got++;
                        Log("  round 0: " + got + " of " + n + " named");
                    }
                }
                // Two identical pins on one spot: the first label must be placed, and the second
                // must be dropped or clear of it.
                Rect?[] two = FefMapLabels.Place(
                    new List<Rect> { new Rect(100, 100, 24, 24), new Rect(100, 100, 24, 24) },
                    new List<Vector2> { new Vector2(100, 18), new Vector2(100, 18) },
                    new List<int> { 0, 1 }, map, 2f);
                E(two[0].HasValue, "first label not placed");
                E(!two[1].HasValue || !two[1].Value.Overlaps(two[0].Value), "second label over the first");
            });

            yield return Step("uistep6b: map labels, a mod label overlapping a shown one is hidden, a vanilla one never", delegate
            {
                // Entries 0 (x 0-100), 1 (x 50-150) and 3 (x 60-160) overlap around y 8-20; 2 (x
                // 300-400) and 4 (x 310-360) overlap each other.
                List<Rect> pinRow = new List<Rect>();
                pinRow.Add(new Rect(0, 0, 100, 20));
                pinRow.Add(new Rect(50, 5, 100, 20));
                pinRow.Add(new Rect(300, 0, 100, 20));
                pinRow.Add(new Rect(60, 8, 100, 20));
                pinRow.Add(new Rect(310, 5, 50, 20));
                // Entries flagged true here (1, 2, 4) are expected hidden when they overlap an
                // earlier shown label, so 1 loses to 0 and 4 loses to 2, while 2 stays. Entries
                // flagged false (0, 3) stay shown, even though 3 overlaps both 0 and 1.
                List<bool> isVanilla = new List<bool> { false, true, true, false, true };
                bool[] hide = FefMapPins.Declutter(pinRow, isVanilla);
                Log("  hide " + string.Join(",", System.Array.ConvertAll(hide, (bool h) => h ? "1" : "0")));
                E(!hide[0], "first label hidden");
                E(hide[1], "our label over a vanilla one stays");
                E(!hide[2], "our label with free space hidden");
                E(!hide[3], "a vanilla label was hidden");
                E(hide[4], "our second label over our first stays");
                // Empty input must give an empty array rather than throw.
                E(FefMapPins.Declutter(new List<Rect>(), new List<bool>()).Length == 0, "empty input");
                // Runs against the live map; nothing is checked, so it fails the step only by
                // throwing.
                FefMapPins.DeclutterNow();
            });
        }
    }
}
