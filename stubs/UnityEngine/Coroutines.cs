// Stand-in for the engine's coroutine types: YieldInstruction, Coroutine, WaitForSeconds, WaitForSecondsRealtime
// and AsyncOperation. The PlayerLoop resumes them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of the engine's yield instructions.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yield it to wait for its end.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal double m_resumeAt;
        internal int m_lastFrame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_done = true;
            m_stack.Clear();
            m_owner.m_coroutines.Remove(this);
        }
    }

    /// <summary>Waits the given scaled seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    /// <summary>A yield instruction that waits while keepWaiting is true (run as a nested enumerator).</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits the given unscaled seconds.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_seconds;
        float m_until = -1f;

        public WaitForSecondsRealtime(float time)
        {
            m_seconds = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f)
                {
                    m_until = Time.realtimeSinceStartup + m_seconds;
                }
                bool wait = Time.realtimeSinceStartup < m_until;
                m_until = wait ? m_until : -1f;
                return wait;
            }
        }
    }

    /// <summary>An operation that finishes in a later frame (scene load/unload, asset unload).</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }

        internal void Complete() => isDone = true;
    }
}
