/*
 * Draws the visuals for one leap. Create places a new object 0.8 m above the followed transform
 * and calls Build, which hands PickArc to an ArcEmitter as its picker and may also add a sparks
 * particle system and a point light. Each LateUpdate moves the object back above the followed
 * transform and records its position into a short path history, and PickArc places bolts along
 * that history. Stop turns off emission and starts a fade timer. The object destroys itself 2.5 s
 * later; the light dims over 0.6 s and is removed once the timer passes 0.7 s.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MaceThunderbrand
{
    /// <summary>
    /// The trail of a leap: bolts around the path the character has flown and around the
    /// character, sparks, and a flickering light. It follows the character until stopped,
    /// then fades out and removes itself.
    /// </summary>
    public class LeapTrail : MonoBehaviour
    {
        /// <summary>
        /// Seconds between Stop and the object destroying itself.
        /// </summary>
        const float Fade = 2.5f;
        /// <summary>
        /// With 24 samples taken 0.05 s apart, the path covers about the last 1.2 s of movement.
        /// </summary>
        const int History = 24;
        const float HistoryStep = 0.05f;

        Transform follow;
        ArcEmitter emitter;
        ParticleSystem sparks;
        Light glow;
        float glowBase;
        /// <summary>
        /// A negative value means the trail is still following. Stop sets it to 0, and from then on
        /// it counts the seconds since the stop.
        /// </summary>
        float stoppedFor = -1f;
        float age;
        float seed;
        float size = 1f;
        /// <summary>
        /// Index 0 holds the newest sample, and only the first pathCount entries are filled.
        /// </summary>
        readonly Vector3[] path = new Vector3[History];
        int pathCount;
        float nextSample;

        internal bool Stopped { get { return stoppedFor >= 0f; } }

        internal static LeapTrail Create(Transform who)
        {
            if (who == null)
            {
                return null;
            }
            GameObject go = new GameObject("ThunderbrandLeapTrail");
            go.transform.position = who.position + Vector3.up * 0.8f;
            go.transform.rotation = Quaternion.identity;
            LeapTrail t = go.AddComponent<LeapTrail>();
            t.follow = who;
            // Offsets the Perlin noise sample, so separate trails flicker out of step with each
            // other.
            t.seed = UnityEngine.Random.value * 100f;
            // If Build fails, the failure is logged and the trail is still returned, so the caller
            // can Stop it and it still removes itself.
            try
            {
                t.Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Leap] could not build the trail: " + e.GetType().Name + ": " + e.Message);
            }
            return t;
        }

        private void Build()
        {
            // Size scales the bolt count, bolt width, bolt offsets, spark size and spark spawn
            // radius. It is read even when Volt is not ready.
            size = Mathf.Clamp(Plugin.LeapTrailSize.Value, 0.2f, 6f);
            // When Volt is not ready, no emitter, sparks or light are made. The trail then only
            // follows its target and later destroys itself.
            if (!Volt.Ready)
            {
                return;
            }
            emitter = gameObject.AddComponent<ArcEmitter>();
            emitter.Picker = PickArc;
            // For example, size 2 gives 3 + 3 = 6 bolts, while size 6 gives 12, which is clamped
            // to 9.
            emitter.Count = Mathf.Clamp(Mathf.RoundToInt(3f + size * 1.5f), 3, 9);
            emitter.Segments = 8;
            // Matches the path sampling step, so the path gains about one new point between bolt
            // rounds.
            emitter.Interval = HistoryStep;
            emitter.Chance = 0.85f;
            emitter.Width = 0.02f * Mathf.Clamp(size, 0.6f, 2.5f);
            emitter.Jitter = 0.16f;
            sparks = MakeSparks();
            // The light is created only for a positive configured value, and that value becomes
            // the base intensity that the flicker scales.
            if (Plugin.LeapLight.Value > 0f)
            {
                GameObject g = new GameObject("LeapLight");
                g.transform.SetParent(transform, false);
                glow = g.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = Volt.LightColor;
                glow.range = 8f;
                glow.shadows = LightShadows.None;
                glowBase = Plugin.LeapLight.Value;
                glow.intensity = glowBase;
            }
        }

        /// <summary>
        /// Puts a bolt either between points of the recorded path, so the trail runs along the
        /// flight rather than only at its head, or around the character's current position.
        /// </summary>
        private bool PickArc(out Vector3 from, out Vector3 to)
        {
            Vector3 head = transform.position;
            // Path bolts need more than 3 samples and are picked about half the time. Starting at
            // index 2 skips the two newest samples. For example, with pathCount 10 and i = 8, j =
            // min(9, 9..12), which is 9.
            if (pathCount > 3 && UnityEngine.Random.value < 0.5f)
            {
                int i = UnityEngine.Random.Range(2, pathCount);
                int j = Mathf.Min(pathCount - 1, i + UnityEngine.Random.Range(1, 5));
                from = path[i] + UnityEngine.Random.insideUnitSphere * 0.25f * size;
                to = path[j] + UnityEngine.Random.insideUnitSphere * 0.25f * size;
                // 40% of path bolts start at the head instead, joining the character to an older
                // part of the path.
                if (UnityEngine.Random.value < 0.4f)
                {
                    from = head + UnityEngine.Random.insideUnitSphere * 0.3f * size;
                }
                return true;
            }
            // Fallback bolt: it starts in a box around the head that is taller than it is wide
            // (±0.3 by ±0.8, times size). It then runs 0.5 to 1.4 m times size in a random
            // direction.
            from = head + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f),
                                      UnityEngine.Random.Range(-0.8f, 0.8f),
                                      UnityEngine.Random.Range(-0.3f, 0.3f)) * size;
            to = from + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.5f, 1.4f) * size;
            return true;
        }

        private ParticleSystem MakeSparks()
        {
            // NewSystem may return null. Sparks then stays null, and Stop checks for that.
            ParticleSystem ps = Volt.NewSystem(transform, "LeapSparks", true);
            if (ps == null)
            {
                return null;
            }
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.duration = 1f;
            // World space leaves the emitted sparks behind as the object moves. rateOverDistance
            // adds 8 sparks per unit travelled on top of the 60 per second.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 1f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 2.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.03f * size, 0.09f * size);
            m.gravityModifier = 0.2f;
            m.maxParticles = 400;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 60f;
            em.rateOverDistance = 8f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.45f * size;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Volt.SparkGradient());
            ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
            so.enabled = true;
            // Each spark shrinks linearly from full size to zero over its lifetime.
            so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
            ps.Play();
            return ps;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (stoppedFor < 0f)
            {
                // The trail stops itself when the followed transform is destroyed or after 8 s,
                // even if Stop is never called.
                if (follow == null || age > 8f)
                {
                    Stop();
                }
                else
                {
                    transform.position = follow.position + Vector3.up * 0.8f;
                    Sample();
                }
            }
            else
            {
                // Once stopped, the position is no longer updated, so the fading trail stays where
                // it stopped.
                stoppedFor += dt;
                if (stoppedFor > Fade)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            if (glow != null)
            {
                // Squaring the Perlin value keeps the light mostly dim with short bright peaks, at
                // roughly 0.3 to 1.4 times the base. After a stop, fade goes from 1 to 0 over 0.6
                // s.
                float f = 0.3f + 1.1f * Mathf.Pow(Mathf.PerlinNoise(Time.time * 18f, seed), 2f);
                float fade = stoppedFor < 0f ? 1f : Mathf.Clamp01(1f - stoppedFor / 0.6f);
                glow.intensity = glowBase * f * fade;
                if (stoppedFor > 0.7f)
                {
                    Destroy(glow.gameObject);
                    glow = null;
                }
            }
        }

        private void Sample()
        {
            // Sampling is based on time, not frames, so at most one sample is taken per 0.05 s
            // whatever the frame rate.
            if (Time.time < nextSample)
            {
                return;
            }
            nextSample = Time.time + HistoryStep;
            // Shifts every sample back one slot, which drops the oldest once the array is full.
            for (int i = History - 1; i > 0; i--)
            {
                path[i] = path[i - 1];
            }
            path[0] = transform.position;
            if (pathCount < History)
            {
                pathCount++;
            }
        }

        /// <summary>The leap ended: everything left to do is to fade out.</summary>
        internal void Stop()
        {
            // Repeated calls are ignored, so the fade timer is never restarted.
            if (stoppedFor >= 0f)
            {
                return;
            }
            stoppedFor = 0f;
            if (emitter != null)
            {
                emitter.Active = false;
            }
            if (sparks != null)
            {
                ParticleSystem.EmissionModule em = sparks.emission;
                em.enabled = false;
            }
        }
    }
}
