// Stand-in for the game, written for this plug-in: DropTable.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
    }
}
