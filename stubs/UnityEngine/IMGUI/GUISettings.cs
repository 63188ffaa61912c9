// Stand-in for UnityEngine, written for this plug-in: GUISettings.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    [Serializable]
    public class GUISettings
    {
        public Color cursorColor = Color.white;
    }
}
