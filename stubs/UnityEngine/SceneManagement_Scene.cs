// Stand-in for UnityEngine, written for this plug-in: Scene.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}
