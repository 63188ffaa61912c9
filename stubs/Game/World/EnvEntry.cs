// Stand-in for the game, written for this plug-in: EnvEntry.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvEntry
{
}
