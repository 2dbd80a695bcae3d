// Stand-in for the Unity engine (UnityEngine): the script messages (Awake, OnEnable, Start, Update...) and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal sealed class Msgs
        {
            public MethodInfo Awake, Start, Update, LateUpdate, FixedUpdate, OnEnable, OnDisable, OnDestroy;
            public bool Loop;
        }

        static readonly Dictionary<Type, Msgs> s_cache = new Dictionary<Type, Msgs>();
        /// Components whose class has Start, Update, LateUpdate or FixedUpdate, in creation order.
        internal static readonly List<Component> Scripts = new List<Component>();

        internal static Msgs Of(Type type)
        {
            if (s_cache.TryGetValue(type, out Msgs m)) return m;
            m = new Msgs
            {
                Awake = Find(type, "Awake"), Start = Find(type, "Start"), Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"),
                OnEnable = Find(type, "OnEnable"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
            };
            m.Loop = m.Start != null || m.Update != null || m.LateUpdate != null || m.FixedUpdate != null;
            return s_cache[type] = m;
        }

        // By name, any access, parameterless, on the class chain (the most derived wins).
        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }

        internal static void Call(Object target, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                // In this stub, any message whose method returns an IEnumerator is started as a
                // coroutine, Awake and Update included, whereas Unity runs Start as a coroutine
                // but not Awake or Update.
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Engine.Report(e.InnerException ?? e); }
        }

        /// Brings a component's messages in line with its state: Awake once when its object is active in
        /// hierarchy, then OnEnable/OnDisable as (active and enabled) changes; coroutines stop when inactive.
        internal static void Refresh(Component c)
        {
            if (c.m_destroyed || c.m_dying || c.m_go is null || c is Transform) return;
            Msgs m = Of(c.GetType());
            bool active = c.m_go.activeInHierarchy;
            if (active && !c.m_awoken)
            {
                c.m_awoken = true;
                Call(c, m.Awake);
                if (c.m_destroyed || c.m_dying) return;
                active = c.m_go.activeInHierarchy;
            }
            bool want = active && c.IsEnabled;
            if (want && !c.m_enabledMsg) { c.m_enabledMsg = true; Call(c, m.OnEnable); }
            else if (!want && c.m_enabledMsg) { c.m_enabledMsg = false; Call(c, m.OnDisable); }
            if (!active && c is MonoBehaviour mb) Coroutine.Stop(mb, null);
        }

        /// After an object's activeInHierarchy changed: refresh it and its self-active descendants.
        internal static void ActiveChanged(GameObject go)
        {
            if (go.m_destroyed || go.m_dying) return;
            foreach (Component c in go.m_components.ToArray()) Refresh(c);
            foreach (Transform ch in go.transform.m_children.ToArray()) if (ch.m_go.m_active) ActiveChanged(ch.m_go);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is Transform)
            {
                if (c.m_go is not null && !c.m_go.m_dying) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            c.m_dying = true;
            Msgs m = Of(c.GetType());
            if (c.m_enabledMsg) { c.m_enabledMsg = false; Call(c, m.OnDisable); }
            if (c.m_awoken) Call(c, m.OnDestroy);
            if (c is MonoBehaviour mb) Coroutine.Stop(mb, null);
            c.m_go?.m_components.Remove(c);
            c.Kill();
        }

        internal static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all) g.m_dying = true;
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                    if (c.m_enabledMsg && !c.m_dying) { c.m_enabledMsg = false; Call(c, Of(c.GetType()).OnDisable); }
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c.m_dying) continue;
                    c.m_dying = true;
                    if (c.m_awoken) Call(c, Of(c.GetType()).OnDestroy);
                    if (c is MonoBehaviour mb) Coroutine.Stop(mb, null);
                }
            go.transform.m_parent?.m_children.Remove(go.transform);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components) c.Kill();
                g.Kill();
            }
        }

        static void Collect(GameObject g, List<GameObject> into)
        {
            if (g.m_dying) return;
            into.Add(g);
            foreach (Transform ch in g.transform.m_children) Collect(ch.m_go, into);
        }

        static bool Runs(Component c) => c.m_enabledMsg && !c.m_dying;

        internal static void Starts()
        {
            foreach (Component c in Scripts.ToArray())
                if (!c.m_started && Runs(c)) { c.m_started = true; Call(c, Of(c.GetType()).Start); }
        }

        internal static void Pass(Func<Msgs, MethodInfo> pick)
        {
            foreach (Component c in Scripts.ToArray())
                if (c.m_started && Runs(c)) Call(c, pick(Of(c.GetType())));
        }

        internal static void Compact() => Scripts.RemoveAll(c => c.m_destroyed);
    }
}
