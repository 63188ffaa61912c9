/*
 * Gives every static switch, tunable, cache and lookup table of the partial RaceModel class its
 * starting value, all from one static constructor. The runtime runs that constructor once, before
 * the first access to any static member, so these values are shared by every caller and stay in
 * force until other code assigns new ones. Plain flags and numbers come first, grouped by the name
 * prefix of each feature. Collections meant to be filled later start empty, and most report
 * strings start as "". Per-race tables are keyed by prefab-style names such as
 * "FEF_Race_Bugbear_M", or by shorter lowercase-sex keys such as "Halfling_m".
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    public static partial class RaceModel
    {
        /// <summary>
        /// Assignments run top to bottom, once, under the runtime's type-initialisation lock. Any
        /// exception here, such as a duplicate key in one of the dictionary initialisers below
        /// (each entry is an Add call, which throws ArgumentException on a repeat), surfaces as
        /// TypeInitializationException. After that failure, every later touch of RaceModel throws
        /// again for the rest of the process. So when editing a table, keep its keys unique.
        /// </summary>
        static RaceModel()
        {
            HideArmour = true;
            TrisMap = false;
            HideHelmets = true;
            HideCirclets = true;
            ClearanceRule = false;
            // Each Last* report string starts empty, so a report read before its feature has run
            // shows nothing. LastWaistHide and LastWaistIslands further down are the exceptions:
            // they start with a "not run" text.
            LastClearance = "";
            ClearanceReach = 0.12f;
            ClearancePush = 0.3f;
            // This is a fresh, empty list. Entries only appear once other code adds them, and
            // nothing here caps its length.
            ClearanceLog = new List<string>();
            ClothFit = true;
            // The default scale of 1 sits inside the ClothFitMin..ClothFitMax window of 0.7 to
            // 1.25 set just below.
            ClothFitScale = 1f;
            ClothFitMin = 0.7f;
            ClothFitMax = 1.25f;
            ClothSimMaxCarryCm = 15f;
            LastClothFit = "";
            // Starts empty and is keyed by an int. Entries persist for the life of the process
            // unless code removes them.
            s_clothBase = new Dictionary<int, Vector3>();
            CoverHide = true;
            CoverMarginCm = 1.5f;
            CoverJitterCm = 0f;
            CoverErode = 1;
            LastCover = "";
            CoverPaintKeep = true;
            CoverBridge = false;
            CoverBridgeW = 0.25f;
            CoverBridgeDrop = 0.25f;
            CoverWeb = true;
            CoverWebSide = 0.3f;
            CoverWebDrop = 0.8f;
            LastCoverWeb = "";
            LastSkirtMask = "";
            CoverPassInward = true;
            CoverPaintDenseCm = 0f;
            Enabled = true;
            // Problem and HiddenParts start empty, alongside Enabled being true.
            Problem = "";
            HiddenParts = "";
            // Both collections use the default string comparer, which is ordinal and
            // case-sensitive. "FEF_Race_Orc_M" and "fef_race_orc_m" would therefore be different
            // keys.
            s_src = new Dictionary<string, GameObject>();
            s_missing = new HashSet<string>();
            // Keys follow the prefab naming, and Orc uses "FEF_Race_OrcMale"/"FEF_Race_OrcFemale"
            // rather than the _M/_F form, matching the Orc row in Rows. The last two arguments of
            // every entry are the literals 30 and 70, the same numbers GripThumbPhi and
            // GripThumbBeta get further down. Because they are literals, changing those fields
            // does not change these rows. Lionfolk is the one entry whose Same arguments are all
            // 1.
            FistSpecs = new Dictionary<string, FistSpec>
            {
                { "FEF_Race_Bugbear_M", new FistSpec(Same(0.95f, 0.9f, 0.5f), 1f, 30f, 70f) },
                { "FEF_Race_Glidefolk_M", new FistSpec(Same(1f, 0.95f, 0.75f), 1f, 30f, 70f) },
                { "FEF_Race_DragonbornRed_M", new FistSpec(Same(0.95f, 0.9f, 0.6f), 1f, 30f, 70f) },
                { "FEF_Race_DragonbornWhite_M", new FistSpec(Same(0.95f, 0.9f, 0.6f), 1f, 30f, 70f) },
                { "FEF_Race_OrcMale", new FistSpec(Same(0.95f, 0.9f, 0.6f), 1f, 30f, 70f) },
                { "FEF_Race_OrcFemale", new FistSpec(Same(0.95f, 0.9f, 0.6f), 1f, 30f, 70f) },
                { "FEF_Race_Halfling_M", new FistSpec(Same(0.95f, 0.9f, 0.6f), 1f, 30f, 70f) },
                { "FEF_Race_SturdyHalfling_F", new FistSpec(Same(0.95f, 0.9f, 0.6f), 1f, 30f, 70f) },
                { "FEF_Race_Lionfolk_M", new FistSpec(Same(1f, 1f, 1f), 1f, 30f, 70f) }
            };
            FitSockets = true;
            // Only two prefabs have an entry. Reading any other prefab with the indexer would
            // throw KeyNotFoundException, so a lookup for an arbitrary race needs TryGetValue or
            // ContainsKey.
            HandScaleChain = new Dictionary<string, float>
            {
                { "FEF_Race_Bugbear_M", 2.01f },
                { "FEF_Race_Goliath_M", 2.22f }
            };
            WeaponFit = false;
            WeaponFitLo = 0.6f;
            WeaponFitHi = 1.25f;
            LastFit = "";
            // These four names are exactly the suffixes that appear after "@" in the FitRows keys
            // below, for example "Kobold_m@padded" or "DeepGnome_f@carapace".
            FitArmourFamilies = new string[] { "bronze", "iron", "padded", "carapace" };
            // This array has 19 flags. Only the entries at indices 6, 7 and 8 are true; the first
            // six and the last ten are false.
            FitDefaults = new bool[] { false, false, false, false, false, false, true, true, true, false, false, false, false, false, false, false, false, false, false };
            // Each row is wrapped by R and starts with a key of the form Race_sex, with lowercase
            // m or f, optionally followed by "@family" from FitArmourFamilies. The remaining
            // strings are feature tokens. Some tokens start with "-", as in "-Girth" and
            // "-HardPart". A race can have both a plain row and family rows, for example
            // "Halfling_m" and "Halfling_m@iron". Because this is an array rather than a
            // dictionary, a duplicate key would not throw here, and row order is preserved.
            FitRows = new string[][]
            {
                R(new string[] { "Gnome_m", "CollarFit" }),
                R(new string[] { "SturdyHalfling_m", "CollarFit" }),
                R(new string[] { "Kobold_m", "CollarFit" }),
                R(new string[] { "DeepGnome_m", "CollarFit" }),
                R(new string[] { "DeepGnome_f", "CollarFit" }),
                R(new string[] { "WoodlandGnome_m", "CollarFit" }),
                R(new string[] { "WoodlandGnome_f", "CollarFit" }),
                R(new string[] { "Halfling_m", "CollarFit" }),
                R(new string[] { "Halfling_f", "CollarFit", "SkirtMask" }),
                R(new string[] { "Goblin_m", "CollarFit" }),
                R(new string[] { "Goblin_f", "CollarFit" }),
                R(new string[] { "Gnome_f", "CollarFit" }),
                R(new string[] { "SturdyHalfling_f", "CollarFit", "SkirtMask" }),
                R(new string[] { "Kobold_f", "CollarFit" }),
                R(new string[] { "HalfOrc_m", "SqueezeSmooth", "SkirtMask" }),
                R(new string[] { "Duergar_m", "SqueezeSmooth", "SkirtMask" }),
                R(new string[] { "Bugbear_m", "SqueezeSmooth", "PaintSmooth", "Girth" }),
                R(new string[] { "Goliath_m", "RingFine", "SqueezeSmooth", "PaintSmooth", "Girth" }),
                R(new string[] { "Dwarf_m", "SkirtMask", "SqueezeSmooth" }),
                R(new string[] { "Dwarf_f", "SkirtMask" }),
                R(new string[] { "Orc_m", "SkirtMask" }),
                R(new string[] { "HalfElf_m", "RingFit" }),
                R(new string[] { "HalfElf_m@iron", "TrunkReach" }),
                R(new string[] { "DragonbornRed_f@iron", "TrunkReach" }),
                R(new string[] { "Firbolg_m", "SkirtMask" }),
                R(new string[] { "Firbolg_f", "SkirtMask" }),
                R(new string[] { "Lionfolk_m", "SkirtMask" }),
                R(new string[] { "Lionfolk_f", "SkirtMask" }),
                R(new string[] { "Runeforged_m", "SkirtMask" }),
                R(new string[] { "Tuskfolk_m", "SkirtMask" }),
                R(new string[] { "Tuskfolk_f", "SkirtMask" }),
                R(new string[] { "Aesborn_f", "SkirtMask" }),
                R(new string[] { "Duergar_f", "SkirtMask" }),
                R(new string[] { "Windkin_f", "SkirtMask" }),
                R(new string[] { "Skyfolk_m", "SkirtMask" }),
                R(new string[] { "Serpentblood_m", "SkirtMask" }),
                R(new string[] { "ShadowElf_m", "SkirtMask" }),
                R(new string[] { "Mindwarden_m", "SkirtMask" }),
                R(new string[] { "Minotaur_m", "SkirtMask" }),
                R(new string[] { "SeasonElf_m", "SkirtMask" }),
                R(new string[] { "HighlandDwarf_f", "SkirtMask" }),
                R(new string[] { "HighElf_f", "SkirtMask" }),
                R(new string[] { "DragonbornRed_m", "SkirtMask" }),
                R(new string[] { "Drow_f", "SkirtMask" }),
                R(new string[] { "Emberkin_m", "SkirtMask" }),
                R(new string[] { "HighlandDwarf_m", "SkirtMask" }),
                R(new string[] { "MoonbloodHide_m", "SkirtMask" }),
                R(new string[] { "Runeforged_f", "SkirtMask" }),
                R(new string[] { "SeasonElf_f", "SkirtMask" }),
                R(new string[] { "Skyfolk_f", "SkirtMask" }),
                R(new string[] { "Triton_m", "SkirtMask" }),
                R(new string[] { "Glidefolk_f", "SkirtMask" }),
                R(new string[] { "Lizardfolk_f", "SkirtMask" }),
                R(new string[] { "Witchblood_f", "SkirtMask" }),
                R(new string[] { "Halfling_m@iron", "RingFit" }),
                R(new string[] { "Halfling_m@bronze", "RingFit" }),
                R(new string[] { "Halfling_m@padded", "RingFit" }),
                R(new string[] { "Kobold_m@iron", "RingFit" }),
                R(new string[] { "Kobold_m@bronze", "RingFit" }),
                R(new string[] { "Kobold_m@padded", "RingFit" }),
                R(new string[] { "Orc_m@iron", "RingFit" }),
                R(new string[] { "Orc_m@bronze", "RingFit" }),
                R(new string[] { "DeepGnome_m@iron", "RingFit" }),
                R(new string[] { "DeepGnome_m@bronze", "RingFit" }),
                R(new string[] { "DeepGnome_m@padded", "RingFit" }),
                R(new string[] { "DeepGnome_m@carapace", "RingFit" }),
                R(new string[] { "DeepGnome_f@iron", "RingFit" }),
                R(new string[] { "DeepGnome_f@bronze", "RingFit" }),
                R(new string[] { "DeepGnome_f@padded", "RingFit" }),
                R(new string[] { "DeepGnome_f@carapace", "RingFit" }),
                R(new string[] { "Catfolk_m@bronze", "RingFit" }),
                R(new string[] { "Goliath_m@carapace", "RingFit" }),
                R(new string[] { "Aesborn_f@carapace", "RingFit" }),
                R(new string[] { "Bugbear_f@carapace", "RingFit" }),
                R(new string[] { "Goliath_m@iron", "-Girth", "RingFit" }),
                R(new string[] { "Stonekin_m", "-HardPart" }),
                R(new string[] { "Stonekin_f", "-HardPart" })
            };
            // Runs after FitArmourFamilies, FitDefaults and FitRows have been assigned, and its
            // return value becomes the starting value of s_fitDev.
            s_fitDev = NewFitDev();
            BootHideFoot = true;
            BootHideArmourFoot = true;
            // Holds a single armour name. Being an array, it can be widened by adding entries
            // without changing its type.
            BootArmourNotBoot = new string[] { "Padded_Grieves" };
            FootHideLiftM = 0.06f;
            BootTrace = false;
            BootDiagNoGrow = false;
            BootDiagNoPatch = false;
            BootDiagNoIslands = false;
            FootHideWeight = 0.5f;
            ForearmTwist = true;
            // Both override strings start empty, next to ForearmTwist being on.
            ForearmTwistProblem = "";
            ForearmModeOverride = "";
            GearArms = true;
            // These Ga* distances and fractions all take plain literal defaults. GaUpperIn is on
            // and GaAxial is off.
            GaTolCm = 1.5f;
            GaClearCm = 0.3f;
            GaMaxOffCm = 3f;
            GaBandCm = 1.5f;
            GaBandForeCm = 1.2f;
            GaPauldronT = 0.33f;
            GaPct = 0.72f;
            GaTaper = 0.15f;
            GaUpperIn = true;
            GaAxial = false;
            GaVanillaForeM = 0.26f;
            GaAxialMin = 0.45f;
            GaBandSpan = 0.5f;
            LastArmFit = "";
            // Starts empty and grows only as other code appends to it.
            ArmFitLog = new List<string>();
            GearBake = false;
            LastBake = "";
            GearFit = false;
            GearGapCm = 1.2f;
            GfRay = false;
            // Takes its default from SqueezeT6Limit rather than from a literal. ArmShellTile, two
            // slots of RelaxedFinger and the X offset of FEF_Race_Harefolk_F in HoldOffsets read
            // the same value, so changing SqueezeT6Limit moves all of these defaults together.
            GfRayCarryCm = SqueezeT6Limit;
            GfTailFrac = 0.5f;
            GfRayLog = new List<string>();
            GfRaceFloorCm = 0.5f;
            GearMinCm = 0.6f;
            GearCapCm = 2.6f;
            GearCapLegCm = 4f;
            // LastGear holds plain strings, while LastGearFac pairs a string with a Vector2. Both
            // start empty.
            LastGear = new List<string>();
            LastGearFac = new List<KeyValuePair<string, Vector2>>();
            // Each bone maps to the next bone along its chain: Hips → Spine → Spine1 → Spine2 →
            // Neck → Head down the spine, Shoulder → Arm → ForeArm → Hand down each arm, and UpLeg
            // → Leg → Foot down each leg. "Head" is present but maps to null, so a successful
            // lookup can still return null. Hand and Foot are not keys at all.
            GfAxis = new Dictionary<string, string>
            {
                { "Hips", "Spine" },
                { "Spine", "Spine1" },
                { "Spine1", "Spine2" },
                { "Spine2", "Neck" },
                { "Neck", "Head" },
                { "Head", null },
                { "LeftShoulder", "LeftArm" },
                { "RightShoulder", "RightArm" },
                { "LeftArm", "LeftForeArm" },
                { "RightArm", "RightForeArm" },
                { "LeftForeArm", "LeftHand" },
                { "RightForeArm", "RightHand" },
                { "LeftUpLeg", "LeftLeg" },
                { "RightUpLeg", "RightLeg" },
                { "LeftLeg", "LeftFoot" },
                { "RightLeg", "RightFoot" }
            };
            // The GfAnchor* values mix fractions and centimetre-named lengths. GfAnchorBodyMin is
            // the only int among them.
            GfAnchorFlexFrac = 0.18f;
            GfAnchorHangCm = 6f;
            GfAnchorThickCm = 3f;
            GfAnchorBodyMin = 30;
            GfAnchorBodyFrac = 0.25f;
            GfAnchorRigidFrac = 0.35f;
            GfAnchorLayerFrac = 0.06f;
            LastAnchor = "";
            // The anchor counters start at 0, while LastAnchorIslandEdgeDev starts at -1, so its
            // starting value differs from the counters beside it.
            LastAnchorIslandEdgeDev = -1f;
            LastAnchorScaleMismatch = 0;
            LastAnchorWeldTris = 0;
            LastAnchorRingGroups = 0;
            LastAnchorRingInside = 0;
            LastAnchorRingFloat = 0;
            LastAnchorRigidGroups = 0;
            LastAnchorBodyVerts = 0;
            LastAnchorHangVerts = 0;
            GfCoherent = false;
            // GfCohSmallVerts and GfCohIter are ints, and the remaining GfCoh* values are floats.
            // All of them sit behind GfCoherent, which starts off.
            GfCohSmallVerts = 150;
            GfCohIter = 8;
            GfCohSmallCm = 25f;
            GfCohLambda = 0.5f;
            GfCohFloorCapCm = 2f;
            GfRayDiag = false;
            GfShoulderCarry = false;
            GfRayLocal = false;
            GfRayWindowCm = 3f;
            GfRayOtherCm = 0f;
            GearSqueeze = true;
            SqueezeSmooth = 0;
            SqueezeForce = null;
            LastSqueeze = "";
            // These three caches are keyed by string with the default case-sensitive comparer and
            // start empty. Entries stay until code removes them.
            SqueezeCache = new Dictionary<string, FefSqueezeResult>();
            ClothMasks = new Dictionary<string, bool[]>();
            SqueezeVerdicts = new Dictionary<string, FefSqVerdictResult>();
            GripCurl = false;
            LastGrip = "";
            GripAlongHandle = true;
            GripGuardGap = 0.003f;
            GripHinge = false;
            GripSeat = true;
            GripSeatTurn = true;
            GripOwnFinger = false;
            LastGripHinge = "";
            GripHingeWhy = "";
            // FingerFlexMax, GripFistShape and ThumbFlexMax each hold three values. Any code
            // indexing them by joint has to stay within indices 0 to 2.
            FingerFlexMax = new float[] { 90f, 110f, 80f };
            s_gripBoneLogged = new HashSet<string>();
            GripFistShape = new float[] { 0.95f, 0.85f, 0.65f };
            GripWristDrop = 0f;
            GripBladeTilt = 30f;
            GripFistClose = 0.9f;
            GripThumbClose = 1f;
            ThumbFlexMax = new float[] { 40f, 55f, 80f };
            GripUseDatum = false;
            GripThumbPhi = 30f;
            GripThumbBeta = 70f;
            GripThumbOpp = 70f;
            GripLines = new Dictionary<string, string>();
            // Only FEF_Race_Bugbear_F has an entry, so any other prefab finds no value here.
            GripSeatShip = new Dictionary<string, Vector2>
            {
                { "FEF_Race_Bugbear_F", new Vector2(0f, 0.04f) }
            };
            GripScaleToHand = true;
            // In these defaults GripHandScaleLo (0.7) is below GripHandScaleHi (1.45), and
            // GripHandScaleMax (3.2) lies above both.
            GripHandScaleLo = 0.7f;
            GripHandScaleHi = 1.45f;
            GripFistFixed = 0.98f;
            GripPommelMargin = 0.012f;
            // Starts empty and maps a string key to a float span.
            s_handleSpan = new Dictionary<string, float>();
            GripHandScaleMax = 3.2f;
            GripLastSize = "";
            MirrorFists = true;
            // Holds 15 values. The entries at indices 6 and 11 come from SqueezeT6Limit rather
            // than literals, so they follow any change to that value.
            RelaxedFinger = new float[] { 0f, 6f, 8f, 10f, 15f, 10f, SqueezeT6Limit, 16f, 11f, 14f, 17f, SqueezeT6Limit, 16f, 19f, 13f };
            RelaxedWrist = 8f;
            RelaxedThumbSpread = 20f;
            RelaxedSplayKeep = 0.5f;
            RelaxedHands = true;
            FistClosure = 0.6f;
            MirrorArms = true;
            HardSmoothRounds = 0;
            HardSmoothMin = 0.01f;
            LastHardSmooth = "";
            LastHdiag = "";
            FaceSkullOn = false;
            FaceNz = 0.5f;
            FaceChinPct = 0.03f;
            FaceTopPct = 0.98f;
            FaceBrowLo = 0.35f;
            FaceBrowHi = 0.85f;
            FaceOffC = 0.3f;
            FaceWin = 0.1f;
            FaceWPct = 0.9f;
            FaceH = 0f;
            FaceCentral = 99f;
            FaceMix = 0f;
            LastFaceDiag = "";
            // All four entries use the same value, 0.45. HelmetFlapNoNose below lists two of these
            // same four keys. A HashSet initialiser, unlike a dictionary one, would silently
            // ignore a repeated name instead of throwing.
            HelmetFlapCut = new Dictionary<string, float>
            {
                { "FEF_Race_Lizardfolk_M", 0.45f },
                { "FEF_Race_Lizardfolk_F", 0.45f },
                { "FEF_Race_Lionfolk_F", 0.45f },
                { "FEF_Race_Gnome_F", 0.45f }
            };
            HelmetFlapNoNose = new HashSet<string> { "FEF_Race_Lizardfolk_M", "FEF_Race_Lizardfolk_F" };
            // HeadNoseTry is an int and HeadFlapTry is a float, and both start at -1.
            HeadNoseTry = -1;
            HeadFlapTry = -1f;
            HeadHide = true;
            HeadHideIn = 0.01f;
            HeadHideOut = 0.05f;
            HeadHideCy = 0.45f;
            HeadHideTolMm = 2f;
            HeadHideTolDeg = 0.5f;
            // HeadMode is an int that starts at 2.
            HeadMode = 2;
            HeadSeat = true;
            HeadSeatGear = false;
            HeadClearance = 1.03f;
            RingFrac = 0.4f;
            // Each HeadRow is built with an object initialiser that sets Mm, Scale and Pitch, and
            // Pitch is 0 in every row. The keys "FEF_Race_Dragonborn*", "FEF_Race_DragonbornRed_*"
            // and "FEF_Race_Harefolk_*" contain a literal "*". A plain dictionary lookup with a
            // concrete prefab name such as "FEF_Race_DragonbornRed_M" will not find them, because
            // only the exact string matches.
            HeadSeats = new Dictionary<string, HeadRow>
            {
                { "FEF_Race_HalfElf_F", new HeadRow { Mm = new Vector3(0f, -42f, 0f), Scale = 1.22f, Pitch = 0f } },
                { "FEF_Race_HighElf_M", new HeadRow { Mm = new Vector3(0f, -40f, 0f), Scale = 1.2f, Pitch = 0f } },
                { "FEF_Race_Drow_F", new HeadRow { Mm = new Vector3(0f, -42f, 0f), Scale = 1.22f, Pitch = 0f } },
                { "FEF_Race_Dwarf_F", new HeadRow { Mm = new Vector3(0f, -40f, 0f), Scale = 1.2f, Pitch = 0f } },
                { "FEF_Race_HalfOrc_F", new HeadRow { Mm = new Vector3(0f, -40f, 0f), Scale = 1.2f, Pitch = 0f } },
                { "FEF_Race_Tiefling_M", new HeadRow { Mm = new Vector3(0f, -33f, 0f), Scale = 1.17f, Pitch = 0f } },
                { "FEF_Race_Catfolk_F", new HeadRow { Mm = new Vector3(0f, -30f, 0f), Scale = 1.15f, Pitch = 0f } },
                { "FEF_Race_Minotaur_M", new HeadRow { Mm = new Vector3(0f, -30f, 0f), Scale = 1.15f, Pitch = 0f } },
                { "FEF_Race_Halfling_M", new HeadRow { Mm = new Vector3(0f, -30f, 0f), Scale = 1.15f, Pitch = 0f } },
                { "FEF_Race_Kobold_M", new HeadRow { Mm = new Vector3(0f, -30f, 0f), Scale = 1.15f, Pitch = 0f } },
                { "FEF_Race_Goliath_M", new HeadRow { Mm = new Vector3(0f, -30f, 0f), Scale = 1.15f, Pitch = 0f } },
                { "FEF_Race_Satyr_M", new HeadRow { Mm = Vector3.zero, Scale = 0.81f, Pitch = 0f } },
                { "FEF_Race_MoonbloodFang_M", new HeadRow { Mm = Vector3.zero, Scale = 0.95f, Pitch = 0f } },
                { "FEF_Race_Lionfolk_M", new HeadRow { Mm = Vector3.zero, Scale = 1f, Pitch = 0f } },
                { "FEF_Race_Dragonborn*", new HeadRow { Mm = Vector3.zero, Scale = 0.78f, Pitch = 0f } },
                { "FEF_Race_Dwarf_M", new HeadRow { Mm = new Vector3(0f, -40f, 50f), Scale = 1.1f, Pitch = 0f } },
                { "FEF_Race_Lizardfolk_M", new HeadRow { Mm = new Vector3(0f, -30f, 20f), Scale = 1f, Pitch = 0f } },
                { "FEF_Race_Owlkin_M", new HeadRow { Mm = new Vector3(0f, -90f, 30f), Scale = 1.2f, Pitch = 0f } },
                { "FEF_Race_DragonbornRed_*", new HeadRow { Mm = new Vector3(0f, -30f, 50f), Scale = 0.88f, Pitch = 0f } },
                { "FEF_Race_HalfOrc_M", new HeadRow { Mm = new Vector3(0f, -40f, 20f), Scale = 1.35f, Pitch = 0f } },
                { "FEF_Race_OrcMale", new HeadRow { Mm = new Vector3(0f, -40f, 20f), Scale = 1.11f, Pitch = 0f } },
                { "FEF_Race_Bugbear_M", new HeadRow { Mm = new Vector3(0f, -90f, 40f), Scale = 1.67f, Pitch = 0f } },
                { "FEF_Race_Shellfolk_M", new HeadRow { Mm = new Vector3(0f, 200f, 0f), Scale = 0.5f, Pitch = 0f } },
                { "FEF_Race_Harefolk_*", new HeadRow { Mm = new Vector3(0f, -200f, 200f), Scale = 0.7f, Pitch = 0f } }
            };
            // This dictionary is separate from HeadSeats, so prefabs listed in both (Tiefling_M,
            // Minotaur_M, Lizardfolk_M, Lionfolk_M) keep two independent rows. Lionfolk_F is the
            // one row with a non-zero Pitch, -5.
            HeadFinal = new Dictionary<string, HeadRow>
            {
                { "FEF_Race_Tiefling_M", new HeadRow { Mm = new Vector3(0f, -100f, -70f), Scale = 1.3f, Pitch = 0f } },
                { "FEF_Race_Minotaur_M", new HeadRow { Mm = new Vector3(0f, -100f, -30f), Scale = 1.5f, Pitch = 0f } },
                { "FEF_Race_Gnome_M", new HeadRow { Mm = new Vector3(0f, -70f, -60f), Scale = 1.6f, Pitch = 0f } },
                { "FEF_Race_Lizardfolk_M", new HeadRow { Mm = new Vector3(0f, -28f, 20f), Scale = 1.4f, Pitch = 0f } },
                { "FEF_Race_Lionfolk_M", new HeadRow { Mm = new Vector3(0f, -20f, -80f), Scale = 1.7f, Pitch = 0f } },
                { "FEF_Race_Lizardfolk_F", new HeadRow { Mm = new Vector3(0f, -60f, -20f), Scale = 1.6f, Pitch = 0f } },
                { "FEF_Race_Lionfolk_F", new HeadRow { Mm = new Vector3(0f, -80f, -90f), Scale = 1.8f, Pitch = -5f } },
                { "FEF_Race_Gnome_F", new HeadRow { Mm = new Vector3(0f, -20f, -120f), Scale = 2.2f, Pitch = 0f } },
                { "FEF_Race_Emberkin_F", new HeadRow { Mm = new Vector3(0f, 0f, 0f), Scale = 0.93f, Pitch = 0f } },
                { "FEF_Race_Glidefolk_M", new HeadRow { Mm = new Vector3(0f, 0f, 0f), Scale = 2.2f, Pitch = 0f } }
            };
            HeadFinalTry = false;
            // Starts empty and shares HeadSeats' key and value types.
            HeadLive = new Dictionary<string, HeadRow>();
            LastHeadSeat = "";
            HeadDiag = false;
            LastHeadDiag = "";
            SkinColourOn = false;
            // SkinAlgo, SkinVotePasses and SkinMaskUse further down are ints, while the other
            // Skin* and Skull* tunables are floats or flags.
            SkinAlgo = 1;
            SkinChromaK = 3f;
            SkinChromaFloor = 0.03f;
            SkinLumLo = 0.5f;
            SkinLumHi = 1.8f;
            SkinVotePasses = 2;
            LastSkinMask = "";
            // Keyed by Mesh reference. A dictionary holding a Mesh key keeps that managed object
            // reachable until its entry is removed.
            s_skinMask = new Dictionary<Mesh, bool[]>();
            SkullBandLo = 0.12f;
            SkullBandHi = 0.4f;
            SkullWPct = 0.5f;
            SkullDLo = 0.15f;
            SkullDHi = 0.85f;
            SkullStrip = 0.4f;
            SkullClear = 0.88f;
            SkullYMix = 0.5f;
            SkullSkew = 1.4f;
            HeadLiningDrop = true;
            SkinMaskUse = 1;
            SkullRows = false;
            SkullFront = true;
            SkullRimBelow = 0.19f;
            SkullRimWin = 0.07f;
            SkullFrontPct = 0.9f;
            HelmWrap = false;
            HelmWrapOpenFace = false;
            HelmWrapGap = 0.01f;
            HelmWrapDrop = 0.75f;
            HelmFaceAlways = true;
            HelmWrapVer = 0;
            GearHide = true;
            GearHideCm = 2f;
            ShellHideNearCm = 5f;
            ShellHideWeight = 0.5f;
            LastHide = "";
            // Gives one Vector3 per prefab, with Orc again keyed as OrcMale/OrcFemale. The X
            // component for FEF_Race_Harefolk_F reads SqueezeT6Limit rather than a literal.
            // Prefabs without an entry get nothing from an indexer read except a
            // KeyNotFoundException, so callers need TryGetValue.
            HoldOffsets = new Dictionary<string, Vector3>
            {
                { "FEF_Race_Halfling_M", new Vector3(10f, 0f, 45f) },
                { "FEF_Race_Kobold_M", new Vector3(9f, 23.1f, -6.5f) },
                { "FEF_Race_Kobold_F", new Vector3(-1.7f, 21.9f, 7.4f) },
                { "FEF_Race_DragonbornGreen_M", new Vector3(4.9f, 13f, 33f) },
                { "FEF_Race_Goblin_M", new Vector3(19f, 17.1f, -0.6f) },
                { "FEF_Race_Balor_M", new Vector3(-3.3f, 17.8f, -0.6f) },
                { "FEF_Race_Goliath_F", new Vector3(31.9f, 13.5f, 0.6f) },
                { "FEF_Race_Bugbear_M", new Vector3(-10.3f, 9.9f, -1.9f) },
                { "FEF_Race_Glidefolk_M", new Vector3(10.6f, 10.5f, -4.3f) },
                { "FEF_Race_DragonbornRed_M", new Vector3(-17.4f, 15.7f, 30f) },
                { "FEF_Race_DragonbornWhite_M", new Vector3(-9.7f, 22.1f, 37.4f) },
                { "FEF_Race_Bugbear_F", new Vector3(22.1f, 16.9f, 4.5f) },
                { "FEF_Race_HalfOrc_F", new Vector3(26.2f, 27.5f, -2.9f) },
                { "FEF_Race_Lizardfolk_M", new Vector3(8.8f, 10.3f, 1.6f) },
                { "FEF_Race_Lizardfolk_F", new Vector3(2.4f, 5.7f, 0.6f) },
                { "FEF_Race_OrcFemale", new Vector3(-1.6f, 11.9f, 6.4f) },
                { "FEF_Race_HalfOrc_M", new Vector3(21.4f, 20f, 34f) },
                { "FEF_Race_OrcMale", new Vector3(-16.5f, 14.1f, 0.9f) },
                { "FEF_Race_Tiefling_M", new Vector3(19.3f, 20.5f, 1.8f) },
                { "FEF_Race_Tiefling_F", new Vector3(43.1f, 19f, 4.6f) },
                { "FEF_Race_Aesborn_M", new Vector3(41.7f, 19.2f, 4.6f) },
                { "FEF_Race_Aesborn_F", new Vector3(45.8f, 16.8f, 3.5f) },
                { "FEF_Race_Fairy_M", new Vector3(15.9f, 24.2f, 12.5f) },
                { "FEF_Race_Fairy_F", new Vector3(29.3f, 25f, 8.9f) },
                { "FEF_Race_Gnome_M", new Vector3(17.2f, 25.8f, 6.3f) },
                { "FEF_Race_Gnome_F", new Vector3(22.4f, 19.2f, -6.6f) },
                { "FEF_Race_DeepGnome_M", new Vector3(-3.6f, 24f, 6.8f) },
                { "FEF_Race_DeepGnome_F", new Vector3(13.4f, 40.3f, 7f) },
                { "FEF_Race_WoodlandGnome_M", new Vector3(4.1f, 48.1f, 0.8f) },
                { "FEF_Race_WoodlandGnome_F", new Vector3(3.8f, 23.9f, 3.1f) },
                { "FEF_Race_Halfling_F", new Vector3(9.7f, 30.7f, -2.5f) },
                { "FEF_Race_SturdyHalfling_F", new Vector3(0f, 20f, 45f) },
                { "FEF_Race_Dwarf_F", new Vector3(16.1f, 17.1f, 2.7f) },
                { "FEF_Race_Duergar_M", new Vector3(16f, 19.2f, -1.5f) },
                { "FEF_Race_Duergar_F", new Vector3(66.2f, 25.3f, 9.4f) },
                { "FEF_Race_HighlandDwarf_M", new Vector3(18.5f, 28f, -6.2f) },
                { "FEF_Race_HighlandDwarf_F", new Vector3(29.1f, 17.9f, 2.9f) },
                { "FEF_Race_Catfolk_M", new Vector3(21.9f, 33.6f, -11.7f) },
                { "FEF_Race_Catfolk_F", new Vector3(55.2f, 30.1f, -2.8f) },
                { "FEF_Race_DragonbornBlack_M", new Vector3(7.5f, 22.8f, 25.2f) },
                { "FEF_Race_DragonbornBlack_F", new Vector3(24.1f, 11.7f, 2.9f) },
                { "FEF_Race_DragonbornBlue_M", new Vector3(21.1f, 14f, 32.9f) },
                { "FEF_Race_DragonbornBlue_F", new Vector3(25.6f, 13.7f, 3.6f) },
                { "FEF_Race_DragonbornBrass_M", new Vector3(29f, 9.4f, 35.5f) },
                { "FEF_Race_DragonbornSilver_M", new Vector3(11.3f, 20.5f, 30f) },
                { "FEF_Race_DragonbornSilver_F", new Vector3(20f, 17.1f, -4f) },
                { "FEF_Race_DragonbornWhite_F", new Vector3(22.4f, 9.8f, 2.1f) },
                { "FEF_Race_Drow_M", new Vector3(18.1f, 20.2f, 2.8f) },
                { "FEF_Race_Drow_F", new Vector3(14.6f, 23.2f, 6.4f) },
                { "FEF_Race_Emberkin_M", new Vector3(31.6f, 18.6f, 3.3f) },
                { "FEF_Race_Emberkin_F", new Vector3(27.2f, 14.1f, 8.3f) },
                { "FEF_Race_Firbolg_M", new Vector3(5.6f, 14.5f, 34f) },
                { "FEF_Race_Firbolg_F", new Vector3(43.2f, 21.5f, 4.6f) },
                { "FEF_Race_DragonbornBrass_F", new Vector3(18f, 8.8f, 1.5f) },
                { "FEF_Race_DragonbornBronze_M", new Vector3(21.7f, 16f, 30.9f) },
                { "FEF_Race_DragonbornBronze_F", new Vector3(17.7f, 12.4f, -1.9f) },
                { "FEF_Race_DragonbornCopper_M", new Vector3(11.6f, 12.8f, 9f) },
                { "FEF_Race_DragonbornCopper_F", new Vector3(20.9f, 15.5f, -11.4f) },
                { "FEF_Race_DragonbornGold_F", new Vector3(6.5f, 10.7f, -2f) },
                { "FEF_Race_DragonbornGreen_F", new Vector3(26.2f, 18.9f, -0.5f) },
                { "FEF_Race_DragonbornRed_F", new Vector3(29.2f, 6.7f, -5.7f) },
                { "FEF_Race_Glidefolk_F", new Vector3(39.9f, 14.6f, 7.8f) },
                { "FEF_Race_Goblin_F", new Vector3(8.4f, 27.3f, 1.9f) },
                { "FEF_Race_HalfElf_M", new Vector3(31.6f, 21.4f, 6.7f) },
                { "FEF_Race_HalfElf_F", new Vector3(31.5f, 17.5f, 6f) },
                { "FEF_Race_Harefolk_M", new Vector3(21.1f, 19.7f, -6.3f) },
                { "FEF_Race_Harefolk_F", new Vector3(SqueezeT6Limit, 17.4f, -5.7f) },
                { "FEF_Race_HighElf_M", new Vector3(43.8f, 19.9f, 5.8f) },
                { "FEF_Race_HighElf_F", new Vector3(25.3f, 25f, 8.7f) },
                { "FEF_Race_Lionfolk_M", new Vector3(33.7f, 15.9f, 22.8f) },
                { "FEF_Race_Lionfolk_F", new Vector3(15.7f, 16.1f, 3f) },
                { "FEF_Race_Mindwarden_M", new Vector3(20f, 15f, 6.8f) },
                { "FEF_Race_Mindwarden_F", new Vector3(19.9f, 18.3f, 2.8f) },
                { "FEF_Race_Minotaur_F", new Vector3(31.7f, 13.6f, 0.1f) },
                { "FEF_Race_MoonbloodFang_M", new Vector3(29.8f, 17.3f, 4.6f) },
                { "FEF_Race_MoonbloodFang_F", new Vector3(40.5f, 24.4f, 2.3f) },
                { "FEF_Race_MoonbloodHide_F", new Vector3(27.7f, 19.4f, -0.3f) },
                { "FEF_Race_MoonbloodSwift_M", new Vector3(26.7f, 19.6f, -2.1f) },
                { "FEF_Race_MoonbloodSwift_F", new Vector3(23.3f, 14.4f, 3.2f) },
                { "FEF_Race_Runeforged_M", new Vector3(41.5f, 17f, 2.3f) },
                { "FEF_Race_Runeforged_F", new Vector3(21.8f, 17.7f, 4f) },
                { "FEF_Race_Satyr_M", new Vector3(30.3f, 17.4f, 0.9f) },
                { "FEF_Race_Satyr_F", new Vector3(34f, 18.7f, 6.4f) },
                { "FEF_Race_SeasonElf_M", new Vector3(39.8f, 20.6f, 3f) },
                { "FEF_Race_SeasonElf_F", new Vector3(36.7f, 17.8f, 6.5f) },
                { "FEF_Race_Serpentblood_M", new Vector3(17.6f, 16.1f, 2.6f) },
                { "FEF_Race_Serpentblood_F", new Vector3(8.2f, 14.2f, 2.9f) },
                { "FEF_Race_ShadowElf_M", new Vector3(21.3f, 19.8f, 2.1f) },
                { "FEF_Race_ShadowElf_F", new Vector3(26.2f, 19f, 0.8f) },
                { "FEF_Race_Skyfolk_F", new Vector3(3.7f, 7f, 2.9f) },
                { "FEF_Race_Stonekin_M", new Vector3(22.6f, 22.8f, -0.9f) },
                { "FEF_Race_Stonekin_F", new Vector3(19.7f, 15.3f, 0.8f) },
                { "FEF_Race_Tidekin_M", new Vector3(25.1f, 16.9f, 5.2f) },
                { "FEF_Race_Tidekin_F", new Vector3(20.5f, 19f, 4.9f) },
                { "FEF_Race_Triton_M", new Vector3(24.8f, 13.8f, 2.4f) },
                { "FEF_Race_Triton_F", new Vector3(17f, 13.5f, 0.4f) },
                { "FEF_Race_Windkin_M", new Vector3(33.9f, 19.3f, 5.7f) },
                { "FEF_Race_Windkin_F", new Vector3(21.6f, 19.7f, 7.5f) },
                { "FEF_Race_Witchblood_M", new Vector3(13.9f, 15.9f, 4.5f) },
                { "FEF_Race_Witchblood_F", new Vector3(32.5f, 21.7f, 4.2f) },
                { "FEF_Race_WoodElf_M", new Vector3(31.5f, 18.4f, 6.2f) },
                { "FEF_Race_WoodElf_F", new Vector3(31.9f, 11.5f, 5.1f) },
                { "FEF_Race_Minotaur_M", new Vector3(35.2f, 24.5f, -11f) },
                { "FEF_Race_MoonbloodHide_M", new Vector3(16.4f, 9.2f, 7.6f) },
                { "FEF_Race_Owlkin_M", new Vector3(16.8f, 13.2f, 7.2f) },
                { "FEF_Race_Owlkin_F", new Vector3(34.5f, 17.8f, -6.2f) },
                { "FEF_Race_Skyfolk_M", new Vector3(-0.8f, 15.1f, -6.9f) },
                { "FEF_Race_Tuskfolk_M", new Vector3(30.5f, 15.7f, 32f) },
                { "FEF_Race_Tuskfolk_F", new Vector3(35f, 16f, 35f) },
                { "FEF_Race_DragonbornGold_M", new Vector3(26.2f, 16.7f, 18.9f) },
                { "FEF_Race_Dwarf_M", new Vector3(27.8f, 32.3f, -14.9f) },
                { "FEF_Race_SturdyHalfling_M", new Vector3(6.6f, 43.1f, -15.7f) },
                { "FEF_Race_Otyugh_M", new Vector3(-45f, 20f, 0f) },
                { "FEF_Race_Magmin_M", new Vector3(30f, 25f, 0f) },
                { "FEF_Race_FrostGiant_M", new Vector3(-35f, 18f, 0f) },
                { "FEF_Race_Ogre_M", new Vector3(-21f, 24f, 0f) },
                { "FEF_Race_Werebear_M", new Vector3(-15f, 45f, 0f) },
                { "FEF_Race_Shellfolk_M", new Vector3(29.2f, 12.1f, 39.8f) },
                { "FEF_Race_Shellfolk_F", new Vector3(28.7f, 12.4f, 49f) }
            };
            // Starts empty with the same key and value types as HoldOffsets.
            HoldOverride = new Dictionary<string, Vector3>();
            // Each value pairs two Vector3s. Magmin and Hezrou share the same first vector, and
            // Otyugh, EarthElemental, ShamblingMound and Goliath share another. Goliath's second
            // vector is zero, while the others carry an X of 50 or 60.
            HoldOffsetsLeft = new Dictionary<string, KeyValuePair<Vector3, Vector3>>
            {
                { "FEF_Race_Magmin_M", new KeyValuePair<Vector3, Vector3>(new Vector3(95f, -104f, -17f), new Vector3(50f, 0f, 0f)) },
                { "FEF_Race_Hezrou_M", new KeyValuePair<Vector3, Vector3>(new Vector3(95f, -104f, -17f), new Vector3(60f, 0f, 0f)) },
                { "FEF_Race_Otyugh_M", new KeyValuePair<Vector3, Vector3>(new Vector3(40f, -45f, -8f), new Vector3(60f, 0f, 0f)) },
                { "FEF_Race_EarthElemental_M", new KeyValuePair<Vector3, Vector3>(new Vector3(40f, -45f, -8f), new Vector3(60f, 0f, 0f)) },
                { "FEF_Race_ShamblingMound_M", new KeyValuePair<Vector3, Vector3>(new Vector3(40f, -45f, -8f), new Vector3(60f, 0f, 0f)) },
                { "FEF_Race_Goliath_M", new KeyValuePair<Vector3, Vector3>(new Vector3(40f, -45f, -8f), Vector3.zero) }
            };
            // Starts empty with the same shape as HoldOffsetsLeft.
            HoldOverrideLeft = new Dictionary<string, KeyValuePair<Vector3, Vector3>>();
            RestIk = true;
            LastIk = "";
            Lining = true;
            LiningTint = 0.55f;
            LastLining = "";
            LiningThin = 20f;
            PaintSmoothPasses = 0;
            PaintEnvSink = -1f;
            PaintPull = true;
            PaintPullGapCm = 0.3f;
            PaintPullRings = 4;
            PullApplied = new Dictionary<Mesh, Vector3[]>();
            PullOwners = new Dictionary<Mesh, HashSet<object>>();
            ShellPaintGrow = 0;
            LastPaintGrow = "";
            ShellTailRest = true;
            PaintHideBody = true;
            LastPaintHide = "";
            PaintTile = true;
            PaintTileCm = 1.4f;
            PaintTileAll = true;
            PaintTileFill = true;
            LastTile = "";
            PaintHips = true;
            PaintMailFix = true;
            PaintMailDark = 70;
            PaintMailDarken = 0.8f;
            CarryClamp = false;
            HardKeepHide = true;
            ReadableCarryAboveHips = 1.03f;
            SqueezeReadable = false;
            ReadableCarryBelowHips = 0.97f;
            LastReadable = "";
            WbInfo = "";
            ReadableCache = new Dictionary<int, Mesh>();
            RestPose = true;
            RestHandFix = 3;
            LastHandFix = "";
            // This is the only string collection here built with StringComparer.OrdinalIgnoreCase.
            // Names differing only in case count as the same race in it but not in the other
            // tables.
            RestRaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LastRest = "";
            // RestCache, RestWarned and RestSource start empty and use the default case-sensitive
            // comparer, unlike RestRaces.
            RestCache = new Dictionary<string, string[]>();
            RestWarned = new HashSet<string>();
            RestSource = new Dictionary<string, string>();
            // Looks up a TextAsset named after the prefab in the bundle that BundleOf picks for
            // that prefab. It returns the asset's text, or null when no asset comes back. The
            // check uses UnityEngine.Object's overloaded comparison, so a destroyed asset also
            // counts as missing. Because this is a delegate field, other code can swap in a
            // different source.
            RestBundleText = prefab =>
            {
                TextAsset asset = FefBundles.Find<TextAsset>(prefab, BundleOf(prefab));
                return asset != null ? asset.text : null;
            };
            CollarCap = 0.6f;
            CollarMinS = 0.15f;
            CollarRadial = 0f;
            LastCollar = "";
            GfHeadPct = 0.9f;
            GfHeadFadeLat0 = 0f;
            GfHeadFadeLat1 = 0f;
            LastHelm = "";
            GfHeadLat = 12;
            GfHeadLon = 24;
            GfHeadVer = 0;
            GfHeadSpacingCm = 0.7f;
            RobeShrinkMode = 1;
            RobeSpikeRoom = true;
            // Each inner array pairs a prefab name with a second name. As a jagged array rather
            // than a dictionary, it accepts repeated prefabs without throwing, and finding a
            // prefab means scanning the rows in order.
            RobeShrinkOn = new string[][]
            {
                new string[] { "FEF_Race_Minotaur_M", "rs4_Minotaurm_f" },
                new string[] { "FEF_Race_Kobold_M", "rs4_Koboldm_q" },
                new string[] { "FEF_Race_Bugbear_M", "rs4_Bugbearm_q" },
                new string[] { "FEF_Race_Lizardfolk_M", "rs4_Lizardfolkm_b" },
                new string[] { "FEF_Race_SturdyHalfling_F", "rs4_SturdyHalflingf_q" },
                new string[] { "FEF_Race_Gnome_M", "rs4_Gnomem_q" },
                new string[] { "FEF_Race_Halfling_F", "rs4_Halflingf_q" }
            };
            // The Shell* defaults mix flags, floats and the int ShellSubdiv. ShellMarginCm (1) is
            // below ShellMarginMaxCm (4).
            Shell = true;
            ShellAlpha = 0.3f;
            ShellWrapHeadSkip = 0.5f;
            ShellNeckDrop = 0f;
            ShellFlipV = false;
            ShellSkipEmpty = true;
            ShellMarginCm = 1f;
            ShellMarginEdgeFrac = 0.3f;
            ShellMarginMaxCm = 4f;
            ShellSubdiv = 2;
            ShellWrap = true;
            ShellPush = true;
            ShellRadial = true;
            ShellDrape = 0.35f;
            BootFit = true;
            // BootFitMin to BootFitMax spans 0.8 to 2.4 here, and SegFitMin to SegFitMax spans 0.6
            // to 1.8 below.
            BootFitMin = 0.8f;
            BootFitMax = 2.4f;
            BootFitPad = 1.06f;
            BootFitWrapTop = 0.35f;
            BootFitJoin = false;
            BootFitRecentre = false;
            BootHemTaper = 0.1f;
            BootTopTuck = 0.6f;
            BootTuckLow = 0.6f;
            LastBootFit = "";
            SegFit = true;
            SegFitMin = 0.6f;
            SegFitMax = 1.8f;
            SegFitPad = 1.04f;
            SegFitShiftMax = 0.08f;
            LastSegFit = "";
            LastWrap = "";
            CapeWrap = true;
            CapeReach = 0.35f;
            CapeMarginCm = 3f;
            CapeMarginMaxCm = 6f;
            LastCapeWrap = "";
            LastShell = "";
            // Shader.PropertyToID turns the property names into integer IDs once. Later material
            // calls can then pass the int instead of hashing the string each time.
            s_chestTex = Shader.PropertyToID("_ChestTex");
            s_legsTex = Shader.PropertyToID("_LegsTex");
            // Each int key maps to a pair of a Vector2Int and a byte buffer. The buffer is held by
            // reference, so its memory stays alive as long as its entry does.
            s_alpha = new Dictionary<int, KeyValuePair<Vector2Int, byte[]>>();
            // The order of these eleven names fixes the column order of anything built from this
            // array.
            ShellAuditColumns = new string[] { "stamp", "body_mesh", "armour_textures", "region", "reason", "triangles", "area_cm2", "vanilla_painted", "vp_share", "vp_area_cm2", "vp_known_area_cm2" };
            // Each triple sums to 1. Read as barycentric weights, the first is a triangle's
            // centroid, the next three lean 0.5 toward one corner each, and the last three lean
            // 0.8 toward one corner each.
            AuditBary = new Vector3[]
            {
                new Vector3(0.33333334f, 0.33333334f, 0.33333334f),
                new Vector3(0.5f, 0.25f, 0.25f),
                new Vector3(0.25f, 0.5f, 0.25f),
                new Vector3(0.25f, 0.25f, 0.5f),
                new Vector3(0.8f, 0.1f, 0.1f),
                new Vector3(0.1f, 0.8f, 0.1f),
                new Vector3(0.1f, 0.1f, 0.8f)
            };
            // The 27 names run from "stamp" to "mid_height_ratio", and their order fixes the
            // column order of anything built from this array.
            ShellAuditFeetColumns = new string[] { "stamp", "body_mesh", "armour_textures", "side", "race_len_cm", "race_wid_cm", "race_hgt_cm", "van_len_cm", "van_wid_cm", "van_hgt_cm", "race_toe_bones", "van_toe_bones", "race_toe_vert_share", "foot_kind", "foot_tris", "foot_area_cm2", "painted_area_cm2", "vp_area_cm2", "skin_through_cm2", "paint_where_none_cm2", "unpaint_vp_no_fix_cm2", "unpaint_vp_no_break_cm2", "paint_vp_yes_fix_cm2", "paint_vp_yes_break_cm2", "tip_width_ratio", "tip_height_ratio", "mid_height_ratio" };
            ShellFollow = true;
            LastShellFollow = "";
            ShellFollowSmooth = 0;
            ShellWaist = false;
            ShellWaistCm = 6f;
            ShellWaistCut = false;
            LastWaist = "";
            // Keys here are all lowercase, such as "goliath_m", and the comparer is the default
            // case-sensitive one. "Goliath_m" or "FEF_Race_Goliath_M" would therefore not match.
            // Each row's Lo..Hi range differs only in Hi (20 versus 22), and each row gets its own
            // Bones array.
            WaistHideRows = new Dictionary<string, WaistHideRow>
            {
                { "goliath_m", new WaistHideRow { Lo = -10f, Hi = 20f, Bones = new string[] { "LeftUpLeg", "RightUpLeg", "Hips", "Spine", "Spine1", "Spine2" } } },
                { "bugbear_m", new WaistHideRow { Lo = -10f, Hi = 22f, Bones = new string[] { "LeftUpLeg", "RightUpLeg", "Hips", "Spine", "Spine1", "Spine2" } } }
            };
            WaistHideDev = -1;
            // This row is a separate instance with Hi 28 and its own Bones array. Changing its
            // bones does not change the rows in WaistHideRows.
            WaistHideDevRow = new WaistHideRow { Lo = -10f, Hi = 28f, Bones = new string[] { "LeftUpLeg", "RightUpLeg", "Hips", "Spine", "Spine1", "Spine2" } };
            // Starts with a "not run" text instead of "", so a reader sees that message until the
            // waist-hide pass writes its own.
            LastWaistHide = "waist hide: not run";
            WaistHideClip = true;
            WaistHideAll = true;
            WaistHideIslands = true;
            LastWaistIslands = "waist islands: not run";
            LastWaistCover = "";
            ShellFromBody = true;
            PaintReach = true;
            ShellSkinCm = 0.6f;
            ShellShardKeep = true;
            ShellPlaceFill = true;
            ShellPlaceNeck = 0.7f;
            ShellStretchKeep = false;
            // Defaults to 1e9, far above every other Cm-style value set here.
            ShellStretchKeepCap = 1e+09f;
            ShellTailBare = true;
            ShellFootUnpaint = false;
            HardPartStand = 1.5f;
            ShellSkinMiss = false;
            ShellSkinDropFill = true;
            ArmShellFull = true;
            ArmShell = true;
            ArmShellOnly = false;
            ArmShellCm = 0.6f;
            // Reads SqueezeT6Limit, just as GfRayCarryCm does.
            ArmShellTile = SqueezeT6Limit;
            ArmShellBump = 0.5f;
            ArmShellStand = 1.8f;
            ShellSkinSubdiv = 1;
            LastSpeckle = "";
            ShellSkinVote = 0;
            ShellSkinRadial = true;
            ShellSkinNeck = 0.3f;
            ShellSkinStretch = 2.5f;
            LastSkin = "";
            LastPlace = "";
            // Each row pairs a race key in Race_sex form, with lowercase m or f, with a set name.
            // All four rows here name "ArmorBronze".
            SqSetRows = new string[][]
            {
                new string[] { "MoonbloodHide_m", "ArmorBronze" },
                new string[] { "Halfling_m", "ArmorBronze" },
                new string[] { "Halfling_f", "ArmorBronze" },
                new string[] { "Gnome_m", "ArmorBronze" }
            };
            SqSetOn = true;
            // Starts as "none" rather than "".
            SqSetLast = "none";
            // Every Row passes a base race name and a final mode of "spread" or "rigid". "rigid"
            // appears only for BoneDevil, AnimatedArmor and IronGolem. The second and third
            // arguments are non-null only for Orc, giving "FEF_Race_OrcMale"/"FEF_Race_OrcFemale",
            // the same names FistSpecs, HeadSeats and HoldOffsets use for Orc. The fourth argument
            // is either null or a "fefbody_" name. Row order is kept because this is an array.
            Rows = new Row[]
            {
                new Row("Aesborn", null, null, null, "spread"),
                new Row("Bugbear", null, null, null, "spread"),
                new Row("Catfolk", null, null, null, "spread"),
                new Row("DeepGnome", null, null, null, "spread"),
                new Row("DragonbornBlack", null, null, null, "spread"),
                new Row("DragonbornBlue", null, null, null, "spread"),
                new Row("DragonbornBrass", null, null, null, "spread"),
                new Row("DragonbornBronze", null, null, null, "spread"),
                new Row("DragonbornCopper", null, null, null, "spread"),
                new Row("DragonbornGold", null, null, null, "spread"),
                new Row("DragonbornGreen", null, null, null, "spread"),
                new Row("DragonbornRed", null, null, null, "spread"),
                new Row("DragonbornSilver", null, null, null, "spread"),
                new Row("DragonbornWhite", null, null, null, "spread"),
                new Row("Drow", null, null, null, "spread"),
                new Row("Duergar", null, null, null, "spread"),
                new Row("Dwarf", null, null, null, "spread"),
                new Row("Emberkin", null, null, null, "spread"),
                new Row("Fairy", null, null, null, "spread"),
                new Row("Firbolg", null, null, null, "spread"),
                new Row("Glidefolk", null, null, null, "spread"),
                new Row("Gnome", null, null, null, "spread"),
                new Row("Goblin", null, null, null, "spread"),
                new Row("Goliath", null, null, null, "spread"),
                new Row("HalfElf", null, null, null, "spread"),
                new Row("Halfling", null, null, null, "spread"),
                new Row("HalfOrc", null, null, null, "spread"),
                new Row("Harefolk", null, null, null, "spread"),
                new Row("HighElf", null, null, null, "spread"),
                new Row("HighlandDwarf", null, null, null, "spread"),
                new Row("Kobold", null, null, null, "spread"),
                new Row("Lionfolk", null, null, null, "spread"),
                new Row("Lizardfolk", null, null, null, "spread"),
                new Row("Mindwarden", null, null, null, "spread"),
                new Row("Minotaur", null, null, null, "spread"),
                new Row("MoonbloodFang", null, null, null, "spread"),
                new Row("MoonbloodHide", null, null, null, "spread"),
                new Row("MoonbloodSwift", null, null, null, "spread"),
                new Row("Orc", "FEF_Race_OrcMale", "FEF_Race_OrcFemale", null, "spread"),
                new Row("Owlkin", null, null, null, "spread"),
                new Row("Runeforged", null, null, null, "spread"),
                new Row("Satyr", null, null, null, "spread"),
                new Row("SeasonElf", null, null, null, "spread"),
                new Row("Serpentblood", null, null, null, "spread"),
                new Row("ShadowElf", null, null, null, "spread"),
                new Row("Shellfolk", null, null, null, "spread"),
                new Row("Skyfolk", null, null, null, "spread"),
                new Row("Stonekin", null, null, null, "spread"),
                new Row("SturdyHalfling", null, null, null, "spread"),
                new Row("Tidekin", null, null, null, "spread"),
                new Row("Tiefling", null, null, null, "spread"),
                new Row("Triton", null, null, null, "spread"),
                new Row("Tuskfolk", null, null, null, "spread"),
                new Row("Werewolf", null, null, null, "spread"),
                new Row("Mummy", null, null, null, "spread"),
                new Row("Gnoll", null, null, null, "spread"),
                new Row("Wight", null, null, null, "spread"),
                new Row("Hobgoblin", null, null, null, "spread"),
                new Row("BoneDevil", null, null, "fefbody_bonedevil", "rigid"),
                new Row("PitFiend", null, null, "fefbody_pitfiend", "spread"),
                new Row("Balor", null, null, "fefbody_balor", "spread"),
                new Row("FireElemental", null, null, "fefbody_fireelemental", "spread"),
                new Row("Imp", null, null, "fefbody_imp", "spread"),
                new Row("Vrock", null, null, "fefbody_vrock", "spread"),
                new Row("Otyugh", null, null, "fefbody_otyugh", "spread"),
                new Row("Medusa", null, null, "fefbody_medusa", "spread"),
                new Row("Harpy", null, null, "fefbody_harpy", "spread"),
                new Row("Magmin", null, null, "fefbody_magmin", "spread"),
                new Row("Sahuagin", null, null, "fefbody_sahuagin", "spread"),
                new Row("Treant", null, null, "fefbody_treant", "spread"),
                new Row("Quasit", null, null, "fefbody_quasit", "spread"),
                new Row("Shadow", null, null, "fefbody_shadow", "spread"),
                new Row("BarbedDevil", null, null, "fefbody_barbeddevil", "spread"),
                new Row("AnimatedArmor", null, null, "fefbody_animatedarmor", "rigid"),
                new Row("Werebear", null, null, "fefbody_werebear", "spread"),
                new Row("ShamblingMound", null, null, "fefbody_shamblingmound", "spread"),
                new Row("ClayGolem", null, null, "fefbody_claygolem", "spread"),
                new Row("EarthElemental", null, null, "fefbody_earthelemental", "spread"),
                new Row("StoneGiant", null, null, null, "spread"),
                new Row("SeaHag", null, null, null, "spread"),
                new Row("NightHag", null, null, null, "spread"),
                new Row("GreenHag", null, null, null, "spread"),
                new Row("FireGiant", null, null, null, "spread"),
                new Row("FrostGiant", null, null, null, "spread"),
                new Row("StormGiant", null, null, null, "spread"),
                new Row("Chuul", null, null, "fefbody_chuul", "spread"),
                new Row("Yeti", null, null, null, "spread"),
                new Row("VampireSpawn", null, null, null, "spread"),
                new Row("Ogre", null, null, null, "spread"),
                new Row("Troll", null, null, null, "spread"),
                new Row("Ettin", null, null, "fefbody_ettin", "spread"),
                new Row("Wereboar", null, null, "fefbody_wereboar", "spread"),
                new Row("IronGolem", null, null, "fefbody_irongolem", "rigid"),
                new Row("Lich", null, null, "fefbody_lich", "spread"),
                new Row("WaterElemental", null, null, "fefbody_waterelemental", "spread"),
                new Row("TwigBlight", null, null, "fefbody_twigblight", "spread"),
                new Row("AirElemental", null, null, "fefbody_airelemental", "spread"),
                new Row("HillGiant", null, null, "fefbody_hillgiant", "spread"),
                new Row("Banshee", null, null, "fefbody_banshee", "spread"),
                new Row("Hezrou", null, null, "fefbody_hezrou", "spread"),
                new Row("Specter", null, null, "fefbody_specter", "spread"),
                new Row("Gargoyle", null, null, "fefbody_gargoyle", "spread"),
                new Row("Ghoul", null, null, null, "spread"),
                new Row("Windkin", null, null, null, "spread"),
                new Row("Witchblood", null, null, null, "spread"),
                new Row("WoodElf", null, null, null, "spread"),
                new Row("WoodlandGnome", null, null, null, "spread"),
                new Row("Zombie", null, null, "fefbody_zombie", "spread")
            };
            // Each entry holds two floats, and both Skyfolk prefabs share the same pair.
            WingFoldFix = new Dictionary<string, float[]>
            {
                { "FEF_Race_Skyfolk_M", new float[] { 28f, 0.12f } },
                { "FEF_Race_Skyfolk_F", new float[] { 28f, 0.12f } }
            };
            // FoldPitchDev and FoldFwdDev start as NaN, as does WingPhaseDeg below. NaN is unequal
            // to every value, itself included, so any test on these has to use float.IsNaN rather
            // than ==.
            FoldPitchDev = float.NaN;
            FoldFwdDev = float.NaN;
            WingLines = new Dictionary<string, string>();
            WingCache = new Dictionary<string, WingTable>();
            // WingBones and WingParent are parallel 15-entry arrays, and each parent value is the
            // index of another bone in WingBones. Upper is the root at -1. Fore, Coverts and the
            // four Tert bones hang from Upper, the three Sec bones from Fore, and the four Prim
            // bones from Hand. Every parent index is lower than its child's, so a single forward
            // pass meets each parent before its children. Adding a bone means adding to both
            // arrays at the same position.
            WingBones = new string[] { "Upper", "Fore", "Hand", "Coverts", "Tert1", "Tert2", "Tert3", "Tert4", "Sec1", "Sec2", "Sec3", "Prim1", "Prim2", "Prim3", "Prim4" };
            WingParent = new int[] { -1, 0, 1, 0, 0, 0, 0, 0, 1, 1, 1, 2, 2, 2, 2 };
            // WingForce is an int that starts at -1.
            WingForce = -1;
            WingPhaseDeg = float.NaN;
            // The Aesborn and Skyfolk entries hold four floats each, while Vrock holds only two.
            // Code reading this table cannot assume a fixed length per entry.
            WingDihedral = new Dictionary<string, float[]>
            {
                { "FEF_Race_Aesborn_M", new float[] { 22f, 30f, 10f, 16f } },
                { "FEF_Race_Aesborn_F", new float[] { 22f, 30f, 10f, 16f } },
                { "FEF_Race_Skyfolk_M", new float[] { 22f, 30f, 10f, 16f } },
                { "FEF_Race_Skyfolk_F", new float[] { 22f, 30f, 10f, 16f } },
                { "FEF_Race_Vrock_M", new float[] { 18f, 32f } }
            };
        }
    }
}
