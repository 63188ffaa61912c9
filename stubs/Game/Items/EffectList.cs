// Stand-in for the game, written for this plug-in: EffectList.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
    }
}
