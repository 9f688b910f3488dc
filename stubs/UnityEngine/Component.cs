// Stand-in for the engine's UnityEngine.Component and UnityEngine.Behaviour: a part attached to a GameObject.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject m_gameObject;

        /// <summary>The GameObject this component is attached to; throws once destroyed.</summary>
        public GameObject gameObject
        {
            get
            {
                CheckAlive();
                return m_gameObject;
            }
        }

        /// <summary>The Transform of the GameObject; throws once destroyed.</summary>
        public Transform transform
        {
            get
            {
                CheckAlive();
                return m_gameObject.m_transform;
            }
        }

        /// <summary>The GameObject's name.</summary>
        public override string name
        {
            get => m_gameObject is null ? base.name : m_gameObject.name;
            set
            {
                if (m_gameObject is null)
                {
                    base.name = value;
                }
                else
                {
                    m_gameObject.name = value;
                }
            }
        }

        internal void CheckAlive()
        {
            if (m_destroyed || m_gameObject is null)
            {
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
            }
        }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            gameObject.SendMessage(methodName, value, options);
        }

        /// <summary>Removes the component (a MonoBehaviour gets OnDisable and OnDestroy first).</summary>
        internal override void DestroyNow()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. Destroy the GameObject instead.");
                return;
            }
            if (this is MonoBehaviour mb)
            {
                mb.Sync(false);
                mb.CallDestroy();
            }
            if (!(m_gameObject is null))
            {
                RemoveRef(m_gameObject.m_components, this);
            }
            Kill();
        }

        /// <summary>Marks this component dead (no callbacks).</summary>
        internal void Kill()
        {
            if (this is Behaviour b)
            {
                PlayerLoop.Unregister(b);
            }
            MarkDestroyed();
        }
    }

    /// <summary>A component that can be enabled or disabled.</summary>
    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        /// <summary>Enabled flag; a MonoBehaviour gets OnEnable/OnDisable when it changes on an active object.</summary>
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled != value)
                {
                    m_enabled = value;
                    if (this is MonoBehaviour mb && !m_destroyed && !(m_gameObject is null))
                    {
                        mb.Sync(m_gameObject.activeInHierarchy);
                    }
                }
            }
        }

        /// <summary>True when enabled and its GameObject is active in the hierarchy.</summary>
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && !(m_gameObject is null) && m_gameObject.activeInHierarchy;

        /// <summary>Per-frame work of an engine component (NavMeshAgent), run in the Update phase.</summary>
        internal virtual void EngineUpdate()
        {
        }
    }
}
