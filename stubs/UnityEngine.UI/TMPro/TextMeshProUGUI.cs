// Stand-in for UnityEngine, written for this plug-in: TextMeshProUGUI.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
