// Stand-in for the game, written for this plug-in: ZoneSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public struct LocationInstance
    {
    }
    public struct SectorIndex
    {
    }
    public class ZoneLocation
    {
    }
}
