// Stand-in for UnityEngine, written for this plug-in: GUILayoutUtility.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public static class GUILayoutUtility
    {
        public static Rect GetLastRect()
        {
            // Unity returns a placeholder during Layout events; this stub never does.
            return GUILayout.LastRect;
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            GUILayout.ApplyOptions(options, ref width, ref height);
            return GUILayout.Place(width, height, new RectOffset());
        }
    }
}
