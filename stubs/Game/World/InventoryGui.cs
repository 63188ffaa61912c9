// Stand-in for the game, written for this plug-in: InventoryGui.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
}
