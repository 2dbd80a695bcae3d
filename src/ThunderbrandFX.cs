/*
 * Draws the maces' lightning look and reacts to their hits. ThunderbrandHead traces a particle
 * trail and loose bolts between two head-local points while its owner swings fast enough, and sets
 * ThunderbrandArcs.Boost so the arc cloud, sparks and light grow stronger during that swing.
 * ThunderbrandArcs builds its parts lazily on its first Update. ImpactPatches postfixes
 * Damage(HitData) on several hittable types and routes every hit to ThunderbrandFX.OnDamage.
 * OnDamage keeps only the local player's Thunderbrand swings and skips hits made while
 * ThunderbrandStrike.Suppress is set. FlashFade and TimedRemoval dim lights and end the lifetimes
 * of spawned objects.
 */
using System;
using BepInEx;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace MaceThunderbrand
{
    /// <summary>The head's electric trail and loose arcs. Parented to the weapon instance, and
    /// the tip is recorded in the head's own transform space so it is correct at any size.</summary>
    public class ThunderbrandHead : MonoBehaviour
    {
        /// <summary>
        /// Both points are in this transform's local space and are turned into world positions
        /// every frame, so the trail spans the segment between them.
        /// </summary>
        public Vector3 BaseLocal;
        public Vector3 TipLocal;
        /// <summary>When set, the trail and arcs run without a swing.</summary>
        public bool ForceEmit;

        private ParticleSystem ps;
        private ThunderbrandArcs arcs;
        private Character owner;
        /// <summary>
        /// While no Character has been found, the parent search is retried at most once per second;
        /// once found, the owner is kept.
        /// </summary>
        private float nextOwnerCheck;
        private float nextBolt;
        /// <summary>
        /// These are the world positions from the previous frame; the trail fills the area swept
        /// between them and the current ones.
        /// </summary>
        private Vector3 lastBase;
        private Vector3 lastTip;
        private bool hasLast;

        private void Awake()
        {
            arcs = GetComponent<ThunderbrandArcs>();
            // A disabled component never gets LateUpdate, so no trail system is made and Boost is
            // never driven from here.
            if (!Volt.Ready) { enabled = false; return; }
            ps = ThunderbrandFX.CreateTrailSystem(transform);
        }

        private void LateUpdate()
        {
            Vector3 cb = transform.TransformPoint(BaseLocal);
            Vector3 ct = transform.TransformPoint(TipLocal);
            // The first frame only records positions, because there is no earlier frame to measure
            // speed or interpolate from.
            if (!hasLast) { lastBase = cb; lastTip = ct; hasLast = true; return; }

            bool active = false;
            if (ForceEmit)
            {
                active = true;
            }
            else
            {
                if (owner == null && Time.time >= nextOwnerCheck)
                {
                    owner = GetComponentInParent<Character>();
                    nextOwnerCheck = Time.time + 1f;
                }
                if (owner != null && owner.InAttack())
                {
                    float dt = Time.deltaTime;
                    // Speed is the tip's world distance this frame divided by deltaTime, and a
                    // zero-length frame counts as zero. For example, 0.1 units in 0.02 s gives 5
                    // units/s against TrailMinSpeed.
                    float speed = dt > 0f ? (ct - lastTip).magnitude / dt : 0f;
                    active = speed >= Plugin.TrailMinSpeed.Value;
                }
            }

            // Boost follows every fast swing, even when the trail itself is switched off.
            if (arcs != null) arcs.Boost = active;

            if (active && ps != null && Plugin.TrailEnabled.Value)
            {
                // The sweep is cut into pieces of about 0.12 units, clamped to 1 to 16. A 0.5-unit
                // move gives ceil(4.17) = 5 pieces, and a 3-unit move caps at 16.
                int pieces = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max((ct - lastTip).magnitude, (cb - lastBase).magnitude) / 0.12f), 1, 16);
                // TrailDensity 1 gives 3 particles per piece. A density of 0.1 rounds to 0 and is
                // raised to 1.
                int perPiece = Mathf.Max(1, Mathf.RoundToInt(3f * Plugin.TrailDensity.Value));
                for (int p = 1; p <= pieces; p++)
                {
                    // t runs from 1/pieces to 1, so the last piece sits on the current position
                    // and none repeats the previous frame's.
                    float t = p / (float)pieces;
                    Vector3 b = Vector3.Lerp(lastBase, cb, t);
                    Vector3 tp = Vector3.Lerp(lastTip, ct, t);
                    for (int i = 0; i < perPiece; i++)
                    {
                        ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
                        // A random point along the base-to-tip line, nudged by up to 0.04 units,
                        // so the trail fills the blade's width.
                        ep.position = Vector3.Lerp(b, tp, UnityEngine.Random.Range(0f, 1f)) + UnityEngine.Random.insideUnitSphere * 0.04f;
                        ep.velocity = UnityEngine.Random.insideUnitSphere * 0.6f;
                        ep.startSize = Plugin.TrailSize.Value * UnityEngine.Random.Range(0.6f, 1.3f);
                        ep.startLifetime = Plugin.TrailLifetime.Value * UnityEngine.Random.Range(0.6f, 1.1f);
                        ps.Emit(ep, 1);
                    }
                }

                // Loose bolts fire at random gaps of 0.06 to 0.15 s, which does not depend on the
                // frame rate.
                if (Plugin.ArcsEnabled.Value && Time.time >= nextBolt)
                {
                    nextBolt = Time.time + UnityEngine.Random.Range(0.06f, 0.15f);
                    Vector3 boltStart = Vector3.Lerp(cb, ct, UnityEngine.Random.value);
                    float len = UnityEngine.Random.Range(0.3f, 0.7f) * Mathf.Clamp(Plugin.ArcScale.Value, 0.3f, 3f);
                    BoltFlash.Spawn(boltStart, boltStart + UnityEngine.Random.onUnitSphere * len, 0.02f, 0.12f, len * 0.2f, 6);
                }
            }

            // Recorded whether or not the trail is active, so the next frame's speed and sweep
            // start from here.
            lastBase = cb; lastTip = ct;
        }
    }

    /// <summary>A cloud of short arcs around one mace head, plus sparks and a flickering light.</summary>
    public class ThunderbrandArcs : MonoBehaviour
    {
        /// <summary>Head-local points the arcs start from. Without any, a sphere of Radius
        /// around Center is used.</summary>
        public Vector3[] Points = new Vector3[0];
        /// <summary>
        /// Radius is in head-local units. PickArc multiplies it by the head's x scale to get a
        /// world size.
        /// </summary>
        public Vector3 Center;
        public float Radius = 0.08f;
        public bool Boost;

        private ArcEmitter emitter;
        private ParticleSystem sparks;
        private Light glow;
        /// <summary>
        /// A per-instance Perlin row, so several heads flicker out of step.
        /// </summary>
        private float seed;
        /// <summary>
        /// Extra light intensity that OnRolled sets to 0.9 and Update decays at 7 per second, about
        /// 0.13 s to zero.
        /// </summary>
        private float flash;
        private bool built;
        /// <summary>
        /// The spark rate is rewritten only when Boost changes, not every frame.
        /// </summary>
        private bool lastBoost;

        private void Awake() { seed = UnityEngine.Random.value * 100f; }

        /// <summary>
        /// Runs once from the first Update instead of Awake, so Points, Center and Radius assigned
        /// after AddComponent are already set. Each part is skipped when its setting is off, and
        /// later setting changes do not rebuild it.
        /// </summary>
        private void Build()
        {
            built = true;
            if (Plugin.ArcsEnabled.Value && Volt.Ready)
            {
                GameObject ao = new GameObject("ThunderbrandArcFX");
                ao.transform.SetParent(transform, false);
                emitter = ao.AddComponent<ArcEmitter>();
                // PickArc supplies each arc's endpoints and OnRolled sets the light flash; both
                // are handed to the emitter as callbacks.
                emitter.Picker = PickArc;
                emitter.Rolled = OnRolled;
                emitter.Count = Mathf.Clamp(Plugin.ArcCount.Value, 1, 8);
                emitter.Segments = 6;
                emitter.Interval = 0.085f;
                emitter.Chance = 0.7f;
                emitter.Width = 0.014f * Mathf.Clamp(Plugin.ArcScale.Value, 0.3f, 3f);
                emitter.Jitter = 0.22f;
            }

            if (Plugin.SparkAmount.Value > 0f)
            {
                sparks = Volt.NewSystem(transform, "ThunderbrandHeadSparks", true);
                if (sparks != null)
                {
                    sparks.transform.localPosition = Center;
                    ParticleSystem.MainModule main = sparks.main;
                    main.loop = true;
                    // World simulation leaves sparks behind as the head moves, while hierarchy
                    // scaling sizes them with the weapon.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.035f);
                    main.gravityModifier = 0.1f;
                    main.maxParticles = 150;
                    ParticleSystem.EmissionModule em = sparks.emission;
                    em.enabled = true;
                    // 8 sparks per second at SparkAmount 1; Update switches this to 28 under
                    // Boost.
                    em.rateOverTime = 8f * Plugin.SparkAmount.Value;
                    ParticleSystem.ShapeModule sh = sparks.shape;
                    sh.enabled = true;
                    sh.shapeType = ParticleSystemShapeType.Sphere;
                    sh.radius = Mathf.Max(0.02f, Radius);
                    ParticleSystem.ColorOverLifetimeModule col = sparks.colorOverLifetime;
                    col.enabled = true;
                    col.color = new ParticleSystem.MinMaxGradient(Volt.SparkGradient());
                    sparks.Play();
                }
            }

            if (Plugin.LightMultiplier.Value > 0f)
            {
                GameObject lo = new GameObject("ThunderbrandLight");
                lo.transform.SetParent(transform, false);
                lo.transform.localPosition = Center;
                glow = lo.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = Volt.LightColor;
                glow.range = 3.5f;
                // Starts dark; Update sets the intensity every frame.
                glow.intensity = 0f;
                glow.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Always returns true. Scale is read from lossyScale.x alone, so a non-uniform scale is
        /// judged by its x axis.
        /// </summary>
        private bool PickArc(out Vector3 from, out Vector3 to)
        {
            // The emitter works in world space, so sizes follow the head's scale.
            float sx = Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.x));
            Vector3 c = transform.TransformPoint(Center);
            Vector3 anchor;
            // Explicit Points are head-local, so TransformPoint scales them. The fallback sphere
            // uses Radius times sx because onUnitSphere is in world units.
            if (Points != null && Points.Length > 0)
            {
                Vector3 p = Points[UnityEngine.Random.Range(0, Points.Length)];
                anchor = transform.TransformPoint(p);
            }
            else
            {
                anchor = c + UnityEngine.Random.onUnitSphere * Radius * sx;
            }

            Vector3 outward = anchor - c;
            // An anchor sitting on the center gives no direction, so a random one is used.
            Vector3 d = outward.sqrMagnitude > 1e-6f ? outward.normalized : UnityEngine.Random.onUnitSphere;
            // Well off radial, so each is its own shape instead of a spike along the blade.
            d = (d * 0.55f + UnityEngine.Random.onUnitSphere * 0.8f).normalized;
            // The base is at least 0.08 world units. For example, Radius 0.08 at scale 1, a random
            // factor of 1.5 and ArcScale 1 gives 0.12, or 0.168 under Boost; 12% of arcs are 2.2
            // times longer again.
            float len = Mathf.Max(0.08f, Radius * sx) * UnityEngine.Random.Range(0.9f, 2.4f) * Mathf.Clamp(Plugin.ArcScale.Value, 0.3f, 3f);
            if (Boost) len *= 1.4f;
            // A rare long one adds range without raising the rate.
            if (UnityEngine.Random.value < 0.12f) len *= 2.2f;

            from = anchor;
            to = anchor + d * len;
            return true;
        }

        private void OnRolled() { flash = 0.9f; }

        private void Update()
        {
            if (!built) Build();

            bool b = Boost;
            if (b != lastBoost)
            {
                lastBoost = b;
                if (sparks != null)
                {
                    ParticleSystem.EmissionModule em = sparks.emission;
                    em.rateOverTime = (b ? 28f : 8f) * Plugin.SparkAmount.Value;
                }
            }
            if (emitter != null)
            {
                emitter.Strength = b ? 1f : 0.8f;
                // Roll faster during a swing.
                emitter.Interval = b ? 0.05f : 0.085f;
            }
            if (glow != null)
            {
                flash = Mathf.Max(0f, flash - Time.deltaTime * 7f);
                float n = Mathf.PerlinNoise(Time.time * 16f, seed);
                // Intensity is the light multiplier × (1.5 boosted, 0.9 idle) × (0.45 + 0.5·noise
                // + flash). With noise near 0 to 1, the last factor runs about 0.45 to 0.95, and a
                // fresh flash lifts it to about 1.85.
                glow.intensity = Plugin.LightMultiplier.Value * (b ? 1.5f : 0.9f) * (0.45f + 0.5f * n + flash);
            }
        }
    }

    /// <summary>Trail and impact effects the maces share.</summary>
    internal static class ThunderbrandFX
    {
        /// <summary>
        /// Returns null when Volt.NewSystem gives no system. ThunderbrandHead emits every particle
        /// by hand with its own size and lifetime, so the start values here are only defaults.
        /// </summary>
        internal static ParticleSystem CreateTrailSystem(Transform parent)
        {
            ParticleSystem ps = Volt.NewSystem(parent, "ThunderbrandTrailFX", false);
            if (ps == null) return null;
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = Plugin.TrailLifetime.Value;
            main.startSpeed = 0f;
            main.startSize = Plugin.TrailSize.Value;
            main.gravityModifier = 0f;
            // Caps the whole trail, however many pieces the head emits per frame.
            main.maxParticles = 800;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false; // burst-per-frame from the head's script, not flat over time
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = false;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Volt.SparkGradient());
            ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
            so.enabled = true;
            // Each particle shrinks linearly from full size to zero over its life.
            so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new[]
            {
                new Keyframe(0f, 1f), new Keyframe(1f, 0f)
            }));
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Local-only effects, and none at all unless impact effects are on and Volt is ready.
        /// </summary>
        internal static void SpawnImpact(Vector3 point, Vector3 normal)
        {
            if (!Plugin.ImpactEnabled.Value || !Volt.Ready) return;
            // A near-zero normal falls back to straight up so the burst and bolts still have a
            // direction.
            if (normal.sqrMagnitude < 0.001f) normal = Vector3.up;
            normal.Normalize();
            Volt.SparkBurst(point, normal, Plugin.ImpactParticles.Value, 2.5f, 7f, 0.03f, 0.08f, 0.2f, 0.55f, 60f, 0.5f);
            if (Plugin.ArcsEnabled.Value)
            {
                // The integer Range excludes its upper bound, so this gives 2 or 3 bolts.
                int n = UnityEngine.Random.Range(2, 4);
                for (int i = 0; i < n; i++)
                {
                    // Arc away from the surface so they read as coming off the hit.
                    Vector3 d = (normal * 0.7f + UnityEngine.Random.onUnitSphere).normalized;
                    float len = UnityEngine.Random.Range(0.45f, 1.1f) * Mathf.Clamp(Plugin.ArcScale.Value, 0.3f, 3f);
                    BoltFlash.Spawn(point, point + d * len, 0.03f, 0.14f, len * 0.22f, 7);
                }
            }
            // The flash sits 0.3 units off the surface along the normal.
            Volt.Flash(point + normal * 0.3f, Plugin.ImpactLight.Value, 4f, 0.25f);
        }

        internal static void SpawnImpactShared(Vector3 point, Vector3 normal)
        {
            // Local effects come first. ThunderbrandNet.Spark runs only when impact effects are
            // enabled, so turning them off stops both.
            SpawnImpact(point, normal);
            if (Plugin.ImpactEnabled.Value) ThunderbrandNet.Spark(point, normal);
        }

        /// <summary>On a hit by the local player's mace during an attack: shocks the victim and
        /// sparks where the hit landed.</summary>
        internal static void OnDamage(HitData hit, object target)
        {
            // Hits made by ThunderbrandStrike.DealDamage are skipped because it shocks its targets
            // itself; this prevents a double shock and stray sparks.
            if (hit == null || ThunderbrandStrike.Suppress) return;
            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null || attacker != Player.m_localPlayer) return;
            if (!ThrowSystem.IsThunderbrandItem(attacker.GetCurrentWeapon())) return;
            // Hits the mace lands outside a swing get no shock or sparks.
            if (!attacker.InAttack()) return;

            Character victim = target as Character;
            // Only Characters hit with more than 0.01 lightning damage are shocked. Trees, rocks
            // and destructibles only get sparks.
            if (victim != null && victim != attacker && hit.m_damage.m_lightning > 0.01f)
            {
                ThunderbrandShock.ShockShared(victim);
            }

            if (!Plugin.ImpactEnabled.Value) return;
            // m_dir points from the attacker to the victim, so the sparks face back along it.
            Vector3 normal = hit.m_dir.sqrMagnitude > 0.001f ? -hit.m_dir.normalized : Vector3.up;
            SpawnImpactShared(hit.m_point, normal);
        }
    }

    /// <summary>Fades a light out over Duration seconds, then removes it.</summary>
    public class FlashFade : MonoBehaviour
    {
        public float Duration = 0.25f;

        private Light fadingLight;
        private float start;
        private float elapsed;

        private void Start()
        {
            fadingLight = GetComponent<Light>();
            // The light's intensity on its first frame is the value faded from.
            start = fadingLight != null ? fadingLight.intensity : 0f;
        }

        private void Update()
        {
            if (fadingLight == null) return;
            elapsed += Time.deltaTime;
            // The 0.01 floor keeps a zero Duration from dividing by zero. With Duration 0.25,
            // intensity is halved after 0.125 s.
            fadingLight.intensity = Mathf.Lerp(start, 0f, elapsed / Mathf.Max(0.01f, Duration));
            // Only the Light is destroyed, not the GameObject. Afterwards fadingLight reads as
            // null and Update returns early.
            if (elapsed >= Duration) Destroy(fadingLight);
        }
    }

    /// <summary>Destroys the object after a set number of seconds, networked if possible.</summary>
    public class TimedRemoval : MonoBehaviour
    {
        public float Seconds = 6f;

        private void Update()
        {
            Seconds -= Time.deltaTime;
            if (Seconds <= 0f)
            {
                ZNetView nv = GetComponent<ZNetView>();
                // An object with a valid ZNetView is claimed first and removed through ZNetScene.
                // Anything else is destroyed locally.
                if (nv != null && nv.IsValid())
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(base.gameObject);
                }
                else
                {
                    Destroy(base.gameObject);
                }
            }
        }
    }

    /// <summary>Hooks the Damage methods of everything a mace can hit, for the impact effects.</summary>
    [HarmonyPatch]
    internal static class ImpactPatches
    {
        /// <summary>
        /// Yields Damage(HitData) for each listed type that has it; a type without it on this game
        /// build is skipped instead of failing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            Type[] targets = new Type[]
            {
                typeof(Character),
                typeof(Destructible),
                typeof(TreeBase),
                typeof(TreeLog),
                typeof(MineRock),
                typeof(MineRock5)
            };
            foreach (Type t in targets)
            {
                MethodInfo m = AccessTools.Method(t, "Damage", new[] { typeof(HitData) });
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// __0 is the HitData argument, and __instance is the object that was hit.
        /// </summary>
        private static void Postfix(HitData __0, object __instance)
        {
            ThunderbrandFX.OnDamage(__0, __instance);
        }
    }
}
