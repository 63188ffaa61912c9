/*
 * Declares the shared static data for the gear builders: material presets for steel, brass, iron,
 * leather, quilted underlayers and bow parts, plus the string id lists for weapons, relics, relic
 * shields, emblems and armour sets. It also holds mutable shared state: the bowstring attach-point
 * dictionary, the FitCloth and FitBody float lists, the s_piece string and the fold parameters.
 * Because these are static members of a partial class, every part of the class and every caller
 * reads and writes the same instances.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // Procedural gear models (helmets, shields, cloaks) and heraldry shield textures.
    public static partial class FefArmoryModels
    {
        // ------------------------------------------------------------ materials
        static readonly GearMat Steel = new GearMat(new Color(0.45f, 0.49f, 0.55f), 0.5f, 0.6f);
        /// <summary>
        /// Within this file, static field initializers run in textual order, so MakePlateSteel runs
        /// after Steel is set. The language does not fix this order relative to fields declared in
        /// other parts of the partial class, so MakePlateSteel must not rely on those fields
        /// already being initialized.
        /// </summary>
        static readonly GearMat PlateSteel = MakePlateSteel();
        static readonly GearMat PolishedKeel = new GearMat(new Color(0.62f, 0.64f, 0.68f), 0.9f, 0.85f);
        static readonly GearMat DarkSteel = new GearMat(new Color(0.36f, 0.37f, 0.38f), 0.35f, 0.5f);
        static readonly GearMat Brass = new GearMat(new Color(0.74f, 0.56f, 0.27f), 0.75f, 0.5f, 0, "plate");
        static readonly GearMat Iron = new GearMat(new Color(0.34f, 0.34f, 0.36f), 0.7f, 0.35f, 0, "plate");
        /// <summary>Per-model bowstring attach points.</summary>
        public static readonly Dictionary<string, Vector3[]> RelicBowNocks = new Dictionary<string, Vector3[]>();
        public static readonly GearMat BowString = new GearMat(new Color(0.88f, 0.84f, 0.72f), 0, 0.2f);
        public static readonly GearMat ProdSteel = GearMat.Metal_(new Color(0.70f, 0.73f, 0.77f), 0.74f);
        public static readonly GearMat BoltWood = GearMat.Wood(new Color(0.6f, 0.5f, 0.35f));
        /// <summary>
        /// The readonly modifier only fixes the array reference; any caller can still overwrite an
        /// element, and that change is then seen by every user of the array.
        /// </summary>
        public static readonly string[] Emblems = { "plain", "dragon", "wolf", "tree", "sun", "raven", "tower" };
        public static readonly string[] Sets = { "StuddedLeather", "ChainShirt", "Breastplate", "HalfPlate", "Plate" };
        /// <summary>
        /// A single static string shared by the whole class, so any code that sets it changes the
        /// value every later reader sees.
        /// </summary>
        private static string s_piece = "";

        static readonly GearMat DarkLeather = new GearMat(new Color(0.16f, 0.10f, 0.07f), 0, 0.3f, 0, "leatherstitch");
        static readonly GearMat Under = new GearMat(new Color(0.40f, 0.35f, 0.29f), 0, 0.1f, 0, "quilt");
        static readonly GearMat UnderLight = new GearMat(new Color(0.58f, 0.52f, 0.43f), 0, 0.1f, 0, "quilt");
        static readonly GearMat UnderSleeve = new GearMat(new Color(0.58f, 0.52f, 0.43f), 0, 0.1f, 0, "quiltsleeve");
        static readonly GearMat Strap = new GearMat(new Color(0.20f, 0.12f, 0.08f), 0, 0.3f, 0, "leatherstitch");
        /// <summary>
        /// These id lists are independent, and an id can appear in several of them: Dart is in this
        /// list, in LaneF13Ids and in LaneF13bIds.
        /// </summary>
        public static readonly string[] F13Ids =
        {
            "Greatsword", "Shortsword", "Flail", "Morningstar", "Handaxe", "Sickle",
            "WarPick", "LightHammer", "Javelin", "Sling", "Dart"
        };

        public static readonly string[] LaneF13Ids =
        {
            "TowerShield", "HandCrossbow", "Dart", "Handaxe", "WarPick"
        };

        static readonly GearMat ForgedSteel = new GearMat(new Color(0.31f, 0.34f, 0.39f), 0.4f, 0.45f);
        public static readonly string[] LaneRestIds = { "Whip", "Morningstar", "Flail", "Handaxe" };
        public static readonly string[] LaneF13bIds =
        {
            "Sling", "Warhammer", "Halberd", "Javelin", "Rapier", "Glaive",
            "Trident", "Greatsword", "LightHammer", "Scimitar", "Quarterstaff", "Shortsword", "Sickle", "Dart"
        };
        public static readonly string[] RelicIds =
        {
            "RelicSunBlade", "RelicDefender", "RelicLuckBlade", "RelicTidecaller"
        };
        public static readonly string[] Relic2Ids =
        {
            "RelicScimitarOfSpeed", "RelicWyrmfang", "RelicDwarvenThrower", "RelicMaceOfTerror",
            "RelicGravewarden", "RelicOathbow", "RelicStormcaller"
        };
        public static readonly string[] RelicShieldIds =
        {
            "RelicRimeheart", "RelicDawnplate", "RelicWyrmscaleAegis", "RelicAnimatedShield", "RelicLastStand"
        };
        public static readonly GearMat StormString = GearMat.Shine(new Color(0.8f, 0.93f, 1f), 1.8f);
        /// <summary>
        /// Seven points running clockwise from the top-left corner, mirrored about x = 0. They span
        /// x from -0.05 to 0.05 and y from -0.07 to 0.05, giving a scale 0.1 wide and 0.12 tall
        /// that narrows to a single point at (0, -0.07).
        /// </summary>
        static readonly List<Vector2> WyrmScaleOutline = new List<Vector2>
        {
            new Vector2(-0.044f, .05f), new Vector2(.044f, .05f), new Vector2(.05f, .005f),
            new Vector2(.03f, -.04f), new Vector2(0, -.07f), new Vector2(-.03f, -.04f), new Vector2(-.05f, .005f)
        };
        /// <summary>
        /// These lists start empty and are public and mutable, so whatever writes to them shares
        /// the contents with every other reader.
        /// </summary>
        public static readonly List<float> FitCloth = new List<float>();
        public static readonly List<float> FitBody = new List<float>();
        // foldU/foldV/foldSharp parameterise the fold count/sharpness.
        static float foldU = 4f, foldV = 3f, foldSharp = 1f;

        /// <summary>One ring of a folded cloth tube: centre, radial axes and fold amount.</summary>
        private struct FoldRing
        {
            public Vector3 C;
            public Vector3 X;
            public Vector3 Y;
            public float Fold;
        }
    }
}
