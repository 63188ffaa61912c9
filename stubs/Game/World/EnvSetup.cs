// Stand-in for the game, written for this plug-in: EnvSetup.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
}
