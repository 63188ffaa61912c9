// Stand-in for the game, written for this plug-in: ZDOMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
}
