// Stand-in for UnityEngine, written for this plug-in: CanvasGroup.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }
}
