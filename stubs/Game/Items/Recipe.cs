// Stand-in for the game, written for this plug-in: Recipe.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Recipe : ScriptableObject
{
}
