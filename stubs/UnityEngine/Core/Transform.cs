// Stand-in for the Unity engine (UnityEngine): Transform (hierarchy and real position/rotation/scale maths) and Space.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_lp = Vector3.zero;
        internal Quaternion m_lr = Quaternion.identity;
        internal Vector3 m_ls = Vector3.one;

        internal Transform() { }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent) || m_destroyed) return;
            if (p is not null && (p.m_destroyed || p.IsChildOf(this)))
            {
                Debug.LogError("SetParent: cannot parent '" + name + "' under '" + p.name + "'.");
                return;
            }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            GameObject go = m_go;
            bool was = go.activeInHierarchy;
            if (p is null) go.m_scene = go.scene;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                m_ls = new Vector3(Div(ws.x, ps.x, m_ls.x), Div(ws.y, ps.y, m_ls.y), Div(ws.z, ps.z, m_ls.z));
            }
            if (go.activeInHierarchy != was) Lifecycle.ActiveChanged(go);
        }
        static float Div(float a, float b, float fallback) => System.Math.Abs(b) < 1e-12f ? fallback : a / b;
        static Vector3 InvScale(Vector3 v, Vector3 s) => new Vector3(Div(v.x, s.x, 0f), Div(v.y, s.y, 0f), Div(v.z, s.z, 0f));

        public Transform root { get { Transform t = this; while (t.m_parent is not null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        /// <summary>
        /// An index out of range surfaces here as the list's ArgumentOutOfRangeException, whereas
        /// Unity throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t is not null; t = t.m_parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();

        /// A child by name, or by a path "a/b/c" of child names (inactive children included).
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in cur.m_children) if (c.m_go.m_name == part) { next = c; break; }
                if (next is null) return null;
                cur = next;
            }
            return cur;
        }

        public Vector3 localPosition { get => m_lp; set => m_lp = value; }
        public Quaternion localRotation { get => m_lr; set => m_lr = value; }
        public Vector3 localScale { get => m_ls; set => m_ls = value; }

        public Vector3 position
        {
            get => m_parent is null ? m_lp : m_parent.TransformPoint(m_lp);
            set => m_lp = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_lr : m_parent.rotation * m_lr;
            set => m_lr = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                if (m_parent is null) return m_ls;
                Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation), Vector3.one) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_lp, m_lr, m_ls);
                return m_parent is null ? m : m_parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            p = m_lr * Vector3.Scale(p, m_ls) + m_lp;
            return m_parent is null ? p : m_parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent is not null) p = m_parent.InverseTransformPoint(p);
            return InvScale(Quaternion.Inverse(m_lr) * (p - m_lp), m_ls);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }
}
