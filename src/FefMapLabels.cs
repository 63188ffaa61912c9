using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Lays place names out on a map: each label goes beside its marker, in the first spot that keeps
    /// clear of every marker, every label already placed and the map's edge; a label with no such
    /// spot is left out. Labels are placed in priority order (lowest first).
    /// </summary>
    public static class FefMapLabels
    {
        /// <summary>The placed rect of each label, or null for one left out.</summary>
        public static Rect?[] Place(List<Rect> markers, List<Vector2> sizes, List<int> priority, Rect map, float gap)
        {
            int n = markers.Count;
            Rect?[] placed = new Rect?[n];
            var taken = new List<Rect>();
            foreach (int i in Enumerable.Range(0, n).OrderBy(i => i < priority.Count ? priority[i] : int.MaxValue).ThenBy(i => i))
            {
                Rect m = markers[i];
                Vector2 s = sizes[i];
                foreach (Rect c in Candidates(m, s, gap))
                {
                    if (c.x < map.x || c.y < map.y || c.xMax > map.xMax || c.yMax > map.yMax)
                    {
                        continue;
                    }
                    // Half the gap is kept round every other marker and label as well, not only this one's own.
                    float h = gap * 0.5f;
                    Rect padded = new Rect(c.x - h, c.y - h, c.width + gap, c.height + gap);
                    if (markers.Any(o => o.Overlaps(padded)) || taken.Any(o => o.Overlaps(padded)))
                    {
                        continue;
                    }
                    placed[i] = c;
                    taken.Add(c);
                    break;
                }
            }
            return placed;
        }

        /// <summary>Right, left, below, above, then the four corners - each one gap off the marker.</summary>
        private static IEnumerable<Rect> Candidates(Rect m, Vector2 s, float gap)
        {
            float midY = m.center.y - s.y * 0.5f;
            float midX = m.center.x - s.x * 0.5f;
            yield return new Rect(m.xMax + gap, midY, s.x, s.y);
            yield return new Rect(m.x - gap - s.x, midY, s.x, s.y);
            yield return new Rect(midX, m.yMax + gap, s.x, s.y);
            yield return new Rect(midX, m.y - gap - s.y, s.x, s.y);
            yield return new Rect(m.xMax + gap, m.yMax + gap, s.x, s.y);
            yield return new Rect(m.x - gap - s.x, m.yMax + gap, s.x, s.y);
            yield return new Rect(m.xMax + gap, m.y - gap - s.y, s.x, s.y);
            yield return new Rect(m.x - gap - s.x, m.y - gap - s.y, s.x, s.y);
        }
    }
}
