// Stand-in for the game, written for this plug-in: Humanoid.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public class ItemSet
    {
    }
}
