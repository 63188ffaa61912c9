// Stand-in for the game, written for this plug-in: SE_Shield.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Shield : StatusEffect
{
}
