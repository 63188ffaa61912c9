// Stand-in for UnityEngine, written for this plug-in: SceneManager.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public class SceneManager
    {
    }
}
