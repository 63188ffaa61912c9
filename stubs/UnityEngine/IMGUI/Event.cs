// Stand-in for UnityEngine, written for this plug-in: Event.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class Event
    {
        /// <summary>The event of this frame's OnGUI calls; GUI.BeginFrame sets it each frame.</summary>
        public static Event current { get; set; }

        public EventType type;
        public KeyCode keyCode;
        public char character;
        public int button;
        public Vector2 mousePosition;
        public bool shift;
        public bool control;
        public bool command;

        public EventType GetTypeForControl(int controlID)
        {
            return type;
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }
}
