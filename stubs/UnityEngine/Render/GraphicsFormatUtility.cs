// Stand-in for UnityEngine, written for this plug-in: GraphicsFormatUtility.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Experimental.Rendering
{
    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format)
        {
            return format.ToString().EndsWith("_SRGB", StringComparison.Ordinal);
        }
    }
}
