// Stand-in for UnityEngine, written for this plug-in: GUILayoutOption.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class GUILayoutOption
    {
        internal enum Type
        {
            Width,
            Height,
            MinWidth,
            MaxWidth,
            MinHeight,
            MaxHeight,
            ExpandWidth,
            ExpandHeight,
        }

        internal readonly Type type;
        internal readonly float value;

        internal GUILayoutOption(Type type, float value)
        {
            this.type = type;
            this.value = value;
        }
    }
}
