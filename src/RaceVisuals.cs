using UnityEngine;

namespace FairyRace
{
    /// <summary>The player's visual size: the Visual root scaled by a factor on top of the player's height.</summary>
    public static class RaceVisuals
    {
        /// <summary>
        /// Scales the Visual root to scale times the player's height and notes the height applied,
        /// so a later ReapplyHeight divides it out again. The owner stores the result for the
        /// other clients.
        /// </summary>
        public static void ApplyScale(Player p, float scale)
        {
            Transform visual = p != null ? p.transform.Find("Visual") : null;
            if (visual == null) return;
            float h = FefRaceShape.HeightFor(p);
            visual.localScale = Vector3.one * (scale * h);
            FefRaceShape.NoteApplied(p, h);
            ZNetView nview = p.m_nview;
            if (nview != null && nview.IsValid() && nview.IsOwner())
                nview.GetZDO().Set(FefRaceShape.ZVisualScale, visual.localScale.x);
        }
    }
}
