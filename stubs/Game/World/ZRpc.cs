// Stand-in for the game, written for this plug-in: ZRpc.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRpc
{
}
