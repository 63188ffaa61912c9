// Stand-in for the game, written for this plug-in: Localization.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Localization
{
}
