// Stand-in for the game, written for this plug-in: ZLog.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZLog
{
    public static void Log(object o)
    {
        Debug.Log(o);
    }
}
