// Stand-in for the game, written for this plug-in: Vegvisir.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A rune stone that pins the nearest location of each kind it names on the map.</summary>
public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_vegvisir";
    public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_register_location");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || ZoneSystem.instance == null)
        {
            return false;
        }
        foreach (VegvisrLocation location in m_locations)
        {
            if (ZoneSystem.instance.FindClosestLocation(location.m_locationName, transform.position, out ZoneSystem.LocationInstance closest)
                && Minimap.instance != null)
            {
                Minimap.instance.DiscoverLocation(closest.m_position, location.m_pinType, location.m_pinName, true);
            }
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public class VegvisrLocation
    {
        public string m_locationName = "";
        public string m_pinName = "Pin";
        public Minimap.PinType m_pinType;
        public bool m_discoverAll;
    }
}
