// Stand-in for UnityEngine, written for this plug-in: Random.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Random
    {
        public struct State
        {
        }
    }
}
