// Stand-in for the game, written for this plug-in: Switch.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A part of a station that takes an item (fuel, ore).</summary>
public class Switch : MonoBehaviour
{
}
