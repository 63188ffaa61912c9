// Stand-in for the game, written for this plug-in: InventoryElement.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InventoryElement
{
}
