// Stand-in for UnityEngine, written for this plug-in: RequireComponent.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RequireComponent : Attribute
    {
    }
}
