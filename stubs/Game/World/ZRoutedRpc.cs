// Stand-in for the game, written for this plug-in: ZRoutedRpc.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
}
