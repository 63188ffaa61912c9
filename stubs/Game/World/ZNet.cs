// Stand-in for the game, written for this plug-in: ZNet.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
    }
}
