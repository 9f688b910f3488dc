using System;
using System.Collections;
using UnityEngine;

namespace CompanionKit.Tests.Kit
{
    /// <summary>
    /// A companion mod as the kit tests join it (as example/Kit does): a behaviour that ticks its companion every
    /// frame with itself as the host, keeps the anchor's stats on the body's captured ones, and runs the kit's
    /// coroutines.
    /// </summary>
    public sealed class KitMod : MonoBehaviour
    {
        public Companion Companion;

        /// <summary>The mod's persistent GameObject with this behaviour.</summary>
        public static KitMod Create()
        {
            var go = new GameObject("TestCompanionMod");
            DontDestroyOnLoad(go);
            return go.AddComponent<KitMod>();
        }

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

        /// <summary>A body harvested from the donor scene for <paramref name="creature"/>, built in front of the player.</summary>
        public CompanionBody Harvest(string creature) =>
            Await<CompanionBody>(done => DonorHarvest.Harvest(CompanionKit.Example.World.Donor, creature,
                CharacterManager.Instance.GetFirstLocalCharacter(), done));

        /// <summary>A new companion wearing <paramref name="body"/> with combat, ticked from now on.</summary>
        public Companion Adopt(CompanionBody body)
        {
            Companion = new Companion();
            Companion.AdoptBody(body, true).SetAttackProfile(body.CapturedStats);
            return Companion;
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
