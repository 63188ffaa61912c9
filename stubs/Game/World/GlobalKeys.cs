// Stand-in for the game, written for this plug-in: GlobalKeys.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    NoPortals,
    TeleportAll,
}
