// Stand-in for the game, written for this plug-in: Pathfinding.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid,
    }

    public static Pathfinding instance;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>The stand-in's ground has no obstacles: the path is the straight line.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        if (path != null)
        {
            path.Clear();
            path.Add(from);
            path.Add(to);
        }
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        return GetPath(from, to, null, agentType, true, false, true);
    }
}
