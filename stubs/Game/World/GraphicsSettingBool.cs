// Stand-in for the game, written for this plug-in: GraphicsSettingBool.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GraphicsSettingBool
{
    ReflectionPlanarEnable,
    ReflectionPlanarRoughEnable,
    ReflectionPlanarRtEnable,
    ReflectionPlanarRoughRtEnable,
    ReflectionCubemapEnable,
    ReflectionCubemapRoughEnable,
    ReflectionCubemapRtEnable,
    ReflectionCubemapRtLightingEnable,
    ReflectionScreenspaceEnable,
    ReflectionScreenspaceMipRayMarchEnable,
}
