using System;
using System.Collections.Generic;
using System.Linq;
using FairyRace;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Rules of jobs 1 and 40 (groups A and G of ../shared/jobs.md): race parts and gear built from code into meshes,
    /// and the measuring and fit rules they rest on.
    /// </summary>
    [Collection("game")]
    public class GearTests
    {
        private static readonly GearMat s_mat = new GearMat(Color.white);
        private readonly StartedGame m_game;

        public GearTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>Job 1: a horn fitted on the head as FairyRaceLooks does builds a mesh whose curl bends the tip back.</summary>
        [Fact]
        public void ARaceHornFittedOnTheHeadCurlsBack()
        {
            var horn = new LookPart { Kind = "horn", Len = 0.2f, Rad = 0.03f, R1 = 0.004f, Curl = 40f };
            RaceFit fit = FefRaceParts.Fit(GearBody.Reference(), horn, "Head", new Vector3(0.05f, 0.2f, 0.05f), Quaternion.identity, false);
            Mesh part = FefRaceParts.Build(horn, fit, 0, out Vector3 tip);
            AssertMesh(part);
            // Curl bends the tip back (-z).
            Assert.True(tip.y > 0.1f && tip.z < -0.03f, tip.ToString());
        }

        /// <summary>Job 40: every gear model builds, for the item on the body or the ground and for its icon.</summary>
        [Fact]
        public void EveryGearModelBuildsForTheDropAndTheIcon()
        {
            FefGearModels.Show("HeadbandIntellect", true);
            Assert.True(FefGearModels.Slots.Count > 100);
            foreach (string id in FefGearModels.Slots.Keys.ToList())
                foreach (bool icon in new[] { false, true })
                {
                    GearMesh g = FefGearModels.Show(id, icon);
                    Assert.False(g == null || g.Empty, id);
                    AssertMesh(g.Build("t"), id);
                }
        }

        /// <summary>Job 40: the gear primitives close up and face outward, also under a mirroring transform.</summary>
        [Theory]
        [InlineData("box", 0.024)]
        [InlineData("ball", 4.0 / 3.0 * Math.PI * 0.001)]
        [InlineData("tube", Math.PI * 0.01)]
        [InlineData("torus", 2.0 * Math.PI * Math.PI * 0.3 * 0.05 * 0.05)]
        public void GearPrimitivesAreClosedAndFaceOutward(string prim, double volume)
        {
            foreach (bool mirror in new[] { false, true })
            {
                var g = new GearMesh();
                if (mirror) g.Push(Matrix4x4.Scale(new Vector3(-1f, 1f, 1f)));
                switch (prim)
                {
                    case "box": g.Box(Vector3.zero, new Vector3(0.2f, 0.3f, 0.4f), s_mat); break;
                    case "ball": g.Ball(Vector3.zero, 0.1f, s_mat, 24); break;
                    case "tube": g.Tube(Vector3.zero, Vector3.up, 0.1f, 0.1f, s_mat, 32); break;
                    case "torus": g.Torus(Vector3.zero, Vector3.up, 0.3f, 0.05f, s_mat, 32, 16); break;
                }
                g.Pop();
                // The triangles already agree with the normals: nothing to turn.
                Assert.Equal(0, g.FixWinding());
                Mesh m = g.Build("t");
                Assert.Equal(0, OpenEdges(m));
                Assert.InRange(Volume(m) / volume, 0.96, 1.0001);
            }
        }

        /// <summary>
        /// Job 1: a part closes up and faces outward; its mirrored copy is the same part turned over x, still facing out.
        /// One row per way a part is built that the primitives below don't cover: a lofted tube (flame, whose width
        /// once came out wrong) and an ellipsoid (jaw).
        /// </summary>
        [Theory]
        [InlineData("jaw")]
        [InlineData("flame")]
        public void RacePartsCloseAndMirrorOverX(string kind)
        {
            var p = new LookPart { Kind = kind, Curl = 30f };
            GearBody body = GearBody.Reference();
            Mesh a = FefRaceParts.Build(p, FefRaceParts.Fit(body, p, "Head", Vector3.zero, Quaternion.identity, false), 0, out _);
            Mesh b = FefRaceParts.Build(p, FefRaceParts.Fit(body, p, "Head", Vector3.zero, Quaternion.identity, true), 0, out _);
            AssertMesh(a, kind);
            Assert.Equal(0, OpenEdges(a));
            Assert.True(Volume(a) > 0, kind + " faces inward");
            Assert.Equal(a.vertices.Select(v => new Vector3(-v.x, v.y, v.z)), b.vertices);
            Assert.Equal(Volume(a), Volume(b), 9);
        }

        /// <summary>Job 1: the body's girth, measured by slicing, for fitting parts and gear.</summary>
        [Fact]
        public void SlicingAGearTubeMeasuresItsGirthOnceTheSeamIsWelded()
        {
            var g = new GearMesh();
            g.Tube(Vector3.zero, Vector3.up, 0.1f, 0.1f, s_mat, 64);
            g.Tube(Vector3.zero, Vector3.up, 0.03f, 0.03f, s_mat, 64);
            Vector3[] v = g.V.ToArray();
            int[] t = g.T.SelectMany(x => x).ToArray();
            Vector3 mid = new Vector3(0f, 0.5f, 0f);

            // The loft doubles its seam column, so an unwelded cut is an open chain.
            Assert.All(FefSliceMath.Slice(v, t, mid, Vector3.up, Vector3.right, null), l => Assert.True(l.Open));
            List<FefSliceMath.Loop> ls = FefSliceMath.Slice(v, FefSliceMath.Weld(v, t), mid, Vector3.up, Vector3.right, null);
            Assert.Equal(2, ls.Count);
            int big = ls[0].Area > ls[1].Area ? 0 : 1, small = 1 - big;
            FefSliceMath.Loop outer = ls[big];
            Assert.False(outer.Open);
            Assert.InRange(outer.Perimeter / (2f * Mathf.PI * 0.1f), 0.99f, 1f);
            Assert.InRange(outer.Area / (Mathf.PI * 0.01f), 0.99f, 1f);
            Assert.InRange(outer.Width, 0.199f, 0.201f);
            // The inner ring is held by the outer one; the waist is the outermost ring round the spine.
            Assert.Equal((big, -1), (ls[small].Parent, outer.Parent));
            Assert.Equal(small, FefSliceMath.Innermost(ls, mid));
            Assert.Equal(big, FefSliceMath.SpineLoop(ls, mid));
            Assert.Equal(-1, FefSliceMath.Innermost(ls, new Vector3(0.5f, 0.5f, 0f)));
        }

        /// <summary>Job 40: a fit switch answers from the armour row, then the body row, then the default; a dev override beats them all.</summary>
        [Fact]
        public void AFitSwitchResolvesArmourRowThenBodyRowThenDefault()
        {
            RaceModel.FitDevClear();
            try
            {
                string body = RaceModel.FitKeyOf("Goliath", 0), iron = RaceModel.FitKeyArmOf(body, "ArmorIronChest");
                Assert.Equal(("goliath_m", "goliath_m@iron", "goliath_f"), (body, iron, RaceModel.FitKeyOf("Goliath", 1)));
                Assert.True(RaceModel.FitFor(FitSw.Girth, body));
                Assert.False(RaceModel.FitFor(FitSw.Girth, iron));
                Assert.True(RaceModel.FitFor(FitSw.RingFine, iron));
                Assert.Equal("row goliath_m", RaceModel.FitSource(FitSw.RingFine, iron));
                Assert.False(RaceModel.FitFor(FitSw.RingFine, RaceModel.FitKeyOf("Goliath", 1)));
                Assert.True(RaceModel.FitFor(FitSw.HardPart, RaceModel.FitKeyOf("Orc", 0)));
                Assert.False(RaceModel.FitFor(FitSw.HardPart, RaceModel.FitKeyOf("Stonekin", 1)));
                Assert.Equal("default", RaceModel.FitSource(FitSw.HardPart, RaceModel.FitKeyOf("Orc", 0)));

                RaceModel.FitDevSet(FitSw.RingFine, false);
                Assert.False(RaceModel.FitFor(FitSw.RingFine, body));
                Assert.Equal("dev", RaceModel.FitSource(FitSw.RingFine, body));
                RaceModel.FitDevClear();
                Assert.True(RaceModel.FitFor(FitSw.RingFine, body));
            }
            finally
            {
                RaceModel.FitDevClear();
            }
        }

        private static void AssertMesh(Mesh m, string what = "")
        {
            Assert.True(m != null && m.vertexCount > 0, what);
            Vector3[] v = m.vertices;
            Assert.True(v.All(p => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z)), what + " has a vertex that is not a number");
            int tris = 0;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int[] t = m.GetTriangles(s);
                Assert.True(t.Length % 3 == 0 && t.All(i => i >= 0 && i < v.Length), what + " submesh " + s);
                tris += t.Length / 3;
            }
            Assert.True(tris > 0, what + " has no triangles");
        }

        /// <summary>The signed volume: positive when the triangles face outward.</summary>
        private static double Volume(Mesh m)
        {
            Vector3[] v = m.vertices;
            int[] t = m.triangles;
            double sum = 0;
            for (int i = 0; i < t.Length; i += 3) sum += Vector3.Dot(v[t[i]], Vector3.Cross(v[t[i + 1]], v[t[i + 2]]));
            return sum / 6.0;
        }

        /// <summary>Job 40: with a Cloak of Protection worn, the inventory's AC is the player's armour class, cloak
        /// included, not the one a creature of the player's health would have.</summary>
        [Fact]
        public void TheInventoryShowsThePlayersArmourClassWithTheCloakWorn()
        {
            Player me = Start.Host.LocalPlayer;
            try
            {
                m_game.Type("fef dev cmd equip FEF_SRD_CloakProtection");
                Assert.Equal(1, FefArmor.ItemAcBonus(me));
                if (!InventoryGui.IsVisible())
                {
                    m_game.Type("!key Tab");
                }
                m_game.Type("!click Inventory");
                Assert.Contains("\n" + FefArmor.AC(me) + "\nAC\n", m_game.Type("!screen"));
            }
            finally
            {
                m_game.Type("!key Tab");
                foreach (ItemDrop.ItemData item in me.GetInventory().GetAllItems().FindAll(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_SRD_CloakProtection"))
                {
                    me.UnequipItem(item, false);
                    me.GetInventory().RemoveItem(item);
                }
            }
        }

        /// <summary>Job 33: the sahuagin of a sea raid, who fight with their claws (the unarmed strike), close to their
        /// reach and roll to hit the player.</summary>
        [Fact]
        public void TheSahuaginOfASeaRaidComeToBlows()
        {
            Player me = Start.Host.LocalPlayer;
            Vector3 from = me.transform.position;
            var before = Character.GetAllCharacters().ToList();
            try
            {
                m_game.Type("!goto 0 4900");
                Assert.Contains("sahuagin climb out of the shallows", m_game.Type("fef sea raid"));
                m_game.Type("!goto Sahuagin"); // they climb out 25-60 m away, past their sight at times
                FefArmor.LastLine = null;
                for (int i = 0; i < 20 && FefArmor.LastLine == null; i++)
                {
                    m_game.Type("!wait 0.5");
                }
                Assert.StartsWith("Sahuagin attacks: d20", FefArmor.LastLine);
            }
            finally
            {
                foreach (Character c in Character.GetAllCharacters().Except(before).ToList())
                {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
                me.SetHealth(me.GetMaxHealth());
                m_game.Type(FormattableString.Invariant($"!goto {from.x} {from.z}"));
            }
        }

        /// <summary>Edges, once vertices within a micrometre are joined, not matched by exactly one opposite edge.</summary>
        private static int OpenEdges(Mesh m)
        {
            Vector3[] v = m.vertices;
            int[] first = new int[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                first[i] = i;
                for (int j = 0; j < i; j++)
                    if ((v[i] - v[j]).sqrMagnitude < 1e-12f) { first[i] = first[j]; break; }
            }
            int[] w = m.triangles.Select(i => first[i]).ToArray();
            var edges = new Dictionary<(int, int), int>();
            for (int i = 0; i < w.Length; i += 3)
            {
                if (w[i] == w[i + 1] || w[i + 1] == w[i + 2] || w[i] == w[i + 2]) continue;
                for (int k = 0; k < 3; k++)
                {
                    var e = (w[i + k], w[i + (k + 1) % 3]);
                    edges[e] = edges.TryGetValue(e, out int n) ? n + 1 : 1;
                }
            }
            return edges.Count(kv => kv.Value != 1 || !edges.ContainsKey((kv.Key.Item2, kv.Key.Item1)));
        }
    }
}
