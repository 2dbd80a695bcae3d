// Stand-in for the Unity engine (UnityEngine): Object, the base of every engine object (ids, ==, Destroy, Instantiate, Find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        static readonly LinkedList<Object> s_live = new LinkedList<Object>();
        static readonly List<KeyValuePair<Object, double>> s_pending = new List<KeyValuePair<Object, double>>();

        int m_id;
        LinkedListNode<Object> m_node;
        internal bool m_destroyed, m_dying;
        internal string m_name = "";

        public Object() { Register(); }

        void Register() { m_id = ++s_nextId; m_destroyed = m_dying = false; m_node = s_live.AddLast(this); }

        public string name
        {
            get => this is Component c && c.m_go is not null ? c.m_go.m_name : m_name;
            set { if (this is Component c && c.m_go is not null) c.m_go.m_name = value; else m_name = value; }
        }

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_id;
        /// <summary>
        /// This stub gives only the name, while Unity's Object.ToString appends the object's type
        /// in parentheses after the name.
        /// </summary>
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.m_destroyed;
            if (b is null) return a.m_destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// Every live (not destroyed) object of type T, prefabs and inactive ones included, in creation order.
        internal static IEnumerable<T> Live<T>() where T : Object
        {
            var list = new List<T>();
            for (var n = s_live.First; n != null; n = n.Next) if (n.Value is T t && !t.m_destroyed) list.Add(t);
            return list;
        }

        /// Copy of a non-GameObject, non-Component object (Mesh, Material...): fields copied, containers renewed.
        internal virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            for (Type t = GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Array a) f.SetValue(c, a.Clone());
                    else if (v != null && Cloner.IsList(v.GetType())) f.SetValue(c, Activator.CreateInstance(v.GetType(), v));
                }
            c.Register();
            c.m_name = m_name + "(Clone)";
            return c;
        }

        /// Called once when the object is destroyed.
        protected virtual void OnDestroyed() { }

        internal void Kill()
        {
            if (m_destroyed) return;
            m_destroyed = m_dying = true;
            if (m_node != null) { s_live.Remove(m_node); m_node = null; }
            try { OnDestroyed(); } catch (Exception e) { Engine.Report(e); }
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_destroyed) return;
            s_pending.Add(new KeyValuePair<Object, double>(obj, Time.s_time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.m_destroyed || o.m_dying) return;
            if (o is GameObject go) Lifecycle.DestroyGameObject(go);
            else if (o is Component c) Lifecycle.DestroyComponent(c);
            else
            {
                o.m_dying = true;
                if (o is ScriptableObject) { var m = Lifecycle.Of(o.GetType()); Lifecycle.Call(o, m.OnDisable); Lifecycle.Call(o, m.OnDestroy); }
                o.Kill();
            }
        }

        /// Runs the destroys that are due (end of frame).
        internal static void ProcessDestroys()
        {
            for (int round = 0; round < 16 && s_pending.Count > 0; round++)
            {
                var list = s_pending.ToArray();
                s_pending.Clear();
                bool any = false;
                foreach (var p in list)
                    if (p.Value <= Time.s_time + 1e-6) { any = true; DestroyNow(p.Key); }
                    else s_pending.Add(p);
                if (!any) break;
            }
        }

        internal static void ClearAll()
        {
            s_pending.Clear();
            for (int round = 0; round < 8 && s_live.Count > 0; round++)
            {
                foreach (GameObject g in Live<GameObject>()) if (g.transform.m_parent is null) DestroyNow(g);
                foreach (Object o in Live<Object>()) if (!(o is Transform)) DestroyNow(o);
                s_pending.Clear();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_go;
            if (go is null) return;
            if (go.transform.m_parent is not null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.m_scene = new SceneManagement.Scene("DontDestroyOnLoad");
        }
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, false, default, default);

        /// <summary>
        /// Objects that are neither GameObjects nor Components, such as meshes or materials, always
        /// count as present in this stub, whereas Unity's FindObjectsOfType leaves assets out of
        /// its result.
        /// </summary>
        static bool InScene(Object o, bool includeInactive) => o switch
        {
            GameObject g => includeInactive || g.activeInHierarchy,
            Component c => c.m_go is not null && (includeInactive || c.m_go.activeInHierarchy),
            _ => true,
        };
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var r = new List<T>();
            foreach (T o in Live<T>()) if (InScene(o, includeInactive)) r.Add(o);
            return r.ToArray();
        }
    }
}
