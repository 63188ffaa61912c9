// Stand-in for the game, written for this plug-in: GameCamera.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The third-person camera: it follows the local player at m_distance behind and above, looking where the player looks.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Camera m_camera;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_minWaterDistance = 0.3f;
    public float m_zoomSens = 10f;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        if (m_camera == null)
        {
            m_camera = gameObject.AddComponent<Camera>();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    private void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens * dt, m_minDistance, m_maxDistance);
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        // It looks where the player looks, up or down as well.
        Vector3 look = player.GetLookDir().sqrMagnitude > 0.01f ? player.GetLookDir() : player.transform.forward;
        rot = Quaternion.LookRotation(look);
        pos = player.transform.position + Vector3.up * 2f - look * m_distance;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        pos.y = Mathf.Max(pos.y, water + m_minWaterDistance);
    }
}
