// Stand-in for UnityEngine, written for this plug-in: SceneManager.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public class SceneManager
    {
        public static Scene GetActiveScene()
        {
            Scene s = new Scene();
            s.m_Handle = 1;
            return s;
        }
    }
}
