using System;
using HarmonyLib;

namespace CompanionKit
{
    /// <summary>
    /// Save guard for the harvest window. Prefix on <see cref="SaveManager.Save(bool, bool)"/>:
    /// while the guard window is open it calls <c>SetSaveRequired()</c> and suppresses this
    /// save, so the game saves again later.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save), typeof(bool), typeof(bool))]
    public static class DonorSaveGuard
    {
        /// <summary>Harmony prefix on <see cref="SaveManager.Save(bool, bool)"/> — while the
        /// harvest window is open, defers the save (<c>SetSaveRequired</c>) and suppresses it.</summary>
        [HarmonyPrefix]
        static bool Prefix(SaveManager __instance, bool _async, bool _forceSaveEnvironment)
        {
            try
            {
                // Saves are touched only while the same window that suppresses donor registration
                // is open and unexpired.
                if (!DonorPhotonGuard.WindowActive)
                    return true;

                // Marking the save as required before returning false keeps the request pending
                // instead of discarding it.
                __instance.SetSaveRequired();
                CompanionRuntime.Log.LogWarning(
                    $"[SAVE-GUARD] save requested mid-harvest (async={_async}, forceEnv={_forceSaveEnvironment}) " +
                    "— deferred via SetSaveRequired; vanilla re-fires it after the window closes.");
                return false;
            }
            catch (Exception ex)
            {
                CompanionRuntime.Log.LogWarning($"[SAVE-GUARD] prefix error (save allowed): {ex.Message}");
                // A failing prefix lets the save run, since a lost save is worse than one taken
                // mid-harvest.
                return true;
            }
        }
    }
}
