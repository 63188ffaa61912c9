/*
 * Builds procedural item meshes: preset materials and id lists sit in static fields, and each
 * drawing routine adds primitives such as boxes, tori, lathes, plates and paths to the GearMesh it
 * is given. PotionBooks first checks the id with IsBooks. It then picks cover colour, gem colour
 * and size per id, lays covers, a bowed page stack, corner guards, spine bands and a clasp, and
 * passes the top-cover height to BookEmblem for the per-id glyph. BookGolem and AirGemWR draw
 * fixed models with no id lookup. Bottle splits a lathe profile at a fill height into a liquid
 * part and a GlassClear part, and stores the profile in the shared static s_lastProf.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace FairyRace {
public static partial class FefPotionModels {
  /// <summary>
  /// Glass and GlassClear differ only in colour alpha (0.22 against 0.18) and in the last numeric
  /// argument (0.12 against 0). Bottle uses GlassClear for the part of the profile above the fill
  /// line.
  /// </summary>
  static readonly GearMat Glass = new GearMat(new Color(0.7f,0.85f,0.78f,0.22f), 0f, 0.97f, 0.12f, "glass");
  static readonly GearMat GlassClear = new GearMat(new Color(0.78f,0.9f,0.84f,0.18f), 0f, 0.97f, 0f, "glass");
  static readonly GearMat Cork = new GearMat(new Color(0.62f,0.52f,0.36f), 0f, 0.28f, 0f, "wood");
  static readonly GearMat Wax = new GearMat(new Color(0.55f,0.1f,0.12f), 0f, 0.2f, 0f, "metal");                 // sealing wax
  static readonly GearMat LabelInk = new GearMat(new Color(0.62f,0.08f,0.1f), 0f, 0.22f, 0.15f, null);
  static readonly GearMat Label = new GearMat(new Color(0.93f,0.87f,0.7f), 0f, 0.15f, 0.25f, "parchment");
  static readonly GearMat Twine = new GearMat(new Color(0.5f,0.38f,0.24f), 0f, 0.4f, 0f, null);                // handle string
  static readonly GearMat Silver = new GearMat(new Color(0.72f,0.72f,0.75f), 0.55f, 0.35f, 0f, "silver");
  static readonly GearMat Gold = new GearMat(new Color(0.85f,0.65f,0.25f), 0.4f, 0.4f, 0f, "gold");
  static readonly GearMat Iron = new GearMat(new Color(0.42f,0.42f,0.45f), 0.5f, 0.55f, 0f, "iron");
  /// <summary>
  /// Holds the last profile passed to Bottle. Each Bottle call overwrites it before drawing, and
  /// being static it is shared by every caller.
  /// </summary>
  static IList<Vector2> s_lastProf;

  // ------------------------------------------------------------------
  // FOOD (7)
  // ------------------------------------------------------------------
  public static readonly string[] F710Ids = {
    "FefFoodTurtle","FefFoodPigGao","FefFoodBeehiveTaco","FefFoodGhostGimmick",
    "FefFoodBlockBrains","FefFoodFoil","FefFoodMoons" };
  public const float StrapThickF78 = 0.012f;
  public const float TalismanS_Worn = 2.1f;
  public const float TalismanS_Show = 2.7f;

  static readonly string[] FoodModelIds = {
    "FefFoodTurtle","FefFoodPigGao","FefFoodBeehiveTaco","FefFoodGhostGimmick",
    "FefFoodBlockBrains","FefFoodFoil","FefFoodMoons" };
  public static readonly Quaternion FoodIconTurn =
    Quaternion.AngleAxis(35f, new Vector3(1f, 0.4f, -0.3f));
  static readonly string[] FoodModelIds2 = {
    "FefFoodTurtle","FefFoodPigGao","FefFoodBeehiveTaco","FefFoodGhostGimmick",
    "FefFoodBlockBrains","FefFoodFoil","FefFoodMoons" };

  // ------------------------------------------------------------------
  // FIX-3 meshes
  // ------------------------------------------------------------------
  static readonly string[] Fix3Ids = {
    "FefFood12Leghorn","FefFood2KnowledgeBook","FefFood7Pillows",
    "PotionFairyRace","PotionFairyBooks"};
  // food reskin + kit dressing
  public static readonly string[] KitIds = {
    "FefFoodTurtle","FefFoodPigGao","FefFoodBeehiveTaco","FefFoodGhostGimmick",
    "FefFoodBlockBrains","FefFoodFoil","FefFoodMoons",
    "PotionFairyWand","PotionFairyGolem","PotionFairyBooks"};
  public static readonly string[] KitFixIds = {"PotionFairyRace","Dye"};
  static readonly Dictionary<string, PartSpec> s_parts = new Dictionary<string, PartSpec>();

  // ------------------------------------------------------------------
  // PcFefpotionCommon 2c1 — single item
  // ------------------------------------------------------------------
  public static readonly string[] PC2C1Ids = {"PotionFairyRace"};
  const float RingR = 0.02f, RingY = 0.03f;
  static bool s_pc2cTkMarked;

  // ------------------------------------------------------------------
  // PcFefpotionCommon 2c10 — single item
  // ------------------------------------------------------------------
  public static readonly string[] PC2C10Ids = {"PotionFairyBooks"};
  public const float WandPommel = 0.045f, WandGripTop = 0.12f, WandShaftTop = 0.37f;
  public const float WandHeadBase = 0.39f, WandHeadScale = 1.5f, WandTop = 0.57f;

  // ------------------------------------------------------------------
  // PcFefpotionCommon 2c11
  // ------------------------------------------------------------------
  public static readonly string[] PC2C11Ids = {
    "FefFood2KnowledgeBook","FefFood7Pillows","FefFood12Leghorn",
    "FefReverb12PotionOfFearfulThief"};
  static bool s_pc2c11Insight;

  // PcFefpotionCommon 2c2
  public static readonly string[] PC2C2Ids = {
    "FefFoodBeehiveTaco","FefFoodBlockBrains"};
  static readonly string[] PC2CFlatIcon = {"FefFoodBeehiveTaco","FefFoodBlockBrains"};
  static readonly string[] PC2CLongIcon = new string[]{};
  /// <summary>
  /// Each key lists itself first. FefFoodBlockBrains also lists FefReverb02Sigil, so it maps to two
  /// ids and FefFoodBeehiveTaco maps to one.
  /// </summary>
  static readonly Dictionary<string,string[]> PC2C2Loose = new Dictionary<string,string[]>{
    {"FefFoodBeehiveTaco",       new[]{"FefFoodBeehiveTaco"}},
    {"FefFoodBlockBrains",       new[]{"FefFoodBlockBrains","FefReverb02Sigil"}}
  };
  /// <summary>
  /// Starts empty. As a HashSet it ignores an id that is already present, so adding the same id
  /// twice leaves one entry.
  /// </summary>
  static readonly HashSet<string> s_pc2c2Marked = new HashSet<string>();

  // PcFefpotionCommon 2c3
  public static readonly string[] PC2C3Ids = {
    "FefFoodGhostGimmick","FefReverb09Sigil","FefRelic02Keystone",
    "FefReverb06RulesTablet","FefRelic06BeltReel"};
  static readonly HashSet<string> s_pc2c3Marked = new HashSet<string>();
  internal static bool FocusWornBuild;

  // PcFefpotionCommon 2c4 — batch
  public static readonly string[] PC2C4Ids = {
    "FefFoodMoons","FefFoodPigGao",
    "FefReverb05MirrorPair","FefReverb11SeaSpider"};
  static readonly HashSet<string> s_pc2c4Marked = new HashSet<string>();

  // ------------------------------------------------------------------
  // PcFefpotionCommon 2c5 — prism + orbits
  // ------------------------------------------------------------------
  public static readonly string[] PC2C5Ioun = {
    "FefRelic08IounRunestone","FefRelic09IounCrystal","FefRelic12IounDagger"};
  static bool s_pc2c5Marked;
  /// <summary>
  /// Fixed membership set of four relic ids. Lookups are exact and case-sensitive, as with the
  /// default string comparer.
  /// </summary>
  static readonly HashSet<string> s_pc2c5Rhomb = new HashSet<string>(new[]{
    "FefRelic01TwoWayEye","FefRelic03Chalice","FefRelic07DecoderLenses","FefRelic09AquaDisk"});

  // PcFefpotionCommon 2c6 — pair
  public static readonly string[] PC2C6Ids = {"FefFoodPigGao","PotionFairyGolem"};
  static readonly HashSet<string> s_pc2c6Marked = new HashSet<string>();
  static readonly Dictionary<string,string[]> PC2C6Loose = new Dictionary<string,string[]>{
    {"FefFoodPigGao",     new[]{"FefFoodPigGao"}}
  };

  // PcFefpotionCommon 2c7
  public static readonly string[] PC2C7Ids = {
    "PotionFairyRace","FefReverb04LeviticusCask","FefRelic05FoldingLens"};
  static readonly HashSet<string> s_pc2c7Marked = new HashSet<string>();

  // PcFefpotionCommon 2c8
  public static readonly string[] PC2C8Ids = {
    "FefRelic10RoyalExplorerScarf","FefRelic04SeeingGlass","FefRelic07DecoderLenses"};

  static readonly string[] s_focusUpright = {"PotionFairyBooks","PotionFairyWand","FefFood7Pillows"};
  static readonly HashSet<string> s_hide9 = new HashSet<string>();

  /// <summary>
  /// Icons, Applied and IconsQueued are public and mutable. Readonly only fixes the collection
  /// reference, so any code can still add or remove entries.
  /// </summary>
  public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
  public static readonly List<string> Applied = new List<string>();
  public static int IconsQueued;

  static float s_slope;
  const float ShieldThickK = 2f;
  /// <summary>
  /// Heights in these rows range from 0.515 to 0.618, the middle value from -4.9 to 4.7 and the
  /// size factor from 0.85 to 1.15. The rows are not sorted by any column.
  /// </summary>
  static readonly float[][] ScaleScatter = new float[][] { // jittered full-surface coverage, y/theta/size — NOT bands
    new float[]{0.518f,-1.4f,1.0f},new float[]{0.548f,2.4f,1.1f},new float[]{0.578f,-2.8f,0.95f},new float[]{0.609f,0.6f,1.05f},
    new float[]{0.54f,1.9f,0.9f},new float[]{0.564f,-0.2f,1.15f},new float[]{0.589f,3.0f,1.0f},new float[]{0.603f,-1.8f,0.85f},
    new float[]{0.618f,0.9f,1.1f},new float[]{0.582f,4.4f,0.95f},new float[]{0.548f,-4.9f,0.9f},new float[]{0.572f,2.1f,1.15f},
    new float[]{0.598f,-2.4f,1.05f},new float[]{0.612f,0.3f,0.9f},new float[]{0.527f,-0.7f,0.95f},new float[]{0.591f,1.3f,0.85f},
    new float[]{0.536f,3.5f,1.1f},new float[]{0.565f,-4.2f,0.9f},new float[]{0.608f,0.1f,1.05f},new float[]{0.575f,2.6f,0.95f},
    new float[]{0.554f,-1.0f,0.85f},new float[]{0.525f,0.8f,1.15f},new float[]{0.593f,2.8f,1.0f},new float[]{0.540f,-2.5f,0.9f},
    new float[]{0.599f,4.0f,1.05f},new float[]{0.560f,-3.6f,0.85f},new float[]{0.580f,1.6f,1.1f},new float[]{0.520f,-4.7f,0.95f},
    new float[]{0.609f,2.2f,0.9f},new float[]{0.546f,0.4f,1.05f},new float[]{0.570f,-2.0f,1.15f},new float[]{0.553f,3.7f,0.9f},
    new float[]{0.586f,-1.3f,0.85f},new float[]{0.612f,1.1f,1.0f},new float[]{0.532f,2.0f,1.1f},new float[]{0.576f,-3.0f,0.95f},
    new float[]{0.545f,4.7f,0.9f},new float[]{0.602f,-0.5f,1.05f},new float[]{0.563f,2.7f,0.85f},new float[]{0.587f,-1.5f,1.15f},
    new float[]{0.518f,0.2f,0.95f},new float[]{0.571f,3.9f,0.9f},new float[]{0.540f,-4.2f,1.05f},new float[]{0.604f,1.7f,1.0f},
    new float[]{0.557f,-2.8f,0.85f},new float[]{0.523f,0.9f,1.1f},new float[]{0.583f,3.1f,0.95f},new float[]{0.549f,-1.7f,0.9f},
    new float[]{0.613f,2.0f,1.15f},new float[]{0.534f,-3.5f,1.0f},new float[]{0.567f,4.4f,0.95f},new float[]{0.596f,-0.7f,0.9f},
    new float[]{0.522f,1.4f,1.05f},new float[]{0.580f,-2.2f,1.1f},new float[]{0.545f,3.2f,0.85f},new float[]{0.607f,-1.0f,0.95f},
    new float[]{0.555f,2.3f,1.0f},new float[]{0.529f,-4.0f,0.9f},new float[]{0.594f,1.2f,1.05f},new float[]{0.561f,-2.6f,1.15f},
    new float[]{0.538f,3.0f,0.95f},new float[]{0.578f,-0.2f,0.85f},new float[]{0.615f,1.8f,1.0f},new float[]{0.583f,-3.3f,1.05f},
    new float[]{0.521f,4.5f,0.9f},new float[]{0.574f,-1.4f,0.95f},new float[]{0.550f,2.5f,1.15f},new float[]{0.612f,-0.8f,0.9f},
    new float[]{0.536f,3.8f,1.0f},new float[]{0.567f,-2.0f,0.85f},new float[]{0.524f,1.0f,1.1f},new float[]{0.599f,-3.2f,1.0f},
    new float[]{0.558f,2.2f,0.95f},new float[]{0.581f,-1.1f,1.15f},new float[]{0.547f,3.7f,0.9f},new float[]{0.604f,-0.4f,0.85f},
    new float[]{0.529f,1.7f,1.05f},new float[]{0.573f,-2.5f,1.0f},new float[]{0.515f,3.1f,0.95f},new float[]{0.593f,0.2f,1.1f},
    new float[]{0.561f,-1.9f,0.9f},new float[]{0.586f,2.8f,0.85f},new float[]{0.543f,-3.6f,1.05f},new float[]{0.611f,1.4f,1.0f},
    new float[]{0.528f,-0.5f,0.95f},new float[]{0.577f,2.0f,1.15f},
  };
  /// <summary>
  /// Cycles through the same three rows, (0.504,-3.0), (0.549,0.0) and (0.597,3.0), each at size
  /// 0.95. There are 19 rows, so the first row appears seven times and the other two six times
  /// each.
  /// </summary>
  static readonly float[][] ScaleRing = new float[][] {
    new float[]{0.504f,-3.0f,0.95f},new float[]{0.549f,0.0f,0.95f},new float[]{0.597f,3.0f,0.95f},new float[]{0.504f,-3.0f,0.95f},
    new float[]{0.549f,0.0f,0.95f},new float[]{0.597f,3.0f,0.95f},new float[]{0.504f,-3.0f,0.95f},new float[]{0.549f,0.0f,0.95f},
    new float[]{0.597f,3.0f,0.95f},new float[]{0.504f,-3.0f,0.95f},new float[]{0.549f,0.0f,0.95f},new float[]{0.597f,3.0f,0.95f},
    new float[]{0.504f,-3.0f,0.95f},new float[]{0.549f,0.0f,0.95f},new float[]{0.597f,3.0f,0.95f},new float[]{0.504f,-3.0f,0.95f},
    new float[]{0.549f,0.0f,0.95f},new float[]{0.597f,3.0f,0.95f},new float[]{0.504f,-3.0f,0.95f},
  };
  const float FoldC = 3.9331856f, FoldW = 0.27f; const bool HideFoldFlap = false;

  public static readonly string[] PartsRedoIds = {"PracticeKit","PotionFairyRace","FefRelic08IounRunestone"};
  static readonly GearMat Glint = new GearMat(new Color(1f,0.92f,0.7f), 0f, 0.5f, 0.4f, null);

  // cloud puff with a crystal, gold ring and rising wisps
  public static void AirGemWR(GearMesh m, GearMat gold) {
    // Both cloud materials are built fresh on every call, and cloudB is a slightly lighter grey
    // than cloudA.
    GearMat cloudA = new GearMat(new Color(0.66f,0.68f,0.72f), 0f, 0.04f, 0f, null);
    GearMat cloudB = new GearMat(new Color(0.72f,0.74f,0.77f), 0f, 0.04f, 0f, null);
    GearMat crystal = GearMat.Gem(new Color(0.5f,0.78f,0.92f), 0.8f);
    GearMat wisp = GearMat.Shine(new Color(0.62f,0.7f,0.78f), 0.5f);
    // The base puff is centred at height 0.016 and uses axis vectors of 0.036 in x, 0.016 in y and
    // 0.033 in z. It is passed angle ranges of -π/2 to π/2 and 0 to 2π.
    m.Ellipsoid(new Vector3(0f,0.016f,0f), new Vector3(0.036f,0f,0f), new Vector3(0f,0.016f,0f), new Vector3(0f,0f,0.033f),
      cloudA, 14, -1.5707964f, 1.5707964f, 0, 0f, 6.2831855f, false);
    // Four smaller puffs are spaced π/2 apart, starting at 0.5 rad, on an ellipse of 0.026 in x by
    // 0.024 in z. For example, i=1 sits at about 2.07 rad, near x -0.012 and z 0.021.
    for (int i = 0; i < 4; i++) {
      float ang = i * 1.5708f + 0.5f;
      // Even i uses cloudB and odd i uses cloudA, so neighbouring puffs alternate in shade.
      m.Ball(new Vector3(Mathf.Cos(ang) * 0.026f, 0.02f, Mathf.Sin(ang) * 0.024f), 0.015f, i % 2 == 0 ? cloudB : cloudA, 10);
    }
    FefGearItems.EGemCrystal(m, new Vector3(0f,0.022f,0f), Vector3.up, 0.11f, 0.017f, crystal);
    m.Torus(new Vector3(0f,0.034f,0f), Vector3.up, 0.0185f, 0.0028f, gold, 16, 4);
    // Three wisps start 2π/3 apart. Each one sweeps 5.2 rad around the vertical axis while it
    // climbs.
    for (int w = 0; w < 3; w++) {
      float start = w * 2.0944f;
      List<Vector3> pts = new List<Vector3>();
      // There are 17 points per wisp (j from 0 to 16). The radius grows with k squared, from 0.022
      // to 0.052, while the height rises linearly from 0.028 to 0.128. At j=8, k=0.5 gives
      // r=0.0295 and y=0.078.
      for (int j = 0; j <= 16; j++) {
        float k = j / 16f;
        float ang = start + k * 5.2f;
        float r = 0.022f + 0.03f * k * k;
        pts.Add(new Vector3(Mathf.Cos(ang) * r, 0.028f + 0.1f * k, Mathf.Sin(ang) * r));
      }
      // The width function lerps from 0.0052 at the start to 0.0014 at the end, so each wisp
      // tapers as it rises.
      m.Path(pts, u => Mathf.Lerp(0.0052f, 0.0014f, u), wisp, 6, true, 1f);
    }
  }

  // brass emblem on the front cover, one glyph per book
  static void BookEmblem(GearMesh m, string id, float t, Color lea, Color gem, GearMat brass) {
    // t is the top-cover height that PotionBooks passes in. cx shifts the emblem 0.018 toward -x,
    // and cy lifts the glyph 0.0046 above the cover so it stands clear of the recessed disc and
    // the rim.
    float cx = -0.018f;
    float cy = t + 0.0046f;
    // The inset uses the cover leather colour at half brightness, so the recessed disc reads
    // darker than the cover.
    GearMat inset = new GearMat(new Color(lea.r * 0.5f, lea.g * 0.5f, lea.b * 0.5f), 0f, 0.3f, 0f, "leather");
    GearMat stone = GearMat.Gem(gem, 0.9f);
    m.Cabochon(new Vector3(cx, t + 0.001f, 0f), Vector3.up, 0.0455f, 0.0455f, 0.0022f, inset, 24);
    // The brass rim radius of 0.047 is slightly larger than the 0.0455 inset disc, so it frames
    // the disc's edge.
    m.Torus(new Vector3(cx, t + 0.0032f, 0f), Vector3.up, 0.047f, 0.0021f, brass, 30, 4);
    // The helper scales every outline point and the ox/oz offsets by 1.2, so outlines are written
    // at 1/1.2 of their final size. The star's outer radius 0.037 becomes 0.0444, which stays
    // inside the 0.047 rim. Right and forward are passed as the plate's two axes.
    Action<IList<Vector2>, float, float, float> plate = (pts, ox, oz, th) => {
      List<Vector2> scaled = new List<Vector2>();
      foreach (Vector2 p in pts) scaled.Add(p * 1.2f);
      m.Plate(scaled, new Vector3(cx + ox * 1.2f, cy, oz * 1.2f), Vector3.right, Vector3.forward, th, brass, false, 1f);
    };
    // Any id without a case here, such as TomeAdvancement or another Manual id, falls through to
    // the default arrow outline.
    switch (id) {
      case "ManualGainfulExercise":
        // A 0.06-long bar with two stepped blocks on each side (at ±0.021 and ±0.029) gives a
        // dumbbell silhouette made only of boxes.
        m.Box(new Vector3(cx, cy, 0f), new Vector3(0.06f, 0.004f, 0.008f), brass);
        foreach (float side in new float[]{-1f, 1f}) {
          m.Box(new Vector3(cx + side * 0.021f, cy, 0f), new Vector3(0.01f, 0.004f, 0.03f), brass);
          m.Box(new Vector3(cx + side * 0.029f, cy, 0f), new Vector3(0.007f, 0.004f, 0.021f), brass);
        }
        break;
      case "ManualQuickness":
        // Two four-point plates overlap near y 0 to form a zigzag bolt. Their points are authored
        // in the unscaled space described for the plate helper.
        plate(new List<Vector2>{new Vector2(0.016f,0.036f), new Vector2(-0.018f,-0.002f), new Vector2(0.006f,-0.002f), new Vector2(0.022f,0.018f)}, 0f, 0f, 0.004f);
        plate(new List<Vector2>{new Vector2(0.02f,0.003f), new Vector2(-0.006f,0.003f), new Vector2(-0.016f,-0.036f), new Vector2(0.014f,-0.002f)}, 0f, 0f, 0.004f);
        break;
      case "ManualBodilyHealth": {
        List<Vector2> heart = new List<Vector2>();
        // 28 samples of the classic parametric heart, x ∝ 16 sin³a and y ∝ 13cos a − 5cos 2a −
        // 2cos 3a − cos 4a. x uses 16·0.0021 = 0.0336. At a=0 the point is (0, 0.0125), the top
        // notch. At a=π the point is (0, -0.0337), the bottom tip.
        for (int i = 0; i < 28; i++) {
          float a = 6.2831855f * i / 28f;
          float s = Mathf.Sin(a);
          heart.Add(new Vector2(0.0336f * s * s * s,
            0.0021f * (13f * Mathf.Cos(a) - 5f * Mathf.Cos(2f * a) - 2f * Mathf.Cos(3f * a) - Mathf.Cos(4f * a)) + 0.002f));
        }
        plate(heart, 0f, 0f, 0.004f);
        break;
      }
      case "TomeClearThought": {
        List<Vector2> eye = new List<Vector2>();
        // An ellipse of 0.036 by 0.019 whose height is scaled by 0.55 + 0.45·|cos a|. At a=π/2 the
        // half-height shrinks to 0.01045, which gives an almond outline.
        for (int i = 0; i < 20; i++) {
          float a = 6.2831855f * i / 20f;
          eye.Add(new Vector2(0.036f * Mathf.Cos(a), 0.019f * Mathf.Sin(a) * (0.55f + 0.45f * Mathf.Abs(Mathf.Cos(a)))));
        }
        plate(eye, 0f, 0f, 0.004f);
        // A small inset-coloured cabochon of radius 0.014 sits on top of the almond plate as its
        // centre.
        m.Cabochon(new Vector3(cx, cy + 0.0022f, 0f), Vector3.up, 0.014f, 0.014f, 0.0016f, inset, 14);
        break;
      }
      case "TomeUnderstanding": {
        List<Vector2> star = new List<Vector2>();
        // 24 points alternate between radii 0.037 and 0.021, which gives a twelve-pointed star.
        for (int i = 0; i < 24; i++) {
          float a = 6.2831855f * i / 24f;
          float r = i % 2 == 0 ? 0.037f : 0.021f;
          star.Add(new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a)));
        }
        plate(star, 0f, 0f, 0.004f);
        break;
      }
      case "TomeLeadership":
        // Seven points form a base with three raised peaks at (0, 0.032) and (±0.034, 0.018),
        // joined through two dips at (±0.017, 0.002).
        plate(new List<Vector2>{new Vector2(-0.03f,-0.02f), new Vector2(0.03f,-0.02f), new Vector2(0.034f,0.018f), new Vector2(0.017f,0.002f),
          new Vector2(0f,0.032f), new Vector2(-0.017f,0.002f), new Vector2(-0.034f,0.018f)}, 0f, 0f, 0.004f);
        break;
      case "CodexHiddenTalents": {
        List<Vector2> disc = new List<Vector2>();
        for (int i = 0; i < 16; i++) {
          float a = 6.2831855f * i / 16f;
          disc.Add(new Vector2(0.017f * Mathf.Cos(a), 0.017f * Mathf.Sin(a)));
        }
        // The disc is offset by oz 0.012, which becomes 0.0144 after the ×1.2 scaling. The
        // trapezoid below it stays centred.
        plate(disc, 0f, 0.012f, 0.004f);
        plate(new List<Vector2>{new Vector2(-0.006f,0f), new Vector2(0.006f,0f), new Vector2(0.013f,-0.036f), new Vector2(-0.013f,-0.036f)}, 0f, 0f, 0.004f);
        break;
      }
      default:
        plate(new List<Vector2>{new Vector2(0f,0.037f), new Vector2(0.03f,0.004f), new Vector2(0.014f,0.004f), new Vector2(0.014f,-0.034f),
          new Vector2(-0.014f,-0.034f), new Vector2(-0.014f,0.004f), new Vector2(-0.03f,0.004f)}, 0f, 0f, 0.004f);
        break;
    }
    // 0.0144 matches the scaled disc offset for CodexHiddenTalents, so its gem lands on the disc
    // instead of the emblem centre.
    float gemZ = id == "CodexHiddenTalents" ? 0.0144f : 0f;
    // Every id gets a gem 0.004 above the glyph height, after whichever glyph the switch drew.
    m.Gem(new Vector3(cx, cy + 0.004f, gemZ), Vector3.up, 0.0105f, stone, 8, 0.45f, 0.9f, 0.55f, 1f);
  }

  /// <summary>
  /// A null id returns false. Otherwise the result is true for the six named Tome/Codex ids and for
  /// any id starting with "Manual" except exactly "ManualOfGolems". For example, "ManualQuickness"
  /// is true and "ManualOfGolems" is false. StartsWith with a string argument uses the current
  /// culture's comparison.
  /// </summary>
  public static bool IsBooks(string id) {
    if (id == null) return false;
    return id == "TomeAdvancement" || id == "CodexHiddenTalents"
      || (id.StartsWith("Manual") && id != "ManualOfGolems")
      || id == "TomeClearThought" || id == "TomeUnderstanding" || id == "TomeLeadership";
  }

  /// <summary>
  /// Returns false and adds nothing for an id that IsBooks rejects. On true it has drawn the
  /// complete book, including its emblem.
  /// </summary>
  static bool PotionBooks(GearMesh m, string id) {
    if (!IsBooks(id)) return false;
    Color lea, gem;
    // These defaults are overwritten in every switch branch below. Each case sets lea, gem and t,
    // and only some cases also change w and d.
    float w = 0.17f, d = 0.24f, t = 0.05f;
    switch (id) {
      case "ManualGainfulExercise":
        lea = new Color(0.78f,0.13f,0.1f); gem = new Color(1f,0.3f,0.2f); t = 0.062f; break;
      case "ManualQuickness":
        lea = new Color(0.16f,0.58f,0.26f); gem = new Color(0.4f,1f,0.5f); t = 0.03f; w = 0.15f; d = 0.22f; break;
      case "ManualBodilyHealth":
        lea = new Color(0.8f,0.36f,0.08f); gem = new Color(1f,0.65f,0.2f); t = 0.052f; break;
      case "TomeClearThought":
        lea = new Color(0.14f,0.38f,0.88f); gem = new Color(0.4f,0.7f,1f); t = 0.066f; w = 0.19f; d = 0.27f; break;
      case "TomeUnderstanding":
        lea = new Color(0.52f,0.2f,0.76f); gem = new Color(0.8f,0.5f,1f); t = 0.066f; w = 0.19f; d = 0.27f; break;
      case "TomeLeadership":
        lea = new Color(0.62f,0.1f,0.34f); gem = new Color(1f,0.85f,0.35f); t = 0.066f; w = 0.19f; d = 0.27f; break;
      case "CodexHiddenTalents":
        lea = new Color(0.1f,0.16f,0.2f); gem = new Color(0.4f,0.95f,0.95f); t = 0.075f; w = 0.2f; d = 0.28f; break;
      // Reached by TomeAdvancement and any Manual id without its own case, which get a grey cover
      // at size 0.19 × 0.27 × 0.07.
      default:
        lea = new Color(0.6f,0.6f,0.62f); gem = new Color(1f,0.95f,0.7f); t = 0.07f; w = 0.19f; d = 0.27f; break;
    }
    GearMat leather = new GearMat(lea, 0f, 0.3f, 0f, "leather");
    GearMat page = new GearMat(new Color(1f,0.93f,0.72f), 0f, 0.15f, 0.2f, "parchment");
    GearMat pageLine = new GearMat(new Color(0.78f,0.66f,0.42f), 0f, 0.3f, 0.05f, null);
    GearMat brass = new GearMat(new Color(0.85f,0.65f,0.25f), 0.3f, 0.4f, 0.05f, null);
    float cover = 0.008f;
    float spine = 0.012f;
    float hw = w * 0.5f;
    float hd = d * 0.5f;
    m.Box(new Vector3(0f, cover * 0.5f, 0f), new Vector3(w, cover, d), leather);
    // The top cover is centred at t − cover/2, so its upper face sits exactly at y = t, the height
    // BookEmblem and the clasp build on.
    m.Box(new Vector3(0f, t - cover * 0.5f, 0f), new Vector3(w, cover, d), leather);
    // A spine tube runs the full depth along z at the left edge. Its radius is t/2 + 0.001, just
    // enough to wrap both covers.
    m.Tube(new Vector3(-hw + 0.001f, t * 0.5f, -hd), new Vector3(-hw + 0.001f, t * 0.5f, hd), t * 0.5f + 0.001f, t * 0.5f + 0.001f, leather, 12, true);
    // The page block is narrowed by the spine and a 0.016 margin. With the default w=0.19,
    // pw=0.162, px=-0.006 and the fore-edge lies at 0.075, which is 0.02 inside the cover edge at
    // 0.095.
    float pw = w - spine - 0.016f;
    float pd = d - 0.016f;
    float px = -hw + spine * 0.5f + 0.002f + pw * 0.5f;
    GearMat pageAlt = new GearMat(new Color(0.9f,0.82f,0.6f), 0f, 0.15f, 0.12f, "parchment");
    float edge = px + pw * 0.5f;
    // The interior height is split into six layers. With the default t=0.07 and cover=0.008, each
    // layer is 0.056/6 ≈ 0.0093 thick.
    float layer = (t - cover * 2f + 0.002f) / 6f;
    for (int i = 0; i < 6; i++) {
      // The bulge follows a half sine across the stack, so middle layers stick out further. i=0
      // gives about 0.0012 and i=2 or 3 about 0.0043, which bows the fore-edge.
      float bulge = 0.0045f * Mathf.Sin(3.1415927f * (i + 0.5f) / 6f);
      float ly = cover - 0.001f + layer * (i + 0.5f);
      // Boxes are drawn at 86% of the layer height, and page and pageAlt alternate. The small gaps
      // and the colour change read as separate sheets.
      m.Box(new Vector3(px + bulge * 0.5f, ly, 0f), new Vector3(pw + bulge, layer * 0.86f, pd + bulge * 0.4f), i % 2 == 0 ? page : pageAlt);
      // Skipping i=0 means only the five boundaries between the six layers get a fore-edge line.
      // Each line is placed half a layer below its layer centre.
      if (i > 0)
        m.Box(new Vector3(edge + bulge * 0.9f + 0.0005f, ly - layer * 0.5f, 0f), new Vector3(0.0009f, 0.0007f, pd - 0.003f), pageLine);
    }
    // Shallow leather domes on the top and bottom faces, sized 0.42·w by 0.44·d, give the covers a
    // padded look.
    m.Cabochon(new Vector3(0.004f, t, 0f), Vector3.up, w * 0.42f, d * 0.44f, 0.004f, leather, 14);
    m.Cabochon(new Vector3(0.004f, 0f, 0f), Vector3.down, w * 0.42f, d * 0.44f, 0.003f, leather, 14);
    // Three nested two-value loops give eight brass corner guards: four corners on each cover.
    foreach (float sx in new float[]{-1f, 1f})
      foreach (float sz in new float[]{-1f, 1f})
        foreach (float y in new float[]{cover * 0.5f, t - cover * 0.5f})
          m.Box(new Vector3(sx * (hw - 0.01f), y, sz * (hd - 0.01f)), new Vector3(0.022f, cover + 0.002f, 0.022f), brass);
    // Four brass bands wrap the spine at ±0.2 and ±0.6 of the half-depth. Their radius matches the
    // spine tube.
    foreach (float z in new float[]{-0.6f, -0.2f, 0.2f, 0.6f})
      m.Torus(new Vector3(-hw + 0.001f, t * 0.5f, z * hd), Vector3.forward, t * 0.5f + 0.001f, 0.0028f, brass, 16, 5);
    GearMat strap = new GearMat(new Color(lea.r * 0.7f, lea.g * 0.7f, lea.b * 0.7f), 0f, 0.35f, 0f, "leatherstitch");
    // The strap runs across the top cover, down the fore-edge at clasp = hw + 0.002, and under the
    // bottom cover. A brass catch sits on the top strap.
    float clasp = hw + 0.002f;
    m.Box(new Vector3(clasp - 0.025f, t + 0.0035f, 0f), new Vector3(0.05f, 0.003f, 0.03f), strap);
    m.Box(new Vector3(clasp, t * 0.5f + 0.001f, 0f), new Vector3(0.003f, t + 0.006f, 0.03f), strap);
    m.Box(new Vector3(clasp - 0.012f, -0.0015f, 0f), new Vector3(0.026f, 0.003f, 0.03f), strap);
    m.Box(new Vector3(clasp - 0.045f, t + 0.0055f, 0f), new Vector3(0.016f, 0.003f, 0.02f), brass);
    // The emblem is drawn last and receives t, so it lands on the finished top cover.
    BookEmblem(m, id, t, lea, gem, brass);
    return true;
  }

  // stone-bound golem manual with iron fittings and a rune face
  static void BookGolem(GearMesh m) {
    float w = 0.18f;
    float d = 0.25f;
    float t = 0.066f;
    // The cover is 0.012 thick, which is heavier than the 0.008 of PotionBooks. The page block and
    // fittings below are sized from it.
    float cover = 0.012f;
    float hw = w * 0.5f;
    float hd = d * 0.5f;
    GearMat stone = GearMat.WeatheredStone(new Color(0.56f,0.55f,0.53f));
    GearMat darkStone = GearMat.WeatheredStone(new Color(0.42f,0.42f,0.42f));
    GearMat page = new GearMat(new Color(0.72f,0.42f,0.3f), 0f, 0.12f, 0.06f, "parchment");
    GearMat pageLine = new GearMat(new Color(0.5f,0.27f,0.19f), 0f, 0.2f, 0.02f, null);
    GearMat iron = GearMat.Metal_(new Color(0.16f,0.16f,0.19f), 0.45f);
    GearMat rivet = GearMat.Metal_(new Color(0.42f,0.42f,0.45f), 0.5f);
    GearMat ember = GearMat.Shine(new Color(1f,0.6f,0.25f), 1.2f);
    GearMat rune = new GearMat(new Color(0.72f,0.7f,0.64f), 0f, 0.25f, 0.1f, "stone");
    m.Box(new Vector3(0f, cover * 0.5f, 0f), new Vector3(w, cover, d), stone);
    m.Box(new Vector3(0f, t - cover * 0.5f, 0f), new Vector3(w, cover, d), stone);
    float spine = 0.02f;
    float pw = w - spine - 0.014f;
    float pd = d - 0.018f;
    float px = -hw + spine + 0.004f + pw * 0.5f;
    // A single solid page block replaces the layered stack. Its height t − 2·cover + 0.001
    // slightly overlaps both covers.
    m.Box(new Vector3(px, t * 0.5f, 0f), new Vector3(pw, t - cover * 2f + 0.001f, pd), page);
    float edge = px + pw * 0.5f;
    // i from 1 to 8 draws eight lines at ninths of the interior height. Each height gets one line
    // on the fore-edge and one on each side face, just outside ±pd/2.
    for (int i = 1; i < 9; i++) {
      float y = cover + (t - cover * 2f) * i / 9f;
      m.Box(new Vector3(edge + 0.0004f, y, 0f), new Vector3(0.001f, 0.0008f, pd - 0.004f), pageLine);
      foreach (float side in new float[]{-1f, 1f})
        m.Box(new Vector3(px, y, side * (pd * 0.5f + 0.0004f)), new Vector3(pw - 0.004f, 0.0008f, 0.001f), pageLine);
    }
    m.Tube(new Vector3(-hw + 0.001f, t * 0.5f, -hd), new Vector3(-hw + 0.001f, t * 0.5f, hd), t * 0.5f + 0.001f, t * 0.5f + 0.001f, darkStone, 14, true);
    foreach (float z in new float[]{-0.66f, -0.22f, 0.22f, 0.66f})
      m.Torus(new Vector3(-hw + 0.001f, t * 0.5f, z * hd), Vector3.forward, t * 0.5f + 0.002f, 0.0034f, iron, 18, 5);
    // The outer loop only takes sx=1, so only the fore-edge corners get the L-shaped pair of iron
    // brackets and a rivet. The spine-side corners are covered by the single boxes after this
    // loop.
    foreach (float sx in new float[]{1f}) {
      foreach (float sz in new float[]{-1f, 1f}) {
        foreach (float y in new float[]{cover * 0.5f, t - cover * 0.5f}) {
          m.Box(new Vector3(sx * (hw - 0.014f), y, sz * (hd - 0.006f)), new Vector3(0.03f, cover + 0.003f, 0.012f), iron);
          m.Box(new Vector3(sx * (hw - 0.006f), y, sz * (hd - 0.014f)), new Vector3(0.012f, cover + 0.003f, 0.03f), iron);
          // The rivet is pushed 0.0065 outward from the cover centre: upward on the top cover and
          // downward on the bottom cover, so it sits proud of each face.
          m.Ball(new Vector3(sx * (hw - 0.012f), y + (y > t * 0.5f ? 0.0065f : -0.0065f), sz * (hd - 0.012f)), 0.0035f, rivet, 6);
        }
      }
    }
    foreach (float sz in new float[]{-1f, 1f})
      foreach (float y in new float[]{cover * 0.5f, t - cover * 0.5f})
        m.Box(new Vector3(-hw + 0.012f, y, sz * (hd - 0.008f)), new Vector3(0.026f, cover + 0.003f, 0.016f), iron);
    float clasp = hw + 0.002f;
    // The clasp uses the same three-piece wrap as PotionBooks but is thicker and in iron. A
    // rivet-coloured plate with a torus loop at x = clasp − 0.056 forms the catch.
    m.Box(new Vector3(clasp - 0.03f, t + 0.0025f, 0f), new Vector3(0.06f, 0.0035f, 0.034f), iron);
    m.Box(new Vector3(clasp, t * 0.5f + 0.001f, 0f), new Vector3(0.0045f, t + 0.006f, 0.034f), iron);
    m.Box(new Vector3(clasp - 0.014f, -0.0018f, 0f), new Vector3(0.03f, 0.0035f, 0.034f), iron);
    m.Box(new Vector3(clasp - 0.056f, t + 0.0042f, 0f), new Vector3(0.02f, 0.0045f, 0.024f), rivet);
    m.Torus(new Vector3(clasp - 0.056f, t + 0.0085f, 0f), Vector3.right, 0.0062f, 0.0014f, rivet, 12, 4);
    // The face decoration is stacked in small height steps above the cover top. Each later piece
    // sits a little higher so the layers do not overlap at the same height.
    float top = t + 0.0004f;
    float fx = -0.004f;
    foreach (float side in new float[]{-1f, 1f}) {
      // The two rails along z and the two stiles along x form a rectangular iron frame, offset
      // 0.004 toward -x.
      m.Box(new Vector3(fx, top + 0.0014f, side * (hd - 0.026f)), new Vector3(w - 0.07f, 0.003f, 0.006f), iron);
      m.Box(new Vector3(fx + side * (hw - 0.04f), top + 0.0014f, 0f), new Vector3(0.006f, 0.003f, d - 0.07f), iron);
    }
    m.Box(new Vector3(fx, top + 0.0006f, 0f), new Vector3(w - 0.078f, 0.0016f, d - 0.078f), darkStone);
    // A thin ember ring of radius 0.052 circles the raised rune boxes stacked above it.
    m.Torus(new Vector3(fx, top + 0.003f, 0.004f), Vector3.up, 0.052f, 0.0012f, ember, 36, 4);
    m.Box(new Vector3(fx, top + 0.0052f, 0.006f), new Vector3(0.082f, 0.0062f, 0.098f), rune);
    m.Box(new Vector3(fx, top + 0.0088f, 0.042f), new Vector3(0.092f, 0.0034f, 0.021f), rune);
    m.Box(new Vector3(fx, top + 0.0092f, -0.047f), new Vector3(0.066f, 0.0034f, 0.016f), rune);
    // At x ±0.022 an ember box sits above a slightly larger dark-stone box, and both are repeated
    // for each side.
    foreach (float ex in new float[]{-0.022f, 0.022f}) {
      m.Box(new Vector3(fx + ex, top + 0.0086f, 0.022f), new Vector3(0.021f, 0.0016f, 0.012f), ember);
      m.Box(new Vector3(fx + ex, top + 0.0076f, 0.0235f), new Vector3(0.026f, 0.0012f, 0.017f), darkStone);
    }
    m.Box(new Vector3(fx, top + 0.0089f, 0.003f), new Vector3(0.01f, 0.0022f, 0.021f), darkStone);
    // Five narrow dark boxes, spaced 0.0138 apart at z -0.034, make a row across the lower rune
    // slab.
    for (int i = -2; i <= 2; i++)
      m.Box(new Vector3(fx + i * 0.0138f, top + 0.0086f, -0.034f), new Vector3(0.006f, 0.0016f, 0.018f), darkStone);
    // Four rivets sit at the inner corners of the iron frame.
    foreach (float bx in new float[]{-1f, 1f})
      foreach (float bz in new float[]{-1f, 1f})
        m.Ball(new Vector3(fx + bx * (hw - 0.04f), top + 0.004f, bz * (hd - 0.026f)), 0.0034f, rivet, 6);
  }

  static GearMat Liquid(Color c, float glow = 0.18f) {
    // Each channel is boosted 25% and clamped to 1. The three-argument Unity Color constructor
    // sets alpha to 1, so the input alpha is dropped.
    Color col = new Color(Mathf.Clamp01(c.r * 1.25f), Mathf.Clamp01(c.g * 1.25f), Mathf.Clamp01(c.b * 1.25f));
    float peak = Mathf.Max(col.r, Mathf.Max(col.g, col.b));
    // If the brightest channel exceeds 0.82, all channels are scaled by the same factor, capping
    // that channel at 0.82 and keeping the hue ratios.
    if (peak > 0.82f) {
      float k = 0.82f / peak;
      col = new Color(col.r * k, col.g * k, col.b * k);
    }
    // This is a weighted luminance (0.3, 0.59, 0.11). It reduces the glow term, so brighter
    // liquids glow less. For example, c=(0.8,0.4,0.2) boosts to (1,0.5,0.25), caps to
    // (0.82,0.41,0.205), and gives lum≈0.51 and 0.18·(1−0.306)≈0.125.
    float lum = 0.3f * col.r + 0.59f * col.g + 0.11f * col.b;
    return new GearMat(col, 0f, 0.92f, glow * (1f - 0.6f * lum), null);
  }

  // lathe profile split at the fill height: liquid below, clear glass above
  static void Bottle(GearMesh m, IList<Vector2> prof, float fill, GearMat liquid, int seg = 20, float sz = 1f) {
    // The profile is recorded before any drawing.
    s_lastProf = prof;
    List<Vector2> below = new List<Vector2>();
    List<Vector2> above = new List<Vector2>();
    for (int i = 0; i < prof.Count; i++) {
      Vector2 p = prof[i];
      // The tests use ≤ and ≥, so a point exactly at the fill height goes into both halves.
      if (p.y <= fill) below.Add(p);
      if (i > 0) {
        Vector2 prev = prof[i - 1];
        // A crossing is found only when neighbouring points lie strictly on opposite sides of the
        // fill. The interpolated cut is added to both lists so the two lathes share a rim. For
        // example, prev (0.03,0.02) and p (0.04,0.06) with fill 0.05 give k=0.75 and a cut at
        // (0.0375,0.05).
        if ((prev.y < fill && p.y > fill) || (prev.y > fill && p.y < fill)) {
          float k = (fill - prev.y) / (p.y - prev.y);
          Vector2 cut = new Vector2(Mathf.Lerp(prev.x, p.x, k), fill);
          below.Add(cut);
          above.Add(cut);
        }
      }
      if (p.y >= fill) above.Add(p);
    }
    // A half with fewer than two points is skipped. A fill below every profile point leaves only
    // the clear-glass lathe.
    if (below.Count > 1) m.Lathe(Vector3.zero, Vector3.up, below, liquid, seg, 1f, sz);
    if (above.Count > 1) m.Lathe(Vector3.zero, Vector3.up, above, GlassClear, seg, 1f, sz);
    // The liquid surface disc uses 97% of the radius RadiusAt returns at the fill height. It is
    // skipped when that value is 0.002 or less, so no disc is drawn where the profile is that
    // narrow.
    float surf = RadiusAt(prof, fill) * 0.97f;
    if (surf > 0.002f)
      m.Lathe(Vector3.up * fill, Vector3.up, new Vector2[]{new Vector2(surf, 0f), new Vector2(0.0005f, 0.0005f)}, liquid, seg, 1f, sz);
    // GlassDetail runs only when sz equals exactly 1, so a bottle drawn at any other scale gets no
    // extra glass detail.
    if (sz == 1f) GlassDetail(m, prof, fill, liquid, seg);
  }
}
}
