/*
 * Runs a scripted self-check that turns the player into the Glidefolk race, measures the two
 * glider membrane meshes while standing, gliding and after landing, and saves photos of each pose.
 * Steps yields a fixed sequence of named actions through the caller's Step function, and Run
 * re-yields them so the caller can drive them as a coroutine. The actions share captured locals:
 * setup and take-off save the player's gear, lighting and carry limit, the gliding check compares
 * its area against the area recorded standing, and the last two steps put the saved state back.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // Checks the glidefolk wing membranes. Both wings must be shown and have a real size.
    // While gliding, the arms sweep out and the membrane spreads into a wing. It folds again
    // when you land.
    public static class FefSelfTest192
    {
        /// <summary>
        /// Every check in the steps goes through this, so the first false condition throws with its
        /// message and skips the rest of that step's action.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }
        /// <summary>
        /// Photos go under the BepInEx root in fef-photos/glide; Steps creates this folder before
        /// any shot is taken.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "glide");

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // Steps does the work; this loop only re-yields each of its values in order.
            foreach (object b in Steps(player, Step, Log))
                yield return b;
        }

        // the two membranes on this body
        private static List<MeshRenderer> Membranes(Player p) =>
            p.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("RaceLook_glider")).ToList();

        // area of one membrane, in m², on the real mesh
        private static float Area(MeshRenderer mr)
        {
            // A missing renderer, filter or shared mesh gives an area of 0, which fails every area
            // check in the steps.
            var mf = mr != null ? mr.GetComponent<MeshFilter>() : null;
            var mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null) return 0f;
            var v = mesh.vertices;
            var t = mesh.triangles;
            var w = mr.transform;
            float area = 0f;
            // Each group of three triangle indices is one triangle; a trailing group of fewer than
            // three indices is skipped by the i + 2 bound.
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                // TransformPoint puts the corners in world space, so the renderer's scale and that
                // of its parents are part of the area.
                var a = w.TransformPoint(v[t[i]]);
                var b = w.TransformPoint(v[t[i + 1]]);
                var c = w.TransformPoint(v[t[i + 2]]);
                // Half the cross product's length is the triangle's area: corners (0,0,0), (1,0,0)
                // and (0,1,0) give a cross of length 1 and add 0.5.
                area += 0.5f * Vector3.Cross(b - a, c - a).magnitude;
            }
            // The sum is halved, so a mesh that lists every face twice reports one sheet; the
            // single triangle above alone would return 0.25.
            return area * 0.5f;
        }

        // an arm bone by name, on whatever armature this body has
        private static Transform Bone(Player p, string n)
        {
            var vis = p.transform.Find("Visual");
            // Looks under Visual/Armature first, falls back to Visual itself, and to the player's
            // own transform when there is no Visual child.
            var root = vis != null ? (vis.Find("Armature") ?? vis) : p.transform;
            return Utils.FindChild(root, n);
        }

        // how high a lengthwise bone is raised: the upper arm is normally straight down, the
        // hands reach for the sides, so the angle from “down the body” is what went up
        private static float ArmRaise(Player p, string side)
        {
            var up = Bone(p, side + "Arm");
            var down = Bone(p, side + "ForeArm");
            // -1 marks a missing bone; it prints in the log and fails the gliding check's
            // 45-degree test.
            if (up == null || down == null) return -1f;
            // The angle is between the upper arm's direction (shoulder bone to forearm bone) and
            // the player's local down: about 0 hanging at the side, about 90 held straight out.
            return Vector3.Angle(down.position - up.position, -p.transform.up);
        }

        private static string Describe(Player p, List<MeshRenderer> mrs)
        {
            string s = string.Join(", ", mrs.Select(r =>
                $"{r.name} {Area(r):0.000} m2, bounds {r.bounds.size:0.00}{(r.enabled && r.gameObject.activeInHierarchy ? "" : " HIDDEN")}"));
            return s + $"; arms raised L {ArmRaise(p, "Left"):0} / R {ArmRaise(p, "Right"):0} deg";
        }

        private static void Photos(Player player, string tag, bool gliding)
        {
            var fwd = player.transform.forward;
            var right = player.transform.right;
            var up3 = Vector3.up;
            var vis = player.transform.Find("Visual");
            // The Visual child's x scale sizes every camera offset below, so a scaled body keeps
            // the same framing; without Visual it is 1.
            float sc = vis != null ? vis.localScale.x : 1f;
            var spine = Bone(player, "Spine1");
            // Cameras aim at the Spine1 bone, or at 1.1 scaled metres above the root when that
            // bone isn't found.
            var body = spine != null ? spine.position : player.transform.position + up3 * 1.1f * sc;
            if (!gliding)
            {
                // front, back, and from the wingtip side: how the wings sit on the folded pose
                FefSelfTest180.Shot($"{tag}_front.jpg", body + (fwd * 2.4f + right * 0.9f + up3 * 0.2f) * sc, body, 40f, 720, Dir);
                FefSelfTest180.Shot($"{tag}_back.jpg", body + (-fwd * 2.4f + right * 0.9f + up3 * 0.35f) * sc, body, 40f, 720, Dir);
                FefSelfTest180.Shot($"{tag}_side.jpg", body + (right * 2.4f - fwd * 0.3f + up3 * 0.15f) * sc, body, 40f, 720, Dir);
            }
            else
            {
                // from below and behind so the spread wing shows against the sky, and from the side
                FefSelfTest180.Shot($"{tag}_below.jpg", body + (-up3 * 2.8f - fwd * 1.1f + right * 0.3f) * sc, body, 50f, 720, Dir);
                FefSelfTest180.Shot($"{tag}_behind.jpg", body + (-fwd * 3f + up3 * 0.6f) * sc, body, 50f, 720, Dir);
                FefSelfTest180.Shot($"{tag}_side.jpg", body + (right * 3f - fwd * 0.4f + up3 * 0.2f) * sc, body, 50f, 720, Dir);
            }
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            var tf = player.transform;
            string before = Race.Get(player);
            var skin0 = player.m_skinColor;
            var hair0 = player.m_hairColor;
            // Gear that setup takes off is remembered here so restore can put the same items back
            // on.
            var kept = new List<ItemDrop.ItemData>();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0x = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            // -1 means the carry limit hasn't been saved yet; take-off and restore both test for
            // it.
            float carry0 = -1f;
            var ff = player.GetComponent<FairyFlight>();
            FefGlidePose pose = null;
            Vector3 start = tf.position;
            float standArea = 0f;

            // fixed midday light and the gear off, so the wings are what the photo is about
            yield return Step("v192 setup", () =>
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                // The list is copied first because unequipping changes the set being read; Utility
                // items stay on.
                foreach (var it in player.GetInventory().GetEquippedItems().ToList())
                    if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility)
                    {
                        kept.Add(it);
                        player.UnequipItem(it, false);
                    }
                E(ff != null, "no FairyFlight on the player");
                E(player.GetComponent<FairyRaceLooks>() != null, "no FairyRaceLooks on the player");
                pose = player.GetComponent<FefGlidePose>();
                E(pose != null, "no FefGlidePose on the player");
                // Flight is switched off here so take-off starts it fresh.
                if (ff.Active) ff.DebugSetActive(false);
                start = tf.position;
            }, 0.6f);

            yield return Step("v192 become Glidefolk", () => Race.Set(player, "Glidefolk"), 1.5f);

            yield return Step("v192 the membrane shows standing", () =>
            {
                var mrs = Membranes(player);
                Log("  standing: " + Describe(player, mrs));
                E(mrs.Count == 2, $"expected 2 membranes (left and right), found {mrs.Count}");
                foreach (var m in mrs)
                {
                    E(m.enabled && m.gameObject.activeInHierarchy, $"{m.name} is hidden while standing");
                    E(m.sharedMaterial != null, $"{m.name} has no material");
                    float a = Area(m);
                    E(a > 0.012f, $"{m.name} has almost no area standing ({a:0.0000} m2)");
                    E(m.bounds.size.magnitude > 0.15f, $"{m.name} bounds are tiny ({m.bounds.size:0.000})");
                }
                // This total is the baseline that the gliding step needs to at least double.
                standArea = mrs.Sum(Area);
                E(pose.Weight < 0.05f, $"the gliding pose is on while standing ({pose.Weight:0.00})");
                Photos(player, "Glidefolk_standing", false);
            }, 0.2f);

            // away from the ground, so it is a proper glide rather than a slide into the grass
            yield return Step("v192 take off high above the ground", () =>
            {
                // 14 m above the spot recorded in setup; the landing step returns to that same
                // spot.
                var up = start + Vector3.up * 14f;
                tf.position = up;
                // The rigidbody is moved too and its velocity cleared, so the jump isn't undone or
                // carried on by leftover motion.
                if (player.m_body != null) { player.m_body.position = up; player.m_body.linearVelocity = Vector3.zero; }
                // The real limit is saved only once, so running this step again can't overwrite
                // the saved value with 100000.
                if (carry0 < 0f) { carry0 = player.m_maxCarryWeight; player.m_maxCarryWeight = 100000f; }
                ff.DebugSetActive(true);
                E(ff.Active, "flight didn't start: " + (ff.WhyBlocked ?? "?"));
            }, 1.6f);

            yield return Step("v192 gliding: arms spread and the membrane open", () =>
            {
                E(ff.Active, "flight stopped by itself");
                E(!player.IsOnGround(), "still on the ground");
                // Bit 1 of the synced value has to be set while flying.
                E((FefWingSync.Value(player) & 1) != 0,
                    $"the flight state isn't in the ZDO, so other players wouldn't see the glide ({FefWingSync.Value(player)})");
                var mrs = Membranes(player);
                Log("  gliding: " + Describe(player, mrs) + $", pose {pose.Weight:0.00}, applied {FefGlidePose.Applied}");
                E(pose.Weight > 0.9f, $"the gliding pose isn't on ({pose.Weight:0.00})");
                float left = ArmRaise(player, "Left"), right = ArmRaise(player, "Right");
                // Both arms must be at least 45 degrees from hanging down; a missing bone gives -1
                // and fails here.
                E(left >= 45f && right >= 45f, $"the arms aren't spread (raised L {left:0} / R {right:0} deg)");
                E(mrs.Count == 2, $"a membrane went missing in flight ({mrs.Count})");
                foreach (var m in mrs)
                {
                    E(m.enabled && m.gameObject.activeInHierarchy, $"{m.name} is hidden while gliding");
                    E(Area(m) > 0.06f, $"{m.name} is not open while gliding ({Area(m):0.000} m2)");
                }
                float glide = mrs.Sum(Area);
                // Mathf.Max keeps the logged ratio finite if the standing area was 0.
                Log($"  membrane area: standing {standArea:0.000} m2, gliding {glide:0.000} m2 (x{glide / Mathf.Max(standArea, 0.0001f):0.0})");
                // Standing areas of 0.03 m² in all would need at least 0.06 m² gliding, on top of
                // each membrane passing its own 0.06 m² check.
                E(glide >= standArea * 2f, $"the membrane barely grew while gliding ({standArea:0.000} -> {glide:0.000} m2)");
                var looks = player.GetComponent<FairyRaceLooks>();
                E(looks.GliderSpread > 0.8f, $"the membrane builder doesn't see the arms spread ({looks.GliderSpread:0.00})");
                Photos(player, "Glidefolk_gliding", true);
            }, 0.2f);

            // put them back down and watch the membrane fold again
            yield return Step("v192 land", () =>
            {
                tf.position = start;
                if (player.m_body != null) { player.m_body.position = start; player.m_body.linearVelocity = Vector3.zero; }
                // The highest air altitude is set to the ground height so the height reached in
                // the glide isn't carried into the landing; the next step sets it again where the
                // player ended up.
                player.m_maxAirAltitude = start.y;
                ff.DebugSetActive(false);
            }, 2f);

            yield return Step("v192 landed: arms down, membrane folded", () =>
            {
                player.m_maxAirAltitude = tf.position.y;
                var mrs = Membranes(player);
                Log("  landed: " + Describe(player, mrs) + $", pose {pose.Weight:0.00}");
                E(!ff.Active, "still flying");
                E(pose.Weight < 0.05f, $"the gliding pose stayed on after landing ({pose.Weight:0.00})");
                foreach (var m in mrs)
                    E(m.enabled && m.gameObject.activeInHierarchy, $"{m.name} vanished after landing");
                Photos(player, "Glidefolk_landed", false);
            }, 0.2f);

            yield return Step("v192 restore", () =>
            {
                // Each undo is guarded, so restore still runs whatever an earlier step left
                // behind.
                if (ff != null && ff.Active) ff.DebugSetActive(false);
                if (carry0 >= 0f) player.m_maxCarryWeight = carry0;
                Race.Set(player, before);
                foreach (var it in kept)
                    if (it != null && player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0x; }
                Log("  photos in " + Dir);
            }, 1.2f);
            yield return Step("v192 colours back", () =>
            {
                // Saved colours are put back only when the restored race isn't a fairy race, and
                // only where they changed.
                if (!Race.IsFairy(player))
                {
                    if (player.m_skinColor != skin0) player.SetSkinColor(skin0);
                    if (player.m_hairColor != hair0) player.SetHairColor(hair0);
                }
                // A null race prints as none on either side.
                E(Race.Get(player) == before, $"the race didn't come back ({Race.Get(player) ?? "none"} instead of {before ?? "none"})");
            }, 0.3f);
        }
    }
}
