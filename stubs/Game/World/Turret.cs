// Stand-in for the game, written for this plug-in: Turret.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Turret : MonoBehaviour
{
}
