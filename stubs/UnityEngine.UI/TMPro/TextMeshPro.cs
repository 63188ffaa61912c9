// Stand-in for UnityEngine, written for this plug-in: TextMeshPro.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
    }
}
