// Stand-in for the game, written for this plug-in: ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
}
