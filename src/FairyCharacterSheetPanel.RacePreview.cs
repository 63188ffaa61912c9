/*
 * Shows the race and class picker text on the character sheet panel and runs the race preview
 * mode. It also builds the graphical sheet page. Catalog lookups feed the status and hover
 * writers, and those fill the two status labels. TryChangeSelectedRace, ToggleRacePreview,
 * PreviewStepRace and OnRacePreviewCameraStopped all share s_selectedRaceId, s_racePreviewOn and
 * s_racePreviewRaceId. For the sheet page, SheetPageTick collects SheetData at most every half
 * second and compares its signature. When something has changed, it rebuilds the widgets, which
 * SheetObj, SheetPanel, SheetLine and SheetText place in layout units scaled by a factor u.
 */
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        /// <summary>
        /// Scans RaceCatalog.Options in order and returns the first option whose Id equals id
        /// exactly, so the match is case-sensitive and a duplicate Id later in the catalog is never
        /// reached. It returns an empty Nullable when nothing matches.
        /// </summary>
        private static System.Nullable<FenringOption> FindRaceOption(string id)
        {
            foreach (FenringOption item in RaceCatalog.Options)
            {
                if (item.Id == id)
                {
                    return item;
                }
            }
            return default(System.Nullable<FenringOption>);
        }

        /// <summary>
        /// Same scan as FindRaceOption, but over ClassCatalog.Options. The first exact Id match
        /// wins and an empty Nullable means no match.
        /// </summary>
        private static System.Nullable<FenringOption> FindClassOption(string id)
        {
            foreach (FenringOption item in ClassCatalog.Options)
            {
                if (item.Id == id)
                {
                    return item;
                }
            }
            return default(System.Nullable<FenringOption>);
        }

        /// <summary>
        /// The player's race is found by asking each option's AlreadyHas predicate rather than by
        /// reading a stored id. Options without a predicate are skipped. If several predicates
        /// return true, the one earliest in the catalog is reported.
        /// </summary>
        private static System.Nullable<FenringOption> FindCurrentRaceOption(Player player)
        {
            foreach (FenringOption item in RaceCatalog.Options)
            {
                if (item.AlreadyHas != null && item.AlreadyHas(player))
                {
                    return item;
                }
            }
            return default(System.Nullable<FenringOption>);
        }

        /// <summary>
        /// Class version of FindCurrentRaceOption: the first class option whose AlreadyHas
        /// predicate holds for the player, or an empty Nullable.
        /// </summary>
        private static System.Nullable<FenringOption> FindCurrentClassOption(Player player)
        {
            foreach (FenringOption item in ClassCatalog.Options)
            {
                if (item.AlreadyHas != null && item.AlreadyHas(player))
                {
                    return item;
                }
            }
            return default(System.Nullable<FenringOption>);
        }

        /// <summary>
        /// Writes the race status label in layers. First comes an optional preview banner, then the
        /// current race, then the selected race if it differs. If no current race exists, it shows
        /// the selected race with the free-first-pick wording, or a hint when nothing is selected.
        /// It does nothing while the label is missing.
        /// </summary>
        private static void ShowCurrentOrSelectedRaceDescription(Player player)
        {
            if ((UnityEngine.Object)(object)s_raceStatusText == (UnityEngine.Object)null)
            {
                return;
            }
            // The selected option stays empty both when nothing is selected and when the selected
            // id is not in the catalog, and the two cases render the same.
            System.Nullable<FenringOption> nullable = s_selectedRaceId != null ? FindRaceOption(s_selectedRaceId) : null;
            System.Nullable<FenringOption> nullable2 = FindCurrentRaceOption(player);
            StringBuilder stringBuilder = new StringBuilder();
            // The preview banner is appended before everything else so it sits at the top while
            // the preview camera is active.
            if (s_racePreviewOn)
            {
                System.Nullable<FenringOption> nullable3 = s_racePreviewRaceId != null ? FindRaceOption(s_racePreviewRaceId) : null;
                // If the preview id has no catalog entry, the raw id is printed in place of a
                // localized name.
                stringBuilder.Append("Previewing ").Append(nullable3.HasValue ? Localization.instance.Localize(nullable3.Value.DisplayNameToken) : s_racePreviewRaceId).AppendLine(" - Left/Right to rotate, Up/Down to zoom. Click Stop Preview to return to normal.");
                stringBuilder.AppendLine();
            }
            if (nullable2.HasValue)
            {
                // flag marks that the selection is the race already held, so the block below is
                // skipped and the same description is not printed twice.
                bool flag = nullable.HasValue && nullable.Value.Id == nullable2.Value.Id;
                stringBuilder.Append("Current race: ").AppendLine(Localization.instance.Localize(nullable2.Value.DisplayNameToken));
                stringBuilder.AppendLine(RaceDescription(nullable2.Value.Id));
                if (nullable.HasValue && !flag)
                {
                    stringBuilder.AppendLine();
                    stringBuilder.Append("Selected: ").Append(Localization.instance.Localize(nullable.Value.DisplayNameToken)).AppendLine(" (click Preview to see it; your race is set - change it with a trader reset)");
                    stringBuilder.AppendLine(RaceDescription(nullable.Value.Id));
                }
            }
            else if (nullable.HasValue)
            {
                // No race is held yet, so the wording describes the first pick as free rather than
                // pointing to a trader reset.
                stringBuilder.Append("Selected: ").Append(Localization.instance.Localize(nullable.Value.DisplayNameToken)).AppendLine(" (free the first time - click Preview to see it, or Change Race to pick it. After that only a trader reset changes it)");
                stringBuilder.AppendLine(RaceDescription(nullable.Value.Id));
            }
            else
            {
                stringBuilder.Append("No race picked yet. Click a race below to select it, then Preview to see it or Change Race to pick it (free the first time; after that only a trader reset changes it).");
            }
            // The whole label is replaced on each call, so hover text written by
            // ShowRaceHoverDescription is overwritten here.
            FairyCharacterSheetPanel.SetTMPText(s_raceStatusText, stringBuilder.ToString());
        }

        /// <summary>
        /// Class counterpart of the race status writer, without a preview banner. When a class is
        /// held, a Subclass.Describe line is added under its description.
        /// </summary>
        private static void ShowCurrentOrSelectedClassDescription(Player player)
        {
            if ((UnityEngine.Object)(object)s_classStatusText == (UnityEngine.Object)null)
            {
                return;
            }
            System.Nullable<FenringOption> nullable = s_selectedClassId != null ? FindClassOption(s_selectedClassId) : null;
            System.Nullable<FenringOption> nullable2 = FindCurrentClassOption(player);
            StringBuilder stringBuilder = new StringBuilder();
            if (nullable2.HasValue)
            {
                bool flag = nullable.HasValue && nullable.Value.Id == nullable2.Value.Id;
                stringBuilder.Append("Current class: ").AppendLine(Localization.instance.Localize(nullable2.Value.DisplayNameToken));
                stringBuilder.AppendLine(ClassDescription(nullable2.Value.Id));
                // The subclass line is only written when the player already holds a class, and it
                // is never shown for a merely selected class.
                stringBuilder.AppendLine(Subclass.Describe(player));
                if (nullable.HasValue && !flag)
                {
                    stringBuilder.AppendLine();
                    stringBuilder.Append("Selected: ").Append(Localization.instance.Localize(nullable.Value.DisplayNameToken)).AppendLine(" (your class is set - change it with a trader reset)");
                    stringBuilder.AppendLine(ClassDescription(nullable.Value.Id));
                }
            }
            else if (nullable.HasValue)
            {
                stringBuilder.Append("Selected: ").Append(Localization.instance.Localize(nullable.Value.DisplayNameToken)).AppendLine(" (free the first time - click Change Class to pick. After that only a trader reset changes it)");
                stringBuilder.AppendLine(ClassDescription(nullable.Value.Id));
            }
            else
            {
                stringBuilder.Append("No class picked yet. Click a class below to preview it, then Change Class to pick it (free the first time; after that only a trader reset changes it).");
            }
            FairyCharacterSheetPanel.SetTMPText(s_classStatusText, stringBuilder.ToString());
        }

        /// <summary>
        /// Hover text replaces the label with the option's localized name, " - free" and its
        /// description. An id not found in the catalog leaves the label unchanged.
        /// </summary>
        private static void ShowRaceHoverDescription(string raceId)
        {
            if ((UnityEngine.Object)(object)s_raceStatusText == (UnityEngine.Object)null)
            {
                return;
            }
            System.Nullable<FenringOption> nullable = FindRaceOption(raceId);
            if (nullable.HasValue)
            {
                FairyCharacterSheetPanel.SetTMPText(s_raceStatusText, Localization.instance.Localize(nullable.Value.DisplayNameToken) + " - free\n" + RaceDescription(raceId));
            }
        }

        /// <summary>
        /// Same as ShowRaceHoverDescription, but for the class label and class catalog. Unknown ids
        /// leave the text as it was.
        /// </summary>
        private static void ShowClassHoverDescription(string classId)
        {
            if ((UnityEngine.Object)(object)s_classStatusText == (UnityEngine.Object)null)
            {
                return;
            }
            System.Nullable<FenringOption> nullable = FindClassOption(classId);
            if (nullable.HasValue)
            {
                FairyCharacterSheetPanel.SetTMPText(s_classStatusText, Localization.instance.Localize(nullable.Value.DisplayNameToken) + " - free\n" + ClassDescription(classId));
            }
        }

        /// <summary>
        /// Applies the selected race through a fixed series of gates. It needs a local player and a
        /// selection, a catalog option with an Apply delegate, the DM allow-list (unless the race
        /// is already held) and the choice lock. Only after all of these does it apply the race,
        /// mark the lock and refresh.
        /// </summary>
        private static void TryChangeSelectedRace()
        {
            Player local = Player.m_localPlayer;
            if ((UnityEngine.Object)(object)local == (UnityEngine.Object)null || s_selectedRaceId == null)
            {
                return;
            }
            System.Nullable<FenringOption> nullable = FindRaceOption(s_selectedRaceId);
            if (!nullable.HasValue || nullable.Value.Apply == null)
            {
                return;
            }
            // A race the DM has disabled is still let through when the player already has it, so
            // the player sees the lock check below rather than the DM message.
            if (!FefAllowed.RaceAllowed(s_selectedRaceId) && (nullable.Value.AlreadyHas == null || !nullable.Value.AlreadyHas(local)))
            {
                local.Message(MessageHud.MessageType.Center, FefLoc.L("The DM has turned that off for this world."));
                return;
            }
            // Once the race is locked, re-choosing the held race returns silently. Any other race
            // gets the trader reset message.
            if (ChoiceLock.RaceLocked(local))
            {
                if (nullable.Value.AlreadyHas == null || !nullable.Value.AlreadyHas(local))
                {
                    local.Message(MessageHud.MessageType.Center, FefLoc.L("Already chosen. Visit a trader (Haldor, Hildir...) and use Reset Race, Class & Feats to change it."));
                }
                return;
            }
            // Apply runs before MarkRace, so the lock is only recorded after the race was set.
            // Later calls then stop at the ChoiceLock check above.
            nullable.Value.Apply(local);
            ChoiceLock.MarkRace(local);
            // An active preview is ended after the real race is applied, so preview looks or scale
            // do not stay on top of the new race.
            if (s_racePreviewOn)
            {
                FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer();
            }
            FairyCharacterSheetPanel.RefreshRaceUI(local);
        }

        /// <summary>
        /// When preview is on, this only asks the GUI to stop the camera and does not clear the
        /// flags itself. OnRacePreviewCameraStopped is the method in this file that resets them.
        /// </summary>
        private static void ToggleRacePreview()
        {
            if (s_racePreviewOn)
            {
                FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer();
                return;
            }
            Player player = Player.m_localPlayer;
            if ((UnityEngine.Object)(object)player == (UnityEngine.Object)null || s_selectedRaceId == null)
            {
                return;
            }
            // The preview id is a copy of the current selection. Both flags are set before the
            // looks, scale and camera calls and the refresh, so RefreshRaceUI already sees preview
            // mode on.
            s_racePreviewRaceId = s_selectedRaceId;
            s_racePreviewOn = true;
            FairyRaceLooks.SetPreviewRace(player, s_racePreviewRaceId);
            FefRaceBody.ApplyPreviewScale(player, s_racePreviewRaceId);
            FairyCharacterSheetGui.StartRacePreviewCameraForLocalPlayer();
            FairyCharacterSheetPanel.RefreshRaceUI(player);
        }
        /// <summary>
        /// Steps the preview to the previous (dir &lt; 0) or next (dir &gt;= 0) visible race,
        /// wrapping at both ends. Only the sign of dir matters. It returns early when no preview is
        /// running or no race row is visible.
        /// </summary>
        public static void PreviewStepRace(int dir)
        {
            Player player = Player.m_localPlayer;
            if ((UnityEngine.Object)(object)player == (UnityEngine.Object)null || !s_racePreviewOn)
            {
                return;
            }
            // The candidate ids follow catalog order and are filtered by RaceRowVisible, so hidden
            // races are skipped while stepping.
            System.Collections.Generic.List<string> list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(RaceCatalog.Options, (FenringOption o) => o.Id), (string id) => FairyCharacterSheetPanel.RaceRowVisible(player, id)));
            if (list.Count == 0)
            {
                return;
            }
            // Wrap example with 4 visible races: index 3 with dir +1 gives ((4 % 4) + 4) % 4 = 0.
            // Index 0 with dir -1 gives ((-1 % 4) + 4) % 4 = 3. If the current preview id is not
            // in the list (IndexOf gives -1), the first visible race is shown whatever dir is.
            int num = list.IndexOf(s_racePreviewRaceId);
            num = ((num < 0) ? 0 : ((num + ((dir < 0) ? (-1) : 1)) % list.Count + list.Count) % list.Count);
            s_racePreviewRaceId = list[num];
            // The selection is moved along with the preview, so a later Change Race applies the
            // race currently on screen.
            s_selectedRaceId = list[num];
            FairyRaceLooks.SetPreviewRace(player, s_racePreviewRaceId);
            FefRaceBody.ApplyPreviewScale(player, s_racePreviewRaceId);
            FairyCharacterSheetPanel.RefreshRaceUI(player);
        }
        /// <summary>
        /// Returns the size text for the race being previewed, or an empty string when there is no
        /// preview id.
        /// </summary>
        public static string RacePreviewSizeText()
        {
            if (s_racePreviewRaceId != null)
            {
                return FefRaceBody.SizeText(s_racePreviewRaceId);
            }
            return "";
        }
        /// <summary>Test seam for the race picker's preview row.</summary>
        public static string PreviewRaceIdForTest => s_racePreviewOn ? s_racePreviewRaceId : null;
        /// <summary>
        /// Clears both preview fields, records the end time in unscaled seconds so it is unaffected
        /// by time scale, and redraws the race UI. Player.m_localPlayer is passed through even if
        /// it is null.
        /// </summary>
        public static void OnRacePreviewCameraStopped()
        {
            s_racePreviewOn = false;
            s_racePreviewRaceId = null;
            FairyCharacterSheetPanel.s_racePreviewEndedAt = Time.unscaledTime;
            RefreshRaceUI(Player.m_localPlayer);
        }

        /// <summary>
        /// activeInHierarchy is used, so the panel counts as closed when any parent object is
        /// inactive, even if the panel itself is set active.
        /// </summary>
        public static bool IsOpen => (s_panel != null && s_panel.activeInHierarchy);

        public static int ActiveTab => s_activeTab;

        public static FairyAbility? SelectedSpell => s_selectedSpell;

        /// <summary>
        /// Does nothing without a panel or a local player. It shows the inventory first when
        /// FefRibbon.InvUp reports it is not up. The tab is clamped to 0..12, so 20 opens tab 12
        /// and -1 opens tab 0. Copy mode is switched off before the content refresh and ribbon
        /// tick.
        /// </summary>
        public static void OpenTab(int tab)
        {
            if (s_panel == null || Player.m_localPlayer == null) return;
            InventoryGui inv = InventoryGui.instance;
            if (!FefRibbon.InvUp() && inv != null) inv.Show(null, 1);
            s_activeTab = Mathf.Clamp(tab, 0, 12);
            s_copyMode = false;
            s_panel.SetActive(true);
            RefreshContent(Player.m_localPlayer);
            RibbonTick();
        }

        /// <summary>
        /// Stops a running race preview before hiding the panel, so the preview camera does not
        /// keep running after the sheet closes.
        /// </summary>
        public static void Close()
        {
            if (s_panel == null || !s_panel.activeSelf) return;
            if (s_racePreviewOn)
                FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer();
            s_panel.SetActive(false);
        }

        /// <summary>
        /// The "to level" part is added only below the max level and only when the XP-derived level
        /// matches the displayed level. Example: level 3 with 450 XP to go gives " (450 to level
        /// 4)". N0 inserts group separators, e.g. 12,500 XP.
        /// </summary>
        internal static string XpHeaderText(Player p, int level)
        {
            string left = level < PlayerLevel.MaxLevel && FefXp.XpLevel(p) == level
                ? string.Format(" ({0:N0} to level {1})", FefXp.ToNext(p), level + 1) : "";
            return string.Format(FefLoc.L("Experience") + ": {0:N0} XP{1}", FefXp.Xp(p), left);
        }
        // The sheet content: header (level / experience / feat picks / spell tier), ability
        // scores, saves, stat tiles, skills, languages and tools, then cards for race, class,
        // class features, personality and feats, and the spell line.
        private static FairyCharacterSheetPanel.SheetData CollectSheetData(Player p)
        {
            FairyCharacterSheetPanel.SheetData d = new FairyCharacterSheetPanel.SheetData();
            // A player with no race, no class and no feat picks spent gets only NotChosen filled,
            // and every other SheetData field keeps its default.
            bool notFairy = Race.Get(p) == null && PlayerClass.Get(p) == null
                && (p.GetComponent<FairyFeatState>()?.PicksSpent ?? 0) == 0;
            if (notFairy)
            {
                d.NotChosen = Localization.instance.Localize("$fairy_charsheet_not_fairy");
                return d;
            }
            int level = PlayerLevel.Level(p);
            int feats = PlayerLevel.FeatPicksAvailable(p);
            int tier = PlayerLevel.SpellTierUnlocked(p);
            int spent = p.GetComponent<FairyFeatState>()?.PicksSpent ?? 0;
            // Header parts are joined with five spaces. The XP and spell tier parts appear only
            // when XP is on or the player has a class spell list.
            List<string> header = new List<string> { FefLoc.F("Level {0} / {1}", level, PlayerLevel.MaxLevel) };
            if (FefXp.On) header.Add(XpHeaderText(p, level));
            header.Add(FefLoc.F("Feat picks: {0}/{1} used", spent, feats));
            if (HasClassSpellList(p)) header.Add(FefLoc.F("Spell tier unlocked: {0} / 6", tier));
            d.Header = string.Join("     ", header);
            // Extra header lines for multiclassing appear only when the multiclass rule is on and
            // the ledger has more than one class entry. The subclass slot line is added only when
            // its text is non-empty.
            if (FefPhbMulticlass.On && FefClassLedger.Entries(p).Count > 1)
            {
                d.Header += "\n" + FefLoc.F("Classes: {0}", FefClassLedger.Text(p));
                if (FefSubclassSlots.Text(p).Length > 0) d.Header += "\n" + FefLoc.L(FefSubclassSlots.Text(p));
            }

            // Indexes 0..5 are cast to Abil. Each row holds the short name, the score, the signed
            // modifier, and a "race +n" note or an empty string when the racial bonus is 0.
            int[] racial = FifthEd.RacialBonus(p);
            for (int i = 0; i < 6; i++)
            {
                int score = FifthEd.Score(p, (Abil)i);
                d.Abil.Add(new[] { FifthEd.AbilNames[i], score.ToString(),
                    FifthEd.Signed(FifthEd.Mod(score)),
                    racial[i] != 0 ? FefLoc.L("race") + " " + FifthEd.Signed(racial[i]) : "" });
            }
            string cls = PlayerClass.Get(p);
            d.Prof = FifthEd.Signed(FifthEd.ProficiencyBonus(p));
            Abil[] profs = FifthEd.SaveProficiencies(cls);
            // The third field of each save row is "1" when the class grants proficiency in that
            // save and "0" otherwise.
            for (int i = 0; i < 6; i++)
                d.Saves.Add(new[] { FifthEd.AbilLong[i], FifthEd.Signed(FifthEd.SaveBonus(p, (Abil)i)),
                    profs.Contains((Abil)i) ? "1" : "0" });
            // If the armor class calculation throws, only the AC tile is dropped and the rest of
            // the sheet is still collected.
            try
            {
                List<string> acParts = new List<string>();
                int ac = FefArmor.AC(p, acParts);
                d.Tiles.Add(new[] { FefLoc.L("Armor class"), ac.ToString(), acParts.Count > 0 ? string.Join(", ", acParts) : "" });
            }
            catch (Exception) { }
            // Current and max health are rounded to whole numbers for display, e.g. 37.6 / 80
            // shows as 38 / 80.
            d.Tiles.Add(new[] { FefLoc.L("Hit points"), Mathf.RoundToInt(p.GetHealth()) + " / " + Mathf.RoundToInt(p.GetMaxHealth()), "" });
            // The hit dice tile is added only when the class reports a hit die above zero, and it
            // shows dice left out of the character level.
            if (FifthEd.HitDie(cls) > 0)
                d.Tiles.Add(new[] { FefLoc.L("Hit dice"), FifthEd.HitDiceLeft(p) + "/" + level,
                    FifthEd.HitDiceText(p) + ", +" + Mathf.RoundToInt(FifthEd.BonusMaxHealth(p)) + " " + FefLoc.L("max health") });
            // Spell save DC and spell attack tiles appear for casters or for anyone with a
            // reachable spell source. Both name the casting ability as their note.
            if (FifthEd.IsCaster(p) || SpellAccess.HasReachableSpellSource(p))
            {
                d.Tiles.Add(new[] { FefLoc.L("Spell save DC"), FifthEd.SpellSaveDC(p).ToString(), FifthEd.AbilLong[(int)FifthEd.CastingAbility(p)] });
                d.Tiles.Add(new[] { FefLoc.L("Spell attack"), FifthEd.Signed(FifthEd.SpellAttackBonus(p)), FifthEd.AbilLong[(int)FifthEd.CastingAbility(p)] });
            }
            // Exhaustion and alignment share one try block, so an exception from the exhaustion
            // lookup also leaves Alignment unset.
            try
            {
                int ex = FefExhaustion.Level(p);
                if (ex > 0) d.Tiles.Add(new[] { FefLoc.L("Exhaustion"), ex.ToString(), FefExhaustion.Effect(ex) });
                d.Alignment = FefAlignment.Title(FefAlignment.Get(p));
            }
            catch (Exception) { }

            // The slot heading changes to "Spells" for eitr users. Their eitr casting breakdown is
            // added to the slot summary, on a new line when the summary is not empty.
            d.SlotsHead = FifthEd.UsesEitr(p) ? FefLoc.L("Spells") : FefLoc.L("Spell slots");
            string slots = FifthEd.SlotSummary(p, false);
            if (FifthEd.UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0f)
                slots = (slots.Length > 0 ? slots + "\n" : "") + FefLoc.L("Eitr Casting") + ": " + FefEitrCasting.Breakdown(p);
            d.Slots = slots;
            d.Resources = FifthEd.ResourceSummary(p);
            d.Resist = FefResistInfo.SheetText(p);
            d.SkillsNote = FefSkills.HasChosen(p) ? "" : FefLoc.L("Class defaults - choose on the Skills page");
            // The last field of each skill row is "2" for expertise, "1" for proficiency and "0"
            // for neither. Expertise is only checked when the skill is proficient.
            List<Skill> doubled = FefSkills.Expertise(p);
            foreach (Skill sk in FefSkills.AllSkills)
            {
                bool prof = FefSkills.Proficient(p, sk);
                d.Skills.Add(new[] { FefSkills.Name(sk), FifthEd.Signed(FefSkills.Bonus(p, sk)),
                    FifthEd.AbilNames[(int)FefSkills.AbilityOf(sk)], prof ? (doubled.Contains(sk) ? "2" : "1") : "0" });
            }
            // Jack of All Trades and Reliable Talent are appended as " - " suffixes only when the
            // player has them.
            d.Passive = FefLoc.L("Passive Perception") + " " + FefSkills.Passive(p, Skill.Perception)
                + (FefSkills.JackOfAllTrades(p) ? " - Jack of All Trades" : "")
                + (FefSkills.ReliableTalent(p) ? " - Reliable Talent" : "");
            d.Languages = FefLoc.L("Languages") + ": " + string.Join(", ", FefLanguages.Known(p));
            d.Tools = FefTools.Text(p);
            // Unlike FindCurrentRaceOption, this loop does not stop at a match, so the last option
            // whose AlreadyHas holds names the race. With no match, the human race name is shown.
            string race = null;
            foreach (FenringOption o in RaceCatalog.Options)
                if (o.AlreadyHas != null && o.AlreadyHas(p)) race = Localization.instance.Localize(o.DisplayNameToken);
            if (race == null) race = Localization.instance.Localize("$fairy_race_human_name");
            // The class name is matched by catalog Id against PlayerClass.Get, not by AlreadyHas.
            // An unmatched or null class shows the no-class token.
            string clsName = null;
            if (cls != null) foreach (FenringOption o in ClassCatalog.Options)
                if (o.Id == cls) clsName = Localization.instance.Localize(o.DisplayNameToken);
            if (clsName == null) clsName = Localization.instance.Localize("$fairy_charsheet_no_class");
            // The race description falls back to the "Human" id when Race.Get returns null, to
            // match the human name used above.
            d.Cards.Add(new[] { FefLoc.L("Race") + ": " + race, RaceDescription(Race.Get(p) ?? "Human") });
            d.Cards.Add(new[] { FefLoc.L("Class") + ": " + clsName, cls != null ? ClassDescription(cls) : "" });
            if (cls != null)
            {
                // Cards are "HEAD: body"; SplitCard pulls the label off its sentence.
                (string lab, string body) = SplitCard(Subclass.Describe(p));
                d.Cards.Add(new[] { lab, body });
            }
            // Each non-blank line of the class feature block becomes its own card. A null block
            // produces no cards.
            foreach (string line in (FefClassFeatures.SheetBlock(p) ?? "").Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                (string lab, string body) = SplitCard(line.Trim());
                d.Cards.Add(new[] { lab, body });
            }
            foreach (string line in (FefPersonality.SheetText(p) ?? "").Split('\n'))
            {
                string o = line.Trim();
                // Lines for languages and tools are skipped because those appear in their own
                // fields, and the bare "Personality" heading is skipped too.
                if (o.Length == 0 || o.StartsWith("Languages:") || o == "Personality" || o.StartsWith("Tool proficiencies") || o.StartsWith("No tool prof")) continue;
                (string lab, string body) = SplitCard(o);
                d.Cards.Add(new[] { lab, body });
            }
            // Feats whose prerequisites are no longer met still get a card, with an "inactive"
            // note that names what is missing.
            FairyFeatState fst = p.GetComponent<FairyFeatState>();
            if (fst != null)
                foreach (FairyFeat f in fst.Active)
                {
                    bool met = FeatPrereqs.Meets(p, f, out string missing);
                    d.Cards.Add(new[] { FefLoc.L("Feat") + ": " + PrettyName(f.ToString()),
                        FeatDescription(f) + (met ? "" : "  (" + FefLoc.L("inactive") + " - " + missing + ")") });
                }
            // Spells is set only when at least one spell is usable or the class has a spell list,
            // and it then reads "none" when the list is empty. Otherwise it keeps its default.
            List<string> spells = new List<string>();
            foreach (FairySpellDef d2 in FairySpellDefs.All)
                if (FefSpellPrep.Usable(p, d2.Id)) spells.Add(Localization.instance.Localize(d2.DisplayNameToken));
            if (spells.Count > 0 || HasClassSpellList(p))
                d.Spells = spells.Count > 0 ? string.Join(", ", spells.ToArray()) : FefLoc.L("none");
            return d;
        }

        /// <summary>
        /// Splits at the first ": " only when it lies at index 1..43. So "Rage: 2 uses" gives
        /// ("Rage", "2 uses"). A line starting with ": ", or one whose first ": " lies further in,
        /// becomes the whole label with an empty body.
        /// </summary>
        private static (string label, string body) SplitCard(string line)
        {
            int i = line.IndexOf(": ", StringComparison.Ordinal);
            return (i > 0 && i < 44) ? (line.Substring(0, i), line.Substring(i + 2)) : (line, "");
        }

        /// <summary>
        /// The graphical sheet page is used only while the ribbon is on and tab 0 is active.
        /// </summary>
        private static bool SheetPageOn => s_ribbonOn && s_activeTab == 0;

        /// <summary>
        /// Hides the sheet page and shows the plain text object again. s_sheetTextWasOn keeps this
        /// re-enable to one call after SheetPageTick hid the text.
        /// </summary>
        private static void SheetPageHide()
        {
            if (s_sheetPage != null && s_sheetPage.activeSelf) s_sheetPage.SetActive(false);
            if (!s_sheetTextWasOn && s_contentText != null)
            {
                s_contentText.gameObject.SetActive(true);
                s_sheetTextWasOn = true;
            }
        }

        // Data is collected at most every half second; the widget tree rebuilds only on a
        // new sheet signature or a change of size or scale.
        private static void SheetPageTick(float ux, float contentWUnits, float contentHUnits)
        {
            Player p = Player.m_localPlayer;
            TMP_Text tmp = s_contentText as TMP_Text;
            if (p == null || tmp == null || s_contentRt == null) return;
            // The plain content text is hidden while the sheet page is shown, and the flag records
            // this so SheetPageHide can restore it.
            if (s_contentText.gameObject.activeSelf)
            {
                s_contentText.gameObject.SetActive(false);
                s_sheetTextWasOn = false;
            }
            // The page is created lazily and stretched over the content rect. A new page, or one
            // re-activated below, is marked dirty so the next check rebuilds it at once.
            if (s_sheetPage == null)
            {
                s_sheetPage = new GameObject("FEF_SheetPage", typeof(RectTransform));
                s_sheetPage.transform.SetParent(s_contentRt, false);
                RectTransform r = (RectTransform)s_sheetPage.transform;
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
                r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
                s_sheetDirty = true;
            }
            if (!s_sheetPage.activeSelf)
            {
                s_sheetPage.SetActive(true);
                s_sheetDirty = true;
            }
            // sc converts the IMGUI scale into this layout's units. Example: Scale 1.2 and ux 0.8
            // give 1.5. ux is floored at 0.01 so the division cannot blow up, and sc is floored at
            // 0.1.
            float sc = Mathf.Max(0.1f, FefImgui.Scale / Mathf.Max(0.01f, ux));
            // Size changes under half a unit, or scale changes under 0.0001, are ignored so small
            // jitter does not trigger rebuilds.
            bool sizeChanged = Mathf.Abs(contentWUnits - s_sheetW) > 0.5f
                || Mathf.Abs(contentHUnits - s_sheetH) > 0.5f
                || Mathf.Abs(sc - s_sheetU) > 0.0001f;
            // Data is collected when the half-second timer is due, when the page is dirty, or when
            // the size changed.
            if ((Time.unscaledTime >= s_sheetNext || s_sheetDirty) | sizeChanged)
            {
                // The next time is set before collecting, so a throwing CollectSheetData is
                // retried half a second later rather than every frame.
                s_sheetNext = Time.unscaledTime + 0.5f;
                SheetData d = null;
                try { d = CollectSheetData(p); }
                catch (Exception e) { RibbonWarn("sheet data: " + e.Message); }
                if (d != null)
                {
                    // Comparing signatures lets unchanged content skip the costly widget rebuild
                    // even when the timer fires.
                    string sig = d.Signature();
                    if (sizeChanged || s_sheetDirty || sig != s_sheetSig)
                    {
                        s_sheetSig = sig;
                        s_sheetDirty = false;
                        // Signature, dirty flag and size are stored before building. A build that
                        // throws is therefore not retried until content, size or scale changes
                        // again.
                        s_sheetW = contentWUnits; s_sheetH = contentHUnits; s_sheetU = sc;
                        try { BuildSheetPage(d, contentWUnits, contentHUnits, sc); }
                        catch (Exception e) { RibbonWarn("sheet build: " + e.Message + " " + e.StackTrace); }
                    }
                }
            }
            // Scrolling is handled on every tick, including ticks where nothing was collected or
            // rebuilt.
            SheetScrollTick();
        }

        /// <summary>
        /// Creates a RectTransform pinned at its parent's top-left. x and y are in layout units
        /// with y growing downward, and every value is multiplied by u. Example: x 10, y 20, u 1.5
        /// gives anchoredPosition (15, -30).
        /// </summary>
        private static GameObject SheetObj(string name, Transform parent, float x, float y,
            float w, float h, float u)
        {
            GameObject o = new GameObject(name, typeof(RectTransform));
            o.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)o.transform;
            r.pivot = new Vector2(0, 1);
            r.anchorMax = r.anchorMin = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x * u, -y * u);
            r.sizeDelta = new Vector2(w * u, h * u);
            return o;
        }

        /// <summary>
        /// A non-raycast colored rectangle. When edge is true, four border strips of 1.5 units each
        /// are laid along its inside edges.
        /// </summary>
        private static Image SheetPanel(string name, Transform parent, float x, float y,
            float w, float h, float u, Color col, bool edge = true)
        {
            GameObject o = SheetObj(name, parent, x, y, w, h, u);
            Image img = o.AddComponent<Image>();
            img.color = col;
            img.raycastTarget = false;
            if (edge)
            {
                // t is the edge thickness in pixels. Each strip below is stretched along one side
                // by its anchors and made t thick by its offsets.
                float t = 1.5f * u;
                SheetLine(o.transform, new Vector2(0, 1), new Vector2(1, 1),
                    new Vector2(0, -t), new Vector2(0, 0));
                SheetLine(o.transform, new Vector2(0, 0), new Vector2(1, 0),
                    new Vector2(0, 0), new Vector2(0, t));
                SheetLine(o.transform, new Vector2(0, 0), new Vector2(0, 1),
                    new Vector2(0, 0), new Vector2(t, 0));
                SheetLine(o.transform, new Vector2(1, 0), new Vector2(1, 1),
                    new Vector2(-t, 0), new Vector2(0, 0));
            }
            return img;
        }

        /// <summary>
        /// Border strip sized only by anchors and offsets, so it follows the parent when the parent
        /// resizes. Its color comes from SheetEdgeCol.
        /// </summary>
        private static void SheetLine(Transform parent, Vector2 aMin, Vector2 aMax,
            Vector2 offMin, Vector2 offMax)
        {
            GameObject o = new GameObject("Edge", typeof(RectTransform));
            o.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)o.transform;
            r.anchorMin = aMin; r.anchorMax = aMax;
            r.offsetMin = offMin; r.offsetMax = offMax;
            Image img = o.AddComponent<Image>();
            img.color = SheetEdgeCol;
            img.raycastTarget = false;
        }

        /// <summary>
        /// Adds a wrapping, non-raycast TextMeshPro label and returns its height in layout units,
        /// so callers can stack rows by adding the result to y. Font size is size * u, e.g. 14 at u
        /// 2 gives 28.
        /// </summary>
        private static float SheetText(string name, Transform parent, string text,
            float x, float y, float w, int size, Color col, float u,
            TextAlignmentOptions align = TextAlignmentOptions.TopLeft, float fixedH = -1f)
        {
            GameObject o = SheetObj(name, parent, x, y, w, size * 1.3f, u);
            TextMeshProUGUI t = o.AddComponent<TextMeshProUGUI>();
            TMP_Text tmp = s_contentText as TMP_Text;
            // The font comes from s_bodyFont through FefLoc.Font when set, and otherwise from the
            // content text's font. If neither exists, the component's own default is kept.
            if (s_bodyFont != null) t.font = FefLoc.Font(s_bodyFont);
            else if (tmp != null) t.font = tmp.font;
            t.fontStyle = FontStyles.Normal;
            t.characterSpacing = 0f;
            t.enableAutoSizing = false;
            t.fontSize = size * u;
            t.color = col;
            t.alignment = align;
            t.enableWordWrapping = true;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.text = text ?? "";
            // Unless fixedH is positive, the height is measured as the preferred wrapped height at
            // width w * u, then divided by u to return to layout units. This replaces the
            // placeholder height of size * 1.3 set at creation.
            float h = fixedH > 0 ? fixedH
                : t.GetPreferredValues(t.text, w * u, 0f).y / u;
            ((RectTransform)o.transform).sizeDelta = new Vector2(w * u, h * u);
            return h;
        }
    }
}
