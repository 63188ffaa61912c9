// Stand-in for the game, written for this plug-in: Smelter.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour
{
}
