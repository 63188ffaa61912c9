// Stand-in for the game, written for this plug-in: Achievements.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Achievements
{
}
