// Stand-in for UnityEngine, written for this plug-in: Shader.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A shader is its name and the properties it declares. The built-in shaders the plug-in asks for declare their
    /// usual properties; any shader also comes to declare each property a material of it is given.
    /// </summary>
    public class Shader : Object
    {
        internal struct Property
        {
            public string name;
            public ShaderPropertyType type;
            public Vector4 value;
        }

        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_names = new List<string>();
        private static readonly Dictionary<int, Vector4> s_globals = new Dictionary<int, Vector4>();
        internal readonly List<Property> m_properties = new List<Property>();
        internal int m_renderQueue = 2000;
        /// <summary>
        /// Stays true unless set here, while Unity reports whether the shader can run on the
        /// current GPU.
        /// </summary>
        public bool isSupported = true;

        private static readonly string[][] s_builtIn =
        {
            new[] { "Standard", "_Color:c", "_MainTex:t", "_Cutoff:r", "_Glossiness:r", "_GlossMapScale:r", "_Metallic:r", "_MetallicGlossMap:t", "_BumpScale:f", "_BumpMap:t", "_Parallax:r", "_ParallaxMap:t", "_OcclusionStrength:r", "_OcclusionMap:t", "_EmissionColor:c", "_EmissionMap:t", "_DetailMask:t", "_DetailAlbedoMap:t", "_DetailNormalMapScale:f", "_DetailNormalMap:t", "_Mode:f", "_SrcBlend:f", "_DstBlend:f", "_ZWrite:f" },
            new[] { "Sprites/Default", "_MainTex:t", "_Color:c" },
            new[] { "UI/Default", "_MainTex:t", "_Color:c" },
            new[] { "Unlit/Color", "_Color:c" },
            new[] { "Diffuse", "_Color:c", "_MainTex:t" },
            new[] { "Hidden/Internal-Colored", "_Color:c", "_SrcBlend:f", "_DstBlend:f", "_Cull:f", "_ZWrite:f", "_ZTest:f" },
            new[] { "Legacy Shaders/Particles/Additive", "_TintColor:c", "_MainTex:t", "_InvFade:r" },
        };

        public static Shader Find(string name)
        {
            if (name == null) return null;
            Shader s;
            if (s_shaders.TryGetValue(name, out s) && s != null) return s;
            // An unknown name still yields a new shader here, while Unity's Shader.Find returns
            // null for a shader it cannot find.
            s = new Shader();
            s.name = name;
            // The queue is guessed from the name here, while Unity reads it from the shader's
            // Queue tag.
            if (name.StartsWith("Sprites/", StringComparison.Ordinal) || name.StartsWith("UI/", StringComparison.Ordinal) || name.Contains("Particles")) s.m_renderQueue = 3000;
            foreach (string[] b in s_builtIn)
            {
                if (b[0] != name) continue;
                for (int i = 1; i < b.Length; i++)
                {
                    string[] p = b[i].Split(':');
                    ShaderPropertyType t = p[1] == "c" ? ShaderPropertyType.Color : p[1] == "t" ? ShaderPropertyType.Texture : p[1] == "r" ? ShaderPropertyType.Range : ShaderPropertyType.Float;
                    s.Declare(p[0], t, t == ShaderPropertyType.Color ? new Vector4(1f, 1f, 1f, 1f) : new Vector4(0f, 0f, 0f, 0f));
                }
            }
            s_shaders[name] = s;
            return s;
        }

        /// <summary>A stable id per property name, handed out in order of first use.</summary>
        public static int PropertyToID(string name)
        {
            int id;
            if (name == null) name = "";
            if (!s_ids.TryGetValue(name, out id))
            {
                id = s_names.Count;
                s_ids[name] = id;
                s_names.Add(name);
            }
            return id;
        }

        internal static string IDToName(int id)
        {
            return id >= 0 && id < s_names.Count ? s_names[id] : "";
        }

        internal int FindProperty(string name)
        {
            for (int i = 0; i < m_properties.Count; i++)
            {
                if (m_properties[i].name == name) return i;
            }
            return -1;
        }

        internal void Declare(string name, ShaderPropertyType type, Vector4 value)
        {
            if (FindProperty(name) >= 0) return;
            m_properties.Add(new Property { name = name, type = type, value = value });
        }

        public int GetPropertyCount()
        {
            return m_properties.Count;
        }

        public string GetPropertyName(int propertyIndex)
        {
            return m_properties[propertyIndex].name;
        }

        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            return m_properties[propertyIndex].type;
        }

        public static void SetGlobalFloat(string name, float value)
        {
            s_globals[PropertyToID(name)] = new Vector4(value, value, value, value);
        }

        public static void SetGlobalVector(string name, Vector4 value)
        {
            s_globals[PropertyToID(name)] = value;
        }

        public static Color GetGlobalColor(string name)
        {
            Vector4 v;
            s_globals.TryGetValue(PropertyToID(name), out v);
            return new Color(v.x, v.y, v.z, v.w);
        }
    }
}
