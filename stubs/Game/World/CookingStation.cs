// Stand-in for the game, written for this plug-in: CookingStation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
}
