// Stand-in for Jotunn, written for this plug-in: CustomLocation.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A mod's location for the world generator (ZoneManager.AddCustomLocation).</summary>
    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public Location Location { get; }

        internal LocationConfig Config;

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Config = locationConfig ?? new LocationConfig();
            Location = exteriorPrefab.GetComponent<Location>();
            if (Location == null) Location = exteriorPrefab.AddComponent<Location>();
        }
    }
}
