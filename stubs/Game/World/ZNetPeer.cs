// Stand-in for the game, written for this plug-in: ZNetPeer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos = true;

    public ZNetPeer(ISocket socket, long uid)
    {
        m_socket = socket;
        m_uid = uid;
    }

    public bool IsReady()
    {
        return m_uid != 0L;
    }
}
