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
}
