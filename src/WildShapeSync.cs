/*
 * Syncs wild-shape transformations to other clients through the player's ZDO. The owning client
 * writes the species and an attack trigger tagged with a counter. Every Player gets a
 * RemoteWildShapePuppet. On remote copies the puppet polls these values, spawns the species model
 * under the player, drives its animator from observed motion and hides the player's own renderers.
 * On local or owned copies it removes any model and restores the renderers.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

public static class WildShapeSync
{
    public static readonly int SpeciesHash = "pelmezo_wildshape".GetStableHashCode();
    public static readonly int AttackHash = "pelmezo_wildshape_atk".GetStableHashCode();

    /// <summary>
    /// The counter is appended to each trigger, so repeating the same attack still changes the
    /// string, for example 'bite|7' then 'bite|8'.
    /// </summary>
    private static int s_attackCounter;

    private static ZDO OwnedZdo(Player p)
    {
        var nv = p != null ? p.m_nview : null;
        // Only the owner writes the ZDO; calls for any other player do nothing.
        if (nv == null || !nv.IsValid() || !nv.IsOwner())
            return null;
        return nv.GetZDO();
    }

    public static void PublishSpecies(Player p, string species)
    {
        var zdo = OwnedZdo(p);
        if (zdo == null) return;
        // Null becomes an empty string, which remote puppets treat as no shape.
        zdo.Set(SpeciesHash, species ?? "");
    }

    public static void PublishAttack(Player p, string trigger)
    {
        var zdo = OwnedZdo(p);
        if (zdo == null || string.IsNullOrEmpty(trigger)) return;
        s_attackCounter++;
        zdo.Set(AttackHash, trigger + "|" + s_attackCounter);
    }
}

public class RemoteWildShapePuppet : MonoBehaviour
{
    private Player _p;
    private GameObject _model;
    private Animator _anim;
    private string _species = "";
    /// <summary>
    /// The list keeps the renderers for iteration, and the set keeps any renderer from being added
    /// twice.
    /// </summary>
    private readonly List<Renderer> _hidden = new List<Renderer>();
    private readonly HashSet<Renderer> _hiddenSet = new HashSet<Renderer>();
    private float _nextPoll;
    private string _lastAttack;

    private void Awake()
    {
        _p = GetComponent<Player>();
    }

    private bool IsRemote()
    {
        if (_p == null || _p == Player.m_localPlayer) return false;
        var nv = _p.m_nview;
        return nv != null && nv.IsValid() && !nv.IsOwner();
    }

    private void Update()
    {
        if (!IsRemote())
        {
            // A non-remote copy reverts once, and only if something was applied to it.
            if (_model != null || _species.Length != 0) Apply("");
            return;
        }

        var zdo = _p.m_nview.GetZDO();

        if (Time.time >= _nextPoll)
        {
            // Polling happens at most once every 0.2 s.
            _nextPoll = Time.time + 0.2f;

            string species = zdo.GetString(WildShapeSync.SpeciesHash, "");
            if (species != _species) Apply(species);

            string atk = zdo.GetString(WildShapeSync.AttackHash, "");
            // The first poll only records the current value, so an attack published before this
            // puppet existed is not replayed.
            if (_lastAttack == null)
                _lastAttack = atk;
            else if (atk != _lastAttack)
            {
                _lastAttack = atk;
                // Requiring bar > 0 ensures a non-empty trigger name comes before the '|'.
                int bar = atk.IndexOf('|');
                if (_anim != null && bar > 0)
                    _anim.SetTrigger(atk.Substring(0, bar));
            }
        }

        if (_anim != null)
        {
            // The floor prevents division by zero on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 pos = _p.transform.position;
            Vector3 vel = (pos - _lastPos) / dt;
            _lastPos = pos;
            // This exponential smoothing runs at rate 10 per second; at dt 0.02 the blend factor
            // is 1 - e^-0.2 ≈ 0.18.
            _smoothVel = Vector3.Lerp(_smoothVel, vel, 1f - Mathf.Exp(-10f * dt));
            Vector3 local = _p.transform.InverseTransformDirection(_smoothVel);
            _anim.SetFloat("forward_speed", local.z);
            _anim.SetFloat("sideway_speed", local.x);
            float yaw = _p.transform.eulerAngles.y;
            // DeltaAngle gives the shortest signed difference, so a turn from 359° to 1° counts as
            // +2°, not -358°.
            _anim.SetFloat("turn_speed", Mathf.DeltaAngle(_lastYaw, yaw) / dt);
            _lastYaw = yaw;
        }
    }

    private void LateUpdate()
    {
        if (_model == null) return;
        int sig = BodySignature();
        // A changed signature means renderers may have been added, so the player is rescanned;
        // Apply sets _nextRescan to 0, which forces the first scan.
        if (sig != _bodySig || _nextRescan <= 0f)
        {
            _bodySig = sig;
            _p.GetComponentsInChildren(true, s_scan);
            var keep = _model.transform;
            foreach (var r in s_scan)
            {
                // Every renderer outside the shape model is hidden, and the set skips renderers
                // already found on earlier scans.
                if (r != null && !r.transform.IsChildOf(keep) && _hiddenSet.Add(r))
                    _hidden.Add(r);
            }
            s_scan.Clear();
            _hidden.RemoveAll(r => r == null);
            _hiddenSet.RemoveWhere(r => r == null);
            Hide();
            return;
        }
        // When nothing has changed, hiding is reapplied once a second.
        if (Time.time >= _nextRescan) Hide();
    }

    private void Hide()
    {
        _nextRescan = Time.time + 1f;
        foreach (var r in _hidden)
            if (r != null) r.forceRenderingOff = true;
    }

    private int BodySignature()
    {
        // The child transform count and each visible item hash are folded into one int with the
        // multiplier 31.
        int sig = _p.transform.hierarchyCount;
        var v = _p.m_visEquipment;
        if (v != null)
        {
            sig = sig * 31 + v.m_currentLeftItemHash;
            sig = sig * 31 + v.m_currentRightItemHash;
            sig = sig * 31 + v.m_currentChestItemHash;
            sig = sig * 31 + v.m_currentLegItemHash;
            sig = sig * 31 + v.m_currentHelmetItemHash;
            sig = sig * 31 + v.m_currentShoulderItemHash;
            sig = sig * 31 + v.m_currentUtilityItemHash;
            sig = sig * 31 + v.m_currentLeftBackItemHash;
            sig = sig * 31 + v.m_currentRightBackItemHash;
            sig = sig * 31 + v.m_currentHairItemHash;
            sig = sig * 31 + v.m_currentBeardItemHash;
        }
        return sig;
    }

    private void Apply(string species)
    {
        // Everything hidden for the previous shape is restored first, so an empty species leaves
        // the player fully visible.
        foreach (var r in _hidden)
            if (r != null) r.forceRenderingOff = false;
        _hidden.Clear();
        _hiddenSet.Clear();
        if (_model != null) Destroy(_model);
        _model = null;
        _anim = null;
        _species = species ?? "";

        if (_species.Length == 0 || _p == null) return;

        try
        {
            var template = WildShapeDiagnostics.GetTemplate(_species);
            if (template == null) return;

            _model = NoNetSpawn.Spawn(template, _p.transform.position, _p.transform.rotation);
            if (_model == null) return;

            _model.name = _species + "_RemoteWildShape";
            // The model is parented to the player at local origin with identity rotation, so it
            // follows the player's transform.
            _model.transform.SetParent(_p.transform, false);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;

            _anim = WildShapeVisual.PreparePuppet(_model, _species);

            // The motion baselines are reset so the first frame's velocity and turn rate do not
            // come from stale values.
            _lastPos = _p.transform.position;
            _lastYaw = _p.transform.eulerAngles.y;
            _smoothVel = Vector3.zero;
            _nextRescan = 0f;
        }
        catch (System.Exception ex)
        {
            Jotunn.Logger.LogWarning("Remote wild shape visual failed: " + ex.Message);
            if (_model != null) Destroy(_model);
            _model = null;
            _anim = null;
        }
    }

    /// <summary>
    /// This scratch list is shared by all puppets and cleared after each scan.
    /// </summary>
    private static readonly List<Renderer> s_scan = new List<Renderer>();

    private Vector3 _lastPos;
    private float _lastYaw;
    private Vector3 _smoothVel;
    private int _bodySig;
    private float _nextRescan;

    private void OnDestroy()
    {
        // Renderers hidden by this puppet are made visible again and the model is destroyed along
        // with the component.
        foreach (var r in _hidden)
            if (r != null) r.forceRenderingOff = false;
        if (_model != null) Destroy(_model);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
public static class Player_Awake_RemoteWildShape_Patch
{
    /// <summary>
    /// Every player gets the puppet, including the local one; Update keeps it idle on non-remote
    /// copies.
    /// </summary>
    private static void Postfix(Player __instance)
    {
        if (__instance.GetComponent<RemoteWildShapePuppet>() == null)
            __instance.gameObject.AddComponent<RemoteWildShapePuppet>();
    }
}
