// Stand-in for the game, written for this plug-in: LiquidType.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum LiquidType
{
    Water,
    Tar,
    All = 10,
}
