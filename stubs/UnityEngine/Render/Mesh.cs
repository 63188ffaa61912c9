// Stand-in for UnityEngine, written for this plug-in: Mesh.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    /// <summary>Holds vertex channels, sub-meshes, skin weights and bind poses; the recalculations compute for real.</summary>
    public class Mesh : Object
    {
        [Serializable]
        private class SubMesh
        {
            public int[] indices = new int[0];
            public MeshTopology topology = MeshTopology.Triangles;
        }

        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Color[] m_colors = new Color[0];
        private readonly Vector4[][] m_uvs = new Vector4[8][];
        private readonly int[] m_uvDims = new int[8];
        private BoneWeight[] m_boneWeights = new BoneWeight[0];
        private Matrix4x4[] m_bindposes = new Matrix4x4[0];
        private List<SubMesh> m_subMeshes = new List<SubMesh> { new SubMesh() };
        private Bounds m_bounds;
        private bool m_readable = true;
        /// <summary>Names of the blend shapes the mesh carries.</summary>
        public List<string> m_blendShapeNames = new List<string>();

        public IndexFormat indexFormat;

        public Mesh()
        {
        }

        public int vertexCount
        {
            get { return m_vertices.Length; }
        }

        public bool isReadable
        {
            get { return m_readable; }
        }

        public int blendShapeCount
        {
            get { return m_blendShapeNames.Count; }
        }

        public int bindposeCount
        {
            get { return m_bindposes.Length; }
        }

        public Bounds bounds
        {
            get { return m_bounds; }
            set { m_bounds = value; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set { m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_normals.Clone(); }
            set { m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])m_tangents.Clone(); }
            set { m_tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])m_colors.Clone(); }
            set { m_colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public Color32[] colors32
        {
            get
            {
                Color32[] r = new Color32[m_colors.Length];
                for (int i = 0; i < r.Length; i++) r[i] = m_colors[i];
                return r;
            }
            set
            {
                m_colors = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < m_colors.Length; i++) m_colors[i] = value[i];
            }
        }

        public Vector2[] uv
        {
            get { return GetUV2(0); }
            set { SetUV2(0, value); }
        }

        public Vector2[] uv2
        {
            get { return GetUV2(1); }
            set { SetUV2(1, value); }
        }

        public Vector2[] uv3
        {
            get { return GetUV2(2); }
            set { SetUV2(2, value); }
        }

        public Vector2[] uv4
        {
            get { return GetUV2(3); }
            set { SetUV2(3, value); }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])m_boneWeights.Clone(); }
            set { m_boneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])m_bindposes.Clone(); }
            set { m_bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        }

        public int subMeshCount
        {
            get { return m_subMeshes.Count; }
            set
            {
                int n = Math.Max(0, value);
                while (m_subMeshes.Count > n) m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                while (m_subMeshes.Count < n) m_subMeshes.Add(new SubMesh());
            }
        }

        /// <summary>All triangle lists of the sub-meshes, one after another; setting leaves one sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (SubMesh s in m_subMeshes)
                {
                    if (s.topology == MeshTopology.Triangles) all.AddRange(s.indices);
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value, MeshTopology.Triangles, 0, true);
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        /// <summary>
        /// keepVertexLayout is ignored here; in Unity, true keeps the vertex attribute layout for
        /// data set afterwards.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_tangents = new Vector4[0];
            m_colors = new Color[0];
            for (int i = 0; i < m_uvs.Length; i++)
            {
                m_uvs[i] = null;
                m_uvDims[i] = 0;
            }
            m_boneWeights = new BoneWeight[0];
            m_subMeshes = new List<SubMesh> { new SubMesh() };
            m_bounds = default(Bounds);
        }

        public void MarkDynamic()
        {
        }

        /// <summary>Marking the mesh no longer readable is kept; the data stays for the stand-in's own buffers.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) m_readable = false;
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            m_vertices = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_vertices);
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            m_normals = inNormals != null ? inNormals.ToArray() : new Vector3[0];
        }

        public void GetNormals(List<Vector3> normals)
        {
            normals.Clear();
            normals.AddRange(m_normals);
        }

        public void SetColors(List<Color> inColors)
        {
            m_colors = inColors != null ? inColors.ToArray() : new Color[0];
        }

        public void SetColors(List<Color32> inColors)
        {
            colors32 = inColors != null ? inColors.ToArray() : null;
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            SetUV2(channel, uvs != null ? uvs.ToArray() : null);
        }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            SetUV2(channel, uvs);
        }

        internal void SetUVs(int channel, List<Vector4> uvs)
        {
            SetUVChannel(channel, uvs != null ? uvs.ToArray() : null, 4);
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            uvs.AddRange(GetUV2(channel));
        }

        internal void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (m_uvs[channel] != null) uvs.AddRange(m_uvs[channel]);
        }

        private Vector2[] GetUV2(int channel)
        {
            Vector4[] c = m_uvs[channel];
            if (c == null) return new Vector2[0];
            Vector2[] r = new Vector2[c.Length];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(c[i].x, c[i].y);
            return r;
        }

        private void SetUV2(int channel, Vector2[] uvs)
        {
            Vector4[] r = null;
            if (uvs != null)
            {
                r = new Vector4[uvs.Length];
                for (int i = 0; i < r.Length; i++) r[i] = new Vector4(uvs[i].x, uvs[i].y, 0f, 0f);
            }
            SetUVChannel(channel, r, 2);
        }

        private void SetUVChannel(int channel, Vector4[] uvs, int dim)
        {
            bool empty = uvs == null || uvs.Length == 0;
            m_uvs[channel] = empty ? null : uvs;
            m_uvDims[channel] = empty ? 0 : dim;
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, true);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetIndices(triangles != null ? triangles.ToArray() : null, MeshTopology.Triangles, submesh, true);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles != null ? triangles.ToArray() : null, MeshTopology.Triangles, submesh, calculateBounds);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            int[] idx = indices != null ? (int[])indices.Clone() : new int[0];
            foreach (int i in idx)
            {
                if (i < 0 || i >= m_vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }
            m_subMeshes[submesh].indices = idx;
            m_subMeshes[submesh].topology = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            SubMesh s = GetSub(submesh);
            return s.topology == MeshTopology.Triangles ? (int[])s.indices.Clone() : new int[0];
        }

        public int[] GetIndices(int submesh)
        {
            return (int[])GetSub(submesh).indices.Clone();
        }

        public uint GetIndexCount(int submesh)
        {
            return (uint)GetSub(submesh).indices.Length;
        }

        private SubMesh GetSub(int submesh)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Count)
            {
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            }
            return m_subMeshes[submesh];
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            // Only indexStart, indexCount and topology are set; Unity also fills the sub-mesh's
            // vertex range and bounds.
            SubMeshDescriptor d = new SubMeshDescriptor();
            for (int i = 0; i < index; i++) d.indexStart += m_subMeshes[i].indices.Length;
            SubMesh s = GetSub(index);
            d.indexCount = s.indices.Length;
            d.topology = s.topology;
            return d;
        }

        public int GetBlendShapeIndex(string blendShapeName)
        {
            return m_blendShapeNames.IndexOf(blendShapeName);
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = default(Bounds);
                return;
            }
            Vector3 min = m_vertices[0];
            Vector3 max = m_vertices[0];
            for (int i = 1; i < m_vertices.Length; i++)
            {
                min = Vector3.Min(min, m_vertices[i]);
                max = Vector3.Max(max, m_vertices[i]);
            }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex (vertices that only share a position keep separate normals).</summary>
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_vertices.Length];
            foreach (SubMesh s in m_subMeshes)
            {
                if (s.topology != MeshTopology.Triangles) continue;
                int[] t = s.indices;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_vertices[t[i]];
                    Vector3 f = Vector3.Cross(m_vertices[t[i + 1]] - a, m_vertices[t[i + 2]] - a);
                    n[t[i]] += f;
                    n[t[i + 1]] += f;
                    n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        /// <summary>Tangents from the first uv channel and the normals, w carrying the handedness.</summary>
        public void RecalculateTangents()
        {
            int vc = m_vertices.Length;
            Vector4[] uv = m_uvs[0];
            Vector3[] tan = new Vector3[vc];
            Vector3[] bit = new Vector3[vc];
            if (uv != null && uv.Length == vc)
            {
                foreach (SubMesh s in m_subMeshes)
                {
                    if (s.topology != MeshTopology.Triangles) continue;
                    int[] t = s.indices;
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int i0 = t[i], i1 = t[i + 1], i2 = t[i + 2];
                        Vector3 e1 = m_vertices[i1] - m_vertices[i0];
                        Vector3 e2 = m_vertices[i2] - m_vertices[i0];
                        float du1 = uv[i1].x - uv[i0].x, dv1 = uv[i1].y - uv[i0].y;
                        float du2 = uv[i2].x - uv[i0].x, dv2 = uv[i2].y - uv[i0].y;
                        float det = du1 * dv2 - du2 * dv1;
                        if (Math.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 sd = (e1 * dv2 - e2 * dv1) * r;
                        Vector3 td = (e2 * du1 - e1 * du2) * r;
                        tan[i0] += sd; tan[i1] += sd; tan[i2] += sd;
                        bit[i0] += td; bit[i1] += td; bit[i2] += td;
                    }
                }
            }
            Vector4[] res = new Vector4[vc];
            for (int i = 0; i < vc; i++)
            {
                Vector3 n = i < m_normals.Length ? m_normals[i] : Vector3.up;
                Vector3 tv = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (tv.sqrMagnitude < 1e-12f) tv = Vector3.Cross(n, Math.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up);
                tv = tv.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, tv), bit[i]) < 0f ? -1f : 1f;
                res[i] = new Vector4(tv.x, tv.y, tv.z, w);
            }
            m_tangents = res;
        }

        /// <summary>Attributes the mesh has, packed in stream 0 in this order (float32 each; colors as four floats).</summary>
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            // Bone weights never appear here, though Unity lists BlendWeight and BlendIndices for
            // a skinned mesh, and uv channels past 3 are always left out.
            List<VertexAttributeDescriptor> r = new List<VertexAttributeDescriptor>();
            int vc = m_vertices.Length;
            r.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0));
            if (m_normals.Length == vc && vc > 0) r.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 0));
            if (m_tangents.Length == vc && vc > 0) r.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, 0));
            if (m_colors.Length == vc && vc > 0) r.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4, 0));
            for (int c = 0; c < 4; c++)
            {
                if (m_uvs[c] != null && m_uvs[c].Length == vc && vc > 0)
                {
                    r.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + c, VertexAttributeFormat.Float32, m_uvDims[c], 0));
                }
            }
            return r.ToArray();
        }

        public int GetVertexBufferStride(int stream)
        {
            if (stream != 0) return 0;
            int s = 0;
            foreach (VertexAttributeDescriptor a in GetVertexAttributes()) s += 4 * a.dimension;
            return s;
        }

        /// <summary>A buffer holding the vertex data as GetVertexAttributes lays it out.</summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) return null;
            VertexAttributeDescriptor[] attrs = GetVertexAttributes();
            int stride = GetVertexBufferStride(0);
            int vc = m_vertices.Length;
            byte[] data = new byte[stride * vc];
            for (int i = 0; i < vc; i++)
            {
                int o = i * stride;
                foreach (VertexAttributeDescriptor a in attrs)
                {
                    float[] v;
                    switch (a.attribute)
                    {
                        case VertexAttribute.Position: v = new float[] { m_vertices[i].x, m_vertices[i].y, m_vertices[i].z }; break;
                        case VertexAttribute.Normal: v = new float[] { m_normals[i].x, m_normals[i].y, m_normals[i].z }; break;
                        case VertexAttribute.Tangent: v = new float[] { m_tangents[i].x, m_tangents[i].y, m_tangents[i].z, m_tangents[i].w }; break;
                        case VertexAttribute.Color: v = new float[] { m_colors[i].r, m_colors[i].g, m_colors[i].b, m_colors[i].a }; break;
                        default:
                            Vector4 u = m_uvs[a.attribute - VertexAttribute.TexCoord0][i];
                            v = new float[] { u.x, u.y, u.z, u.w };
                            break;
                    }
                    for (int d = 0; d < a.dimension; d++)
                    {
                        BitConverter.TryWriteBytes(new Span<byte>(data, o, 4), v[d]);
                        o += 4;
                    }
                }
            }
            return new GraphicsBuffer(data, vc, stride);
        }

        /// <summary>A buffer holding every sub-mesh's indices one after another, 16 or 32 bits as indexFormat says.</summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            int size = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            List<byte> data = new List<byte>();
            int count = 0;
            foreach (SubMesh s in m_subMeshes)
            {
                foreach (int i in s.indices)
                {
                    if (size == 4) data.AddRange(BitConverter.GetBytes((uint)i));
                    else data.AddRange(BitConverter.GetBytes((ushort)i));
                    count++;
                }
            }
            return new GraphicsBuffer(data.ToArray(), count, size);
        }

        /// <summary>Four float weights then four int bone indices per vertex (32 bytes).</summary>
        public GraphicsBuffer GetBoneWeightBuffer(SkinWeights layout)
        {
            // layout is ignored in this stub, while in Unity it sets how many bones per vertex the
            // buffer holds.
            if (m_boneWeights.Length == 0) return null;
            byte[] data = new byte[m_boneWeights.Length * 32];
            for (int i = 0; i < m_boneWeights.Length; i++)
            {
                BoneWeight w = m_boneWeights[i];
                Span<byte> s = new Span<byte>(data, i * 32, 32);
                BitConverter.TryWriteBytes(s.Slice(0, 4), w.weight0);
                BitConverter.TryWriteBytes(s.Slice(4, 4), w.weight1);
                BitConverter.TryWriteBytes(s.Slice(8, 4), w.weight2);
                BitConverter.TryWriteBytes(s.Slice(12, 4), w.weight3);
                BitConverter.TryWriteBytes(s.Slice(16, 4), w.boneIndex0);
                BitConverter.TryWriteBytes(s.Slice(20, 4), w.boneIndex1);
                BitConverter.TryWriteBytes(s.Slice(24, 4), w.boneIndex2);
                BitConverter.TryWriteBytes(s.Slice(28, 4), w.boneIndex3);
            }
            return new GraphicsBuffer(data, m_boneWeights.Length, 32);
        }

        /// <summary>How many bones carry weight for each vertex.</summary>
        public NativeArray<byte> GetBonesPerVertex()
        {
            byte[] r = new byte[m_boneWeights.Length];
            for (int i = 0; i < r.Length; i++)
            {
                BoneWeight w = m_boneWeights[i];
                r[i] = (byte)((w.weight0 > 0f ? 1 : 0) + (w.weight1 > 0f ? 1 : 0) + (w.weight2 > 0f ? 1 : 0) + (w.weight3 > 0f ? 1 : 0));
            }
            return new NativeArray<byte>(r, Allocator.Temp);
        }

        private static readonly Dictionary<PrimitiveType, Mesh> s_builtIn = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>
        /// The shared mesh of a primitive: unit cube and quad, sphere of radius 0.5, cylinder and capsule 2 high and
        /// 0.5 in radius, all centred on the origin (the quad faces -z).
        /// </summary>
        internal static Mesh BuiltIn(PrimitiveType type)
        {
            Mesh m;
            if (s_builtIn.TryGetValue(type, out m)) return m;
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (Vector3 f in axes)
                    {
                        Vector3 a = Math.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up;
                        Vector3 b = Vector3.Cross(a, f);
                        Quad(v, n, uv, t, f * 0.5f, b * 0.5f, a * 0.5f, f);
                    }
                    break;
                case PrimitiveType.Quad:
                    Quad(v, n, uv, t, Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f, Vector3.back);
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(v, n, uv, t, new[] { new Vector2(0.5f, -1f), new Vector2(0.5f, 1f) }, new[] { new Vector2(1f, 0f), new Vector2(1f, 0f) });
                    Disc(v, n, uv, t, 1f);
                    Disc(v, n, uv, t, -1f);
                    break;
                default:
                    List<Vector2> prof = new List<Vector2>();
                    List<Vector2> norm = new List<Vector2>();
                    float half = type == PrimitiveType.Capsule ? 0.5f : 0f;
                    for (int i = 0; i <= 16; i++)
                    {
                        double lat = Math.PI * i / 16 - Math.PI / 2;
                        float r = (float)Math.Cos(lat), y = (float)Math.Sin(lat);
                        float off = i < 8 ? -half : (i > 8 ? half : 0f);
                        prof.Add(new Vector2(0.5f * r, 0.5f * y + off));
                        norm.Add(new Vector2(r, y));
                        if (i == 8 && half > 0f)
                        {
                            prof[prof.Count - 1] = new Vector2(0.5f, -half);
                            prof.Add(new Vector2(0.5f, half));
                            norm.Add(new Vector2(1f, 0f));
                        }
                    }
                    Lathe(v, n, uv, t, prof.ToArray(), norm.ToArray());
                    break;
            }
            m = new Mesh();
            m.name = type.ToString();
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateTangents();
            s_builtIn[type] = m;
            return m;
        }

        /// <summary>A square face around c spanned by a and b, facing f (wound so the face normal is f).</summary>
        private static void Quad(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 c, Vector3 a, Vector3 b, Vector3 f)
        {
            int s = v.Count;
            v.Add(c - a - b); v.Add(c + a - b); v.Add(c + a + b); v.Add(c - a + b);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
            for (int i = 0; i < 4; i++) n.Add(f);
            bool flip = Vector3.Dot(Vector3.Cross(v[s + 1] - v[s], v[s + 2] - v[s]), f) < 0f;
            if (flip) t.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
            else t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
        }

        /// <summary>Turns a profile (radius, height) with its normals (out, up) around the y axis.</summary>
        private static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector2[] prof, Vector2[] norm)
        {
            const int seg = 24;
            int s = v.Count;
            for (int i = 0; i < prof.Length; i++)
            {
                for (int j = 0; j <= seg; j++)
                {
                    double a = 2 * Math.PI * j / seg;
                    float cx = (float)Math.Cos(a), cz = (float)Math.Sin(a);
                    v.Add(new Vector3(prof[i].x * cx, prof[i].y, prof[i].x * cz));
                    n.Add(new Vector3(norm[i].x * cx, norm[i].y, norm[i].x * cz).normalized);
                    uv.Add(new Vector2((float)j / seg, (float)i / (prof.Length - 1)));
                }
            }
            for (int i = 0; i + 1 < prof.Length; i++)
            {
                for (int j = 0; j < seg; j++)
                {
                    int a = s + i * (seg + 1) + j, b = a + seg + 1;
                    t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            }
        }

        private static void Disc(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, float y)
        {
            const int seg = 24;
            int s = v.Count;
            Vector3 up = new Vector3(0f, Math.Sign(y), 0f);
            v.Add(new Vector3(0f, y, 0f)); n.Add(up); uv.Add(new Vector2(0.5f, 0.5f));
            for (int j = 0; j <= seg; j++)
            {
                double a = 2 * Math.PI * j / seg;
                float cx = (float)Math.Cos(a), cz = (float)Math.Sin(a);
                v.Add(new Vector3(0.5f * cx, y, 0.5f * cz)); n.Add(up); uv.Add(new Vector2(0.5f + 0.5f * cx, 0.5f + 0.5f * cz));
            }
            for (int j = 0; j < seg; j++)
            {
                if (y > 0f) t.AddRange(new[] { s, s + j + 2, s + j + 1 });
                else t.AddRange(new[] { s, s + j + 1, s + j + 2 });
            }
        }
    }
}
