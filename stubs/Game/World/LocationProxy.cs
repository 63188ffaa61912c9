// Stand-in for the game, written for this plug-in: LocationProxy.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LocationProxy : MonoBehaviour
{
}
