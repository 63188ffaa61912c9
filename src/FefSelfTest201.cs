/*
 * Runs a self-test of the party window as a sequence of steps that share local state. It saves the
 * party window settings and then forces a known layout. It summons a wolf, waits for its picture
 * and the player's to appear, and checks what FefPartyGui recorded for the last drawn frame: keys,
 * bubble kinds, textures and pixel rectangles. It then checks that idle frames take no new
 * pictures, repeats the layout checks at three resolutions, and checks that a hired companion gets
 * exactly one card with no stamina bar. A final step puts back the wolf, the resolution and every
 * saved setting, and screenshots are written along the way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>
    /// FEF selftest v201.
    ///
    /// Party window: your own card and a summoned wolf's, each with its picture; no pictures taken again
    /// while nothing changes; placement, overlaps and bubbles at three screen sizes; the top-left message
    /// clears the cards; a hired companion gets one card with its picture and no stamina bar.
    /// </summary>
    public static class FefSelfTest201
    {
        /// <summary>
        /// Corner buffer reused by GuiRect; GetWorldCorners fills it in the order bottom-left,
        /// top-left, top-right, bottom-right.
        /// </summary>
        static readonly Vector3[] s_c = new Vector3[4];

        /// <summary>
        /// A failed check throws a plain Exception carrying the message, which ends the current
        /// step's delegate at that point.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Resolves to the partyhud folder under fef-photos in the BepInEx root; Steps creates it
        /// before any screenshot is written.
        /// </summary>
        static string Dir => Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "partyhud");

        /// <summary>
        /// Forwards every object the step sequence yields, whether a step result or a wait, so a
        /// caller can drive the test as a Unity coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        /// <summary>
        /// Converts a RectTransform to a rect with its origin at the top left by flipping y against
        /// Screen.height, treating world coordinates as screen pixels. Example: corners at y 100
        /// (bottom) and 300 (top) on a 1080-high screen give yMin 780 and yMax 980.
        /// </summary>
        static Rect GuiRect(RectTransform rt)
        {
            rt.GetWorldCorners(s_c);
            return Rect.MinMaxRect(s_c[0].x, Screen.height - s_c[1].y, s_c[2].x, Screen.height - s_c[0].y);
        }
        /// <summary>
        /// Formats a rect as "(x,y wxh)" rounded to whole pixels for failure and log messages.
        /// </summary>
        static string R(Rect r) => "(" + r.x.ToString("0") + "," + r.y.ToString("0") + " " + r.width.ToString("0") + "x" + r.height.ToString("0") + ")";
        /// <summary>
        /// Returns the first index in LastKeys whose key passes the predicate, or -1 if none does.
        /// The index found is also used for LastBubble, LastTex, LastCardPx and the CardN objects,
        /// so those lists are read as parallel by position.
        /// </summary>
        static int IndexOf(Func<string, bool> f)
        {
            for (int i = 0; i < FefPartyGui.LastKeys.Count; i++) if (f(FefPartyGui.LastKeys[i])) return i;
            return -1;
        }
        /// <summary>
        /// Card objects are named from 1, so index i maps to "Card" + (i + 1). Returns null when
        /// the window object is not in the scene.
        /// </summary>
        static Transform CardObj(int i)
        {
            var w = GameObject.Find("FEF_PartyWindowUI");
            return w == null ? null : w.transform.Find("Card" + (i + 1));
        }
        /// <summary>
        /// Checks the drawn uGUI objects of card i: an active, enabled gold rim with a sprite, an
        /// active bubble disc and, when wantPic is set, an active portrait RawImage holding a
        /// texture. It then checks the recorded bubble rect is at least 8x8 px and lies inside the
        /// card's rect.
        /// </summary>
        static void BubbleDrawn(int i, bool wantPic, string what)
        {
            var cv = CardObj(i);
            E(cv != null && cv.gameObject.activeInHierarchy, what + ": card object " + (i + 1) + " not showing");
            var rim = cv.Find("Rim");
            var disc = cv.Find("Bubble");
            var pic = cv.Find("Portrait");
            E(rim != null && rim.gameObject.activeInHierarchy && rim.GetComponent<Image>().enabled && rim.GetComponent<Image>().sprite != null,
                what + ": no gold rim");
            E(disc != null && disc.gameObject.activeInHierarchy, what + ": no bubble disc");
            var rp = pic != null ? pic.GetComponent<RawImage>() : null;
            if (wantPic)
                E(rp != null && rp.gameObject.activeInHierarchy && rp.enabled && rp.texture != null,
                    what + ": the picture isn't drawn");
            var b = FefPartyGui.LastBubblePx[i];
            var cr = FefPartyGui.LastCardPx[i];
            E(b.width >= 8 && b.height >= 8, what + ": bubble " + R(b));
            // The half-pixel slack absorbs rounding in float layout, so an edge-aligned bubble
            // still passes.
            E(b.xMin >= cr.xMin - .5f && b.yMin >= cr.yMin - .5f && b.xMax <= cr.xMax + .5f && b.yMax <= cr.yMax + .5f,
                what + ": bubble " + R(b) + " outside its card " + R(cr));
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            bool skip = false;
            Directory.CreateDirectory(Dir);
            // Snapshots nine settings in a fixed order, and the restore step casts them back by
            // the same index. A null Enabled entry means there are no settings, which makes every
            // step skip.
            var pw = FefPartyWindow.Enabled == null ? null : new object[]{ FefPartyWindow.Enabled.Value, FefPartyWindow.ShowSelf.Value, FefPartyWindow.HideInInventory.Value,
                FefPartyWindow.Detail.Value, FefPartyWindow.Position.Value, FefPartyWindow.Scale.Value,
                FefPartyWindow.Portraits.Value, FefPartyWindow.SummonBars.Value, FefPartyWindow.Show.Value };
            // The starting size and full-screen mode are used both to restore the screen and to
            // keep the mode unchanged while the test resizes.
            int w0 = Screen.width, h0 = Screen.height;
            var mode0 = Screen.fullScreenMode;
            Character wolf = null;
            // Key of the player's own card, compared directly against the entries in LastKeys.
            string selfKey = FefPartyPortraits.KeyOfPlayer(player.GetPlayerName());
            skip = pw == null;

            // Forces one known layout (Standard detail, top left, scale 1, portraits on) and
            // clears FefPartyPortraits before summoning. It also fails if the Position setting's
            // default is not "Top left".
            yield return Step("v201 setup: own card, Standard detail, top left, a wolf", delegate
            {
                if (skip) { Log("  no party window settings - skipped"); return; }
                FefRibbon.CloseExcept(null);
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                FefPartyWindow.Enabled.Value = true;
                FefPartyWindow.ShowSelf.Value = true;
                FefPartyWindow.HideInInventory.Value = true;
                FefPartyWindow.Detail.Value = "Standard";
                FefPartyWindow.Position.Value = "Top left";
                FefPartyWindow.Scale.Value = 1f;
                FefPartyWindow.Portraits.Value = true;
                FefPartyWindow.SummonBars.Value = 6;
                FefPartyWindow.Show.Value = "Party";
                FefPartyPortraits.Clear();
                wolf = FefSummons.Spawn(player, "Wolf", 1, "conjured", null, 300f, 1f).FirstOrDefault();
                E(wolf != null, "no wolf summoned");
                E((FefPartyWindow.Position as ConfigEntryBase).DefaultValue as string == "Top left",
                    "Position's default is " + ((ConfigEntryBase)FefPartyWindow.Position).DefaultValue);
            }, 1f);

            // Both pictures land.
            {
                // Polls every 0.25 s for up to 15 s until both the player's card and a card with
                // an "m:" key show "portrait". A timeout is not an error here; the next step
                // reports it. The Count test guards against LastBubble being shorter than
                // LastKeys.
                float give = Time.time + 15f;
                while (!skip && Time.time < give)
                {
                    int selfI = IndexOf(k => k == selfKey);
                    // The wolf's card is the first key starting with "m:", so any earlier card
                    // with that prefix would be picked instead.
                    int wolfI = IndexOf(k => k.StartsWith("m:", StringComparison.Ordinal));
                    if (selfI >= 0 && wolfI >= 0 && FefPartyGui.LastBubble.Count > Math.Max(selfI, wolfI)
                        && FefPartyGui.LastBubble[selfI] == "portrait" && FefPartyGui.LastBubble[wolfI] == "portrait") break;
                    yield return new WaitForSeconds(.25f);
                }
            }
            // These indices are set in (a), used again in (b) for the player's texture, and
            // refreshed at each resolution in (c).
            int selfI2 = -1, wolfI2 = -1;
            yield return Step("v201 (a) your card and the wolf's, each with its picture", delegate
            {
                if (skip) return;
                E(FefPartyGui.UsingUgui && FefPartyGui.LastCardCount >= 2,
                    "cards on screen " + FefPartyGui.LastCardCount + " (UI " + FefPartyGui.UsingUgui + ")");
                selfI2 = IndexOf(k => k == selfKey);
                wolfI2 = IndexOf(k => k.StartsWith("m:", StringComparison.Ordinal));
                Log("  cards: " + string.Join(", ", FefPartyGui.LastKeys.Select((k, i) => k + "=" + (i < FefPartyGui.LastBubble.Count ? FefPartyGui.LastBubble[i] : "?")).ToArray()));
                E(selfI2 >= 0, "no card of your own"); E(wolfI2 >= 0, "no card for the wolf");
                var pe = FefPartyPortraits.Info(selfKey);
                var pw2 = FefPartyPortraits.Info(FefPartyGui.LastKeys[wolfI2]);
                Log("  you: " + (pe != null ? pe.Note + ", coverage " + pe.Coverage.ToString("0.00") : "no entry"));
                Log("  wolf: " + (pw2 != null ? pw2.Note + ", coverage " + pw2.Coverage.ToString("0.00") : "no entry"));
                Log("  pictures made " + FefPartyPortraits.Made + " in " + FefPartyPortraits.Jobs + " jobs, last " + FefPartyPortraits.LastMs.ToString("0.0") + " ms");
                E(FefPartyGui.LastBubble[selfI2] == "portrait", "your card shows the initial, not a picture (" + (pe != null ? pe.Note : "") + ")");
                E(FefPartyGui.LastBubble[wolfI2] == "portrait", "the wolf's card shows the initial (" + (pw2 != null ? pw2.Note : "") + ")");
                // The player's picture must fill more than 12% and the wolf's more than 5%, going
                // by the Coverage value.
                E(pe.Coverage > .12f, "your picture is nearly empty (coverage " + pe.Coverage.ToString("0.00") + ")");
                E(pw2.Coverage > .05f, "the wolf's picture is nearly empty (coverage " + pw2.Coverage.ToString("0.00") + ")");
                // The two cards must hold different texture objects, not merely textures with
                // equal content.
                E(FefPartyGui.LastTex[selfI2] != null && FefPartyGui.LastTex[wolfI2] != null
                    && !ReferenceEquals(FefPartyGui.LastTex[selfI2], FefPartyGui.LastTex[wolfI2]),
                    "the two cards share a texture");
                BubbleDrawn(selfI2, true, "your card");
                BubbleDrawn(wolfI2, true, "the wolf's card");
            }, .1f);

            // The file name records the actual screen size at the time of capture.
            foreach (var o in Shot("cards_" + Screen.width + "x" + Screen.height)) yield return o;

            int jobs0 = 0;
            // Records the job count here; the next step fails if any picture job ran in between
            // while nothing in the scene changed.
            yield return Step("v201 (b) watch for re-renders", delegate { jobs0 = FefPartyPortraits.Jobs; }, 3f);
            yield return Step("v201 (b) nothing photographed again; far cards", delegate
            {
                if (skip) return;
                E(FefPartyPortraits.Jobs == jobs0, (FefPartyPortraits.Jobs - jobs0) + " pictures taken in 3 s with nothing changed");
                // Asking for the player's key must return the very texture the card shows. A key
                // for a player never seen must return null.
                var got = FefPartyPortraits.Get(selfKey, null);
                E(got != null && ReferenceEquals(got, FefPartyGui.LastTex[selfI2]),
                    "a far card of you doesn't get your last picture");
                E(FefPartyPortraits.Get(FefPartyPortraits.KeyOfPlayer("v201 nobody near"), null) == null,
                    "an unseen far player got a picture");
            }, .1f);

            var sizes = new[]
            {
                new Vector2Int(1366, 768), new Vector2Int(1920, 1080), new Vector2Int(3840, 2160)
            };
            // For each size, one step resizes in the original full-screen mode, one checks the
            // layout and posts a top-left message, one measures that message, and then a
            // screenshot is taken.
            for (int n = 0; n < sizes.Length; n++)
            {
                var r = sizes[n];
                yield return Step("v201 (c) " + r.x + "x" + r.y, delegate
                {
                    if (!skip) Screen.SetResolution(r.x, r.y, mode0);
                }, 2f);
                yield return Step("v201 (c) " + r.x + "x" + r.y + ": corner, overlaps, bubbles", delegate
                {
                    if (skip) return;
                    // Some windows refuse a size, so the checks run against the real size and the
                    // log notes the difference.
                    if (Screen.width != r.x || Screen.height != r.y)
                        Log("  the window is " + Screen.width + "x" + Screen.height + " (can't be set to " + r.x + "x" + r.y + " here) - checked as it is");
                    E(FefPartyGui.UsingUgui && FefPartyGui.LastCardCount >= 2, "cards on screen " + FefPartyGui.LastCardCount);
                    var win = FefPartyGui.LastBlockPx;
                    float bar = FefPartyGui.VanillaBarBottomPx();
                    Log("  window " + R(win) + ", vanilla item bar bottom " + bar.ToString("0") + ", item row in the bottom bar " + FefHotbar.ItemRowOn
                        + ", trimmed " + FefPartyGui.LastTrimmed);
                    // With the item row on, the vanilla bar bottom must be 0 or less.
                    if (FefHotbar.ItemRowOn) E(bar <= 0, "the vanilla item bar still shows with the item row on");
                    // At 1920 px wide the window's left edge must fall within 0 to 57.6 px. The
                    // top must fall between 0 and the item bar bottom plus 3% of the height: with
                    // no bar at 1080 that is at most 32.4 px, and with the bar bottom at 120 it is
                    // at most 152.4 px.
                    E(win.xMin >= 0 && win.xMin <= Screen.width * .03f, "window left " + win.xMin.ToString("0") + " px (want within 3% of " + Screen.width + ")");
                    E(win.yMin >= 0 && win.yMin <= bar + Screen.height * .03f, "window top " + win.yMin.ToString("0") + " px (want within 3% of " + Screen.height
                        + (bar > 0 ? ", below the item bar at " + bar.ToString("0") : "") + ")");
                    var fr = FefCompactHud.LastRect;
                    // The compact HUD rect is used only if it was recorded within the last 10
                    // frames and is taller than 4 px, so an old rect from a hidden frame is
                    // ignored.
                    if (Time.frameCount - FefCompactHud.LastFrame < 10 && fr.height > 4)
                        E(!win.Overlaps(fr), "overlaps the bar frame " + R(fr));
                    var br = FefHotbarHud.BarRect;
                    // The action bar is checked only when its rect has some height and starts
                    // above the bottom of the screen.
                    if (br.height > 4 && br.yMin < Screen.height) E(!win.Overlaps(br), "overlaps the action bar " + R(br));
                    var mm = Minimap.instance != null && Minimap.instance.m_smallRoot != null && Minimap.instance.m_smallRoot.activeInHierarchy
                        ? Minimap.instance.m_smallRoot.transform as RectTransform : null;
                    if (mm != null)
                    {
                        var rr = GuiRect(mm);
                        // A minimap rect narrower than 2 px is treated as not drawn.
                        E(rr.width < 2 || !win.Overlaps(rr), "overlaps the minimap " + R(rr));
                    }
                    // Each card must sit inside the window's left, top and bottom edges; the right
                    // edge is not checked. Each card must also start at or below the previous
                    // card's bottom, so the cards stack downward without overlapping.
                    for (int i = 0; i < FefPartyGui.LastCardPx.Count; i++)
                    {
                        var c = FefPartyGui.LastCardPx[i];
                        E(c.xMin >= win.xMin - .5f && c.yMin >= win.yMin - .5f && c.yMax <= win.yMax + .5f,
                            "card " + (i + 1) + " " + R(c) + " outside the window " + R(win));
                        if (i > 0)
                            E(c.yMin >= FefPartyGui.LastCardPx[i - 1].yMax - .5f, "card " + (i + 1) + " overlaps the one above");
                    }
                    selfI2 = IndexOf(k => k == selfKey);
                    wolfI2 = IndexOf(k => k.StartsWith("m:", StringComparison.Ordinal));
                    E(selfI2 >= 0 && wolfI2 >= 0, "a card went missing");
                    BubbleDrawn(selfI2, true, "your card @" + Screen.width);
                    BubbleDrawn(wolfI2, true, "the wolf's card @" + Screen.width);
                    E(FefPartyGui.LastBubble[selfI2] == "portrait", "your picture went away at " + Screen.width);
                    // The message is posted at the end of this step so that the next step can
                    // measure where it was drawn.
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "v201 message test", 0, null, false, true);
                }, .6f);
                yield return Step("v201 (c) " + r.x + ": the top-left message clears the cards", delegate
                {
                    if (skip) return;
                    var mh = MessageHud.instance;
                    if (mh == null || mh.m_messageText == null) { Log("  no top-left message text"); return; }
                    var mt = GuiRect(mh.m_messageText.rectTransform);
                    var blk = FefPartyGui.LastBlockPx;
                    Log("  message " + R(mt) + ", moved down " + FefPartyGui.MessageShiftPx.ToString("0") + " px");
                    // Uses a strict overlap test written out by hand, so rects that only touch at
                    // an edge pass.
                    E(!(mt.xMin < blk.xMax && mt.xMax > blk.xMin && mt.yMin < blk.yMax && mt.yMax > blk.yMin),
                        "the top-left message " + R(mt) + " overlaps the cards " + R(blk));
                }, .1f);
                foreach (var o in Shot("partyhud_" + Screen.width + "x" + Screen.height)) yield return o;
            }

            FefHireling comp = null;
            yield return Step("v201 (d) hire a companion", delegate
            {
                if (skip) return;
                // The companion is spawned 2.5 units to the player's right, and the same point is
                // passed to FefHire.Spawn for both of its position arguments.
                var sp = player.transform.position + player.transform.right * 2.5f;
                var hum = FefHire.Spawn(player, new HireSpec { Name = "Partia Card", Race = "Human", Class = "Fighter" }, sp, sp);
                E(hum != null, "the companion couldn't be spawned");
                comp = ((Component)hum).GetComponent<FefHireling>();
                E(comp != null, "no FefHireling on it");
            }, .5f);

            // The companion's picture lands.
            {
                float give = Time.time + 15f;
                while (!skip && comp != null && Time.time < give)
                {
                    // The key is rebuilt from comp.Hum on every poll and must show "portrait"
                    // within 15 s before the loop stops waiting.
                    int m = FefPartyGui.LastKeys.FindIndex(k => k == FefPartyPortraits.KeyOf(comp.Hum));
                    if (m >= 0 && m < FefPartyGui.LastBubble.Count && FefPartyGui.LastBubble[m] == "portrait") break;
                    yield return new WaitForSeconds(.25f);
                }
            }

            yield return Step("v201 (d) the companion: one card with its picture, no stamina bar", delegate
            {
                if (skip || comp == null) return;
                string key = FefPartyPortraits.KeyOf(comp.Hum);
                // Collects every card index with the companion's key, so a duplicate card shows up
                // as a count above one.
                var cards = Enumerable.Range(0, FefPartyGui.LastKeys.Count).Where(i => FefPartyGui.LastKeys[i] == key).ToList();
                Log("  cards: " + string.Join(", ", FefPartyGui.LastKeys.Select((k, i) => k + "=" + (i < FefPartyGui.LastBubble.Count ? FefPartyGui.LastBubble[i] : "?")).ToArray()));
                E(cards.Count == 1, "the companion has " + cards.Count + " cards (" + key + ")");
                E(FefPartyGui.LastBubble[cards[0]] == "portrait", "the companion's card shows " + FefPartyGui.LastBubble[cards[0]] + ", not its picture");
                E(!FefPartyGui.CardHasStaminaBar(cards[0]), "the companion's card has a stamina bar");
            }, .1f);
            foreach (var o in Shot("companion_card")) yield return o;

            // Dismisses the companion only if one was hired, so a skipped run does nothing here.
            yield return Step("v201 (d) dismiss the companion", delegate { if (comp != null) comp.Quit("selftest"); }, .5f);

            // Runs even when the test was skipped. Errors from removing the wolf are swallowed so
            // that the resolution and settings are still put back.
            yield return Step("v201 restore", delegate
            {
                if (wolf != null) try { FefSummons.Remove(wolf, false); } catch { }
                // The resolution is reset only if the size or the full-screen mode differs from
                // the start.
                if (Screen.width != w0 || Screen.height != h0 || Screen.fullScreenMode != mode0)
                    Screen.SetResolution(w0, h0, mode0);
                if (pw != null)
                {
                    FefPartyWindow.Enabled.Value = (bool)pw[0]; FefPartyWindow.ShowSelf.Value = (bool)pw[1]; FefPartyWindow.HideInInventory.Value = (bool)pw[2];
                    FefPartyWindow.Detail.Value = (string)pw[3]; FefPartyWindow.Position.Value = (string)pw[4]; FefPartyWindow.Scale.Value = (float)pw[5];
                    FefPartyWindow.Portraits.Value = (bool)pw[6]; FefPartyWindow.SummonBars.Value = (int)pw[7]; FefPartyWindow.Show.Value = (string)pw[8];
                }
                Log("  screenshots in " + Dir);
            }, 1f);
        }

        /// <summary>
        /// Waits for the end of the frame so the capture holds the finished frame, then writes a
        /// PNG and destroys the texture. A failure is logged as a warning and does not fail the
        /// test.
        /// </summary>
        static IEnumerable<object> Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            try
            {
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(Dir, name + ".png"), tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[v201] screenshot " + name + ": " + e.Message); }
        }
    }
}
