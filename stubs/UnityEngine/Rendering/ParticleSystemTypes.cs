// Stand-in for the Unity engine (UnityEngine): effects data - ParticleSystem's modules, curves, gradients, bursts and particles.
using System;

namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_ScalingMode; set => s.m_ScalingMode = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.m_RateOverDistance; set => s.m_RateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts == null ? 0 : bursts.Length);
            public void SetBursts(Burst[] bursts, int size)
            {
                s.m_Bursts = new Burst[size];
                if (size > 0) Array.Copy(bursts, s.m_Bursts, size);
                Array.Resize(ref s.m_BurstsFired, size);
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float angle { get => s.m_Angle; set => s.m_Angle = value; }
            public float radius { get => s.m_Radius; set => s.m_Radius = value; }
            public float arc { get => s.m_Arc; set => s.m_Arc = value; }
            public Vector3 rotation { get => s.m_ShapeRotation; set => s.m_ShapeRotation = value; }
            public Vector3 scale { get => s.m_ShapeScale; set => s.m_ShapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ColorEnabled; set => s.m_ColorEnabled = value; }
            public MinMaxGradient color { get => s.m_Color; set => s.m_Color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_SizeEnabled; set => s.m_SizeEnabled = value; }
            public MinMaxCurve size { get => s.m_Size; set => s.m_Size = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_CurveMultiplier, m_ConstantMin, m_ConstantMax;
            [SerializeField] private AnimationCurve m_CurveMax;

            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }

            /// <summary>The value at time (0..1 of a lifetime or duration); lerpFactor picks between the two constants.</summary>
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return m_ConstantMin + (m_ConstantMax - m_ConstantMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return Eval(m_CurveMax, time) * m_CurveMultiplier;
                    // Any mode other than TwoConstants or Curve returns m_ConstantMax here. With
                    // TwoCurves, Unity evaluates both curves at time, blends them by lerpFactor
                    // and scales the result by the multiplier. This stub keeps only m_CurveMax, so
                    // it does not do that.
                    default: return m_ConstantMax;
                }
            }

            private static float Eval(AnimationCurve c, float t) => c == null ? 1f : c.Evaluate(t);

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private ParticleSystemGradientMode m_Mode;
            [SerializeField] private Gradient m_GradientMax;
            [SerializeField] private Color m_ColorMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemGradientMode.Gradient: return Eval(m_GradientMax, time);
                    case ParticleSystemGradientMode.RandomColor: return Eval(m_GradientMax, lerpFactor);
                    // Any mode other than Gradient or RandomColor returns m_ColorMax here. With
                    // TwoColors or TwoGradients, Unity blends a minimum and a maximum by
                    // lerpFactor, but this stub keeps only the maximum.
                    default: return m_ColorMax;
                }
            }

            private static Color Eval(Gradient g, float t) => g == null ? Color.white : g.Evaluate(t);
        }

        [Serializable]
        public struct Burst
        {
            [SerializeField] private float m_Time, m_RepeatInterval, m_Probability;
            [SerializeField] private MinMaxCurve m_Count;
            [SerializeField] private int m_CycleCount;

            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count)) { }
            public Burst(float _time, MinMaxCurve _count)
            { m_Time = _time; m_Count = _count; m_CycleCount = 1; m_RepeatInterval = 0.01f; m_Probability = 1f; }

            public float time { get => m_Time; set => m_Time = value; }
            public MinMaxCurve count { get => m_Count; set => m_Count = value; }
            /// <summary>How many times it fires (0 = for the whole duration).</summary>
            public int cycleCount { get => m_CycleCount; set => m_CycleCount = value; }
            public float repeatInterval { get => m_RepeatInterval; set => m_RepeatInterval = value; }
            public float probability { get => m_Probability; set => m_Probability = value; }
        }

        /// <summary>Values for Emit; only those set replace the system's settings. Position and velocity are in simulation space.</summary>
        public struct EmitParams
        {
            private Vector3 m_Position, m_Velocity;
            private float m_Lifetime, m_Size;
            private Color32 m_Color;
            internal bool hasPosition, hasVelocity, hasLifetime, hasSize, hasColor;

            public Vector3 position { get => m_Position; set { m_Position = value; hasPosition = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; hasVelocity = true; } }
            public float startLifetime { get => m_Lifetime; set { m_Lifetime = value; hasLifetime = true; } }
            public float startSize { get => m_Size; set { m_Size = value; hasSize = true; } }
            public Color32 startColor { get => m_Color; set { m_Color = value; hasColor = true; } }
        }

        /// <summary>One live particle (position and velocity in the system's simulation space).</summary>
        public struct Particle
        {
            internal float seed;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }
    }
}
