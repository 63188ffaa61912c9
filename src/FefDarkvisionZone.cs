using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Places that count as underground for darkvision though the game doesn't call them
    /// interiors (a built undercroft, say): boxes marked by whatever builds them.
    /// </summary>
    public static class FefDarkvisionZone
    {
        static readonly List<Bounds> s_zones = new List<Bounds>();

        /// <summary>Marks a box as underground (again marking the same box changes nothing).</summary>
        public static void Mark(Bounds b)
        {
            if (!s_zones.Contains(b)) s_zones.Add(b);
        }

        public static bool Inside(Vector3 pos)
        {
            for (int i = 0; i < s_zones.Count; i++)
                if (s_zones[i].Contains(pos)) return true;
            return false;
        }
    }
}
