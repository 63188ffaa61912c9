// Stand-in for the game, written for this plug-in: Inventory.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
}
