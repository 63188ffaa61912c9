// Stand-in for the game, written for this plug-in: DungeonGenerator.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
}
