// Stand-in for the game, written for this plug-in: World.
using System;
using System.Collections.Generic;
using UnityEngine;

public class World
{
}
