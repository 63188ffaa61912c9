// Stand-in for the game, written for this plug-in: ItemStand.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An item stand: shows a copy of the item put on it at its attach point. A boss stone's stand gives its
/// Forsaken power to the player who uses it.</summary>
public class ItemStand : MonoBehaviour, Interactable
{
    public Transform m_attachOther;
    public GameObject m_visualItem;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public StatusEffect m_guardianPower;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_guardianPower == null || !(user is Player player))
        {
            return false;
        }
        player.SetGuardianPower(m_guardianPower.name);
        player.Message(MessageHud.MessageType.Center, "Forsaken power: " + m_guardianPower.name);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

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
