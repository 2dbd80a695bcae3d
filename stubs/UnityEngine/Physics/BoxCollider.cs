// Stand-in for the Unity engine's physics (UnityEngine): BoxCollider, an oriented box.
namespace UnityEngine
{
    /// <summary>
    /// World turns the stored center and size into a world center, rotation and half extents.
    /// Closest works in the box's local frame and clamps the point to the half extents. Cast also
    /// works in that frame and slab-tests each axis.
    /// </summary>
    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }

        private void World(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            Transform t = transform;
            c = t.TransformPoint(m_Center);
            rot = t.rotation;
            half = Abs(Vector3.Scale(m_Size, t.lossyScale)) * 0.5f;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 c, out Quaternion rot, out Vector3 h);
                Vector3 e = Abs(rot * Vector3.right) * h.x + Abs(rot * Vector3.up) * h.y + Abs(rot * Vector3.forward) * h.z;
                return new Bounds(c, e * 2f);
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            World(out Vector3 c, out Quaternion rot, out Vector3 h);
            Vector3 l = Quaternion.Inverse(rot) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + rot * l;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            World(out Vector3 c, out Quaternion rot, out Vector3 h);
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - c), ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-9f)
                {
                    if (Mathf.Abs(lo[i]) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i], s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || tmin > max) return false;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            dist = tmin;
            normal = rot * n;
            return true;
        }
    }
}
