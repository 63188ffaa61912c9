// Stand-in for UnityEngine, written for this plug-in: Material.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keeps the values, textures and keywords it is given; a value given also becomes a property its shader declares.</summary>
    public class Material : Object
    {
        private Shader m_shader;
        private Dictionary<int, Vector4> m_values = new Dictionary<int, Vector4>();
        private Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        private Dictionary<int, Vector4> m_scaleOffsets = new Dictionary<int, Vector4>();
        private Dictionary<int, float[]> m_arrays = new Dictionary<int, float[]>();
        private List<string> m_keywords = new List<string>();
        private int m_renderQueue = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.None;

        private static Material s_default;

        /// <summary>The material new primitives get.</summary>
        internal static Material DefaultMaterial
        {
            get
            {
                if (s_default == null)
                {
                    s_default = new Material(Shader.Find("Standard"));
                    s_default.name = "Default-Material";
                }
                return s_default;
            }
        }

        public Material(Shader shader)
        {
            m_shader = shader;
            if (shader != null) name = shader.name;
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            m_values = new Dictionary<int, Vector4>(source.m_values);
            m_textures = new Dictionary<int, Texture>(source.m_textures);
            m_scaleOffsets = new Dictionary<int, Vector4>(source.m_scaleOffsets);
            m_arrays = new Dictionary<int, float[]>(source.m_arrays);
            m_keywords = new List<string>(source.m_keywords);
            m_renderQueue = source.m_renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader
        {
            get { return m_shader; }
            set { m_shader = value; }
        }

        public int renderQueue
        {
            get { return m_renderQueue >= 0 ? m_renderQueue : (m_shader != null ? m_shader.m_renderQueue : 2000); }
            set { m_renderQueue = value; }
        }

        public string[] shaderKeywords
        {
            get
            {
                return m_keywords.ToArray();
            }
            set { m_keywords = new List<string>(value ?? new string[0]); }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        public bool HasProperty(string name)
        {
            return m_shader != null && m_shader.FindProperty(name) >= 0;
        }

        public bool HasProperty(int nameID)
        {
            return HasProperty(Shader.IDToName(nameID));
        }

        public void EnableKeyword(string keyword)
        {
            if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            m_keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return m_keywords.Contains(keyword);
        }

        private void Put(int id, ShaderPropertyType type, Vector4 v)
        {
            m_values[id] = v;
            // In Unity a set never adds to the shader's properties, so HasProperty stays false for
            // a name the shader lacks; here it turns true once a value is set.
            if (m_shader != null) m_shader.Declare(Shader.IDToName(id), type, v);
        }

        /// <summary>The material's value, else its shader's default, else zero.</summary>
        private Vector4 Value(int id)
        {
            Vector4 v;
            if (m_values.TryGetValue(id, out v)) return v;
            if (m_shader != null)
            {
                int i = m_shader.FindProperty(Shader.IDToName(id));
                if (i >= 0) return m_shader.m_properties[i].value;
            }
            return new Vector4(0f, 0f, 0f, 0f);
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        private void SetColor(int nameID, Color value)
        {
            Put(nameID, ShaderPropertyType.Color, new Vector4(value.r, value.g, value.b, value.a));
        }

        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        private Color GetColor(int nameID)
        {
            Vector4 v = Value(nameID);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public Vector4 GetVector(string name)
        {
            return Value(Shader.PropertyToID(name));
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            Put(nameID, ShaderPropertyType.Float, new Vector4(value, value, value, value));
        }

        public float GetFloat(string name)
        {
            return Value(Shader.PropertyToID(name)).x;
        }

        public void SetInt(string name, int value)
        {
            SetFloat(name, value);
        }

        public int GetInt(string name)
        {
            return (int)GetFloat(name);
        }

        public void SetFloatArray(string name, float[] values)
        {
            m_arrays[Shader.PropertyToID(name)] = values != null ? (float[])values.Clone() : new float[0];
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            m_textures[nameID] = value;
            if (m_shader != null) m_shader.Declare(Shader.IDToName(nameID), ShaderPropertyType.Texture, new Vector4(0f, 0f, 0f, 0f));
        }

        public Texture GetTexture(string name)
        {
            return GetTexture(Shader.PropertyToID(name));
        }

        public Texture GetTexture(int nameID)
        {
            Texture t;
            m_textures.TryGetValue(nameID, out t);
            return t;
        }

        private Vector4 ScaleOffset(string name)
        {
            Vector4 so;
            if (!m_scaleOffsets.TryGetValue(Shader.PropertyToID(name), out so)) so = new Vector4(1f, 1f, 0f, 0f);
            return so;
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 so = ScaleOffset(name);
            m_scaleOffsets[Shader.PropertyToID(name)] = new Vector4(value.x, value.y, so.z, so.w);
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector4 so = ScaleOffset(name);
            return new Vector2(so.x, so.y);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 so = ScaleOffset(name);
            m_scaleOffsets[Shader.PropertyToID(name)] = new Vector4(so.x, so.y, value.x, value.y);
        }

        private Vector2 GetTextureOffset(string name)
        {
            Vector4 so = ScaleOffset(name);
            return new Vector2(so.z, so.w);
        }

        /// <summary>Names of the texture properties the shader declares.</summary>
        public string[] GetTexturePropertyNames()
        {
            List<string> r = new List<string>();
            if (m_shader != null)
            {
                foreach (Shader.Property p in m_shader.m_properties)
                {
                    if (p.type == ShaderPropertyType.Texture) r.Add(p.name);
                }
            }
            return r.ToArray();
        }

        public int[] GetTexturePropertyNameIDs()
        {
            string[] names = GetTexturePropertyNames();
            int[] r = new int[names.Length];
            for (int i = 0; i < r.Length; i++) r[i] = Shader.PropertyToID(names[i]);
            return r;
        }
    }
}
