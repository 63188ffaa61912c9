/*
 * Puts Glidefolk players into a glide pose while their wings are open. A Player.Awake postfix adds
 * the component to every player. Each LateUpdate checks the race every half second and blends a
 * weight toward 1 while gliding conditions hold, or back toward 0. It finds arm and thigh bones
 * once and rotates each toward fixed directions in the player's frame. The rotation works on top
 * of the pose the animation left for that frame. DefaultExecutionOrder(-300) makes this LateUpdate
 * run before scripts with the default order.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Gleitpose des Glidefolk: bei geoeffneten Fluegeln werden Arme seitlich
    /// ausgestreckt und die Oberschenkel nach unten hinten gelegt.
    ///
    /// Jeden LateUpdate, jedem Spieler: Player.Awake haengt das Skript ein.
    /// </summary>
    [DefaultExecutionOrder(-300)]
    public class PelmezoGlidePose : MonoBehaviour
    {
        private Player _player;
        private FairyFlight _flight;
        private WildShapeVisual _wild;
        private Transform[] _armL, _armR, _legL, _legR;
        private bool _glidefolk, _found;
        private float _nextRaceCheck, _nextFind;
        /// <summary>
        /// Raw blend weight between 0 and 1.
        /// </summary>
        private float _w;

        /// <summary>
        /// Forces the pose for the local player, who must still be Glidefolk.
        /// </summary>
        public static bool TestPose;
        public float Weight => _w;
        // Diagnose: Zahl der Frames, in denen die Pose angewendet wurde
        public static int Applied;

        private void Awake() { _player = GetComponent<Player>(); }

        private void LateUpdate()
        {
            if (_player == null) return;
            if (Time.time >= _nextRaceCheck) { _nextRaceCheck = Time.time + 0.5f; _glidefolk = FairyRaceLooks.RaceOf(_player) == "Glidefolk"; }
            // Non-Glidefolk players continue while the weight is above zero, so the pose fades out
            // after a race change.
            if (!_glidefolk && _w <= 0f) return;
            if (_flight == null) _flight = GetComponent<FairyFlight>();
            if (_wild == null) _wild = GetComponent<WildShapeVisual>();

            // Wild shape, death, attachment, swimming, attacking and bow drawing all cancel the
            // pose.
            bool stand = _glidefolk && (PelmezoWingSync.Open(_player, _flight) || (TestPose && _player == Player.m_localPlayer)) &&
                (_wild == null || !_wild.Active) && !_player.IsDead() && !_player.IsAttached() && !_player.IsSwimming() &&
                !_player.InAttack() && !_player.IsDrawingBow();
            // Gewicht einblenden und etwas schneller wieder ausblenden
            _w = Mathf.MoveTowards(_w, stand ? 1f : 0f, Time.deltaTime * (stand ? 2.5f : 3.5f));
            // At 2.5 per second a full fade-in takes 0.4 s; at 3.5 per second a fade-out takes
            // about 0.29 s.
            if (_w <= 0.001f) return;
            // While bones are missing, Find runs at most every two seconds; once found, the bones
            // are not searched again.
            if (!_found && (Time.time < _nextFind || !Find())) return;

            // SmoothStep eases the ends, for example a weight of 0.25 becomes 0.15625 and 0.5
            // stays 0.5.
            float wgt = Mathf.SmoothStep(0f, 1f, _w);
            Transform rt = transform;
            Vector3 r = rt.right, u = rt.up, f = rt.forward;
            // Side 1 aims toward the right; -1 mirrors the direction for the left limbs.
            Pose(_armR, r, u, f, 1f, wgt);
            Pose(_armL, r, u, f, -1f, wgt);
            Leg(_legR, r, u, f, 1f, wgt);
            Leg(_legL, r, u, f, -1f, wgt);
            Applied++;
        }

        // Schulter und Ellbogen zur Seite ausrichten.
        private static void Pose(Transform[] arm, Vector3 r, Vector3 u, Vector3 f, float side, float e)
        {
            if (arm == null) return;
            // The upper arm points mostly outward, slightly down and back; the forearm a little
            // lower and less back.
            Aim(arm[0], arm[1], ((r * side * 0.94f - u * 0.20f - f * 0.14f).normalized), e);
            Aim(arm[1], arm[2], ((r * side * 0.95f - u * 0.24f - f * 0.10f).normalized), e);
        }

        // Der Oberschenkel liegt schraeg nach unten hinten, mit geringerem Gewicht.
        private static void Leg(Transform[] leg, Vector3 r, Vector3 u, Vector3 f, float side, float e)
        {
            if (leg == null) return;
            // Only the thigh is aimed, at 80 percent of the weight, so the knee keeps its animated
            // bend.
            Aim(leg[0], leg[1], ((r * side * 0.30f - u * 0.92f - f * 0.22f).normalized), e * 0.8f);
        }

        // Dreht den Knochen so, dass die Richtung zum Kind anteilig auf das Ziel zeigt.
        private static void Aim(Transform bone, Transform child, Vector3 want, float e)
        {
            if (bone == null || child == null) return;
            Vector3 v = child.position - bone.position;
            if (v.sqrMagnitude < 1e-8f) return;
            // Slerp from identity scales the correcting rotation: e=1 aligns the bone-to-child
            // direction with want, e=0 changes nothing. Pre-multiplying applies it in world space.
            bone.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(v.normalized, want), e) * bone.rotation;
        }

        /// <summary>
        /// Searches under Visual/Armature, then Visual, then the player root. It succeeds only when
        /// all six arm bones exist. A leg with either bone missing is set to null and skipped, and
        /// a failed search schedules the next try two seconds later.
        /// </summary>
        private bool Find()
        {
            Transform viz = transform.Find("Visual");
            Transform root = viz != null ? (viz.Find("Armature") ?? viz) : transform;
            Transform B(string n) => Utils.FindChild(root, n);
            _armR = new[] { B("RightArm"), B("RightForeArm"), B("RightHand") };
            _armL = new[] { B("LeftArm"), B("LeftForeArm"), B("LeftHand") };
            _legR = new[] { B("RightUpLeg"), B("RightLeg") };
            _legL = new[] { B("LeftUpLeg"), B("LeftLeg") };
            _found = _armR[0] != null && _armR[1] != null && _armR[2] != null && _armL[0] != null && _armL[1] != null && _armL[2] != null;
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
            // Adds the component only when the player does not have one yet.
            if (__instance.GetComponent<PelmezoGlidePose>() == null) __instance.gameObject.AddComponent<PelmezoGlidePose>();
        }
    }
}
