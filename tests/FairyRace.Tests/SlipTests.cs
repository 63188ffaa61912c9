/*
 * Runs jobs a new user would try, each as console commands typed through m_game.Type. Frames are
 * stepped with Start.Host.RunFrames, and results are read from the reply text or from the
 * plug-in's static state. Tests that change the player copy m_customData first and restore it by
 * clearing and refilling. Tests that build realms, tables or wards remove them in a finally block.
 * Realm tests read the new realm's key from the "Built realm N" reply and run a few hundred frames
 * after opening or leaving before going on. The private helpers at the end parse a schedule count,
 * call the console's private tabCycle by reflection and press a key for one frame.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Jobs a new user runs from the start, each resting on a rule that was slipped.</summary>
    [Collection("game")]
    public class SlipTests
    {
        private readonly StartedGame m_game;

        public SlipTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>Tab in the console after `fef` completes the word being typed from the words before it.</summary>
        [Fact]
        public void TabCompletesTheWordTypedAfterTheWordsBeforeIt()
        {
            // A partial word is completed: rac becomes race.
            Assert.Equal("fef race", Tab("fef rac"));
            // With a trailing space the typed word is empty, so Tab fills in the next word whole,
            // here 1 after set me.
            Assert.Equal("fef level set me 1", Tab("fef level set me "));
            Assert.Equal("fef realm roll", Tab("fef realm ro"));
        }

        /// <summary>F9 opens the DM window alone and F10 the talk with the DM alone.</summary>
        [Fact]
        public void F9OpensTheDmWindowAndF10TheDmTalk()
        {
            // Press holds the key for one frame, so each call toggles a window once.
            Press(KeyCode.F9);
            Assert.True(FefDmWindow.IsOpen);
            Assert.False(FefDmTalkWindow.Visible);
            // A second F9 closes the DM window, so the F10 check sees the talk window alone.
            Press(KeyCode.F9);
            Press(KeyCode.F10);
            Assert.False(FefDmWindow.IsOpen);
            Assert.True(FefDmTalkWindow.Visible);
            // Closing the talk window leaves both windows closed for later tests.
            Press(KeyCode.F10);
        }

        /// <summary>With the automated DM running, a search is an Investigation check whose outcome the DM tells.</summary>
        [Fact]
        public void TheAutoDmTellsTheOutcomeOfTheCheckItCalls()
        {
            // The plain check's reply shape is tested before the DM starts; for example,
            // Perception 7+2 = 9 vs DC 10 - failure.
            Assert.Matches(@"Perception \d+\+\d+ = \d+ vs DC 10 - (success|failure)$", m_game.Type("fef check me Perception 10"));
            m_game.Type("fef autodm start");
            try
            {
                // Cleared first, so a match can only come from the reply to this line.
                FefAutoDm.LastReply = "";
                m_game.Type("fef dm I search the room");
                // The optional opening is text without a period, ended by dots and a space, as in
                // "Silence... Player fails".
                Assert.Matches(@"^([^.]*\.+ )?Player (succeeds|fails)", FefAutoDm.LastReply); // the DM's style may open the line
            }
            finally
            {
                m_game.Type("fef autodm stop");
            }
        }

        /// <summary>A picked class holds the levels so far; under PHB multiclassing each later level waits for a class until given one.</summary>
        [Fact]
        public void EveryLevelGivenAClassLeavesNoneToAssign()
        {
            // m_customData is copied so that the finally block can put back every key and drop the
            // ones the test adds.
            var data = Start.Host.LocalPlayer.m_customData;
            var keep = new System.Collections.Generic.Dictionary<string, string>(data);
            try
            {
                m_game.Type("fef level set me 1");
                // Strength and Wisdom at 15 clear the 13 that the multiclass reply asks for.
                m_game.Type("fef abilities set me str 15");
                m_game.Type("fef abilities set me wis 15");
                m_game.Type("class Cleric");
                Assert.StartsWith("Cleric 1. PHB multiclassing: 13 in the key abilities of the new class and of yours.", m_game.Type("fef multiclass"));
                // At level 4, the three levels above the first have no class yet.
                m_game.Type("fef level set me 4");
                Assert.Contains("; 3 levels to give a class", m_game.Type("fef multiclass"));
                // Levels without a class count toward the picked class, so once level 2 goes to
                // Fighter the total already reads Cleric 3 / Fighter 1 (levels 1, 3 and 4 to
                // Cleric).
                Assert.StartsWith("Level 2 goes to your Fighter. Cleric 3 / Fighter 1", m_game.Type("fef multiclass level Fighter"));
                // This gives level 3; its reply is not checked.
                m_game.Type("fef multiclass level Cleric");
                // Giving level 4 to Cleric leaves the total unchanged, since it was already
                // counted for the picked class.
                Assert.StartsWith("Level 4 goes to your Cleric. Cleric 3 / Fighter 1", m_game.Type("fef multiclass level Cleric"));
                // The caster level of 3 matches the three Cleric levels alone.
                Assert.StartsWith("Cleric 3 / Fighter 1 (caster level 3).", m_game.Type("fef multiclass"));
            }
            finally
            {
                // Clearing before refilling also removes keys the test added.
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>`fef weather` forces the weather on everyone; a spell's weather travels under a name of its own.</summary>
        [Fact]
        public void FefWeatherForcesTheWeatherForEveryone()
        {
            try
            {
                Assert.StartsWith("Weather forced to Rain for everyone.", m_game.Type("fef weather Rain"));
                Assert.StartsWith("Weather: Rain. fef weather <environment>|auto.", m_game.Type("fef weather"));
                // A spell's weather goes through FefSpellData.SendWeather and is read from
                // ForcedWeather after one frame, apart from the weather `fef weather` forced
                // above.
                FefSpellData.SendWeather("Snow", 60f);
                Start.Host.RunFrames(1);
                Assert.Equal("Snow", FefSpellData.ForcedWeather);
                // An empty name with 0 seconds clears the spell's weather before `fef weather
                // auto` is checked.
                FefSpellData.SendWeather("", 0f);
                Assert.StartsWith("The weather follows the world again.", m_game.Type("fef weather auto"));
            }
            finally
            {
                // Both clears run again here in case an assert stopped the test midway.
                FefSpellData.SendWeather("", 0f);
                m_game.Type("fef weather auto");
            }
        }

        /// <summary>The planes have their names before any realm command has loaded the realm data.</summary>
        [Fact]
        public void ThePlanesAreNamedBeforeAnyRealmCommand()
        {
            // Setting Biomes to null returns the realm data to its unloaded state, as before any
            // realm command.
            FefRealmData.Biomes = null;
            Assert.Contains("feywild (Feywild Glade), shadowfell (Shadowfell Hollows)", m_game.Type("fef plane"));
            // Cleared again because the plane command above may have loaded the data.
            FefRealmData.Biomes = null;
            Assert.StartsWith("Your tuning fork hums in the key of the Shadowfell Hollows. Plane Shift and Gate will take you there.",
                m_game.Type("fef plane attune hollows"));
            // Leaves the tuning fork attuned to the feywild after the test.
            m_game.Type("fef plane attune feywild");
        }

        /// <summary>`fef realm leave` right after arriving takes the player home once the game lets the trip go.</summary>
        [Fact]
        public void RealmLeaveRightAfterArrivingGoesHome()
        {
            // The realm's numeric key is taken from the reply, for example 12 from "Built realm
            // 12: ...".
            string key = System.Text.RegularExpressions.Regex.Match(m_game.Type("fef realm build leavetest level=2"), @"Built realm (\d+):").Groups[1].Value;
            try
            {
                m_game.Type("fef realm open " + key);
                Assert.StartsWith("You are in ", m_game.Type("fef realm here"));
                // Leave is typed straight after arriving, and then 180 frames let the trip home
                // finish.
                Assert.StartsWith("going back.", m_game.Type("fef realm leave"));
                Start.Host.RunFrames(180);
                Assert.StartsWith("You are not in a realm.", m_game.Type("fef realm here"));
            }
            finally
            {
                // The realm is removed even when an assert fails.
                m_game.Type("fef realm remove " + key);
            }
        }

        /// <summary>A check with disadvantage keeps the lower d20 and shows the other one beside it.</summary>
        [Fact]
        public void ACheckWithDisadvantageShowsBothDice()
        {
            // Seeds are tried from 1 upward until a seed's second d20 is below its first; Range(1,
            // 21) gives 1 to 20. With rolls of 14 then 6, the kept lower die is the second, and
            // the reply must start Perception 6/14+.
            int seed = 0, first, second;
            do
            {
                UnityEngine.Random.InitState(++seed);
                first = UnityEngine.Random.Range(1, 21);
                second = UnityEngine.Random.Range(1, 21);
            }
            while (second >= first);
            // Exhaustion level 1 brings disadvantage on ability checks under the 5e rules.
            m_game.Type("fef exhaustion set me 1");
            try
            {
                // Reseeded right before the check so that it draws the same two numbers found
                // above, in the same order.
                UnityEngine.Random.InitState(seed);
                Assert.StartsWith("Perception " + second + "/" + first + "+", m_game.Type("fef check me Perception 40"));
            }
            finally
            {
                m_game.Type("fef exhaustion set me 0");
            }
        }

        /// <summary>Every kind `fef help` names for `fef gear tune` is tuned, and the worn piece reads that tune.</summary>
        [Fact]
        public void GearTuneTakesEveryKindTheHelpNames()
        {
            string help = m_game.Type("fef help gear");
            // Each kind must appear in the help after a |, then be tuned to a y offset of 0.01 and
            // reset.
            foreach (string kind in new[] { "pouch", "ioun", "quiver", "wings" })
            {
                Assert.Contains("|" + kind, help);
                Assert.StartsWith("Gear tune " + kind + ": (0.000, 0.010, 0.000) (0, 0, 0) x1.00", m_game.Type("fef gear tune " + kind + " 0 0.01 0"));
                // m13 is the y translation of the Matrix4x4, compared to 4 decimal places.
                Assert.Equal(0.01f, FefGearTune.Get(kind).m13, 4);
                Assert.StartsWith("Gear tune " + kind + ": reset", m_game.Type("fef gear tune " + kind + " reset"));
            }
        }

        /// <summary>On the sheet's Subclass page, the pointer over a subclass row shows that subclass; leaving it shows the page's own text again.</summary>
        [Fact]
        public void HoveringASubclassRowShowsThatSubclass()
        {
            // Custom data is copied so that picking Wizard is undone in the finally block.
            var data = Start.Host.LocalPlayer.m_customData;
            var keep = new System.Collections.Generic.Dictionary<string, string>(data);
            try
            {
                m_game.Type("class Wizard");
                m_game.Type("fef config set Interface.Ribbon false");
                // Tab index 5 is the Subclass page; two frames run before its objects are looked
                // up by name.
                FairyCharacterSheetPanel.OpenTab(5);
                Start.Host.RunFrames(2);
                // ElementAt(1) is the second subclass, which the row object named Subclass1 must
                // show, counting from zero.
                SubclassDef second = SubclassDefs.ForClass("Wizard").ElementAt(1);
                var hover = GameObject.Find("Subclass1").GetComponent<FefSheetHover>();
                var status = GameObject.Find("SubclassStatus").GetComponent<TMPro.TextMeshProUGUI>();
                // The handlers are called directly with null event data rather than through a real
                // pointer.
                hover.OnPointerEnter(null);
                Assert.Equal(second.Name + "\n" + second.Description, status.text);
                hover.OnPointerExit(null);
                Assert.StartsWith("Wizard subclasses unlock at character level", status.text);
            }
            finally
            {
                // The sheet closes and the ribbon setting is turned back on before the data is
                // restored.
                FairyCharacterSheetPanel.Close();
                m_game.Type("fef config set Interface.Ribbon true");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>The self-test scopes of PelmezoSelfTest287 and 401 are found by their attribute and run.</summary>
        [Fact]
        public void TheBroughtInSelftestScopesRun()
        {
            var player = Start.Host.LocalPlayer;
            var data = player.m_customData;
            var keep = new System.Collections.Generic.Dictionary<string, string>(data);
            Vector3 at = player.transform.position;
            // Each scope is paired with a line its run must print; the scopes run one after the
            // other.
            foreach (var (scope, firstPass) in new[]
            {
                ("flymaze3:Z", "PASS v287 start"),
                ("bundlereload", "PASS bundlereload: the creature and race bundles are known and resolve to dev/bundles/<name>"),
            })
            {
                // The scope is echoed in lower case, so the expected text lowercases it.
                Assert.Contains("selftest: running scope '" + scope.ToLowerInvariant() + "'", m_game.Type("selftest " + scope));
                // Polls FairySelfTest.Running every 10 frames, for at most 30000 frames.
                for (int i = 0; i < 30000 && FairySelfTest.Running; i += 10)
                {
                    Start.Host.RunFrames(10);
                }
                // Output from the run is drained so it does not reach later replies.
                Start.Host.Drain();
                // A scope may change custom data and move the player, so both are put back before
                // the next scope and before the asserts.
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
                player.transform.position = at;
                // "start scope=" is 12 characters, so the prefix covers it plus the scope: for
                // flymaze3:Z that is 22 characters, "start scope=flymaze3:z".
                Assert.Equal("start scope=" + scope.ToLowerInvariant(), FairySelfTest.Lines[0].Substring(0, 12 + scope.Length));
                Assert.Contains(firstPass, FairySelfTest.Lines);
            }
        }

        /// <summary>With costly components on, Find Familiar done as a ritual uses up its 10 coins when the ritual completes.</summary>
        [Fact]
        public void ARitualFindFamiliarUsesUpItsCoins()
        {
            Player me = Start.Host.LocalPlayer;
            m_game.Type("class Wizard");
            // The Eitr spell system and costly components are both switched on here and set back
            // in the finally block.
            m_game.Type("fef config set SpellSystem Eitr");
            m_game.Type("fef config set CostlyComponents true");
            // The coins held before the test are the baseline; 20 more are given.
            int coins = FefCostlyComponents.Have(me, "Coins");
            m_game.Type("fef give me Coins 20");
            try
            {
                me.GetComponent<FairyTraits>().CastAbilityDirect(FairyAbility.FindFamiliar);
                // The click answers the prompt the cast brings up and begins the ritual.
                Assert.Contains("You begin the ritual of Find Familiar", m_game.Type("!click flies high"));
                // Eleven seconds are waited for the ritual to complete.
                Assert.Contains("A spirit raven answers your call!", m_game.Type("!wait 11"));
                // 20 given minus the 10 used leaves the baseline plus 10.
                Assert.Equal(coins + 10, FefCostlyComponents.Have(me, "Coins"));
            }
            finally
            {
                FairyFamiliar.Set(me, false);
                // Removes every coin above the baseline, whether or not the ritual took its 10.
                me.GetInventory().RemoveItem("$item_coins", FefCostlyComponents.Have(me, "Coins") - coins);
                m_game.Type("fef config set CostlyComponents false");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("class none");
            }
        }

        /// <summary>With the Hammer still held after building a gaming table, `fef table reset` at it resets that table, not the build ghost's copy.</summary>
        [Fact]
        public void TableResetAtABuiltTableWithTheHammerHeld()
        {
            Player me = Start.Host.LocalPlayer;
            m_game.Type("fef dev cmd equip Hammer");
            ItemDrop.ItemData hammer = me.GetRightItem();
            m_game.Type("fef give me FineWood 6");
            m_game.Type("fef give me Wood 4");
            m_game.Type("fef give me Coins 10");
            try
            {
                // These keys and the click build the gaming table with the Hammer still held; E
                // then uses it.
                m_game.Type("!key Mouse1");
                m_game.Type("!click Gaming table");
                m_game.Type("!key Mouse0");
                m_game.Type("!key E");
                // Exactly one table must be reset: the built one, not the build ghost's copy as
                // well.
                Assert.StartsWith("1 table(s) reset.", m_game.Type("fef table reset"));
            }
            finally
            {
                // Built tables are found by their built: key prefix; ToList takes a copy before
                // the loop destroys them.
                foreach (FefGameTable t in FefGameTable.All.Where(t => t != null && t.Key != null && t.Key.StartsWith("built:")).ToList())
                {
                    ZNetScene.instance.Destroy(t.gameObject);
                }
                me.UnequipItem(hammer, false);
                me.GetInventory().RemoveItem(hammer);
                Start.Host.RunFrames(1);
            }
        }

        /// <summary>A village's farmer at work swings a tool now and then, and `fef schedule` counts the swings.</summary>
        [Fact]
        public void AVillageFarmerAtWorkSwingsATool()
        {
            // A level 3 village realm gets 300 frames after opening, then the swing count is read
            // twice, ten seconds apart.
            string key = System.Text.RegularExpressions.Regex.Match(m_game.Type("fef realm build tw site=village level=3"), @"Built realm (\d+):").Groups[1].Value;
            try
            {
                m_game.Type("fef realm open " + key);
                Start.Host.RunFrames(300);
                int before = Swings(m_game.Type("fef schedule"));
                m_game.Type("!wait 10");
                Assert.True(Swings(m_game.Type("fef schedule")) > before);
            }
            finally
            {
                // Leaving first and waiting 300 frames brings the player home before the realm is
                // removed.
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(300);
                m_game.Type("fef realm remove " + key);
            }
        }

        /// <summary>Job 55: down a crypt's trapdoor the player lands in the undercroft, not falls the 34 m to it.</summary>
        [Fact]
        public void TheCryptTrapdoorIsNoFall()
        {
            string key = System.Text.RegularExpressions.Regex.Match(m_game.Type("fef realm build cr site=crypt level=3"), @"Built realm (\d+):").Groups[1].Value;
            // Healed before and after, so the check and later tests start at full health.
            m_game.Type("fef heal me");
            try
            {
                m_game.Type("fef realm open " + key);
                Start.Host.RunFrames(300);
                m_game.Type("!goto Trapdoor");
                // E opens the trapdoor, and a second later the reply must not report the player
                // down.
                Assert.DoesNotContain("You're down!", m_game.Type("!key E") + m_game.Type("!wait 1")); // the trap's darts alone leave the player up
            }
            finally
            {
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(300);
                m_game.Type("fef realm remove " + key);
                m_game.Type("fef heal me");
            }
        }

        /// <summary>Job 56: sat at a Blackjack table, the player is asked for a bet before the first hand is dealt.</summary>
        [Fact]
        public void TheFirstBlackjackHandWaitsForTheBet()
        {
            Player me = Start.Host.LocalPlayer;
            // The tavern's key is read like a realm's, but this regex needs no colon after the
            // number.
            string key = System.Text.RegularExpressions.Regex.Match(m_game.Type("fef tavern build dicehall"), @"Built realm (\d+)").Groups[1].Value;
            try
            {
                m_game.Type("fef realm open " + key);
                Start.Host.RunFrames(60);
                m_game.Type("!goto card table");
                // 100 coins are given so that a bet can be placed.
                m_game.Type("fef give me Coins 100");
                m_game.Type("!key E");
                m_game.Type("!click Game and stakes...");
                m_game.Type("!click Blackjack");
                m_game.Type("!click Set the table");
                m_game.Type("!click Sit down");
                m_game.Type("!wait 6");
                // After six seconds the screen must offer Place bet, showing that the hand waits
                // for it.
                Assert.Contains("(Button) Place bet", m_game.Type("!screen"));
            }
            finally
            {
                // Reset and Escape leave the table and close its menu; then every coin stack in
                // the inventory is removed.
                m_game.Type("fef table reset");
                m_game.Type("!key Escape");
                foreach (ItemDrop.ItemData i in me.GetInventory().GetAllItems().Where(FenringTalk.IsCoinStack).ToList())
                {
                    me.GetInventory().RemoveItem(i);
                }
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(60);
                m_game.Type("fef realm remove " + key);
            }
        }

        /// <summary>Job 58: once the ward's one damaged piece is repaired, the run is over, so the next Shift + Use starts afresh.</summary>
        [Fact]
        public void AWardRepairOfOnePieceEnds()
        {
            Player me = Start.Host.LocalPlayer;
            m_game.Type("fef dev cmd equip Hammer");
            ItemDrop.ItemData hammer = me.GetRightItem();
            // Wards present before the build are listed so the new one can be found by difference.
            var before = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).ToList();
            m_game.Type("!key Mouse1");
            m_game.Type("!click [piece_guard_stone]");
            m_game.Type("!key Mouse0");
            me.UnequipItem(hammer, false);
            me.GetInventory().RemoveItem(hammer);
            // Single requires exactly one new ward with a valid network view, so a new ward
            // without one is ignored.
            PrivateArea ward = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Except(before).Single(w => w.m_nview.IsValid());
            try
            {
                // Health 40 in the ward's saved data makes it the one damaged piece.
                ward.m_nview.GetZDO().Set(ZDOVars.s_health, 40f);
                // The first Shift + E repairs that piece and reports the run done.
                Assert.Contains("Ward repair done: 1 piece repaired.", m_game.Type("!key LeftShift+E"));
                // The second press must start a new run rather than report that the old one
                // stopped.
                Assert.DoesNotContain("Ward repair stopped.", m_game.Type("!key LeftShift+E"));
            }
            finally
            {
                ZNetScene.instance.Destroy(ward.gameObject);
            }
        }

        private static int Swings(string schedule)
        {
            return int.Parse(System.Text.RegularExpressions.Regex.Match(schedule, @"tool swings (\d+)").Groups[1].Value);
        }

        private static string Tab(string text)
        {
            // global:: reaches the game's Console class rather than System.Console.
            var con = global::Console.instance;
            con.m_input.text = text;
            con.m_tabCaretPosition = -1;
            // tabCycle is private on Terminal, so it is called by reflection on the console
            // instance.
            typeof(Terminal).GetMethod("tabCycle", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(con, new object[] { "", new System.Collections.Generic.List<string>(), false });
            string got = con.m_input.text;
            // The input is emptied so the text does not carry over to the next test.
            con.m_input.text = "";
            return got;
        }

        private static void Press(KeyCode key)
        {
            // The key is held for one frame and released for one, so frames see both the press and
            // the release.
            Input.SetKey(key, true);
            Start.Host.RunFrames(1);
            Input.SetKey(key, false);
            Start.Host.RunFrames(1);
        }
    }
}
