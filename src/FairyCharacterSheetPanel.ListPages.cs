/*
 * Builds the character sheet's text and its list pages for feats, race, class and subclass.
 * BuildCharacterTabText assembles one text block from level, feat, race, class, feat list and
 * spell data. LdGet lazily creates one cached page record per tab and wires its delegates to the
 * matching Ld* builders. It also reads and writes the static selection fields through lambdas, so
 * the cached page always sees the current selection. Each Rows builder marks rows owned or dimmed
 * and orders them with LdSortGroups. Each Card builder splits a description into a summary and
 * detail lines with LdSplit, decides whether the primary action is allowed and supplies a reason
 * when it is not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        /// <summary>
        /// Maps each feat to its mechanical summary, which both the feat card and other callers
        /// use. Feats without a case here go to FeatsExtra.Description, and a null from there
        /// becomes an empty string so callers never receive null.
        /// </summary>
        internal static string FeatDescription(FairyFeat f)
        {
            switch (f)
            {
                case FairyFeat.HeavySwing: return "Toggle Power Attack (shared key) for +50% melee damage at +50% stamina cost.";
                case FairyFeat.SpearDancer: return "Polearm attacks cost 25% less stamina.";
                case FairyFeat.TwinBlades: return "+2 armor while dual-wielding two one-handed weapons.";
                case FairyFeat.Bonebreaker: return "Blunt hits add extra knockback.";
                case FairyFeat.Skewerer: return "+10% damage on the piercing part of a hit.";
                case FairyFeat.SavageAttacker: return "+10% weapon damage on every hit.";
                case FairyFeat.ShieldBearer: return "-20% damage taken while actively blocking.";
                case FairyFeat.Deadeye: return "Toggle Power Attack (shared key) for +50% ranged damage at +50% stamina cost.";
                case FairyFeat.BoltSlinger: return "Crossbow attacks cost 30% less stamina.";
                case FairyFeat.Tough: return "+30 max health.";
                case FairyFeat.Durable: return "-2 flat physical damage taken from every hit.";
                case FairyFeat.Ironclad: return "-3 flat physical damage taken while wearing heavy armor.";
                case FairyFeat.MailAdept: return "+3 armor and no stealth penalty while wearing medium armor.";
                case FairyFeat.Alert: return "+50% damage against targets that haven't noticed you yet.";
                case FairyFeat.Resilient: return "Boosts resistance to one damage type (set in mod config) by one tier.";
                case FairyFeat.FleetFooted: return "+10% move speed.";
                case FairyFeat.Athlete: return "-20% stamina cost on everything.";
                case FairyFeat.BarrowDelver: return "-30% damage from traps and other non-creature sources.";
                case FairyFeat.Observant: return "Every 15 s, pins the 5 closest creatures within 40 m on your map. Pins follow them and clear at the next refresh.";
                case FairyFeat.SharpMind: return "Always-on HUD showing your heading and the in-game time.";
                case FairyFeat.FeyBlessed: return "Short teleport-blink (free once per rest, then costs Eitr).";
                case FairyFeat.UnseenHand: return "Short-range shove on a nearby target (cooldown, no cost).";
                case FairyFeat.MindSpeaker: return "Send a whisper to the nearest player (cooldown, no cost).";
                case FairyFeat.Grappler: return "+25% damage against staggered targets.";
                default: return FeatsExtra.Description(f) ?? "";
            }
        }

        /// <summary>
        /// Builds the whole character tab as plain text with StringBuilder, in a fixed order: level
        /// and progress lines, the stat and personality blocks, race and class, resistances, feats,
        /// and then spells.
        /// </summary>
        private static string BuildCharacterTabText(Player player)
        {
            // A player with no race, no class and no feat picks spent gets only the "not a fairy"
            // message. If any one of the three is present, the full sheet is built.
            if (Race.Get(player) == null && PlayerClass.Get(player) == null
                && (player.GetComponent<FairyFeatState>()?.PicksSpent ?? 0) == 0)
                return Localization.instance.Localize("$fairy_charsheet_not_fairy");
            var sb = new System.Text.StringBuilder();
            int level = PlayerLevel.Level(player);
            int picks = PlayerLevel.FeatPicksAvailable(player);
            int tier = PlayerLevel.SpellTierUnlocked(player);
            int spent = player.GetComponent<FairyFeatState>()?.PicksSpent ?? 0;
            sb.AppendLine($"Level {level} / {PlayerLevel.MaxLevel}");
            // The class ledger line appears only when the multiclass option is on and more than
            // one class entry is recorded. A single-class character therefore shows no "Classes:"
            // line.
            if (FefPhbMulticlass.On && FefClassLedger.Entries(player).Count > 1)
                sb.AppendLine(FefLoc.F("Classes: {0}", FefClassLedger.Text(player)));
            // The subclass-slot line needs the same multiclass gate and also non-empty slot text,
            // so an empty slot summary adds no blank line.
            if (FefPhbMulticlass.On && FefClassLedger.Entries(player).Count > 1 && FefSubclassSlots.Text(player).Length > 0)
                sb.AppendLine(FefLoc.L(FefSubclassSlots.Text(player)));
            if (FefXp.On) sb.AppendLine(XpHeaderText(player, level));
            sb.AppendLine($"Feat picks: {spent}/{picks} used");
            if (HasClassSpellList(player)) sb.AppendLine($"Spell tier unlocked: {tier} / 6");
            sb.AppendLine();
            sb.AppendLine(FifthEd.SheetBlock(player));
            sb.Append(FefPersonality.SheetText(player));
            // Every race option whose AlreadyHas check passes overwrites raceName, so if several
            // match, the last one in catalog order is shown.
            string raceName = null;
            foreach (var r in RaceCatalog.Options)
                if (r.AlreadyHas != null && r.AlreadyHas(player)) raceName = Localization.instance.Localize(r.DisplayNameToken);
            // With no matching race option the name falls back to the human token, and on the next
            // line the description lookup likewise falls back to "Human" when Race.Get returns
            // null.
            if (raceName == null) raceName = Localization.instance.Localize("$fairy_race_human_name");
            string className = null, classId = PlayerClass.Get(player);
            // The class name comes from the first catalog pass that matches the stored id. An id
            // with no catalog entry keeps className null and falls through to the "no class"
            // token.
            if (classId != null)
                foreach (var c in ClassCatalog.Options)
                    if (c.Id == classId) className = Localization.instance.Localize(c.DisplayNameToken);
            if (className == null) className = Localization.instance.Localize("$fairy_charsheet_no_class");
            sb.AppendLine("Race: " + raceName + " - " + RaceDescription(Race.Get(player) ?? "Human"));
            sb.AppendLine("Class: " + className + (classId != null ? " - " + ClassDescription(classId) : ""));
            if (classId != null) sb.AppendLine(Subclass.Describe(player));
            sb.AppendLine(FefResistInfo.SheetText(player));
            sb.AppendLine();
            sb.AppendLine("Feats:");
            var fs = player.GetComponent<FairyFeatState>();
            // Each active feat is listed, and any feat whose prerequisites no longer hold is
            // tagged inactive with the reason text that FeatPrereqs.Meets returns.
            if (fs == null || fs.Active.Count == 0) sb.AppendLine("  None yet.");
            else foreach (var f in fs.Active)
                {
                    bool meets = FeatPrereqs.Meets(player, f, out string why);
                    sb.AppendLine("  - " + PrettyName(f.ToString()) + (meets ? "" : "  (inactive - " + why + ")"));
                }
            // Spells are collected in FairySpellDefs.All order, keeping only those
            // FefSpellPrep.Usable accepts for this player.
            var known = new List<string>();
            foreach (var s in FairySpellDefs.All)
                if (FefSpellPrep.Usable(player, s.Id)) known.Add(Localization.instance.Localize(s.DisplayNameToken));
            // The spell section appears when at least one spell is usable or the class has a spell
            // list. A caster with nothing usable therefore sees "Spells known: none" rather than
            // no section.
            if (known.Count > 0 || HasClassSpellList(player))
            {
                sb.AppendLine();
                sb.AppendLine("Spells known: " + (known.Count > 0 ? string.Join(", ", known.ToArray()) : "none"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true when either the primary class or the multiclass id has at least one
        /// class-list spell. A null player leaves both ids null and yields false.
        /// </summary>
        private static bool HasClassSpellList(Player player)
        {
            string[] ids = { null, null };
            if (player != null)
            {
                ids[0] = PlayerClass.Get(player);
                ids[1] = FairyMulticlass.Get(player);
            }
            foreach (var id in ids)
                if (!string.IsNullOrEmpty(id) && System.Linq.Enumerable.Any(SpellAccess.ClassListSpells(id))) return true;
            return false;
        }

        /// <summary>
        /// Turns an enum name into display text. A migration override wins if one exists; otherwise
        /// a space goes before every uppercase letter except the first, so "HeavySwing" becomes
        /// "Heavy Swing". Consecutive capitals are each split, so "ABc" becomes "A Bc".
        /// </summary>
        internal static string PrettyName(string enumName)
        {
            if (FairySrdMigration.TryDisplayOverride(enumName, out var ov)) return ov;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < enumName.Length; i++)
            {
                if (i > 0 && char.IsUpper(enumName[i])) sb.Append(' ');
                sb.Append(enumName[i]);
            }
            return sb.ToString();
        }

        // ---- TMP text helpers (reflection) ----

        // Finds a TMP text component on `root.<childName>` (TMP is a separate assembly, so we
        // locate it by type name rather than taking a hard reference).
        private static Component FindTMPText(GameObject root, string childName)
        {
            // Transform.Find accepts a slash-separated path under root, and a missing child
            // returns null before any component is checked.
            var t = root.transform.Find(childName);
            if (t == null) return null;
            foreach (var c in t.GetComponents<Component>())
            {
                // Matching on the simple type name returns the first TextMeshProUGUI on that child
                // and ignores any other TMP component types.
                if (c != null && c.GetType().Name == "TextMeshProUGUI") return c;
            }
            return null;
        }

        // Make TMP autosize its font between a floor and the element's own size, so a long block
        // of text fits in the fixed box instead of overflowing it.
        private static void FitTMPText(Component tmp, float minSize)
        {
            if (tmp == null) return;
            try
            {
                var t = tmp.GetType();
                var fsm = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
                var pFont = t.GetProperty("fontSize", fsm);
                // The current fontSize becomes the autosize ceiling, with 16 used when the
                // property can't be found.
                float baseSize = pFont != null ? (float)pFont.GetValue(tmp, null) : 16f;
                t.GetProperty("fontSizeMax", fsm)?.SetValue(tmp, baseSize, null);
                // The floor is clamped so it never exceeds the ceiling. For example, minSize 20
                // with a base of 16 gives a range of 16 to 16.
                t.GetProperty("fontSizeMin", fsm)?.SetValue(tmp, Mathf.Min(minSize, baseSize), null);
                t.GetProperty("enableAutoSizing", fsm)?.SetValue(tmp, true, null);
                // Long names must shrink to fit, not wrap onto a second line.
                t.GetProperty("enableWordWrapping", fsm)?.SetValue(tmp, false, null);
            }
            catch { }
        }

        /// <summary>
        /// Localizes the text through FefLoc.L, then writes it through a public writable "text"
        /// property or, failing that, a public "text" field. A null component is ignored.
        /// </summary>
        private static void SetTMPText(Component tmp, string text)
        {
            if (tmp == null) return;
            text = FefLoc.L(text);
            var t = tmp.GetType();
            var prop = t.GetProperty("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (prop != null && prop.CanWrite) prop.SetValue(tmp, text, null);
            else
            {
                var field = t.GetField("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (field != null) field.SetValue(tmp, text);
            }
        }

        /// <summary>
        /// Tab 1 and tabs 3 through 12 are list pages, while tab 2 and anything below 1 or above 12
        /// are not. For example, 2 gives false and 7 gives true.
        /// </summary>
        private static bool LdIsPageTab(int tab) => tab == 1 || tab >= 3 && tab <= 12;

        /// <summary>
        /// Builds a tab's page record once and caches it in s_ldPages, so later calls return the
        /// same object. The Selected and Select lambdas read and write the static selection fields
        /// at call time, so cached pages still track the latest selection.
        /// </summary>
        private static LdPage LdGet(int tab)
        {
            if (s_ldPages.TryGetValue(tab, out var p)) return p;
            p = new LdPage { Tab = tab };
            switch (tab)
            {
                case 1:
                    p.Name = "feats"; p.PrimaryLabel = "Take this feat";
                    p.Status = LdFeatStatus; p.Rows = LdFeatRows; p.Card = LdFeatCard;
                    p.Selected = () => s_selectedFeat.HasValue ? s_selectedFeat.Value.ToString() : null;
                    // A key that doesn't parse as a FairyFeat leaves the current feat selection
                    // unchanged.
                    p.Select = k => { if (Enum.TryParse(k, out FairyFeat f)) s_selectedFeat = f; };
                    p.Primary = TryTakeSelectedFeat;
                    break;
                case 3:
                    p.Name = "race"; p.PrimaryLabel = "Choose race";
                    p.Status = LdRaceStatus; p.Rows = LdRaceRows; p.Card = LdRaceCard;
                    p.Selected = () => s_selectedRaceId;
                    p.Select = k => s_selectedRaceId = k;
                    p.Primary = TryChangeSelectedRace;
                    p.Second = ToggleRacePreview;
                    break;
                case 4:
                    p.Name = "class"; p.PrimaryLabel = "Choose class";
                    p.Status = LdClassStatus; p.Rows = LdClassRows; p.Card = LdClassCard;
                    p.Selected = () => s_selectedClassId;
                    p.Select = k => s_selectedClassId = k;
                    p.Primary = TryChangeSelectedClass;
                    break;
                // Tabs 6 to 12 are configured by LdInitMore, which may also set their Title.
                case 6: case 7: case 8: case 9: case 10: case 11: case 12:
                    LdInitMore(p, tab);
                    break;
                // Any tab not named above, including 5, becomes the subclass page.
                default:
                    p.Name = "subclass"; p.PrimaryLabel = "Choose subclass";
                    p.Status = LdSubclassStatus; p.Rows = LdSubclassRows; p.Card = LdSubclassCard;
                    p.Selected = () => s_selectedSubclassId;
                    p.Select = k => s_selectedSubclassId = k;
                    p.Primary = TryChooseSelectedSubclass;
                    break;
            }
            // The title is filled in only when the page setup left it null, so a title set by
            // LdInitMore is kept.
            if (p.Title == null) p.Title = tab == 4 ? "Class" : tab == 3 ? "Race" : tab == 1 ? "Feats" : "Subclass";
            s_ldPages[tab] = p;
            return p;
        }

        // Breaks a description into sentences for the card's separate paragraph lines.
        private static void LdSplit(string text, LdCard c)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Newlines become spaces, and the text is split only where sentence-ending punctuation
            // is followed by whitespace, so "+2.5" stays whole. For example, "A. B! C" gives a
            // summary of "A." and detail lines "B!" and "C".
            var parts = System.Text.RegularExpressions.Regex.Split(text.Replace("\n", " ").Trim(), @"(?<=[.!?])\s+")
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
            if (parts.Count == 0) return;
            c.Summary = parts[0];
            for (int i = 1; i < parts.Count; i++) c.Gives.Add(parts[i]);
        }

        private static string LdRaceLabel(FenringOption o) => Localization.instance.Localize(o.DisplayNameToken);

        /// <summary>
        /// Returns the id's prefix up to, but not including, its second uppercase letter, for
        /// example "ShadowKin" gives "Shadow". An id with no later capital is returned whole. The
        /// loop starts at index 1, so the id must be non-empty.
        /// </summary>
        private static string LdFamilyWord(string id)
        {
            int j = 1;
            while (j < id.Length && !char.IsUpper(id[j])) j++;
            return id.Substring(0, j);
        }

        // Bucket rows into groups in a fixed display order, sorted by label within a group.
        // Groups not in the order go last.
        private static void LdSortGroups(List<LdRow> rows, params string[] groupOrder)
        {
            // Groups missing from groupOrder are appended in the order they first appear among the
            // rows, which puts them after every listed group.
            var order = new List<string>(groupOrder);
            foreach (var g in rows.Select(r => r.Group).Distinct())
                if (!order.Contains(g)) order.Add(g);
            // Rows sort by the group's position and then by label, ignoring case. OrderBy is
            // stable, so equal labels keep their input order. The sorted copy replaces the list's
            // contents in place, which callers rely on.
            var sorted = rows.OrderBy(r => order.IndexOf(r.Group)).ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase).ToList();
            rows.Clear();
            rows.AddRange(sorted);
        }

        private static string LdFeatGroup(FairyFeat f)
        {
            // Matches on the enum name rather than the enum value, so a name in this list that
            // isn't a FairyFeat member never matches. Any feat not listed falls into "Other".
            switch (f.ToString())
            {
                case "HeavySwing": case "TwinBlades": case "SpearDancer": case "Bonebreaker": case "Skewerer":
                case "Grappler": case "SavageAttacker": case "WeaponTraining": case "ShieldBearer":
                case "Venomcrafter": case "Cleaver": case "BatteringRush": case "ParryingBlade":
                case "BattleStudent": case "MeadHallBrawler": case "ShieldwallGuard": return "Melee";
                case "BoltSlinger": case "Deadeye": return "Ranged";
                case "WitchHunter": case "Ironclad": case "BarrowDelver": case "Durable": case "FortunesFavored":
                case "Tough": case "MailAdept": case "Resilient":
                case "HeavyArmorTraining": case "LightArmorTraining":
                case "MediumArmorTraining": return "Defense";
                case "FleetFooted": case "Athlete": case "SeasonedRider": return "Mobility";
                case "FeyBlessed": case "UnseenHand": case "BattleMage":
                case "Ritekeeper": case "MindSpeaker": case "Spellshaper": case "ElementBound":
                case "MagicInitiate": case "ShadowBlessed": case "FarCaster": return "Magic";
                case "Polyglot": case "WarChief": case "ShadowWalker": case "SilverTongue": case "Skilled": case "Alert": case "Observant":
                case "SharpMind": case "Healer": case "Chef": return "Utility";
                default: return "Other";
            }
        }

        private static string LdFeatStatus(Player p)
        {
            var fs = p.GetComponent<FairyFeatState>();
            // Produces "Feat picks: spent of available used" with each word localized separately.
            // A player with no feat state counts as having spent 0.
            return FefLoc.L("Feat picks") + ": " + (fs != null ? fs.PicksSpent : 0) + " " + FefLoc.L("of") + " "
                + PlayerLevel.FeatPicksAvailable(p) + " " + FefLoc.L("used");
        }

        private static List<LdRow> LdFeatRows(Player p)
        {
            var fs = p.GetComponent<FairyFeatState>();
            int avail = PlayerLevel.FeatPicksAvailable(p);
            int spent = fs != null ? fs.PicksSpent : 0;
            var rows = new List<LdRow>();
            // Every FairyFeat value gets a row, whether or not the player can take it.
            foreach (FairyFeat f in (FairyFeat[])System.Enum.GetValues(typeof(FairyFeat)))
            {
                bool owned = fs != null && fs.Owns(f);
                rows.Add(new LdRow
                {
                    Key = f.ToString(),
                    Label = PrettyName(f.ToString()),
                    Group = LdFeatGroup(f),
                    Owned = owned,
                    Dim = !owned && (spent >= avail || !FeatPrereqs.Meets(p, f)),
                });
            }
            LdSortGroups(rows, new[] { "Melee", "Ranged", "Defense", "Mobility", "Magic", "Utility", "Other" });
            return rows;
        }

        private static LdCard LdFeatCard(Player p, string key)
        {
            var card = new LdCard();
            // A key that isn't a feat name returns an empty card with no title, text or action.
            if (!Enum.TryParse(key, out FairyFeat f)) return card;
            var fs = p.GetComponent<FairyFeatState>();
            int avail = PlayerLevel.FeatPicksAvailable(p);
            int spent = fs != null ? fs.PicksSpent : 0;
            bool owned = fs != null && fs.Owns(f);
            bool meets = FeatPrereqs.Meets(p, f, out string why);
            card.Title = PrettyName(key);
            LdSplit(FeatDescription(f), card); // the mechanical bonus
            string req = FeatPrereqs.RequirementText(f);
            card.Facts.Add(FefLoc.L("Category") + ": " + FefLoc.L(LdFeatGroup(f)));
            card.Facts.Add(FefLoc.L("Taken once: not repeatable"));
            // A feat that grants an ability adds it to the next free feat key.
            string sub = f == FairyFeat.MindSpeaker ? "Mind Message" : f == FairyFeat.UnseenHand ? "Unseen Shove"
                : f == FairyFeat.FeyBlessed ? "Season Step (blink)" : f == FairyFeat.HeavySwing || f == FairyFeat.Deadeye ? "Power Attack" : null;
            if (sub != null) card.Facts.Add(FefLoc.L("Adds an ability to the next free feat key") + ": " + FefLoc.L(sub));
            // A feat with no prerequisite text shows "No prerequisite" and always counts as met.
            // Otherwise the met flag follows the Meets result.
            card.Reqs.Add(new LdReq { Text = req == null ? FefLoc.L("No prerequisite") : req, Met = req == null || meets });
            // An owned feat whose prerequisite now fails gets a second, unmet line that carries
            // the reason from Meets.
            if (owned && !meets) card.Reqs.Add(new LdReq { Text = FefLoc.L("Known, but inactive: it") + " " + why, Met = false });
            card.Primary = FefLoc.L("Take this feat");
            // The feat can be taken only when it is unowned, a pick remains and prerequisites
            // hold. Why reports the first failing check in that order: owned, then prerequisite,
            // then no picks left.
            card.PrimaryOk = !owned && spent < avail && meets;
            card.Why = card.PrimaryOk ? null : (owned ? FefLoc.L("You already have this feat.")
                : !meets ? FefLoc.L("You do not meet the prerequisite.") : FefLoc.L("No feat picks left."));
            return card;
        }

        private static string LdRaceStatus(Player p)
        {
            var cur = FindCurrentRaceOption(p);
            // Shows the current race's label followed by "(set)", or "not chosen yet" when no race
            // option matches the player.
            return FefLoc.L("Race") + ": " + (cur.HasValue ? LdRaceLabel(cur.Value) + " (" + FefLoc.L("set") + ")" : FefLoc.L("not chosen yet"));
        }

        private static List<LdRow> LdRaceRows(Player p)
        {
            // Only races that RaceRowVisible accepts for this player are listed. Hidden races get
            // no row and count toward no family.
            var opts = RaceCatalog.Options.Where(o => RaceRowVisible(p, o.Id)).ToList();
            // A family header goes over 2+ races sharing a capitalised first word of at least
            // six letters.
            var families = opts.GroupBy(o => LdFamilyWord(o.Id)).Where(g => g.Count() >= 2 && g.Key.Length >= 6)
                               .Select(g => g.Key).ToList();
            var rows = new List<LdRow>();
            foreach (var o in opts)
            {
                bool owned = o.AlreadyHas != null && o.AlreadyHas(p);
                string fam = LdFamilyWord(o.Id);
                // A race whose family word qualifies goes under that family's header. Other races
                // go under "Races" if any family exists, or under an empty group when there are
                // none. For example, ShadowElf and ShadowKin form "Shadow", and Dwarf falls under
                // "Races". Unowned races that FefAllowed rejects are dimmed.
                rows.Add(new LdRow { Key = o.Id, Label = LdRaceLabel(o), Group = families.Contains(fam) ? fam : (families.Count > 0 ? "Races" : ""), Owned = owned, Dim = !owned && !FefAllowed.RaceAllowed(o.Id) });
            }
            // The empty group sorts first and "Races" second, and family groups follow in the
            // order they first appear.
            LdSortGroups(rows, new[] { "", "Races" });
            return rows;
        }

        private static LdCard LdRaceCard(Player p, string key)
        {
            var card = new LdCard();
            var opt = FindRaceOption(key);
            if (!opt.HasValue) return card;
            // The race can be chosen only when the player isn't already this race and the race
            // lock isn't set. The requirement line shows "your race", "free first pick" or
            // "locked", in that order of precedence.
            bool owned = opt.Value.AlreadyHas != null && opt.Value.AlreadyHas(p);
            bool locked = ChoiceLock.RaceLocked(p);
            card.Title = LdRaceLabel(opt.Value);
            LdSplit(RaceDescription(key), card);
            // The race is chosen once; after that only a trader reset changes it.
            card.Reqs.Add(owned ? new LdReq { Text = FefLoc.L("This is your race."), Met = true }
                : !locked ? new LdReq { Text = FefLoc.L("Free the first time you pick."), Met = true }
                : new LdReq { Text = FefLoc.L("Your race is set: only a trader reset changes it."), Met = false });
            card.Primary = FefLoc.L("Choose race");
            card.PrimaryOk = !owned && !locked;
            card.Why = card.PrimaryOk ? null : (owned ? FefLoc.L("You already are this race.")
                : FefLoc.L("Your race is set: only a trader reset changes it."));
            // The secondary button's label follows the static preview flag, and the button is
            // always enabled, so it can always toggle the preview on or off.
            card.Second = s_racePreviewOn ? FefLoc.L("Stop Preview") : FefLoc.L("Preview");
            card.SecondOk = true;
            return card;
        }

        private static string LdClassStatus(Player p)
        {
            var cur = FindCurrentClassOption(p);
            // The class option is labelled through LdRaceLabel, which just localizes the option's
            // display token. The status adds the player's overall level.
            return FefLoc.L("Class") + ": " + (cur.HasValue ? LdRaceLabel(cur.Value) + " (" + FefLoc.L("level") + " " + PlayerLevel.Level(p) + ")" : FefLoc.L("not chosen yet"));
        }

        private static List<LdRow> LdClassRows(Player p)
        {
            var rows = new List<LdRow>();
            // Only classes that ClassRowVisible accepts are listed. Unowned classes that
            // FefAllowed rejects are dimmed.
            foreach (var o in ClassCatalog.Options.Where(o => ClassRowVisible(p, o.Id)))
            {
                bool owned = o.AlreadyHas != null && o.AlreadyHas(p);
                rows.Add(new LdRow { Key = o.Id, Label = LdRaceLabel(o), Group = "", Owned = owned, Dim = !owned && !FefAllowed.ClassAllowed(o.Id) });
            }
            // With no group order given, all rows share the empty group and end up sorted by label
            // alone.
            LdSortGroups(rows, new string[0]);
            return rows;
        }

        private static LdCard LdClassCard(Player p, string key)
        {
            var card = new LdCard();
            var opt = FindClassOption(key);
            if (!opt.HasValue) return card;
            // Follows the same rules as the race card, using the class lock: the primary action is
            // allowed only for an unowned class while the class isn't locked.
            bool owned = opt.Value.AlreadyHas != null && opt.Value.AlreadyHas(p);
            bool locked = ChoiceLock.ClassLocked(p);
            card.Title = LdRaceLabel(opt.Value);
            LdSplit(ClassDescription(key), card);
            card.Reqs.Add(owned ? new LdReq { Text = FefLoc.L("This is your class."), Met = true }
                : !locked ? new LdReq { Text = FefLoc.L("Free the first time you pick."), Met = true }
                : new LdReq { Text = FefLoc.L("Your class is set: only a trader reset changes it."), Met = false });
            card.Primary = FefLoc.L("Choose class");
            card.PrimaryOk = !owned && !locked;
            card.Why = card.PrimaryOk ? null : (owned ? FefLoc.L("You already are this class.")
                : FefLoc.L("Your class is set: only a trader reset changes it."));
            return card;
        }

        private static string LdSubclassStatus(Player p)
        {
            string cls = PlayerClass.Get(p);
            // With no class there is no subclass list to consult, so the status asks for a class
            // first.
            if (cls == null) return FefLoc.L("Subclass") + ": " + FefLoc.L("choose a class first");
            string stored = Subclass.GetStored(p);
            // The stored subclass id is looked up among this player's available subclasses. A
            // stored id that isn't in that list shows as not chosen, together with the class id
            // and its unlock level.
            var def = SubclassesFor(p).FirstOrDefault(d => d.Id == stored);
            return FefLoc.L("Subclass") + ": " + (def != null ? def.Name : FefLoc.L("not chosen yet") + " (" + cls + ", " + FefLoc.L("unlocks at level") + " "
                + SubclassDefs.UnlockLevel(cls) + ")");
        }

        private static List<LdRow> LdSubclassRows(Player p)
        {
            string stored = Subclass.GetStored(p);
            var rows = new List<LdRow>();
            // Rows keep the order SubclassesFor returns, since this page is not sorted. The stored
            // subclass is marked owned. Any other row is dimmed when Subclass.CanChoose, or the
            // slot check used when it returns null, gives a non-null result.
            foreach (var d in SubclassesFor(p))
                rows.Add(new LdRow { Key = d.Id, Label = d.Name, Group = "", Owned = d.Id == stored, Dim = d.Id != stored && (Subclass.CanChoose(p, d) ?? FefSubclassSlots.CanChoose(p, d.ClassId, d)) != null });
            return rows;
        }

    }
}
