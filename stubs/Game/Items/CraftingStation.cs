// Stand-in for the game, written for this plug-in: CraftingStation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
}
