// Stand-in for the game, written for this plug-in: ZNetPeer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetPeer
{
}
