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
        /// <summary>
        /// Every new object starts in a scene named SampleScene in this stub, whereas Unity places
        /// a new GameObject in whichever scene is currently active.
        /// </summary>
        internal Scene m_scene = new Scene("SampleScene");
        readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_name = name;
            m_transform = new Transform { m_go = this };
            m_components.Add(m_transform);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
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
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Walk(this, includeInactive || activeInHierarchy, includeInactive, r, true);
            return r.Count > 0 ? r[0] : default;
        }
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
        /// <summary>
        /// Scenes compare equal here whenever their names match, so two distinct scenes with the
        /// same name count as one; Unity compares the scenes' internal handles instead.
        /// </summary>
        public bool Equals(Scene other) => m_name == other.m_name;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_name?.GetHashCode() ?? 0;
        public static bool operator ==(Scene a, Scene b) => a.m_name == b.m_name;
        public static bool operator !=(Scene a, Scene b) => a.m_name != b.m_name;
        public override string ToString() => m_name ?? "";
    }
}
