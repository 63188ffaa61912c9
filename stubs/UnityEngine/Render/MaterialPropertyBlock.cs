// Stand-in for UnityEngine, written for this plug-in: MaterialPropertyBlock.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Per-renderer overrides: keeps the values it is given.</summary>
    public class MaterialPropertyBlock
    {
        internal Dictionary<int, Vector4> m_values = new Dictionary<int, Vector4>();
        internal Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        private readonly HashSet<int> m_colors = new HashSet<int>();
        private readonly HashSet<int> m_floats = new HashSet<int>();

        public bool isEmpty
        {
            get { return m_values.Count == 0 && m_textures.Count == 0; }
        }

        public void Clear()
        {
            m_values.Clear();
            m_textures.Clear();
            m_colors.Clear();
            m_floats.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            foreach (KeyValuePair<int, Vector4> kv in other.m_values) m_values[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, Texture> kv in other.m_textures) m_textures[kv.Key] = kv.Value;
            m_colors.UnionWith(other.m_colors);
            m_floats.UnionWith(other.m_floats);
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetColor(int nameID, Color value)
        {
            m_values[nameID] = new Vector4(value.r, value.g, value.b, value.a);
            m_colors.Add(nameID);
        }

        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        private Color GetColor(int nameID)
        {
            Vector4 v;
            m_values.TryGetValue(nameID, out v);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public bool HasColor(string name)
        {
            return HasColor(Shader.PropertyToID(name));
        }

        private bool HasColor(int nameID)
        {
            return m_colors.Contains(nameID);
        }

        public void SetFloat(int nameID, float value)
        {
            m_values[nameID] = new Vector4(value, value, value, value);
            m_floats.Add(nameID);
        }

        public float GetFloat(string name)
        {
            return GetFloat(Shader.PropertyToID(name));
        }

        private float GetFloat(int nameID)
        {
            Vector4 v;
            m_values.TryGetValue(nameID, out v);
            return v.x;
        }

        public bool HasFloat(string name)
        {
            return HasFloat(Shader.PropertyToID(name));
        }

        private bool HasFloat(int nameID)
        {
            return m_floats.Contains(nameID);
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            m_textures[nameID] = value;
        }
    }
}
