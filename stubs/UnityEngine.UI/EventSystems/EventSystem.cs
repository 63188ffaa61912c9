// Stand-in for UnityEngine, written for this plug-in: EventSystem.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        GameObject m_selected;

        /// <summary>The active event system: the last one enabled.</summary>
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => m_selected;

        public void SetSelectedGameObject(GameObject selected)
        {
            m_selected = selected;
        }

        void OnEnable()
        {
            current = this;
        }

        void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}
