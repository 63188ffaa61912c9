/*
 * Runs an existing hippogriff scenario while a separate MonoBehaviour saves in-game frames as
 * numbered JPEGs, then writes a clip.json summary. Run checks the filter, empties the output
 * folder, and starts Grabber.Loop as a coroutine on the grabber's own GameObject. It then yields
 * to the scenario and sets Stop once the scenario returns. Run and Grabber share only Dir, Frames,
 * Seconds and Stop. Loop follows the hippogriff nearest the local player and grabs only while it
 * is airborne or ridden. Each Grab renders one frame through a temporary chase camera copied from
 * the main camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace FairyRace;

/// <summary>v299 — records a scenario the way a person would watch it: in-game frames, 12 fps, 1280x720, saved
/// to BepInEx/fef-clips/&lt;scenario&gt;/. The scenario is run exactly as its own scope runs it; the camera
/// rides along.</summary>
public static class FefSelfTest299
{
    private const int Fps = 12;
    private const int MaxSeconds = 8;
    private const int W = 1280, H = 720;

    [FefScope("clip", "v299",
        Doc = "in-game clip capture (12 fps, 1280x720) of an existing hippogriff scenario into BepInEx/fef-clips/<filter>; filter: hippoflight | hipporide")]
    public static IEnumerator Run (Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        // A null or empty filter means hippoflight. Any other name except the two listed is logged
        // and ends Run without running a Step.
        var what = string.IsNullOrEmpty(filter) ? "hippoflight" : filter;
        if (what != "hippoflight" && what != "hipporide")
        {
            Log("  clip: unknown filter '" + what + "' (hippoflight | hipporide)");
            yield break;
        }
        var dir = Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-clips"), what);
        // Only files are removed, so old frame_NNNN.jpg files cannot mix with the new numbering.
        if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir)) File.Delete(f);
        Directory.CreateDirectory(dir);
        var host = new GameObject("fef_clip_grabber");
        var g = host.AddComponent<Grabber>();
        g.Dir = dir;
        // The coroutine runs on the grabber's host, so it keeps ticking while Run yields to the
        // scenario, and it dies with the host.
        g.StartCoroutine(g.Loop());
        if (what == "hipporide")
            yield return FefSelfTest254.Run(player, Step, Log);
        else
            yield return FefScopes.Run("hippoflight", player, Step, Log);
        // Loop tests Stop only at the top of its while, so one more grab can still follow this
        // line.
        g.Stop = true;
        yield return Step("v299 clip " + what + ": frames grabbed", () =>
        {
            // Seconds spans first to last grab, e.g. 61 frames over 5.0 s gives 12.2 fps. With one
            // frame, Seconds is 0, so the nominal 12 is reported instead.
            var fps = g.Seconds > 0.5f ? g.Frames / g.Seconds : Fps;
            File.WriteAllText(Path.Combine(dir, "clip.json"),
                "{\"scope\":\"" + what + "\",\"frames\":" + g.Frames + ",\"seconds\":"
                + g.Seconds.ToString("0.00", CultureInfo.InvariantCulture) + ",\"fps\":"
                + fps.ToString("0.00", CultureInfo.InvariantCulture) + "}");
            Log("  CLIP " + what + ": " + g.Frames + " frames over " + g.Seconds.ToString("0.0")
                + " s (" + fps.ToString("0.0") + " fps) in " + dir);
            // The host is destroyed before the frame check, so the grabber is gone even when the
            // step throws.
            UnityEngine.Object.Destroy(host);
            // 24 frames is two seconds at 12 fps.
            if (g.Frames < 24)
                throw new Exception("only " + g.Frames + " frames (no hippogriff in the air?)");
        }, 0.1f);
    }

    private class Grabber : MonoBehaviour
    {
        public string Dir;
        public int Frames;
        public float Seconds;
        public bool Stop;
        private Vector3 _fwd = Vector3.forward, _eye;
        private bool _have;
        private float _first = -1f, _last;
        private float _airUntil;

        public IEnumerator Loop ()
        {
            var next = 0f;
            // Caps the clip at MaxSeconds * Fps = 96 frames.
            while (!Stop && Frames < MaxSeconds * Fps)
            {
                yield return new WaitForEndOfFrame();
                // Pacing uses unscaled time, so a changed Time.timeScale does not alter the
                // capture rate.
                if (Time.unscaledTime < next) continue;
                var c = Subject();
                if (c == null) continue;
                var p = c.transform.position;
                // The subject counts as in the air when it is more than 1.5 m above
                // FefHippoFlight.Below, or when it is ridden. Either case extends a 2 s window, so
                // short touchdowns stay in the clip.
                if (p.y - FefHippoFlight.Below(p) > 1.5f || c.IsRiding()) _airUntil = Time.unscaledTime + 2f;
                if (Time.unscaledTime > _airUntil) continue;
                // next is advanced only when a grab happens, so skipped frames do not push the
                // schedule back.
                next = Time.unscaledTime + 1f / Fps;
                try { Grab(c); } catch (Exception ex) { Jotunn.Logger.LogWarning("clip grab: " + ex.Message); }
            }
        }

        private static Character Subject ()
        {
            Character best = null;
            var bd = 1e9f;
            var me = Player.m_localPlayer;
            if (me == null) return null;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || !ch.name.StartsWith(FefHippogriffMount.PrefabName, StringComparison.Ordinal)) continue;
                var d = Vector3.Distance(ch.transform.position, me.transform.position);
                if (d < bd) { bd = d; best = ch; }
            }
            // A hippogriff is chosen by name prefix as the closest to the local player, and it
            // counts only within 120 m.
            return best != null && bd < 120f ? best : null;
        }

        private void Grab (Character c)
        {
            var main = Utils.GetMainCamera();
            if (main == null) return;
            var center = c.GetCenterPoint();
            var dir = c.transform.forward;
            dir.y = 0;
            // A near-vertical heading leaves almost no horizontal part, so the last smoothed
            // heading is kept instead.
            if (dir.sqrMagnitude < 0.01f) dir = _fwd;
            dir.Normalize();
            // The first grab snaps to the heading. Later grabs turn 8% of the way per frame to
            // avoid jitter.
            _fwd = _have ? Vector3.Slerp(_fwd, dir, 0.08f) : dir;
            var right = Vector3.Cross(Vector3.up, _fwd);
            // Cross(up, forward) points to the subject's right, e.g. forward (0,0,1) gives
            // (1,0,0). The eye sits 8 m behind, 3.5 m right and 2.5 m up, and is eased 15% per
            // grab.
            var want = center - _fwd * 8f + right * 3.5f + Vector3.up * 2.5f;
            _eye = _have ? Vector3.Lerp(_eye, want, 0.15f) : want;
            _have = true;
            var eye = _eye;
            // If solid layers block the line from subject to eye, the eye moves to 0.4 m short of
            // the hit, toward the subject, so the subject stays visible.
            if (Physics.Linecast(center, eye, out var hit,
                    LayerMask.GetMask("Default", "static_solid", "terrain", "Default_small")))
                eye = hit.point + (center - hit.point).normalized * 0.4f;
            var go = new GameObject("fef_clip_cam");
            // A fresh camera and RenderTexture are made for each frame and released in the finally
            // block, even when encoding fails.
            var rt = new RenderTexture(W, H, 24);
            try
            {
                var cam = go.AddComponent<Camera>();
                cam.CopyFrom(main);   // the same camera the player has: its fog included
                cam.transform.position = eye;
                cam.transform.rotation = Quaternion.LookRotation(center - eye, Vector3.up);
                cam.fieldOfView = 55f;
                cam.nearClipPlane = 0.1f;
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels reads from the active RenderTexture, so it is swapped in and the
                // previous one is restored.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                cam.targetTexture = null;
                // Frames is still the old count here, so names run frame_0001, frame_0002, and so
                // on.
                File.WriteAllBytes(Path.Combine(Dir, "frame_" + (Frames + 1).ToString("0000") + ".jpg"), tex.EncodeToJPG(85));
                UnityEngine.Object.Destroy(tex);
            }
            finally
            {
                rt.Release();
                UnityEngine.Object.Destroy(go);
            }
            // Seconds measures time from the first saved frame, not from the start of Loop.
            if (_first < 0f) _first = Time.unscaledTime;
            _last = Time.unscaledTime;
            Frames++;
            Seconds = _last - _first;
        }
    }
}
