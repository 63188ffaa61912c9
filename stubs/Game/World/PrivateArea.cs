// Stand-in for the game, written for this plug-in: PrivateArea.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A ward: while enabled, only its creator and the permitted players have access inside m_radius.</summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public CircleProjector m_areaMarker;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled");
    }

    public bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }

    /// <summary>The local player is the ward's creator or on its permitted list.</summary>
    public bool HaveLocalAccess()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_nview == null || !m_nview.IsValid())
        {
            return true;
        }
        long id = player.GetPlayerID();
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_creator) == id)
        {
            return true;
        }
        int permitted = zdo.GetInt("permitted");
        for (int i = 0; i < permitted; i++)
        {
            if (zdo.GetLong("pu_id" + i) == id)
            {
                return true;
            }
        }
        return false;
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess())
            {
                if (flash)
                {
                    area.FlashShield(false);
                }
                return false;
            }
        }
        return true;
    }

    public static bool InsideFactionArea(Vector3 point, Character.Faction faction)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.m_ownerFaction == faction && area.IsInside(point, 0f))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An empty body in this stub; the game's version plays the ward's shield flash.
    /// </summary>
    public void FlashShield(bool flashConnected)
    {
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )"));
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        var player = human as Player;
        if (player != null && m_nview.GetZDO().GetLong(ZDOVars.s_creator) == player.GetPlayerID())
        {
            m_nview.GetZDO().Set("enabled", !IsEnabled());
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
