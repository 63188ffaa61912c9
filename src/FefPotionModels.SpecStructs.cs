/*
 * Declares private plain-data structs that group parameters for different kinds of potion models,
 * and only code inside the partial FefPotionModels class can use them. They have no methods or
 * constructors, so a default instance has every number zero, every flag false and every Color
 * transparent black.
 */
using UnityEngine;

namespace FairyRace
{
  public static partial class FefPotionModels
  {
    private struct HeartSpec { public float S, Metal, Smooth, Glow; public Color Skin, Skin2, Vein, Cut, Extra; public int Warts, Veins, Seed; public bool Stitch, Electrodes, Bands, Scar; }

    /// <summary>
    /// Lobes is an array, so it is null in a default HideSpec, and copies of one HideSpec share the
    /// same array.
    /// </summary>
    private struct HideSpec { public float A, B, FurLen, Thick; public int FurN; public (float, float, float)[] Lobes; public Color Fur, Fur2, Skin; public bool Head, Wing, Fold; public float EarSize, Rough; }

    private struct LockSpec { public float L, Wave, Rad, Fan, Turns, TipFrac, TipGlow, Wob, Taper; public int N, Seed; public bool Braid; public Color Body, Body2, Tip, Band; public float Smooth; }


    private struct PlateSpec { public float L, W, H, RidgeAmp, Thick, Glow, Smooth; public int Sides, Ridges, Seams, Seed; public Color Col, Edge, SeamCol; }

    private struct SacSpec { public float L, W, H, Glow, Smooth; public int Lobes, Veins, Warts, Seed; public Color Skin, Skin2, Vein, Duct; public bool Bulb; }

    private struct ScaleSpec { public int Shape, Rows, Cols; public float L, W, Pitch; public Color A, B, C; public bool Spikes; }
    /// <summary>
    /// RootMat, TipMat and AltMat are marked nullable, but Mat, Ridge and Under are not.
    /// </summary>
    private struct ScaleSt { public float L, W, T, P, U0, Keel, Dome, Hook; public int Arcs, Radials; public GearMat Mat, Ridge, Under; public bool NoRod; public float RootW, Rings, RingAmp, Knob, Chip; public GearMat? RootMat, TipMat, AltMat; public string Id; public float TipT, Slope, Patch, PatchF, Rim; public bool Flat, Apart; }
  }
}
