// Stand-in for the game, written for this plug-in: Fireplace.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A fire: fuel in its ZDO burns down over time; it can be fed (RPC_AddFuel) and, when allowed,
/// turned off and on (RPC_ToggleOn).</summary>
public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<Fireplace> s_fireplaces = new List<Fireplace>();

    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 60f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    /// <summary>
    /// Nothing here shows or hides these objects; the game's fire shows them by whether it burns
    /// and how full it is.
    /// </summary>
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_emptyObject;
    public GameObject m_halfObject;
    public GameObject m_fullObject;
    public GameObject m_playerBaseObject;
    public ZNetView m_nview;

    public void Awake()
    {
        s_fireplaces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) == -1f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
    }

    private void OnDestroy()
    {
        s_fireplaces.Remove(this);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_infiniteFuel || !IsBurning())
        {
            return;
        }
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        // Fuel burns by frame time only while the owner runs Update; the game's fire burns by the
        // world time since it last stored one, so time with no one near also counts.
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    public static bool IsBurningNear(Vector3 point, float radius)
    {
        foreach (Fireplace fireplace in s_fireplaces)
        {
            if (fireplace.IsBurning() && Vector3.Distance(fireplace.transform.position, point) <= radius)
            {
                return true;
            }
        }
        return false;
    }

    public bool IsBurning()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (m_canTurnOff && m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) != 1)
        {
            return false;
        }
        return m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        float fuel = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
        return Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(fuel) + "/" + (int)m_maxFuel + " )");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (m_canTurnOff && !alt)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        if (!m_canRefill || m_infiniteFuel || m_fuelItem == null)
        {
            return false;
        }
        Inventory inventory = user.GetInventory();
        if (inventory == null || !inventory.HaveItem(m_fuelItem.m_itemData.m_shared.m_name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + m_fuelItem.m_itemData.m_shared.m_name);
            return false;
        }
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return false;
        }
        inventory.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Always declines; the game's fire takes some items used on it, such as fireworks.
        return false;
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
        {
            float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel + 1f, 0f, m_maxFuel));
        }
    }

    private void RPC_ToggleOn(long sender)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_state, m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1 ? 0 : 1);
        }
    }
}
