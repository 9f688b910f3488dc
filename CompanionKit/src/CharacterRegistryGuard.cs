using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// Guards <c>CharacterManager.CharacterHasBeenDestroyed</c>, which evicts <c>m_characters[uid]</c> on the
    /// assumption that the destroyed character IS the registered instance. When a destroyed copy (e.g. a donor
    /// clone sharing a live NPC's UID) is NOT the registered instance and the registered one is still alive, the
    /// guard removes only the destroyed copy's <c>m_characterToInitialized</c> entry and skips the eviction, so the
    /// live NPC stays registered. Every other case falls through to vanilla.
    /// </summary>
    [HarmonyPatch(typeof(CharacterManager), "CharacterHasBeenDestroyed")]
    internal static class CharacterRegistryGuard
    {
        static int _guarded;
        static readonly HashSet<string> _warnedUids = new HashSet<string>();

        [HarmonyPrefix]
        static bool Prefix(CharacterManager __instance, Character _character)
        {
            try
            {
                // The object cast tests for a real null reference. Unity's overloaded == would
                // also report a destroyed character as null, and that is exactly the case this
                // prefix is called for.
                if (__instance == null || (object)_character == null)
                {
                    return true;
                }
                string uid = _character.UID;
                if (string.IsNullOrEmpty(uid))
                {
                    return true;
                }
                if (!__instance.m_characters.ContainsKey(uid))
                {
                    return true; // not registered — nothing for the guard to keep
                }
                Character registered = __instance.m_characters[uid];
                // Reference equality is deliberate here. Both objects may already be destroyed,
                // and Unity's == would then treat them as equal.
                if ((object)registered == (object)_character)
                {
                    return true; // the destroyed copy IS the registered instance — let vanilla evict it
                }
                // Unity's == is used here, so a destroyed registered instance counts as dead and
                // vanilla is allowed to evict it.
                if (registered == null)
                {
                    return true; // dead registered slot
                }
                // Drop the stale m_characterToInitialized entry keyed by the destroyed reference, and skip the
                // eviction vanilla would make against the live copy.
                __instance.m_characterToInitialized.Remove(_character);
                _guarded++;
                // Logs once per UID, while the _guarded count keeps rising for every hit.
                if (_warnedUids.Add(uid))
                {
                    CompanionRuntime.Log?.LogWarning("[CHAR-GUARD] guarded m_characters eviction: destroyed copy of '"
                        + uid + "' (go='" + SafeGoName(_character) + "') is not the registered instance ('"
                        + SafeGoName(registered) + "') — the live NPC stays registered (donor-unload asymmetry, "
                        + "DonorPhotonGuard's registry sibling; " + _guarded + " guarded total, "
                        + "further hits for this UID silent).");
                }
                // Returning false skips vanilla's CharacterHasBeenDestroyed entirely.
                return false;
            }
            catch (Exception e)
            {
                CompanionRuntime.Log?.LogWarning("[CHAR-GUARD] prefix failed (" + e.Message + ") — falling through to vanilla.");
                // Any failure returns true and runs vanilla, so the guard can never block the
                // eviction in an unexpected state.
                return true;
            }
        }

        static string SafeGoName(Character c)
        {
            try
            {
                // gameObject access on a destroyed component can throw, hence the catch.
                return c != null && c.gameObject != null ? c.gameObject.name : "?";
            }
            catch
            {
                return "?";
            }
        }
    }
}
