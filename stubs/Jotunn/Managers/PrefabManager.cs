// Stand-in for Jotunn, written for this plug-in: PrefabManager.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>
    /// Mods' prefabs: clones and empty prefabs are made under an inactive container (so they do not
    /// wake), and every added prefab lands in the game's ZNetScene once it has woken.
    /// OnVanillaPrefabsAvailable is raised once, when the game's ZNetScene and ObjectDB first are
    /// both awake; OnPrefabsRegistered each time the mods' prefabs have landed in a ZNetScene.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject m_container;
        private ZNetScene m_registeredScene;

        /// <summary>The inactive parent of the mods' prefabs.</summary>
        internal Transform Container
        {
            get
            {
                if (m_container == null)
                {
                    m_container = new GameObject("JotunnPrefabs");
                    m_container.SetActive(false);
                    Object.DontDestroyOnLoad(m_container);
                }
                return m_container.transform;
            }
        }

        public bool AddPrefab(GameObject prefab)
        {
            return AddPrefab(new CustomPrefab(prefab, false));
        }

        public bool AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab?.Prefab == null)
            {
                Logger.LogError("Can't add a prefab that is null");
                return false;
            }
            string name = customPrefab.Prefab.name;
            if (Prefabs.ContainsKey(name))
            {
                Logger.LogWarning("Prefab " + name + " was already added");
                return false;
            }
            Prefabs.Add(name, customPrefab);
            if (m_registeredScene != null && m_registeredScene == ZNetScene.instance) Register(m_registeredScene, customPrefab.Prefab);
            return true;
        }

        /// <summary>A mod's prefab, else the game's prefab of that name, else any loaded GameObject of that name.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out CustomPrefab custom)) return custom.Prefab;
            return Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>A copy of the game's prefab baseName, named name; null when there is no such prefab.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            if (basePrefab == null)
            {
                Logger.LogError("Failed to clone " + baseName + " as " + name + ": there is no prefab " + baseName);
                return null;
            }
            return CreateClonedPrefab(name, basePrefab);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (baseObject == null) return null;
            GameObject clone = Object.Instantiate(baseObject, Container);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>().m_persistent = true;
            return prefab;
        }

        /// <summary>Puts every added prefab into the scene's prefab list and name table.</summary>
        internal void RegisterAll(ZNetScene scene)
        {
            m_registeredScene = scene;
            foreach (CustomPrefab custom in Prefabs.Values.ToList()) Register(scene, custom.Prefab);
            OnPrefabsRegistered.SafeInvoke();
        }

        internal static void Register(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null) return;
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.ContainsKey(hash)) return;
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs.Add(hash, prefab);
        }

        internal static void InvokeOnVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable.SafeInvoke();
        }

        /// <summary>Loaded objects by name: the game's prefab tables first, then the engine's loaded objects.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                return GetPrefab(typeof(T), name) as T;
            }

            public static Object GetPrefab(Type type, string name)
            {
                if (string.IsNullOrEmpty(name)) return null;
                if (type == typeof(GameObject))
                {
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                    if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
                    if (prefab != null) return prefab;
                }
                return Resources.FindObjectsOfTypeAll(type).FirstOrDefault(o => o != null && o.name == name);
            }
        }
    }
}
