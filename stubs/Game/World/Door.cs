// Stand-in for the game, written for this plug-in: Door.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A door: its state in the ZDO ("state": 0 shut, 1 open forward, -1 open backward) changes through
/// the "UseDoor" RPC.</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_checkGuardStone = true;
    public Animator m_animator;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_animator == null)
        {
            m_animator = GetComponentInChildren<Animator>();
        }
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        }
    }

    public bool CanInteract()
    {
        return m_nview != null && m_nview.IsValid();
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract())
        {
            return false;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return true;
        }
        if (m_keyItem != null && !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name))
        {
            character.Message(MessageHud.MessageType.Center, m_name + " $msg_locked");
            return true;
        }
        Vector3 toUser = (character.transform.position - transform.position).normalized;
        bool forward = Vector3.Dot(transform.forward, toUser) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>
    /// Only the ZDO's state is written here. Nothing in this stub drives m_animator from it,
    /// whereas the game's door plays its open and close animation from that state.
    /// </summary>
    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state);
        m_nview.GetZDO().Set(ZDOVars.s_state, state == 0 ? (forward ? 1 : -1) : 0);
    }
}
