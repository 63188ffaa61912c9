// Stand-in for the game, written for this plug-in: AnimalAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AnimalAI : BaseAI
{
}
