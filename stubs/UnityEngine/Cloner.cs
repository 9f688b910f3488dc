// Stand-in for the engine's cloning behind Object.Instantiate: a deep copy of a GameObject tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Copies a GameObject tree with its components. Every field of a component (public and private, base classes
    /// included, engine bookkeeping and delegates excluded) is copied; references into the copied tree point at the
    /// copies, others stay shared; arrays and List&lt;T&gt; are copied with their elements mapped the same way.
    /// The copies wake (Awake/OnEnable) once the whole tree is copied.
    /// </summary>
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        sealed class RefComparer : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => o.GetInstanceID();
        }

        public static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays = false)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var map = new Dictionary<Object, Object>(new RefComparer());
            GameObject source = original as GameObject ?? (original as Component)?.m_gameObject;
            if (source is null)
            {
                return ClonePlain(original, map);
            }
            var pairs = new List<KeyValuePair<Component, Component>>();
            PlayerLoop.Suspend();
            try
            {
                GameObject copy = CopyTree(source, null, map, pairs);
                copy.name = source.name + "(Clone)";
                pairs.ForEach(p => CopyFields(p.Key, p.Value, map));
                Transform t = copy.m_transform;
                if (!(parent is null))
                {
                    t.SetParent(parent, worldPositionStays);
                }
                t.position = position ?? t.position;
                t.rotation = rotation ?? t.rotation;
                copy.RefreshTree();
            }
            finally
            {
                PlayerLoop.Resume();
            }
            return map[original];
        }

        static Object ClonePlain(Object original, Dictionary<Object, Object> map)
        {
            Type type = original.GetType();
            Object plain;
            if (original is Material material)
            {
                plain = new Material(material);
            }
            else
            {
                plain = (Object)FormatterServices.GetUninitializedObject(type);
                plain.Register();
                CopyFields(original, plain, map);
            }
            plain.name = original.name + "(Clone)";
            return plain;
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name) { m_activeSelf = src.m_activeSelf, tag = src.tag, layer = src.layer };
            Transform t = go.m_transform;
            Transform st = src.m_transform;
            map[src] = go;
            map[st] = t;
            if (parent is null)
            {
                t.SetPositionAndRotation(st.position, st.rotation);
                t.localScale = st.lossyScale;
            }
            else
            {
                go.m_scene = null;
                t.m_parent = parent;
                parent.m_children.Add(t);
                t.localPosition = st.localPosition;
                t.localRotation = st.localRotation;
                t.localScale = st.localScale;
            }
            foreach (Component c in src.m_components)
            {
                if (c is Transform)
                {
                    continue;
                }
                var dst = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b)
                {
                    ((Behaviour)dst).m_enabled = b.m_enabled;
                }
                map[c] = dst;
                pairs.Add(new KeyValuePair<Component, Component>(c, dst));
                go.Attach(dst);
            }
            foreach (Transform child in st.m_children)
            {
                CopyTree(child.m_gameObject, t, map, pairs);
            }
            return go;
        }

        static bool IsEngineBase(Type t)
        {
            return t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour);
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); !IsEngineBase(t); t = t.BaseType)
            {
                // Unity copies only serialized fields and leaves every other field at the value
                // its constructor gave. Here every declared field is overwritten, non-public and
                // [NonSerialized] ones included. The only exception is delegate fields, which keep
                // what Activator.CreateInstance set.
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        f.SetValue(dst, Map(f.GetValue(src), map));
                    }
                }
            }
        }

        static object Map(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object copy) ? copy : o;
            }
            if (value is Array array)
            {
                var copyArray = (Array)array.Clone();
                for (int i = 0; i < copyArray.Length && !array.GetType().GetElementType().IsValueType; i++)
                {
                    copyArray.SetValue(Map(copyArray.GetValue(i), map), i);
                }
                return copyArray;
            }
            Type type = value?.GetType();
            if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(Map(item, map));
                }
                return list;
            }
            // Any other reference is returned as the same instance, so the original and the clone
            // share it. This covers a Dictionary or a [Serializable] plain class, for example.
            // Unity instead gives the clone its own copy of a serialized nested class, and fresh
            // constructor values for fields it does not serialize.
            return value;
        }
    }
}
