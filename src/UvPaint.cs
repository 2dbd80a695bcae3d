/*
 * Converts one submesh's UV triangles into a pixel mask at a chosen resolution, so callers can
 * tell which texels of a texture the submesh covers. Rasterize scales each UV into pixel units,
 * tests pixel centres inside each triangle's pixel box with three edge cross products, and also
 * marks the pixel under each corner. Mark sets each hit and grows the inclusive bounds that the
 * caller receives.
 */
using UnityEngine;

namespace MaceThunderbrand
{
    internal static class UvPaint
    {
        /// <summary>
        /// Marks the pixels of a width x height grid whose centres lie inside the UV triangles of
        /// submesh sub (and the pixel under each corner, so thin slivers still count), and gives
        /// the inclusive bounds of the marked pixels. False when no pixel is marked.
        /// </summary>
        internal static bool Rasterize(Mesh mesh, int sub, int width, int height, out bool[] covered, out int x0, out int y0, out int x1, out int y1)
        {
            covered = new bool[width * height];
            // Bounds start inverted, so they mean "nothing marked" until Mark first grows them.
            x0 = width; y0 = height; x1 = -1; y1 = -1;
            Vector2[] uv = mesh.uv;
            int[] tris = mesh.GetTriangles(sub);
            // Without UVs the mask stays empty and the bounds stay inverted.
            if (uv == null || uv.Length == 0) return false;

            // Indices are taken three at a time; a trailing incomplete group is ignored.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector2 a = Scale(uv[tris[t]], width, height), b = Scale(uv[tris[t + 1]], width, height), c = Scale(uv[tris[t + 2]], width, height);
                // The pixel box is clamped to the grid, so triangles partly outside the 0..1 UV
                // range still work.
                int minX = Mathf.Max(0, (int)Mathf.Floor(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
                int maxX = Mathf.Min(width - 1, (int)Mathf.Floor(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
                int minY = Mathf.Max(0, (int)Mathf.Floor(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
                int maxY = Mathf.Min(height - 1, (int)Mathf.Floor(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
                // Twice the signed area; its sign gives the winding, so the inside test below
                // accepts both windings.
                float area = Cross(a, b, c);
                for (int py = minY; py <= maxY; py++)
                {
                    for (int px = minX; px <= maxX; px++)
                    {
                        Vector2 p = new Vector2(px + 0.5f, py + 0.5f);
                        float w0 = Cross(b, c, p), w1 = Cross(c, a, p), w2 = Cross(a, b, p);
                        bool inside = area >= 0f ? (w0 >= 0f && w1 >= 0f && w2 >= 0f) : (w0 <= 0f && w1 <= 0f && w2 <= 0f);
                        // A zero-area triangle marks no interior pixels; only its corners below
                        // are marked.
                        if (inside && area != 0f) Mark(covered, width, px, py, ref x0, ref y0, ref x1, ref y1);
                    }
                }
                foreach (Vector2 corner in new[] { a, b, c })
                {
                    int px = (int)Mathf.Floor(corner.x), py = (int)Mathf.Floor(corner.y);
                    // A UV of exactly 1 scales to width and falls off the grid, so that corner is
                    // skipped.
                    if (px >= 0 && px < width && py >= 0 && py < height) Mark(covered, width, px, py, ref x0, ref y0, ref x1, ref y1);
                }
            }
            return x1 >= 0;
        }

        private static Vector2 Scale(Vector2 uv, int width, int height)
        {
            return new Vector2(uv.x * width, uv.y * height);
        }

        private static float Cross(Vector2 a, Vector2 b, Vector2 p)
        {
            // Positive when p lies to the left of the line from a to b.
            return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
        }

        private static void Mark(bool[] covered, int width, int px, int py, ref int x0, ref int y0, ref int x1, ref int y1)
        {
            covered[py * width + px] = true;
            if (px < x0) x0 = px;
            if (py < y0) y0 = py;
            if (px > x1) x1 = px;
            if (py > y1) y1 = py;
        }
    }
}
