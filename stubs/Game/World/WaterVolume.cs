// Stand-in for the game, written for this plug-in: WaterVolume.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
}
