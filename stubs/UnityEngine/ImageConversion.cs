// Stand-in for UnityEngine, written for this plug-in: ImageConversion.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            return tex.EncodeToPNG();
        }
    }
}
