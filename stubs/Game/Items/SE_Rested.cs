// Stand-in for the game, written for this plug-in: SE_Rested.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Rested : SE_Stats
{
}
