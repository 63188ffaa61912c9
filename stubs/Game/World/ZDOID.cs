// Stand-in for the game, written for this plug-in: ZDOID.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
}
