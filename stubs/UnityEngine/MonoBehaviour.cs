// Stand-in for the engine's UnityEngine.MonoBehaviour: Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy
// called by name through reflection (any visibility), and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base class of scripts; the player loop drives its messages.</summary>
    public class MonoBehaviour : Behaviour
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal bool m_awoken;
        internal bool m_onEnabled;
        internal bool m_started;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        /// <summary>Starts a coroutine; it runs to its first yield now.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (m_destroyed || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            PlayerLoop.StartCoroutine(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_coroutines.ToArray())
            {
                co.Stop();
            }
        }

        /// <summary>Brings Awake/OnEnable/OnDisable in line with the GameObject's active state.</summary>
        internal void Sync(bool goActive)
        {
            if (m_destroyed)
            {
                return;
            }
            if (!goActive)
            {
                if (m_onEnabled)
                {
                    m_onEnabled = false;
                    Call("OnDisable");
                }
                StopAllCoroutines();
                return;
            }
            if (!m_awoken)
            {
                if (PlayerLoop.Suspended)
                {
                    PlayerLoop.DeferWake(m_gameObject);
                    return;
                }
                m_awoken = true;
                Call("Awake");
                if (m_destroyed || !m_gameObject.activeInHierarchy)
                {
                    return;
                }
            }
            if (m_enabled != m_onEnabled)
            {
                m_onEnabled = m_enabled;
                Call(m_enabled ? "OnEnable" : "OnDisable");
            }
        }

        internal void CallDestroy()
        {
            StopAllCoroutines();
            if (m_awoken)
            {
                m_awoken = false;
                Call("OnDestroy");
            }
        }

        /// <summary>Calls a parameterless message method by name; exceptions are logged. IEnumerator Start runs as a coroutine.</summary>
        internal void Call(string method)
        {
            MethodInfo m = Find(GetType(), method, 0);
            if (m == null)
            {
                return;
            }
            try
            {
                // Any parameterless message that returns an IEnumerator starts a coroutine here,
                // including Update or LateUpdate; Unity runs only some messages, such as Start, as
                // coroutines and reports a script error for a coroutine Update.
                if (m.Invoke(this, null) is IEnumerator routine && !m_destroyed && m_gameObject.activeInHierarchy)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
        }

        /// <summary>Calls a message method with one parameter (or none); false when there is no such method.</summary>
        internal bool InvokeMessage(string method, object value)
        {
            MethodInfo m = Find(GetType(), method, 1) ?? Find(GetType(), method, 0);
            if (m == null)
            {
                return false;
            }
            try
            {
                m.Invoke(this, m.GetParameters().Length == 1 ? new[] { value } : null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
            return true;
        }

        static MethodInfo Find(Type type, string name, int parameterCount)
        {
            var key = (type, name, parameterCount);
            if (!s_methods.TryGetValue(key, out MethodInfo found))
            {
                for (Type t = type; t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                {
                    found = Array.Find(t.GetMethods(Any), m => m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition);
                }
                s_methods[key] = found;
            }
            return found;
        }
    }
}
