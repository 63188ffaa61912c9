using System.Linq;
using FairyRace;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The item models an SRD item's prefab takes (FefSrdItems hands them to FefPotionModels.ApplyPotion).</summary>
    [Collection("game")]
    public class ModelTests
    {
        public ModelTests(StartedGame game)
        {
        }

        /// <summary>The tier-1 potions and the spellcasting foci each get a model of their own, not the generic bottle.</summary>
        [Fact]
        public void TierOnePotionsAndFociGetTheirOwnModels()
        {
            Vector3[] bottle = FefPotionModels.Potion("NoSuchItem", Color.red).V.ToArray();
            foreach (string id in FefSrdItemsData.F1Ids.Concat(FefSrdItemsData.F12Ids))
            {
                GearMesh m = FefPotionModels.Potion(id, Color.red);
                Assert.False(m.Empty, id);
                Assert.False(m.V.SequenceEqual(bottle), id + " is the generic bottle");
            }
        }

        /// <summary>
        /// A creature another peer owns, flying in the given mode high over the ground, with a 1 s flap clip (no glide
        /// clip) on its rig and two wing bones but no hand or hips bones.
        /// </summary>
        private static GameObject Flyer(FefHippoFlight.Mode mode, float climb, out Transform wing)
        {
            var go = new GameObject("tmp61_flyer");
            go.transform.position = new Vector3(500f, 200f, 500f);
            ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
            zdo.SetOwner(987654321L);
            zdo.Set(FefHippoFlight.ZHash, (int)mode);
            var body = go.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.velocity = new Vector3(0f, climb, 0f);
            go.AddComponent<Character>();
            var rig = new GameObject("rig");
            rig.transform.SetParent(go.transform, false);
            rig.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
            {
                animationClips = new[] { new AnimationClip { name = "HG_WingFlap", length = 1f } },
            };
            wing = null;
            foreach (string n in new[] { "wing.L", "wing.R" })
            {
                var bone = new GameObject(n).transform;
                bone.SetParent(rig.transform, false);
                bone.localPosition = new Vector3(n.EndsWith(".L") ? -0.5f : 0.5f, 0.2f, 0f);
                bone.localRotation = Quaternion.Euler(0f, 0f, 30f);
                wing = wing ?? bone;
            }
            go.AddComponent<FefHippogriffWings>();
            return go;
        }

        private static int BeatsIn600Frames(float climb)
        {
            GameObject go = Flyer(FefHippoFlight.Mode.Flap, climb, out _);
            try
            {
                int beats0 = FefHippoSounds.Beats;
                Start.Host.RunFrames(600);
                return FefHippoSounds.Beats - beats0;
            }
            finally { Object.Destroy(go); Start.Host.RunFrames(1); }
        }

        [Fact]
        public void EachWingBeatSoundsOnceAtEveryFlapSpeed()
        {
            // Ten seconds of a 1 s clip with two beats a cycle: climbing at 4 plays it at 1.4x, level flight at 0.8x.
            Assert.InRange(BeatsIn600Frames(4f), 27, 29);
            Assert.InRange(BeatsIn600Frames(0f), 15, 17);
        }

        [Fact]
        public void AGlideWithoutGlideClipOrHandBonesKeepsTheWingsInPlace()
        {
            GameObject go = Flyer(FefHippoFlight.Mode.Glide, 0f, out Transform wing);
            try
            {
                Vector3 pos = wing.localPosition;
                Quaternion rot = wing.localRotation;
                Start.Host.RunFrames(60);
                Assert.True(Vector3.Distance(pos, wing.localPosition) < 1e-4f, "wing moved to " + wing.localPosition);
                Assert.True(Quaternion.Angle(rot, wing.localRotation) < 0.1f, "wing turned to " + wing.localRotation.eulerAngles);
            }
            finally { Object.Destroy(go); Start.Host.RunFrames(1); }
        }

        [Fact]
        public void TheGreatHelmsPlumeStaysAboutAsWideAsTheHelm()
        {
            var m = new GearMesh();
            FefArmoryModels.Helm(m, "PlateHelm", Vector3.zero, 0.09f, 0.11f, 0.1f, 1f);
            Bounds b = m.Bounds();
            // The shell is 2 * 0.09 * 1.12 ≈ 0.2 m wide; its brass trim and rivets add a few millimetres.
            Assert.InRange(b.size.x, 0.15f, 0.25f);
        }
    }
}
