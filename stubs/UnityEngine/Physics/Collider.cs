// Stand-in for the Unity engine's physics (UnityEngine): Collider, the base of the collider shapes.
namespace UnityEngine
{
    public abstract class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }

        /// <summary>The Rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        /// <summary>World-space axis-aligned bounds of the shape.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>The point of the shape closest to <paramref name="position"/>; the position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) { return Closest(position); }

        internal abstract Vector3 Closest(Vector3 p);

        /// <summary>Ray (normalized dir) entering the shape at distance 0..max; no hit when the origin is inside.</summary>
        internal abstract bool Cast(Vector3 o, Vector3 d, float max, out float dist, out Vector3 normal);

        internal float Distance(Vector3 p) { return (p - Closest(p)).magnitude; }

        /// <summary>Smallest distance from the segment a-b to the shape (convex, so a ternary search is exact).</summary>
        internal float SegmentDistance(Vector3 a, Vector3 b, float enough)
        {
            float lo = 0f, hi = 1f;
            float best = Mathf.Min(Distance(a), Distance(b));
            for (int i = 0; i < 40 && best > enough; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                float f1 = Distance(a + (b - a) * m1), f2 = Distance(a + (b - a) * m2);
                best = Mathf.Min(best, Mathf.Min(f1, f2));
                if (f1 < f2) hi = m2; else lo = m1;
            }
            return best;
        }

        internal static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }

        /// <summary>Entering distance of a ray (normalized dir) into a sphere, when the origin is outside it.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            float disc = b * b - cc;
            if (cc <= 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }
    }
}
