/*
 * Checks the character sheet panel's visible tab for layout faults and holds the panel's shared
 * static state. LayoutProblems picks the root and footer objects for s_activeTab, forces a canvas
 * update, and collects drawn children through CollectLayoutItems. It then compares their
 * rectangles pairwise and against the content box. When s_ribbonOn is set it also checks the tab
 * and tier buttons against the frame, the content box, the title and each other, and on the Spells
 * tab it checks the ribbon card. The remaining fields and nested types hold grid geometry, saved
 * UI state, list-page data and sheet data for the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        /// <summary>
        /// Only the direct children of parent are visited, with no recursion. Each drawn child adds
        /// one LayoutItem: a button, an enabled non-empty text, or an enabled image with a sprite.
        /// The root flag is copied into every item so the caller can choose which items get the
        /// content-box bound check. A null or inactive parent adds nothing.
        /// </summary>
        private static void CollectLayoutItems(Transform parent, bool root, List<LayoutItem> into)
        {
            if (parent == null || !parent.gameObject.activeInHierarchy)
            {
                return;
            }
            for (var k = 0; k < parent.childCount; k++)
            {
                if (!(parent.GetChild(k) is RectTransform rt) || !rt.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var sr = ScreenRectOf(rt);
                // Children under one unit wide or tall are skipped, so a 0.5-wide spacer never
                // takes part in overlap checks.
                if (sr.width < 1f || sr.height < 1f)
                {
                    continue;
                }
                // Buttons are tested first, so a button that also carries text or an image is
                // recorded once with its own rect.
                if (rt.GetComponent<Button>() != null)
                {
                    into.Add(new LayoutItem { Name = rt.name, R = sr, Root = root });
                    continue;
                }
                var txt = rt.GetComponent<TMPro.TMP_Text>();
                // Any child with a text component ends here through the continue, even when it is
                // empty or disabled, so it never falls through to the image test.
                if (txt != null)
                {
                    if (txt.enabled && !string.IsNullOrEmpty(txt.text))
                    {
                        // If measuring throws, the child is still added with its plain rect.
                        try
                        {
                            // The mesh is rebuilt first so textBounds reflects the current text
                            // and not a stale layout.
                            txt.ForceMeshUpdate();
                            var b = txt.textBounds;
                            if (b.size.x > 0.01f && b.size.y > 0.01f)
                            {
                                // textBounds is in the child's local space, so both corners are
                                // transformed before they are merged. The rect grows to the union:
                                // a rect spanning x 0..100 with glyphs reaching 130 becomes
                                // 0..130, so overflowing text counts in the checks.
                                var lo = rt.TransformPoint(b.min);
                                var hi = rt.TransformPoint(b.max);
                                sr = Rect.MinMaxRect(Mathf.Min(sr.xMin, Mathf.Min(lo.x, hi.x)), Mathf.Min(sr.yMin, Mathf.Min(lo.y, hi.y)), Mathf.Max(sr.xMax, Mathf.Max(lo.x, hi.x)), Mathf.Max(sr.yMax, Mathf.Max(lo.y, hi.y)));
                            }
                        }
                        catch { }
                        into.Add(new LayoutItem { Name = rt.name, R = sr, Root = root });
                    }
                    continue;
                }
                var im = rt.GetComponent<Image>();
                // An image without a sprite, such as a plain tint, is not collected.
                if (im != null && im.enabled && im.sprite != null)
                {
                    into.Add(new LayoutItem { Name = rt.name, R = sr, Root = root });
                }
            }
        }

        /// <summary>Layout problems on the tab you are looking at right now. Drawn pieces only: hidden children do not count.</summary>
        public static List<string> LayoutProblems()
        {
            var msgs = new List<string>();
            // With no panel, a hidden panel or no content rect, the result is an empty list, which
            // reads the same as no problems.
            if (s_panel == null || !s_panel.activeInHierarchy || s_contentRt == null)
            {
                return msgs;
            }
            GameObject root = null, footer = null;
            // The tab numbers follow TabNames: 0 Character has no root here, and any value outside
            // 1..5 leaves both root and footer null.
            switch (s_activeTab)
            {
                case 1: root = s_featsRoot; break;
                case 2: root = s_spellsRoot; break;
                case 3: root = s_raceRoot; footer = s_raceFooter; break;
                case 4: root = s_classRoot; footer = s_classFooter; break;
                case 5: root = s_subclassRoot; footer = s_subclassFooter; break;
            }
            // Pending layout is applied first; otherwise the rects read below could come from the
            // previous frame.
            Canvas.ForceUpdateCanvases();
            var items = new List<LayoutItem>();
            if (root != null)
            {
                CollectLayoutItems(root.transform, true, items);
            }
            if (footer != null)
            {
                // Footer items get Root false. They skip the content-box bound check but still
                // take part in the overlap pairs.
                CollectLayoutItems(footer.transform, false, items);
            }
            // On the Character tab the text's siblings are collected and only entries named like
            // the content text are kept. Every sibling with that same name would also be kept.
            if (s_activeTab == 0 && s_contentText is TMPro.TMP_Text ctext && ctext.gameObject.activeInHierarchy)
            {
                var ckids = new List<LayoutItem>();
                CollectLayoutItems(ctext.transform.parent, true, ckids);
                foreach (var ch in ckids)
                {
                    if (ch.Name == ctext.name)
                    {
                        items.Add(ch);
                    }
                }
            }
            // Bound checks allow 2 units of slack. With vp.xMax 500, an item reaching 501.5 passes
            // and one reaching 502.5 is reported.
            var vp = ScreenRectOf(s_contentRt);
            for (var i = 0; i < items.Count; i++)
            {
                var p = items[i];
                if (p.Root && (p.R.xMin < vp.xMin - 2f || p.R.xMax > vp.xMax + 2f || p.R.yMin < vp.yMin - 2f || p.R.yMax > vp.yMax + 2f))
                {
                    msgs.Add(p.Name + " runs out of the content box");
                }
                // j starts after i, so each pair is tested once and an item is never compared with
                // itself.
                for (var j = i + 1; j < items.Count; j++)
                {
                    var Q = items[j];
                    var ox = Mathf.Min(p.R.xMax, Q.R.xMax) - Mathf.Max(p.R.xMin, Q.R.xMin);
                    var oy = Mathf.Min(p.R.yMax, Q.R.yMax) - Mathf.Max(p.R.yMin, Q.R.yMin);
                    // An overlap must exceed one unit on both axes. Rects spanning x 0..100 and
                    // 99..200 give ox = 1 and are not reported, so touching neighbours are
                    // allowed.
                    if (ox > 1f && oy > 1f)
                    {
                        msgs.Add(p.Name + " overlaps " + Q.Name);
                    }
                }
            }
            // The ribbon layer is the tab buttons plus the spell tier buttons. It is checked
            // separately from the content items, so a tab is never compared with a row.
            if (s_ribbonOn)
            {
                var layer = new List<LayoutItem>();
                foreach (var group in new List<RectTransform>[] { s_tabRts, s_tierRts })
                {
                    foreach (var rt in group)
                    {
                        if (rt != null && rt.gameObject.activeInHierarchy)
                        {
                            layer.Add(new LayoutItem { Name = rt.name, R = ScreenRectOf(rt) });
                        }
                    }
                }
                // Without a frame rect, the content box stands in as the frame bound.
                var fr = s_frameRt != null ? ScreenRectOf(s_frameRt) : vp;
                Rect title2 = default;
                var hasTitle = s_sheetTitle != null && s_sheetTitle.gameObject.activeInHierarchy;
                if (hasTitle)
                {
                    title2 = ScreenRectOf(s_sheetTitle.transform as RectTransform);
                }
                // Each ribbon piece is checked against the frame with the same 2-unit slack, then
                // against the content box, the title and the later pieces, each overlap needing
                // more than one unit on both axes.
                for (var i = 0; i < layer.Count; i++)
                {
                    var p = layer[i].R;
                    if (p.xMin < fr.xMin - 2f || p.xMax > fr.xMax + 2f || p.yMin < fr.yMin - 2f || p.yMax > fr.yMax + 2f)
                    {
                        msgs.Add(layer[i].Name + " runs out of the frame");
                    }
                    if (Mathf.Min(p.xMax, vp.xMax) - Mathf.Max(p.xMin, vp.xMin) > 1f
                        && Mathf.Min(p.yMax, vp.yMax) - Mathf.Max(p.yMin, vp.yMin) > 1f)
                    {
                        msgs.Add(layer[i].Name + " overlaps the content box");
                    }
                    if (hasTitle && Mathf.Min(p.xMax, title2.xMax) - Mathf.Max(p.xMin, title2.xMin) > 1f
                        && Mathf.Min(p.yMax, title2.yMax) - Mathf.Max(p.yMin, title2.yMin) > 1f)
                    {
                        msgs.Add(layer[i].Name + " overlaps the title");
                    }
                    for (var j = i + 1; j < layer.Count; j++)
                    {
                        var Q = layer[j].R;
                        if (Mathf.Min(p.xMax, Q.xMax) - Mathf.Max(p.xMin, Q.xMin) > 1f
                            && Mathf.Min(p.yMax, Q.yMax) - Mathf.Max(p.yMin, Q.yMin) > 1f)
                        {
                            msgs.Add(layer[i].Name + " overlaps " + layer[j].Name);
                        }
                    }
                }
            }
            // The card rect is flipped vertically against Screen.height before it is compared with
            // vp. With height 1080, a card spanning y 100..300 becomes 780..980. Rect.Overlaps has
            // no tolerance, so any shared area is reported.
            if (s_activeTab == 2 && RibbonCardPixels(out var rcp))
            {
                var rcScreen = new Rect(rcp.x, Screen.height - rcp.yMax, rcp.width, rcp.height);
                if (rcScreen.Overlaps(vp))
                {
                    msgs.Add("the spell card overlaps the Spells grid");
                }
                // Only the horizontal edges are checked against the frame, and those are unchanged
                // by the flip, so the raw rcp values are used.
                if (FrameScreenRect(out var fscreen))
                {
                    if (rcp.xMax > fscreen.xMax + 2f || rcp.xMin < fscreen.xMin - 2f)
                    {
                        msgs.Add("the spell card runs out of the frame");
                    }
                }
            }
            return msgs;
        }

        private static readonly List<RectTransform> s_rowRts = new List<RectTransform>();
        private static readonly List<Button> s_rowBtns = new List<Button>();
        private static readonly List<bool> s_rowOn = new List<bool>();
        private static readonly List<RectTransform> s_tabRts = new List<RectTransform>();
        private static readonly List<Button> s_tabBtns = new List<Button>();
        private static readonly List<GameObject> s_ribbonDeco = new List<GameObject>();
        /// <summary>
        /// Keyed by RectTransform, so each transform has at most one saved record of anchors,
        /// pivot, position, size and scale.
        /// </summary>
        private static readonly Dictionary<RectTransform, RtSave> s_rtSaved = new Dictionary<RectTransform, RtSave>();
        /// <summary>
        /// Each entry keeps a CanvasGroup together with the alpha, raycast blocking and
        /// interactable values stored beside it.
        /// </summary>
        private static readonly List<HiddenGroup> s_invHidden = new List<HiddenGroup>();
        /// <summary>
        /// A reusable four-element Vector3 buffer, shared by every caller of this class.
        /// </summary>
        private static readonly Vector3[] s_rc = new Vector3[4];
        private static readonly List<Button> s_backdropBtns = new List<Button>();
        // Column width the spell grid was last fitted for (-1 = never fitted).
        private static float s_colFitW = -1f;
        private static readonly List<Transform> s_pieceBuf = new List<Transform>();

        /// <summary>
        /// The array index is the tab number used by s_activeTab: 1 is Feats, 2 Spells, and so on
        /// up to 5 Subclass.
        /// </summary>
        private static readonly string[] TabNames = { "Character", "Feats", "Spells", "Race", "Class", "Subclass" };

        /// <summary>Subclass key -> its row's button.</summary>
        private static readonly Dictionary<string, Button> s_subclassRowButtons = new Dictionary<string, Button>();

        /// <summary>Feat -> its row's button on the Feats tab.</summary>
        private static readonly Dictionary<FairyFeat, Button> s_featRowButtons = new Dictionary<FairyFeat, Button>();

        /// <summary>Race key -> its row's button on the Race tab.</summary>
        private static readonly Dictionary<string, Button> s_raceRowButtons = new Dictionary<string, Button>();

        /// <summary>Class key -> its row's button on the Class tab.</summary>
        private static readonly Dictionary<string, Button> s_classRowButtons = new Dictionary<string, Button>();

        /// <summary>Realtime when a Race-tab row preview ended; negative means never.</summary>
        private static float s_racePreviewEndedAt = -10f;
        /// <summary>Ability -> its Spells-grid row button.</summary>
        private static readonly Dictionary<FairyAbility, Button> s_spellRowButtons = new Dictionary<FairyAbility, Button>();

        /// <summary>The spell rows in grid reading order.</summary>
        private static readonly List<FairyAbility> s_spellRowOrder = new List<FairyAbility>();

        /// <summary>
        /// The default spell grid starts 20 right and 20 down from the content's top left.
        /// </summary>
        private static Vector2 s_spellGridOrigin = new Vector2(20f, -20f);
        private static Vector2 s_spellCell       = new Vector2(210f, 28f);
        /// <summary>
        /// Pitch minus cell gives the gaps: 225 - 210 = 15 between columns and 30 - 28 = 2 between
        /// rows.
        /// </summary>
        private static Vector2 s_spellPitch      = new Vector2(225f, 30f);
        private static Vector4 s_spellLaidOut    = new Vector4(-1f, -1f, -1f, -1f); // origin.xy + pitch.xy the rows were last laid out with
        private static readonly List<FairyAbility> s_spellVisible = new List<FairyAbility>();
        private static readonly List<int> s_spellTiers = new List<int>();

        private static readonly Dictionary<FairyAbility, FefSpellPickTab.PickState> s_spellState = new Dictionary<FairyAbility, FefSpellPickTab.PickState>();
        private static int s_spellTier = -1;               // -1 before the first refresh: an answer of 0 would mean cantrips
        private static int s_spellTierShown = -1;
        private static readonly List<Button> s_tierBtns = new List<Button>();
        private static readonly List<RectTransform> s_tierRts = new List<RectTransform>();
        private static int s_spellRows = 9, s_spellCols = 3; // 9x3 = 27 per page

        private static readonly Color CounterBeige = new Color(0.94f, 0.88f, 0.76f);

        private static readonly Color CounterGold  = new Color(1f, 0.78f, 0.25f);

        private static readonly List<Button> s_copyRows = new List<Button>();
        /// <summary>
        /// A fixed array of 12 slots, sized apart from s_copyRows.
        /// </summary>
        private static readonly FairyAbility[] s_copyRowSpell = new FairyAbility[12];
        /// <summary>
        /// The copy grid leaves 335 - 320 = 15 between columns and 2 between rows, and s_copyCols
        /// starts at one column.
        /// </summary>
        private static Vector2 s_copyCell = new Vector2(320f, 28f), s_copyPitch = new Vector2(335f, 30f);
        private static int s_copyCols = 1;
        private static readonly List<FairyFeat> s_featRowOrder = new List<FairyFeat>();

        private class SpellPage
        {
            public string Title;
            /// The page's name; the same text as its title.
            public string Name { get { return Title; } set { Title = value; } }
            public List<FairyAbility> Spells;
        }

        /// <summary>
        /// One entry of a list page: the key identifies it, Label is shown, Group places it under a
        /// heading, and Owned and Dim mark its state.
        /// </summary>
        private sealed class LdRow
        {
            public string Key;
            public string Label;
            public string Group;
            public bool Owned;
            public bool Dim;
        }

        private sealed class LdReq
        {
            public string Text;
            public bool Met;
        }

        /// <summary>
        /// The detail card for the selected row: requirement lines carry a met flag, and the
        /// primary and second actions each pair a label with an enabled flag.
        /// </summary>
        private sealed class LdCard
        {
            public string Title = "";
            public string Summary = "";
            public readonly List<string> Gives = new List<string>();
            public readonly List<LdReq> Reqs = new List<LdReq>();
            public readonly List<string> Facts = new List<string>();
            public string Why;
            public string Primary = "";
            public bool PrimaryOk;
            public string Second;
            public bool SecondOk;
        }

        /// <summary>
        /// A hand-driven scroll view. Scroll and ContentH are kept in unscaled points and
        /// multiplied by U only where they reach the RectTransforms.
        /// </summary>
        private sealed class LdScroll
        {
            public RectTransform Vp;     // the viewport
            public RectTransform Content;
            public RectTransform Bar;    // the scroll track
            public RectTransform Handle; // the grip
            public float Scroll;         // current offset in unscaled panel points: multiplied by U where it is applied to the content's anchoredPosition
            public float U = 1f;         // viewport scale
            public float ContentH;       // in unscaled panel points, never multiplied by U

            /// <summary>
            /// The visible height is the viewport height divided by U. With a 300-high viewport, U
            /// 1.5 and ContentH 500, view is 200 and max is 300. A Scroll of 350 is clamped to 300
            /// and the content moves to y 450.
            /// </summary>
            public void Apply()
            {
                if (Content == null || Vp == null)
                {
                    return;
                }
                var view = Vp.sizeDelta.y / U;
                var max = Mathf.Max(0f, ContentH - view);
                Scroll = Mathf.Clamp(Scroll, 0f, max);
                Content.anchoredPosition = new Vector2(0f, Scroll * U);
                if (Bar == null)
                {
                    return;
                }
                // The bar shows only when there is more than half a point to scroll. Because of
                // this test, a ContentH of zero never reaches the division below.
                Bar.gameObject.SetActive(max > 0.5f);
                if (max > 0.5f && Handle != null)
                {
                    var track = Bar.sizeDelta.y;
                    // The handle is sized to view/ContentH of the track but never shorter than one
                    // spell row. With track 300 and the numbers above it is 120 high, or taller if
                    // SpellRowSpacing * 1.5 is larger. At Scroll = max it sits at -(300 - 120) =
                    // -180.
                    var h = Mathf.Max(SpellRowSpacing * U, track * view / ContentH);
                    Handle.sizeDelta = new Vector2(Handle.sizeDelta.x, h);
                    Handle.anchoredPosition = new Vector2(0f, -(track - h) * (Scroll / max));
                }
            }

            /// <summary>
            /// Wheel input moves the content 70 points per unit of delta, and only while the
            /// pointer is over the viewport. Apply runs every tick even without input, so the clamp
            /// follows changes in content or viewport size.
            /// </summary>
            public void Tick()
            {
                if (Vp == null)
                {
                    return;
                }
                var d = Input.mouseScrollDelta.y;
                if (Mathf.Abs(d) > 0.01f)
                {
                    var cnv = Vp.GetComponentInParent<Canvas>();
                    // Overlay canvases pass a null camera, which RectTransformUtility uses to test
                    // directly in screen pixels.
                    var cam = cnv != null && cnv.renderMode != RenderMode.ScreenSpaceOverlay ? cnv.worldCamera : null;
                    if (RectTransformUtility.RectangleContainsScreenPoint(Vp, Input.mousePosition, cam))
                    {
                        Scroll -= d * 70f;
                    }
                }
                Apply();
            }
        }

        /// <summary>
        /// One list-and-card page. The delegates supply the status, rows, selection and card for a
        /// Player, and the string fields cache the last shown text for comparison.
        /// </summary>
        private sealed class LdPage
        {
            public int Tab;
            public string Name;
            public string PrimaryLabel;
            public string Title;
            public string SelKey;
            public Func<Player, string> Status;
            public Func<Player, List<LdRow>> Rows;
            public Func<string> Selected;
            public Action<string> Select;
            public Func<Player, string, LdCard> Card;
            public Action Primary;
            public Action Second;

            public GameObject Root;
            public Transform Dyn;
            public TMPro.TMP_InputField Input;

            public string PadKey;
            public int PadMarks;
            public bool PadScroll;

            public bool PrimaryEnabledNow;

            public LdScroll List = new LdScroll();
            public LdScroll CardScroll = new LdScroll();

            public string Search = "";

            public int FactCount, RowCount, TotalCount, ButtonCount;
            public int PrevNext;
            public int Texts;

            public bool PrimaryOn;

            public string Sig;
            public float Next;
            /// <summary>
            /// Dirty starts true and W, H start at -1, so a fresh page begins in need of a build at
            /// an unknown size.
            /// </summary>
            public bool Dirty = true;
            public bool SelRowDim;
            public float W = -1f;
            public float H = -1f;
            public float U = 1f;
            public float MinFont = 999f;
            public string LastKey;
            public string CardTitle = "";
            public string Why = "";
            public string StatusText = "";
            public string FirstLabel = "";
            public string PrimaryText = "";
            public string FactTexts = "";
            public float SelRowAlpha = -1f;
            public List<string> ShownKeys = new List<string>();
        }

        private static readonly Dictionary<int, LdPage> s_ldPages = new Dictionary<int, LdPage>();
        private static readonly Color LdRed = new Color(1f, 0.40f, 0.34f, 1f);
        /// <summary>
        /// Like the list pages, the sheet starts dirty at an unknown size.
        /// </summary>
        private static bool s_sheetDirty = true;
        private static float s_sheetW = -1f, s_sheetH = -1f, s_sheetU = 1f;
        private static bool s_sheetTextWasOn = true;
        private static readonly List<string[]> s_sheetAbilBuilt = new List<string[]>();
        private static readonly List<string[]> s_sheetTilesBuilt = new List<string[]>();
        private sealed class SheetData
        {
            public string Header = "";
            public readonly List<string[]> Abil = new List<string[]>();
            public string Prof = "";
            public readonly List<string[]> Saves = new List<string[]>();
            public readonly List<string[]> Tiles = new List<string[]>();
            public string SlotsHead = "";
            public string Slots = "", Resources = "", Resist = "";
            public string Alignment = "", SkillsNote = "";
            public string Passive = "", Languages = "", Tools = "";
            public readonly List<string[]> Skills = new List<string[]>();
            public string NotChosen;
            public readonly List<string[]> Cards = new List<string[]>();
            public string Spells = "";
            /// <summary>
            /// The fields are joined into one string: scalars with '|', then each list's rows with
            /// ';' and cells with ','. Two SheetData with the same content give equal strings, and
            /// a null NotChosen joins as empty.
            /// </summary>
            public string Signature()
            {
                return string.Join("|", new[] { Header, NotChosen, Prof, SlotsHead, Slots, Resources, Resist, Alignment, SkillsNote, Passive, Languages, Tools, Spells }) + "#" +
                    string.Join(";", Abil.Select(a => string.Join(",", a))) + "#" + string.Join(";", Saves.Select(a => string.Join(",", a))) + "#" +
                    string.Join(";", Tiles.Select(a => string.Join(",", a))) + "#" + string.Join(";", Skills.Select(a => string.Join(",", a))) + "#" +
                    string.Join(";", Cards.Select(a => string.Join(",", a)));
            }
        }

        public static string LastWorstText = "";
        private static readonly Color SheetPanelCol = new Color(0f, 0f, 0f, 0.3f);
        private static readonly Color SheetEdgeCol = new Color(0.95f, 0.6f, 0.2f, 0.35f);
        private static readonly Color SheetAccent = new Color(1f, 0.62f, 0.2f, 1f);
        private static readonly Color SheetBig = new Color(1f, 0.93f, 0.8f, 1f);
        private static readonly Color SheetMuted = new Color(0.85f, 0.72f, 0.5f, 0.85f);

        /// <summary>
        /// The CanvasGroup values stored next to it: alpha, raycast blocking and interactable.
        /// </summary>
        private struct HiddenGroup
        {
            public CanvasGroup Group;
            public float Alpha;
            public bool Blocks;
            public bool Interactable;
        }

        /// <summary>
        /// Root marks items that must stay inside the content box. Every item takes part in overlap
        /// checks.
        /// </summary>
        private struct LayoutItem
        {
            public string Name;
            public Rect R;
            public bool Root;
        }

        /// <summary>
        /// Every RectTransform value that changes anchoring, position, size or scale.
        /// </summary>
        private struct RtSave
        {
            public Vector2 AMin;
            public Vector2 AMax;
            public Vector2 Pivot;
            public Vector2 Pos;
            public Vector2 Size;
            public Vector3 Scale;
        }
    }
}
