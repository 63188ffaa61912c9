// Stand-in for the game, written for this plug-in: CraftingStation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public int m_useAnimation;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();

    public void Awake()
    {
        m_allStations.Add(this);
    }

    public void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    /// <summary>The station's level. No station extensions exist here, so every station is at level 1.</summary>
    public int GetLevel(bool checkExtensions = true)
    {
        return 1;
    }

    /// <summary>Using the station makes it the player's current one and opens the inventory on its recipes.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null || InventoryGui.instance == null)
        {
            return false;
        }
        player.m_currentStation = this;
        InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public float GetStationBuildRange()
    {
        return m_rangeBuild;
    }

    /// <summary>The nearest station of that name whose build range reaches the point.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || station.m_name != name)
            {
                continue;
            }
            float distance = Vector3.Distance(station.transform.position, point);
            if (distance <= station.GetStationBuildRange() && distance < bestDistance)
            {
                best = station;
                bestDistance = distance;
            }
        }
        return best;
    }
}
