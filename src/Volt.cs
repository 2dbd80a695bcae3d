using UnityEngine;

namespace MaceThunderbrand
{
    // The look of the two effects, in one place.
    //
    // Particles are drawn billboarded: each one's quad always faces the camera. A spark flung straight at the
    // camera would shrink to a point that way, so sparks take their width across their own travel instead (the
    // stretched mode in NewSystem below).
    internal static class Volt
    {
        // The electricity's colours.
        internal static readonly Color White = new Color(0.94f, 0.98f, 1.00f, 1.00f);
        /// <summary>
        /// Together with White and Blue these are the gradient's keys, from hottest to coolest.
        /// </summary>
        internal static readonly Color Cyan = new Color(0.45f, 0.82f, 1.00f, 1.00f);
        internal static readonly Color Blue = new Color(0.18f, 0.38f, 1.00f, 1.00f);

        /// <summary>
        /// A pale blue, so the flash tints the scene in the bolt's own colour.
        /// </summary>
        internal static readonly Color LightColor = new Color(0.55f, 0.75f, 1.00f, 1.00f);

        private static Shader shader;
        private static bool shaderTried;
        private static bool shaderPicked;

        private static Material particleMaterial;
        private static Material lineMaterial;

        private static Texture2D glowTexture;
        private static Texture2D boltTexture;

        internal static bool Ready { get { return ParticleMaterial() != null; } }

        private static Shader PickShader()
        {
            // The search runs once; a null result is cached too, so a failed lookup is not
            // repeated every frame.
            if (shaderTried) return shader;
            shaderTried = true;

            // Tried in order; the first one found wins.
            string[] candidates = { "Legacy Shaders/Particles/Additive", "Particles/Additive",
                                    "Mobile/Particles/Additive", "Sprites/Default" };
            foreach (string name in candidates)
            {
                Shader s = null;
                // Any exception from Find counts as not found, and the next candidate is tried.
                try { s = Shader.Find(name); } catch (System.Exception) { s = null; }
                if (s != null)
                {
                    shader = s;
                    // Tells MakeMaterial that the shader came from the list above and not from the
                    // game's material.
                    shaderPicked = true;
                    Plugin.Verbose("[Volt] drawing the electricity with the shader '" + name + "'");
                    return s;
                }
            }

            // No shader found by name, so rather than inventing one we borrow the game's own material when it
            // is loaded.
            Plugin.Verbose("[Volt] none of the usual particle shaders was found by name; borrowing the " +
                           "game's own flame material instead");
            // A null here makes MakeMaterial fall back to Plugin.SparkMaterial, and to no material
            // at all if that is not loaded.
            return null;
        }

        private static Material MakeMaterial(string name, Texture2D tex)
        {
            Material m = null;
            Shader s = PickShader();
            if (s != null) m = new Material(s);
            else if (Plugin.SparkMaterial != null) m = new Material(Plugin.SparkMaterial);
            // While neither a shader nor the game's material is available, callers get null and
            // draw nothing.
            if (m == null) return null;

            m.name = name;
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset; // kept loaded for the whole session

            // Our own texture, under whichever name the shader reads it.
            foreach (string prop in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
                if (m.HasProperty(prop)) m.SetTexture(prop, tex);

            // Our own shader has no idea how bright to mean "additive", so it gets one dialled in here. Borrowed
            // materials keep only the game's own tint.
            if (shaderPicked && s != null)
            {
                // For legacy additive particle shaders, a 0.5 grey is the neutral tint that leaves
                // the texture's own brightness as it is.
                if (m.HasProperty("_TintColor"))      m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                else if (m.HasProperty("_Color"))     m.SetColor("_Color", Color.white);
            }

            return m;
        }

        internal static Material ParticleMaterial()
        {
            // Built once and shared by every system; a null result is retried on the next call.
            if (particleMaterial != null) return particleMaterial;
            particleMaterial = MakeMaterial("ThunderbrandSpark", GlowTexture());
            return particleMaterial;
        }

        internal static Material LineMaterial()
        {
            if (lineMaterial != null) return lineMaterial;
            lineMaterial = MakeMaterial("ThunderbrandBolt", BoltTexture());
            return lineMaterial;
        }

        // ---- textures -----------------------------------------------------------------------------------

        private static byte ToByte(float v) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f); }

        // One soft round blob, white on transparent - so the emitter's own colour gradient is what actually
        // gives each spark its colour.
        private static Texture2D GlowTexture()
        {
            if (glowTexture != null) return glowTexture;

            // 64x64 is enough, as the blob is smooth and is only ever drawn small.
            const int n = 64;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Maps 0..63 to -1..1, so d is 0 at the centre and 1 at the middle of an edge.
                    float ux = (x / (float)(n - 1) - 0.5f) * 2f;
                    float uy = (y / (float)(n - 1) - 0.5f) * 2f;
                    float d = Mathf.Sqrt(ux * ux + uy * uy);

                    // A bright core with a wider falloff behind it; the last factor takes the very edges to
                    // zero, which is what keeps additive stacking from flaring.
                    float core = Mathf.Exp(-d * d * 30f);
                    float haze = Mathf.Exp(-d * d * 5f) * 0.4f;
                    // At d = 1 the edge factor is 0.30, and from d = 1.3 outward, the corners, it
                    // is 0.
                    float a = Mathf.Clamp01(core + haze) * Mathf.Clamp01(1.30f - d);

                    // White in every pixel, so only the alpha is carried; the colour comes from
                    // the particle's own tint.
                    px[y * n + x] = new Color32(255, 255, 255, ToByte(a));
                }
            }

            tex.SetPixels32(px);
            tex.Apply(false, false);
            glowTexture = tex;
            return tex;
        }

        // A vertical strip for the beam: bright along its middle, feathered up its width. Four pixels is plenty,
        // because the strip is stretched along its length and only ever read as 1D falloff.
        private static Texture2D BoltTexture()
        {
            if (boltTexture != null) return boltTexture;

            const int w = 4, h = 64;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                float across = Mathf.Abs(y / (float)(h - 1) - 0.5f) * 2f; // 0 at the middle, 1 at the edge
                // At the middle a = 1; at the edge exp(-7) times 0.15 is about 0.0001, so it
                // rounds to alpha 0.
                float a = Mathf.Exp(-across * across * 7f) * Mathf.Clamp01(1.15f - across);
                for (int x = 0; x < w; x++) px[y * w + x] = new Color32(255, 255, 255, ToByte(a));
            }

            tex.SetPixels32(px);
            tex.Apply(false, false);
            boltTexture = tex;
            return tex;
        }

        // white -> cyan -> blue over a spark's life, fading out over the last stretch.
        internal static Gradient SparkGradient()
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(White, 0f), new GradientColorKey(Cyan, 0.35f), new GradientColorKey(Blue, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.75f, 0.45f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // ---- bolts --------------------------------------------------------------------------------------

        // A zigzag from "a" to "b": zero at both ends and displaced soft in the middle, with the jaggedness
        // low-passed so the bolt bends rather than stepping. The wobble only ever goes across the line, never
        // along it, and `jitter` is how far from straight it may stray.
        internal static void FillBolt(Vector3[] pts, Vector3 a, Vector3 b, float jitter)
        {
            int n = pts.Length;
            // A single point or an empty array has no line to draw, so it is left untouched.
            if (n < 2) return;

            Vector3 axis = b - a;
            float len = axis.magnitude;
            pts[0] = a;
            pts[n - 1] = b;
            // With the ends on top of each other there is no direction to bend across, so every
            // point collapses onto a.
            if (len < 1e-4f)
            {
                for (int i = 1; i < n - 1; i++) pts[i] = a;
                return;
            }

            Vector3 dir = axis / len;
            // Swaps the helper axis when the bolt is near vertical, so the cross product cannot
            // fall to zero.
            Vector3 up = Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up;
            Vector3 side = Vector3.Cross(dir, up).normalized;
            Vector3 other = Vector3.Cross(dir, side);

            float js = 0f, jo = 0f;
            for (int i = 1; i < n - 1; i++)
            {
                float t = (float)i / (n - 1);
                // The sine is 0 at both ends and 1 at the middle, so the ends stay fixed on a and
                // b.
                float weight = Mathf.Sin(t * Mathf.PI);

                // Keeping 45% of the last offset smooths the walk, and the clamp limits the stray
                // to 1.6 times jitter.
                js = Mathf.Clamp(js * 0.45f + Random.Range(-1f, 1f), -1.6f, 1.6f);
                jo = Mathf.Clamp(jo * 0.45f + Random.Range(-1f, 1f), -1.6f, 1.6f);

                pts[i] = a + axis * t + (side * js + other * jo) * (jitter * weight);
            }
        }

        // ---- particles ----------------------------------------------------------------------------------

        // `stretch` draws each spark as a camera-aligned band along its own travel (ParticleSystemRenderMode.Stretch):
        // a weapon tip flung straight at the camera would otherwise shrink to one point and vanish.
        internal static ParticleSystem NewSystem(Transform parent, string name, bool stretch)
        {
            Material mat = ParticleMaterial();
            if (mat == null) return null;

            GameObject go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Cleared before setup, so nothing is emitted while the modules are still being
            // changed.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            if (stretch)
            {
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.lengthScale = 2.5f;
                // A 5 m/s spark gains 0.25 particle lengths on top of the base 2.5.
                r.velocityScale = 0.05f;
                r.cameraVelocityScale = 0f;
            }
            else r.renderMode = ParticleSystemRenderMode.Billboard;

            return ps;
        }

        // One burst of sparks flung outward from a point - the weapon-tip spray and the ground spray. `normal`
        // is the axis of the cone (the surface the sparks fly off), and gravity arcs them back down so the
        // spray reads as falling embers rather than a sideways curtain. They are long threads drawn along
        // their travel (see NewSystem above), so they read as bolts of their own.
        internal static void SparkBurst(Vector3 point, Vector3 normal, int count, float speedMin, float speedMax,
                                        float sizeMin, float sizeMax, float lifeMin, float lifeMax,
                                        float coneAngle, float gravity)
        {
            if (count <= 0) return;

            ParticleSystem ps = NewSystem(null, "ThunderbrandSparks", true);
            if (ps == null) return;
            ps.transform.position = point;
            // LookRotation points the cone's axis along the normal; a near-zero normal falls back
            // to straight up.
            ps.transform.rotation = Quaternion.LookRotation(normal.sqrMagnitude > 1e-3f ? normal.normalized : Vector3.up);

            ParticleSystem.MainModule main = ps.main;
            main.duration = 1f;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.gravityModifier = gravity;
            // Slightly larger than the burst itself, so no spark is cut off by the cap.
            main.maxParticles = Mathf.Max(count + 10, 20);

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            // A burst count is a short, and the clamp keeps it between 1 and 400.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(count, 1, 400)) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = coneAngle;
            shape.radius = 0.04f; // a small spread at the origin rather than a single point

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(SparkGradient());

            // Shrink gently over their lives, so a few linger as falling cinders rather than every one
            // popping out at the same moment.
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(1f, 0.2f)));

            ps.Play();
            // Destroyed once the longest-lived spark is gone, plus some slack.
            Object.Destroy(ps.gameObject, lifeMax + 1.5f);
        }

        // The strike's light: a brief point light with its own fade, on a GameObject of its own so it does not
        // depend on whatever spawned it.
        internal static void Flash(Vector3 point, float intensity, float range, float duration)
        {
            if (intensity <= 0f) return;

            GameObject go = new GameObject("ThunderbrandFlash");
            go.transform.position = point;

            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = LightColor;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;

            FlashFade fade = go.AddComponent<FlashFade>();
            // The floor keeps the fade from dividing by a zero or negative duration.
            fade.Duration = Mathf.Max(0.05f, duration);
            // Removes the object even if the fade leaves it behind.
            Object.Destroy(go, duration + 0.8f);
        }
    }
}
