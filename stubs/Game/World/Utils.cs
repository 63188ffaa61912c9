// Stand-in for the game, written for this plug-in: Utils.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
    }
}
