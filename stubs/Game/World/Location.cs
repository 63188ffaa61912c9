// Stand-in for the game, written for this plug-in: Location.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
}
