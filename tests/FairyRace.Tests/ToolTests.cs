using System.Linq;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Group J's build tools as a player works them (job 58): the game's build menu and click on the
    /// Groundwright's Rod, the Folk Hero's planting grid on the cultivator, and Shift + Use on a ward;
    /// then group K's way in from the game's own Controls screen (job 59) and the profiler's request file (job 64).
    /// </summary>
    [Collection("game")]
    public class ToolTests
    {
        private readonly StartedGame m_game;

        public ToolTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>Puts the item in hand away and out of the pack.</summary>
        private static void PutAway(ItemDrop.ItemData item)
        {
            Player p = Start.Host.LocalPlayer;
            p.UnequipItem(item, false);
            p.GetInventory().RemoveItem(item);
            Start.Host.RunFrames(1);
        }

        /// <summary>Job 58's rod: the tool picked in the rod's build menu is the plan a click marks where the rod points.</summary>
        [Fact]
        public void TheRodsBuildMenuPicksTheToolAClickMarks()
        {
            Player p = Start.Host.LocalPlayer;
            m_game.Type("fef dev cmd equip FEF_GroundwrightRod");
            ItemDrop.ItemData rod = p.GetRightItem();
            p.SetMouseLook(new Vector2(0f, -50f));
            try
            {
                m_game.Type("!key Mouse1");
                m_game.Type("!click Raise ground");
                Assert.Contains("[center] Raise ground: 3 m around the point, up 1.0 m.", m_game.Type("!key Mouse0"));
                Assert.Equal(EarthMode.Raise, FefRodInput.Active.Mode);
                Assert.Contains("[center] Raise ground cancelled", m_game.Type("!key Mouse2"));
            }
            finally
            {
                p.SetMouseLook(new Vector2(0f, 50f));
                PutAway(rod);
            }
        }

        /// <summary>Job 58's grid: the arrow keys size the Folk Hero's grid, and one click plants every cell, a seed each.</summary>
        [Fact]
        public void TheArrowKeysSizeThePlantingGridOneClickPlants()
        {
            Player p = Start.Host.LocalPlayer;
            string background = FairyBackgrounds.Get(p);
            m_game.Type("fef background set me FolkHero");
            m_game.Type("fef dev cmd equip Cultivator");
            ItemDrop.ItemData cultivator = p.GetRightItem();
            Inventory inv = p.GetInventory();
            inv.AddItem("CarrotSeeds", 5, 1, 0, 0L, "", false, false);
            var before = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).ToList();
            Vector3 at = p.transform.position;
            m_game.Type("!goto 300 -300"); // a spot no other test builds or plants on
            try
            {
                Assert.Contains("[top-left] Planting grid 2 x 1", m_game.Type("!key RightArrow"));
                Assert.Contains("[top-left] Planting grid 3 x 1", m_game.Type("!key RightArrow"));
                string click = m_game.Type("!key Mouse0");
                Piece ghost = p.m_placementGhost != null ? p.m_placementGhost.GetComponent<Piece>() : null;
                Assert.True(click.Contains("[top-left] Planted 3 "), click + " | status " + p.m_placementStatus + ", can't act " + FefDownedLock.CantAct(p)
                    + ", why not " + (ghost != null ? FefPlantGrid.WhyNot(ghost, p.m_placementGhost.transform.position, FefPlantGrid.Step(ghost)) : "no ghost") + ", at " + p.transform.position);
                Assert.Equal(2, inv.CountItems("$item_carrotseeds"));
            }
            finally
            {
                foreach (Plant plant in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Except(before).Where(x => x.m_nview != null && x.m_nview.IsValid()))
                {
                    ZNetScene.instance.Destroy(plant.gameObject);
                }
                inv.RemoveItem("$item_carrotseeds", inv.CountItems("$item_carrotseeds"));
                FefPlantGrid.SetSize(p, 1, 1);
                FairyBackgrounds.Set(p, background);
                PutAway(cultivator);
                m_game.Type(System.FormattableString.Invariant($"!goto {at.x} {at.z}"));
            }
        }

        /// <summary>Job 58's ward: the builder's Shift + Use on a ward repairs the damaged pieces inside it.</summary>
        [Fact]
        public void ShiftUseOnYourWardRepairsWhatIsDamagedInside()
        {
            Player p = Start.Host.LocalPlayer;
            m_game.Type("fef dev cmd equip Hammer");
            ItemDrop.ItemData hammer = p.GetRightItem();
            var before = Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).ToList();
            m_game.Type("!key Mouse0");
            PutAway(hammer);
            PrivateArea ward = Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Except(before).Single(w => w.m_nview.IsValid());
            try
            {
                ward.m_nview.GetZDO().Set(ZDOVars.s_health, 40f);
                Assert.Contains("[center] Repairing 1 piece inside the ward...", m_game.Type("!key LeftShift+E"));
                Assert.Equal(1f, ward.GetComponent<WearNTear>().GetHealthPercentage());
                Assert.Contains("[center] Nothing inside the ward needs repairing.", m_game.Type("!key LeftShift+E"));
            }
            finally
            {
                ZNetScene.instance.Destroy(ward.gameObject);
            }
        }

        /// <summary>Job 64's request file: within the two seconds it is polled, its console line runs and the file is marked done.</summary>
        [Fact]
        public void TheRequestFileRunsItsConsoleLineOnceAndIsMarkedDone()
        {
            string file = System.IO.Path.Combine(m_game.Root, "BepInEx", "fef-perf-request.txt");
            System.IO.File.WriteAllText(file, "cmd fef dv\n");
            Assert.Contains("source none.", m_game.Type("!wait 2.5"));
            Assert.StartsWith("done ", System.IO.File.ReadAllText(file));
            Assert.DoesNotContain("source", m_game.Type("!wait 2.5"));
        }

        /// <summary>Job 66's v107 scroll step: a Scroll of Faerie Fire on the hotbar is read by a Human Fighter, whose class has no Faerie Fire, and crumbles.</summary>
        [Fact]
        public void AnyoneReadsAScrollOfFaerieFire()
        {
            Player p = Start.Host.LocalPlayer;
            string race = Race.Get(p), cls = PlayerClass.Get(p);
            Race.Set(p, null);
            PlayerClass.Set(p, "Fighter");
            m_game.Type("fef give me FEF_Scroll_FaerieFire");
            ItemDrop.ItemData scroll = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab?.name == "FEF_Scroll_FaerieFire");
            int slot = Enumerable.Range(0, 8).First(x => p.GetInventory().GetItemAt(x, 0) == null); // a free hotbar slot
            scroll.m_gridPos = new Vector2i(slot, 0);
            m_game.Type("fef dev cmd spawn Boar 4");
            m_game.Type("fef freeze nearest Boar"); // a boar that charges and hits first can take the key's frame
            try
            {
                Assert.Matches(@"Faerie Fire outlines (1 creature|0 creatures \(1 saved\))", m_game.Type("!key " + (slot + 1)));
                Assert.False(p.GetInventory().ContainsItem(scroll));
            }
            finally
            {
                m_game.Type("fef dev cmd kill");
                p.GetInventory().RemoveItem(scroll);
                Race.Set(p, race);
                PlayerClass.Set(p, cls);
            }
        }

        /// <summary>Job 63: a settings file the plug-in wrote itself needs no migration on the next start, so no .old copy is made.</summary>
        [Fact]
        public void TheSecondStartKeepsNoOldCopyOfItsOwnSettings()
        {
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fairyrace-cfg-" + System.Guid.NewGuid().ToString("N"));
            StartedGame.RunStart(root, "fef config get Grapple");
            StartedGame.RunStart(root, "fef config get Grapple");
            bool old = System.IO.File.Exists(System.IO.Path.Combine(root, "BepInEx", "config", "alvovex.fifthedition.cfg.old"));
            System.IO.Directory.Delete(root, true);
            Assert.False(old);
        }

        /// <summary>Job 59's link: the mod's row on the game's Controls screen opens its settings on the Hotkeys page.</summary>
        [Fact]
        public void TheControlsScreenLinkOpensTheHotkeysPage()
        {
            m_game.Type("!key Escape");
            m_game.Type("!click Settings");
            try
            {
                Assert.DoesNotContain("! no button", m_game.Type("!click Open →"));
                Assert.True(FefSettingsWindow.Visible);
                Assert.Equal(FefSettingsCatalog.Page.Hotkeys, FefSettingsWindow.Current);
                Assert.False(Menu.IsVisible());
            }
            finally
            {
                FefSettingsWindow.Close();
                Valheim.SettingsGui.Settings.instance?.OnOk();
                Menu.instance.Hide();
            }
        }
    }
}
