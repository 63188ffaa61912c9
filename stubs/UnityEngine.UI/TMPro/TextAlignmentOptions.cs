// Stand-in for UnityEngine, written for this plug-in: TextAlignmentOptions.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center,
        Midline,
        MidlineLeft,
        MidlineRight,
        Top,
        TopLeft,
        TopRight,
    }
}
