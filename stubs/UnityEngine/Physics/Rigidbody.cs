// Stand-in for the Unity engine's physics (UnityEngine): Rigidbody, moved by Physics.Simulate each fixed step.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        [SerializeField] private bool m_UseGravity = true;
        [SerializeField] private bool m_IsKinematic;
        [SerializeField] private float m_Mass = 1f;

        internal Vector3 m_Velocity;
        internal bool m_Grounded;

        public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; } }
        public bool useGravity { get { return m_UseGravity; } set { m_UseGravity = value; } }
        public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; } }
        public float mass { get { return m_Mass; } set { m_Mass = value; } }

        /// <summary>Stand-in only: true when the last physics step left the body resting on a collider below it.</summary>
        public bool grounded { get { return m_Grounded; } }
    }
}
