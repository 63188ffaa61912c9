// Stand-in for the game, written for this plug-in: ZPackage.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZPackage
{
}
