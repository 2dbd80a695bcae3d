// Stand-in for the Unity engine (UnityEngine): effects data - ParticleSystem (settings, a simple particle simulation, no drawing).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Module structs write through to the system. Live particles are simulated each frame in Update (age, gravity,
    /// movement) and die after their start lifetime; Play emits over time (rate over time and
    /// distance, bursts), looping or for one duration; Emit adds particles at once. Adding one brings a renderer.
    /// </summary>
    public sealed partial class ParticleSystem : Component
    {
        // main
        [SerializeField] private float m_Duration = 5f, m_SimulationSpeed = 1f;
        [SerializeField] private bool m_Loop = true, m_PlayOnAwake = true;
        [SerializeField] private MinMaxCurve m_StartDelay = 0f, m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f,
            m_GravityModifier = 0f;
        [SerializeField] private MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        [SerializeField] private ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        [SerializeField] private ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        [SerializeField] private int m_MaxParticles = 1000;
        // emission
        [SerializeField] private bool m_EmissionEnabled = true;
        [SerializeField] private MinMaxCurve m_RateOverTime = 10f, m_RateOverDistance = 0f;
        [SerializeField] private Burst[] m_Bursts = new Burst[0];
        // shape
        [SerializeField] private bool m_ShapeEnabled = true;
        [SerializeField] private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private float m_Angle = 25f, m_Radius = 1f, m_Arc = 360f;
        [SerializeField] private Vector3 m_ShapeRotation, m_ShapeScale = Vector3.one;
        // colour and size over lifetime
        [SerializeField] private bool m_ColorEnabled, m_SizeEnabled;
        [SerializeField] private MinMaxGradient m_Color = new MinMaxGradient(Color.white);
        [SerializeField] private MinMaxCurve m_Size = 1f;

        // runtime state (a copy starts fresh)
        private readonly List<Particle> m_Live = new List<Particle>();
        private bool m_Playing, m_Emitting;
        private float m_Time, m_DelayLeft, m_RateCarry, m_DistanceCarry;
        private int[] m_BurstsFired = new int[0];
        private Vector3 m_LastPosition;
        private System.Random m_Random;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public int particleCount => m_Live.Count;

        internal override void OnAdded()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        // playOnAwake: a system plays whenever its object becomes active (Play does nothing when already playing).
        private void OnEnable() { if (m_PlayOnAwake) PlayOne(); }

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem s in Family(withChildren)) s.PlayOne(); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem s in Family(withChildren))
            {
                s.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.m_Live.Clear();
                if (s.m_Live.Count == 0) s.m_Playing = false;
            }
        }

        /// <summary>Adds count particles now; the values set in emitParams replace the settings'.</summary>
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) EmitOne(emitParams); }

        private IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        private void PlayOne()
        {
            if (m_Playing && m_Emitting) return;
            m_Playing = m_Emitting = true;
            m_Time = 0f;
            m_DelayLeft = m_StartDelay.Evaluate(0f, R());
            m_RateCarry = m_DistanceCarry = 0f;
            m_BurstsFired = new int[m_Bursts.Length];
            m_LastPosition = transform.position;
        }

        // ---- simulation -----------------------------------------------------------------------------------

        private void Update() => Step(Time.deltaTime * m_SimulationSpeed);

        private void Step(float dt)
        {
            if (dt < 0f) dt = 0f;
            // Only World counts as world space; Custom is simulated as Local here, while Unity
            // simulates it in the space of the customSimulationSpace transform.
            bool world = m_SimulationSpace == ParticleSystemSimulationSpace.World;
            Vector3 gravity = Physics.gravity;
            if (!world) gravity = transform.InverseTransformDirection(gravity);
            for (int i = m_Live.Count - 1; i >= 0; i--)
            {
                Particle p = m_Live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_Live.RemoveAt(i); continue; }
                float age = p.startLifetime > 0f ? 1f - p.remainingLifetime / p.startLifetime : 1f;
                p.velocity += gravity * (m_GravityModifier.Evaluate(age, p.seed) * dt);
                p.position += p.velocity * dt;
                m_Live[i] = p;
            }

            if (m_Playing && m_Emitting) Emission(dt);
            if (m_Playing && !m_Emitting && m_Live.Count == 0) m_Playing = false;
        }

        private void Emission(float dt)
        {
            Vector3 here = transform.position;
            float moved = (here - m_LastPosition).magnitude;
            m_LastPosition = here;
            float left = dt;
            if (m_DelayLeft > 0f)
            {
                float wait = Math.Min(m_DelayLeft, left);
                m_DelayLeft -= wait; left -= wait;
                if (m_DelayLeft > 0f) return;
            }
            float duration = Math.Max(m_Duration, 0.0001f);
            if (m_EmissionEnabled && m_RateOverDistance.Evaluate(m_Time / duration, R()) > 0f)
                Spawn(ref m_DistanceCarry, moved * m_RateOverDistance.Evaluate(m_Time / duration, R()));
            while (m_Emitting)
            {
                float span = Math.Max(0f, Math.Min(left, duration - m_Time));
                if (m_EmissionEnabled)
                {
                    for (int b = 0; b < m_Bursts.Length && b < m_BurstsFired.Length; b++) FireBurst(b, m_Time + span);
                    Spawn(ref m_RateCarry, m_RateOverTime.Evaluate(m_Time / duration, R()) * span);
                }
                m_Time += span; left -= span;
                if (m_Time < duration - 1e-6f) break;
                if (!m_Loop) { m_Time = duration; m_Emitting = false; break; }
                m_Time = 0f;
                m_BurstsFired = new int[m_Bursts.Length];
                if (left <= 0f) break;
            }
        }

        private void Spawn(ref float carry, float amount)
        {
            carry += amount;
            int n = (int)carry;
            carry -= n;
            for (int i = 0; i < n; i++) EmitOne(default);
        }

        // Fires every occurrence of burst b (its cycles, repeatInterval apart) that falls before time `until`.
        private void FireBurst(int b, float until)
        {
            Burst burst = m_Bursts[b];
            while (burst.cycleCount <= 0 || m_BurstsFired[b] < burst.cycleCount)
            {
                float at = burst.time + m_BurstsFired[b] * Math.Max(burst.repeatInterval, 0.0001f);
                if (at > until || (at == until && until < m_Duration)) return;
                m_BurstsFired[b]++;
                if (R() <= burst.probability) for (int i = (int)Math.Round(burst.count.Evaluate(m_Time, R())); i > 0; i--) EmitOne(default);
            }
        }

        private float R()
        {
            if (m_Random == null) m_Random = new System.Random(GetInstanceID());
            return (float)m_Random.NextDouble();
        }

        private Vector3 OnSphere()
        {
            float z = R() * 2f - 1f, a = R() * 2f * (float)Math.PI, r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
            return new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z);
        }

        // A start point and direction in the shape's own space.
        private void ShapePoint(out Vector3 pos, out Vector3 dir)
        {
            pos = Vector3.zero; dir = new Vector3(0f, 0f, 1f);
            if (!m_ShapeEnabled) return;
            float phi = R() * m_Arc * Mathf.Deg2Rad, rr = (float)Math.Sqrt(R()) * m_Radius;
            var ring = new Vector3((float)Math.Cos(phi), (float)Math.Sin(phi), 0f);
            switch (m_ShapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    dir = OnSphere();
                    if (m_ShapeType == ParticleSystemShapeType.Hemisphere && dir.z < 0f) dir.z = -dir.z;
                    pos = dir * (m_Radius * R());
                    break;
                case ParticleSystemShapeType.Cone:
                // ConeVolume emits like Cone, from the base with the same spread; in Unity it
                // emits from throughout the cone's volume along its length.
                case ParticleSystemShapeType.ConeVolume:
                    float tilt = m_Angle * Mathf.Deg2Rad * (m_Radius > 0f ? rr / m_Radius : (float)Math.Sqrt(R()));
                    pos = ring * rr;
                    dir = ring * (float)Math.Sin(tilt) + new Vector3(0f, 0f, (float)Math.Cos(tilt));
                    break;
                case ParticleSystemShapeType.Box:
                    pos = new Vector3(R() - 0.5f, R() - 0.5f, R() - 0.5f);
                    break;
                case ParticleSystemShapeType.Circle:
                    pos = ring * rr; dir = ring;
                    break;
                case ParticleSystemShapeType.SingleSidedEdge:
                    pos = new Vector3((R() * 2f - 1f) * m_Radius, 0f, 0f); dir = Vector3.up;
                    break;
                // Every other shape, such as Mesh, Donut or Sprite, emits from the shape origin in
                // a random direction; Unity emits from the surface or outline of those shapes.
                default:
                    dir = OnSphere();
                    break;
            }
            Quaternion rot = Quaternion.Euler(m_ShapeRotation);
            pos = rot * Vector3.Scale(pos, m_ShapeScale);
            dir = rot * dir;
        }

        private void EmitOne(EmitParams e)
        {
            if (m_Live.Count >= m_MaxParticles) return;
            float t = m_Duration > 0f ? Mathf.Clamp01(m_Time / m_Duration) : 0f;
            ShapePoint(out Vector3 pos, out Vector3 dir);
            Vector3 vel = dir * m_StartSpeed.Evaluate(t, R());
            if (m_SimulationSpace == ParticleSystemSimulationSpace.World)
            {
                Transform tr = transform;
                Vector3 scale = m_ScalingMode == ParticleSystemScalingMode.Hierarchy ? tr.lossyScale
                    : m_ScalingMode == ParticleSystemScalingMode.Local ? tr.localScale : Vector3.one;
                pos = tr.position + tr.rotation * Vector3.Scale(pos, scale);
                vel = tr.rotation * vel;
            }
            if (e.hasPosition) pos = e.position;
            float life = e.hasLifetime ? e.startLifetime : m_StartLifetime.Evaluate(t, R());
            var p = new Particle
            {
                position = pos,
                velocity = e.hasVelocity ? e.velocity : vel,
                startLifetime = life,
                remainingLifetime = life,
                startSize = e.hasSize ? e.startSize : m_StartSize.Evaluate(t, R()),
                startColor = e.hasColor ? e.startColor : (Color32)m_StartColor.Evaluate(t, R()),
                seed = R()
            };
            if (life > 0f) m_Live.Add(p);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_RenderMode = ParticleSystemRenderMode.Billboard;
        [SerializeField] private float m_LengthScale = 2f, m_VelocityScale, m_CameraVelocityScale;

        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public float lengthScale { get => m_LengthScale; set => m_LengthScale = value; }
        public float velocityScale { get => m_VelocityScale; set => m_VelocityScale = value; }
        public float cameraVelocityScale { get => m_CameraVelocityScale; set => m_CameraVelocityScale = value; }
    }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, RandomColor = 4 }

    public enum ParticleSystemShapeType
    {
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12,
        MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18,
        Sprite = 19, SpriteRenderer = 20
    }
}
