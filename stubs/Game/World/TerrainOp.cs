// Stand-in for the game, written for this plug-in: TerrainOp.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
    }
}
