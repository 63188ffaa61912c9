/*
 * Builds the list/detail pages of the fairy character sheet for skills, background, deity,
 * alignment, multiclass, features and reactions, plus self-test hooks that read or drive those
 * pages. LdInitMore wires each page's Status, Rows, Card, Primary and Second delegates by tab
 * number. Rows feed the left-hand list, Card builds the detail for the selected key, and Primary
 * or Second act on that key for the local player. Pages live in the shared s_ldPages map. The
 * self-test hooks change page state and set Dirty, so the visible list and detail only catch up on
 * the next update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using UIButton = UnityEngine.UI.Button;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        // self-test: the row the detail is showing
        public static void SelfTestLdSelRow(int tab, out bool dim, out float alpha)
        {
            // Defaults for a tab with no page yet: not dimmed, and an alpha of -1, which no real
            // row alpha would have.
            dim = false; alpha = -1f;
            LdPage pg;
            // TryGetValue is used rather than LdGet so this read-only probe does not create a
            // page.
            if (s_ldPages.TryGetValue(tab, out pg)) { dim = pg.SelRowDim; alpha = pg.SelRowAlpha; }
        }

        // self-test: type in a page's search box (the list is rebuilt on the next update)
        public static void SelfTestLdSearch(int tab, string text)
        {
            LdPage pg = LdGet(tab);
            // A null search is stored as an empty string, so the filter never sees null.
            pg.Search = text ?? "";
            // SetTextWithoutNotify puts the text in the box without firing the input field's
            // change event, so the page's own change handling does not run a second time.
            if (pg.Input != null) pg.Input.SetTextWithoutNotify(pg.Search);
            // Nothing is refiltered here; the Dirty flag makes the next update rebuild the list
            // with the new search.
            pg.Dirty = true;
        }

        // self-test: select a row, as a click would (refreshes the detail next update)
        public static void SelfTestLdSelect(int tab, string key)
        {
            LdPage pg = LdGet(tab);
            // Goes through the page's Select delegate, the same path a click uses, so pages that
            // override Select behave as they would for a player.
            pg.Select(key);
            pg.Dirty = true;
        }

        // The player is typing in a search box.
        public static bool SearchFocused
        {
            get
            {
                try
                {
                    // A focused box only counts while its page root is active in the hierarchy, so
                    // a box left focused on a hidden page does not block input.
                    foreach (LdPage pg in s_ldPages.Values)
                        if (pg.Input != null && pg.Input.isFocused && pg.Root != null && pg.Root.activeInHierarchy) return true;
                }
                catch { }
                // Any exception during the scan, or no matching page, reports no focus.
                return false;
            }
        }

        // self-test: force every page to rebuild on its next update
        public static void SelfTestLdRebuild()
        {
            // Only marks the pages; each one rebuilds itself on its next update.
            foreach (LdPage pg in s_ldPages.Values) pg.Dirty = true;
        }

        // self-test: the legacy cards' PREV/NEXT pagination buttons are on screen
        public static bool SelfTestLdLegacyPrevNextActive()
        {
            return (s_featPrevButton != null && s_featPrevButton.gameObject.activeInHierarchy)
                || (s_featNextButton != null && s_featNextButton.gameObject.activeInHierarchy);
        }

        // self-test: the list's own count (before the search filter is applied)
        public static int SelfTestLdSourceCount(int tab)
        {
            Player p = Player.m_localPlayer;
            switch (tab)
            {
                // The feats tab counts every FairyFeat value with no filter, unlike the race and
                // class tabs below, which count only rows their visibility checks allow.
                case 1: return (int)Enum.GetValues(typeof(FairyFeat)).Length;
                case 3: return RaceCatalog.Options.Count(o => RaceRowVisible(p, o.Id));
                case 4: return ClassCatalog.Options.Count(o => ClassRowVisible(p, o.Id));
                case 5: return SubclassesFor(p).Count;
                // Every tab not handled here, including 6 and up, is answered by
                // LdSourceCountMore.
                default: return LdSourceCountMore(tab, p);
            }
        }

        // the remaining list/detail pages, by tab
        private static void LdInitMore(LdPage pg, int tab)
        {
            // Default selection state: the page reads and writes its own SelKey. Tabs can
            // overwrite these two closures.
            pg.Selected = () => pg.SelKey;
            pg.Select = k => { pg.SelKey = k; };
            switch (tab)
            {
                case 6:
                    pg.Name = "skills";    pg.Title = "Skills"; pg.PrimaryLabel = "Choose proficiency";
                    pg.Status = LdSkillStatus; pg.Rows = LdSkillRows; pg.Card = LdSkillCard;
                    pg.Primary = LdSkillPrimary; pg.Second = LdSkillSecond;
                    break;
                case 7:
                    pg.Name = "background"; pg.Title = "Background"; pg.PrimaryLabel = "Choose background";
                    pg.Status = LdBgStatus; pg.Rows = LdBgRows; pg.Card = LdBgCard;
                    // Background can only be set while none is chosen, matching PrimaryOk in
                    // LdBgCard; a set background is not replaced from here.
                    pg.Primary = () => { Player p = Player.m_localPlayer;
                        if (p != null && pg.SelKey != null && FairyBackgrounds.Get(p) == null)
                            FairyBackgrounds.Set(p, pg.SelKey); };
                    break;
                case 8:
                    pg.Name = "deity";     pg.Title = "Deity"; pg.PrimaryLabel = "Swear faith";
                    pg.Status = LdDeityStatus; pg.Rows = LdDeityRows; pg.Card = LdDeityCard;
                    // Same one-time rule for deities: Set runs only when no deity has been sworn.
                    pg.Primary = () => { Player p = Player.m_localPlayer;
                        if (p != null && pg.SelKey != null && FairyDeities.Get(p) == null)
                            FairyDeities.Set(p, pg.SelKey); };
                    break;
                case 9:
                    pg.Name = "alignment"; pg.Title = "Alignment"; pg.PrimaryLabel = "Choose alignment";
                    pg.Status = LdAlignStatus; pg.Rows = LdAlignRows; pg.Card = LdAlignCard;
                    // The third argument is true only for the player's first choice; LdAlignCan
                    // lets the first choice through without the shrine and waiting-day rules.
                    pg.Primary = () => { Player p = Player.m_localPlayer;
                        if (p != null && pg.SelKey != null && LdAlignCan(p))
                            FefAlignment.Set(p, pg.SelKey, !FefAlignment.HasChosen(p)); };
                    break;
                case 10:
                    pg.Name = "multiclass"; pg.Title = "Multiclass"; pg.PrimaryLabel = "Add class";
                    pg.Status = LdMultiStatus; pg.Rows = LdMultiRows; pg.Card = LdMultiCard;
                    pg.Primary = () => LdMultiPrimary(pg.SelKey);
                    break;
                case 11:
                    pg.Name = "features";  pg.Title = "Features"; pg.PrimaryLabel = "Select feature";
                    pg.Status = LdFeatureStatus; pg.Rows = LdFeatureRows; pg.Card = LdFeatureCard;
                    pg.Primary = () => LdFeaturePrimary(pg.SelKey);
                    break;
                // Any tab other than 6 to 11 becomes the reactions page.
                default:
                    pg.Name = "reactions"; pg.Title = "Reactions"; pg.PrimaryLabel = "Switch on";
                    pg.Status = LdReactStatus; pg.Rows = LdReactRows; pg.Card = LdReactCard;
                    // Only switches a reaction the player already has; a selected key the player
                    // lacks does nothing.
                    pg.Primary = () => { Player p = Player.m_localPlayer;
                        if (p != null && pg.SelKey != null && FefReactions.Has(p, pg.SelKey))
                            FefReactions.Toggle(p, pg.SelKey); };
                    break;
            }
        }

        // self-test: the ordered keys the page's list currently holds
        public static string[] SelfTestLdKeys(int tab)
        {
            Player p = Player.m_localPlayer;
            // With no local player (for example before spawning), the hook returns an empty array
            // instead of calling Rows with null.
            if (p == null) return new string[0];
            // This is the page's full row list from its Rows delegate, in sorted order, before any
            // search filter.
            return LdGet(tab).Rows(p).Select(r => r.Key).ToArray();
        }

        // self-test: rows dimmed and unowned
        public static int SelfTestLdDimmed(int tab)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0;
            // Counts rows that are dimmed and not owned. On the skills page that is every skill
            // that is neither proficient nor on the class list.
            return LdGet(tab).Rows(p).Count(r => r.Dim && !r.Owned);
        }

        // self-test: how many fact lines the card is showing
        public static int SelfTestLdFacts(int tab)
        {
            LdPage pg;
            // Zero for a tab whose page was never created.
            return s_ldPages.TryGetValue(tab, out pg) ? pg.FactCount : 0;
        }

        // self-test: put the keyboard into the page's search box
        public static void SelfTestLdFocusSearch(int tab, bool on)
        {
            LdPage pg = LdGet(tab);
            // Nothing to do for a page whose search box was never built.
            if (pg.Input == null) return;
            if (on) pg.Input.ActivateInputField(); else pg.Input.DeactivateInputField();
        }

        // self-test: is any of the legacy character-sheet panels on screen?
        public static bool SelfTestLegacyRootsActive()
        {
            // The seven roots of the older panels; null entries are skipped, and any single active
            // one makes the result true.
            foreach (GameObject g in new GameObject[] { s_featsRoot, s_raceRoot, s_classRoot,
                     s_subclassRoot, s_raceFooter, s_classFooter, s_subclassFooter })
                if (g != null && g.activeInHierarchy) return true;
            return false;
        }

        /// <summary>
        /// Source counts for tabs 6 and up; each case is meant to match the number of rows the
        /// matching Rows method produces.
        /// </summary>
        private static int LdSourceCountMore(int tab, Player p)
        {
            switch (tab)
            {
                case 6: return FefSkills.AllSkills.Length;
                case 7: return FairyBackgrounds.All.Length;
                case 8: return FairyDeities.All.Length;
                case 9: return FefAlignment.Codes.Length;
                case 10: { string main = PlayerClass.Get(p);
                    // Same filter as LdMultiRows: the main class and any class FefAllowed rejects
                    // are excluded.
                    return ClassDefs.All.Count(d => d.Id != main && FefAllowed.ClassAllowed(d.Id)); }
                // Features count: one per class feature, plus one for the sheet block when it has
                // entries, plus every fighting style when the player has a style choice, plus one
                // for the extra-choices row.
                case 11: return FefClassFeatures.Features(p).Count
                         + (FefClassFeatures.SheetBlock(p).Length > 0 ? 1 : 0)
                         + (FefClassFeatures.HasStyle(p) ? FefClassFeatures.Styles.Length : 0)
                         + (LdHasMoreChoices(p) ? 1 : 0);
                default: return FefReactions.All.Length;
            }
        }

        // ----- skills ---------------------------------------------------
        private static string LdSkillUse(Skill s)
        {
            // One-line hint of what each skill does in play; the card adds it under Gives.
            switch (s)
            {
                case Skill.Perception: return "Finds hidden caches and traps.";
                case Skill.Athletics: return "Forces open locked chests.";
                case Skill.Stealth: return "Adds to sneaking.";
                case Skill.Deception: case Skill.Intimidation: case Skill.Persuasion:
                    return "Haggles with traders.";
                case Skill.Arcana: return "Recalls lore of creatures not covered by the others.";
                case Skill.Nature: return "Recalls lore of beasts, plants and fey.";
                case Skill.Religion: return "Recalls lore of undead, fiends and celestials.";
                case Skill.History: return "Recalls lore of humanoids and giants.";
                case Skill.Medicine: return "Stabilizes the downed.";
                case Skill.AnimalHandling: return "Calms tames and companions.";
            }
            // Skills with no case here give null, and LdSkillCard then adds no hint.
            return null;
        }

        /// <summary>
        /// Finds where a proficiency comes from, checked in a fixed order. A skill that is both a
        /// class pick and a background skill reports "class pick".
        /// </summary>
        private static string LdSkillSource(Player p, Skill s)
        {
            if (FefSkills.ClassPicks(p).Contains(s)) return "class pick";
            if (FefSkills.BackgroundSkills(FairyBackgrounds.Get(p)).Contains(s)) return "background";
            if (FefSkills.RaceSkills(Race.Get(p)).Contains(s)) return "race";
            // Any other proficiency is credited to a feat; null means not proficient.
            return FefSkills.Proficient(p, s) ? "feat" : null;
        }

        private static string LdSkillStatus(Player p)
        {
            // The number of class skill picks depends only on the main class; it is zero when no
            // class gives picks.
            int picks = FefSkills.ClassPickCount(PlayerClass.Get(p));
            // Example: 4 picks allowed, 2 held, none chosen explicitly gives "Skill picks: 2 of 4
            // used (defaults)".
            string s = picks > 0
                ? FefLoc.L("Skill picks") + ": " + FefSkills.ClassPicks(p).Count + " " + FefLoc.L("of") + " " + picks + " " + FefLoc.L("used")
                  + (FefSkills.HasChosen(p) ? "" : " (" + FefLoc.L("defaults") + ")")
                : FefLoc.L("Choose a class to pick class skills.");
            int exp = FefSkills.ExpertiseSlots(p);
            // Expertise is appended, after three spaces, only when the player has expertise slots,
            // e.g. "Expertise: 1 of 2".
            return exp > 0 ? s + "   " + FefLoc.L("Expertise") + ": " + FefSkills.Expertise(p).Count + " " + FefLoc.L("of") + " " + exp : s;
        }

        private static List<LdRow> LdSkillRows(Player p)
        {
            Skill[] cls = FefSkills.ClassList(PlayerClass.Get(p));
            List<Skill> expertise = FefSkills.Expertise(p);
            var list = new List<LdRow>();
            foreach (Skill s in FefSkills.AllSkills)
            {
                bool prof = FefSkills.Proficient(p, s);
                // The label shows the signed total bonus, and " **" marks expertise.
                list.Add(new LdRow { Key = s.ToString(), Label = FefSkills.Name(s) + " " + FifthEd.Signed(FefSkills.Bonus(p, s)) + (expertise.Contains(s) ? " **" : ""),
                                     Group = FifthEd.AbilNames[(int)FefSkills.AbilityOf(s)], Owned = prof,
                                     Dim = !prof && !cls.Contains(s) });
            }
            // Groups are the ability names, and LdSortGroups orders them in FifthEd.AbilNames
            // order.
            LdSortGroups(list, FifthEd.AbilNames);
            return list;
        }

        private static LdCard LdSkillCard(Player p, string key)
        {
            var c = new LdCard();
            Skill s;
            // A key that is not a Skill name gives an empty card.
            if (!Enum.TryParse(key, out s)) return c;
            string main = PlayerClass.Get(p);
            int limit = FefSkills.ClassPickCount(main);
            Skill[] cls = FefSkills.ClassList(main);
            List<Skill> picks = FefSkills.ClassPicks(p);
            List<Skill> expertise = FefSkills.Expertise(p);
            bool prof = FefSkills.Proficient(p, s), picked = picks.Contains(s);
            int slots = FefSkills.ExpertiseSlots(p);
            c.Title = FefSkills.Name(s);
            c.Summary = FefLoc.L("Ability") + ": " + FifthEd.AbilNames[(int)FefSkills.AbilityOf(s)] + ".  "
                      + FefLoc.L("Your bonus") + ": " + FifthEd.Signed(FefSkills.Bonus(p, s))
                      + (expertise.Contains(s) ? " (" + FefLoc.L("expertise") + ")" : prof ? " (" + FefLoc.L("proficient") + ")" : "") + ".";
            string use = LdSkillUse(s);
            if (use != null) c.Gives.Add(FefLoc.L(use));
            c.Facts.Add(FefLoc.L("Passive") + " " + FefSkills.Passive(p, s));
            string src = LdSkillSource(p, s);
            c.Facts.Add(src != null ? FefLoc.L("Proficient from your") + " " + FefLoc.L(src) : FefLoc.L("Not proficient"));
            // The requirement is met only when the skill is on the main class's list. With no
            // class, the text asks for one.
            c.Reqs.Add(new LdReq { Text = main != null ? FefLoc.L("On the") + " " + main + " " + FefLoc.L("skill list")
                                                       : FefLoc.L("Choose a class to pick class skills."),
                                   Met = cls.Contains(s) });
            // Free pick slots: with a limit of 2 and 2 picks held, space is false.
            bool space = picks.Count < limit;
            c.Primary = FefLoc.L(picked ? "Remove proficiency" : "Choose proficiency");
            // Removing a pick is always allowed for a class-list skill. Adding one needs a free
            // slot.
            c.PrimaryOk = cls.Contains(s) && (picked || space);
            // The reason is chosen in order: no class, then not on the class list (naming the real
            // source if proficient), then no free pick. Example: limit 2, both used, unpicked
            // class skill gives "Unpick another class skill first (2 max)."
            c.Why = c.PrimaryOk ? (string)null
                  : (main == null ? FefLoc.L("Choose a class first.")
                     : !cls.Contains(s) ? (prof ? FefLoc.L("Not a class pick: it comes from your") + " " + FefLoc.L(src ?? "feat") + "." : FefLoc.L("Not on your class's skill list."))
                     : FefLoc.L("Unpick another class skill first") + " (" + limit + " " + FefLoc.L("max") + ").");
            // The second button exists only for proficient skills and only when the player has
            // expertise slots.
            if (slots > 0 && prof)
            {
                c.Second = FefLoc.L(expertise.Contains(s) ? "Remove expertise" : "Take expertise");
                // Removing expertise is always allowed. Adding it needs expertise.Count below
                // slots.
                c.SecondOk = expertise.Contains(s) || expertise.Count < slots;
            }
            return c;
        }

        private static void LdSkillPrimary()
        {
            Player p = Player.m_localPlayer;
            LdPage pg = LdGet(6);
            Skill s;
            // Acts on the skills page's current selection; does nothing with no player or an
            // unparsable key.
            if (p == null || !Enum.TryParse(pg.SelKey, out s)) return;
            int limit = FefSkills.ClassPickCount(PlayerClass.Get(p));
            if (!FefSkills.HasChosen(p))
                foreach (Skill x in FefSkills.ClassPicks(p))   // make the defaults explicit
                    FefSkills.TogglePick(p, x);
            // TogglePick returns false when the toggle is refused, and the player gets a top-left
            // message with the pick limit.
            if (!FefSkills.TogglePick(p, s))
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Unpick another class skill first (" + limit + " max)."));
        }

        private static void LdSkillSecond()
        {
            Player p = Player.m_localPlayer;
            LdPage pg = LdGet(6);
            Skill s;
            if (p == null || !Enum.TryParse(pg.SelKey, out s)) return;
            // A refused expertise toggle is reported to the player instead of failing silently.
            if (!FefSkills.ToggleExpertise(p, s))
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("No free expertise slot."));
        }

        // ----- backgrounds ----------------------------------------------
        private static string LdBgStatus(Player p)
        {
            string cur = FairyBackgrounds.Get(p);
            // The current id is looked up in All; an unknown or null id shows "not chosen yet".
            FairyBackgrounds.Def d = FairyBackgrounds.All.FirstOrDefault(x => x.Id == cur);
            return FefLoc.L("Background") + ": " + (d != null ? FefLoc.L(d.Name) : FefLoc.L("not chosen yet"));
        }

        private static List<LdRow> LdBgRows(Player p)
        {
            string cur = FairyBackgrounds.Get(p);
            // Every background is in one unnamed group; Owned marks the current one.
            var list = FairyBackgrounds.All.Select(d => new LdRow
                { Key = d.Id, Label = FefLoc.L(d.Name), Group = "", Owned = cur == d.Id }).ToList();
            LdSortGroups(list);
            return list;
        }

        private static LdCard LdBgCard(Player p, string key)
        {
            var c = new LdCard();
            FairyBackgrounds.Def d = FairyBackgrounds.All.FirstOrDefault(x => x.Id == key);
            // An id not in All gives an empty card.
            if (d == null) return c;
            string cur = FairyBackgrounds.Get(p);
            c.Title = FefLoc.L(d.Name);
            c.Summary = FefLoc.L(d.Desc);
            if (!string.IsNullOrEmpty(d.Feature)) c.Gives.Add(FefLoc.L(d.Feature));
            // Once a background is set, the requirement is shown as met only on the card of the
            // chosen background.
            c.Reqs.Add(cur != null
                ? new LdReq { Text = FefLoc.L("Your background is set. A vendor's reset (race, class and feats) also lets you choose again."), Met = cur == key }
                : new LdReq { Text = FefLoc.L("A small, permanent bonus: pick one."), Met = true });
            c.Primary = FefLoc.L("Choose background");
            // Choosing is possible only while no background is set; this matches the check in the
            // page's Primary action.
            c.PrimaryOk = cur == null;
            c.Why = cur == null ? (string)null : (cur == key ? FefLoc.L("This is your background.")
                  : FefLoc.L("Your background is set: a vendor reset clears it."));
            return c;
        }

        // ----- deities ---------------------------------------------------
        private static string LdDeityStatus(Player p)
        {
            string cur = FairyDeities.Get(p);
            // Shows the stored deity id as it is, or a localized "none sworn yet".
            return FefLoc.L("Deity") + ": " + (cur ?? FefLoc.L("none sworn yet"));
        }

        private static List<LdRow> LdDeityRows(Player p)
        {
            string cur = FairyDeities.Get(p);
            // Same flat, single-group list as backgrounds, with the sworn deity marked as owned.
            var list = FairyDeities.All.Select(d => new LdRow
                { Key = d.Id, Label = FefLoc.L(d.Name), Group = "", Owned = cur == d.Id }).ToList();
            LdSortGroups(list);
            return list;
        }

        private static LdCard LdDeityCard(Player p, string key)
        {
            var c = new LdCard();
            FairyDeities.Def d = FairyDeities.All.FirstOrDefault(x => x.Id == key);
            if (d == null) return c;
            string cur = FairyDeities.Get(p);
            // Compatibility only changes the requirement line. Swearing is still allowed for a
            // deity whose boon would be silent.
            bool fits = FefAlignment.DeityCompatible(p, d.Id);
            c.Title = FefLoc.L(d.Name);
            c.Summary = FefLoc.L(d.Domain) + " (" + FefLoc.L(FefAlignment.Long(FefFeats120.DeityAlignment(d.Id))) + ")";
            c.Gives.Add(FefLoc.L(d.Boon));
            c.Facts.Add(FefLoc.L("Clerics and Paladins get the full boon, everyone else half."));
            c.Facts.Add(FefLoc.L("Praying at a wayshrine doubles it for 10 minutes."));
            c.Reqs.Add(new LdReq { Text = fits ? FefLoc.L("In step with your alignment: the boon works.")
                                               : FefLoc.L("Out of step with your alignment: the boon would be silent."), Met = fits });
            c.Primary = FefLoc.L("Swear faith");
            // One oath only: the button is enabled just while no deity is sworn, as the page's
            // Primary action also checks.
            c.PrimaryOk = cur == null;
            c.Why = cur == null ? (string)null : (cur == key ? FefLoc.L("This is your god.")
                  : FefLoc.L("You already swore faith: a vendor reset lets you choose again."));
            return c;
        }

        // ----- alignment -------------------------------------------------
        private static bool LdAlignCan(Player p)
        {
            // The first choice is always allowed. After that the player needs to be near a shrine
            // and have zero days left to wait.
            return !FefAlignment.HasChosen(p) || (FefAlignment.NearShrine(p) && FefAlignment.DaysUntilChange(p) == 0);
        }

        private static string LdAlignStatus(Player p)
        {
            return FefLoc.L("Alignment") + ": " + FefLoc.L(FefAlignment.Long(FefAlignment.Get(p)));
        }

        private static List<LdRow> LdAlignRows(Player p)
        {
            string cur = FefAlignment.Get(p);
            var list = new List<LdRow>();
            // Grouping by code: "U" goes to Other, a code starting with 'L' or 'C' goes to Lawful
            // or Chaotic, and any other code goes to Neutral.
            foreach (string code in FefAlignment.Codes)
                list.Add(new LdRow { Key = code, Label = FefLoc.L(FefAlignment.Title(code)),
                    Group = code == "U" ? "Other" : (code[0] == 'L' ? "Lawful" : code[0] == 'C' ? "Chaotic" : "Neutral"),
                    Owned = cur == code });
            // The explicit order puts the groups as Lawful, Neutral, Chaotic, then Other.
            LdSortGroups(list, "Lawful", "Neutral", "Chaotic", "Other");
            return list;
        }

        private static LdCard LdAlignCard(Player p, string key)
        {
            var c = new LdCard();
            // A key that is not an alignment code gives an empty card.
            if (!FefAlignment.Codes.Contains(key)) return c;
            bool first = !FefAlignment.HasChosen(p);
            int days = FefAlignment.DaysUntilChange(p);
            bool near = FefAlignment.NearShrine(p);
            bool can = LdAlignCan(p);
            c.Title = FefLoc.L(FefAlignment.Title(key));
            c.Summary = FefLoc.L("Alignment matters for deity boons, paladin oaths and Protection from Evil and Good.");
            c.Gives.Add(FefLoc.L("It is shown to other players on the inspect panel."));
            string deity = FairyDeities.Get(p);
            // With a sworn deity, the card says whether the current alignment keeps that deity's
            // boon working.
            if (!string.IsNullOrEmpty(deity))
                c.Facts.Add(deity + " (" + FefLoc.L(FefAlignment.Long(FefFeats120.DeityAlignment(deity))) + "): "
                    + FefLoc.L(FefAlignment.DeityCompatible(p, deity) ? "your faith is in harmony: the boon works." : "too far from your god's alignment: the boon is silent."));
            string warn = FefAlignment.OathWarning(p);
            if (warn != null)
                c.Facts.Add(FefLoc.L("Note") + ": " + FefLoc.L(warn) + ".");
            // Before the first choice, a single always-met requirement is shown. After it, both
            // the shrine and the waiting-day requirements appear.
            if (first)
                c.Reqs.Add(new LdReq { Text = FefLoc.L("Free the first time you choose; later changes need a shrine and three days between changes."), Met = true });
            else
            {
                c.Reqs.Add(new LdReq { Text = FefLoc.L("Near a shrine (the Sacrificial Stones or a boss altar)"), Met = near });
                // Example: two days left reads "You can change it again in 2 days"; one day uses
                // the singular.
                c.Reqs.Add(new LdReq { Text = days > 0 ? FefLoc.L("You can change it again in") + " " + days + " " + FefLoc.L(days == 1 ? "day" : "days")
                                                       : FefLoc.L("Three days since the last change"), Met = days == 0 });
            }
            c.Primary = FefLoc.L("Choose alignment");
            // The current code only counts as "yours" after a real choice, so before the first
            // pick the default alignment can be chosen too.
            bool cur = FefAlignment.Get(p) == key && !first;
            c.PrimaryOk = can && !cur;
            // The reason is chosen in order: already yours, then not near a shrine, then days
            // still to wait.
            c.Why = c.PrimaryOk ? (string)null : cur ? FefLoc.L("This is your alignment.")
                  : !near ? FefLoc.L("Stand near a shrine to change it.")
                  : FefLoc.L("You can change it again in") + " " + days + " " + FefLoc.L(days == 1 ? "day" : "days") + ".";
            return c;
        }

        // ----- multiclassing ---------------------------------------------
        private static int LdMultiMinLevel { get { return FefPhbMulticlass.On ? 2 : 4; } }

        private static string LdMultiStatus(Player p)
        {
            string cur = FairyMulticlass.Get(p);
            // With no second class, the status shows the level from which one can be added.
            return FefLoc.L("Second class") + ": " + (cur ?? (FefLoc.L("none") + " (" + FefLoc.L("from level") + " " + LdMultiMinLevel + ")"));
        }

        private static List<LdRow> LdMultiRows(Player p)
        {
            // The main class is read once so it can be left out of the list.
            string main = PlayerClass.Get(p), cur = FairyMulticlass.Get(p);
            var list = new List<LdRow>();
            // Every allowed class except the main one, labelled through the game's localization of
            // its display-name token and marked owned when it is the current second class.
            foreach (ClassDef d in ClassDefs.All)
                if (d.Id != main && FefAllowed.ClassAllowed(d.Id))
                    list.Add(new LdRow { Key = d.Id, Label = Localization.instance.Localize(d.DisplayNameToken),
                        Group = "", Owned = cur == d.Id });
            LdSortGroups(list);
            return list;
        }
    }
}
