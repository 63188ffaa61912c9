using System;
using System.Diagnostics;
using UnityEngine;

namespace FairyRace;

/// <summary>Load-test camera: turns the player's look direction around the scene (a full orbit at 360°, a slow swing
/// otherwise) with the game camera held at a fixed distance, calling a per-frame hook and a keeper once a second.</summary>
public class FefPerfBenchCam : MonoBehaviour
{
    private Player _p;
    private float _sweep;
    private float _t0;
    private float _nextKeep;
    private float _yaw0;
    private Action _keep;
    private Action _frame;

    public static FefPerfBenchCam Begin (Player p, float sweepDeg, Action keep, Action frame = null)
    {
        var go = new GameObject("FEF_PerfBenchCam");
        var c = go.AddComponent<FefPerfBenchCam>();
        c._p = p; c._sweep = sweepDeg; c._keep = keep; c._frame = frame;
        c._t0 = Time.time;
        c._yaw0 = 0f;
        return c;
    }

    public void Stop () => Destroy(gameObject);

    private void LateUpdate ()
    {
        if (_p == null) return;
        var s = Time.time - _t0;
        // At 360° or more the yaw climbs 6° a second, so one full orbit takes 60 s. Below that it
        // swings sinusoidally between -sweep and +sweep with a 30 s period, e.g. sweep 45 spans
        // yaw -45°..45°.
        var a = _sweep >= 360f ? _yaw0 + s * 6f : _yaw0 + Mathf.Sin(s * Mathf.PI * 2f / 30f) * _sweep;
        // A zero or negative sweep never touches the look direction. Only the camera distance is
        // pinned.
        if (_sweep <= 0f)
        {
            if (GameCamera.instance) GameCamera.instance.m_distance = 6f;
        }
        else
        {
            // A positive Euler x tilts forward downward, so the view looks 12° down.
            _p.SetLookDir(Quaternion.Euler(12f, a, 0f) * Vector3.forward, 0f);
            if (GameCamera.instance) GameCamera.instance.m_distance = 6f;
        }
        // A throwing hook is only logged, so one bad frame does not stop the sweep or the keeper.
        if (_frame != null) { try { _frame(); } catch (Exception fex) { UnityEngine.Debug.LogWarning("[FEF perfbench] path: " + fex.Message); } }
        // _nextKeep starts at 0, so the keeper runs on the first frame and then at most once a
        // second.
        if (_keep != null && Time.time >= _nextKeep)
        {
            _nextKeep = Time.time + 1f;
            try { _keep(); } catch (Exception ex) { UnityEngine.Debug.LogWarning("[FEF perfbench] keeper: " + ex.Message); }
        }
    }
}
