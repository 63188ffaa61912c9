// Stand-in for UnityEngine, written for this plug-in: TextAlignmentOptions.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only a few of TextMesh Pro's alignments.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Center = 514,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
    }
}
