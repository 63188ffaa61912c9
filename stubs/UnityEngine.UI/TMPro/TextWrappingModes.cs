// Stand-in for UnityEngine, written for this plug-in: TextWrappingModes.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextWrappingModes
    {
    }
}
