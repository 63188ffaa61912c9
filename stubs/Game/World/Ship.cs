// Stand-in for the game, written for this plug-in: Ship.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
}
