// Stand-in for the game, written for this plug-in: InventoryGrid.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Move,
        Select,
    }
}
