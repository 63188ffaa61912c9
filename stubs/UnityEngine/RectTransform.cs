// Stand-in for UnityEngine, written for this plug-in: RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis
        {
        }
        public enum Edge
        {
        }
    }
}
