// Stand-in for the game, written for this plug-in: Catapult.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Catapult : MonoBehaviour
{
}
