using System;
using CompanionKit.Core;
using HarmonyLib;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// Stops AmbienceSound.OnUpdate from retrying every frame once it throws.
    /// The throwing component is disabled, so the failure becomes a one-time
    /// event per instance instead of a log line per frame. The log line carries
    /// the hierarchy path; this is ambience, not a companion, so the companion
    /// tag doesn't apply.
    /// </summary>
    [HarmonyPatch(typeof(AmbienceSound), "OnUpdate")]
    public static class AmbienceSoundGuard
    {
        /// <summary>
        /// Returning null from a Harmony finalizer discards the exception; a non-null return would
        /// rethrow it to the caller.
        /// </summary>
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, AmbienceSound __instance)
            => AmbienceGuard.Handle(__exception, __instance);
    }

    /// <summary>Same guard for AmbienceZone.OnUpdate.</summary>
    [HarmonyPatch(typeof(AmbienceZone), "OnUpdate")]
    public static class AmbienceZoneGuard
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, AmbienceZone __instance)
            => AmbienceGuard.Handle(__exception, __instance);
    }

    /// <summary>
    /// Keeps scene loads and area switches alive when
    /// GlobalAudioManager.ClearPlayers throws: the exception is logged and
    /// swallowed. It can't heal state already corrupted inside the call.
    /// </summary>
    [HarmonyPatch(typeof(GlobalAudioManager), "ClearPlayers")]
    public static class ClearPlayersGuard
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        {
            // Finalizers also run on normal completion, so a null exception means the call
            // succeeded and nothing is swallowed.
            if (__exception == null) return null;
            CompanionRuntime.Log.LogWarning("[AMBIENCE-GUARD] GlobalAudioManager.ClearPlayers threw ("
                + __exception.GetType().Name + ": " + __exception.Message
                + ") — swallowing so it can't abort a scene load/area switch.");
            return null;
        }
    }

    /// <summary>
    /// Swallows throws from GetUsableSoundInstance and returns no instance, so
    /// the caller skips that one-shot. The first throw per sound logs the
    /// manager's state for that sound (prefab alive?, instance list count and
    /// dead entries, busy/mixer keys, pool), after which a 10s heartbeat keeps
    /// the count visible.
    /// </summary>
    [HarmonyPatch(typeof(GlobalAudioManager), "GetUsableSoundInstance")]
    public static class GetUsableSoundInstanceGuard
    {
        /// <summary>
        /// One entry per sound that has already produced the detailed state dump; later throws for
        /// the same sound only count toward the heartbeat.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<GlobalAudioManager.Sounds> _detailed
            = new System.Collections.Generic.HashSet<GlobalAudioManager.Sounds>();
        /// <summary>
        /// Totals every swallowed throw across all sounds and is never reset, so the heartbeat
        /// reports a running sum.
        /// </summary>
        private static int _count;
        private static float _heartbeatAt;

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, GlobalAudioManager __instance,
                                   GlobalAudioManager.Sounds _sound, ref SplitableSoundSource __result)
        {
            if (__exception == null) return null;
            // Without this the caller would receive whatever default Harmony leaves in the result
            // when the original throws.
            __result = null; // no usable instance → caller treats as no-op
            _count++;
            // HashSet.Add returns false for a sound already present, so the stack trace and state
            // dump appear at most once per sound.
            if (_detailed.Add(_sound))
            {
                CompanionRuntime.Log.LogWarning("[AMBIENCE-RECON] GetUsableSoundInstance threw ("
                    + __exception.GetType().Name + ": " + __exception.Message + ") for sound '" + _sound + "'. "
                    + DescribeSoundState(__instance, _sound) + "\n" + __exception.StackTrace);
                _heartbeatAt = Time.unscaledTime;
            }
            else if (Time.unscaledTime - _heartbeatAt > 10f)
            {
                _heartbeatAt = Time.unscaledTime;
                CompanionRuntime.Log.LogWarning("[AMBIENCE-GUARD] GetUsableSoundInstance still failing — "
                    + _count + " swallowed so far; latest sound '" + _sound + "'.");
            }
            return null;
        }

        static string DescribeSoundState(GlobalAudioManager mgr, GlobalAudioManager.Sounds sound)
        {
            // The finalizer receives the instance the call was made on, which can be null or
            // destroyed while the manager is torn down.
            if (mgr == null) return "(no manager instance)";
            // The probe reads the manager's own dictionaries during a failure, so any throw here
            // is folded into the message instead of escaping the finalizer.
            try
            {
                string prefab = !mgr.m_soundPrefabs.ContainsKey(sound) ? "absent"
                    : (mgr.m_soundPrefabs[sound] == null ? "DESTROYED" : "ok");
                string inst = "absent";
                if (mgr.m_soundInstances.ContainsKey(sound))
                {
                    var list = mgr.m_soundInstances[sound];
                    int dead = 0;
                    // The object cast catches real nulls first; the Unity == then flags entries
                    // whose native object was destroyed but whose managed reference remains.
                    foreach (var s in list) if ((object)s != null && s == null) dead++;
                    inst = list.Count + " (dead " + dead + ")";
                }
                return "state: prefab=" + prefab + " busyKey=" + mgr.BusySounds.ContainsKey(sound)
                    + " instances=" + inst + " "
                    + "mixerKey=" + (mgr.MixerGroupPerSound != null && mgr.MixerGroupPerSound.ContainsKey(sound))
                    + " poolAlive=" + (mgr.m_soundPool != null);
            }
            catch (Exception e) { return "(state probe failed: " + e.Message + ")"; }
        }
    }

    public static class AmbienceGuard
    {
        /// <summary>
        /// Shared by both OnUpdate finalizers; always returns null, so the per-frame exception
        /// never propagates.
        /// </summary>
        public static Exception Handle(Exception exception, AmbienceSound instance)
        {
            if (exception == null) return null;

            CompanionRuntime.Log.LogWarning("[AMBIENCE-GUARD] '" + PathOf(instance) + "' (" + instance?.GetType().Name
                + ") OnUpdate threw (" + exception.GetType().Name + ": " + exception.Message
                + ") — disabling it so it stops retrying every frame.");
            try
            {
                // Each step is wrapped on its own so a failure to disable still lets the registry
                // removal run.
                if (instance != null) instance.enabled = false;
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning("[AMBIENCE-GUARD] disable failed: " + e.Message);
            }
            // Disabling alone isn't enough: GlobalAudioManager's registries can
            // still hold the disabled instance, and manager-driven .Play() calls
            // would keep retrying it. Remove it from those registries.
            try
            {
                if (instance != null && DonorHarvest.RemoveFromAudioRegistries(instance))
                    CompanionRuntime.Log.LogWarning("[AMBIENCE-GUARD] '" + PathOf(instance)
                        + "' also unregistered from GlobalAudioManager — manager-driven .Play() calls would otherwise keep retrying it after the disable.");
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning("[AMBIENCE-GUARD] unregister failed: " + e.Message);
            }
            return null;
        }

        public static string PathOf(Component c)
        {
            try
            {
                // Unity's overloaded == makes destroyed components compare equal to null here, not
                // only real nulls.
                if (c == null) return "<destroyed or null>";
                string p = c.gameObject.name;
                for (Transform t = c.transform.parent; t != null; t = t.parent) p = t.name + "/" + p;
                // The scene prefix separates objects with identical hierarchy paths in different
                // loaded scenes.
                return c.gameObject.scene.name + ":" + p;
            }
            catch { return "<unreadable>"; }
        }
    }
}
