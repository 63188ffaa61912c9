// Stand-in for the game, written for this plug-in: TerrainModifier.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
}
