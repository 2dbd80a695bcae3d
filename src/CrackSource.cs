using UnityEngine;

namespace MaceThunderbrand
{
    /// <summary>
    /// A crack pattern: a square grid of crack strengths 0..1, where 1 lies on a bolt.
    /// </summary>
    internal class CrackMap
    {
        internal readonly int Width;
        internal readonly int Height;
        private readonly float[] cells;

        internal CrackMap(int width, int height, float[] cells)
        {
            Width = width;
            Height = height;
            this.cells = cells;
        }

        /// <summary>Crack strength at (u, v) in 0..1, read between the four nearest cells.</summary>
        internal float Sample(float u, float v)
        {
            float x = Mathf.Clamp01(u) * (Width - 1), y = Mathf.Clamp01(v) * (Height - 1);
            int x0 = (int)x, y0 = (int)y;
            int x1 = Mathf.Min(x0 + 1, Width - 1), y1 = Mathf.Min(y0 + 1, Height - 1);
            float fx = x - x0, fy = y - y0;
            float a = cells[y0 * Width + x0] + (cells[y0 * Width + x1] - cells[y0 * Width + x0]) * fx;
            float b = cells[y1 * Width + x0] + (cells[y1 * Width + x1] - cells[y1 * Width + x0]) * fx;
            return a + (b - a) * fy;
        }
    }

    /// <summary>
    /// The electric crack pattern shared by the mace heads, the gear and the skin: a web of
    /// branching bolts, built once and kept.
    /// </summary>
    internal static class CrackSource
    {
        private const int Size = 256;
        private const int Seed = 7331;

        private static CrackMap sharp;
        private static CrackMap soft;

        internal static CrackMap Get()
        {
            if (sharp == null) sharp = new CrackMap(Size, Size, Blur(Bolts(), 1));
            return sharp;
        }

        /// <summary>The same pattern with wider, dimmer cracks, for gear and skin.</summary>
        internal static CrackMap Soft()
        {
            if (soft == null)
            {
                float[] cells = Blur(Bolts(), 3);
                for (int i = 0; i < cells.Length; i++) cells[i] *= 0.8f;
                soft = new CrackMap(Size, Size, cells);
            }
            return soft;
        }

        /// <summary>Colour of a crack level 0..1: black at 0, then blue, cyan and white at 1.</summary>
        internal static Color Ramp(float level)
        {
            level = Mathf.Clamp01(level);
            if (level < 1f / 3f) return Color.Lerp(Color.black, Volt.Blue, level * 3f);
            if (level < 2f / 3f) return Color.Lerp(Volt.Blue, Volt.Cyan, level * 3f - 1f);
            return Color.Lerp(Volt.Cyan, Volt.White, level * 3f - 2f);
        }

        /// <summary>Bolts wander across the square from random starts and fork as they go.</summary>
        private static float[] Bolts()
        {
            float[] cells = new float[Size * Size];
            System.Random rng = new System.Random(Seed);
            for (int b = 0; b < 14; b++)
            {
                Bolt(cells, rng, (float)rng.NextDouble() * Size, (float)rng.NextDouble() * Size,
                     (float)(rng.NextDouble() * Mathf.PI * 2), 60 + rng.Next(60), 1f, 2);
            }
            return cells;
        }

        private static void Bolt(float[] cells, System.Random rng, float x, float y, float angle, int steps, float strength, int depth)
        {
            for (int s = 0; s < steps; s++)
            {
                angle += (float)(rng.NextDouble() - 0.5) * 0.9f;
                x += Mathf.Cos(angle) * 2f;
                y += Mathf.Sin(angle) * 2f;
                int px = ((int)Mathf.Floor(x) % Size + Size) % Size, py = ((int)Mathf.Floor(y) % Size + Size) % Size;
                Mark(cells, px, py, strength);
                if (depth > 0 && rng.NextDouble() < 0.04)
                {
                    float side = rng.NextDouble() < 0.5 ? -1f : 1f;
                    Bolt(cells, rng, x, y, angle + side * (0.5f + (float)rng.NextDouble()), steps / 3, strength * 0.75f, depth - 1);
                }
            }
        }

        private static void Mark(float[] cells, int px, int py, float strength)
        {
            for (int dy = 0; dy <= 1; dy++)
                for (int dx = 0; dx <= 1; dx++)
                {
                    int i = ((py + dy) % Size) * Size + (px + dx) % Size;
                    cells[i] = Mathf.Max(cells[i], strength);
                }
        }

        /// <summary>Box blur, doubled and capped at 1. A narrow one (radius 1) keeps each bolt's core
        /// at full strength and adds a glow around it; a wider one softens the core too.</summary>
        private static float[] Blur(float[] src, int radius)
        {
            float[] dst = new float[src.Length];
            float n = (2 * radius + 1) * (2 * radius + 1);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float sum = 0f;
                    for (int dy = -radius; dy <= radius; dy++)
                        for (int dx = -radius; dx <= radius; dx++)
                            sum += src[((y + dy + Size) % Size) * Size + (x + dx + Size) % Size];
                    float blurred = Mathf.Min(1f, sum / n * 2f);
                    dst[y * Size + x] = radius > 1 ? blurred : Mathf.Max(blurred, src[y * Size + x]);
                }
            return dst;
        }
    }
}
