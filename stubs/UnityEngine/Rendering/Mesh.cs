// Stand-in for the Unity engine (UnityEngine): rendering data - Mesh, with its CPU arrays and a packed GPU copy.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A readable mesh keeps CPU arrays. UploadMeshData(true) packs them into the GPU copy (one interleaved stream:
    /// Position Float32x3, Normal Float32x3, Tangent Float32x4, Color UNorm8x4, TexCoord0/1 Float16x2, each but the
    /// position only when present; indices UInt16 or UInt32, submeshes one after another) and drops the CPU arrays.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_UV = new Vector2[0], m_UV2 = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private List<int[]> m_Subs = new List<int[]> { new int[0] };
        private Bounds m_Bounds;
        private IndexFormat m_IndexFormat = IndexFormat.UInt16;
        private bool m_Readable = true;
        // The GPU copy: a cache of the CPU arrays while readable, the only data once not readable. Never mutated.
        private Gpu m_Gpu;

        private sealed class Gpu
        {
            public byte[] vb, ib;
            public int vertexCount, stride;
            public readonly int[] offset = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
            public readonly int[] dim = new int[14];
            public readonly VertexAttributeFormat[] fmt = new VertexAttributeFormat[14];
            public SubMeshDescriptor[] subs;
            public IndexFormat indexFormat;
        }

        public Mesh() { name = ""; }

        public bool isReadable => m_Readable;
        public int vertexCount => m_Readable ? m_Vertices.Length : m_Gpu.vertexCount;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public IndexFormat indexFormat
        {
            get => m_IndexFormat;
            set { if (Writable("indexFormat")) { m_IndexFormat = value; m_Gpu = null; } }
        }

        public int subMeshCount
        {
            get => m_Readable ? m_Subs.Count : m_Gpu.subs.Length;
            set
            {
                if (!Writable("subMeshCount")) return;
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_Subs.Count > value) m_Subs.RemoveAt(m_Subs.Count - 1);
                while (m_Subs.Count < value) m_Subs.Add(new int[0]);
                m_Gpu = null;
            }
        }

        public Vector3[] vertices
        {
            get => Read(m_Vertices, "vertices");
            set
            {
                if (!Writable("vertices")) return;
                value = value ?? new Vector3[0];
                if (m_IndexFormat == IndexFormat.UInt16 && value.Length > 65535)
                {
                    Debug.LogError("Mesh '" + name + "': " + value.Length + " vertices need IndexFormat.UInt32.");
                    return;
                }
                m_Vertices = (Vector3[])value.Clone();
                m_Gpu = null;
            }
        }

        public Vector3[] normals { get => Read(m_Normals, "normals"); set => Write(ref m_Normals, value, "normals"); }
        public Vector4[] tangents { get => Read(m_Tangents, "tangents"); set => Write(ref m_Tangents, value, "tangents"); }
        public Vector2[] uv { get => Read(m_UV, "uv"); set => Write(ref m_UV, value, "uv"); }
        public Vector2[] uv2 { get => Read(m_UV2, "uv2"); set => Write(ref m_UV2, value, "uv2"); }
        public Color[] colors { get => Read(m_Colors, "colors"); set => Write(ref m_Colors, value, "colors"); }

        /// <summary>All submeshes' triangles, one after another; setting it leaves one submesh.</summary>
        public int[] triangles
        {
            get
            {
                if (!Readable("triangles")) return new int[0];
                var all = new List<int>();
                foreach (int[] s in m_Subs) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                if (!Writable("triangles")) return;
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int[] GetTriangles(int submesh) => GetIndices(submesh);

        public int[] GetIndices(int submesh)
        {
            if (!Readable("indices")) return new int[0];
            if (submesh < 0 || submesh >= m_Subs.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range.");
            return (int[])m_Subs[submesh].Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetTriangles(triangles == null ? null : triangles.ToArray(), submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (!Writable("triangles")) return;
            triangles = triangles ?? new int[0];
            if (submesh < 0 || submesh >= m_Subs.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (triangles.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            var t = new int[triangles.Length];
            for (int i = 0; i < t.Length; i++)
            {
                // Here baseVertex is added into the stored indices, so the submesh descriptor
                // built in Pack carries no baseVertex and GetIndices returns the offset values;
                // Unity keeps baseVertex on the submesh and leaves the indices as given.
                t[i] = triangles[i] + baseVertex;
                if (t[i] < 0 || t[i] >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + t.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            }
            m_Subs[submesh] = t;
            m_Gpu = null;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (!Writable("bounds")) return;
            m_Bounds = Enclose(m_Vertices, null);
        }

        public void RecalculateNormals()
        {
            if (!Writable("normals")) return;
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] t in m_Subs)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
            m_Gpu = null;
        }

        /// <summary>Sends the data to the GPU copy; with markNoLongerReadable the CPU arrays are freed.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!m_Readable) return;
            m_Gpu = Pack();
            if (!markNoLongerReadable) return;
            m_Readable = false;
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0];
            m_UV = new Vector2[0]; m_UV2 = new Vector2[0]; m_Colors = new Color[0];
            m_Subs = new List<int[]>();
        }

        // ---- the GPU side: layout, buffers and submesh descriptors ---------------------------------------

        private Gpu G => m_Readable ? Pack() : m_Gpu;

        public bool HasVertexAttribute(VertexAttribute attr) => Slot(attr) >= 0 && G.offset[Slot(attr)] >= 0;
        public int GetVertexAttributeStream(VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr) => HasVertexAttribute(attr) ? G.offset[(int)attr] : -1;
        public int GetVertexAttributeDimension(VertexAttribute attr) => HasVertexAttribute(attr) ? G.dim[(int)attr] : 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) =>
            HasVertexAttribute(attr) ? G.fmt[(int)attr] : VertexAttributeFormat.Float32;
        public int GetVertexBufferStride(int stream) => stream == 0 ? G.stride : 0;

        public SubMeshDescriptor GetSubMesh(int index)
        {
            SubMeshDescriptor[] s = G.subs;
            if (index < 0 || index >= s.Length) throw new IndexOutOfRangeException("Specified sub mesh is out of range.");
            return s[index];
        }

        /// <summary>A new buffer handle over the vertex bytes of the stream (dispose it when done).</summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index), "The mesh has one vertex stream.");
            Gpu g = G;
            return new GraphicsBuffer(GraphicsBuffer.Target.Vertex, g.vertexCount, g.stride, g.vb);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            Gpu g = G;
            int size = g.indexFormat == IndexFormat.UInt32 ? 4 : 2;
            return new GraphicsBuffer(GraphicsBuffer.Target.Index, g.ib.Length / size, size, g.ib);
        }

        private static int Slot(VertexAttribute a) => a >= VertexAttribute.Position && a <= VertexAttribute.BlendIndices ? (int)a : -1;

        private Gpu Pack()
        {
            if (m_Gpu != null) return m_Gpu;
            var g = new Gpu();
            int vc = m_Vertices.Length, o = 0;
            g.vertexCount = vc;
            g.indexFormat = m_IndexFormat;
            void Add(VertexAttribute a, bool has, VertexAttributeFormat f, int d, int size)
            {
                if (!has) return;
                g.offset[(int)a] = o; g.dim[(int)a] = d; g.fmt[(int)a] = f;
                o += d * size;
            }
            Add(VertexAttribute.Position, true, VertexAttributeFormat.Float32, 3, 4);
            Add(VertexAttribute.Normal, vc > 0 && m_Normals.Length == vc, VertexAttributeFormat.Float32, 3, 4);
            Add(VertexAttribute.Tangent, vc > 0 && m_Tangents.Length == vc, VertexAttributeFormat.Float32, 4, 4);
            Add(VertexAttribute.Color, vc > 0 && m_Colors.Length == vc, VertexAttributeFormat.UNorm8, 4, 1);
            // UVs are packed as Float16 here; Unity stores uv and uv2 set from these arrays as
            // Float32x2, so attribute formats, offsets, stride and bytes differ from the engine's.
            Add(VertexAttribute.TexCoord0, vc > 0 && m_UV.Length == vc, VertexAttributeFormat.Float16, 2, 2);
            Add(VertexAttribute.TexCoord1, vc > 0 && m_UV2.Length == vc, VertexAttributeFormat.Float16, 2, 2);
            g.stride = o;

            var vb = new byte[vc * o];
            for (int i = 0; i < vc; i++)
            {
                int at = i * o;
                void F(VertexAttribute a, int k, float v) => BinaryPrimitives.WriteSingleLittleEndian(vb.AsSpan(at + g.offset[(int)a] + 4 * k), v);
                void H(VertexAttribute a, int k, float v) => BinaryPrimitives.WriteHalfLittleEndian(vb.AsSpan(at + g.offset[(int)a] + 2 * k), (Half)v);
                Vector3 p = m_Vertices[i];
                F(VertexAttribute.Position, 0, p.x); F(VertexAttribute.Position, 1, p.y); F(VertexAttribute.Position, 2, p.z);
                if (g.offset[(int)VertexAttribute.Normal] >= 0)
                {
                    Vector3 n = m_Normals[i];
                    F(VertexAttribute.Normal, 0, n.x); F(VertexAttribute.Normal, 1, n.y); F(VertexAttribute.Normal, 2, n.z);
                }
                if (g.offset[(int)VertexAttribute.Tangent] >= 0)
                {
                    Vector4 t = m_Tangents[i];
                    F(VertexAttribute.Tangent, 0, t.x); F(VertexAttribute.Tangent, 1, t.y);
                    F(VertexAttribute.Tangent, 2, t.z); F(VertexAttribute.Tangent, 3, t.w);
                }
                if (g.offset[(int)VertexAttribute.Color] >= 0)
                {
                    Color32 c = m_Colors[i];
                    int co = at + g.offset[(int)VertexAttribute.Color];
                    vb[co] = c.r; vb[co + 1] = c.g; vb[co + 2] = c.b; vb[co + 3] = c.a;
                }
                if (g.offset[(int)VertexAttribute.TexCoord0] >= 0)
                {
                    H(VertexAttribute.TexCoord0, 0, m_UV[i].x); H(VertexAttribute.TexCoord0, 1, m_UV[i].y);
                }
                if (g.offset[(int)VertexAttribute.TexCoord1] >= 0)
                {
                    H(VertexAttribute.TexCoord1, 0, m_UV2[i].x); H(VertexAttribute.TexCoord1, 1, m_UV2[i].y);
                }
            }
            g.vb = vb;

            bool wide = m_IndexFormat == IndexFormat.UInt32;
            int total = 0;
            foreach (int[] s in m_Subs) total += s.Length;
            var ib = new byte[total * (wide ? 4 : 2)];
            g.subs = new SubMeshDescriptor[m_Subs.Count];
            int start = 0;
            for (int si = 0; si < m_Subs.Count; si++)
            {
                int[] s = m_Subs[si];
                int lo = int.MaxValue, hi = -1;
                for (int i = 0; i < s.Length; i++)
                {
                    int p = start + i;
                    if (wide) BinaryPrimitives.WriteUInt32LittleEndian(ib.AsSpan(p * 4), (uint)s[i]);
                    else BinaryPrimitives.WriteUInt16LittleEndian(ib.AsSpan(p * 2), (ushort)s[i]);
                    lo = Math.Min(lo, s[i]); hi = Math.Max(hi, s[i]);
                }
                g.subs[si] = new SubMeshDescriptor(start, s.Length)
                {
                    firstVertex = hi < 0 ? 0 : lo,
                    vertexCount = hi < 0 ? 0 : hi - lo + 1,
                    bounds = Enclose(m_Vertices, s)
                };
                start += s.Length;
            }
            g.ib = ib;
            m_Gpu = g;
            return g;
        }

        private static Bounds Enclose(Vector3[] v, int[] only)
        {
            int n = only != null ? only.Length : v.Length;
            if (n == 0) return default;
            Vector3 lo = v[only != null ? only[0] : 0], hi = lo;
            for (int i = 1; i < n; i++)
            {
                Vector3 p = v[only != null ? only[i] : i];
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
            }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            return b;
        }

        // ---- CPU access checks ---------------------------------------------------------------------------

        private bool Readable(string what)
        {
            if (m_Readable) return true;
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name
                + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        private bool Writable(string what) => Readable(what);

        private T[] Read<T>(T[] a, string what) => Readable(what) ? (T[])a.Clone() : new T[0];

        private void Write<T>(ref T[] field, T[] value, string what)
        {
            if (!Writable(what)) return;
            value = value ?? new T[0];
            if (value.Length != 0 && value.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            field = (T[])value.Clone();
            m_Gpu = null;
        }

        internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.m_Vertices = (Vector3[])m_Vertices.Clone(); m.m_Normals = (Vector3[])m_Normals.Clone();
            m.m_Tangents = (Vector4[])m_Tangents.Clone(); m.m_UV = (Vector2[])m_UV.Clone();
            m.m_UV2 = (Vector2[])m_UV2.Clone(); m.m_Colors = (Color[])m_Colors.Clone();
            m.m_Subs = m_Subs.ConvertAll(s => (int[])s.Clone());
            return m;
        }
    }
}
