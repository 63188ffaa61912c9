using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // A glidefolk's arms spread out to the sides while their wings are open, and the legs trail a little.
    [DefaultExecutionOrder(-300)]
    public class FefGlidePose : MonoBehaviour
    {
        private Player _player;
        private FairyFlight _flight;
        private WildShapeVisual _wild;

        // index 0 shoulder, 1 elbow, 2 hand (wrist)
        private Transform[] _armL, _armR;
        // 0 hip, 1 knee
        private Transform[] _legL, _legR;
        private bool _glidefolk;
        private bool _found;
        private float _nextRaceCheck;
        private float _nextFind;
        private float _w;                     // 0..1, eased both ways

        public float Weight => _w;

        public static bool TestPose;   // pose the local player's arms without gliding
        public static int Applied;     // frames where the pose ran at all

        void Awake() => _player = GetComponent<Player>();

        // Runs after the animator has written the bones for this frame.
        void LateUpdate()
        {
            if (_player == null) return;
            if (Time.time >= _nextRaceCheck)
            {
                _nextRaceCheck = Time.time + 0.5f;
                _glidefolk = FairyRaceLooks.RaceOf(_player) == "Glidefolk";
            }
            // A non-glidefolk still runs while _w is above zero so the pose eases out instead of
            // snapping.
            if (!_glidefolk && _w <= 0f) return;
            if (_flight == null) _flight = GetComponent<FairyFlight>();
            if (_wild == null) _wild = GetComponent<WildShapeVisual>();

            // No pose while in a wild shape, dead, attached, swimming, attacking or drawing a bow.
            bool on = _glidefolk
                && (FefWingSync.Open(_player, _flight)
                    || (TestPose && _player == Player.m_localPlayer))
                && !(_wild != null && _wild.Active) && !_player.IsDead() && !_player.IsAttached()
                && !_player.IsSwimming() && !_player.InAttack()
                && !_player.IsDrawingBow();
            // Eases in over 0.4 s and out over about 0.29 s.
            _w = Mathf.MoveTowards(_w, on ? 1f : 0f, Time.deltaTime * (on ? 2.5f : 3.5f));
            // Below this weight, bone lookup and posing are skipped entirely.
            if (_w <= 0.001f) return;
            if (!_found)
            {
                // After a failed lookup, Find is retried only every 2 seconds.
                if (Time.time < _nextFind) return;
                if (!Find())
                    return;
            }

            // SmoothStep gives the blend a soft start and end on top of the linear weight.
            float e = Mathf.SmoothStep(0f, 1f, _w);
            Transform tr = base.transform;
            Vector3 r = tr.right, u = tr.up, f = tr.forward;
            Pose(_armR, r, u, f, +1f, e);
            Pose(_armL, r, u, f, -1f, e);
            Leg(_legR, r, u, f, +1f, e);
            Leg(_legL, r, u, f, -1f, e);
            Applied++;
        }

        // Out to the side, slightly down and back.
        private static void Pose(Transform[] arm, Vector3 r, Vector3 u, Vector3 f, float side, float e)
        {
            if (arm == null) return;
            // The side sign mirrors the direction for the left arm, -1, and the right arm, +1.
            Aim(arm[0], arm[1], (r * side * 0.94f - u * 0.2f - f * 0.14f).normalized, e);
            Aim(arm[1], arm[2], (r * side * 0.95f - u * 0.24f - f * 0.1f).normalized, e);
        }

        private static void Leg(Transform[] leg, Vector3 r, Vector3 u, Vector3 f, float side, float e)
        {
            if (leg == null) return;
            // Legs blend at 80% of the arm weight, so they only trail a little.
            Aim(leg[0], leg[1], (r * side * 0.3f - u * 0.92f - f * 0.22f).normalized, e * 0.8f);
        }

        // One bone: rotate it so the child end points at `want`, slerped by the weight e.
        private static void Aim(Transform bone, Transform child, Vector3 want, float e)
        {
            if (bone == null || child == null) return;
            Vector3 now = child.position - bone.position;
            // Coincident bones give no direction to aim from.
            if (now.sqrMagnitude < 1e-8f) return;
            Quaternion delta = Quaternion.FromToRotation(now.normalized, want);
            // The rotation is pre-multiplied so it applies in world space on top of the animator's
            // pose for this frame; the parent is posed before its child so the forearm aims from
            // the moved elbow.
            bone.rotation = Quaternion.Slerp(Quaternion.identity, delta, e) * bone.rotation;
        }

        private bool Find()
        {
            Transform vis = transform.Find("Visual");
            var root = vis != null ? (vis.Find("Armature") ?? vis) : transform;
            Transform B(string n) => Utils.FindChild(root, n, Utils.IterativeSearchType.DepthFirst);
            _armR = new[] { B("RightArm"), B("RightForeArm"), B("RightHand") };
            _armL = new[] { B("LeftArm"), B("LeftForeArm"), B("LeftHand") };
            _legR = new[] { B("RightUpLeg"), B("RightLeg") };
            _legL = new[] { B("LeftUpLeg"), B("LeftLeg") };

            // The arms need the whole chain; the legs are optional.
            _found = _armR[0] != null && _armR[1] != null && _armR[2] != null
                && _armL[0] != null && _armL[1] != null && _armL[2] != null;
            // A leg with a missing bone is dropped so Leg skips it, while the arms still pose.
            if (_legR[0] == null || _legR[1] == null) _legR = null;
            if (_legL[0] == null || _legL[1] == null) _legL = null;
            if (!_found) _nextFind = Time.time + 2f;
            return _found;
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_GlidePose_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Guards against adding a second pose component if Awake runs again.
            if (__instance.GetComponent<FefGlidePose>() == null)
                __instance.gameObject.AddComponent<FefGlidePose>();
        }
    }
}
