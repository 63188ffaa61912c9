// Stand-in for the game, written for this plug-in: SE_Stats.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Stats : StatusEffect
{
}
