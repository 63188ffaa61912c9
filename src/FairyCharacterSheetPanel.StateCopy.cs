/*
 * Holds the static state of the fairy character sheet panel: cached references to its UI objects,
 * the current selection and page on each tab, flags for modes such as copy mode and spell tier
 * mode, and fixed layout and paging sizes. Because every field is static, all parts of the partial
 * class read and write one shared copy, so the whole process has a single sheet state. Reference
 * fields are nullable and hold null until assigned, so code that reads them must allow for null.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Type = System.Type;

namespace FairyRace
{
	public static partial class FairyCharacterSheetPanel
	{
		/// <summary>
		/// References to the frame, content and footer, plus saved on/off flags for the frame
		/// image, close button, ribbon and card. The bool fields start false and the card rect
		/// starts with every component zero until they are set.
		/// </summary>
		private static RectTransform? s_frameRt;
		private static RectTransform? s_contentRt;
		private static RectTransform? s_footerAnchor;
		private static Image? s_ribbonBoard;
		private static Image? s_frameImg;
		private static bool s_ribbonOn;
		private static bool s_frameImgWasOn;
		private static bool s_closeWasOn;
		private static Rect s_cardPx;
		private static bool s_cardOn;
		private static bool s_invHideUntilGone;
		private static float s_nextRibbonWarn;
		private static int s_footerFrames;
		private static TMP_Text? s_contentText2;
		private static string? s_colFitText;
		private static bool s_colsOn;
		/// <summary>
		/// This is the only non-constant field here with an initializer. Every other one starts at
		/// its type's default value.
		/// </summary>
		private static TextAlignmentOptions s_ctAlign = TextAlignmentOptions.TopLeft;
		private static GameObject? s_cardPlaceholder;

		private static GameObject? s_panel;
		private static Component? s_contentText;
		/// <summary>
		/// Starts at 0, like the spell and feat page counters below.
		/// </summary>
		private static int s_activeTab;
		private const int SubclassSlots = 10;
		private static GameObject? s_subclassRoot;
		private static GameObject? s_subclassFooter;
		private static Component? s_subclassStatusText;
		private static Button? s_chooseSubclassTabButton;
		private static string? s_selectedSubclassId;
		private static GameObject? s_featsRoot;
		private static Component? s_featStatusText;
		private static Button? s_takeFeatButton;
		private static FairyFeat? s_selectedFeat;
		private static GameObject? s_raceRoot;
		private static GameObject? s_classRoot;
		private static Component? s_raceStatusText;
		private static Component? s_classStatusText;
		private static Button? s_changeRaceButton;
		private static GameObject? s_levelUpFooter;
		private static Button? s_levelUpButton;
		private static Button? s_changeClassButton;
		private static GameObject? s_raceFooter;
		private static GameObject? s_classFooter;
		private static Button? s_chooseSubclassButton;
		private static RectTransform? s_closeButtonRt;
		private static string? s_selectedRaceId;
		private static string? s_selectedClassId;
		private static bool s_racePreviewOn;
		private static string? s_racePreviewRaceId;
		private static Button? s_previewRaceButton;

		private static GameObject? s_spellsRoot;
		private static Component? s_spellStatusText;
		private static Image? s_spellIcon;
		private static FairyAbility? s_selectedSpell;
		private static Button? s_toggleSpellButton;
		/// <summary>
		/// 27 is three times SpellRowsPerColumn (9), so a full page holds three columns of nine
		/// rows.
		/// </summary>
		private const int SpellsPerPage = 27;
		private static int s_spellPage;
		private const int SpellRowsPerColumn = 9;
		private const float SpellRowWidth = 210f;
		private const float SpellRowSpacing = 30f;
		private const float SpellColGap = 15f;
		private static Component? s_spellPageTitle;
		private static RectTransform? s_spellStatusRt;
		private static RectTransform? s_spellHintRt;
		private static RectTransform? s_spellPageTitleRt;
		private static Component? s_spellHintText;
		private static Button? s_spellPrevButton;
		private static Button? s_spellNextButton;
		private static bool s_spellsTierMode;
		private static bool s_spellCounterGold;
		private static bool s_spellCapDirty;
		private const int MaxSpellTier = 9;
		private static Component? s_spellCounterText;
		private static RectTransform? s_spellCounterRt;
		private const float MinSpellCellW = 165f;
		private const int CopyRowSlots = 12;
		private static bool s_copyMode;
		private static Button? s_copyToggleButton;
		private static string? s_copyNote;
		private static float s_copyNoteUntil;
		private static Component? s_sheetTitle;
		private static List<SpellPage>? s_spellPages;
		/// <summary>
		/// Pages start at index 0 because s_featPage has no initializer.
		/// </summary>
		private const int FeatsPerPage = 42;
		private static int s_featPage;
		private static Button? s_featPrevButton;
		private static Button? s_featNextButton;
		/// <summary>
		/// This is the only field here marked internal rather than private, so other code in the
		/// assembly can read or set this font.
		/// </summary>
		internal static TMP_FontAsset? s_bodyFont;
		private static Component? s_spellsTabText;
	}
}
