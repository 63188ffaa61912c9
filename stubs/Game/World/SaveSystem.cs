// Stand-in for the game, written for this plug-in: SaveSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SaveSystem
{
}
