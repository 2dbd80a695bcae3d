// Stand-in for the Unity engine (UnityEngine): the serialization copy behind Object.Instantiate.
using System;
#pragma warning disable SYSLIB0050 // the [NonSerialized] / [Serializable] flags are read on purpose
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.m_go;
            if (src is null) return original.CloneAsset();

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneTree(src, map, pairs);
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            root.m_name = src.m_name + "(Clone)";
            Transform rt = root.transform;
            if (parent is not null && !parent.m_destroyed)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
                if (worldStays) { rt.position = src.transform.position; rt.rotation = src.transform.rotation; }
            }
            if (hasPose) { rt.position = pos; rt.rotation = rot; }
            if (root.activeInHierarchy) Lifecycle.ActiveChanged(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var dst = new GameObject(src.m_name) { m_active = src.m_active, layer = src.layer, tag = src.tag };
            Transform st = src.transform, dt = dst.transform;
            map[src] = dst;
            map[st] = dt;
            dt.m_lp = st.m_lp; dt.m_lr = st.m_lr; dt.m_ls = st.m_ls;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_go = dst;
                dst.m_components.Add(n);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (Transform ch in st.m_children)
            {
                if (ch.m_go.m_destroyed) continue;
                Transform ct = CloneTree(ch.m_go, map, pairs).transform;
                ct.m_parent = dt;
                dt.m_children.Add(ct);
            }
            return dst;
        }

        /// Serialized fields: public and not [NonSerialized], or [SerializeField]; of a storable type; declared below Component.
        static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] r)) return r;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic ? !f.IsNotSerialized : f.IsDefined(typeof(SerializeField), true)) && Storable(f.FieldType)) list.Add(f);
            return s_fields[type] = list.ToArray();
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src), map));
        }

        static bool Storable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || typeof(Object).IsAssignableFrom(t)) return true;
            // Arrays or lists whose elements are themselves arrays or lists count as storable
            // here, while Unity's serializer skips such nested collections.
            if (t.IsArray) return t.GetArrayRank() == 1 && Storable(t.GetElementType());
            if (IsList(t)) return Storable(t.GetGenericArguments()[0]);
            return t.IsValueType || PlainClass(t);
        }

        static bool PlainClass(Type t) => t.IsClass && !t.IsAbstract && (t.Attributes & TypeAttributes.Serializable) != 0
            && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");

        /// True when a value of this type can be copied bit for bit (no references to remap or deep-copy).
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (!t.IsValueType) return false;
            if (s_plain.TryGetValue(t, out bool r)) return r;
            s_plain[t] = true;
            r = true;
            foreach (FieldInfo f in Fields(t)) if (!Plain(f.FieldType)) { r = false; break; }
            return s_plain[t] = r;
        }

        static object Copy(object v, Dictionary<object, object> map)
        {
            // A null field of a serializable plain class stays null in the copy, while Unity's
            // serializer gives such a field a new instance.
            if (v is null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (Plain(t)) return v;
            if (v is Array a)
            {
                Type et = t.GetElementType();
                if (Plain(et)) return a.Clone();
                Array n = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map), i);
                return n;
            }
            if (IsList(t))
            {
                bool plain = Plain(t.GetGenericArguments()[0]);
                var n = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) n.Add(plain ? e : Copy(e, map));
                return n;
            }
            if (t.IsValueType)
            {
                foreach (FieldInfo f in Fields(t)) f.SetValue(v, Copy(f.GetValue(v), map)); // v is a fresh box
                return v;
            }
            if (!PlainClass(t)) return v;
            // Through the map, a plain object reached by several fields stays one shared object in
            // the copy and keeps its runtime type. Unity's serializer copies each reference
            // separately, using the field's declared type.
            if (map.TryGetValue(v, out object done)) return done;
            object c;
            try { c = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { c = RuntimeHelpers.GetUninitializedObject(t); }
            map[v] = c;
            CopyFields(v, c, map);
            return c;
        }
    }
}
