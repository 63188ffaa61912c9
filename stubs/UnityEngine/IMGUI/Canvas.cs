// Stand-in for UnityEngine, written for this plug-in: Canvas.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public int sortingOrder;
        public float scaleFactor = 1f;
        public float referencePixelsPerUnit = 100f;

        /// <summary>The topmost canvas among this one and the canvases above it.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>Brings the layout of every canvas up to date; the stand-in lays out nothing.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }
}
