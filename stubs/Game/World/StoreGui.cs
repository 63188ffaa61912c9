// Stand-in for the game, written for this plug-in: StoreGui.
using System;
using System.Collections.Generic;
using UnityEngine;

public class StoreGui : MonoBehaviour
{
}
