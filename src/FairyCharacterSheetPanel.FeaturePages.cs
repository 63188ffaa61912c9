/*
 * Builds the cards, row lists and primary actions for the character sheet's multiclass,
 * class-feature and reaction list pages, and adds gamepad focus handling and footer button layout.
 * Row builders emit LdRow entries whose string keys are either plain ids or prefixed ones such as
 * "f:" and "s:", and the matching card builder and Primary method read those same keys back. A
 * card carries a title, split description, facts, requirement lines and an enabled or disabled
 * primary button with a reason text. Gamepad ticks move a page's PadKey through its ShownKeys,
 * then either select the focused row or run the open row's primary action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        /// <summary>
        /// Returns an empty card when the key matches no class definition. The first test in the
        /// Why chain that matches gives the reason. For example, with a main class chosen, no
        /// second class, House Rules off and level 3 against a minimum of 5, the reason is "Reach
        /// level 5 to multiclass." even if the pairing check also failed.
        /// </summary>
        private static LdCard LdMultiCard(Player p, string key)
        {
            var card = new LdCard();
            var c = ClassDefs.All.FirstOrDefault(x => x.Id == key);
            if (c == null) return card;
            var main = PlayerClass.Get(p);
            var second = FairyMulticlass.Get(p);
            int lvl = PlayerLevel.Level(p), min = LdMultiMinLevel;
            card.Title = Localization.instance.Localize(c.DisplayNameToken);
            LdSplit(ClassDescription(key), card);
            card.Facts.Add(FefLoc.L("You learn its spells") + " " + "3" + " " + FefLoc.L("levels later than a single-class caster would."));
            card.Facts.Add(FefLoc.L("Class abilities (Z/X) stay with your main class."));
            if (FefPhbMulticlass.On)
                card.Facts.Add(FefLoc.L("House Rules: each level-up asks which class gets the level; levels taken are permanent, a vendor reset undoes them."));
            card.Reqs.Add(new LdReq { Text = FefLoc.L("A main class chosen") + (main != null ? " (" + main + ")" : ""), Met = main != null });
            card.Reqs.Add(new LdReq { Text = FefLoc.L("Character level") + " " + min + " (" + FefLoc.L("you are level") + " " + lvl + ")", Met = lvl >= min });
            string why = null;
            // Because of short-circuiting, CanTake only runs once a main class exists, so why
            // stays null without one.
            bool pairOk = main != null && FefPhbMulticlass.CanTake(p, key, out why);
            if (main != null)
                card.Reqs.Add(new LdReq { Text = why != null ? FefLoc.L(why) : FefLoc.L("Meets the multiclass requirements"), Met = pairOk });
            card.Primary = FefLoc.L("Add class");
            // With House Rules on, the button stays disabled, because classes are then added at
            // level-up instead.
            card.PrimaryOk = main != null && lvl >= min && second == null && pairOk && !FefPhbMulticlass.On;
            card.Why = card.PrimaryOk ? null
                : main == null ? FefLoc.L("Choose your main class first.")
                : second == key ? FefLoc.L("This is your second class.")
                : second != null ? FefLoc.L("Second class taken: a vendor reset clears it.")
                : FefPhbMulticlass.On ? FefLoc.L("House Rules: you add a class when you level up.")
                : lvl < min ? FefLoc.L("Reach level") + " " + min + " " + FefLoc.L("to multiclass.")
                : FefLoc.L(why ?? "Not allowed.");
            return card;
        }
        /// <summary>
        /// Repeats the card's PrimaryOk conditions, so the action does nothing when the card's
        /// button would have been disabled.
        /// </summary>
        private static void LdMultiPrimary(string key)
        {
            var p = Player.m_localPlayer;
            if (p == null || key == null) return;
            if (string.IsNullOrEmpty(PlayerClass.Get(p)) || FefPhbMulticlass.On || FairyMulticlass.Get(p) != null
                || PlayerLevel.Level(p) < LdMultiMinLevel) return;
            // A failed pairing check shows its reason as a centre-screen message and leaves the
            // second class unset.
            if (!FefPhbMulticlass.CanTake(p, key, out var why))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(why), 0, null);
                return;
            }
            // The second class is stored before OnPick runs, so OnPick sees the new pairing.
            FairyMulticlass.Set(p, key);
            FefPhbMulticlass.OnPick(p);
        }
        /// <summary>
        /// True when any extra choice source applies; any Warlock gets the row whatever the counts
        /// are.
        /// </summary>
        private static bool LdHasMoreChoices(Player p) =>
            FefClassFeatures.IsTactician(p) || FefClassFeatures.MetamagicKnown(p) > 0
            || FefClassFeatures.InvocationsKnown(p) > 0 || FefClassFeatures20.MagicalSecretsCount(p) > 0
            || PlayerClass.Get(p) == "Warlock";
        private static string LdFeatureKey()
        {
            // If reading the configured key throws, the label falls back to "G".
            try { return FefClassFeatures.FeatureKey.Value.MainKey.ToString(); } catch { return "G"; }
        }
        private static string LdFeatureStatus(Player p)
        {
            int n = FefClassFeatures.Features(p).Count;
            // Gives the feature count and key when there are features; at zero it shows the
            // no-feature text instead.
            return FefLoc.L("Class features") + ": " + (n > 0 ? n + " " + FefLoc.L("on the") + " " + LdFeatureKey() + " " + FefLoc.L("key") : FefLoc.L("no G-key feature at this level"));
        }
        private static List<LdRow> LdFeatureRows(Player p)
        {
            // Row keys are "overview", "f:" plus a feature id, "s:" plus a style, or "more";
            // LdFeatureCard and LdFeaturePrimary parse these same forms.
            var rows = new List<LdRow>();
            var sel = FefClassFeatures.Selected(p);
            // The overview row only appears when the class has a non-empty sheet block to show.
            if (FefClassFeatures.SheetBlock(p).Length > 0)
                rows.Add(new LdRow { Key = "overview", Label = FefLoc.L("Overview"), Group = "Class" });
            foreach (var f in FefClassFeatures.Features(p))
                rows.Add(new LdRow { Key = "f:" + f.Id, Label = FefLoc.L(f.Name), Group = "Class features", Owned = sel != null && sel.Id == f.Id });
            if (FefClassFeatures.HasStyle(p))
                foreach (var s in FefClassFeatures.Styles)
                    rows.Add(new LdRow { Key = "s:" + s, Label = FefLoc.L(FefClassFeatures.StyleName(s)), Group = "Fighting style", Owned = FefClassFeatures.FightingStyle(p) == s });
            if (LdHasMoreChoices(p))
                rows.Add(new LdRow { Key = "more", Label = FefLoc.L("More class choices"), Group = "Other" });
            // Rows are added feature by feature but displayed grouped, with the original order
            // kept inside each group.
            LdSortGroupsKeepOrder(rows, new[] { "Class", "Class features", "Fighting style", "Other" });
            return rows;
        }
        // Sorts by group order; within each group the rows keep their original order.
        private static void LdSortGroupsKeepOrder(List<LdRow> rows, string[] order)
        {
            // The index i breaks ties, which keeps the sort stable. A group missing from the order
            // gets IndexOf -1 and so sorts before every listed group.
            var sorted = rows.Select((r, i) => new { r, i }).OrderBy(x => Array.IndexOf(order, x.r.Group)).ThenBy(x => x.i).Select(x => x.r).ToList();
            rows.Clear(); rows.AddRange(sorted);
        }
        private static LdCard LdFeatureCard(Player p, string key)
        {
            var card = new LdCard();
            // Checks the key forms in turn: overview, more, style, then feature. A bare id with no
            // "f:" prefix is also treated as a feature id.
            if (key == "overview")
            {
                card.Title = FefLoc.L("Overview");
                LdSplit(FefClassFeatures.SheetBlock(p), card);
                return card;
            }
            if (key == "more")
            {
                card.Title = FefLoc.L("More class choices");
                card.Summary = FefLoc.L("Maneuvers, metamagic, invocations, pact boon and spell picks are chosen in the Journal's class list.");
                card.Primary = FefLoc.L("Open the choices list");
                // The "more" card is always actionable; its action opens the Journal instead of
                // changing state here.
                card.PrimaryOk = true;
                return card;
            }
            if (key.StartsWith("s:"))
            {
                string s = key.Substring(2);
                card.Title = FefLoc.L(FefClassFeatures.StyleName(s));
                card.Summary = FefLoc.L(FefClassFeatures.StyleText(s));
                bool stOw = FefClassFeatures.FightingStyle(p) == s;
                card.Primary = FefLoc.L("Choose style");
                // Choosing the style you already have is disabled, and Why explains this.
                card.PrimaryOk = !stOw;
                card.Why = stOw ? FefLoc.L("This is your fighting style.") : null;
                return card;
            }
            string fid = key.StartsWith("f:") ? key.Substring(2) : key;
            var f = FefClassFeatures.Features(p).FirstOrDefault(x => x.Id == fid);
            // An id that is not among the player's current features yields an empty card.
            if (f == null) return card;
            var sel = FefClassFeatures.Selected(p);
            bool owned = sel != null && sel.Id == f.Id;
            card.Title = FefLoc.L(f.Name);
            LdSplit(FefLoc.L(f.Text), card);
            // Names the configured feature key twice, once for using the feature and once with
            // Shift for cycling.
            card.Facts.Add(FefLoc.L("Press") + " " + LdFeatureKey() + " " + FefLoc.L("to use the selected feature, Shift +") + " " + LdFeatureKey() + " " + FefLoc.L("to pick the next one."));
            card.Primary = FefLoc.L("Select feature");
            card.PrimaryOk = !owned;
            card.Why = owned ? FefLoc.L("This feature is selected.") : null;
            return card;
        }
        private static void LdFeaturePrimary(string key)
        {
            var p = Player.m_localPlayer;
            if (p == null || key == null) return;
            // "more" opens the Journal's features tab and stops there.
            if (key == "more") { FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Features); return; }
            // Style and feature picks are stored as character data under "fef_style" and
            // "fef_feature". Any other key, such as "overview" or a bare id, does nothing.
            if (key.StartsWith("s:")) CD.Set(p, "fef_style", key.Substring(2));
            else if (key.StartsWith("f:")) CD.Set(p, "fef_feature", key.Substring(2));
        }
        private static string LdReactStatus(Player p)
        {
            // A null LastUsed is passed as "" to Label. The remaining cooldown is rounded up, so
            // 2.1 seconds shows as "3 s".
            return FefLoc.L("Reaction") + ": " + (FefReactions.Ready ? FefLoc.L("ready")
                : FefLoc.L("used") + " (" + FefReactions.Label(FefReactions.LastUsed ?? "") + "), " + FefLoc.L("ready in") + " " + Mathf.CeilToInt(FefReactions.ReadyIn) + " s");
        }
        private static List<LdRow> LdReactRows(Player p)
        {
            var rows = new List<LdRow>();
            // Every known reaction gets a row. Ones the character lacks are dimmed and grouped
            // under "Not available" after "Yours".
            foreach (var b in FefReactions.All)
            {
                bool have = FefReactions.Has(p, b);
                rows.Add(new LdRow { Key = b, Label = FefLoc.L(FefReactions.Label(b)),
                    Group = have ? "Yours" : "Not available", Owned = have && FefReactions.IsOn(p, b), Dim = !have });
            }
            LdSortGroupsKeepOrder(rows, new[] { "Yours", "Not available" });
            return rows;
        }
        private static LdCard LdReactCard(Player p, string key)
        {
            var card = new LdCard();
            // A key outside the known reaction list yields an empty card.
            if (!FefReactions.All.Contains(key)) return card;
            bool have = FefReactions.Has(p, key);
            bool on = FefReactions.IsOn(p, key);
            card.Title = FefLoc.L(FefReactions.Label(key));
            LdSplit(FefLoc.L(FefReactions.Describe(key)), card);
            card.Facts.Add(FefLoc.L("One reaction per round (6 seconds); reactions you have fire by themselves when their trigger happens."));
            if (have) card.Facts.Add(FefLoc.L(on ? "Switched on." : "Switched off."));
            card.Reqs.Add(new LdReq { Text = have ? FefLoc.L("You have this reaction.")
                : FefLoc.L("Not available to your character yet."), Met = have });
            // The label is "Switch off" only for an owned reaction that is on; otherwise it is
            // "Switch on". The button is disabled when the reaction is not owned.
            card.Primary = FefLoc.L(have && on ? "Switch off" : "Switch on");
            card.PrimaryOk = have;
            card.Why = have ? null : FefLoc.L("Not available to your character yet.");
            return card;
        }
        // Gamepad list control; a self-test can force it on to rehearse it.
        private static bool LdPadUsing() => s_ldPadForce || FairyPad.GamepadActive();
        // Highlights the gamepad-focused list row with a bright frame.
        private static void LdPadMark(LdPage pg, Transform row, float u)
        {
            // PadMarks counts highlight calls and is read back by SelfTestLdPadMarks.
            pg.PadMarks++;
            // Frame thickness scales with u. At u = 1 the top, bottom and right bars are 2.5
            // thick, and the left bar is 2.4 times that, 6.
            float b = 2.5f * u;
            var bright = new Color(1f, 0.62f, 0.2f);
            void Bar(Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
            {
                // Each call adds four new child objects to the row.
                var g = new GameObject("PadFocus", typeof(RectTransform));
                g.transform.SetParent(row, false);
                var r = (RectTransform)g.transform;
                r.anchorMin = aMin; r.anchorMax = aMax; r.offsetMin = oMin; r.offsetMax = oMax;
                // raycastTarget is off, so the frame does not take pointer clicks meant for the
                // row.
                var im = g.AddComponent<Image>(); im.color = bright; im.raycastTarget = false;
            }
            Bar(new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -b), new Vector2(0, 0));
            Bar(new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, b));
            Bar(new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0), new Vector2(b * 2.4f, 0));
            Bar(new Vector2(1, 0), new Vector2(1, 1), new Vector2(-b, 0), new Vector2(0, 0));
        }
        // One list step; entering from "nothing focused" lands on the first row without moving.
        private static bool LdPadMove(LdPage pg, int dy)
        {
            if (pg == null || pg.ShownKeys.Count == 0) return false;
            string cur = pg.PadKey;
            // With no pad focus, the move starts from the selected row. A key that is missing from
            // the list starts at index 0.
            int at = cur == null ? pg.ShownKeys.IndexOf(pg.Selected() ?? "") : pg.ShownKeys.IndexOf(cur);
            if (at < 0) at = 0;
            // The first move only places the focus and reports true; later moves go through the
            // neighbour search.
            if (cur == null && dy != 0) { pg.PadKey = pg.ShownKeys[at]; pg.PadScroll = true; pg.Dirty = true; return true; }
            var cells = new List<Rect>();
            // Models the list as a single column of equal-height cells, so Neighbor in direction
            // (0, dy) walks rows.
            for (int i = 0; i < pg.ShownKeys.Count; i++) cells.Add(new Rect(0, i * SpellRowSpacing, 100, SpellRowSpacing));
            int to = FefPadGui.Neighbor(cells, at, new Vector2Int(0, dy));
            pg.PadKey = pg.ShownKeys[to]; pg.PadScroll = true; pg.Dirty = true;
            // Reports whether the focus actually changed row; the page is marked dirty either way.
            return to != at;
        }
        // A: select the focused row, or run the primary action of the open one. -> "pick" | "primary" | "".
        private static string LdPadSelect(LdPage pg)
        {
            if (pg == null || pg.PadKey == null) return "";
            // The first press selects the focused row; a second press on the now-open row runs its
            // primary action.
            if (pg.Selected() != pg.PadKey) { pg.Select(pg.PadKey); pg.Dirty = true; return "pick"; }
            // The primary only runs when it is enabled right now and exists; otherwise the press
            // returns "".
            if (pg.PrimaryEnabledNow && pg.Primary != null) { pg.Primary(); pg.Dirty = true; return "primary"; }
            return "";
        }
        // One gamepad tick: moves the focus in the status-page list and selects with A.
        private static void LdPadTick(LdPage pg)
        {
            // When no gamepad is in use, any leftover focus is cleared, and the page redraws only
            // if there was focus.
            if (!LdPadUsing()) { if (pg.PadKey != null) { pg.PadKey = null; pg.Dirty = true; } return; }
            if (SearchFocused) return; // a value being typed owns the keyboard
            var m = FairyPad.MenuMove();
            // Moving and selecting can both happen in the same tick.
            if (m.y != 0) LdPadMove(pg, m.y);
            if (FairyPad.Pressed("JoyButtonA")) LdPadSelect(pg);
        }
        // B on a status page clears its row focus and returns to the first tab.
        internal static bool LdPadBack()
        {
            // Returns false and changes nothing if the panel is closed, the active tab is not a
            // list page, or no gamepad is in use.
            if (!IsOpen || !LdIsPageTab(s_activeTab) || !LdPadUsing()) return false;
            if (s_ldPages.TryGetValue(s_activeTab, out var pg)) pg.PadKey = null;
            OpenTab(0);
            return true;
        }
        // Self-test hooks.
        public static void SelfTestLdPadForce(bool on) { s_ldPadForce = on; if (!on) foreach (var q in s_ldPages.Values) q.PadKey = null; }
        /// <summary>
        /// LdGet fetches the page for the tab. The read-only hooks below look pages up with
        /// TryGetValue and return null, 0 or -1 when the tab has none.
        /// </summary>
        public static bool SelfTestLdPadMove(int tab, int dy) => LdPadMove(LdGet(tab), dy);
        public static string SelfTestLdPadSelect(int tab) => LdPadSelect(LdGet(tab));
        public static bool SelfTestLdPadBack() => LdPadBack();
        public static string SelfTestLdPadKey(int tab) => s_ldPages.TryGetValue(tab, out var pg) ? pg.PadKey : null;
        public static int SelfTestLdPadMarks(int tab) => s_ldPages.TryGetValue(tab, out var pg) ? pg.PadMarks : -1;
        public static string SelfTestLdSelectedKey(int tab) => s_ldPages.TryGetValue(tab, out var pg) ? pg.Selected() : null;
        public static int SelfTestLdShownCount(int tab) => s_ldPages.TryGetValue(tab, out var pg) ? pg.ShownKeys.Count : 0;
        public static string SelfTestLdShownKey(int tab, int i) => s_ldPages.TryGetValue(tab, out var pg) && i >= 0 && i < pg.ShownKeys.Count ? pg.ShownKeys[i] : null;
        private static float PickerStatusY(int optionCount, int cols = 4)
        {
            // Rows round up: 9 options in 4 columns make 3 rows, so Y = -(46 + 75 + 6) = -127.
            // Zero options still count as one row, giving -77.
            var rows = Mathf.Max(1, (optionCount + cols - 1) / cols);
            return -(46f + rows * 25f + 6f);
        }
        private static float PickerStatusHeight(int optionCount, int cols = 4) =>
            Mathf.Max(70f, 505f + PickerStatusY(optionCount, cols));
        // Lays out the buttons of the race, class, subclass and level-up footers.
        private static void LayoutFooters()
        {
            LayoutFooter(s_raceFooter, s_changeRaceButton, s_previewRaceButton);
            LayoutFooter(s_classFooter, s_changeClassButton, s_chooseSubclassButton);
            LayoutFooter(s_subclassFooter, s_chooseSubclassTabButton, null);
            LayoutFooter(s_levelUpFooter, s_levelUpButton, null);
        }
        // Anchor: the footer anchor while the ribbon is on, else the close button.
        private static void LayoutFooter(GameObject footer, Button left, Button right)
        {
            // Does nothing without a footer or an anchor, or when the footer is not a
            // RectTransform.
            var anchor = s_ribbonOn && s_footerAnchor != null ? s_footerAnchor : s_closeButtonRt;
            if (footer == null || anchor == null) return;
            if (!(footer.transform is RectTransform fp)) return;
            var corners = new Vector3[4];
            anchor.GetWorldCorners(corners);
            // corners[0] and corners[2] are the anchor's world bottom-left and top-right. They are
            // converted to the footer's local space so the buttons line up with the anchor.
            var bl = fp.InverseTransformPoint(corners[0]);
            var tr = fp.InverseTransformPoint(corners[2]);
            float y = (bl.y + tr.y) * 0.5f;
            // Height follows the anchor but is clamped, so a 60-unit-tall anchor gives 50-unit
            // buttons and a 20-unit one gives 36.
            float height = Mathf.Clamp(tr.y - bl.y, 36f, 50f);
            // Single button: centred on the anchor.
            if (right == null || !right.gameObject.activeSelf)
            {
                PlaceFooterButton(left, new Vector2((bl.x + tr.x) * 0.5f, y), new Vector2(SpellRowWidth, height));
                return;
            }
            // Two buttons: one beyond each side of the anchor.
            PlaceFooterButton(left, new Vector2(bl.x - 12f - 105f, y), new Vector2(SpellRowWidth, height));
            PlaceFooterButton(right, new Vector2(tr.x + 12f + 105f, y), new Vector2(SpellRowWidth, height));
        }
        // Centres a footer button (anchors and pivot at the centre) at the given local point with the given size.
        private static void PlaceFooterButton(Button btn, Vector2 centre, Vector2 size)
        {
            if (btn == null) return;
            if (!(btn.transform is RectTransform brt)) return;
            brt.anchorMin = new Vector2(0.5f, 0.5f);
            brt.anchorMax = new Vector2(0.5f, 0.5f);
            brt.pivot = new Vector2(0.5f, 0.5f);
            brt.sizeDelta = size;
            // localPosition is set in the footer's local space, which is the space the centre was
            // computed in.
            brt.localPosition = new Vector3(centre.x, centre.y, 0f);
        }
        /// <summary>
        /// Uses reflection, so it works on any component with a writable public enum property
        /// "alignment". Components without one, or whose enum cannot parse "Top", are left
        /// unchanged.
        /// </summary>
        private static void SetTopAlignment(Component tmp)
        {
            if (tmp == null) return;
            var prop = tmp.GetType().GetProperty("alignment", BindingFlags.Public | BindingFlags.Instance);
            if (prop == null || !prop.CanWrite) return;
            var type = prop.PropertyType;
            if (!type.IsEnum) return;
            try
            {
                prop.SetValue(tmp, Enum.Parse(type, "Top"), null);
            }
            catch (ArgumentException)
            {
                // "Top" not a member of TMPro.TextAlignmentOptions on this TMP version - leave as-is.
            }
        }
        // Logs a RectTransform's anchoring, size, pivot and world corners for layout diagnostics.
        private static void LogRectState(string label, RectTransform rt)
        {
            if (rt == null)
            {
                Jotunn.Logger.LogInfo("FairyCharacterSheetPanel diagnostics - \"" + label + "\": (null RectTransform)");
                return;
            }
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // Unity orders the world corners bottom-left, top-left, top-right, bottom-right.
            Jotunn.Logger.LogInfo(string.Format(
                "FairyCharacterSheetPanel diagnostics - \"{0}\": anchoredPos={1} sizeDelta={2} anchorMin={3} anchorMax={4} pivot={5} worldCorners=[{6}, {7}, {8}, {9}]",
                label, rt.anchoredPosition, rt.sizeDelta, rt.anchorMin, rt.anchorMax, rt.pivot,
                corners[0], corners[1], corners[2], corners[3]));
        }
    }
}
