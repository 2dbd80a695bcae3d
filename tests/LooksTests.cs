using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimStandIn;
using Xunit;

namespace MaceThunderbrand.Tests
{
    [Collection("game")]
    public class LooksTests
    {
        private readonly GameFixture game;
        public LooksTests(GameFixture game) { this.game = game; }

        static Transform Attach(Mesh mesh, Material[] mats, bool flipped = false)
        {
            Transform attach = new GameObject("attach").transform;
            attach.SetParent(new GameObject("TestMace").transform, false);
            GameObject model = new GameObject("model");
            model.transform.SetParent(attach, false);
            if (flipped) model.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterials = mats;
            return attach;
        }

        static Mesh Weapon(bool readable)
        {
            Mesh m = Art.Weapon("test_mace", 0.6f, 0.025f, 0.22f, 0.1f, 8, true, out _);
            return readable ? m : Art.MakeNonReadable(m);
        }

        // Lit emission pixels of a map: all must be in the head's UV half (right) or the handle's (left, up to the
        // pixel its corners on u = 0.5 fall in).
        static int Lit(Texture2D map, bool right)
        {
            Color32[] px = map.GetPixels32();
            int lit = 0;
            for (int i = 0; i < px.Length; i++)
                if (px[i].r + px[i].g + px[i].b > 0) { Assert.True(right ? i % map.width >= map.width / 2 : i % map.width <= map.width / 2); lit++; }
            return lit;
        }

        [Fact]
        public void ForgedMaceGlowsOnlyOnItsHead()
        {
            GameObject mace = ObjectDB.instance.GetItemPrefab("MaceIron_Thunderbrand"), baseMace = ObjectDB.instance.GetItemPrefab("MaceIron");
            MeshFilter handle = mace.transform.Find("attach").GetComponent<MeshFilter>(), original = baseMace.transform.Find("attach").GetComponent<MeshFilter>();
            MeshFilter glow = handle.transform.Find("ThunderbrandHeadGlow").GetComponent<MeshFilter>();
            // The base's non-readable mesh was read back and split: head triangles on the child, the rest kept.
            Assert.False(original.sharedMesh.isReadable);
            Assert.True(glow.sharedMesh.GetTriangles(1).Length > 0);
            Assert.Equal(MeshReadback.MakeReadable(original.sharedMesh).triangles.Length, handle.sharedMesh.triangles.Length + glow.sharedMesh.triangles.Length);
            Material[] mats = glow.GetComponent<MeshRenderer>().sharedMaterials;
            Texture2D headMap = (Texture2D)mats[1].GetTexture("_EmissionMap");
            Assert.True(Lit(headMap, true) > 0);
            // Bright cracks over the dim base glow.
            Assert.Contains(headMap.GetPixels32(), p => p.b > 60);
            Assert.Contains(headMap.GetPixels32(), p => p.b > 0 && p.b < 30);
            Lit((Texture2D)mats[0].GetTexture("_EmissionMap"), false);
            // The base mace keeps its mesh and plain materials.
            Assert.All(original.GetComponent<MeshRenderer>().sharedMaterials, m => Assert.Null(m.GetTexture("_EmissionMap")));
            Assert.Null(original.transform.Find("ThunderbrandHeadGlow"));
            Assert.Null(handle.GetComponent<MeshRenderer>().sharedMaterials[1].GetTexture("_EmissionMap"));

            // A non-readable model splits exactly as the same model readable does.
            Material[] plain = { Art.Material("a", new Color(0.5f, 0.5f, 0.5f)), Art.Material("b", Color.white) };
            MethodInfo glowHead = typeof(Plugin).GetMethod("GlowHeadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
            Mesh[] heads = new Mesh[2];
            for (int k = 0; k < 2; k++)
            {
                Transform attach = Attach(Weapon(k == 0), plain);
                Plugin.HeadInfo head = MaceShape.Read(attach, 0.55f).Head(0.7f);
                Assert.Equal(1, glowHead.Invoke(Plugin.Instance, new object[] { attach, head }));
                heads[k] = attach.Find("model/ThunderbrandHeadGlow").GetComponent<MeshFilter>().sharedMesh;
                Object.DestroyImmediate(attach.root.gameObject);
            }
            for (int s = 0; s < 2; s++) Assert.Equal(heads[0].GetTriangles(s), heads[1].GetTriangles(s));
            // The GPU copy holds the UVs as Float16.
            Assert.All(heads[0].uv.Zip(heads[1].uv), p => Assert.True((p.First - p.Second).magnitude < 0.001f));

            // The copy in the hand shows arcs (no more than ArcCount), live head sparks and a lit light.
            Player player = game.Host.Player;
            try
            {
                game.Host.Do("equip MaceIron_Thunderbrand");
                game.Host.Do("wait 1");
                ThunderbrandHead held = player.GetComponent<VisEquipment>().m_rightHand.GetComponentInChildren<ThunderbrandHead>();
                Assert.InRange(held.GetComponentsInChildren<LineRenderer>().Count(l => l.enabled && l.name == "Core"), 1, Plugin.ArcCount.Value);
                Assert.True(held.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == "ThunderbrandHeadSparks").particleCount > 0);
                Assert.True(held.GetComponentInChildren<Light>().intensity > 0f);
            }
            finally
            {
                player.UnequipItem(player.m_rightItem, false);
                Engine.Run(2f);
            }
        }

        [Fact]
        public void MaceShapeFindsTheWideEndAndWhereTheHeadBegins()
        {
            Material[] mats = { Art.Material("a", new Color(0.5f, 0.5f, 0.5f)), Art.Material("b", Color.white) };
            Transform up = Attach(Weapon(true), mats), down = Attach(Weapon(true), mats, true);
            Transform plain = Attach(Art.Cylinder("rod", Vector3.zero, Quaternion.identity, 0.03f, 1f, 8, 25), mats);
            MaceShape a = MaceShape.Read(up, 0.55f), b = MaceShape.Read(down, 0.55f), c = MaceShape.Read(plain, 0.4f);
            // Handle 0.6 m from y = -0.1, head from 0.5 to 0.72: the head starts at slice 17 of 24.
            Assert.Equal(1f, a.TipSign);
            Assert.Equal(-1f, b.TipSign);
            Assert.True(a.Measured && b.Measured);
            Assert.Equal(17f / 24f, a.Start, 3);
            Assert.Equal(a.Start, b.Start, 3);
            // Ends alike: the head end is the high one and the start the given one, unless a trail says otherwise.
            Assert.Equal(1f, c.TipSign);
            Assert.False(c.Measured);
            Assert.Equal(0.4f, c.Start);
            Transform trail = new GameObject("trail").transform;
            trail.SetParent(new GameObject("equiped").transform, false);
            trail.parent.SetParent(plain, false);
            new GameObject("base").transform.SetParent(trail, false);
            new GameObject("tip").transform.SetParent(trail, false);
            trail.Find("tip").localPosition = new Vector3(0f, -0.8f, 0f);
            Assert.Equal(-1f, MaceShape.Read(plain, 0.4f).TipSign);
            Plugin.HeadInfo head = a.Head(0.75f);
            Assert.True(head.Base.y > 0.5f && head.Tip.y > head.Base.y && head.Points.Length == 40);
            foreach (Transform t in new[] { up, down, plain }) Object.DestroyImmediate(t.root.gameObject);
        }

        static Mesh Uvs(params Vector2[] uv)
        {
            Mesh m = new Mesh();
            m.vertices = uv.Select(u => new Vector3(u.x, u.y, 0f)).ToArray();
            m.uv = uv;
            m.triangles = Enumerable.Range(0, uv.Length).ToArray();
            return m;
        }

        [Fact]
        public void UvPaintMarksTheTrianglesAndTheirCorners()
        {
            // Centres with x + y <= 3 (10 pixels) plus the corner pixels (4, 0) and (0, 4); either winding.
            foreach (Mesh m in new[] { Uvs(new Vector2(0f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 0.5f)), Uvs(new Vector2(0f, 0f), new Vector2(0f, 0.5f), new Vector2(0.5f, 0f)) })
            {
                Assert.True(UvPaint.Rasterize(m, 0, 8, 8, out bool[] cov, out int x0, out int y0, out int x1, out int y1));
                Assert.Equal(12, cov.Count(c => c));
                Assert.True(cov[4] && cov[4 * 8] && cov[3] && !cov[5] && !cov[8 + 3]);
                Assert.Equal((0, 0, 4, 4), (x0, y0, x1, y1));
            }
            // A sliver between pixel centres still marks its corners' pixels.
            Assert.True(UvPaint.Rasterize(Uvs(new Vector2(0.6f, 0.1f), new Vector2(0.61f, 0.1f), new Vector2(0.6f, 0.9f)), 0, 8, 8, out bool[] s, out int sx0, out int sy0, out int sx1, out int sy1));
            Assert.Equal(2, s.Count(c => c));
            Assert.Equal((4, 0, 4, 7), (sx0, sy0, sx1, sy1));
            // Nothing inside the grid, or no UVs at all: nothing to paint.
            Assert.False(UvPaint.Rasterize(Uvs(new Vector2(1.2f, 1.2f), new Vector2(1.5f, 1.2f), new Vector2(1.2f, 1.5f)), 0, 8, 8, out _, out _, out _, out _, out _));
            Mesh bare = new Mesh { vertices = new Vector3[3], triangles = new[] { 0, 1, 2 } };
            Assert.False(UvPaint.Rasterize(bare, 0, 8, 8, out _, out _, out _, out _, out _));
        }

        static int Sum(Color32 c) { return c.r + c.g + c.b; }

        [Fact]
        public void CrackPaintTilesThePatternOverTheCoveredArea()
        {
            // A pattern that brightens steadily along u, on a quad covering the whole texture.
            float[] cells = new float[64 * 64];
            for (int i = 0; i < cells.Length; i++) cells[i] = 0.25f + 0.75f * (i % 64) / 63f;
            CrackMap ramp = new CrackMap(64, 64, cells);
            Mesh quad = Uvs(new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f));
            Texture2D big = new Texture2D(256, 128) { name = "big" }, small = new Texture2D(64, 64);
            Texture2D one = CrackPaint.Build(big, quad, 0, ramp, Color.black, 1f, 1f, 64);
            // Only shrinks, keeping the shape; a smaller texture keeps its size.
            Assert.Equal((64, 32, "big_thunderbrand_crack"), (one.width, one.height, one.name));
            Color32[] Tiled(float tiles) => CrackPaint.Build(small, quad, 0, ramp, Color.black, 1f, tiles, 512).GetPixels32();
            Assert.Equal(64 * 64, Tiled(1f).Length);
            // Turns of the brightness along the middle row: one per mirrored tile edge.
            int Turns(float tiles)
            {
                Color32[] px = Tiled(tiles);
                int turns = 0, last = 0;
                for (int x = 32 * 64 + 1; x < 33 * 64; x++)
                {
                    int d = System.Math.Sign(Sum(px[x]) - Sum(px[x - 1]));
                    if (d != 0 && last != 0 && d != last) turns++;
                    if (d != 0) last = d;
                }
                return turns;
            }
            // One tile spans the covered width, less counts as one, four turn about four times; a period is never
            // under 4 pixels (64 / 16).
            Assert.Equal(0, Turns(1f));
            Assert.Equal(Tiled(1f), Tiled(0.2f));
            Assert.InRange(Turns(4f), 3, 4);
            Assert.InRange(Turns(16f), 12, 16);
            Assert.Equal(Tiled(16f), Tiled(100f));
            // Pixels outside the UV triangles stay black.
            Mesh half = Uvs(new Vector2(0f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, 1f));
            Color32[] hp = CrackPaint.Build(small, half, 0, ramp, new Color(0.1f, 0.1f, 0.1f), 1f, 1f, 512).GetPixels32();
            for (int i = 0; i < hp.Length; i++) Assert.True(i % 64 > 32 ? Sum(hp[i]) + hp[i].a == 0 : i % 64 < 32 ? Sum(hp[i]) > 0 : true);
        }

        [Fact]
        public void MeshReadbackDecodesTheGpuCopy()
        {
            Mesh m = new Mesh { name = "rb" };
            m.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(1.5f, -2f, 3.25f), new Vector3(0f, 1f, 0f), new Vector3(1f, 1f, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(0.25f, 0.5f), new Vector2(1f, 0.125f), new Vector2(0.3333f, 1f) };
            m.colors = new[] { new Color(1f, 0f, 0f), new Color(0.2f, 0.4f, 0.6f, 0.8f), Color.white, Color.clear };
            m.subMeshCount = 2;
            m.SetTriangles(new[] { 0, 1, 2 }, 0);
            m.SetTriangles(new[] { 1, 3, 2 }, 1);
            m.UploadMeshData(true);
            Mesh r = MeshReadback.MakeReadable(m);
            Assert.Equal(new Vector3(1.5f, -2f, 3.25f), r.vertices[1]);
            // Float16 UVs: exact where a half can hold the value, within a half's step where not.
            Assert.Equal(new Vector2(0.25f, 0.5f), r.uv[1]);
            Assert.Equal(0.3333f, r.uv[3].x, 3);
            // UNorm8 colours: within 1/255.
            Assert.Equal(0.4f, r.colors[1].g, 2);
            Assert.Equal(0.8f, r.colors[1].a, 2);
            Assert.Equal(new[] { 1, 3, 2 }, r.GetTriangles(1));
            Assert.Same(r, MeshReadback.MakeReadable(m));

            // 32-bit indices past 65535.
            Mesh wide = new Mesh { indexFormat = IndexFormat.UInt32 };
            wide.vertices = new Vector3[70000];
            wide.triangles = new[] { 0, 69999, 65536 };
            wide.UploadMeshData(true);
            Mesh w = MeshReadback.MakeReadable(wide);
            Assert.Equal(IndexFormat.UInt32, w.indexFormat);
            Assert.Equal(new[] { 0, 69999, 65536 }, w.triangles);

            // A GPU submesh that reaches past the index buffer is refused.
            Mesh bad = new Mesh { name = "bad", vertices = new Vector3[3], triangles = new[] { 0, 1, 2 } };
            bad.UploadMeshData(true);
            object gpu = typeof(Mesh).GetField("m_Gpu", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bad);
            SubMeshDescriptor[] subs = (SubMeshDescriptor[])gpu.GetType().GetField("subs").GetValue(gpu);
            subs[0].indexCount = 6;
            Assert.Null(MeshReadback.MakeReadable(bad));
        }
    }
}
