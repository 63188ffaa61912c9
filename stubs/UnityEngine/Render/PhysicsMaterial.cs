// Stand-in for UnityEngine, written for this plug-in: PhysicsMaterial.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
        public PhysicsMaterialCombine frictionCombine;

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }
    }
}
