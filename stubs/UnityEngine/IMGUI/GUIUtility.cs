// Stand-in for UnityEngine, written for this plug-in: GUIUtility.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public static class GUIUtility
    {
        static int s_nextId;

        public static int keyboardControl;
        public static int hotControl;
        public static string systemCopyBuffer = "";

        internal static void BeginFrame()
        {
            s_nextId = 0;
        }

        /// <summary>Ids count up through a frame, so a control gets the same id each frame.</summary>
        public static int GetControlID(FocusType focus)
        {
            // The focus type is ignored; in Unity it decides whether the control can take keyboard
            // focus.
            return ++s_nextId;
        }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
        {
            return guiPoint + GUI.Origin;
        }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = GUIToScreenPoint(pivotPoint);
            Matrix4x4 m = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector2 p = GUIToScreenPoint(pivotPoint);
            Matrix4x4 m = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }
    }
}
