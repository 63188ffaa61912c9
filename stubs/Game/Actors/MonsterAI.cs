// Stand-in for the game, written for this plug-in: MonsterAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
}
