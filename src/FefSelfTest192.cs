/*
 * Runs a coroutine self-test that turns the player into Glidefolk and checks the two wing-membrane
 * renderers and the glide pose while standing, gliding and landed, taking photos at each stage
 * before restoring the player. Run forwards what Steps yields: one Step per stage, each given an
 * action and a wait in seconds. The actions share locals through their closures (pose, start,
 * standArea, carry0, the kept equipment, and the saved time of day and colours). Order matters:
 * setup fills pose and start, the standing check records standArea for the gliding comparison, and
 * restore undoes setup and take-off. Every check goes through E, which throws with its message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace;

// v192 self-tests: the Glidefolk's wing membranes. This checks that the membranes stand
// visible, that they OPEN while gliding (the wing spread over the arms), that the gliding pose
// is off while standing and on in the air, and that the membranes are still there once the
// player lands. Photos in BepInExRootPath/fef-photos/glide: front, back, side standing;
// below, behind, side gliding; front, back, side landed.
public static class FefSelfTest192
{
    /// <summary>
    /// Throws when the check fails, so the first failing check ends the current step's action.
    /// </summary>
    private static void E(bool ok, string what)
    {
        if (!ok) throw new Exception(what);
    }

    /// <summary>
    /// Built afresh on each access, under the BepInEx root as fef-photos/glide.
    /// </summary>
    private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "glide");

    /// <summary>
    /// Forwards each object from Steps so callers get an IEnumerator.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        foreach (var step in Steps(player, Step, Log))
            yield return step;
    }

    /// <summary>
    /// True only when the FefRaceModelBody component exists and reports Shown; the membrane checks
    /// below are then skipped.
    /// </summary>
    private static bool TripoBody(Player p)
    {
        var fefBody = p.GetComponent<FefRaceModelBody>();
        return fefBody != null && fefBody.Shown;
    }

    /// <summary>
    /// The true argument includes inactive children, so a hidden membrane still counts toward the
    /// expected two; renderers are matched by name prefix only.
    /// </summary>
    private static List<MeshRenderer> Membranes(Player p) =>
        p.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.name.StartsWith("RaceLook_glider"))
            .ToList();

    // Area of a wing mesh at its current weights, in metres squared (half the sum of the
    // triangles' cross products over the two faces).
    private static float Area(MeshRenderer mr)
    {
        // A null renderer, missing filter or missing mesh gives an area of 0, which fails every
        // area threshold.
        var filter = mr != null ? mr.GetComponent<MeshFilter>() : null;
        var mesh = filter != null ? filter.sharedMesh : null;
        if (mesh == null) return 0f;
        var verts = mesh.vertices;
        var tris = mesh.triangles;
        var t = mr.transform;
        float area = 0f;
        // Steps three indices at a time; the i + 2 bound ignores a trailing incomplete triangle.
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            // Vertices go to world space, so the renderer's scale and the current pose change the
            // area.
            var p0 = t.TransformPoint(verts[tris[i]]);
            var p1 = t.TransformPoint(verts[tris[i + 1]]);
            var p2 = t.TransformPoint(verts[tris[i + 2]]);
            // Half the cross-product length is the triangle's area: legs of 1 m along x and 1 m
            // along y give a cross length of 1, so 0.5 m2.
            area += Vector3.Cross(p1 - p0, p2 - p0).magnitude * 0.5f;
        }
        // The final halving turns a sheet stored with both front and back triangles into its
        // one-side area: a 0.5 m2 triangle present on both faces sums to 1.0 and returns 0.5.
        return area * 0.5f;
    }

    /// <summary>
    /// Searches depth-first under Visual/Armature, then under Visual if there is no Armature, then
    /// under the player transform if there is no Visual.
    /// </summary>
    private static Transform Bone(Player p, string n)
    {
        var visual = p.transform.Find("Visual");
        var root = visual != null ? (visual.Find("Armature") ?? visual) : p.transform;
        return Utils.FindChild(root, n, Utils.IterativeSearchType.DepthFirst);
    }

    // how far the arm points away from straight down, in degrees
    private static float ArmRaise(Player p, string side)
    {
        // Upper arm and forearm bones are named by side, e.g. LeftArm and LeftForeArm.
        var up = Bone(p, side + "Arm");
        var fore = Bone(p, side + "ForeArm");
        // -1 marks missing bones; it also fails the 45-degree gliding check.
        if (up == null || fore == null) return -1f;
        // The upper arm's direction is compared with the player's down: 0 means hanging, 90 means
        // held level.
        return Vector3.Angle(fore.position - up.position, -p.transform.up);
    }

    private static string Describe(Player p, List<MeshRenderer> mrs)
    {
        // One entry per membrane with its area and bounds size, plus HIDDEN when the renderer is
        // disabled or its object is inactive.
        return string.Join(", ", mrs.Select(r =>
                $"{r.name} {Area(r):0.000} m2, bounds {r.bounds.size:0.00}" +
                ((r.enabled && r.gameObject.activeInHierarchy) ? "" : " HIDDEN"))
            .ToArray())
            + $"; arms raised L {ArmRaise(p, "Left"):0} / R {ArmRaise(p, "Right"):0} deg";
    }

    private static void Photos(Player player, string tag, bool gliding)
    {
        var tf = player.transform;
        var fwd = tf.forward;
        var side = tf.right;
        var up = Vector3.up;
        // the visual may be scaled, so distances go through the scale
        var visual = tf.Find("Visual");
        // Only the x component of the Visual scale is used, and it scales all three offset axes.
        float s = visual != null ? visual.localScale.x : 1f;
        var spine = Bone(player, "Spine1");
        // Without a Spine1 bone, the aim point falls back to 1.1 m above the player's origin times
        // the scale.
        var at = spine != null ? spine.position : tf.position + up * 1.1f * s;
        if (!gliding)
        {
            // Standing shots use a 40-degree view from 2.4 m in front, behind and to the side;
            // each offset is scaled by s and then added to the aim point.
            FefSelfTest180.Shot(tag + "_front.jpg", at + (fwd * 2.4f + side * 0.9f + up * 0.2f) * s, at,
                40f, 720, Dir);
            FefSelfTest180.Shot(tag + "_back.jpg", at + (-fwd * 2.4f + side * 0.9f + up * 0.35f) * s, at,
                40f, 720, Dir);
            FefSelfTest180.Shot(tag + "_side.jpg", at + (side * 2.4f - fwd * 0.3f + up * 0.15f) * s, at,
                40f, 720, Dir);
        }
        else
        {
            // Gliding shots use a wider 50-degree view from 2.8 to 3 m: below and a little behind,
            // straight behind, and to the side.
            FefSelfTest180.Shot(tag + "_below.jpg", at + (-up * 2.8f - fwd * 1.1f + side * 0.3f) * s, at,
                50f, 720, Dir);
            FefSelfTest180.Shot(tag + "_behind.jpg", at + (-fwd * 3.0f + up * 0.6f) * s, at,
                50f, 720, Dir);
            FefSelfTest180.Shot(tag + "_side.jpg", at + (side * 3.0f - fwd * 0.4f + up * 0.2f) * s, at,
                50f, 720, Dir);
        }
    }

    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // -1 marks that the carry weight hasn't been saved yet; take-off saves it once, and
        // restore writes it back only if it was saved.
        float carry0 = -1f;
        Directory.CreateDirectory(Dir);
        var tf = player.transform;
        string before = Race.Get(player);
        var skin0 = player.m_skinColor;
        var hair0 = player.m_hairColor;
        var kept = new List<ItemDrop.ItemData>();
        // The time-of-day debug state is saved here and written back in restore; without an
        // EnvMan, the defaults are false and 0.5.
        bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
        float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
        var ff = player.GetComponent<FairyFlight>();
        FefGlidePose pose = null;
        var start = tf.position;
        // Written by the standing step and read by the gliding step for the growth check.
        float standArea = 0f;

        yield return Step("v192 setup", () =>
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            // Walks a ToList copy while unequipping; Utility items stay equipped, and every other
            // item is kept for re-equipping in restore.
            foreach (var it in player.GetInventory().GetEquippedItems().ToList())
            {
                if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) continue;
                kept.Add(it);
                player.UnequipItem(it, false);
            }
            E(ff != null, "no FairyFlight on the player");
            E(player.GetComponent<FairyRaceLooks>() != null, "no FairyRaceLooks on the player");
            pose = player.GetComponent<FefGlidePose>();
            E(pose != null, "no FefGlidePose on the player");
            // Flight is switched off so the test starts from standing, and start is taken after
            // that.
            if (ff.Active) ff.DebugSetActive(false);
            start = tf.position;
        }, 0.6f);

        // The 1.5 s wait gives the race change time to build the membranes before they are
        // checked.
        yield return Step("v192 become Glidefolk", () => Race.Set(player, "Glidefolk"), 1.5f);
        yield return Step("v192 the membrane shows standing", () =>
        {
            var mrs = Membranes(player);
            Log("  standing: " + Describe(player, mrs));
            // Exactly two membranes are required even when the Tripo body is shown.
            E(mrs.Count == 2, "expected 2 membranes (left and right), found " + mrs.Count);
            bool tripo = TripoBody(player);
            if (tripo)
                Log("  Tripo body shown: the code-built membrane is hidden on purpose (no membrane on the roll); visibility and area not checked");
            // With the Tripo body, the loop runs over an empty list, so visibility, material, area
            // and bounds go unchecked.
            foreach (var mr in tripo ? new List<MeshRenderer>() : mrs)
            {
                E(mr.enabled && mr.gameObject.activeInHierarchy, mr.name + " is hidden while standing");
                E(mr.sharedMaterial != null, mr.name + " has no material");
                float a = Area(mr);
                // Standing minimums: more than 0.012 m2 of area and a bounds diagonal over 0.15.
                E(a > 0.012f, mr.name + " has almost no area standing (" + a.ToString("0.0000") + " m2)");
                E(mr.bounds.size.magnitude > 0.15f, mr.name + " bounds are tiny (" + mr.bounds.size.ToString("0.000") + ")");
            }
            standArea = tripo ? 0f : mrs.Sum(Area);
            // A pose weight under 0.05 counts as off.
            E(pose.Weight < 0.05f, "the gliding pose is on while standing (" + pose.Weight.ToString("0.00") + ")");
            Photos(player, "Glidefolk_standing", false);
        }, 0.2f);
        yield return Step("v192 take off high above the ground", () =>
        {
            // Lifts the player 14 m above start, setting both the transform and the rigidbody and
            // zeroing velocity so the body doesn't carry earlier motion.
            var at = start + Vector3.up * 14f;
            tf.position = at;
            if (player.m_body != null)
            {
                player.m_body.position = at;
                player.m_body.linearVelocity = Vector3.zero;
            }
            // The original carry weight is saved before it is raised and restored in the restore
            // step.
            if (carry0 < 0f)
            {
                carry0 = player.m_maxCarryWeight;
                player.m_maxCarryWeight = 100000f;
            }
            ff.DebugSetActive(true);
            // WhyBlocked explains the failure, or "?" when it is null.
            E(ff.Active, "flight didn't start: " + (ff.WhyBlocked ?? "?"));
        }, 1.6f);
        yield return Step("v192 gliding: arms spread and the membrane open", () =>
        {
            E(ff.Active, "flight stopped by itself");
            E(!player.IsOnGround(), "still on the ground");
            // Bit 1 of the synced wing value must be set while flying.
            E((FefWingSync.Value(player) & 1) != 0,
              "the flight state isn't in the ZDO, so other players wouldn't see the glide (" + FefWingSync.Value(player) + ")");
            var mrs = Membranes(player);
            Log("  gliding: " + Describe(player, mrs) + ", pose " + pose.Weight.ToString("0.00")
                + ", applied " + FefGlidePose.Applied);
            E(pose.Weight > 0.9f, "the gliding pose isn't on (" + pose.Weight.ToString("0.00") + ")");
            float lArm = ArmRaise(player, "Left"), rArm = ArmRaise(player, "Right");
            // Both arms must be raised at least 45 degrees; a -1 from missing bones fails here.
            E(lArm >= 45f && rArm >= 45f,
              "the arms aren't spread (raised L " + lArm.ToString("0") + " / R " + rArm.ToString("0") + " deg)");
            E(mrs.Count == 2, "a membrane went missing in flight (" + mrs.Count + ")");
            bool tripo = TripoBody(player);
            foreach (var mr in tripo ? new List<MeshRenderer>() : mrs)
            {
                E(mr.enabled && mr.gameObject.activeInHierarchy, mr.name + " is hidden while gliding");
                // Each open membrane must exceed 0.06 m2, five times the standing minimum.
                E(Area(mr) > 0.06f, mr.name + " is not open while gliding (" + Area(mr).ToString("0.000") + " m2)");
            }
            float gliding = tripo ? 0f : mrs.Sum(Area);
            Log("  membrane area: standing " + standArea.ToString("0.000") + " m2, gliding " + gliding.ToString("0.000")
                + " m2 (x" + (gliding / Mathf.Max(standArea, 1e-4f)).ToString("0.0") + ")");
            // The total must at least double: a standing total of 0.05 m2 needs at least 0.10 m2
            // gliding.
            E(tripo || gliding >= standArea * 2f,
              "the membrane barely grew while gliding (" + standArea.ToString("0.000") + " -> " + gliding.ToString("0.000") + " m2)");
            // the BUILD of the membrane, not only the visual consequence: on/off and between.
            var looks = player.GetComponent<FairyRaceLooks>();
            // The builder's own spread value must exceed 0.8, not just the resulting mesh size.
            E(looks.GliderSpread > 0.8f || tripo,
              "the membrane builder doesn't see the arms spread (" + looks.GliderSpread.ToString("0.00") + ")");
            Photos(player, "Glidefolk_gliding", true);
        }, 0.2f);
        yield return Step("v192 land", () =>
        {
            // Returns the player to the start position with zero velocity before flight is
            // switched off.
            tf.position = start;
            if (player.m_body != null)
            {
                player.m_body.position = start;
                player.m_body.linearVelocity = Vector3.zero;
            }
            player.m_maxAirAltitude = start.y;
            ff.DebugSetActive(false);
        }, 2.0f);
        yield return Step("v192 landed: arms down, membrane folded", () =>
        {
            // After the 2 s wait, the max air altitude is set again to the actual current height.
            player.m_maxAirAltitude = tf.position.y;
            var mrs = Membranes(player);
            Log("  landed: " + Describe(player, mrs) + ", pose " + pose.Weight.ToString("0.00"));
            E(!ff.Active, "still flying");
            E(pose.Weight < 0.05f, "the gliding pose stayed on after landing (" + pose.Weight.ToString("0.00") + ")");
            // Membranes only need to stay visible after landing; their folded area isn't checked.
            foreach (var mr in TripoBody(player) ? new List<MeshRenderer>() : mrs)
                E(mr.enabled && mr.gameObject.activeInHierarchy, mr.name + " vanished after landing");
            Photos(player, "Glidefolk_landed", false);
        }, 0.2f);
        yield return Step("v192 restore", () =>
        {
            // Each undo is guarded: flight only if active, carry weight only if saved.
            if (ff != null && ff.Active) ff.DebugSetActive(false);
            if (carry0 >= 0f) player.m_maxCarryWeight = carry0;
            Race.Set(player, before);
            // Re-equips only the kept items that are still in the inventory.
            foreach (var it in kept)
                if (it != null && player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = dbg0;
                EnvMan.instance.m_debugTime = t0;
            }
            Log("  photos in " + Dir);
        }, 1.2f);
        yield return Step("v192 colours back", () =>
        {
            // Colours are put back only when the restored race isn't a fairy one, and only where
            // they differ.
            if (!Race.IsFairy(player))
            {
                if (player.m_skinColor != skin0) player.SetSkinColor(skin0);
                if (player.m_hairColor != hair0) player.SetHairColor(hair0);
            }
            // Null races show as "none" in the message.
            E(Race.Get(player) == before, "the race didn't come back (" + (Race.Get(player) ?? "none") + " instead of " + (before ?? "none") + ")");
        }, 0.3f);
    }
}
