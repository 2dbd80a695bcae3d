using System;
using System.Collections.Generic;
using UnityEngine;

namespace MaceThunderbrand
{
    // One jagged polyline in world space: a wide glow line under a thin core line, re-rolled on every Show.
    internal sealed class ArcLine
    {
        private readonly GameObject root;
        private readonly LineRenderer glow;
        private readonly LineRenderer core;
        private Vector3[] buffer = new Vector3[0];

        internal ArcLine(Transform parent, string name)
        {
            root = new GameObject(name);
            if (parent != null) root.transform.SetParent(parent, false);
            glow = Make("Glow");
            core = Make("Core");
        }

        private LineRenderer Make(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);

            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            lr.sharedMaterial = Volt.LineMaterial();
            lr.positionCount = 0;
            lr.enabled = false;
            return lr;
        }

        internal void Show(Vector3 a, Vector3 b, int segments, float jitter, float width, float alpha)
        {
            // Without a material there is nothing to draw, so the lines are left as they were.
            if (glow == null || core == null || glow.sharedMaterial == null) return;

            // A segment count of 7 gives 8 points, and the clamp holds it to between 3 and 49.
            int n = Mathf.Clamp(segments, 2, 48) + 1;
            if (buffer.Length != n) buffer = new Vector3[n];
            Volt.FillBolt(buffer, a, b, jitter);

            alpha = Mathf.Clamp01(alpha);
            // The glow is 3.4 times wider and at 70% alpha, so the thin core reads as the
            // brightest part.
            Apply(glow, n, width * 3.4f, new Color(Volt.Blue.r * 0.8f, Volt.Blue.g * 0.9f, 1f, 0.7f * alpha));
            Apply(core, n, width, new Color(0.96f, 0.98f, 1f, alpha));
        }

        private void Apply(LineRenderer lr, int n, float width, Color c)
        {
            lr.positionCount = n;
            lr.SetPositions(buffer);
            lr.startWidth = width;
            lr.endWidth = width * 0.5f;
            lr.startColor = c;
            lr.endColor = c;
            lr.enabled = true;
        }

        internal void Hide()
        {
            if (glow != null) glow.enabled = false;
            if (core != null) core.enabled = false;
        }

        internal void Dispose()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
        }
    }



    // ===================================================================== the carried arc

    // The branching electricity the charged weapon carries. The caller decides when it is Active and supplies
    // the endpoints through Picker; it owns none of the decision about which view is showing.
    // Work is done only at the strobe rate, and nothing runs unless the caller sets Active.
    public class ArcEmitter : MonoBehaviour
    {
        internal int Count        = 3;
        internal int Segments     = 7;
        internal float Interval   = 0.07f;
        internal float Chance     = 0.7f;
        internal float Width      = 0.016f;
        internal float Jitter     = 0.2f;
        internal float Strength   = 1f;

        internal bool Active = true;

        // Returns the two endpoints of a branch, or false when it has none to give that frame (the weapon is
        // absent).
        internal ArcPicker Picker;

        // Fired when a strobe actually shows branches, not when it merely ticks: the caller wants the little
        // crackles under the arc in step with it, and a frame on which every branch found no gap is not a
        // crackle.
        internal System.Action Rolled;

        private readonly List<ArcLine> lines = new List<ArcLine>();
        private float next;
        private bool shown;

        private void Update()
        {
            if (!Active || Picker == null || Strength <= 0.001f)
            {
                // Hide the lines but keep them; the next strobe rebuilds them at whatever the arc then is.
                if (shown) HideAll();
                return;
            }

            // The strobe interval is jittered so the flicker does not read as a steady beat.
            if (Time.time < next) return;
            // A 0.07 s interval lands anywhere between 0.042 and 0.098 s.
            next = Time.time + Interval * UnityEngine.Random.Range(0.6f, 1.4f);

            // Lines beyond `want` are kept and only hidden, so lowering Count never destroys or
            // recreates them.
            int want = Mathf.Max(1, Count);
            while (lines.Count < want) lines.Add(new ArcLine(transform, "Arc"));

            bool any = false;

            // The floor keeps the arc visible even at low strength.
            float alpha = Mathf.Clamp01(0.55f + 0.45f * Strength);

            for (int i = 0; i < lines.Count; i++)
            {
                // Each branch is shown with a probability of Chance times Strength, with Strength
                // capped at 1.
                if (i >= want || UnityEngine.Random.value > Chance * Mathf.Min(1f, Strength)) { lines[i].Hide(); continue; }

                Vector3 a, b;
                if (!Picker(out a, out b)) { lines[i].Hide(); continue; }

                float gap = (b - a).magnitude;
                // The jitter runs on the distance the bolt has to travel, so it stays in proportion to how far
                // it has to get.
                lines[i].Show(a, b, Segments, Jitter * gap, Width, alpha);
                any = true;
            }

            shown = any;
            if (any && Rolled != null) Rolled();
        }

        private void HideAll()
        {
            shown = false;
            foreach (ArcLine l in lines) l.Hide();
        }

        private void OnDisable() { HideAll(); }

        /// <summary>
        /// ArcLine roots are parented to this object, and are destroyed here along with it.
        /// </summary>
        private void OnDestroy() { foreach (ArcLine l in lines) l.Dispose(); lines.Clear(); }
    }

    // One bolt between two points, re-rolled every few frames, held for a moment and then gone.
    public class BoltFlash : MonoBehaviour
    {
        private ArcLine line;
        private Vector3 from, to;
        private float width, life, jitter;
        private int segments;
        private float age, nextRoll;

        internal static BoltFlash Spawn(Vector3 from, Vector3 to, float width, float life, float jitter, int segments)
        {
            if (!Volt.Ready) return null;

            GameObject go = new GameObject("ThunderbrandBolt");
            go.transform.position = from;
            BoltFlash b = go.AddComponent<BoltFlash>();
            b.from = from; b.to = to; b.width = width;
            // At least 0.05 s, so the age/life fade never divides by zero.
            b.life = Mathf.Max(0.05f, life);
            b.jitter = jitter; b.segments = segments;
            b.line = new ArcLine(go.transform, "Bolt");
            b.Roll();
            return b;
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            if (Time.time >= nextRoll) Roll();
        }

        private void Roll()
        {
            nextRoll = Time.time + 0.045f;

            // Full from the start so the hit reads, then fading toward a floor as it ages.
            float k = Mathf.Clamp01(1f - age / life);
            // Alpha falls from 1.0 to 0.35; the bolt never fades out fully before it is destroyed.
            line.Show(from, to, segments, jitter, width, 0.35f + 0.65f * k);
        }
    }


    // ===================================================================== the strike

    // The ground strike: a jagged bolt from the sky down to the point, a few forks off it, and short arcs across
    // the ground, lit and faded over Life seconds.
    public class StrikeFx : MonoBehaviour
    {
        private const float Life = 0.6f; // flare until 0.32s, then a 0.28s decay

        private Vector3 ground, top;
        private float radius;
        private ArcLine main;
        private readonly List<ArcLine> forks = new List<ArcLine>();
        private readonly List<ArcLine> radial = new List<ArcLine>();

        private float age, nextRoll;

        internal static void Spawn(Vector3 point, float radius)
        {
            if (!Volt.Ready) return;

            GameObject go = new GameObject("ThunderbrandStrike");
            go.transform.position = point;
            StrikeFx s = go.AddComponent<StrikeFx>();
            s.ground = point;
            s.radius = Mathf.Max(0.8f, radius);

            // The top is offset a little, so the electricity comes down at a slight angle rather than
            // dead-vertical.
            Vector2 off = UnityEngine.Random.insideUnitCircle * 2.5f;
            // 26 m overhead, and off to the side by at most 2.5 m.
            s.top = point + new Vector3(off.x, 26f, off.y);

            s.main = new ArcLine(go.transform, "Main");
            for (int i = 0; i < 4; i++) s.forks.Add(new ArcLine(go.transform, "Fork"));
            for (int i = 0; i < 7; i++) s.radial.Add(new ArcLine(go.transform, "Ground"));

            s.Roll();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= Life) { Destroy(gameObject); return; }
            if (Time.time >= nextRoll) Roll();
        }

        // How lit the strike is at this age: bright at first, a brief dip, a flare, then a fade.
        private float Brightness()
        {
            if (age < 0.1f) return 1f;
            // Between 0.1 and 0.17 s the strike dims to 0.3, a short flicker before the flare.
            if (age < 0.17f) return 0.3f;   // the dip
            if (age < 0.32f) return 1f;     // the flare
            // From 0.32 s to Life this falls linearly from 1 to 0.
            return Mathf.Clamp01(1f - (age - 0.32f) / (Life - 0.32f));
        }

        private void Roll()
        {
            nextRoll = Time.time + 0.035f; // re-rolled every 35 ms
            float b = Brightness();

            main.Show(top, ground, 26, 1.3f, 0.20f, b);

            Vector3 axis = ground - top;
            for (int i = 0; i < forks.Count; i++)
            {
                // Each fork is shown on about 75% of rolls, so the forks come and go as the strike
                // flickers.
                if (UnityEngine.Random.value > 0.75f) { forks[i].Hide(); continue; }

                float along = UnityEngine.Random.Range(0.25f, 0.90f);
                Vector3 start = top + axis * along + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0f,
                                                                 UnityEngine.Random.Range(-0.5f, 0.5f));
                Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(2.5f, 6f);
                // Each fork always heads downward, 2 to 6 m, and 2.5 to 6 m out to the side.
                Vector3 end = start + new Vector3(dir.x, -UnityEngine.Random.Range(2f, 6f), dir.y);

                forks[i].Show(start, end, 9, 0.9f, 0.07f, b * 0.9f);
            }

            for (int i = 0; i < radial.Count; i++)
            {
                if (UnityEngine.Random.value > 0.8f) { radial[i].Hide(); continue; }

                Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
                float reach = radius * UnityEngine.Random.Range(0.5f, 1.0f);
                // Raised slightly, so the arcs are not hidden inside the ground.
                Vector3 start = ground + Vector3.up * 0.15f;
                Vector3 end = ground + new Vector3(dir.x * reach, 0.2f, dir.y * reach);

                radial[i].Show(start, end, 9, reach * 0.18f, 0.045f, b);
            }
        }
    }
}
