// Stand-in for UnityEngine, written for this plug-in: PointerEventData.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
    }
}
