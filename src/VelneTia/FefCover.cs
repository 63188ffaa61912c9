using HarmonyLib;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// How much cover the target has against the attack coming at it.
///
/// A target behind a wall, or with a tree between it and the attacker, is hit
/// behind something, and that gives it +2 to its AC (half cover) or +5
/// (three-quarters cover).
///
/// It is judged by how much of the target is covered: a few points of its body are
/// tested from the attacker, and the more of them are hidden, the more cover it has.
///
/// It is worked out for the shot, not for the character: the same troll is in
/// cover from one archer and not from the next one round later.
/// </summary>
public static class FefCover
{
    /// <summary>
    /// Built once on first use; 0 means it has not been filled yet.
    /// </summary>
    static int s_mask;

    /// <summary>0 = none, 2 = half, 5 = three-quarters.</summary>
    public static int Level(Vector3 from, Character target)
    {
        if (target == null) return 0;
        if (s_mask == 0)
            s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        // Side points sit at 80% of the radius, never closer than 0.3 m to the centre, so a thin
        // target still has points apart.
        float r = Mathf.Max(0.3f, target.GetRadius() * 0.8f);
        Vector3 body = target.GetCenterPoint(), head = target.GetTopPoint();
        Vector3 to = (body - from).normalized;
        Vector3 side = Vector3.Cross(Vector3.up, to).normalized;
        // Offset for the low point: 40% of the height from feet to top, at least 0.6 m; a 2 m tall
        // target gives 0.8 m below the centre.
        float wait = Mathf.Max(0.6f, (head.y - target.transform.position.y) * 0.4f);

        // Five points: centre, just under the top, low body, and left and right of the centre
        // across the line of the shot.
        Vector3[] spots = { body, head - Vector3.up * 0.15f, body - Vector3.up * wait,
                            body + side * r, body - side * r };
        int blocked = 0;
        foreach (var s in spots)
        {
            Vector3 d = s - from;
            float len = d.magnitude;
            // A point closer than 1.5 m to the shooter is not tested and so never counts as
            // covered.
            if (len < 1.5f) continue;
            // The ray stops 0.35 m short of the point so the target's own surface near that point
            // is not taken as the blocker.
            if (!Physics.Raycast(from, d / len, out var hit, len - 0.35f, s_mask, QueryTriggerInteraction.Ignore)) continue;
            var c = hit.collider ? hit.collider.GetComponentInParent<Character>() : null;
            if (c == null) blocked++; // a wall, the ground, a tree; another character is not cover
        }
        // nearly all hidden: three-quarters; a little showing: half; nothing: none.
        return blocked >= 4 ? 5 : blocked >= 2 ? 2 : 0;
    }

    /// <summary>The bonus for this shot, and set the text the hit is told about in.</summary>
    public static string LastText = "";
    public static int ForHit(Vector3 from, Character target, HitData hit)
    {
        // Reset on every call so text from an earlier shot never sticks to a shot with no cover.
        LastText = "";
        if (FefCombatPlus.Cover != null && !FefCombatPlus.Cover.Value) return 0;
        // Cover only counts against ranged hits; melee always gets 0.
        if (hit == null || !hit.m_ranged) return 0;
        int level = Level(from, target);
        if (level > 0) LastText = level >= 5 ? "three-quarters cover +5" : "half cover +2";
        return level;
    }
}
