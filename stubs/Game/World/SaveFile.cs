// Stand-in for the game, written for this plug-in: SaveFile.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SaveFile
{
}
