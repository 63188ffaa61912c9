// Stand-in for Jotunn, written for this plug-in: CustomPrefab.
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A mod's prefab for the game's ZNetScene (PrefabManager.AddPrefab).</summary>
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }
    }
}
