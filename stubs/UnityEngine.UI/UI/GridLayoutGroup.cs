// Stand-in for UnityEngine, written for this plug-in: GridLayoutGroup.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        /// <summary>
        /// Unity also defines FixedColumnCount as 1; here only Flexible and FixedRowCount exist.
        /// </summary>
        public enum Constraint
        {
            Flexible = 0,
            FixedRowCount = 2,
        }

        [SerializeField] int m_constraintCount = 2;

        [field: SerializeField] public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        [field: SerializeField] public Vector2 spacing { get; set; }
        [field: SerializeField] public Axis startAxis { get; set; }
        [field: SerializeField] public Constraint constraint { get; set; }

        public int constraintCount
        {
            get { return m_constraintCount; }
            set { m_constraintCount = Math.Max(1, value); }
        }
    }
}
