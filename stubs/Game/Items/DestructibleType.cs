// Stand-in for the game, written for this plug-in: DestructibleType.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum DestructibleType
{
    Tree,
}
