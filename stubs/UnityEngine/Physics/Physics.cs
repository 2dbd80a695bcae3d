// Stand-in for the Unity engine's physics (UnityEngine): Physics queries and the simple fixed-step body simulation.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray and overlap queries by testing each collider from Object.Live through its own
    /// Cast, Distance or SegmentDistance, after Accept filters on enabled state, active object,
    /// layer bit and trigger rule. Simulate moves each non-kinematic Rigidbody by gravity and
    /// velocity. It then casts five downward rays from the body's solid bounds and lifts the body
    /// onto the highest ground they hit.
    /// </summary>
    public static class Physics
    {
        private const int DefaultLayers = ~(1 << 2);   // everything but "Ignore Raycast"
        private const int AllLayers = -1;
        // Layers a body can stand on: all but characters (9, 17, 18, 20) and water, UI, effect, trigger,
        // non-solid, hitbox, smoke and water-volume layers.
        private const int GroundMask = ~((1 << 4) | (1 << 5) | (1 << 8) | (1 << 9) | (1 << 14) | (1 << 16) | (1 << 17)
                                         | (1 << 18) | (1 << 19) | (1 << 20) | (1 << 24) | (1 << 25));
        /// <summary>
        /// Fixed at true here, whereas Unity's Physics.queriesHitTriggers is a settable property
        /// defaulting to true, so UseGlobal always lets triggers through.
        /// </summary>
        private const bool QueriesHitTriggers = true;

        private static Vector3 s_Gravity = new Vector3(0f, -9.81f, 0f);

        public static Vector3 gravity { get { return s_Gravity; } set { s_Gravity = value; } }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        }

        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Unity's RaycastAll returns hits in no set order; this stub sorts them by distance.
            return Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, null).ToArray();
        }

        // ---- Overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Object.Live<Collider>())
                if (Accept(c, layerMask, queryTriggerInteraction) && c.Distance(position) <= radius)
                    found.Add(c);
            return found.ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Object.Live<Collider>())
                if (Accept(c, layerMask, queryTriggerInteraction) && c.SegmentDistance(point0, point1, radius) <= radius)
                    found.Add(c);
            return found.ToArray();
        }

        // ---- Internals ----

        private static bool Accept(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) return false;
            if ((mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !QueriesHitTriggers)))
                return false;
            return true;
        }

        /// <summary>All hits of the ray, sorted by distance; colliders of <paramref name="skip"/> are left out.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction q, Rigidbody skip)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || max < 0f) return hits;
            Vector3 d = direction / len;
            foreach (Collider c in Object.Live<Collider>())
            {
                if (!Accept(c, mask, q) || (skip != null && c.attachedRigidbody == skip)) continue;
                if (c.Cast(origin, d, max, out float dist, out Vector3 n))
                    hits.Add(new RaycastHit { m_Point = origin + d * dist, m_Normal = n, m_Distance = dist, m_Collider = c });
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        private static bool First(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction q, Rigidbody skip, out RaycastHit hit)
        {
            List<RaycastHit> hits = Cast(origin, direction, max, mask, q, skip);
            hit = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        private static readonly float[] probeX = { 0f, 0.5f, -0.5f, 0f, 0f };
        private static readonly float[] probeZ = { 0f, 0f, 0f, 0.5f, -0.5f };

        /// <summary>
        /// One physics step (the Engine calls it after FixedUpdate): every active, non-kinematic Rigidbody takes
        /// gravity, moves by velocity * dt, and is then kept from sinking into the non-trigger colliders
        /// of other objects below it: placed on top, its downward speed zeroed, grounded.
        /// </summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in Object.Live<Rigidbody>())
            {
                if (rb == null || !rb.gameObject.activeInHierarchy) continue;
                Transform t = rb.transform;
                if (rb.isKinematic)
                {
                    rb.m_Grounded = false;
                    continue;
                }
                Vector3 v = rb.m_Velocity;
                if (rb.useGravity) v += s_Gravity * dt;

                // The body's own solid colliders, before the move.
                bool any = false;
                Bounds b = default(Bounds);
                foreach (Collider c in rb.GetComponentsInChildren<Collider>())
                {
                    if (!c.enabled || c.isTrigger || c.attachedRigidbody != rb) continue;
                    if (any) b.Encapsulate(c.bounds); else { b = c.bounds; any = true; }
                }

                Vector3 move = v * dt;
                t.position += move;

                rb.m_Grounded = false;
                if (any && v.y <= 0f)
                {
                    // Rays down from the body's middle (before the move) to just under its new bottom.
                    float bottom = b.min.y + move.y;
                    float top = b.min.y + Mathf.Max(b.extents.y, 0.05f);
                    Vector3 mid = b.center + move;
                    float ground = float.NegativeInfinity;
                    for (int i = 0; i < probeX.Length; i++)
                    {
                        Vector3 o = new Vector3(mid.x + probeX[i] * b.extents.x, top, mid.z + probeZ[i] * b.extents.z);
                        if (First(o, Vector3.down, top - bottom + 0.01f, GroundMask, QueryTriggerInteraction.Ignore, rb, out RaycastHit hit)
                            && hit.m_Point.y > ground)
                            ground = hit.m_Point.y;
                    }
                    if (!float.IsNegativeInfinity(ground))
                    {
                        t.position += new Vector3(0f, ground - bottom, 0f);
                        v.y = 0f;
                        rb.m_Grounded = true;
                    }
                }
                rb.m_Velocity = v;
            }
        }
    }
}
