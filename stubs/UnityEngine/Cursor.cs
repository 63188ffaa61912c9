// Stand-in for UnityEngine, written for this plug-in: Cursor.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
