// Stand-in for UnityEngine, written for this plug-in: Image.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum FillMethod
        {
            Horizontal,
            Radial360,
        }
        public enum Type
        {
            Filled,
            Simple,
            Sliced,
        }
    }
}
