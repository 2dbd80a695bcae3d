/*
 * Puts a lightning crackle on a struck creature. ShockShared checks the plug-in's settings, shocks
 * the target locally and passes the same shock to ThunderbrandNet. Shock either lengthens a
 * running ShockedCrackle on the target or adds a new child object that carries one. The crackle
 * sizes itself to the creature in Awake, then drives arcs through an ArcEmitter, world-space
 * sparks and an optional flickering light. When its end time passes, it stops the arcs and sparks,
 * fades the light and destroys itself 1.5 s later; while fading it refuses further extensions.
 */
using UnityEngine;

namespace MaceThunderbrand
{
    /// <summary>
    /// A creature struck by the mace's lightning crackles for a while: arcs over its body, sparks
    /// and a flickering light. Only the look; it deals no damage.
    /// </summary>
    internal static class ThunderbrandShock
    {
        /// <summary>Shocks the target here and sends the shock to the other players.</summary>
        internal static void ShockShared(Character target)
        {
            // With the setting off, neither the local crackle nor the shared one happens.
            if (target == null || !Plugin.ShockEnemies.Value) return;
            float seconds = Plugin.ShockSeconds.Value;
            Shock(target, seconds);
            ThunderbrandNet.Shock(target, seconds);
        }

        /// <summary>Starts the crackle on the target, or keeps a running one going until seconds
        /// after now.</summary>
        internal static void Shock(Character target, float seconds)
        {
            // Nothing is shown until Volt reports ready, and a zero or negative duration is
            // ignored.
            if (target == null || seconds <= 0f || !Volt.Ready) return;
            // The first crackle that is still running takes the extension; fading ones return
            // false, so a fresh crackle is made beside them.
            foreach (ShockedCrackle c in target.GetComponentsInChildren<ShockedCrackle>(true))
            {
                if (c.Extend(seconds)) return;
            }
            GameObject go = new GameObject("ThunderbrandShock");
            go.transform.SetParent(target.transform, false);
            go.transform.localPosition = Vector3.zero;
            ShockedCrackle crackle = go.AddComponent<ShockedCrackle>();
            // Extend runs after AddComponent has already run Awake; it moves until from 0 to now
            // plus seconds before the first Update.
            crackle.Extend(seconds);
        }
    }

    public class ShockedCrackle : MonoBehaviour
    {
        private ArcEmitter emitter;
        private ParticleSystem sparks;
        private Light glow;
        private float until;
        private float born;
        /// <summary>
        /// -1 means the crackle has not ended; End sets this to the time it ended.
        /// </summary>
        private float endedAt = -1f;
        private float seed;
        private float height = 1.8f;
        private float radius = 0.5f;

        /// <summary>False once the crackle is fading out, so a new shock starts a fresh one.</summary>
        internal bool Extend(float seconds)
        {
            if (endedAt >= 0f) return false;
            // Keeps the later end. With until at 11 and the time at 10, a 2 s shock gives 12,
            // while a 0.5 s shock leaves 11.
            until = Mathf.Max(until, Time.time + seconds);
            return true;
        }

        private void Awake()
        {
            seed = Random.value * 100f;
            born = Time.time;
            Character owner = GetComponentInParent<Character>();
            float size = Mathf.Max(0.1f, Plugin.ShockSize.Value);
            // Sized to the creature: its centre sits halfway up its body.
            if (owner != null) height = Mathf.Max(0.5f, (owner.GetCenterPoint().y - owner.transform.position.y) * 2f);
            radius = height * 0.3f * size;

            emitter = gameObject.AddComponent<ArcEmitter>();
            emitter.Picker = PickArc;
            emitter.Count = 3;
            emitter.Segments = 6;
            emitter.Interval = 0.09f;
            emitter.Chance = 0.65f;
            emitter.Width = 0.014f * size;
            emitter.Jitter = 0.25f;

            sparks = Volt.NewSystem(transform, "ShockSparks", false);
            if (sparks != null)
            {
                sparks.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
                var main = sparks.main;
                main.loop = true;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.4f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
                main.gravityModifier = 0.2f;
                main.maxParticles = 100;
                var emission = sparks.emission;
                emission.enabled = true;
                emission.rateOverTime = 12f;
                var shape = sparks.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = radius;
                var col = sparks.colorOverLifetime;
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(Volt.SparkGradient());
                sparks.Play();
            }

            // A light setting of zero or less gives no light at all.
            if (Plugin.ShockLight.Value > 0f)
            {
                GameObject lgo = new GameObject("ShockLight");
                lgo.transform.SetParent(transform, false);
                lgo.transform.localPosition = new Vector3(0f, height * 0.6f, 0f);
                glow = lgo.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = Volt.LightColor;
                glow.range = 2f + height;
                glow.intensity = 0f;
                glow.shadows = LightShadows.None;
            }
        }

        private bool PickArc(out Vector3 from, out Vector3 to)
        {
            float a = Random.value * Mathf.PI * 2f;
            // The arc starts on a ring of the set radius, at 10% to 95% of the height. It ends 0.5
            // to 1.2 radii away in a random direction, and a pair is always offered.
            Vector3 node = new Vector3(Mathf.Cos(a) * radius, Random.Range(0.1f, 0.95f) * height, Mathf.Sin(a) * radius);
            from = transform.TransformPoint(node);
            to = transform.TransformPoint(node + Random.onUnitSphere * Random.Range(0.5f, 1.2f) * radius);
            return true;
        }

        private void Update()
        {
            float t = Time.time;
            // End runs once; endedAt blocks any second call.
            if (endedAt < 0f && t >= until) End();
            if (glow != null)
            {
                // Fades in over 0.15 s, out over 0.4 s after the end, with flicker on top.
                float fade = endedAt >= 0f ? Mathf.Clamp01(1f - (t - endedAt) / 0.4f) : Mathf.Clamp01((t - born) / 0.15f);
                float flick = Mathf.PerlinNoise(seed, t * 18f);
                // With the setting at 1 and a full fade, intensity ranges from 0.6 (flicker 0) to
                // 2.8 (flicker 1).
                glow.intensity = Plugin.ShockLight.Value * 2f * fade * (0.3f + 1.1f * flick * flick);
            }
        }

        private void End()
        {
            endedAt = Time.time;
            if (emitter != null) emitter.Active = false;
            if (sparks != null)
            {
                var emission = sparks.emission;
                emission.enabled = false;
            }
            // The 1.5 s delay outlasts the 0.4 s light fade.
            Destroy(gameObject, 1.5f);
        }
    }
}
