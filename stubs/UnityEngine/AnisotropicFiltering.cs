// Stand-in for UnityEngine, written for this plug-in: AnisotropicFiltering.
using System;

namespace UnityEngine
{
    public enum AnisotropicFiltering
    {
        Disable = 0,
        Enable = 1,
        ForceEnable = 2,
    }
}
