// Stand-in for UnityEngine, written for this plug-in: JointDrive.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
    }
}
