// Stand-in for the game, written for this plug-in: WorldGenerator.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
}
