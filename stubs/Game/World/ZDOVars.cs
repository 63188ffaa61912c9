// Stand-in for the game, written for this plug-in: ZDOVars.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOVars
{
}
