using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Showroom camera positions that stay readable: the camera is aimed along the
    /// preset, backed off, raised and swung to each side when the sight line is blocked, and
    /// falls back to the least blocked position when no clear one was found.</summary>
    public static class FefShotView
    {
        /// <summary>
        /// A Linecast hit on any of these layers adds a single blocker, however many colliders it
        /// crosses.
        /// </summary>
        private static readonly int Ground = LayerMask.GetMask("terrain", "static_solid", "piece");

        /// <summary>Where the eye should go to see <paramref name="target"/> past the mount:
        /// the candidate along the preset with the fewest things blocking the view.</summary>
        public static Vector3 Eye(Vector3 target, Vector3 offset, GameObject subject, bool meBlocks = false)
        {
            float dist = offset.magnitude;
            // An offset under 1 cm has no direction to swing or normalise, so it is used as given.
            if (dist < 0.01f) return target + offset;
            // The subject's own parts (and the local player's, unless asked otherwise)
            // must not count as blockers.
            Transform subjectRoot = subject != null ? subject.transform.root : null;
            // With meBlocks set, me stays null and the local player's renderers count as blockers.
            Transform me = meBlocks || Player.m_localPlayer == null ? null : Player.m_localPlayer.transform.root;
            Renderer[] near = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                .Where(r => r != null && r.enabled && r.gameObject.activeInHierarchy
                            && !(r is ParticleSystemRenderer) && !(r is LineRenderer) && !(r is TrailRenderer)
                            && (subjectRoot == null || !r.transform.IsChildOf(subjectRoot))
                            && (me == null || !r.transform.IsChildOf(me)))
                .Where(r => { Vector3 s = r.bounds.size; return s.x < 40f && s.y < 40f && s.z < 40f; })
                .Where(r => (r.bounds.center - target).sqrMagnitude < (dist * 1.6f + 30f) * (dist * 1.6f + 30f))
                .ToArray();
            // Photo hides renderers from this same set, so it depends on Eye having run just
            // before it.
            s_near = near;
            Vector3 best = target + offset; int bestScore = int.MaxValue;
            // The preset first exactly; raised, swung around and backed off only when the
            // direct sight line is through something.
            foreach (float backOff in new[] { 1f, 1.6f })
                foreach (float up in new[] { 0f, .35f, .7f, 1.2f })
                    foreach (float swing in new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 125f, -125f, 180f })
                    {
                        Vector3 cand = Quaternion.AngleAxis(swing, Vector3.up) * offset;
                        // Raising is a fraction of dist and the result is renormalised, so the eye
                        // tilts up without moving farther away. For example, (0,0,-5) with up .7
                        // becomes (0,3.5,-5), rescaled to length 5.
                        cand.y += up * dist;
                        cand = cand.normalized * dist * backOff;
                        Vector3 eye = target + cand;
                        int s = Blockers(eye, target, near);
                        if (s < bestScore) { bestScore = s; best = eye; }
                        if (s == 0) { LastBlockers = 0; return eye; }
                    }
            LastBlockers = bestScore;
            return best;
        }

        public static int LastBlockers;

        public static int LastHidden;

        /// <summary>Takes the photo from the chosen eye, with whatever still stands between the
        /// camera and the target hidden for the duration and shown again afterwards.</summary>
        public static void Photo(string file, Vector3 target, Vector3 offset, GameObject subject,
            float fov, int size, string dir, bool meBlocks = false)
        {
            Vector3 eye = Eye(target, offset, subject, meBlocks);
            var hidden = new System.Collections.Generic.List<Renderer>();
            // Anything still between the camera and the target after Eye() chose the best angle
            // is hidden rather than photographed.
            Vector3 toTarget = target - eye;
            float dT = toTarget.magnitude;
            if (dT > 0.01f)
            {
                Ray sight = new Ray(eye, toTarget / dT);
                foreach (Renderer r in s_near)
                    if (r != null && !r.forceRenderingOff)
                    {
                        float t;
                        // The 0.5 m margin matches Blockers, so renderers at the target itself
                        // stay visible.
                        if (r.bounds.IntersectRay(sight, out t) && t < dT - 0.5f)
                        {
                            r.forceRenderingOff = true;
                            hidden.Add(r);
                        }
                    }
            }
            LastHidden = hidden.Count;
            try
            {
                FefSelfTest180.Shot(file, eye, target, fov, size, dir);
            }
            finally
            {
                foreach (Renderer r in hidden) if (r != null) r.forceRenderingOff = false;
            }
        }

        private static int Blockers(Vector3 eye, Vector3 target, Renderer[] near)
        {
            // Only what lies *between* camera and target counts: ground or rails *behind* the
            // target are normal framing.
            Vector3 dir = target - eye;
            float dist = dir.magnitude;
            int blockers = Physics.Linecast(eye, target, Ground) ? 1 : 0;
            Ray ray = new Ray(eye, dir / dist);
            float limit = dist - 0.5f;    // ignore hits right at the target
            foreach (Renderer r in near)
                if (r != null && r.bounds.IntersectRay(ray, out float t) && t < limit) blockers++;
            return blockers;
        }

        private static Renderer[] s_near = new Renderer[0];

        private static Runner s_runner;

        /// <summary>Runs the shot at the end of the frame, once the current pose has been
        /// written into the renderers.</summary>
        public static void AfterPose(System.Action shot)
        {
            AfterPose(null, shot);
        }

        /// <summary>Same, but makes this subject's skinned renderers update even when
        /// off-screen until the shot has been taken.</summary>
        public static void AfterPose(GameObject subject, System.Action shot)
        {
            // One runner object is created on first use and reused for every later shot.
            if (s_runner == null) s_runner = new GameObject("fef_shot_after_pose").AddComponent<Runner>();
            SkinnedMeshRenderer[] smrs = subject != null
                ? subject.GetComponentsInChildren<SkinnedMeshRenderer>(false)
                      .Where(r => !r.updateWhenOffscreen).ToArray()
                : new SkinnedMeshRenderer[0];
            foreach (SkinnedMeshRenderer m in smrs) m.updateWhenOffscreen = true;
            s_runner.StartCoroutine(s_runner.AtEndOfFrame(shot, smrs));
        }

        public static int EndOfFrameShots;

        /// <summary>Waits for the end of the frame, takes the shot (logging any failure) and
        /// restores the renderers' off-screen update setting.</summary>
        private class Runner : MonoBehaviour
        {
            public IEnumerator AtEndOfFrame(System.Action shot, SkinnedMeshRenderer[] smrs)
            {
                yield return new WaitForEndOfFrame();
                // EndOfFrameShots counts only shots that finished without throwing.
                try { shot(); EndOfFrameShots++; }
                catch (Exception e) { Jotunn.Logger.LogWarning("shot after pose: " + e.Message); }
                // The exception is caught above, so the renderers are reset even when the shot
                // fails.
                foreach (SkinnedMeshRenderer m in smrs) if (m != null) m.updateWhenOffscreen = false;
            }
        }
    }
}
