/*
 * Spawns a temporary electrified patch on the ground. SpawnGroundCharge snaps the point down onto
 * solid geometry, creates an object and sets the GroundCharge radius and duration before Start
 * runs. Start then builds an arc emitter fed by PickArc, a flat ring of spark particles and, when
 * the light setting is positive, a flickering point light. Update ages the effect, stops emission
 * once Seconds is reached, fades arcs and light, and destroys the object two seconds later.
 */
using UnityEngine;

namespace MaceThunderbrand
{
    internal static class ShockArcs
    {
        internal static bool Available { get { return Volt.Ready; } }

        internal static bool SpawnGroundCharge(Vector3 point, float radius, float seconds)
        {
            // Returns false and spawns nothing when Volt is not ready or the duration is 0.1 s or
            // less.
            if (!Volt.Ready || seconds <= 0.1f) return false;

            RaycastHit hit;
            // Casts from half a metre above down to 6 m against solid layers, ignoring triggers,
            // and lifts a hit 0.05 m off the surface; on a miss the given point is kept.
            if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out hit, 6f, ThrowSystem.SolidMask, QueryTriggerInteraction.Ignore))
                point = hit.point + Vector3.up * 0.05f;

            GameObject go = new GameObject("ThunderbrandGroundCharge");
            go.transform.position = point;
            GroundCharge charge = go.AddComponent<GroundCharge>();
            // Radius is floored at 0.8 and duration at 1 s; these are set right after
            // AddComponent, before Start reads them.
            charge.Radius = Mathf.Max(0.8f, radius);
            charge.Seconds = Mathf.Max(1f, seconds);
            return true;
        }
    }

    public class GroundCharge : MonoBehaviour
    {
        internal float Radius = 4f;
        internal float Seconds = 5f;
        private ArcEmitter emitter;
        private ParticleSystem sparks;
        private Light glow;
        private float age;
        private float seed;
        private bool ranOut;

        private void Start()
        {
            // A per-instance offset into Perlin noise, so separate charges flicker differently.
            seed = Random.value * 100f;
            emitter = gameObject.AddComponent<ArcEmitter>();
            emitter.Picker = PickArc;
            emitter.Count = 4;
            emitter.Segments = 7;
            emitter.Interval = 0.11f;
            emitter.Chance = 0.7f;
            emitter.Width = 0.035f;

            sparks = Volt.NewSystem(transform, "GroundSparks", true);
            if (sparks != null)
            {
                ParticleSystem.MainModule m = sparks.main;
                m.loop = true;
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.2f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
                m.gravityModifier = 0.3f;
                m.maxParticles = 300;
                ParticleSystem.EmissionModule em = sparks.emission;
                em.enabled = true;
                // Spark rate grows with area: radius 4 gives 4 * 4 * 0.9 = 14.4 per second,
                // clamped to 6..40.
                em.rateOverTime = Mathf.Clamp(Radius * Radius * 0.9f, 6f, 40f);
                ParticleSystem.ShapeModule sh = sparks.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Circle;
                sh.radius = Radius * 0.9f;
                // Turns the circle emitter, which lies in its local XY plane, flat onto the
                // ground.
                sh.rotation = new Vector3(-90f, 0f, 0f);
                sh.arc = 360f;
                ParticleSystem.ColorOverLifetimeModule col = sparks.colorOverLifetime;
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(Volt.SparkGradient());
                sparks.Play();
            }

            // Without a positive light setting glow stays null and Update skips the light;
            // intensity starts at 0 and is driven each frame.
            if (Plugin.ShockLight.Value > 0f)
            {
                GameObject g = new GameObject("GroundChargeLight");
                g.transform.SetParent(transform, false);
                g.transform.localPosition = Vector3.up * 0.8f;
                glow = g.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = Volt.LightColor;
                glow.range = Radius * 1.8f;
                glow.intensity = 0f;
                glow.shadows = LightShadows.None;
            }
        }

        private bool PickArc(out Vector3 from, out Vector3 to)
        {
            // Arcs start anywhere within 90% of the radius, 0.12 m up, and run 0.8 to 2.4 m
            // sideways while rising 0.05 to 0.5 m, so the end may leave the disc.
            Vector2 a = Random.insideUnitCircle * Radius * 0.9f;
            Vector2 dir = Random.insideUnitCircle.normalized * Random.Range(0.8f, 2.4f);
            from = transform.position + new Vector3(a.x, 0.12f, a.y);
            to = from + new Vector3(dir.x, Random.Range(0.05f, 0.5f), dir.y);
            return true;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // ranOut latches, so emission is switched off only once.
            if (!ranOut && age >= Seconds)
            {
                ranOut = true;
                if (emitter != null) emitter.Active = false;
                if (sparks != null) { ParticleSystem.EmissionModule em = sparks.emission; em.enabled = false; }
            }
            // Arc strength stays at 1 until 1.125 s remain, then falls linearly to 0.25 at
            // Seconds.
            if (emitter != null && !ranOut) emitter.Strength = Mathf.Clamp01((Seconds - age) / 1.5f + 0.25f);
            if (glow != null)
            {
                // Fades in over 0.15 s and out from 1.2 s before the end, reaching 0 at 0.3 s
                // after it; squared noise makes the flicker factor range from about 0.3 to 1.4.
                float fade = Mathf.Clamp01((Seconds - age) / 1.5f + 0.2f) * Mathf.Clamp01(age / 0.15f);
                float flick = Mathf.PerlinNoise(seed, age * 18f);
                glow.intensity = Plugin.ShockLight.Value * 2f * fade * (0.3f + 1.1f * flick * flick);
            }
            // The extra two seconds let sparks already emitted, which live up to 0.7 s, die out
            // before the object goes.
            if (age >= Seconds + 2f) Destroy(gameObject);
        }
    }
}
