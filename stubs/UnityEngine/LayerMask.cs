// Stand-in for UnityEngine, written for this plug-in: LayerMask.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Bit mask of layers. Layer names: the engine's built-in ones (0 Default, 1 TransparentFX, 2 Ignore Raycast,
    /// 4 Water, 5 UI); any other name gets the next free layer (6..31) the first time it is looked up, so
    /// NameToLayer, LayerToName and GetMask agree with each other for the whole run.
    /// </summary>
    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        private static readonly string[] s_Layers = new string[32];
        private static bool s_Init;

        private static void Init()
        {
            if (s_Init) return;
            s_Init = true;
            for (int i = 0; i < s_Names.Length; i++) s_Layers[i] = s_Names[i];
        }

        public static string LayerToName(int layer)
        {
            Init();
            if (layer < 0 || layer > 31) return "";
            return s_Layers[layer] ?? "";
        }

        public static int NameToLayer(string layerName)
        {
            Init();
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++)
            {
                if (s_Layers[i] == layerName) return i;
            }
            for (int i = 6; i < 32; i++)
            {
                if (s_Layers[i] == null)
                {
                    s_Layers[i] = layerName;
                    return i;
                }
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException("layerNames");
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
