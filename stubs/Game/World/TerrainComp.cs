// Stand-in for the game, written for this plug-in: TerrainComp.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
}
