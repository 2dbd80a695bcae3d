/*
 * Paints a glowing crack pattern into an emission texture for each material slot of a renderer and
 * swaps in cloned materials that use it. Build asks UvPaint.Rasterize which pixels of a downscaled
 * texture one submesh covers, then fills only those pixels from a rotated, mirrored tiling of the
 * CrackMap, colored by CrackSource.Ramp. Apply walks every renderer under a root, gets a readable
 * mesh, calls Build once per material, mesh and slot through the caller's cache, and assigns the
 * clones. Clones and textures are flagged to survive unused-asset unloads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MaceThunderbrand
{
    internal static class CrackPaint
    {
        /// <summary>
        /// Crack samples at or below this map to ramp level 0, and the rest is stretched over 0..1:
        /// a sample of 0.625 gives (0.625 - 0.25) / 0.75 = 0.5.
        /// </summary>
        private const float Cut = 0.25f;

        internal static Texture2D Build(Texture baseTex, Mesh mesh, int sub, CrackMap crack, Color baseGlow, float strength, float tiles, int maxSize)
        {
            if (baseTex == null || mesh == null || crack == null) return null;
            // Scales the longest side down to maxSize and never up: a 2048x1024 base with maxSize
            // 512 gives s = 0.25 and a 512x256 texture, with each side at least 2.
            float s = Mathf.Min(1f, maxSize / (float)Mathf.Max(baseTex.width, baseTex.height));
            int tw = Mathf.Max(2, Mathf.RoundToInt(baseTex.width * s));
            int th = Mathf.Max(2, Mathf.RoundToInt(baseTex.height * s));

            bool[] covered; int x0, x1, y0, y1;
            // Gives a per-pixel coverage mask indexed py * tw + px and the bounding box of covered
            // pixels, which limits the loops below.
            if (!UvPaint.Rasterize(mesh, sub, tw, th, out covered, out x0, out y0, out x1, out y1)) return null;

            float bw = x1 - x0 + 1;
            // One pattern period in pixels spans the box width divided by tiles: width 300 with
            // tiles 3 gives 100, with a 4-pixel floor and tiles below 1 treated as 1.
            float periodU = Mathf.Max(4f, bw / Mathf.Max(1f, tiles));
            // The V period follows the crack map's own aspect ratio, so cracks are not stretched.
            float periodV = periodU * crack.Height / crack.Width;
            float cx = (x0 + x1) * 0.5f, cy = (y0 + y1) * 0.5f;
            // The sampling frame is rotated by a fixed 0.45 radians about the box centre.
            float ca = Mathf.Cos(0.45f), sa = Mathf.Sin(0.45f);

            // Pixels outside the mask stay transparent black and so add no emission.
            Color32[] pixels = new Color32[tw * th];
            for (int py = y0; py <= y1; py++)
            {
                for (int px = x0; px <= x1; px++)
                {
                    int i = py * tw + px;
                    if (!covered[i]) continue;
                    float dx = px + 0.5f - cx, dy = py + 0.5f - cy;
                    float u = dx * ca - dy * sa, v = dx * sa + dy * ca;
                    // PingPong mirrors every other tile, so sample values stay continuous across
                    // tile edges, and the +0.5 puts the box centre at the middle of the map.
                    float su = Mathf.PingPong(u / periodU + 0.5f, 1f), sv = Mathf.PingPong(v / periodV + 0.5f, 1f);
                    float level = Mathf.Clamp01((crack.Sample(su, sv) - Cut) / (1f - Cut));
                    Color ramp = CrackSource.Ramp(level);
                    // Each channel is ramp times strength plus the base glow, clamped into a byte;
                    // alpha is always opaque.
                    pixels[i] = new Color32(ToByte(ramp.r * strength + baseGlow.r), ToByte(ramp.g * strength + baseGlow.g), ToByte(ramp.b * strength + baseGlow.b), 255);
                }
            }

            Texture2D tex = new Texture2D(tw, th, TextureFormat.RGBA32, true);
            tex.name = baseTex.name + "_thunderbrand_crack";
            tex.SetPixels32(pixels);
            // Regenerates mipmaps and then releases the CPU copy, so these pixels cannot be read
            // or rewritten later.
            tex.Apply(true, true);
            tex.wrapMode = baseTex.wrapMode;
            tex.filterMode = baseTex.filterMode;
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        private static byte ToByte(float v) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f); }

        internal static int Apply(Transform root, CrackMap crack, Dictionary<string, Material> cache, Color baseGlow, float strength, float tiles, int maxSize, string tag)
        {
            int hit = 0;
            // The true argument includes inactive children.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer rend in renderers)
            {
                // Particle and line renderers, and anything under a particle system, are left
                // alone.
                if (rend is ParticleSystemRenderer || rend is LineRenderer || rend.GetComponentInParent<ParticleSystem>() != null) continue;
                Mesh sharedMesh = null;
                if (rend is SkinnedMeshRenderer smr) sharedMesh = smr.sharedMesh;
                else if (rend is MeshRenderer) { MeshFilter mf = rend.GetComponent<MeshFilter>(); sharedMesh = mf != null ? mf.sharedMesh : null; }
                if (sharedMesh == null) continue;

                Mesh mesh = sharedMesh;
                if (!mesh.isReadable)
                {
                    // The readable copy is used only for rasterizing; the cache key below still
                    // uses the original shared mesh.
                    mesh = MeshReadback.MakeReadable(sharedMesh);
                    if (mesh == null) { Plugin.Log.LogWarning("[" + tag + "] mesh " + sharedMesh.name + " could not be read back; no electric cracks on it."); continue; }
                }

                Material[] mats = rend.sharedMaterials;
                Material[] repl = new Material[mats.Length];
                bool any = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    repl[i] = mats[i];
                    Material m = mats[i];
                    if (m == null || m.mainTexture == null) continue;
                    // Slots with no matching submesh, or whose shader has no _EmissionMap, keep
                    // their material.
                    if (i >= mesh.subMeshCount || !m.HasProperty("_EmissionMap")) continue;

                    string key = m.GetInstanceID() + "|" + sharedMesh.GetInstanceID() + "|" + i;
                    Material glow;
                    if (!cache.TryGetValue(key, out glow))
                    {
                        glow = null;
                        Texture2D tex = Build(m.mainTexture, mesh, i, crack, baseGlow, strength, tiles, maxSize);
                        if (tex != null)
                        {
                            glow = new Material(m);
                            glow.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                            glow.EnableKeyword("_EMISSION");
                            glow.SetTexture("_EmissionMap", tex);
                            if (glow.HasProperty("_EmissionColor")) glow.SetColor("_EmissionColor", Color.white);
                        }
                        // A failed Build is cached as null, so that combination is not retried,
                        // and a success is reused by every renderer with the same material, mesh
                        // and slot.
                        cache[key] = glow;
                    }
                    if (glow != null) { repl[i] = glow; any = true; }
                }
                // Materials are only reassigned when at least one slot changed; the return value
                // counts those renderers.
                if (any) { rend.sharedMaterials = repl; hit++; }
            }
            return hit;
        }
    }
}
