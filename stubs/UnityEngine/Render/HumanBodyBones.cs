// Stand-in for UnityEngine, written for this plug-in: HumanBodyBones.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips,
        LeftFoot,
        LeftLowerLeg,
        LeftToes,
        LeftUpperLeg,
        RightFoot,
        RightLowerLeg,
        RightToes,
        RightUpperLeg,
    }
}
