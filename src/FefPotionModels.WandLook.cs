/*
 * Declares a private struct bundling five GearMat values for a wand.
 */
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {


        private struct WandLook { public GearMat Wood, Metal, Grip, Inlay, Glow; }
    }
}
