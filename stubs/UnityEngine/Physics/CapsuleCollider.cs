// Stand-in for the Unity engine's physics (UnityEngine): CapsuleCollider (direction 0 = X, 1 = Y, 2 = Z).
namespace UnityEngine
{
    /// <summary>
    /// World turns center, radius, height and direction into a world core segment and radius,
    /// scaling the radius by the larger cross-axis scale. The segment shrinks to a point when the
    /// scaled height is under twice the radius. Bounds, Closest and Cast all measure against that
    /// segment, and Cast takes the nearer of the cylinder side and the two end spheres.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }
        public int direction { get { return m_Direction; } set { m_Direction = value; } }

        /// <summary>World segment a-b of the capsule's core and its world radius.</summary>
        private void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = Abs(t.lossyScale);
            float along = m_Direction == 0 ? s.x : m_Direction == 2 ? s.z : s.y;
            float across = m_Direction == 0 ? Mathf.Max(s.y, s.z) : m_Direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
            r = Mathf.Abs(m_Radius) * across;
            float half = Mathf.Max(Mathf.Abs(m_Height) * along * 0.5f - r, 0f);
            Vector3 axis = t.rotation * (m_Direction == 0 ? Vector3.right : m_Direction == 2 ? Vector3.forward : Vector3.up);
            Vector3 c = t.TransformPoint(m_Center);
            a = c - axis * half;
            b = c + axis * half;
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                Vector3 min = Vector3.Min(a, b) - Vector3.one * r, max = Vector3.Max(a, b) + Vector3.one * r;
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = OnSegment(a, b, p), d = p - q;
            float m = d.magnitude;
            return m <= r ? p : q + d * (r / m);
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, out float dist, out Vector3 normal)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            dist = 0f;
            normal = Vector3.zero;
            if ((o - OnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity, t;
            // Side of the cylinder between the two ends.
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard;
            if (baba > 1e-12f && qa > 1e-12f)
            {
                float qb = baba * Vector3.Dot(d, oa) - baoa * bard;
                float qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (h >= 0f)
                {
                    t = (-qb - Mathf.Sqrt(h)) / qa;
                    float y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) best = t;
                }
            }
            if (RaySphere(o, d, a, r, out t) && t < best) best = t;
            if (RaySphere(o, d, b, r, out t) && t < best) best = t;
            if (float.IsPositiveInfinity(best) || best > max) return false;
            dist = best;
            Vector3 p = o + d * best;
            normal = (p - OnSegment(a, b, p)).normalized;
            return true;
        }
    }
}
