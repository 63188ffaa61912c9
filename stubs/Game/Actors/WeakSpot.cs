// Stand-in for the game, written for this plug-in: WeakSpot.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WeakSpot : MonoBehaviour
{
}
