// Stand-in for UnityEngine, written for this plug-in: GUIContent.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class GUIContent
    {
    }
}
