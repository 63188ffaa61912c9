// Stand-in for the game, written for this plug-in: ItemStand.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An item stand: shows a copy of the item put on it at its attach point.</summary>
public class ItemStand : MonoBehaviour
{
    public Transform m_attachOther;
    public GameObject m_visualItem;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();

    public void SetVisualItem(int itemHash, int variant, int quality, int worldLevel)
    {
        if (m_visualItem != null)
        {
            Destroy(m_visualItem);
            m_visualItem = null;
        }
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null)
        {
            return;
        }
        Transform attach = m_attachOther != null ? m_attachOther : transform;
        m_visualItem = Instantiate(prefab, attach.position, attach.rotation);
        m_visualItem.transform.SetParent(attach);
    }

    [Serializable]
    public class OrientationSettings
    {
        public Vector3 m_position;
        public Vector3 m_rotation;
    }
}
