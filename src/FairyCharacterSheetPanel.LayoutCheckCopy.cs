/*
 * Holds the shared state of the character sheet panel (row, tab and tier buttons, saved
 * RectTransform values, hidden canvas groups and the spell and copy grid geometry) and a
 * screen-space self-check of the open sheet. LayoutProblems picks the root object of the active
 * tab, plus its footer on the Race, Class and Subclass tabs, and gathers item rectangles from
 * them. It then tests those rectangles against the content box and against each other, tests
 * ribbon tabs and tier buttons against the frame, content box and title, and on the Spells tab
 * tests the spell card. It returns one readable line per problem found.
 */
using System;
using System.Collections.Generic;
using FairyRace;
using Jotunn.Entities;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Configs;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>
    /// The character sheet panel: its tabs, rows, spell grid state and the layout self-check.
    /// </summary>
    public static partial class FairyCharacterSheetPanel
    {
        private static readonly List<RectTransform> s_rowRts = new List<RectTransform>();
        private static readonly List<Button> s_rowBtns = new List<Button>();
        private static readonly List<bool> s_rowOn = new List<bool>();
        private static readonly List<RectTransform> s_tabRts = new List<RectTransform>();
        private static readonly List<Button> s_tabBtns = new List<Button>();
        private static readonly List<GameObject> s_ribbonDeco = new List<GameObject>();
        private static readonly Dictionary<RectTransform, RtSave> s_rtSaved = new Dictionary<RectTransform, RtSave>();
        private static readonly List<HiddenGroup> s_invHidden = new List<HiddenGroup>();
        private static readonly Vector3[] s_rc = new Vector3[4];
        private static readonly List<Button> s_backdropBtns = new List<Button>();
        private static float s_colFitW = -1f;
        private static readonly List<Transform> s_pieceBuf = new List<Transform>();

        // --- Tabs ---
        private static readonly string[] TabNames = { "Character", "Feats", "Spells", "Race", "Class", "Subclass" };

        private static readonly Dictionary<string, Button> s_subclassRowButtons = new Dictionary<string, Button>();
        private static readonly Dictionary<FairyFeat, Button> s_featRowButtons = new Dictionary<FairyFeat, Button>();
        private static readonly Dictionary<string, Button> s_raceRowButtons = new Dictionary<string, Button>();
        private static readonly Dictionary<string, Button> s_classRowButtons = new Dictionary<string, Button>();
        private static float s_racePreviewEndedAt = -10f;

        private static readonly Dictionary<FairyAbility, Button> s_spellRowButtons = new Dictionary<FairyAbility, Button>();
        private static readonly List<FairyAbility> s_spellRowOrder = new List<FairyAbility>();
        /// <summary>
        /// Pitch exceeds cell by 225 - 210 = 15 units across and 30 - 28 = 2 units down.
        /// </summary>
        private static Vector2 s_spellGridOrigin = new Vector2(20f, -20f);
        private static Vector2 s_spellCell = new Vector2(210f, 28f);
        private static Vector2 s_spellPitch = new Vector2(225f, 30f);
        private static Vector4 s_spellLaidOut = new Vector4(-1f, -1f, -1f, -1f);
        private static readonly List<FairyAbility> s_spellVisible = new List<FairyAbility>();
        private static readonly List<int> s_spellTiers = new List<int>();
        private static readonly Dictionary<FairyAbility, FefSpellPickTab.PickState> s_spellState = new Dictionary<FairyAbility, FefSpellPickTab.PickState>();
        private static int s_spellTier = -1;
        private static int s_spellTierShown = -1;

        // --- Tier switcher ---
        private static readonly List<Button> s_tierBtns = new List<Button>();
        private static readonly List<RectTransform> s_tierRts = new List<RectTransform>();
        /// <summary>
        /// Nine rows by three columns gives 27 cells.
        /// </summary>
        private static int s_spellRows = 9;
        private static int s_spellCols = 3;
        private static readonly Color CounterBeige = new Color(0.94f, 0.88f, 0.76f);
        private static readonly Color CounterGold = new Color(1f, 0.78f, 0.25f);

        private static readonly List<Button> s_copyRows = new List<Button>();
        private static readonly FairyAbility[] s_copyRowSpell = new FairyAbility[12];
        /// <summary>
        /// Same 15 and 2 unit margins as the spell grid, but wider cells in a single column.
        /// </summary>
        private static Vector2 s_copyCell = new Vector2(320f, 28f);
        private static Vector2 s_copyPitch = new Vector2(335f, 30f);
        private static int s_copyCols = 1;
        private static readonly List<FairyFeat> s_featRowOrder = new List<FairyFeat>();

        /// <summary>
        /// Screen-space check of the open sheet: items of the active tab that run out of the content
        /// box or overlap each other, ribbon tabs and tier buttons that leave the frame or cover the
        /// content box or the title, and the Spells tab's spell card. An empty list means clean.
        /// </summary>
        public static List<string> LayoutProblems()
        {
            List<string> problems = new List<string>();
            // A closed or missing panel also returns the empty list, so an empty result alone does
            // not show whether the check ran.
            if (s_panel == null || !s_panel.activeInHierarchy || s_contentRt == null)
                return problems;

            GameObject content = null, footer = null;
            int tab = s_activeTab;
            // Indexes follow TabNames: 1 Feats, 2 Spells, 3 Race, 4 Class, 5 Subclass. Tab 0 and
            // any other value leave both roots null and are handled below.
            switch (tab)
            {
                case 1: content = s_featsRoot; break;
                case 2: content = s_spellsRoot; break;
                case 3: content = s_raceRoot; footer = s_raceFooter; break;
                case 4: content = s_classRoot; footer = s_classFooter; break;
                case 5: content = s_subclassRoot; footer = s_subclassFooter; break;
                default: break;
            }

            // Rebuilds pending canvas layout first, so the rects read below reflect this frame's
            // changes rather than the previous layout.
            Canvas.ForceUpdateCanvases();
            List<LayoutItem> items = new List<LayoutItem>();

            // Only items with Root set are tested against the content box, while every collected
            // item, content or footer, is tested for overlap with every other item.
            if (content != null)
                CollectLayoutItems(content.transform, true, items);
            if (footer != null)
                CollectLayoutItems(footer.transform, false, items);

            // Character tab: only the content text itself, picked out of its parent's items.
            if (s_activeTab == 0)
            {
                TMP_Text text = s_contentText as TMP_Text;
                if (text != null && text.gameObject.activeInHierarchy)
                {
                    List<LayoutItem> siblings = new List<LayoutItem>();
                    CollectLayoutItems(text.transform.parent, true, siblings);
                    // Matches by name only, so any sibling item that shares the text's name is
                    // added as well.
                    foreach (LayoutItem item in siblings)
                    {
                        if (item.Name == text.name)
                            items.Add(item);
                    }
                }
            }

            Rect contentBox = ScreenRectOf(s_contentRt);
            // Each unordered pair is tested once, so a pair is reported only in one direction;
            // five items make 10 overlap tests.
            for (int i = 0; i < items.Count; i++)
            {
                LayoutItem a = items[i];
                if (a.Root && RunsOut(a.R, contentBox))
                    problems.Add(a.Name + " runs out of the content box");
                for (int j = i + 1; j < items.Count; j++)
                {
                    LayoutItem b = items[j];
                    if (Overlap(a.R, b.R))
                        problems.Add(a.Name + " overlaps " + b.Name);
                }
            }

            if (s_ribbonOn)
            {
                List<LayoutItem> ribbon = new List<LayoutItem>();
                // Tabs and tier buttons share one list, so a tab overlapping a tier button is
                // caught by the same pairwise loop.
                foreach (List<RectTransform> rts in new[] { s_tabRts, s_tierRts })
                {
                    foreach (RectTransform rt in rts)
                    {
                        if (rt != null && rt.gameObject.activeInHierarchy)
                            ribbon.Add(new LayoutItem { Name = rt.name, R = ScreenRectOf(rt) });
                    }
                }

                // Without a frame, ribbon items are held to the content box instead. That also
                // makes every ribbon item inside it report an overlap with the content box.
                Rect frame = s_frameRt != null ? ScreenRectOf(s_frameRt) : contentBox;
                Rect title = default(Rect);
                bool hasTitle = s_sheetTitle != null && s_sheetTitle.gameObject.activeInHierarchy;
                if (hasTitle)
                    title = ScreenRectOf(s_sheetTitle.transform as RectTransform);

                for (int i = 0; i < ribbon.Count; i++)
                {
                    Rect r = ribbon[i].R;
                    if (RunsOut(r, frame))
                        problems.Add(ribbon[i].Name + " runs out of the frame");
                    if (Overlap(r, contentBox))
                        problems.Add(ribbon[i].Name + " overlaps the content box");
                    if (hasTitle && Overlap(r, title))
                        problems.Add(ribbon[i].Name + " overlaps the title");
                    for (int j = i + 1; j < ribbon.Count; j++)
                    {
                        if (Overlap(r, ribbon[j].R))
                            problems.Add(ribbon[i].Name + " overlaps " + ribbon[j].Name);
                    }
                }
            }

            if (s_activeTab == 2 && RibbonCardPixels(out Rect card))
            {
                // The card rect is measured from the top; flip it into screen space for the content box.
                Rect cardScreen = new Rect(card.x, Screen.height - card.yMax, card.width, card.height);
                if (cardScreen.Overlaps(contentBox))
                    problems.Add("the spell card overlaps the Spells grid");
                if (FrameScreenRect(out Rect frameRect))
                {
                    // Only horizontal overrun is checked. Card x is the same in both spaces, so
                    // the unflipped card works here, with the same 2-unit slack as RunsOut.
                    if (card.xMax > frameRect.xMax + 2f || card.xMin < frameRect.xMin - 2f)
                        problems.Add("the spell card runs out of the frame");
                }
            }

            return problems;

            // Allows 2 units of slack per edge: with box xMax 500, an item ending at 501.5 passes
            // and one ending at 502.5 is reported.
            bool RunsOut(Rect r, Rect box) =>
                r.xMin < box.xMin - 2f || r.xMax > box.xMax + 2f || r.yMin < box.yMin - 2f || r.yMax > box.yMax + 2f;

            // Counts as overlap only when the shared span exceeds 1 unit on both axes: x ranges 0
            // to 100 and 99 to 200 share exactly 1 and are not reported.
            bool Overlap(Rect x, Rect y) =>
                Mathf.Min(x.xMax, y.xMax) - Mathf.Max(x.xMin, y.xMin) > 1f
                && Mathf.Min(x.yMax, y.yMax) - Mathf.Max(x.yMin, y.yMin) > 1f;
        }

        private class SpellPage
        {
            public string Title;
            public List<FairyAbility> Spells;
        }

        private struct HiddenGroup
        {
            public CanvasGroup Group;
            public float Alpha;
            public bool Blocks;
            public bool Interactable;
        }

        private struct LayoutItem
        {
            /// <summary>
            /// Name is the text used in the problem lines, and R is the rect compared in screen
            /// space.
            /// </summary>
            public string Name;
            public Rect R;
            public bool Root;
        }

        private struct RtSave
        {
            /// <summary>
            /// Snapshot of a RectTransform's anchor min and max, pivot, position, size and scale.
            /// s_rtSaved keeps one per transform.
            /// </summary>
            public Vector2 AMin;
            public Vector2 AMax;
            public Vector2 Pivot;
            public Vector2 Pos;
            public Vector2 Size;
            public Vector3 Scale;
        }
    }
}
