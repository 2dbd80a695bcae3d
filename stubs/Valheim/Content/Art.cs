// Stand-in for the game (assembly_valheim): placeholder art (flat-colour textures, lit materials, box and cylinder meshes).
using System.Collections.Generic;
using UnityEngine;

namespace ValheimStandIn
{
    /// <summary>A rectangle of UV space: (U0, V0) to (U1, V1).</summary>
    public struct UvArea
    {
        public float U0, V0, U1, V1;
        public UvArea(float u0, float v0, float u1, float v1) { U0 = u0; V0 = v0; U1 = u1; V1 = v1; }
        public static readonly UvArea All = new UvArea(0f, 0f, 1f, 1f);
        public static readonly UvArea Left = new UvArea(0f, 0f, 0.5f, 1f);
        public static readonly UvArea Right = new UvArea(0.5f, 0f, 1f, 1f);
        public Vector2 At(float u, float v) { return new Vector2(U0 + (U1 - U0) * u, V0 + (V1 - V0) * v); }
    }

    /// <summary>Collects boxes and cylinders (each into a submesh and a UV area) into one mesh.</summary>
    public sealed class MeshBuilder
    {
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<List<int>> subs = new List<List<int>>();

        List<int> Sub(int i)
        {
            while (subs.Count <= i) subs.Add(new List<int>());
            return subs[i];
        }

        int Vert(Vector3 p, Vector3 n, Vector2 uv)
        {
            verts.Add(p);
            normals.Add(n);
            uvs.Add(uv);
            return verts.Count - 1;
        }

        /// <summary>A cylinder along the local +Y from `bottom` (then turned by `rot` about `bottom`),
        /// with rings along its length so its width can be read slice by slice.</summary>
        public MeshBuilder Cylinder(Vector3 bottom, Quaternion rot, float radius, float height, int sides, int rings, UvArea area, int sub)
        {
            List<int> tris = Sub(sub);
            rings = Mathf.Max(1, rings);
            // The side takes the upper 80% of the area; the two caps share the lowest 20%.
            int start = verts.Count;
            for (int i = 0; i <= rings; i++)
            {
                float y = height * i / rings;
                for (int j = 0; j <= sides; j++)
                {
                    float a = Mathf.PI * 2f * j / sides;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vert(bottom + rot * (dir * radius + Vector3.up * y), rot * dir, area.At((float)j / sides, 0.2f + 0.8f * i / rings));
                }
            }
            int row = sides + 1;
            for (int i = 0; i < rings; i++)
            {
                for (int j = 0; j < sides; j++)
                {
                    int a = start + i * row + j, b = a + row;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }
            }
            for (int cap = 0; cap < 2; cap++)
            {
                float y = cap == 0 ? 0f : height;
                Vector3 n = rot * (cap == 0 ? Vector3.down : Vector3.up);
                float cu = cap == 0 ? 0.25f : 0.75f;
                int center = Vert(bottom + rot * (Vector3.up * y), n, area.At(cu, 0.1f));
                for (int j = 0; j <= sides; j++)
                {
                    float a = Mathf.PI * 2f * j / sides;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vert(bottom + rot * (dir * radius + Vector3.up * y), n, area.At(cu + 0.24f * dir.x, 0.1f + 0.09f * dir.z));
                }
                for (int j = 0; j < sides; j++)
                {
                    int a = center + 1 + j;
                    if (cap == 0) { tris.Add(center); tris.Add(a); tris.Add(a + 1); }
                    else { tris.Add(center); tris.Add(a + 1); tris.Add(a); }
                }
            }
            return this;
        }

        /// <summary>An axis-aligned box (turned by `rot` about its centre); each face gets a cell of a
        /// 3 x 2 grid in the UV area.</summary>
        public MeshBuilder Box(Vector3 center, Quaternion rot, Vector3 size, UvArea area, int sub)
        {
            List<int> tris = Sub(sub);
            Vector3 h = size * 0.5f;
            Vector3[] faceN = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = faceN[f];
                Vector3 u = f < 2 ? Vector3.forward : Vector3.right;
                Vector3 v = f >= 2 && f < 4 ? Vector3.forward : Vector3.up;
                if (f == 0 || f == 3 || f == 5) u = -u;
                float cu = (f % 3) / 3f, cv = (f / 3) / 2f;
                int s = verts.Count;
                for (int k = 0; k < 4; k++)
                {
                    float su = (k == 1 || k == 2) ? 1f : -1f, sv = k >= 2 ? 1f : -1f;
                    Vector3 p = Vector3.Scale(n + u * su + v * sv, h);
                    Vert(center + rot * p, rot * n, area.At(cu + (su * 0.5f + 0.5f) / 3f, cv + (sv * 0.5f + 0.5f) / 2f));
                }
                tris.Add(s); tris.Add(s + 2); tris.Add(s + 1);
                tris.Add(s); tris.Add(s + 3); tris.Add(s + 2);
            }
            return this;
        }

        public Mesh Build(string name)
        {
            Mesh m = new Mesh();
            m.name = name;
            m.vertices = verts.ToArray();
            m.normals = normals.ToArray();
            m.uv = uvs.ToArray();
            m.subMeshCount = Mathf.Max(1, subs.Count);
            for (int i = 0; i < subs.Count; i++) m.SetTriangles(subs[i].ToArray(), i);
            m.RecalculateBounds();
            return m;
        }
    }

    public static class Art
    {
        public static Shader Lit { get { return Shader.Find("Standard"); } }

        /// <summary>A square texture of one colour.</summary>
        public static Texture2D Flat(string name, Color c, int size = 32)
        {
            return Split(name, c, c, size);
        }

        /// <summary>A square texture whose left half is `left` and right half `right` (the weapon
        /// models lay their handle on the left half of UV space and the head on the right).</summary>
        public static Texture2D Split(string name, Color left, Color right, int size = 64)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.name = name;
            Color32 a = left, b = right;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) px[y * size + x] = x < size / 2 ? a : b;
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        /// <summary>A material on the game's lit shader with the texture as _MainTex.</summary>
        public static Material Material(string name, Texture2D tex)
        {
            Material m = new Material(Lit);
            m.name = name;
            m.SetTexture("_MainTex", tex);
            m.SetColor("_Color", Color.white);
            return m;
        }

        public static Material Material(string name, Color c)
        {
            return Material(name, Flat(name + "_tex", c));
        }

        public static Mesh MakeNonReadable(Mesh mesh)
        {
            mesh.UploadMeshData(true);
            return mesh;
        }

        public static Mesh Box(string name, Vector3 center, Vector3 size)
        {
            return new MeshBuilder().Box(center, Quaternion.identity, size, UvArea.All, 0).Build(name);
        }

        public static Mesh Cylinder(string name, Vector3 bottom, Quaternion rot, float radius, float height, int sides = 12, int rings = 1)
        {
            return new MeshBuilder().Cylinder(bottom, rot, radius, height, sides, rings, UvArea.All, 0).Build(name);
        }

        /// <summary>A weapon model along +Y: a handle from y = -grip to the head, then a wider head
        /// at the top end. The handle's UVs are on the left half, the head's on the right half;
        /// with `twoParts` the head is submesh 1. `headSides` 4 makes a square head, more a round one.
        /// Returns the y where the head begins.</summary>
        public static Mesh Weapon(string name, float handleLen, float handleRadius, float headLen, float headRadius,
                                  int headSides, bool twoParts, out float headStart, float grip = 0.1f)
        {
            headStart = handleLen - grip;
            MeshBuilder b = new MeshBuilder();
            // Rings about every 4 cm, so the width along the handle can be measured.
            b.Cylinder(new Vector3(0f, -grip, 0f), Quaternion.identity, handleRadius, handleLen, 8,
                       Mathf.Max(2, Mathf.CeilToInt(handleLen / 0.04f)), UvArea.Left, 0);
            b.Cylinder(new Vector3(0f, headStart, 0f), Quaternion.Euler(0f, 45f, 0f), headRadius, headLen, headSides,
                       Mathf.Max(2, Mathf.CeilToInt(headLen / 0.04f)), UvArea.Right, twoParts ? 1 : 0);
            return b.Build(name);
        }
    }
}
