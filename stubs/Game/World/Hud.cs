// Stand-in for the game, written for this plug-in: Hud.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Hud : MonoBehaviour
{
}
