using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace
{
    // The game tables: each placed table gets its own keyed FefGameTable, and helpers find where a player
    // sits at it and how high the seat is.
    public static class FefGameTavern
    {
        // Give a table its keyed behaviour and a solid collider, on the piece layer if it has none.
        public static FefGameTable Add(GameObject table, string key, string title)
        {
            // Returns null when there is no table or the games are off, so callers must allow for
            // a null behaviour.
            if (table == null || !FefGames.On) return null;
            // A 2.2 x 1.2 x 2.2 box centred 0.6 up spans heights 0 to 1.2, so its bottom sits on
            // the table's root.
            BoxCollider cut = table.AddComponent<BoxCollider>();
            cut.center = new Vector3(0f, 0.6f, 0f);
            cut.size = new Vector3(2.2f, 1.2f, 2.2f);
            cut.isTrigger = false;
            // Layer 0 is Unity's Default layer; a table already on another layer keeps it.
            if (table.layer == 0) table.layer = LayerMask.NameToLayer("piece");
            FefGameTable behaviour = table.AddComponent<FefGameTable>();
            behaviour.FixedKey = key;
            behaviour.Title = title;
            return behaviour;
        }

        // Where to seat someone: the prefab's Chair attach point, found again on the placed copy by its path
        // and named fef_seat; otherwise a new fef_seat marker a little above the table's root.
        public static Transform SeatOf(GameObject placed, string prefabName)
        {
            if (placed == null) return null;
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                Chair chair = prefab != null ? prefab.GetComponent<Chair>() : null;
                if (chair != null && chair.m_attachPoint != null)
                {
                    // An empty path means the attach point is the prefab root itself, so the
                    // placed root is used as the seat.
                    string rel = PathOf(prefab.transform, chair.m_attachPoint);
                    Transform seat = rel == "" ? placed.transform : placed.transform.Find(rel);
                    // Find gives null when the placed copy lacks that path, and the fallback
                    // marker is made instead.
                    if (seat != null) { seat.name = "fef_seat"; return seat; }
                }
            }
            catch { }
            GameObject made = new GameObject("fef_seat");
            made.transform.SetParent(placed.transform, false);
            made.transform.localPosition = new Vector3(0f, 0.45f, 0f);
            return made.transform;
        }

        static readonly Dictionary<string, float> s_seatY = new Dictionary<string, float>();

        // The seat height of a table's model: the height of its Chair's attach point in the prefab's own
        // space, clamped, or the fallback. Cached once the scene is loaded.
        public static float SeatHeight(string prefabName, float fallback)
        {
            float cached;
            if (s_seatY.TryGetValue(prefabName, out cached)) return cached;
            float y = fallback;
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                // Unlike SeatOf, this also searches children, including inactive ones.
                Chair chair = prefab != null ? prefab.GetComponentInChildren<Chair>(true) : null;
                if (chair != null && chair.m_attachPoint != null)
                    y = Mathf.Clamp(prefab.transform.InverseTransformPoint(chair.m_attachPoint.position).y, 0.2f, 0.9f);
            }
            catch { }
            // The value is cached only once a scene exists, so a fallback returned earlier is not
            // kept. After that, the first caller's fallback is what stays cached when the lookup
            // fails.
            if (ZNetScene.instance != null) s_seatY[prefabName] = y;
            return y;
        }

        static string PathOf(Transform root, Transform t)
        {
            var parts = new List<string>();
            // Builds a path such as "Body/Seat" from just below root down to t. The root's own
            // name is left out.
            while (t != null && t != root) { parts.Insert(0, t.name); t = t.parent; }
            return string.Join("/", parts);
        }

    }
}
