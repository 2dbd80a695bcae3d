/*
 * MakeReadable is the only entry point: it returns a cached copy when one exists, otherwise it
 * calls Rebuild and caches the result. Rebuild decodes each vertex attribute through
 * ReadAttribute, then decodes the index buffer submesh by submesh, and assembles a new Mesh from
 * the arrays. ReadAttribute fetches raw bytes with ReadBuffer, shares them with other attributes
 * through a per-rebuild streams dictionary, and converts each component with ComponentSize,
 * ReadComponent and HalfToFloat. Every failure is thrown as an exception, which MakeReadable logs
 * before returning null.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace MaceThunderbrand
{
    /// <summary>Builds a copy of a mesh with CPU-readable vertex and index data by reading its GPU
    /// buffers back. Copies are cached per source mesh; the source mesh is never modified.</summary>
    internal static class MeshReadback
    {
        /// <summary>
        /// Keyed by the source mesh's instance ID. A failed rebuild stores nothing, so the next
        /// call for that mesh tries again.
        /// </summary>
        private static readonly Dictionary<int, Mesh> Cache =
            new Dictionary<int, Mesh>();

        public static Mesh MakeReadable(Mesh src)
        {
            if (src == null) return null;
            // A cached copy that has since been destroyed compares equal to null under Unity's
            // rules, so it is rebuilt instead of returned.
            if (Cache.TryGetValue(src.GetInstanceID(), out Mesh hit) && hit != null) return hit;
            try
            {
                Mesh made = Rebuild(src);
                Cache[src.GetInstanceID()] = made;
                return made;
            }
            catch (Exception e)
            {
                // Unsupported formats, short buffers, out-of-range indices and readback errors
                // from Rebuild all end up here.
                Plugin.Log.LogWarning($"[Readback] {src.name}: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        private static Mesh Rebuild(Mesh src)
        {
            // ReadBuffer uses AsyncGPUReadback, so without it no attribute or index data can be
            // fetched.
            if (!SystemInfo.supportsAsyncGPUReadback)
                throw new InvalidOperationException(
                    "this graphics device does not support GPU readback");
            int vc = src.vertexCount;
            if (vc <= 0) throw new InvalidOperationException("mesh has no vertices");

            // Several attributes often live interleaved in one stream, so each stream's bytes are
            // read from the GPU at most once per rebuild.
            var streams = new Dictionary<int, byte[]>();
            int dim;

            // dim is reused as the out value for each attribute, and positions need at least three
            // components.
            float[] pos = ReadAttribute(src, VertexAttribute.Position, streams, vc, out dim);
            if (pos == null || dim < 3) throw new InvalidOperationException("mesh has no readable position data");
            var verts = new Vector3[vc];
            for (int i = 0; i < vc; i++)
                verts[i] = new Vector3(pos[i * dim], pos[i * dim + 1], pos[i * dim + 2]);

            Vector3[] normals = null;
            float[] nor = ReadAttribute(src, VertexAttribute.Normal, streams, vc, out dim);
            if (nor != null && dim >= 3)
            {
                normals = new Vector3[vc];
                for (int i = 0; i < vc; i++)
                    normals[i] = new Vector3(nor[i * dim], nor[i * dim + 1], nor[i * dim + 2]);
            }

            Vector4[] tangents = null;
            float[] tan = ReadAttribute(src, VertexAttribute.Tangent, streams, vc, out dim);
            // Tangents are taken only when all four components exist.
            if (tan != null && dim >= 4)
            {
                tangents = new Vector4[vc];
                for (int i = 0; i < vc; i++)
                    tangents[i] = new Vector4(tan[i * dim], tan[i * dim + 1], tan[i * dim + 2], tan[i * dim + 3]);
            }

            Vector2[] uv = ReadUv(src, VertexAttribute.TexCoord0, streams, vc);
            Vector2[] uv2 = ReadUv(src, VertexAttribute.TexCoord1, streams, vc);

            Color[] colors = null;
            float[] col = ReadAttribute(src, VertexAttribute.Color, streams, vc, out dim);
            // Three-component colors are accepted, with alpha set to 1.
            if (col != null && dim >= 3)
            {
                colors = new Color[vc];
                for (int i = 0; i < vc; i++)
                    colors[i] = new Color(col[i * dim], col[i * dim + 1], col[i * dim + 2],
                        dim >= 4 ? col[i * dim + 3] : 1);
            }

            // Entry size follows indexFormat, so a 600-byte UInt16 buffer holds 300 indices.
            byte[] ib = ReadBuffer(src.GetIndexBuffer());
            bool is32 = src.indexFormat == IndexFormat.UInt32;
            int isz = is32 ? 4 : 2;
            int indexCount = ib.Length / isz;
            int subCount = src.subMeshCount;
            var subs = new int[subCount][];
            for (int si = 0; si < subCount; si++)
            {
                var sm = src.GetSubMesh(si);
                // Non-triangle submeshes are kept as empty entries so submesh numbers match the
                // source.
                if (sm.topology != MeshTopology.Triangles)
                {
                    subs[si] = new int[0];
                    continue;
                }
                // Checked before decoding so BitConverter never reads past the end of the byte
                // array.
                if (sm.indexStart < 0 || sm.indexStart + sm.indexCount > indexCount)
                    throw new InvalidOperationException($"submesh {si} reaches past the index buffer");
                var t = new int[sm.indexCount];
                for (int i = 0; i < sm.indexCount; i++)
                {
                    int p = sm.indexStart + i;
                    int idx = is32 ? (int)BitConverter.ToUInt32(ib, p * 4)
                                   : BitConverter.ToUInt16(ib, p * 2);
                    // baseVertex shifts local indices into the shared vertex array. For example,
                    // index 5 with baseVertex 100 becomes 105, which must still be below vc.
                    idx += sm.baseVertex;
                    if (idx < 0 || idx >= vc)
                        throw new InvalidOperationException($"index {idx} is outside the vertex buffer ({vc} vertices)");
                    t[i] = idx;
                }
                subs[si] = t;
            }

            var m = new Mesh();
            m.name = src.name;
            // The copy switches to 32-bit indices once the vertex count exceeds 65535.
            if (vc > 65535) m.indexFormat = IndexFormat.UInt32;
            m.vertices = verts;
            if (normals != null) m.normals = normals;
            if (tangents != null) m.tangents = tangents;
            if (uv != null) m.uv = uv;
            if (uv2 != null) m.uv2 = uv2;
            if (colors != null) m.colors = colors;
            m.subMeshCount = subCount;
            for (int si = 0; si < subCount; si++)
                m.SetTriangles(subs[si], si, false);
            m.RecalculateBounds();
            // Normals are generated only when the source had no usable normal data.
            if (normals == null) m.RecalculateNormals();
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset; // kept when unused assets are unloaded

            return m;
        }

        private static Vector2[] ReadUv(Mesh m, VertexAttribute a, Dictionary<int, byte[]> streams, int vc)
        {
            float[] f = ReadAttribute(m, a, streams, vc, out int dim);
            // Only the first two components are kept, so a four-component texcoord loses z and w.
            if (f == null || dim < 2) return null;
            var r = new Vector2[vc];
            for (int i = 0; i < vc; i++)
                r[i] = new Vector2(f[i * dim], f[i * dim + 1]);
            return r;
        }

        // Values are returned normalised (unorm /255 or /65535, snorm clamped at -1).
        private static float[] ReadAttribute(Mesh m, VertexAttribute a, Dictionary<int, byte[]> streams, int vc, out int dim)
        {
            // Leaving dim at 0 makes callers' dimension checks fail together with the null result.
            dim = 0;
            if (!m.HasVertexAttribute(a)) return null;
            int stream = m.GetVertexAttributeStream(a);
            int offset = m.GetVertexAttributeOffset(a);
            dim = m.GetVertexAttributeDimension(a);
            var fmt = m.GetVertexAttributeFormat(a);
            int stride = m.GetVertexBufferStride(stream);
            int csz = ComponentSize(fmt);
            if (csz == 0) throw new NotSupportedException($"vertex format {fmt} for {a}");
            if (!streams.TryGetValue(stream, out byte[] data))
            {
                data = ReadBuffer(m.GetVertexBuffer(stream));
                streams[stream] = data;
            }
            // This is where the last vertex's attribute ends. With stride 32, vc 10, offset 12 and
            // three Float32 components, need is 32*9+12+12 = 312 bytes. long keeps large meshes
            // from overflowing int.
            long need = (long)stride * (vc - 1) + offset + (long)csz * dim;
            if (need > data.Length)
                throw new InvalidOperationException(
                    $"{a} data is shorter than expected ({data.Length} < {need} bytes)");
            var r = new float[vc * dim];
            for (int i = 0; i < vc; i++)
            {
                // Vertex i's attribute starts at i*stride+offset, and its components follow one
                // another every csz bytes.
                int at = i * stride + offset;
                for (int d = 0; d < dim; d++)
                    r[i * dim + d] = ReadComponent(data, at + d * csz, fmt);
            }
            return r;
        }

        private static byte[] ReadBuffer(GraphicsBuffer gb)
        {
            if (gb == null) throw new InvalidOperationException("the mesh has no GPU buffer to read");
            try
            {
                // WaitForCompletion blocks until the GPU data arrives, so the whole rebuild runs
                // synchronously on the calling thread.
                var req = AsyncGPUReadback.Request(gb, null);
                req.WaitForCompletion();
                if (req.hasError) throw new InvalidOperationException("the GPU readback reported an error");
                NativeArray<byte> na = req.GetData<byte>(0);
                return na.ToArray();
            }
            finally
            {
                // The buffer handle is disposed on every path, including failed readbacks.
                gb.Dispose();
            }
        }

        /// <summary>
        /// A return of 0 marks a format this reader cannot decode, and ReadAttribute turns it into
        /// NotSupportedException.
        /// </summary>
        private static int ComponentSize(VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return 4;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16: return 2;
                case VertexAttributeFormat.UNorm8:
                case VertexAttributeFormat.SNorm8: return 1;
                default: return 0;
            }
        }

        private static float ReadComponent(byte[] d, int at, VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(d, at);
                case VertexAttributeFormat.Float16: return HalfToFloat(BitConverter.ToUInt16(d, at));
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(d, at) / 65535f;
                // The most negative value, -32768, divides to about -1.00003, so it is clamped to
                // -1.
                case VertexAttributeFormat.SNorm16: return Mathf.Max(BitConverter.ToInt16(d, at) / 32767f, -1f);
                case VertexAttributeFormat.UNorm8: return d[at] / 255f;
                case VertexAttributeFormat.SNorm8: return Mathf.Max((sbyte)d[at] / 127f, -1f);
                default: return 0f;
            }
        }

        /// <summary>
        /// Decodes an IEEE 754 half: 1 sign bit, 5 exponent bits and 10 fraction bits.
        /// </summary>
        private static float HalfToFloat(ushort h)
        {
            int s = (h >> 15) & 1, e = (h >> 10) & 31, f = h & 1023;
            float v;
            // A zero exponent means zero or a subnormal, which is the fraction times 2^-24.
            if (e == 0) v = f * 5.9604645e-08f;
            else if (e == 31) v = f == 0 ? float.PositiveInfinity : float.NaN;
            else v = (1f + f / 1024f) * Mathf.Pow(2f, e - 15);
            return s == 1 ? -v : v;
        }
    }
}
