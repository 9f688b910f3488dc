// The companion mod's behaviour, shared by the kit's example (Program.cs) and the kit tests.
using System;
using System.Collections;
using UnityEngine;

namespace CompanionKit.Example
{
    /// <summary>
    /// The companion mod's behaviour: ticks its companion every frame with itself as the host, keeps the
    /// anchor's stats and vitals on the body's captured ones, and runs the kit's coroutines.
    /// </summary>
    public class CompanionMod : MonoBehaviour
    {
        public Companion Companion;

        void Update()
        {
            Character player = CharacterManager.Instance?.GetFirstLocalCharacter();
            if (Companion?.Body == null || player == null) return;
            Companion.Tick(player, this);
            Companion.Anchor.ApplyCreatureStats(Companion.Body.CapturedStats);
            if (Companion.Body.CapturedStats != null) Companion.Anchor.ApplyVitals(Companion.Body.CapturedStats.MaxHealth);
        }

        /// <summary>Runs a kit coroutine on this behaviour until it reports back (null when it never does).</summary>
        public T Await<T>(Func<Action<T>, IEnumerator> start, float maxSeconds = 10f) where T : class
        {
            T result = null;
            bool done = false;
            StartCoroutine(start(r => { result = r; done = true; }));
            PlayerLoop.RunUntil(() => done, maxSeconds);
            return result;
        }

        /// <summary>The game moving the player: a walk at <paramref name="speed"/> m/s, facing the way.</summary>
        public static void Walk(Character player, Vector3 to, float speed)
        {
            Transform t = player.transform;
            t.rotation = Quaternion.LookRotation(to - t.position);
            while (Vector3.Distance(t.position, to) > 0.01f)
            {
                t.position = Vector3.MoveTowards(t.position, to, speed * PlayerLoop.DefaultDelta);
                PlayerLoop.Step(PlayerLoop.DefaultDelta);
            }
        }

        public static float Dist(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);
    }
}
