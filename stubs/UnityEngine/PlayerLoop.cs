// Stand-in-only: the engine's player loop. The host steps it in real time; tests fast-forward it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in-only API driving the engine. One frame: advance Time; finish the scene operations that fell due;
    /// Start; Update (and NavMeshAgent movement); resume coroutines; LateUpdate; then the destroys that fell due.
    /// </summary>
    public static class PlayerLoop
    {
        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, double>> s_destroys = new List<KeyValuePair<Object, double>>();
        static readonly List<GameObject> s_deferredWake = new List<GameObject>();
        static int s_suspend;

        /// <summary>Default frame length (1/60 s).</summary>
        public const float DefaultDelta = 1f / 60f;

        /// <summary>Runs one frame of <paramref name="deltaSeconds"/>.</summary>
        public static void Step(float deltaSeconds)
        {
            Time.Advance(Math.Max(0f, deltaSeconds));
            SceneManager.ProcessPending();
            RunStarts();
            foreach (Behaviour b in s_behaviours.ToArray())
            {
                if (!b.isActiveAndEnabled)
                {
                    continue;
                }
                if (!(b is MonoBehaviour mb))
                {
                    b.EngineUpdate();
                }
                else if (mb.m_started)
                {
                    mb.Call("Update");
                }
            }
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (!co.m_done && !co.m_owner.m_destroyed && co.m_owner.m_gameObject.activeInHierarchy && Ready(co))
                {
                    Advance(co);
                }
            }
            s_coroutines.RemoveAll(c => c.m_done);
            foreach (Behaviour b in s_behaviours.ToArray())
            {
                if (b is MonoBehaviour mb && mb.m_started && b.isActiveAndEnabled)
                {
                    mb.Call("LateUpdate");
                }
            }
            List<KeyValuePair<Object, double>> due = s_destroys.FindAll(d => d.Value <= Time.s_time);
            s_destroys.RemoveAll(d => d.Value <= Time.s_time);
            due.ForEach(d => Object.DestroyImmediate(d.Key));
        }

        /// <summary>Runs <paramref name="frames"/> frames of <paramref name="delta"/> seconds.</summary>
        public static void Run(int frames, float delta = DefaultDelta)
        {
            for (int i = 0; i < frames; i++)
            {
                Step(delta);
            }
        }

        /// <summary>Runs frames of <paramref name="delta"/> until <paramref name="seconds"/> of unscaled time passed.</summary>
        public static void RunSeconds(float seconds, float delta = DefaultDelta)
        {
            Run((int)Math.Ceiling(seconds / delta - 1e-4), delta);
        }

        /// <summary>Runs frames until <paramref name="done"/> is true or <paramref name="maxSeconds"/> passed; returns done().</summary>
        public static bool RunUntil(Func<bool> done, float maxSeconds, float delta = DefaultDelta)
        {
            double end = Time.s_time + maxSeconds;
            while (!done())
            {
                if (Time.s_time >= end)
                {
                    return false;
                }
                Step(delta);
            }
            return true;
        }

        /// <summary>Runs frames in real time (each delta is the wall time the frame took) until <paramref name="stop"/> is true.</summary>
        public static void RunRealtime(Func<bool> stop, int framesPerSecond = 60)
        {
            var clock = Stopwatch.StartNew();
            double last = 0d;
            while (!stop())
            {
                double wait = last + 1d / framesPerSecond - clock.Elapsed.TotalSeconds;
                if (wait > 0d)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
                double now = clock.Elapsed.TotalSeconds;
                Step((float)Math.Min(now - last, 1d / 3d));
                last = now;
            }
        }

        /// <summary>Destroys every object (scripts get OnDisable/OnDestroy, as on quit), forgets scenes, assets, pending work and handlers, zeroes Time.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.s_live.ToArray())
            {
                if (o is GameObject go && go.m_transform.m_parent is null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            Object.s_live.ForEach(o => o.m_destroyed = true);
            Object.s_live.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_destroys.Clear();
            s_deferredWake.Clear();
            s_suspend = 0;
            SceneManager.Reset();
            Resources.Reset();
            Physics.Reset();
            Time.Reset();
        }

        // ---- internal plumbing ----

        internal static bool Suspended => s_suspend > 0;

        /// <summary>Holds Awake/OnEnable of new objects until Resume (scene build, Instantiate).</summary>
        internal static void Suspend() => s_suspend++;

        internal static void Resume()
        {
            if (--s_suspend > 0)
            {
                return;
            }
            while (s_deferredWake.Count > 0)
            {
                GameObject go = s_deferredWake[0];
                s_deferredWake.RemoveAt(0);
                bool active = go.activeInHierarchy;
                foreach (Component c in go.m_components.ToArray())
                {
                    (c as MonoBehaviour)?.Sync(active);
                }
            }
        }

        internal static void DeferWake(GameObject go)
        {
            if (!s_deferredWake.Contains(go))
            {
                s_deferredWake.Add(go);
            }
        }

        internal static void Register(Behaviour b) => s_behaviours.Add(b);

        internal static void Unregister(Behaviour b) => Object.RemoveRef(s_behaviours, b);

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (delay > 0f || !obj.m_destroyPending)
            {
                obj.m_destroyPending |= delay <= 0f;
                s_destroys.Add(new KeyValuePair<Object, double>(obj, Time.s_time + Math.Max(0f, delay)));
            }
        }

        /// <summary>Start for every awake, enabled script not started yet (also those made by another Start).</summary>
        static void RunStarts()
        {
            for (bool any = true; any;)
            {
                any = false;
                foreach (Behaviour b in s_behaviours.ToArray())
                {
                    if (b is MonoBehaviour mb && !mb.m_started && mb.m_awoken && mb.isActiveAndEnabled)
                    {
                        mb.m_started = any = true;
                        mb.Call("Start");
                    }
                }
            }
        }

        // ---- coroutines ----

        internal static void StartCoroutine(Coroutine co)
        {
            s_coroutines.Add(co);
            Advance(co);
        }

        static bool Ready(Coroutine co)
        {
            if (co.m_lastFrame >= Time.frameCount)
            {
                return false;
            }
            switch (co.m_wait)
            {
                case WaitForSeconds _:
                    return Time.s_time >= co.m_resumeAt;
                case Coroutine other:
                    return other.m_done;
                case AsyncOperation op:
                    return op.isDone;
                // Any other yielded value, such as null, resumes in the next frame's coroutine
                // pass after Update; in Unity a WaitForEndOfFrame resumes late in the same frame
                // instead.
                default:
                    return true;
            }
        }

        /// <summary>Runs the coroutine to its next yield; a yielded IEnumerator runs nested, exceptions end it.</summary>
        static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_owner);
                    co.Stop();
                    return;
                }
                if (co.m_done)
                {
                    return;
                }
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0)
                    {
                        co.Stop();
                    }
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    co.m_stack.Push(nested);
                    continue;
                }
                co.m_wait = top.Current;
                co.m_lastFrame = Time.frameCount;
                co.m_resumeAt = Time.s_time + ((top.Current as WaitForSeconds)?.m_seconds ?? 0f);
                return;
            }
        }
    }
}
