// Stand-in for UnityEngine, written for this plug-in: Shadow.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's Shadow, this adds no mesh vertices.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        [field: SerializeField] public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        [field: SerializeField] public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}
