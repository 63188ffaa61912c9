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
        /// <summary>
        /// Unity also defines Middle (2), which is absent in this stub.
        /// </summary>
        public enum InputButton
        {
            Left = 0,
            Right = 1,
        }

        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
    }
}
