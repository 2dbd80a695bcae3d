// Stand-in for the Unity engine's physics (UnityEngine): SphereCollider.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        [SerializeField] private float m_Radius = 0.5f;

        private void World(out Vector3 c, out float r)
        {
            Transform t = transform;
            Vector3 s = Abs(t.lossyScale);
            // Centred at the transform position; Unity's SphereCollider also has a center offset,
            // which this stub lacks.
            c = t.position;
            r = Mathf.Abs(m_Radius) * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }

        public override Bounds bounds
        {
            get { World(out Vector3 c, out float r); return new Bounds(c, Vector3.one * (2f * r)); }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            World(out Vector3 c, out float r);
            Vector3 d = p - c;
            float m = d.magnitude;
            return m <= r ? p : c + d * (r / m);
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, out float dist, out Vector3 normal)
        {
            World(out Vector3 c, out float r);
            normal = Vector3.zero;
            if (!RaySphere(o, d, c, r, out dist) || dist > max) return false;
            normal = (o + d * dist - c).normalized;
            return true;
        }
    }
}
