/*
 * Extension method on Vector2 lists that returns a new list with every point multiplied by a
 * factor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static class GearVecExt
    {
        public static List<Vector2> Scale(this IList<Vector2> pts, float k)
        {
            var r = new List<Vector2>(pts.Count);
            foreach (var p in pts) r.Add(p * k);
            return r;
        }
    }
}
