using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FairyRace;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Realm Forge (job 53 of ../shared/jobs.md, group I): a seed and its locks make one realm, the same on every
    /// roll, which the builder places; then the rules the generator rests on, and the jobs played in a built place
    /// (31, 54, 55).
    /// </summary>
    [Collection("game")]
    public class RealmTests
    {
        private readonly StartedGame m_game;

        public RealmTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>Job 53.</summary>
        [Fact]
        public void ASeedRolledTwicePrintsTheSameRealmAndBuildsTheSameLayoutTwice()
        {
            string roll = m_game.Type("fef realm roll wolfsong level=5");
            Assert.Contains("Hook:", roll);
            Assert.Equal(roll, m_game.Type("fef realm roll wolfsong level=5"));

            // Each build regenerates the realm from its record and builds its shell.
            string k1 = Built(m_game.Type("fef realm build wolfsong level=5"));
            string k2 = Built(m_game.Type("fef realm build wolfsong level=5"));
            try
            {
                FefRealmBuild.Instance a = FefRealm.Find(k1), b = FefRealm.Find(k2);
                Assert.NotNull(a?.Root);
                Assert.NotNull(b?.Root);
                Assert.Contains("<b>" + a.Realm.Name + "</b>", roll);
                Assert.NotEmpty(a.Realm.Layout.Structs);
                Assert.Equal(Print(a.Realm), Print(b.Realm));
                Assert.Equal(1, FefRealm.FurniturePlan(a).Count(f => f.Kind == "chest"));
            }
            finally
            {
                m_game.Type("fef realm remove " + k2);
                m_game.Type("fef realm remove " + k1);
            }
            Assert.DoesNotContain(FefRealm.Records, r => r.Key == k1 || r.Key == k2);
        }

        [Fact]
        public void LocksAreReadLooselyHonouredAndABadOneIsRefused()
        {
            var locks = new Dictionary<string, string>();
            Assert.Null(FefRealmGen.ParseLocks(new[] { "mood=haunted", "variant=port", "biome=swa" }, locks));
            Assert.Equal("ambiance=haunted,biome=swamp,site=port", string.Join(",", locks.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value)));
            Assert.StartsWith("unknown lock \"colour\"", FefRealmGen.ParseLocks(new[] { "colour=red" }, new Dictionary<string, string>()));
            Assert.Contains("no biome called \"nowhere\". Options: meadows", m_game.Type("fef realm roll x biome=nowhere"));
            // The site decides the kind over a kind= lock.
            Assert.Contains("Port town (town)", m_game.Type("fef realm roll x site=port kind=castle"));

            Realm odd = FefRealmGen.Generate("x", new Dictionary<string, string> { ["site"] = "port", ["biome"] = "ashlands" }, 3);
            Assert.Equal(("port", "ashlands", true), (odd.Site.Id, odd.Biome.Id, odd.Unusual));
            Assert.False(FefRealmGen.Generate("x", new Dictionary<string, string> { ["site"] = "port", ["biome"] = "coast" }, 3).Unusual);
            Assert.Equal("fire", FefRealmGen.Generate("x", new Dictionary<string, string> { ["biome"] = "fire" }, 12).Biome.Id);
        }

        /// <summary>Each part draws from its own stream: another seed changes the realm, a lock changes only its part.</summary>
        [Fact]
        public void AnotherSeedGivesAnotherRealmAndALockChangesOnlyItsPart()
        {
            Realm a = FefRealmGen.Generate("wolfsong", new Dictionary<string, string>(), 5);
            Assert.NotEqual(Print(a), Print(FefRealmGen.Generate("wolfsong2", new Dictionary<string, string>(), 5)));
            string other = FefRealmData.Times.First(t => t.Id != a.Time.Id).Id;
            Realm b = FefRealmGen.Generate("wolfsong", new Dictionary<string, string> { ["time"] = other }, 5);
            Assert.Equal(other, b.Time.Id);
            Assert.Equal(Print(a).Replace("time " + a.Time.Id, ""), Print(b).Replace("time " + other, ""));
        }

        /// <summary>The planes and the lock-only sites come only when locked, so old seeds keep their realms.</summary>
        [Fact]
        public void UnlockedRollsNeverGiveAPlaneOrALockOnlySite()
        {
            for (int i = 0; i < 300; i++)
            {
                Realm r = FefRealmGen.Generate("roll " + i, new Dictionary<string, string>(), 5);
                Assert.False(r.Biome.Plane || r.Site.LockOnly, r.Summary);
            }
        }

        /// <summary>Every site in two seeds: each numbered building is placed, no two buildings overlap, and the furnishing plans one chest.</summary>
        [Fact]
        public void EveryVariantPlacesItsBuildingsApartAndGetsOneChest()
        {
            var wrong = new List<string>();
            foreach (RSite site in FefRealmData.Sites)
                for (int n = 0; n < 2; n++)
                {
                    Realm r = FefRealmGen.Generate("ov" + n, new Dictionary<string, string> { ["site"] = site.Id }, 5);
                    string at = site.Id + "/ov" + n + ": ";
                    if (r.Keys.Any(k => !r.Layout.Structs.Any(s => s.Key == k.No))) wrong.Add(at + "a numbered building is missing");
                    // Bridges, docks, wrecks, wells, stone rings, fields and ruin rooms may touch.
                    List<RStruct> solid = r.Layout.Structs.Where(s => !s.Field && !s.Ghost
                        && !new[] { "bridge", "dock", "well", "stones", "wreck" }.Contains(s.Module)).ToList();
                    for (int i = 0; i < solid.Count; i++)
                        for (int j = i + 1; j < solid.Count; j++)
                            if (Overlap(solid[i], solid[j])) wrong.Add(at + solid[i].Module + " x " + solid[j].Module);
                    int chests = FefRealm.FurniturePlan(FefRealmBuild.MakeInstance("t-realm", r, 0)).Count(f => f.Kind == "chest");
                    if (chests != 1) wrong.Add(at + chests + " chests");
                }
            Assert.Empty(wrong);
        }

        [Fact]
        public void AWallAcrossTheDoorLaneBlocksItAndTheMotteWallsKeepClear()
        {
            // The door is on the local -z face; turned 180 degrees it looks along +z.
            var s = new RStruct { X = 0f, Z = 0f, W = 4f, D = 4f };
            var front = new RWall { A = new double[] { -3, -4 }, B = new double[] { 3, -4 } };
            var back = new RWall { A = new double[] { -3, 4 }, B = new double[] { 3, 4 } };
            Assert.Equal(new[] { 0.0, -3.0 }, FefRealmGen.DoorPoint(s, 1));
            Assert.True(FefRealmGen.DoorLaneBlocked(s, front, 4, 1));
            Assert.False(FefRealmGen.DoorLaneBlocked(s, back, 4, 1));
            s.Rot = 180f;
            Assert.False(FefRealmGen.DoorLaneBlocked(s, front, 4, 1));
            Assert.True(FefRealmGen.DoorLaneBlocked(s, back, 4, 1));

            for (int i = 0; i < 20; i++)
            {
                RLayout l = FefRealmGen.Generate("motte" + i, new Dictionary<string, string> { ["site"] = "motte", ["biome"] = "meadows" }, 5).Layout;
                RStruct tower = l.Structs.Single(x => x.Key == 1);
                Assert.DoesNotContain(l.Walls, w => FefRealmGen.DoorLaneBlocked(tower, w, 5, 2));
            }
        }

        /// <summary>The shipped realmgen-data.json names only biomes, kinds, kits and cultures it has.</summary>
        [Fact]
        public void TheShippedDataRefersOnlyToWhatItHas()
        {
            Assert.True(FefRealmData.Ensure(), FefRealmData.LoadError);
            var biomes = new HashSet<string>(FefRealmData.Biomes.Select(b => b.Id));
            Assert.All(FefRealmData.Sites, s => Assert.True(FefRealmData.Kind(s.Kind) != null && (s.Biomes ?? new string[0]).All(biomes.Contains), s.Id));
            Assert.All(FefRealmData.Weather, w => Assert.True(w.Biomes.Concat(w.Not).All(biomes.Contains), w.Id));
            Assert.All(FefRealmData.Kinds, k => Assert.Contains(FefRealmData.Sites, s => s.Kind == k.Id && !s.LockOnly));
            Assert.All(FefRealmData.Biomes, b =>
            {
                Assert.True(b.Kit == null || FefRealmData.Kits.ContainsKey(b.Kit), b.Id + " kit " + b.Kit);
                Assert.True(FefRealmData.BiomeCulture.TryGetValue(b.Id, out string[] cs) && cs.All(FefRealmData.Cultures.ContainsKey), b.Id + " culture");
                Assert.True(b.Creatures.Count > 0 && b.Night.Count > 0 && b.SetPieces.Length > 0, b.Id + " creatures");
            });
        }

        /// <summary>Job 54: a village keeps its own hour, and its night market keeps to it.</summary>
        [Fact]
        public void AVillageKeepsItsOwnHourAndItsNightMarket()
        {
            InPlace("tw site=village", name =>
            {
                Assert.Contains("Here (" + name + "): ", m_game.Type("fef schedule"));
                Assert.Matches(name + ": the night market is (open|packed away)", m_game.Type("fef nightmarket"));
            });
        }

        /// <summary>Job 31: a farming village keeps animals in its pens.</summary>
        [Fact]
        public void AVillagesPensKeepItsAnimals()
        {
            InPlace("tw site=village", name => Assert.Matches(name + @" keeps: \d+ \w+", m_game.Type("fef pens")));
        }

        /// <summary>Job 55: a crypt has an undercroft below it, down its trapdoor; the rune door there opens to its riddle's
        /// answer said in chat, not to a wrong one. Elsewhere there is none.</summary>
        [Fact]
        public void ACryptHasAnUndercroft()
        {
            Assert.Contains("There's no undercroft here", m_game.Type("fef undercroft"));
            try
            {
                InPlace("cr site=crypt", name =>
                {
                    Assert.Matches("The undercroft of " + name + @": \d+ rooms\.", m_game.Type("fef undercroft"));
                    m_game.Type("!goto Trapdoor");
                    Assert.Contains("You climb down", m_game.Type("!key E"));
                    Assert.Contains("m from Rune door", m_game.Type("!goto Rune door"));
                    FefRuneDoor door = FefRuneDoor.Live.Single();
                    m_game.Type("@anvil");
                    Assert.False(door.Open);
                    Assert.Contains("The runes flare and the door grinds open.", m_game.Type("@" + door.Riddle.A[0]));
                });
            }
            finally
            {
                m_game.Type("fef heal me"); // the trap on the stairs and the guardian's blows
            }
        }

        /// <summary>Job 55: a DM's chase runs in the place itself, and walking up to the quarry catches it.</summary>
        [Fact]
        public void AChaseIsWonByWalkingUpToTheQuarry()
        {
            // A campaign left by the automated DM's tests would send the DM's chase to its own chapter.
            RCampaign running = FefRealmPlus.Campaign;
            FefRealmPlus.Campaign = null;
            try
            {
                InPlace("tw site=village", name =>
                {
                    try
                    {
                        Match run = Regex.Match(m_game.Type("fef scene chase"), @"\[center\] (.+) is getting away - after them!");
                        Assert.True(run.Success);
                        string caught = m_game.Type("!goto " + run.Groups[1].Value);
                        Assert.Contains("[center] Got them!", caught);
                        Assert.Contains(" m from " + run.Groups[1].Value, caught);
                    }
                    finally
                    {
                        m_game.Type("fef scene stop");
                    }
                });
            }
            finally
            {
                FefRealmPlus.Campaign = running;
            }
        }

        /// <summary>Job 55: a tavern's clear job sends the player to a castle over the sea; walked up to, its creature is
        /// fought on the castle's floor, its death counts for the job, and the cleared castle is claimed.</summary>
        [Fact]
        public void ATavernsClearJobIsDoneByItsKillAndTheCastleClaimed()
        {
            var before = FefRealm.Records.Select(r => r.Key).ToList();
            string held = FefStronghold.Realm;
            try
            {
                m_game.Type("fef realm open " + Built(m_game.Type("fef tavern build inn2")));
                string tavern = FefRealm.Records.Last().Key;
                m_game.Type("!wait 3");
                m_game.Type("!goto innkeeper");
                m_game.Type("!key E");
                m_game.Type("!click Quest board");
                // The board rolls its jobs by the day and the tavern's key: each is made a castle to clear, as the board's own self-test does.
                foreach (RQuest q in FefRealmPlus.QuestList.Where(q => q.Giver == tavern && q.Status == "open"))
                {
                    q.Type = "clear";
                    q.Target = "castle";
                    q.Title = "Clear the trouble";
                    q.Count = 1;
                }
                m_game.Type("!click Take the job #1");
                m_game.Type("!click Go there (free)");
                m_game.Type("!wait 4");
                Player me = Start.Host.LocalPlayer;
                Character foe = Character.GetAllCharacters().Where(c => !c.IsPlayer() && BaseAI.IsEnemy(me, c))
                    .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position)).First();
                m_game.Type("!goto " + foe.GetHoverName());
                Assert.InRange(me.transform.position.y, foe.transform.position.y - 0.5f, foe.transform.position.y + 0.5f);
                m_game.Type("fef dev cmd cpoke 100000");
                m_game.Type("!wait 1");
                Assert.Matches(@"Clear .+ \(1/1\) - done", m_game.Type("fef quest jobs"));
                Assert.Contains(" is yours.", m_game.Type("fef stronghold claim"));
            }
            finally
            {
                m_game.Type("!key Escape");
                if (Menu.IsVisible())
                {
                    m_game.Type("!key Escape");
                }
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|realm|" + (held == "" ? "0" : held));
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(300);
                foreach (RealmRecord r in FefRealm.Records.Where(r => !before.Contains(r.Key)).ToList())
                {
                    FefRealmPlus.QuestList.RemoveAll(q => q.Giver == r.Key);
                    m_game.Type("fef realm remove " + r.Key);
                }
            }
            Assert.Contains("You are not in a realm.", m_game.Type("fef realm here"));
        }

        /// <summary>Builds a place from a seed and its locks, goes in, runs the check there, then comes back and removes it.</summary>
        private void InPlace(string seedAndLocks, Action<string> check)
        {
            Match built = Regex.Match(m_game.Type("fef realm build " + seedAndLocks + " level=3"), @"Built realm (\d+): ([^,]+),");
            Assert.True(built.Success);
            string key = built.Groups[1].Value;
            try
            {
                m_game.Type("fef realm open " + key);
                Start.Host.RunFrames(300); // the trip in
                check(built.Groups[2].Value);
            }
            finally
            {
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(300);
                m_game.Type("fef realm remove " + key);
            }
            Assert.Contains("You are not in a realm.", m_game.Type("fef realm here"));
        }

        private static string Built(string said)
        {
            Match m = Regex.Match(said, @"Built realm (\d+):");
            Assert.True(m.Success, said);
            return m.Groups[1].Value;
        }

        /// <summary>The realm as text: what it is, its layout, its plants, its water and its encounters.</summary>
        private static string Print(Realm r)
        {
            string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
            string P(double[] p) => F(p[0]) + "," + F(p[1]);
            RLayout l = r.Layout;
            var water = new List<int>();
            for (int x = -60; x <= 60; x += 6)
                for (int z = -60; z <= 60; z += 6)
                    water.Add(l.IsWater(x, z) ? 1 : 0);
            return string.Join("\n", new[]
            {
                r.Name + " site " + r.Site.Id + " biome " + r.Biome.Id + " time " + r.Time.Id + " weather " + r.Weather.Id + " amb " + r.Amb.Id,
                "R " + F(l.R) + " entry " + P(l.Entry) + " boardwalk " + l.Boardwalk,
                string.Join(";", l.Structs.Select(s => s.Module + " " + s.Label + " " + s.Key + " " + F(s.X) + " " + F(s.Z) + " " + F(s.W) + " " + F(s.D) + " " + F(s.Rot)
                    + " " + s.Field + s.Ghost + s.Burnt + s.Round + s.Tent + s.Wagon)),
                string.Join(";", l.Walls.Select(w => P(w.A) + " " + P(w.B) + " " + F(w.H) + " " + w.Broken)),
                string.Join(";", l.Roads.Select(rd => string.Join(" ", rd.Select(P)))),
                string.Join(";", l.Decor.Select(d => d.T + " " + F(d.X) + " " + F(d.Z) + " " + F(d.S) + " " + F(d.R) + " " + d.Fallen)),
                string.Join(";", l.Cliffs.Select(P)),
                string.Join("", water),
                string.Join(";", r.Veg.Select(v => v.Prefab + " " + F(v.X) + " " + F(v.Z) + " " + F(v.S))),
                string.Join(";", r.Encounters.Select(e => e.Count + " " + e.Creature + " " + F(e.Cr))),
                string.Join(";", r.Npcs.Select(n => n.Name + " " + n.Role + " " + n.At)),
            });
        }

        private static Vector2[] Corners(RStruct s)
        {
            float a = s.Rot * Mathf.Deg2Rad, c = Mathf.Cos(a), sn = Mathf.Sin(a);
            float[] xs = { -s.W / 2f, s.W / 2f, s.W / 2f, -s.W / 2f }, zs = { -s.D / 2f, -s.D / 2f, s.D / 2f, s.D / 2f };
            return Enumerable.Range(0, 4).Select(i => new Vector2(s.X + xs[i] * c - zs[i] * sn, s.Z + xs[i] * sn + zs[i] * c)).ToArray();
        }

        /// <summary>Separating axes: the two turned rectangles share area (touching edges don't count).</summary>
        private static bool Overlap(RStruct sa, RStruct sb)
        {
            Vector2[] a = Corners(sa), b = Corners(sb);
            foreach (Vector2[] poly in new[] { a, b })
                for (int i = 0; i < 2; i++)
                {
                    Vector2 e = poly[i + 1] - poly[i], ax = new Vector2(-e.y, e.x);
                    if (a.Max(v => Vector2.Dot(v, ax)) <= b.Min(v => Vector2.Dot(v, ax)) + 1e-3f
                        || b.Max(v => Vector2.Dot(v, ax)) <= a.Min(v => Vector2.Dot(v, ax)) + 1e-3f) return false;
                }
            return true;
        }

        /// <summary>Job 55: collecting the stronghold's treasury with a full pack keeps the gold: in the pack or still in the treasury.</summary>
        [Fact]
        public void CollectingWithAFullPackLosesNoGold()
        {
            Match built = Regex.Match(m_game.Type("fef realm build tw site=village level=3"), @"Built realm (\d+):");
            Assert.True(built.Success);
            string key = built.Groups[1].Value;
            string held = FefStronghold.Realm, gold0 = FefRealmPlus.Get(FefStronghold.Key, "gold");
            string day0 = FefRealmPlus.Get(FefStronghold.Key, "day"), seen0 = FefRealmPlus.Get(FefStronghold.Key, "seen");
            Inventory inv = Me.GetInventory();
            var mine = inv.GetAllItems().ToList();
            try
            {
                m_game.Type("fef realm open " + key);
                Start.Host.RunFrames(300);
                string today = FefStronghold.Today.ToString();
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|realm|" + key);
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|day|" + today);
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|seen|" + today);
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|gold|500");
                while (inv.GetEmptySlots() > 0) inv.AddItem("SwordIron", 1, 1, 0, 0, "");
                int coins = inv.CountItems("$item_coins");
                m_game.Type("fef stronghold collect");
                int left = int.Parse(FefRealmPlus.Get(FefStronghold.Key, "gold") ?? "0");
                Assert.Equal(500, left + inv.CountItems("$item_coins") - coins);
            }
            finally
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(i => !mine.Contains(i)).ToList()) inv.RemoveItem(it);
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|realm|" + (string.IsNullOrEmpty(held) ? "0" : held));
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|gold|" + (gold0 ?? "0"));
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|day|" + (day0 ?? "0"));
                FefRealmPlus.Send("set|" + FefStronghold.Key + "|seen|" + (seen0 ?? "0"));
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(300);
                m_game.Type("fef realm remove " + key);
            }
        }

        /// <summary>A thief caught at a watched village chest who presses E on it again at once rolls again: the chest
        /// opens only if that roll goes unseen.</summary>
        [Fact]
        public void ACaughtThiefWhoTriesTheChestAgainRollsAgain()
        {
            Match built = Regex.Match(m_game.Type("fef realm build tw site=village level=3"), @"Built realm (\d+):");
            Assert.True(built.Success);
            string key = built.Groups[1].Value;
            Dictionary<string, string> rep = FefRealmPlus.Mem(FefRep.RepKey);
            rep.TryGetValue("notoriety", out string notoriety);
            try
            {
                m_game.Type("fef realm open " + key);
                Start.Host.RunFrames(300); // the trip in
                Assert.Contains("m from $piece_chest_wood", m_game.Type("!goto chest"));
                string first = "";
                for (int i = 0; i < 20 && !first.Contains("Thief!"); i++)
                {
                    if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); // an unseen lift opened it
                    FefRep_Theft_Patch.ResetThrottle();
                    first = m_game.Type("!key E");
                }
                Assert.Contains("Thief!", first);
                Assert.False(InventoryGui.IsVisible());

                string second = m_game.Type("!key E");
                Assert.Contains("Lifting the lid unseen", second);
                Assert.Equal(second.Contains("Nobody notices"), InventoryGui.IsVisible());
            }
            finally
            {
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                if (notoriety == null) rep.Remove("notoriety"); else rep["notoriety"] = notoriety;
                FefRealmPlus.Mem(key).Remove("crime");
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(300);
                m_game.Type("fef realm remove " + key);
            }
        }
    }
}
