// Stand-in for the game, written for this plug-in: Vector2i.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
}
