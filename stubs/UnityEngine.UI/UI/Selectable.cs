// Stand-in for UnityEngine, written for this plug-in: Selectable.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        /// <summary>
        /// Only ColorTint exists here; Unity also has None, SpriteSwap and Animation.
        /// </summary>
        public enum Transition
        {
            ColorTint = 1,
        }

        [field: SerializeField] public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public Graphic targetGraphic { get; set; }
        [field: SerializeField] public Transition transition { get; set; } = Transition.ColorTint;
    }
}
