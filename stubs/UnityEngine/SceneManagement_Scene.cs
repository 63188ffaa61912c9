// Stand-in for UnityEngine, written for this plug-in: Scene.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>The one loaded scene; every live root object belongs to it.</summary>
    public struct Scene
    {
        internal int m_Handle;

        public string name { get { return "main"; } }
        public bool IsValid() { return m_Handle != 0; }
        public GameObject[] GetRootGameObjects()
        {
            if (m_Handle == 0) return new GameObject[0];
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in EngineLoop.LiveGameObjects())
            {
                if (go.transform.parent == null) roots.Add(go);
            }
            return roots.ToArray();
        }
    }
}
