// Stand-in for the game, written for this plug-in: GraphicsSettingInt.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GraphicsSettingInt
{
    GrassAmountPercent,
    GrassDistancePercent,
    DetailDistancePercent,
    LodDistancePercent,
    WindAndLeafDistancePercent,
    ParticlesMaxEmitterCount,
    ParticlesMinEmitterCount,
    ParticlesEffectDistancePercent,
    PixelPerfectUIHeight,
}
