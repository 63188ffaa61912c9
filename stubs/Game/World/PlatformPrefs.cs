// Stand-in for the game, written for this plug-in: PlatformPrefs.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlatformPrefs
{
}
