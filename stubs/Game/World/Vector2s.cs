// Stand-in for the game, written for this plug-in: Vector2s.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2s
{
}
