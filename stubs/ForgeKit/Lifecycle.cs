// Working replacement for ForgeKit (an outside library of the same maker), written from its callers:
// waiting, as a coroutine, for the local player to be ready.
using System;
using System.Collections;
using UnityEngine;

namespace ForgeKit
{
    public static class Lifecycle
    {
        /// <summary>Below this height a position is the void or a staging spot, not the world.</summary>
        private const float VoidFloorY = -3000f;

        /// <summary>
        /// Polls each frame until <paramref name="getPlayer"/> returns a character at a sane position
        /// (finite, above the void floor), then calls <paramref name="onReady"/>; after
        /// <paramref name="timeoutSeconds"/> of unscaled time calls <paramref name="onTimeout"/> with the reason.
        /// Stops silently when <paramref name="host"/> is destroyed.
        /// </summary>
        public static IEnumerator WhenPlayerReady(Func<Character> getPlayer, Action<Character> onReady,
            Action<string> onTimeout, float timeoutSeconds, MonoBehaviour host)
        {
            float deadline = Time.unscaledTime + timeoutSeconds;
            while (true)
            {
                if (host == null) yield break;
                var player = getPlayer();
                if (player != null && IsSane(player.transform.position))
                {
                    onReady(player);
                    yield break;
                }
                if (Time.unscaledTime >= deadline)
                {
                    onTimeout(player == null
                        ? $"no local player after {timeoutSeconds:F0}s"
                        : $"player still at an unusable position {player.transform.position} after {timeoutSeconds:F0}s");
                    yield break;
                }
                yield return null;
            }
        }

        private static bool IsSane(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y)
                && !float.IsNaN(p.z) && !float.IsInfinity(p.z) && p.y > VoidFloorY;
        }
    }
}
