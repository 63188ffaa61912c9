// Stand-in for Jotunn, written for this plug-in: ZoneManager.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Mods' locations: when the game's ZoneSystem wakes, OnVanillaLocationsAvailable is raised
    /// (once) and every added location joins the zone system's location list.
    /// </summary>
    public class ZoneManager
    {
        private static ZoneManager s_instance;
        public static ZoneManager Instance => s_instance ?? (s_instance = new ZoneManager());

        public static event Action OnVanillaLocationsAvailable;

        internal readonly List<CustomLocation> Locations = new List<CustomLocation>();
        private GameObject m_container;
        private bool m_vanillaRaised;

        /// <summary>A new, empty location root under an inactive container, so what is built in it does not wake.</summary>
        public GameObject CreateLocationContainer(string name)
        {
            if (m_container == null)
            {
                m_container = new GameObject("JotunnLocations");
                m_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(m_container);
            }
            var root = new GameObject(name);
            root.transform.SetParent(m_container.transform, false);
            return root;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation?.Prefab == null || Locations.Any(l => l.Prefab.name == customLocation.Prefab.name)) return false;
            Locations.Add(customLocation);
            if (ZoneSystem.instance != null && m_vanillaRaised) Register(ZoneSystem.instance, customLocation);
            return true;
        }

        internal void OnZoneSystemAwake(ZoneSystem zoneSystem)
        {
            if (!m_vanillaRaised)
            {
                m_vanillaRaised = true;
                OnVanillaLocationsAvailable.SafeInvoke();
            }
            foreach (CustomLocation location in Locations.ToList()) Register(zoneSystem, location);
        }

        private static void Register(ZoneSystem zoneSystem, CustomLocation location)
        {
            if (zoneSystem.m_locations.Any(l => l.m_prefabName == location.Prefab.name)) return;
            LocationConfig config = location.Config;
            // Only these fields are copied into the zone location. Jotunn's location config
            // carries more placement settings, such as grouping, uniqueness and terrain limits,
            // which this stub leaves at their defaults.
            zoneSystem.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_enable = true,
                m_prefabName = location.Prefab.name,
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(location.Prefab),
                m_biome = config.Biome,
                m_quantity = config.Quantity,
                m_exteriorRadius = config.ExteriorRadius,
                m_minAltitude = config.MinAltitude,
                m_maxAltitude = config.MaxAltitude,
                m_minDistanceFromSimilar = config.MinDistanceFromSimilar,
            });
        }
    }
}
