// Stand-in for the engine's UnityEngine.GameObject: a named node with a Transform, components, active flag, tag and layer.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>A node of the scene tree holding components.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly Transform m_transform;
        internal bool m_activeSelf = true;
        internal SceneData m_scene;

        /// <summary>A new active GameObject in the active scene (or in the scene being built).</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform { m_gameObject = this };
            m_components.Add(m_transform);
            m_scene = SceneManager.CreationScene;
            foreach (Type t in components ?? Type.EmptyTypes)
            {
                AddComponent(t);
            }
        }

        public Transform transform
        {
            get
            {
                CheckAlive();
                return m_transform;
            }
        }

        /// <summary>
        /// Any int is kept here. Unity accepts only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted here, including one never declared as a tag. Unity throws a
        /// UnityException when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>The scene of this object's root (invalid for prefabs).</summary>
        public Scene scene
        {
            get
            {
                SceneData s = m_transform.root.m_gameObject.m_scene;
                return s == null ? default(Scene) : new Scene(s.handle);
            }
        }

        public bool activeSelf => m_activeSelf;

        /// <summary>True when this object and all its parents are active and its root lives in a scene.</summary>
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf)
                {
                    return false;
                }
                Transform p = m_transform.m_parent;
                return p is null ? m_scene != null : p.m_gameObject.activeInHierarchy;
            }
        }

        /// <summary>Sets the active flag; wakes/enables or disables the tree.</summary>
        public void SetActive(bool value)
        {
            CheckAlive();
            if (m_activeSelf != value)
            {
                m_activeSelf = value;
                RefreshTree();
            }
        }

        internal void CheckAlive()
        {
            if (m_destroyed)
            {
                throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            }
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component; a MonoBehaviour on an active object gets Awake and OnEnable at once.</summary>
        public Component AddComponent(Type componentType)
        {
            CheckAlive();
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Behaviour b)
            {
                PlayerLoop.Register(b);
            }
            (c as MonoBehaviour)?.Sync(activeInHierarchy);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            CheckAlive();
            return m_components.Find(type.IsInstanceOfType);
        }

        public T[] GetComponents<T>() => Collect<T>(false, true, false);

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = Collect<T>(true, includeInactive, true);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Collect<T>(true, includeInactive, false);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Collect<T>(true, includeInactive, false));
        }

        T[] Collect<T>(bool children, bool includeInactive, bool firstOnly)
        {
            CheckAlive();
            var result = new List<T>();
            Walk(this, children, includeInactive, firstOnly, result);
            return result.ToArray();
        }

        static void Walk<T>(GameObject go, bool children, bool includeInactive, bool firstOnly, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_components)
            {
                if (c is T match && !c.m_destroyed && !(firstOnly && result.Count > 0))
                {
                    result.Add(match);
                }
            }
            if (children)
            {
                foreach (Transform child in go.m_transform.m_children.ToArray())
                {
                    Walk(child.m_gameObject, true, includeInactive, firstOnly, result);
                }
            }
        }

        // ---- messages and lookups ----

        /// <summary>Calls the named method (0 or 1 parameter, any visibility) on every MonoBehaviour of this object.</summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            CheckAlive();
            bool received = false;
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                {
                    received |= mb.InvokeMessage(methodName, value);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        /// <summary>An active GameObject by name or "a/b/c" path.</summary>
        public static GameObject Find(string name)
        {
            return (GameObject)s_live.Find(o => o is GameObject go && go.activeInHierarchy && go.MatchesPath(name));
        }

        bool MatchesPath(string path)
        {
            string[] parts = path.Trim('/').Split('/');
            Transform t = m_transform;
            for (int i = parts.Length - 1; i >= 0; i--, t = t.m_parent)
            {
                if (t is null || t.m_gameObject.name != parts[i])
                {
                    return false;
                }
            }
            return !path.StartsWith("/") || t is null;
        }

        // ---- life ----

        /// <summary>Runs Awake/OnEnable or OnDisable over the tree after an activation change.</summary>
        internal void RefreshTree()
        {
            bool active = activeInHierarchy;
            foreach (Component c in m_components.ToArray())
            {
                (c as MonoBehaviour)?.Sync(active);
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.m_gameObject.RefreshTree();
            }
        }

        /// <summary>OnDisable then OnDestroy over the tree, then detaches it and marks everything destroyed.</summary>
        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            var tree = new List<GameObject>();
            CollectTree(this, tree);
            var scripts = new List<MonoBehaviour>();
            tree.ForEach(go => scripts.AddRange(go.m_components.FindAll(c => c is MonoBehaviour).ConvertAll(c => (MonoBehaviour)c)));
            scripts.ForEach(mb => mb.Sync(false));
            scripts.ForEach(mb => mb.CallDestroy());
            Transform parent = m_transform.m_parent;
            if (!(parent is null))
            {
                RemoveRef(parent.m_children, m_transform);
                m_transform.m_parent = null;
            }
            foreach (GameObject go in tree)
            {
                go.m_components.ForEach(c => c.Kill());
                go.m_components.Clear();
                go.MarkDestroyed();
            }
        }

        static void CollectTree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            go.m_transform.m_children.ForEach(child => CollectTree(child.m_gameObject, tree));
        }
    }

    /// <summary>Whether SendMessage needs a receiver.</summary>
    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }
}
