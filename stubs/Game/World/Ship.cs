// Stand-in for the game, written for this plug-in: Ship.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A ship: the players aboard, its controls and its forces (nothing moves it in the stand-in).</summary>
public class Ship : MonoBehaviour
{
    private const float c_worldRadius = 10500f;
    private static readonly List<Ship> s_currentShips = new List<Ship>();

    public float m_backwardForce = 50f;
    public float m_sailForceFactor = 0.1f;
    public ShipControlls m_shipControlls;
    public List<Player> m_players = new List<Player>();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_shipControlls == null)
        {
            m_shipControlls = GetComponentInChildren<ShipControlls>();
        }
        s_currentShips.Add(this);
    }

    private void OnDestroy()
    {
        s_currentShips.Remove(this);
    }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        ApplyEdgeForce(fixedDeltaTime);
        UpdateOnboard();
    }

    /// <summary>The players on the deck: within 4 m of the ship across, from 1 m below it to 3 m above.</summary>
    private void UpdateOnboard()
    {
        m_players.Clear();
        foreach (Player player in Player.GetAllPlayers())
        {
            Vector3 d = player.transform.position - transform.position;
            if (new Vector2(d.x, d.z).magnitude < 4f && d.y > -1f && d.y < 3f)
            {
                m_players.Add(player);
            }
        }
    }

    /// <summary>Past the world's edge the ship is pushed back toward the middle.</summary>
    public void ApplyEdgeForce(float dt)
    {
        Vector3 position = transform.position;
        float distance = Utils.DistanceXZ(Vector3.zero, position);
        if (distance > c_worldRadius)
        {
            Vector3 back = new Vector3(-position.x, 0f, -position.z).normalized;
            transform.position = position + back * (distance - c_worldRadius);
        }
    }

    public Vector3 GetSailForce(float sailSize, float dt)
    {
        Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindForce() : Vector3.zero;
        return wind * sailSize * m_sailForceFactor;
    }

    public bool IsPlayerInBoat(Player player)
    {
        return m_players.Contains(player);
    }

    public static Ship GetLocalShip()
    {
        foreach (Ship ship in s_currentShips)
        {
            if (Player.m_localPlayer != null && ship.IsPlayerInBoat(Player.m_localPlayer))
            {
                return ship;
            }
        }
        return null;
    }
}
