// Stand-in for UnityEngine, written for this plug-in: Joint.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 axis = new Vector3(1f, 0f, 0f);
        public bool enableCollision;
        public bool enablePreprocessing = true;
    }
}
