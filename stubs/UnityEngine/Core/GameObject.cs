// Stand-in for the Unity engine (UnityEngine): GameObject (components, activity, scene, lookups).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal Scene m_scene = new Scene("SampleScene");
        readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_name = name;
            m_transform = new Transform { m_go = this };
            m_components.Add(m_transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public Scene scene => m_transform.root.m_go.m_scene;

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (m_transform.m_parent is null || m_transform.m_parent.m_go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (activeInHierarchy != was) Lifecycle.ActiveChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed || type is null) return null;
            if (type == typeof(Transform)) return m_transform;
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + type.Name + "' is not a concrete Component type.");
                return null;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = this;
            m_components.Add(c);
            c.OnAdded();
            if (activeInHierarchy) Lifecycle.Refresh(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (!c.m_destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (Component c in m_components) if (!c.m_destroyed && c is T t) r.Add(t);
            return r.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Walk(this, includeInactive || activeInHierarchy, includeInactive, r, true);
            return r.Count > 0 ? r[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Walk(this, includeInactive || activeInHierarchy, includeInactive, r, false);
            return r.ToArray();
        }
        // Depth first, self included; inactive objects only when asked.
        static bool Walk<T>(GameObject g, bool active, bool includeInactive, List<T> into, bool first)
        {
            if (!active) return false;
            foreach (Component c in g.m_components)
                if (!c.m_destroyed && c is T t) { into.Add(t); if (first) return true; }
            foreach (Transform ch in g.m_transform.m_children)
                if (Walk(ch.m_go, includeInactive || ch.m_go.m_active, includeInactive, into, first)) return true;
            return false;
        }

        /// Self, then the parents (inactive ones included in this stand-in).
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t is not null; t = t.m_parent)
            {
                T c = t.m_go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentInParent<T>();

        /// An active GameObject by name, or by a path "root/child/...".
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (GameObject g in Live<GameObject>())
            {
                if (!g.activeInHierarchy || g.m_name != first) continue;
                if (slash < 0) { if (name[0] != '/' || g.m_transform.m_parent is null) return g; continue; }
                if (g.m_transform.m_parent is not null) continue;
                Transform t = g.m_transform.Find(path.Substring(slash + 1));
                if (t is not null && t.m_go.activeInHierarchy) return t.m_go;
            }
            return null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        readonly string m_name;
        internal Scene(string name) { m_name = name; }
        public string name => m_name;
        public bool IsValid() => m_name != null;
        public bool isLoaded => m_name != null;
        public GameObject[] GetRootGameObjects()
        {
            var r = new List<GameObject>();
            foreach (GameObject g in Object.Live<GameObject>())
                if (g.transform.m_parent is null && g.m_scene.m_name == m_name) r.Add(g);
            return r.ToArray();
        }
        public bool Equals(Scene other) => m_name == other.m_name;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_name?.GetHashCode() ?? 0;
        public static bool operator ==(Scene a, Scene b) => a.m_name == b.m_name;
        public static bool operator !=(Scene a, Scene b) => a.m_name != b.m_name;
        public override string ToString() => m_name ?? "";
    }
}
