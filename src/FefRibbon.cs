/*
 * Keeps the mod's top-level windows to one at a time and draws a two-row navigation ribbon across
 * the top of the screen while one is up. Each LateUpdate polls every Section's Open delegate and
 * compares the result with the previous frame to find windows that just opened. When a window
 * opens beside others, CloseExcept puts the others away. The frame then records whether the bar is
 * visible, moves the inventory down clear of the bar and re-places the game's info panel. OnGUI
 * draws the Groups built from Pages and sends clicks to GoGroup and GoPage, which go through the
 * same CloseExcept path. Sections and Groups are built lazily on first use, the component is
 * created by a Harmony postfix when the local player spawns, and the layout is published in static
 * rectangles for other code to read.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>
    /// 1.7.2: a navigation bar laid along the top of the screen, ONE section at a time, in the same place whatever window is open.
    ///
    ///   Open one window or fifty, select any, select another:
    ///     - the one you picked before goes away.
    ///     - the very same window never closes by being selected again.
    ///     - the ribbon shows what is open and what you are on, and never moves.
    ///
    /// The windows keep their own bodies; the ribbon is only where they sit and how they are switched.
    /// </summary>
    public class FefRibbon : MonoBehaviour
    {
        /// <summary>
        /// Bound in Init; until then it is null, and On treats null as enabled.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>1.7.6: turn the game's own bottom hud off while this is on - one framed up-to-date bar instead. True by default.</summary>
        public static ConfigEntry<bool> CompactHud;
        /// <summary>
        /// The single ribbon component, created once by Ensure and reached from the static entry
        /// points.
        /// </summary>
        private static FefRibbon s_inst;

        // 1.7.9: the level-up badge is polled at most twice a second.
        private static bool s_badge;
        /// <summary>
        /// Time before which CharacterBadge returns the cached s_badge instead of asking FefLevelUp
        /// again.
        /// </summary>
        private static float s_badgeAt;
        /// <summary>
        /// 1.7.90: the section on screen, set on each repaint while the ribbon is drawn.
        /// </summary>
        public static string Highlighted;

        public const float RibbonH = 36f;
        public const float SubRowH = 28f;

        private static GUIStyle s_item;
        private static GUIStyle s_itemOn;
        private static GUIStyle s_key;
        private static GUIStyle s_strip;
        private static GUIStyle s_lbl;
        private static GUIStyle s_lblOn;
        private static Texture2D s_gold;
        private static GUIStyle s_gTab;
        private static GUIStyle s_gTabOn;
        private static GUIStyle s_pg;
        private static GUIStyle s_pgOn;
        private static GUIStyle s_pgKey;
        private static GUIStyle s_gLbl;
        private static GUIStyle s_gLblOn;
        private static GUIStyle s_lblSmall;
        private static GUIStyle s_lblOnSmall;

        // ---------- each window's reason for being, and how to bring it forward ----------

        public class Section
        {
            /// <summary>
            /// Key is either a config entry name under "1 Hotkeys" or, when it starts with '=', the
            /// literal chip text after the '='; KeyMod is printed before the key text.
            /// </summary>
            public string Id, Name, Key, KeyMod;
            public bool InvGroup;                       // the inventory-area windows - they share the inventory screen
            public System.Func<bool> Open;              // is this window up right now?
            /// <summary>
            /// 1.7.56: whether this window shows on the ribbon. null = always.
            /// </summary>
            public System.Func<bool> Shown;
            /// <summary>
            /// Go brings this window up; the callers handle closing the others before it runs.
            /// </summary>
            public System.Action Go;                    // bring it up, settled
        }

        /// <summary>
        /// Filled once by BuildSections. The order matters: Active returns the first open
        /// non-inventory entry, and it reads Sections[1] as the inventory.
        /// </summary>
        public static readonly List<Section> Sections = new List<Section>();

        private void Awake()
        {
            // OnGUI places everything with explicit rectangles, so Unity's GUILayout pass is
            // switched off for this component.
            useGUILayout = false;
        }

        /// <summary>
        /// Runs every frame, after other updates, so the Open states it reads already reflect this
        /// frame's key presses and clicks.
        /// </summary>
        private void LateUpdate()
        {
            // The character sheet's tick runs whether or not the ribbon is on; a failure there is
            // logged and does not stop the ribbon.
            try { FairyCharacterSheetPanel.RibbonTick(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF ribbon] sheet: " + e.Message); }

            var player = Player.m_localPlayer;
            // With no local player or with the ribbon disabled, the open-state memory is cleared
            // so nothing counts as newly opened later, and the info panel is put back where it
            // started.
            if (player == null || !On)
            {
                m_visible = false;
                m_wasOpen.Clear();
                PlaceInfo(false);
                return;
            }

            // Edge detection: m_rose gets the ids that are open now but were not open last frame,
            // and m_wasOpen is updated to this frame's open set.
            BuildSections();
            m_rose.Clear();
            int open = 0;
            foreach (var s in Sections)
            {
                bool isOpen = Safe(s.Open);
                if (isOpen) open++;
                if (isOpen && !m_wasOpen.Contains(s.Id)) m_rose.Add(s.Id);
                if (isOpen) m_wasOpen.Add(s.Id);
                else m_wasOpen.Remove(s.Id);
            }

            // A window that came up beside others this frame puts the others away.
            if (m_rose.Count > 0 && open > m_rose.Count)
            {
                // Chooses the window that wins. If the character sheet, spells or feats rose, it
                // is the first risen id other than inventory or crafting; otherwise it is the last
                // riser in Sections order. For example, with the journal open, opening the
                // inventory gives rose=[inventory] and open=2, so the journal is closed.
                string newest = m_rose.Contains("character") || m_rose.Contains("spells") || m_rose.Contains("feats")
                    ? m_rose.Find(x => x != "inventory" && x != "crafting")
                    : m_rose[m_rose.Count - 1];
                var rose = Sections.Find(x => x.Id == newest);
                bool container = false;
                // While a container is open, a risen inventory-area window closes nothing, so a
                // chest can stay up beside the sheet.
                try { container = InventoryGui.instance != null && InventoryGui.instance.m_currentContainer != null; } catch { }
                // A condition open > rose.Count guaranteed that at least one older window is still
                // up, so windows that open together in one frame do not close each other.
                if (rose != null && (!container || !rose.InvGroup)) CloseExcept(rose);
            }

            // m_visible drives OnGUI, so the bar is drawn only while some section is open.
            var active = Active;
            if (active != null) m_lastActive = active;
            m_visible = active != null;
            // Runs after the closing above, so the inventory layout and info panel are measured
            // against what stays on screen.
            KeepInventoryClear();
            PlaceInfo(true);
        }

        // ---------- opening and closing, the two halves of "one at a time" ----------

        /// <summary>
        /// Puts away every window but the one kept. The inventory-area windows share the inventory screen, so it stays up for them.
        /// </summary>
        public static void CloseExcept(Section keep)
        {
            // Every id test below compares against the literal section ids, so a new window needs
            // its own close line here.
            BuildSections();
            try
            {
                // The character sheet stays open only for character, spells and feats: those are
                // InvGroup sections but not inventory or crafting. Passing keep = null closes
                // everything.
                if (keep == null || !keep.InvGroup || keep.Id == "inventory" || keep.Id == "crafting") FairyCharacterSheetPanel.Close();
                if (keep == null || keep.Id != "journal") FairyAdventurersLog.CloseLog();
                if (keep == null || keep.Id != "settings") FefSettingsWindow.Close();
                if (keep == null || keep.Id != "bestiary") FefBestiaryWindow.Close();
                if (keep == null || keep.Id != "party") FefPartyWindowSettings.Close();
                if (keep == null || keep.Id != "dm") FefDmWindow.CloseWindow();
                if (keep == null || keep.Id != "talk") FefDmTalkWindow.Close();
                if (keep == null || keep.Id != "companions")
                {
                    // The companions section covers both the inventory's companions tab and the
                    // hireling window, so both are closed.
                    FefInventoryUi.CloseCompanionsTab();
                    FefHirelingWindow.Close();
                }
                if (keep == null || keep.Id != "map") FefWorldMap.Close();
                // Any inventory-area section keeps the game's inventory screen up, because those
                // windows sit on it.
                if (keep == null || !keep.InvGroup) HideInv();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF ribbon] close: " + e.Message); }
        }

        /// <summary>
        /// Unlike Click, this closes and reopens even when the section is already showing. An
        /// unknown id does nothing.
        /// </summary>
        public static void Go(string id)
        {
            BuildSections();
            var s = Sections.Find(x => x.Id == id);
            if (s == null) return;

            CloseExcept(s);
            try { s.Go(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF ribbon] " + id + ": " + e.Message); }

            // Recorded right away so m_lastActive does not have to wait for the next LateUpdate.
            if (s_inst != null) s_inst.m_lastActive = id;
        }

        /// <summary>
        /// A click on the section already on screen does nothing; any other section is brought up.
        /// </summary>
        public static bool Click(string id)
        {
            // Returns false when nothing changed, so a caller can tell that a repeat click was
            // ignored.
            if (Active == id) return false;
            Go(id);
            return true;
        }

        /// <summary>
        /// Lists the ids in Sections order; a delegate that throws counts as closed.
        /// </summary>
        public static List<string> OpenIds()
        {
            BuildSections();
            var l = new List<string>();
            foreach (var s in Sections) if (Safe(s.Open)) l.Add(s.Id);
            return l;
        }

        /// <summary>
        /// 1.7.90: the sections the ribbon can show at all. A section whose window only applies to an admin is
        /// listed nowhere for a non-admin, because the ribbon never shows it to them.
        /// </summary>
        public static List<string> ShownIds()
        {
            // A null Shown means the section is always listed.
            BuildSections();
            var l = new List<string>();
            foreach (var s in Sections) if (s.Shown == null || Safe(s.Shown)) l.Add(s.Id);
            return l;
        }

        /// <summary>
        /// A throw from the log, for example before it exists, reads as not open.
        /// </summary>
        private static bool LogIs(FairyAdventurersLog.Tab t)
        {
            try { return FairyAdventurersLog.LogOpen && FairyAdventurersLog.Current == t; }
            catch { return false; }
        }

        /// <summary>
        /// SheetTab falls back to 0 on error, which is the Sheet tab, and IsOpen guards that case.
        /// </summary>
        private static bool SheetIs(int tab) { try { return FairyCharacterSheetPanel.IsOpen && SheetTab() == tab; } catch { return false; } }

        private static System.Action OpenLog(FairyAdventurersLog.Tab t) { return () => FairyAdventurersLog.Open(t); }

        /// <summary>
        /// Passing true asks whether the Hotkeys page is showing; passing false matches any other
        /// settings page.
        /// </summary>
        private static bool SettingsIs(bool hotkeys)
        {
            try { return FefSettingsWindow.Visible && (FefSettingsWindow.Current == FefSettingsCatalog.Page.Hotkeys) == hotkeys; }
            catch { return false; }
        }

        /// <summary>
        /// Group is taken from g.Id, so a page always points back to the group it was added to.
        /// </summary>
        private static void Add(Group g, string id, string name, string leaf, Func<bool> isNow, Action go,
            string key = null, string keyMod = null, bool admin = false)
        {
            g.Pages.Add(new Page { Id = id, Name = name, Leaf = leaf, Group = g.Id, Is = isNow, Go = go, Key = key, KeyMod = keyMod, AdminOnly = admin });
        }

        private static void BuildGroups()
        {
            // Built once. BuildSections runs first because several pages reuse a section's Open or
            // Go delegate.
            if (Groups.Count > 0) return;
            BuildSections();
            // Each page's Leaf must be a Section id, or GoPage finds no section and returns false.
            var sectionOf = new Func<string, Section>(id => Sections.Find(x => x.Id == id));

            // Character. Every tab of the character window shares the leaf "character".
            var character = new Group { Id = "character", Name = "Character" };
            Add(character, "sheet", "Sheet", "character", () => SheetIs(0), () => FairyCharacterSheetPanel.OpenTab(0), "CharacterSheet");
            Add(character, "race", "Race", "character", () => SheetIs(3), () => FairyCharacterSheetPanel.OpenTab(3));
            Add(character, "class", "Class", "character", () => SheetIs(4), () => FairyCharacterSheetPanel.OpenTab(4));
            Add(character, "subclass", "Subclass", "character", () => SheetIs(5), () => FairyCharacterSheetPanel.OpenTab(5));
            // Feats sits in the Character group but has its own leaf, because the feats tab is a
            // separate section; moving from Sheet to Feats therefore goes through CloseExcept.
            Add(character, "feats", "Feats", "feats", () => SheetIs(1), () => FairyCharacterSheetPanel.OpenTab(1));
            Add(character, "skills", "Skills", "character", () => SheetIs(6), () => FairyCharacterSheetPanel.OpenTab(6));
            Add(character, "background", "Background", "character", () => SheetIs(7), () => FairyCharacterSheetPanel.OpenTab(7));
            Add(character, "deity", "Deity", "character", () => SheetIs(8), () => FairyCharacterSheetPanel.OpenTab(8));
            Add(character, "alignment", "Alignment", "character", () => SheetIs(9), () => FairyCharacterSheetPanel.OpenTab(9));
            Add(character, "multiclass", "Multiclass", "character", () => SheetIs(10), () => FairyCharacterSheetPanel.OpenTab(10));
            Add(character, "features", "Features", "character", () => SheetIs(11), () => FairyCharacterSheetPanel.OpenTab(11));
            Add(character, "reactions", "Reactions", "character", () => SheetIs(12), () => FairyCharacterSheetPanel.OpenTab(12));
            Groups.Add(character);

            // Inventory. The leaf stays "inventory" whether you are on Gear or the Bag of Holding, so moving
            // between them does not close the window.
            var inventory = new Group { Id = "inventory", Name = "Inventory" };
            // Gear and Bag share the inventory leaf, and only the bag's open state tells them
            // apart.
            Add(inventory, "gear", "Gear", "inventory", () => Safe(sectionOf("inventory").Open) && !FairyBagOfHolding.IsOpen, () =>
            {
                // Closing the bag first makes Gear a real switch away from it, since both pages
                // share the same inventory screen.
                FairyBagOfHolding.Close();
                FairyCharacterSheetPanel.Close();
                FefInventoryUi.GoTab("inventory"); ShowInv();
            }, key: "=Tab");
            Add(inventory, "crafting", "Crafting", "crafting", () => Safe(sectionOf("crafting").Open), () =>
            {
                FairyCharacterSheetPanel.Close();
                FefInventoryUi.GoTab("crafting"); ShowInv();
            });
            // 1.7.5: the Bag of Holding is the second window beside your inventory, so its ribbon button goes with the inventory's
            // pages - Gear, Crafting, Bag.
            Add(inventory, "bag", "Bag of Holding", "inventory",
                () => Safe(sectionOf("inventory").Open) && FairyBagOfHolding.IsOpen, () =>
            {
                // The character sheet is closed because the inventory section's Open is false
                // while the sheet is up.
                FairyCharacterSheetPanel.Close();
                FefInventoryUi.GoTab("inventory"); ShowInv();
                FairyBagOfHolding.Open();
            });
            Groups.Add(inventory);

            var spells = new Group { Id = "spells", Name = "Spells" };
            Add(spells, "spells", "Spells", "spells", () => SheetIs(2), () => FairyCharacterSheetPanel.OpenTab(2));
            Groups.Add(spells);

            var journal = new Group { Id = "journal", Name = "Journal" };
            Add(journal, "log", "Log", "journal", () => LogIs(FairyAdventurersLog.Tab.Journal), OpenLog(FairyAdventurersLog.Tab.Journal), key: "AdventurersLog");
            Add(journal, "campaign", "Campaign", "journal", () => LogIs(FairyAdventurersLog.Tab.Campaign), OpenLog(FairyAdventurersLog.Tab.Campaign));
            Add(journal, "bounties", "Bounties", "journal", () => LogIs(FairyAdventurersLog.Tab.Bounties), OpenLog(FairyAdventurersLog.Tab.Bounties));
            Add(journal, "titles", "Titles", "journal", () => LogIs(FairyAdventurersLog.Tab.Titles), OpenLog(FairyAdventurersLog.Tab.Titles));
            // 1.7.7: Dice is the Journal's own tab now, after Titles.
            Add(journal, "dice", "Dice", "journal", () => LogIs(FairyAdventurersLog.Tab.Dice), OpenLog(FairyAdventurersLog.Tab.Dice));
            // Bestiary and map are Journal pages but have their own leaves, so picking them closes
            // the log through CloseExcept.
            Add(journal, "bestiary", "Bestiary", "bestiary", () => Safe(() => FefBestiaryWindow.IsOpen), () => FefBestiaryWindow.Open());
            Add(journal, "map", "World map", "map", () => Safe(() => FefWorldMap.Visible), () => FefWorldMap.Open(FefWorldMap.Mode.View), key: "RealmWorldMap");
            Groups.Add(journal);

            var party = new Group { Id = "party", Name = "Party" };
            // The section's Go delegate is read once, when the groups are built.
            Add(party, "party", "Party window", "party", () => Safe(sectionOf("party").Open), sectionOf("party").Go, key: "TogglePartyWindow", keyMod: "Shift");
            Add(party, "companions", "Companions", "companions", () => Safe(sectionOf("companions").Open), sectionOf("companions").Go, key: "CompanionMenu");
            Groups.Add(party);

            var system = new Group { Id = "system", Name = "System" };
            Add(system, "settings", "Settings", "settings", () => SettingsIs(false), () => FefSettingsWindow.Open());
            // 1.7.7: the hotkeys page is on the ribbon too.
            Add(system, "hotkeys", "Hotkeys", "settings", () => SettingsIs(true), () => { FefSettingsWindow.Open(); FefSettingsWindow.Current = FefSettingsCatalog.Page.Hotkeys; });
            // Admin pages are filtered by ShownPages; the section lists also hide DM Tools by its
            // own Shown check.
            Add(system, "dm", "DM Tools", "dm", () => Safe(sectionOf("dm").Open), sectionOf("dm").Go, key: "DmWindow", admin: true);
            Add(system, "talk", "DM talk", "talk", () => Safe(sectionOf("talk").Open), sectionOf("talk").Go, key: "DmTalk", admin: true);
            Groups.Add(system);
        }

        /// <summary>1.7.14: whether the local player is an admin - admin-only pages are shown to them.</summary>
        public static bool IsDm() { try { return FefAdmin.IsAdmin(); } catch { return false; } }

        /// <summary>
        /// Non-admin pages always pass; admin-only pages pass only when admin is true.
        /// </summary>
        public static bool PageShown(Page p, bool admin)
        {
            return !p.AdminOnly || admin;
        }

        public static List<Page> ShownPages(Group g)
        {
            bool admin = IsDm();
            var outList = new List<Page>();
            foreach (var p in g.Pages)
            {
                // A page fails only when it is hidden from this player and not currently showing,
                // so an admin page that is already up keeps its button.
                if (!(PageShown(p, admin) || Safe(p.Is))) continue;

                outList.Add(p);
            }

            return outList;
        }

        /// <summary>
        /// Pages are searched group by group in build order, and the first id match wins.
        /// </summary>
        public static Page FindPage(string id)
        {
            BuildGroups();
            foreach (var g in Groups) foreach (var p in g.Pages) if (p.Id == id) return p;
            return null;
        }

        /// <summary>
        /// Returns null if the page names a group that was never added.
        /// </summary>
        public static Group GroupOf(Page p)
        {
            BuildGroups();
            return Groups.Find(g => g.Id == p.Group);
        }

        /// <summary>The page whose window is up right now, if any.</summary>
        public static Page ActivePage
        {
            get
            {
                BuildGroups();
                var leaf = Active;
                // Nothing open means no page. The first pass below prefers a page whose own Is
                // reports true.
                if (leaf == null) return null;

                // Two pages can share a leaf (Gear and Bag of Holding are both "inventory") - rank by the page itself first.
                foreach (var g in Groups)
                    foreach (var p in g.Pages)
                        if (p.Leaf == leaf && Safe(p.Is)) return p;

                // Fallback when no page claims the leaf, for example the character leaf on a sheet
                // tab that no page tests: the first page built with that leaf.
                foreach (var g in Groups)
                    foreach (var p in g.Pages)
                        if (p.Leaf == leaf) return p;

                return null;
            }
        }

        /// <summary>
        /// Returns the first page built with that leaf, for example "sheet" for "character" and
        /// "gear" for "inventory".
        /// </summary>
        public static Page DefaultPageForLeaf(string leaf)
        {
            BuildGroups();
            foreach (var g in Groups) foreach (var p in g.Pages) if (p.Leaf == leaf) return p;
            return null;
        }

        /// <summary>
        /// Returns false for an unknown page, a leaf with no section, or a page that is already
        /// showing.
        /// </summary>
        public static bool GoPage(string id)
        {
            var page = FindPage(id);
            if (page == null) return false;
            var s = Sections.Find(x => x.Id == page.Leaf);
            if (s == null) return false;

            // 1.7.36: already the page on screen - say so rather than close and reopen the same window.
            if (Safe(page.Is)) return false;

            // Pages on the same leaf, such as the Journal tabs, switch inside the window without
            // closing anything.
            if (Active != page.Leaf) CloseExcept(s);
            try { page.Go(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF ribbon] page " + id + ": " + e.Message); }

            // m_lastActive stores the leaf, the section id, and not the page id.
            if (s_inst != null) s_inst.m_lastActive = page.Leaf;
            return true;
        }

        public static void GoGroup(string id)
        {
            BuildGroups();
            var g = Groups.Find(x => x.Id == id);
            if (g == null) return;
            var shown = ShownPages(g);
            // Uses the first page this player may see, so an admin-only page is never the default
            // for a non-admin.
            if (shown.Count > 0) GoPage(shown[0].Id);   // first page by default
        }

        /// <summary>
        /// The bar height in ribbon units; FefImgui.Scale converts it to screen pixels.
        /// </summary>
        public static float BarH { get { return 64f; } }

        // Whether the top bar is drawn this frame
        private bool m_visible;
        // The section last on screen
        private string m_lastActive;
        // When the inventory came up, so it settles before it is moved
        private float m_invSince = -1f;
        // How far up the inventory has been pushed to clear the bar - kept across frames
        private float m_shift;
        // The sections open last frame, and those that came up this frame
        private readonly HashSet<string> m_wasOpen = new HashSet<string>();
        private readonly List<string> m_rose = new List<string>();

        // 1.7.27: the info panel goes under the minimap (or the ribbon) - never over the window.
        private RectTransform m_info;
        /// <summary>
        /// True while the info panel has been moved away from its own position; m_infoPos0 and
        /// m_infoScale0 then hold the values to restore.
        /// </summary>
        private bool m_infoPlaced;
        // The position it was given, and the position the ribbon set, last time.
        private Vector2 m_infoPos0;
        /// <summary>
        /// m_infoSetPos is the world position set last time. If the panel has moved since,
        /// something else moved it and it is placed again.
        /// </summary>
        private Vector3 m_infoScale0;
        private Vector3 m_infoSetPos;
        // What the last placement saw. If none of it has moved, the placement is skipped.
        private Vector4 m_infoKey;
        /// <summary>
        /// The window and minimap rectangles seen at the last placement, compared with Near.
        /// </summary>
        private Rect m_infoKeyWin, m_infoKeyMap;
        /// <summary>
        /// These three rectangles are in GUI pixels with y measured from the top, published for
        /// readers outside this class.
        /// </summary>
        public static Rect InfoPx;
        public static Rect InfoWindowPx;
        public static Rect InfoMapPx;
        public static bool InfoPlaced;
        /// <summary>
        /// s_infoWarn and s_infoLogAt throttle warnings to one per 10 seconds and info logs to one
        /// per 2 seconds.
        /// </summary>
        private static float s_infoWarn;
        private static float s_infoLogAt;

        public static void Init(ConfigFile cfg)
        {
            // Both entries are read live through Enabled.Value and CompactHud.Value, so a change
            // takes effect on the next frame.
            Enabled = cfg.Bind("1 Interface", "Ribbon", true,
                "1.7.2: a navigation ribbon across the top of the screen while any window is open (Character, Inventory, Crafting, Spells, Feats, Journal, DM, Bestiary, Party, Companions, World Map, DM Tools, Settings), one section at a time, all in the same place.");
            CompactHud = cfg.Bind("1 Interface", "CompactHud", true,
                "1.7.2: health, stamina and Eitr as three framed bars lined up with the game's food slots (beside the action bar if those can't be found) in place of the game's own bars.");
        }
        private static void Ensure()
        {
            // Idempotent: a respawn finds s_inst already set and creates nothing.
            if (s_inst != null) return;
            var go = new GameObject("FEF_Ribbon");
            // The object survives scene loads, so one ribbon serves every world visit.
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefRibbon>();
            // The compact HUD rides on the same object and lives as long as the ribbon.
            go.AddComponent<FefCompactHud>();
        }

        private static void BuildSections()
        {
            // Built once, on first use. Inventory must stay at index 1 because Active reads
            // Sections[1].
            if (Sections.Count > 0) return;
            var S = Sections;
            // Sheet tabs 1 and 2 are the feats and spells sections, so the character section
            // covers every other tab.
            S.Add(new Section { Id = "character", Name = "Character", Key = "CharacterSheet", InvGroup = true, Open = () => FairyCharacterSheetPanel.IsOpen && SheetTab() != 1 && SheetTab() != 2, Go = () => FairyCharacterSheetPanel.OpenTab(0) });
            // Inventory and crafting exclude each other through CurrentTab, and both are false
            // while the character sheet covers the screen.
            S.Add(new Section { Id = "inventory", Name = "Inventory", Key = "=Tab", InvGroup = true, Open = () => InvShown() && !FairyCharacterSheetPanel.IsOpen && FefInventoryUi.CurrentTab != "crafting", Go = () => { FairyCharacterSheetPanel.Close(); FefInventoryUi.GoTab("inventory"); ShowInv(); } });
            // 1.7.5: the third "inventory area" window, the crafting bench - its own ribbon page.
            S.Add(new Section { Id = "crafting", Name = "Crafting", InvGroup = true, Open = () => InvShown() && !FairyCharacterSheetPanel.IsOpen && FefInventoryUi.CurrentTab == "crafting", Shown = () => FefInventoryUi.Built,
                Go = () => { FairyCharacterSheetPanel.Close(); FefInventoryUi.GoTab("crafting"); ShowInv(); } });
            // Spells and feats are InvGroup, so opening them keeps the inventory screen up
            // underneath.
            S.Add(new Section { Id = "spells", Name = "Spells", InvGroup = true, Open = () => FairyCharacterSheetPanel.IsOpen && SheetTab() == 2, Go = () => FairyCharacterSheetPanel.OpenTab(2) });
            S.Add(new Section { Id = "feats", Name = "Feats", InvGroup = true, Open = () => FairyCharacterSheetPanel.IsOpen && SheetTab() == 1, Go = () => FairyCharacterSheetPanel.OpenTab(1) });
            S.Add(new Section { Id = "journal", Name = "Journal", Key = "AdventurersLog", Open = () => FairyAdventurersLog.LogOpen, Go = () => FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Journal) });
            S.Add(new Section { Id = "talk", Name = "DM", Key = "DmTalk", Open = () => FefDmTalkWindow.Visible, Go = () => FefDmTalkWindow.Open() });
            S.Add(new Section { Id = "bestiary", Name = "Bestiary", Open = () => FefBestiaryWindow.IsOpen, Go = () => FefBestiaryWindow.Open() });
            S.Add(new Section { Id = "party", Name = "Party", Key = "TogglePartyWindow", KeyMod = "Shift", Open = () => FefPartyWindowSettings.IsOpen, Go = () => {
                // 1.7.7: the inventory browser hosts the Party page once it is built; before that the standalone window opens.
                if (FefInventoryUi.Built) FefInventoryUi.GoTab("party"); else FefPartyWindowSettings.Open(); } });
            // The companions section counts either its inventory tab or the hireling window as
            // open.
            S.Add(new Section { Id = "companions", Name = "Companions", Key = "CompanionMenu", Open = () => FefInventoryUi.CompanionsOpen || FefHirelingWindow.Visible,
                Shown = () => FefInventoryUi.Built, Go = () => FefInventoryUi.GoTab("companions") });
            S.Add(new Section { Id = "map", Name = "World Map", Key = "RealmWorldMap", Open = () => FefWorldMap.Visible, Go = () => FefWorldMap.Open(FefWorldMap.Mode.View) });
            // 1.7.14: DM Tools is an INVENTORY tab, hidden from players outright.
            S.Add(new Section { Id = "dm", Name = "DM Tools", Key = "DmWindow", Open = () => FefDmWindow.IsOpen, Shown = () => { try { return FefAdmin.IsAdmin(); } catch { return false; } }, Go = () => {
                // Once the inventory browser is built, DM Tools opens as its tab; before that the
                // standalone window opens.
                if (FefInventoryUi.Built) FefInventoryUi.GoTab("dm"); else FefDmWindow.OpenWindow(); } });
            S.Add(new Section { Id = "settings", Name = "Settings", Open = () => FefSettingsWindow.Visible, Go = () => FefSettingsWindow.Open() });
        }
        /// <summary>
        /// A throw reads as tab 0, the Sheet tab.
        /// </summary>
        private static int SheetTab() { try { return FairyCharacterSheetPanel.ActiveTab; } catch { return 0; } }

        public static bool InvUp()
        {
            try
            {
                // 1.7.62: the animator is the turn state - the screen flag can read the
                // previous frame's value right after Show or Hide.
                var g = InventoryGui.instance;
                // The animator's "visible" bool is read first; IsVisible is used only when there
                // is no animator.
                if (g != null && g.m_animator != null) return g.m_animator.GetBool("visible");
                return InventoryGui.IsVisible();
            }
            catch { return false; }
        }

        private static bool InvShown()
        {
            return InvUp();
        }

        /// <summary>
        /// Shows the screen only when it is down and hides it only when it is up, so repeated calls
        /// do not retrigger the game's transition.
        /// </summary>
        private static void ShowInv() { try { if (!InvUp()) InventoryGui.instance?.Show((Container)null, 1); } catch { } }
        private static void HideInv() { try { if (InvUp()) InventoryGui.instance?.Hide(); } catch { } }

        public static string Active
        {
            get
            {
                BuildSections();
                // Sections order gives the priority: any open window other than the inventory
                // beats the inventory, because that screen stays up under the sheet windows.
                foreach (var s in Sections) if (s.Id != "inventory" && Safe(s.Open)) return s.Id;
                return Safe(Sections[1].Open) ? "inventory" : null;
            }
        }

        public static bool CharacterBadge
        {
            get
            {
                // Polls at most twice a second by unscaled time, so a paused game still refreshes
                // the badge.
                if (Time.unscaledTime >= s_badgeAt)
                {
                    s_badgeAt = Time.unscaledTime + 0.5f;
                    try { s_badge = FefLevelUp.Pending(Player.m_localPlayer); }
                    catch { s_badge = false; }
                }
                return s_badge;
            }
        }

        /// <summary>
        /// Zeroing the due time makes the next CharacterBadge read poll immediately.
        /// </summary>
        public static void RefreshBadge() { s_badgeAt = 0f; }

        public static bool On { get { return Enabled == null || Enabled.Value; } }
        /// <summary>
        /// False before the component exists, and while no section is open.
        /// </summary>
        public static bool Visible { get { return s_inst != null && s_inst.m_visible; } }

        // ---------- keeping the inventory and its info panel clear of the bar ----------

        private void KeepInventoryClear()
        {
            // Needs the game's inventory root and player panel; without them nothing is moved this
            // frame.
            var g = InventoryGui.instance;
            if (g == null || g.m_inventoryRoot == null || g.m_player == null) return;
            var root = g.m_inventoryRoot as RectTransform;
            if (root == null) return;
            // Pixel gaps are divided by the root's world scale to turn them into anchored units; a
            // zero scale counts as 1.
            float scale = root.lossyScale.y > 0f ? root.lossyScale.y : 1f;

            if (!On)
            {
                if (m_shift != 0f)
                {
                    root.anchoredPosition += new Vector2(0f, m_shift);
                    m_shift = 0f;
                }
                return;
            }

            // When the inventory closes the timer is reset, so each opening waits again before
            // anything is moved.
            if (!InventoryGui.IsVisible()) { m_invSince = -1f; return; }
            if (m_invSince < 0f) m_invSince = Time.unscaledTime;
            // Waits 0.6 s after the inventory shows so its opening animation settles before it is
            // measured.
            if (Time.unscaledTime - m_invSince < 0.6f) return;

            // Corner 1 is the player panel's top-left; room is the gap between its top and the
            // screen top, less a 16-pixel margin.
            g.m_player.GetWorldCorners(s_c);
            float room = Screen.height - s_c[1].y - 16f * scale;
            float need = BarH * FefImgui.Scale + 6f;
            // The new offset is the old one plus the shortfall, clamped to 0..90 units. Example at
            // scale 1: top at y=1040 on a 1080 screen gives room 24 and need 70, so the offset
            // becomes 46. The next frame the top sits at 994, room is 70, and the offset holds at
            // 46.
            float shift = Mathf.Clamp(m_shift + (need - room) / scale, 0f, 90f);
            // Changes of half a unit or less are ignored, so the panel does not jitter.
            if (Mathf.Abs(shift - m_shift) > 0.5f)
            {
                // Only the difference from the applied offset is moved, because m_shift is already
                // in anchoredPosition.
                root.anchoredPosition -= new Vector2(0f, shift - m_shift);
                m_shift = shift;
            }
        }

        private static Rect WorldRect(RectTransform rt)
        {
            // Corners 0 and 2 are bottom-left and top-right in world space, with y growing upward.
            rt.GetWorldCorners(s_ic);
            return Rect.MinMaxRect(s_ic[0].x, s_ic[0].y, s_ic[2].x, s_ic[2].y);
        }

        private static Rect Union(Rect a, Rect b)
        {
            // An empty accumulator (zero width and height) is replaced by b instead of stretching
            // to the origin.
            if (a.width > 0f || a.height > 0f)
                return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
            return b;
        }

        // World (bottom-up) to GUI (top-down) pixels.
        private static Rect Gui(Rect world)
        {
            // Flips y: the world bottom edge becomes the GUI bottom at Screen.height - yMin.
            return Rect.MinMaxRect(world.xMin, Screen.height - world.yMax, world.xMax, Screen.height - world.yMin);
        }

        // The visible part of the info panel - its drawn graphics, not its whole rectangle.
        private static Rect InfoBounds(RectTransform info)
        {
            // Only enabled graphics that are not nearly transparent and are at least 1x1 are
            // counted, so empty padding in the panel's rectangle is ignored.
            var r = default(Rect);
            foreach (var gr in info.GetComponentsInChildren<Graphic>(false))
            {
                if (gr == null || !gr.enabled || gr.color.a < 0.02f) continue;
                var w = WorldRect(gr.rectTransform);
                if (w.width < 1f || w.height < 1f) continue;
                r = Union(r, w);
            }
            // If nothing drawable was found, the panel's full rectangle is used.
            return r.width > 1f ? r : WorldRect(info);
        }

        private static Rect InventoryWindowWorld(InventoryGui g)
        {
            // The mod's own inventory window rectangle is trusted only if it was written within
            // the last 3 frames and is wider than 10 pixels.
            if (FefInventoryUi.Built && Time.frameCount - FefInventoryUi.WindowFrame < 3 && FefInventoryUi.WindowWorld.width > 10f)
                return FefInventoryUi.WindowWorld;

            var r = default(Rect);
            // Otherwise the result is the union of whichever of the game's player, container and
            // crafting panels are active; it stays empty if none are.
            foreach (var rt in new RectTransform[] { g.m_player, g.m_container, g.m_crafting })
                if (rt != null && rt.gameObject.activeInHierarchy) r = Union(r, WorldRect(rt));
            return r;
        }

        private void PlaceInfo(bool on)
        {
            try
            {
                var g = InventoryGui.instance;
                var info = g != null ? g.m_info : null;
                // If the game swaps its info panel, the old one is restored before the new one is
                // tracked.
                if (info != m_info)
                {
                    RestoreInfo();
                    m_info = info;
                }
                if (info == null) return;

                bool playerUp = g.m_player != null && g.m_player.gameObject.activeInHierarchy;
                // With the ribbon off, or the inventory down and the player panel inactive, the
                // panel is restored and left alone.
                if (!on || !(InvUp() || playerUp) || g.m_player == null)
                {
                    if (!playerUp || !on) RestoreInfo();
                    return;
                }

                // The panel must fit right of the inventory window and left of the small minimap;
                // the minimap counts only while the large map is not showing.
                var win = InventoryWindowWorld(g);
                var map = default(Rect);
                var mm = Minimap.instance;
                if (mm != null && mm.m_smallRoot != null && mm.m_smallRoot.activeInHierarchy && mm.m_mode != Minimap.MapMode.Large)
                    map = WorldRect(mm.m_smallRoot.transform as RectTransform);

                // Screen size and UI scale form the cache key. With the key, the panel's position,
                // the window and the minimap all unchanged, placement is skipped.
                var key = new Vector4(Screen.width, Screen.height, FefImgui.Scale, 0f);
                if (m_infoPlaced && key == m_infoKey && (info.position - m_infoSetPos).sqrMagnitude < 0.25f
                    && Near(win, m_infoKeyWin) && Near(map, m_infoKeyMap)) return;

                // The panel's own position and scale are captured once per placement run, before
                // the first change.
                if (!m_infoPlaced)
                {
                    m_infoPos0 = info.anchoredPosition;
                    m_infoScale0 = info.localScale;
                }
                // The panel is reset to its own layout before measuring, so each placement starts
                // from the same plate size.
                info.localScale = m_infoScale0;
                info.anchoredPosition = m_infoPos0;
                var plate = InfoBounds(info);

                float ui = FefImgui.Scale;
                float pad = 10f * ui;
                // World y grows upward: the target top edge sits BarH*ui + pad below the screen
                // top.
                float top = Screen.height - (BarH * ui + pad);
                float left = (win.width > 10f ? win.xMax : 0f) + pad;
                // The right limit is the minimap's left edge only when it lies right of the left
                // limit; otherwise the screen edge.
                float right = (map.width > 1f && map.xMin > left ? map.xMin : Screen.width) - pad;
                float room = Mathf.Max(10f, right - left);
                // Example: a 1920 screen, window right edge 900, minimap left 1650, pad 10 gives
                // left 910 and room 730; a 600-pixel plate fits at 1.0, a 1400-pixel plate only at
                // 0.52.
                float fit = plate.width > 1f ? Mathf.Min(1f, room / plate.width) : 1f;
                string where = "under the ribbon";

                // Squeezed between the window and the minimap - try the wider row under the minimap.
                if (fit < 0.6f && map.width > 1f && plate.width > 1f)
                {
                    // For the 0.52 case, the row under the minimap gives 1920 - 10 - 910 = 1000, a
                    // fit of 0.71, so that row is chosen and top moves to the minimap's bottom
                    // minus pad.
                    float wide = Mathf.Max(10f, Screen.width - pad - left);
                    float fitWide = Mathf.Min(1f, wide / plate.width);
                    if (fitWide > fit)
                    {
                        fit = fitWide;
                        room = wide;
                        top = map.yMin - pad;
                        where = "under the minimap";
                    }
                }

                // Never shrinks below 30 % of its own scale, even if it then overflows the room.
                fit = Mathf.Max(0.3f, fit);
                info.localScale = new Vector3(m_infoScale0.x * fit, m_infoScale0.y * fit, m_infoScale0.z);
                // localScale shrinks the panel about its pivot, so each plate edge is scaled
                // toward the pivot to predict where it lands.
                var pivot = info.position;
                var scaled = Rect.MinMaxRect(pivot.x + (plate.xMin - pivot.x) * fit, pivot.y + (plate.yMin - pivot.y) * fit,
                    pivot.x + (plate.xMax - pivot.x) * fit, pivot.y + (plate.yMax - pivot.y) * fit);
                // Centres the scaled plate within the room, or aligns it to the left limit when it
                // is wider.
                float x = left + Mathf.Max(0f, (room - scaled.width) * 0.5f);
                // Moves the pivot so the scaled plate's top-left corner lands at (x, top).
                info.position = pivot + new Vector3(x - scaled.xMin, top - scaled.yMax, 0f);

                m_infoSetPos = info.position;
                m_infoPlaced = true;
                InfoPlaced = true;
                InfoScale = fit;
                m_infoKey = key;
                m_infoKeyWin = win;
                m_infoKeyMap = map;
                // Re-measured after the move so InfoPx reports where the panel is actually drawn.
                InfoPx = Gui(InfoBounds(info));
                InfoWindowPx = win.width > 1f ? Gui(win) : default(Rect);
                InfoMapPx = map.width > 1f ? Gui(map) : default(Rect);

                // At most one placement log every 2 seconds.
                if (Time.unscaledTime <= s_infoLogAt) return;
                s_infoLogAt = Time.unscaledTime + 2f;
                Jotunn.Logger.LogInfo("[FEF ribbon] Info panel " + where + " at " + InfoPx + " x" + fit.ToString("0.00")
                    + " (plate " + plate.width.ToString("0") + "x" + plate.height.ToString("0") + " px, window " + InfoWindowPx
                    + ", minimap " + InfoMapPx + ", screen " + Screen.width + "x" + Screen.height + ")");
            }
            catch (Exception e)
            {
                // A failing placement warns at most once per 10 seconds instead of every frame.
                if (Time.unscaledTime > s_infoWarn)
                {
                    s_infoWarn = Time.unscaledTime + 10f;
                    Jotunn.Logger.LogWarning("[FEF ribbon] info panel: " + e.Message);
                }
            }
        }

        private static bool Near(Rect a, Rect b)
        {
            // Each edge must differ by less than one pixel.
            return Mathf.Abs(a.xMin - b.xMin) < 1f && Mathf.Abs(a.yMin - b.yMin) < 1f
                && Mathf.Abs(a.xMax - b.xMax) < 1f && Mathf.Abs(a.yMax - b.yMax) < 1f;
        }

        private void RestoreInfo()
        {
            // Does nothing unless the panel was moved; the flags are cleared before restoring so a
            // missing panel still resets the state.
            if (!m_infoPlaced) return;
            m_infoPlaced = false;
            InfoPlaced = false;
            InfoScale = 1f;
            if (m_info == null) return;
            m_info.localScale = m_infoScale0;
            m_info.anchoredPosition = m_infoPos0;
        }

        // ---------- CODEX window placement (1.7.23) ----------
        // The codex reads these and drops a band under the ribbon and above the hotbar.
        private static readonly Vector3[] s_c = new Vector3[4];
        /// <summary>
        /// Scale given to the info panel at the last placement, or 1 while it sits unmoved.
        /// </summary>
        public static float InfoScale = 1f;
        /// <summary>
        /// Reused corner buffers for GetWorldCorners: s_c for the inventory panel, s_ic for
        /// rectangle helpers.
        /// </summary>
        private static readonly Vector3[] s_ic = new Vector3[4];
        /// <summary>
        /// Hotkey chip text by action name, emptied every 5 seconds so rebinding shows up.
        /// </summary>
        private static readonly Dictionary<string, string> s_keyText = new Dictionary<string, string>();
        private static float s_keyAt = -10f;

        public static bool CodexRect(float scale, out Rect r)
        {
            r = default(Rect);
            // No band while the bar is hidden, or for a non-positive scale; r is then an empty
            // rectangle.
            if (!Visible || scale <= 0f) return false;
            var px = CodexPixels();
            // Converts CodexPixels into the caller's GUI units by dividing by its scale.
            r = new Rect(px.x / scale, px.y / scale, px.width / scale, px.height / scale);
            return true;
        }

        public static Rect CodexPixels()
        {
            // Works in ribbon units (screen pixels divided by ui) and converts back to pixels at
            // the end.
            float ui = FefImgui.Scale;
            float w = Screen.width / ui;
            float h = Screen.height / ui;
            // The band starts 12 units below the bar.
            float top = BarH + 12f;
            float bottom = 44f;
            // The bottom margin is 44 units with the HUD hidden and 150 otherwise, then refined
            // from the hotbar and compact HUD rectangles.
            if (!FefImgui.HudHidden) bottom = 150f;

            var bar = FefHotbarHud.BarRect;
            // The hotbar margin is its distance from the screen bottom plus 14 units, kept between
            // 90 units and 30 % of the screen height.
            if (!FefImgui.HudHidden && bar.height > 4f && bar.y < Screen.height)
                bottom = Mathf.Clamp((Screen.height - bar.y) / ui + 14f, 90f, h * 0.3f);

            var hud = FefCompactHud.LastRect;
            // The compact HUD counts only if drawn within the last 3 frames, and it can only raise
            // the margin.
            if (!FefImgui.HudHidden && Time.frameCount - FefCompactHud.LastFrame < 3 && hud.height > 4f && hud.yMin > 0f && hud.yMin < Screen.height)
                bottom = Mathf.Max(bottom, Mathf.Min((Screen.height - hud.yMin) / ui + 10f, h * 0.3f));

            // Example: 1920x1080 at ui 1 with the HUD shown and no bars found gives width 1480,
            // height 1080-76-150 = 854, at x 220, y 76.
            float width = Mathf.Min(1480f, w - 80f);
            float height = Mathf.Max(360f, h - top - bottom);
            // Height never drops below 360 units, even if the band then overlaps the HUD.
            return new Rect((w - width) * 0.5f * ui, top * ui, width * ui, height * ui);
        }

        // ---------- hotkey chips ----------

        private static string KeyText(string key)
        {
            // A null or empty key gives no chip.
            if (string.IsNullOrEmpty(key)) return "";
            // A '=' prefix means literal text, so "=Tab" shows "Tab" with no config lookup.
            if (key[0] == '=') return key.Substring(1);

            // The whole cache is dropped every 5 seconds and refilled on demand.
            if (Time.unscaledTime - s_keyAt > 5f)
            {
                s_keyText.Clear();
                s_keyAt = Time.unscaledTime;
            }
            string text;
            if (s_keyText.TryGetValue(key, out text)) return text;

            text = "";
            try
            {
                var cfg = FairyRacePlugin.Instance != null ? FairyRacePlugin.Instance.Config : null;
                ConfigEntry<KeyboardShortcut> entry;
                // Looks up a KeyboardShortcut entry named by the action in the "1 Hotkeys"
                // section; an unbound main key leaves the chip empty.
                if (cfg != null && cfg.TryGetEntry(new ConfigDefinition("1 Hotkeys", key), out entry) && entry != null
                    && entry.Value.MainKey != KeyCode.None)
                    text = Pretty(entry.Value);
            }
            catch { }
            // Empty results are cached too, so a missing entry is not searched for on every draw.
            s_keyText[key] = text;
            return text;
        }

        private static string ChipText(Section s)
        {
            var text = KeyText(s.Key);
            // The modifier is added only in front of real key text; for example, party with P
            // bound shows "Shift+P".
            if (text.Length <= 0 || string.IsNullOrEmpty(s.KeyMod)) return text;
            return s.KeyMod + "+" + text;
        }

        private static string PageKey(Page p)
        {
            // Same rule as ChipText, but for a page's own key and modifier.
            var text = KeyText(p.Key);
            if (text.Length <= 0 || string.IsNullOrEmpty(p.KeyMod)) return text;
            return p.KeyMod + "+" + text;
        }

        public static string Pretty(KeyboardShortcut k)
        {
            string Name(KeyCode code)
            {
                var s = code.ToString();
                // KeyCode names are shortened: Alpha1 becomes "1", Keypad5 becomes "Num5",
                // LeftShift becomes "Shift" and LeftControl becomes "Ctrl".
                if (s.StartsWith("Alpha")) return s.Substring(5);
                if (s.StartsWith("Keypad")) return "Num" + s.Substring(6);
                if (s.StartsWith("Left") || s.StartsWith("Right")) s = s.Replace("Left", "").Replace("Right", "");
                if (s == "Control") return "Ctrl";
                return s;
            }

            // Modifiers come before the main key, joined with '+', for example "Shift+Z".
            var parts = new List<string>();
            foreach (var m in k.Modifiers) parts.Add(Name(m));
            parts.Add(Name(k.MainKey));
            return string.Join("+", parts.ToArray());
        }

        // ---------- drawing ----------

        private static void Styles()
        {
            // Built once, on the first draw; s_item doubles as the built flag.
            if (s_item != null) return;
            FefImgui.Ensure();
            // Every ribbon style derives from the FefImgui styles, so FefImgui.Ensure must run
            // first.
            s_item = new GUIStyle(FefImgui.Button) { fontSize = 18, padding = new RectOffset(8, 8, 2, 2), margin = new RectOffset(0, 0, 0, 0), wordWrap = false };
            s_itemOn = new GUIStyle(s_item);
            s_itemOn.normal = s_item.onNormal;
            s_itemOn.hover = s_item.onHover;
            s_itemOn.normal.textColor = FefImgui.Orange;
            s_itemOn.hover.textColor = FefImgui.Orange;
            s_key = new GUIStyle(FefImgui.Small) { fontSize = 13, alignment = TextAnchor.MiddleRight, wordWrap = false, margin = new RectOffset(0, 0, 0, 0) };
            s_key.normal.textColor = new Color(0.86f, 0.78f, 0.62f);
            s_lbl = new GUIStyle(FefImgui.Body) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false, margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            s_lbl.font = FefImgui.Button.font;
            s_lbl.normal.textColor = FefImgui.Beige;
            s_lblOn = new GUIStyle(s_lbl);
            s_lblOn.normal.textColor = FefImgui.Orange;
            s_strip = new GUIStyle(FefImgui.Panel) { padding = new RectOffset(0, 0, 0, 0) };
            // A 1x1 gold texture, stretched for the underline, the active-tab mark and the badge.
            s_gold = new Texture2D(1, 1);
            s_gold.SetPixel(0, 0, new Color(0.91f, 0.69f, 0.29f));
            s_gold.Apply();
        }

        private static void GroupStyles()
        {
            // Derived from s_item, s_itemOn, s_lbl and s_key, so Styles must have run before this.
            if (s_gTab != null) return;
            s_gTab = new GUIStyle(s_item) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            s_gTabOn = new GUIStyle(s_itemOn) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            s_pg = new GUIStyle(s_item) { fontSize = 16, padding = new RectOffset(6, 6, 0, 0) };
            s_pgOn = new GUIStyle(s_itemOn) { fontSize = 16, padding = new RectOffset(6, 6, 0, 0) };
            s_gLbl = new GUIStyle(s_lbl) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            s_gLblOn = new GUIStyle(s_gLbl);
            s_gLblOn.normal.textColor = FefImgui.Orange;
            s_lblSmall = new GUIStyle(s_lbl) { fontSize = 16 };
            s_lblOnSmall = new GUIStyle(s_lblSmall);
            s_lblOnSmall.normal.textColor = FefImgui.Orange;
            s_pgKey = new GUIStyle(s_key) { fontSize = 12, alignment = TextAnchor.MiddleRight, clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) };
            s_pgKey.normal.textColor = new Color(0.7f, 0.64f, 0.52f, 0.9f);
        }

        private void OnGUI()
        {
            // m_visible is set in LateUpdate; nothing is drawn while no section is open.
            if (!m_visible) return;
            Styles();
            // The matrix is handed back to FefImgui.End outside the try, so a drawing exception
            // still restores GUI state.
            var matrix = FefImgui.Begin();
            try
            {
                float w = FefImgui.W;
                // A negative depth draws the ribbon in front of OnGUI windows with higher depth.
                GUI.depth = -50;
                BuildGroups();
                GUI.Box(new Rect(0f, 0f, w, BarH), GUIContent.none, s_strip);
                GUI.DrawTexture(new Rect(0f, BarH - 2f, w, 2f), s_gold);
                var active = Active;
                // Highlighted and HighlightedFrame change only on Repaint, so layout and input
                // events do not overwrite them.
                if (Event.current.type == EventType.Repaint)
                {
                    Highlighted = active;
                    HighlightedFrame = Time.frameCount;
                }
                DrawGroups(w, ActivePage);
                // X closes every window, including the inventory screen.
                if (GUI.Button(new Rect(w - 40f, 3f, 34f, SubRowH), "X", s_item)) CloseExcept(null);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF ribbon] draw: " + e.Message); }
            FefImgui.End(matrix);
        }

        // The group tabs along the top, and the active group's pages under them.
        private void DrawGroups(float W, Page act)
        {
            GroupStyles();
            // The Drawn* lists are rebuilt only on Repaint, so between repaints they hold the last
            // painted layout.
            bool repaint = Event.current.type == EventType.Repaint;
            if (repaint)
            {
                DrawnGroupRects.Clear();
                DrawnPageRects.Clear();
                DrawnGroupIds.Clear();
                DrawnPageIds.Clear();
            }

            var groups = new List<Group>();
            // A group with no page this player may see gets no tab.
            foreach (var grp in Groups) if (ShownPages(grp).Count > 0) groups.Add(grp);

            float avail = W - 70f;
            // Tabs share the width minus 70 units for the X button, capped at 170 each. Example: W
            // 1920 with 5 groups gives 170 each, a total of 866, and a first x of 498.
            float tabW = Mathf.Min(170f, (avail - 4f * (groups.Count - 1)) / Mathf.Max(1, groups.Count));
            float total = tabW * groups.Count + 4f * (groups.Count - 1);
            float gx = (W - 70f - total) * 0.5f + 6f;
            string actGroup = act != null ? act.Group : null;

            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                bool on = g.Id == actGroup;
                var r = new Rect(gx, 3f, tabW, SubRowH);
                string label = FefLoc.L(g.Name);
                // The button is drawn without text and the label over it; a click on the active
                // group does nothing.
                if (GUI.Button(r, GUIContent.none, on ? s_gTabOn : s_gTab) && !on) GoGroup(g.Id);
                GUI.Label(r, label, on ? s_gLblOn : s_gLbl);
                if (on) GUI.DrawTexture(new Rect(r.x + 6f, 31f, r.width - 12f, 3f), s_gold);

                // a level-up waiting: a pulsing mark on the Character tab
                if (g.Id == "character" && CharacterBadge)
                {
                    var old = GUI.color;
                    // The badge alpha swings between 0.55 and 1.0, driven by unscaled time.
                    GUI.color = new Color(1f, 0.85f, 0.35f, 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f)));
                    GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, 7f, 7f), s_gold);
                    GUI.DrawTexture(new Rect(r.x + 2f, r.yMax - 4f, r.width - 4f, 2f), s_gold);
                    GUI.color = old;
                }

                if (repaint)
                {
                    DrawnGroupRects.Add(r);
                    DrawnGroupIds.Add(g.Id);
                }
                gx += tabW + 4f;
            }

            // The page row is for the group of the page now showing; with no active page it is not
            // drawn.
            var group = actGroup != null ? Groups.Find(gr => gr.Id == actGroup) : null;
            if (group == null) return;
            var pages = ShownPages(group);
            // A group with a single visible page gets no second row.
            if (pages.Count < 2) return;

            var nameW = new float[pages.Count];
            var keyW = new float[pages.Count];
            float withKeys = 0f, bare = 0f;
            for (int i = 0; i < pages.Count; i++)
            {
                // Each name gets 14 units of padding, and each chip its text width plus 10; 4
                // units separate buttons.
                nameW[i] = s_pg.CalcSize(new GUIContent(FefLoc.L(pages[i].Name))).x + 14f;
                string key = PageKey(pages[i]);
                keyW[i] = key.Length > 0 ? s_pgKey.CalcSize(new GUIContent(key)).x + 10f : 0f;
                withKeys += nameW[i] + keyW[i] + 4f;
                bare += nameW[i] + 4f;
            }

            // hotkey chips only when they fit; shrink the row if even the bare names do not
            bool keys = withKeys <= avail;
            // Hotkey chips are dropped as a set when the row with them would overflow avail.
            float rowW = keys ? withKeys : bare;
            // If even the bare names overflow, every width and gap is scaled by k; for example,
            // bare names of 2000 in 1850 units give k = 0.925.
            float k = rowW > avail ? avail / rowW : 1f;
            float px = (W - rowW * k) * 0.5f;
            // The page row starts below the tab row and ends at 60, inside the 64-unit bar.
            const float rowY = 37f, rowH = 23f;

            for (int i = 0; i < pages.Count; i++)
            {
                var p = pages[i];
                float pw = (nameW[i] + (keys ? keyW[i] : 0f)) * k;
                var r = new Rect(px, rowY, pw, rowH);
                bool on = act != null && act.Id == p.Id;
                // A click on the page already showing does nothing; others go through GoPage.
                if (GUI.Button(r, GUIContent.none, on ? s_pgOn : s_pg) && !on) GoPage(p.Id);
                GUI.Label(new Rect(r.x + 7f * k, r.y, nameW[i] * k - 8f, r.height), FefLoc.L(p.Name), on ? s_lblOnSmall : s_lblSmall);
                if (keys && keyW[i] > 0f)
                    GUI.Label(new Rect(r.xMax - keyW[i] * k - 4f, r.y + 1f, keyW[i] * k, r.height), PageKey(p), s_pgKey);
                // The rectangles are in the same units as the drawing calls and line up with
                // DrawnPageIds by index.
                if (repaint)
                {
                    DrawnPageRects.Add(r);
                    DrawnPageIds.Add(p.Id);
                }
                px += pw + 4f * k;
            }
        }

        /// <summary>Every section the ribbon can show, with * for open and its hotkey chip - listed in chat by the internal-state tool.</summary>
        public static string Describe()
        {
            BuildSections();
            var l = new List<string>();
            // Each shown section is listed as its id, '*' when open, and its chip in brackets, for
            // example "inventory*[Tab]".
            foreach (var s in Sections)
                if (s.Shown == null || Safe(s.Shown))
                    l.Add(s.Id + (Safe(s.Open) ? "*" : "") + (ChipText(s).Length > 0 ? "[" + ChipText(s) + "]" : ""));
            return string.Join(" ", l.ToArray());
        }

        /// <summary>
        /// A null delegate or one that throws counts as false, so no single window can break the
        /// ribbon.
        /// </summary>
        private static bool Safe(Func<bool> f) { try { return f != null && f(); } catch { return false; } }

        /// <summary>
        /// One button in a group's second row; Leaf ties it to the Section that CloseExcept keeps.
        /// </summary>
        public class Page
        {
            public string Id;
            public string Name;       // top-row caption
            /// <summary>
            /// Must be a Section id, or GoPage refuses the page.
            /// </summary>
            public string Leaf;       // the section that shares (or hosts) this window
            public string Group;      // parent tab
            public string Key;        // hotkey action, for the chip
            public string KeyMod;     // a modifier printed in FRONT of the key: "Shift+Z" on the tab bar button
            public bool AdminOnly;
            public Func<bool> Is;     // is THIS page the one showing right now?
            public Action Go;
        }

        /// <summary>
        /// A top-row tab; the order of its Pages sets the row order and the default page.
        /// </summary>
        public class Group
        {
            public string Id;
            public string Name;
            public List<Page> Pages = new List<Page>();
        }

        /// <summary>
        /// Filled once by BuildGroups; the list order is the tab order.
        /// </summary>
        public static readonly List<Group> Groups = new List<Group>();

        // ---------- the public surface ----------
        public static readonly string[,] HotkeyPages = {
            { "CharacterSheet", "sheet" }, { "=Tab", "gear" }, { "AdventurersLog", "log" },
            { "TogglePartyWindow", "party" }, { "CompanionMenu", "companions" }, { "RealmWorldMap", "map" },
            { "DmWindow", "dm" }, { "DmTalk", "talk" },
        };

        /// <summary>
        /// The frame in which Highlighted was last set, so readers can tell a stale value.
        /// </summary>
        public static int HighlightedFrame = -1;
        // The group and page rectangles of this frame's build, in ribbon pixels.
        public static readonly List<Rect> DrawnGroupRects = new List<Rect>();
        /// <summary>
        /// The four Drawn lists are parallel: a rectangle and the id at the same index belong
        /// together.
        /// </summary>
        public static readonly List<Rect> DrawnPageRects = new List<Rect>();
        public static readonly List<string> DrawnGroupIds = new List<string>();
        public static readonly List<string> DrawnPageIds = new List<string>();

        // Build the ribbon when the local player spawns.
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Spawn_Patch
        {
            /// <summary>
            /// Other players also spawn; only the local player's spawn creates the ribbon.
            /// </summary>
            private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Ensure(); }
        }
    }
}
