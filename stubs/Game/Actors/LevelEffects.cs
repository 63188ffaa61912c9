// Stand-in for the game, written for this plug-in: LevelEffects.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    public class LevelSetup
    {
    }
}
