// Stand-in for the game, written for this plug-in: Container.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A chest: an inventory kept in its ZDO (key "items"), opened through InventoryGui.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_rootObjectOverride;
    public GameObject m_open;
    public GameObject m_closed;
    public ZNetView m_nview;
    public uint m_lastRevision = uint.MaxValue;

    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("addedDefaultItems"))
            {
                AddDefaultItems();
                m_nview.GetZDO().Set("addedDefaultItems", true);
            }
            Load();
        }
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsOwner())
        {
            Save();
        }
    }

    public void AddDefaultItems()
    {
        if (m_defaultItems == null)
        {
            return;
        }
        foreach (DropTable.DropData drop in m_defaultItems.m_drops)
        {
            if (drop.m_item != null)
            {
                // Every drop in the table is added once, at a stack size drawn from its own range.
                // The game's DropTable instead rolls how many drops to give and which ones, using
                // their chances and weights.
                m_inventory.AddItem(drop.m_item, UnityEngine.Random.Range(Math.Max(1, drop.m_stackMin), Math.Max(1, drop.m_stackMax) + 1));
            }
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_open != null)
        {
            m_open.SetActive(inUse);
        }
        if (m_closed != null)
        {
            m_closed.SetActive(!inUse);
        }
    }

    public bool CanBeRemoved()
    {
        return m_inventory == null || m_inventory.NrOfItems() == 0;
    }

    public bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public)
        {
            return true;
        }
        long creator = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
        return creator == 0L || creator == playerID;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        string text = m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        var player = character as Player;
        if (player != null && !CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return true;
        }
        // The game's Container sends an open request to the ZDO's owner, and the owner refuses if
        // the chest is already in use. This stub opens the GUI locally and never reads m_inUse, so
        // two players can open it at once.
        RPC_OpenResponse(ZNet.GetUID(), true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted && InventoryGui.instance != null && Player.m_localPlayer != null)
        {
            InventoryGui.instance.Show(this);
        }
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_lastRevision)
        {
            return false;
        }
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data != null)
        {
            m_loading = true;
            try
            {
                m_inventory.Load(new ZPackage(data));
            }
            finally
            {
                m_loading = false;
            }
        }
        m_lastRevision = m_nview.GetZDO().DataRevision;
        return true;
    }

    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        }
        m_inventory.RemoveAll();
        Save();
    }

    public void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsOwner())
        {
            DropAllItems();
        }
    }

    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }
}
