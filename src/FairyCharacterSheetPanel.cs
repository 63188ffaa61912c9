/*
 * Holds the shared state of a character sheet panel: Unity UI references, the current tab, per-tab
 * selections, paging counters, cached layout values and fixed page sizes. Every field is static,
 * so one copy exists for the whole class and each member of the partial class reads and writes the
 * same values. Fields start at their C# defaults (null, false, zero) until code assigns them.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        private static RectTransform s_frameRt;
        private static RectTransform s_contentRt;
        private static RectTransform s_footerAnchor;
        private static Image s_ribbonBoard;
        private static Image s_frameImg;
        /// <summary>
        /// These flags start false, so code that reads them before setting them sees the off state.
        /// </summary>
        private static bool s_ribbonOn;
        private static bool s_frameImgWasOn;
        private static bool s_closeWasOn;
        private static Rect s_cardPx;
        private static bool s_cardOn;
        private static bool s_invHideUntilGone;
        private static float s_nextRibbonWarn;
        private static int s_footerFrames;
        private static TMP_Text s_contentText2;
        private static string s_colFitText;
        private static bool s_colsOn;
        private static TextAlignmentOptions s_ctAlign;
        private static GameObject s_cardPlaceholder;
        private static GameObject s_panel;
        private static Component s_contentText;
        internal static TMP_FontAsset s_bodyFont;
        /// <summary>
        /// The starting value 0 means the first tab until another index is assigned.
        /// </summary>
        private static int s_activeTab;
        private const int SubclassSlots = 10;
        private static GameObject s_subclassRoot, s_subclassFooter;
        private static Component s_subclassStatusText;
        private static Button s_chooseSubclassTabButton;
        private static string s_selectedSubclassId;
        private static GameObject s_featsRoot;
        private static Component s_featStatusText;
        private static Button s_takeFeatButton;
        /// <summary>
        /// A null value here means no feat is selected, and a static field starts out null.
        /// </summary>
        private static FairyFeat? s_selectedFeat;
        private static GameObject s_raceRoot, s_classRoot;
        private static Component s_raceStatusText, s_classStatusText;
        private static Button s_changeRaceButton;
        private static GameObject s_levelUpFooter;
        private static Button s_levelUpButton;
        private static Button s_changeClassButton;
        private static GameObject s_raceFooter, s_classFooter;
        private static Button s_chooseSubclassButton;
        private static RectTransform s_closeButtonRt;
        private static string s_selectedRaceId;
        private static string s_selectedClassId;
        private static bool s_racePreviewOn;
        private static string s_racePreviewRaceId;
        private static Button s_previewRaceButton;
        private static GameObject s_spellsRoot;
        private static Component s_spellStatusText;
        private static Image s_spellIcon;
        /// <summary>
        /// Like the selected feat, null marks that no spell is selected.
        /// </summary>
        private static FairyAbility? s_selectedSpell;
        private static Button s_toggleSpellButton;
        /// <summary>
        /// Twenty-seven per page is exactly three groups of SpellRowsPerColumn (9) rows, so
        /// changing either constant alone breaks that whole-column ratio.
        /// </summary>
        private const int SpellsPerPage = 27;
        private static int s_spellPage;
        private const int SpellRowsPerColumn = 9;
        /// <summary>
        /// As a worked figure, three rows of this width plus two gaps of SpellColGap would span 3 ×
        /// 210 + 2 × 15 = 660 units.
        /// </summary>
        private const float SpellRowWidth = 210f;
        private const float SpellRowSpacing = 30f;
        private const float SpellColGap = 15f;
        private static Component s_spellPageTitle;
        private static RectTransform s_spellStatusRt, s_spellHintRt, s_spellPageTitleRt;
        private static Component s_spellHintText;
        private static Button s_spellPrevButton;
        private static Button s_spellNextButton;
        private static int s_spellHeadHash;
        private static bool s_spellsTierMode;
        private static bool s_spellCounterGold;
        private static bool s_spellCapDirty;
        /// <summary>
        /// Nine is also the value of SpellRowsPerColumn, but the two constants are separate and can
        /// be changed independently.
        /// </summary>
        private const int MaxSpellTier = 9;
        private static Component s_spellCounterText;
        private static RectTransform s_spellCounterRt;
        /// <summary>
        /// This minimum is 45 units narrower than SpellRowWidth.
        /// </summary>
        private const float MinSpellCellW = 165f;
        private const int CopyRowSlots = 12;
        private static bool s_copyMode;
        private static Button s_copyToggleButton;
        private static string s_copyNote;
        private static float s_copyNoteUntil;
        private static Component s_sheetTitle;
        /// <summary>
        /// The list stays null until it is created, so reading it first needs a null check.
        /// </summary>
        private static List<SpellPage> s_spellPages;
        /// <summary>
        /// The feat page size of 42 is independent of the spell page size of 27.
        /// </summary>
        private const int FeatsPerPage = 42;
        private static int s_featPage;
        private static Button s_featPrevButton;
        private static Button s_featNextButton;
        /// <summary>
        /// With no access modifier this constant is private by C# default, like the other members
        /// here.
        /// </summary>
        const int LdLastTab = 12;
        private static bool s_ldPadForce;
        private static GameObject s_sheetPage;
        private static RectTransform s_sheetViewport;
        private static RectTransform s_sheetContent;
        private static RectTransform s_sheetBar;
        private static RectTransform s_sheetBarHandle;
        private static string s_sheetSig;
        /// <summary>
        /// Scroll offset, content height and the next-time value all start at zero.
        /// </summary>
        private static float s_sheetScroll;
        private static float s_sheetContentH;
        private static float s_sheetNext;
        private static int s_sheetSkillRows;
        private static Button s_skipButton;
        private static Component s_spellsTabText;
    }
}
