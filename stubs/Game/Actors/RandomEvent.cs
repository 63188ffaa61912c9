// Stand-in for the game, written for this plug-in: RandomEvent.
using System;
using System.Collections.Generic;
using UnityEngine;

public class RandomEvent
{
}
