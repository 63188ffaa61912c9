// Stand-in for the game, written for this plug-in: ZNet.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The network: this machine is the server; its peers are the local player and the other players the host brings online (AddPeer).</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;

    public SyncedList m_adminList = new SyncedList();

    private static long s_uid;
    private double m_netTime = 1560.0;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private readonly SimulationDistance m_simulationDistance = new SimulationDistance();

    public static bool IsSinglePlayer => instance != null && instance.m_peers.Count <= 1;

    private void Awake()
    {
        instance = this;
        if (s_uid == 0L)
        {
            s_uid = Math.Abs((long)Guid.NewGuid().GetHashCode()) + 1L;
        }
        if (World == null)
        {
            // The world is the one saved in the data folder, so a restart plays on in the same world.
            World = SaveSystem.GetWorldList().Find(w => w.m_name == "world" && w.m_dataError == World.SaveDataError.None) ?? new World("world", "stand-in");
            World.SaveWorldFWLData(DateTime.Now);
        }
        new ZDOMan(s_uid);
        new ZRoutedRpc();
        m_peers.Add(new ZNetPeer(new LocalSocket(), s_uid));
    }

    private void Update()
    {
        UpdateNetTime(Time.deltaTime);
        UpdateLocalPeer();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void UpdateNetTime(float dt)
    {
        m_netTime += dt;
    }

    public static long GetUID()
    {
        return s_uid;
    }

    /// <summary>
    /// Always true in this stub, so every server-or-client branch takes the server path; in the
    /// game it is true only on the instance that hosts the world.
    /// </summary>
    public bool IsServer()
    {
        return true;
    }

    public bool IsDedicated()
    {
        return false;
    }

    public bool LocalPlayerIsAdminOrHost()
    {
        return true;
    }

    public bool IsAdmin(string hostName)
    {
        return m_adminList.Contains(hostName);
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * 10000000.0));
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public void SetNetTime(double time)
    {
        m_netTime = time;
    }

    public string GetWorldName()
    {
        return World != null ? World.m_name : "";
    }

    public long GetWorldUID()
    {
        return World != null ? World.m_uid : 0L;
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        return m_simulationDistance;
    }

    public ZNetPeer GetServerPeer()
    {
        return null;
    }

    public ZNetPeer GetPeer(long uid)
    {
        UpdateLocalPeer();
        return m_peers.Find(p => p.m_uid == uid);
    }

    public List<ZNetPeer> GetPeers()
    {
        UpdateLocalPeer();
        return m_peers;
    }

    public List<PlayerInfo> GetPlayerList()
    {
        UpdateLocalPeer();
        m_players.Clear();
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.m_characterID.IsNone())
            {
                m_players.Add(new PlayerInfo
                {
                    m_name = peer.m_playerName,
                    m_characterID = peer.m_characterID,
                    m_publicPosition = peer.m_publicRefPos,
                    m_position = peer.m_refPos,
                });
            }
        }
        return m_players;
    }

    /// <summary>Host call: another player online, with its character's id, name and position.</summary>
    public ZNetPeer AddPeer(long uid, string name, ZDOID characterID, Vector3 position)
    {
        var peer = new ZNetPeer(new PeerSocket { m_hostName = name }, uid)
        {
            m_playerName = name,
            m_characterID = characterID,
            m_refPos = position,
        };
        m_peers.Add(peer);
        return peer;
    }

    public void InternalKick(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    /// <summary>The local peer follows the local player: its character id, name and position.</summary>
    private void UpdateLocalPeer()
    {
        ZNetPeer peer = m_peers.Find(p => p.m_uid == s_uid);
        if (peer == null)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
        peer.m_characterID = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        if (player != null)
        {
            peer.m_refPos = player.transform.position;
        }
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        peer.m_playerName = profile != null ? profile.GetName() : "";
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public class SimulationDistance
    {
        public int NearSimulationDistance = 2;
    }

    private class LocalSocket : ISocket
    {
        public string GetHostName()
        {
            return "127.0.0.1";
        }
    }

    private class PeerSocket : ISocket
    {
        public string m_hostName;

        public string GetHostName()
        {
            return m_hostName;
        }
    }
}
