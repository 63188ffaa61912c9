// Stand-in for UnityEngine, written for this plug-in: LayoutElement.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        [field: SerializeField] public bool ignoreLayout { get; set; }
    }
}
