// Stand-in for the engine's UnityEngine.Object: names, instance ids, Instantiate, Destroy and the null rule.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of every engine object; "== null" is true once destroyed.</summary>
    public class Object
    {
        static int s_nextId = 1;
        internal static readonly List<Object> s_live = new List<Object>();

        internal bool m_destroyed;
        internal bool m_destroyPending;
        int m_instanceId;
        string m_name = "";

        public Object()
        {
            Register();
        }

        /// <summary>Gives the object its id and makes it live (also for copies made without a constructor).</summary>
        internal void Register()
        {
            m_instanceId = s_nextId++;
            s_live.Add(this);
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public int GetInstanceID() => m_instanceId;

        public override bool Equals(object other)
        {
            var o = other as Object;
            return (!(o is null) || other == null) && this == o;
        }

        public override int GetHashCode() => m_instanceId;

        static bool IsDead(Object o) => o is null || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool deadA = IsDead(a);
            bool deadB = IsDead(b);
            return deadA || deadB ? deadA && deadB : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsDead(o);

        /// <summary>A copy of <paramref name="original"/> (for a GameObject or component: its whole tree).</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, null, null, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, position, rotation);
        }

        /// <summary>Destroys the object at the end of the frame (or after <paramref name="t"/> seconds).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsDead(obj))
            {
                PlayerLoop.ScheduleDestroy(obj, t);
            }
        }

        /// <summary>Destroys the object now.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!IsDead(obj))
            {
                obj.DestroyNow();
            }
        }

        /// <summary>Moves a root object (or a component's root object) to the DontDestroyOnLoad scene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_gameObject;
            if (IsDead(go))
            {
                return;
            }
            if (!(go.m_transform.m_parent is null))
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_scene = SceneManagement.SceneManager.DontDestroyScene;
        }

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            RemoveRef(s_live, this);
        }

        /// <summary>Removes <paramref name="item"/> by reference (Equals treats all destroyed objects as equal).</summary>
        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = list.FindLastIndex(x => ReferenceEquals(x, item));
            if (i >= 0)
            {
                list.RemoveAt(i);
            }
        }

        /// <summary>The objects of type T on active GameObjects in a scene (and the live non-scene ones).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return ToArray<T>(Found(typeof(T)));
        }

        internal static T[] ToArray<T>(List<Object> list)
        {
            return list.ConvertAll(o => (T)(object)o).ToArray();
        }

        static List<Object> Found(Type type)
        {
            return s_live.FindAll(o =>
            {
                if (!type.IsInstanceOfType(o))
                {
                    return false;
                }
                GameObject go = o as GameObject ?? (o as Component)?.m_gameObject;
                return go is null ? !Resources.IsAsset(o) : go.activeInHierarchy;
            });
        }
    }

    /// <summary>Thrown when a destroyed object's GameObject or Transform is read.</summary>
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }
}
