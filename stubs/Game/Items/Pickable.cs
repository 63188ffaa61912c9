// Stand-in for the game, written for this plug-in: Pickable.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_aggravateRange;
    public GameObject m_hideWhenPicked;
    public ZNetView m_nview;
    public bool m_picked;
    private float m_pickedTime;

    /// <summary>1 while the pickable is active and enabled, else 0.</summary>
    public int GetEnabled => isActiveAndEnabled ? 1 : 0;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        // The picked state and its respawn clock live only in local fields and Time.time here,
        // whereas the game keeps them on the pickable's network object so every client agrees.
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time - m_pickedTime >= m_respawnTimeMinutes * 60f)
        {
            SetPicked(false);
        }
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName))
        {
            return m_overrideName;
        }
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    public string GetHoverText()
    {
        return m_picked ? GetHoverName() : GetHoverName() + "\n[E] Pick";
    }

    /// <summary>Nothing happens when an item is used on a pickable.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public bool GetPicked()
    {
        return m_picked;
    }

    /// <summary>Drops the harvest beside the pickable; one that never respawns is removed, the others wait hidden.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked || GetEnabled == 0)
        {
            return false;
        }
        if (m_itemPrefab != null)
        {
            for (int i = 0; i < m_amount; i++)
            {
                Vector3 at = transform.position + Vector3.up * 0.2f + new Vector3(0.1f * i, 0f, 0f);
                ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(m_itemPrefab, at, Quaternion.identity), false);
            }
        }
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.Destroy();
            }
            else
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
        return true;
    }

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        m_pickedTime = Time.time;
        if (m_hideWhenPicked != null)
        {
            m_hideWhenPicked.SetActive(!picked);
        }
    }
}
