// Stand-in for the game, written for this plug-in: SaveWithBackups.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SaveWithBackups
{
}
