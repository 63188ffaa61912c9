// Stand-in for the game, written for this plug-in: ShipControlls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ShipControlls : MonoBehaviour
{
}
