using System;
using System.Linq;
using CompanionKit.Core;
using HarmonyLib;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// Harmony prefix on <see cref="NetworkingPeer.RegisterPhotonView"/> that hands each
    /// registration to <see cref="DonorPhotonGuard.OnRegister"/>.
    /// </summary>
    [HarmonyPatch(typeof(NetworkingPeer), "RegisterPhotonView")]
    public static class RegisterPhotonViewGuard
    {
        /// <summary>Harmony prefix on <see cref="NetworkingPeer.RegisterPhotonView"/> — thin
        /// delegate to <see cref="DonorPhotonGuard.OnRegister"/>.</summary>
        [HarmonyPrefix]
        static bool Prefix(NetworkingPeer __instance, PhotonView netView)
        {
            return DonorPhotonGuard.OnRegister(__instance, netView);
        }
    }

    /// <summary>
    /// Donor-registration guard: while a harvest window is open, views belonging to the
    /// donor scene are not registered.</summary>
    public static class DonorPhotonGuard
    {
        /// <summary>Hard expiry of an open window, in seconds.</summary>
        private const float ExpirySeconds = 30f;
        /// <summary>The scene being destroyed by the open window.</summary>
        private static string _scene;
        /// <summary>Registrations suppressed by the open window.</summary>
        private static int _skipped;

        /// <summary>Open-window state with its own token and expiry.</summary>
        private static readonly GuardWindow _window = new GuardWindow(ExpirySeconds);

        /// <summary>Whether the open window suppresses registration.</summary>
        private static bool Active => _window.Active(UnityEngine.Time.realtimeSinceStartup);

        /// <summary>Whether a guard window is currently open and not expired.</summary>
        public static bool WindowActive => Active;

        /// <summary>Open the window for a harvest of <paramref name="donorScene"/>. Returns the
        /// window's token, which the harvest passes to <see cref="Refresh"/> and finally to
        /// <see cref="End"/>. A new window always supersedes an earlier one (warned).</summary>
        public static int Begin(string donorScene)
        {
            var now = UnityEngine.Time.realtimeSinceStartup;
            // Owner is nonzero only while a window is held; a takeover of an expired window is
            // expected, but an unexpired one means two harvests overlapped and both now share one
            // scene slot.
            if (_window.Owner != 0)
            {
                CompanionRuntime.Log.LogWarning(
                    $"[PHOTON-GUARD] window for '{_scene}' still open at Begin — " +
                    (_window.Expired(now) ? "EXPIRED (wedged harvest; taking over — its late End will be " +
                                            "ignored)." : "NOT expired: harvest serialization broke, " +
                                                          "overlapping windows!"));
            }

            // The new token replaces the old owner, so a later End or Refresh carrying the
            // previous token is rejected as stale.
            var token = _window.Begin(now);
            // Scene and count are reset only after the token changes, so the warning above still
            // reports the superseded scene.
            _scene = donorScene;
            _skipped = 0;
            CompanionRuntime.Log.LogMessage(
                $"[PHOTON-GUARD] window OPEN for donor scene '{donorScene}' (token {token}).");
            return token;
        }

        /// <summary>Heartbeat: push the deadline out if <paramref name="token"/> still owns
        /// the window.</summary>
        public static void Refresh(int token)
        {
            // An unknown or stale token leaves the deadline unchanged, so a harvest that lost
            // ownership cannot keep someone else's window alive.
            _window.Refresh(token, UnityEngine.Time.realtimeSinceStartup);
        }

        /// <summary>Close the window if <paramref name="token"/> is the one that opened it;
        /// a stale token is ignored so it can't close someone else's window.</summary>
        public static void End(int token)
        {
            switch (_window.End(token))
            {
                case GuardEndResult.NotOpen:
                    return;
                case GuardEndResult.StaleToken:
                    CompanionRuntime.Log.LogWarning(
                        $"[PHOTON-GUARD] stale End (token {token}) ignored — the window is now owned by " +
                        $"token {_window.Owner} for '{_scene}'.");
                    return;
            }

            // The window is closed even when its deadline already lapsed; the note only records
            // that donor views after that point may have registered.
            var expiredNote = UnityEngine.Time.realtimeSinceStartup >= _window.ExpireAt
                ? " (deadline LAPSED before close — the tail of this harvest ran unguarded; heartbeat gap?)"
                : "";
            // -1 stands for a missing peer or view list, not an empty registry.
            var regCount = PhotonNetwork.networkingPeer?.photonViewList?.Count ?? -1;
            CompanionRuntime.Log.LogMessage(
                $"[PHOTON-GUARD] window CLOSED for '{_scene}'{expiredNote}: " +
                $"suppressed {_skipped} donor view registration(s); registry holds {regCount} view(s).");
            // Clearing the scene makes the scene check fail if Active is ever reached without a
            // fresh Begin.
            _scene = null;
            _skipped = 0;
        }

        /// <summary>Return false = suppress the registration altogether.</summary>
        public static bool OnRegister(NetworkingPeer peer, PhotonView netView)
        {
            try
            {
                if (netView == null) return true;

                // The scene name is compared exactly, so views from any other scene, including the
                // one receiving the companion, register normally; once the window expires, donor
                // views register again even before End runs.
                if (Active && netView.gameObject.scene.name == _scene)
                {
                    // Marking the view as removed before refusing it keeps it consistent with a
                    // view that never entered photonViewList, since returning false skips the
                    // original RegisterPhotonView entirely.
                    netView.removedFromLocalViewList = true;
                    _skipped++;
                    CompanionRuntime.Log.LogMessage(
                        $"[PHOTON-GUARD] suppressed donor view: id={netView.viewID} " +
                        $"go='{netView.gameObject.name}'.");
                    return false;
                }

                // A view registering itself again is not a duplicate; only a different object
                // under the same viewID is logged, and a null or destroyed entry still counts as
                // that different object.
                if (peer != null
                    && peer.photonViewList != null
                    && peer.photonViewList.TryGetValue(netView.viewID, out var existing)
                    && !ReferenceEquals(existing, netView))
                {
                    // Duplicate viewID: diagnostic log only, the registration goes ahead.
                    var oldDesc = existing != null
                        ? $"'{existing.gameObject.name}' (scene '{existing.gameObject.scene.name}')"
                        : "<destroyed>";
                    CompanionRuntime.Log.LogMessage(
                        $"[PHOTON-RECON] duplicate view id {netView.viewID}: new='{netView.gameObject.name}' " +
                        $"(scene '{netView.gameObject.scene.name}') will destroy old={oldDesc}.");
                }
            }
            catch (Exception ex)
            {
                // Any failure here lets the registration through, so a faulty guard degrades to
                // normal game behaviour rather than losing network views.
                CompanionRuntime.Log.LogWarning($"[PHOTON-GUARD] prefix error (registration allowed): {ex.Message}");
            }
            return true;
        }

        /// <summary>Log summary of the live photonViewList.</summary>
        public static void DumpRegistry()
        {
            var peer = PhotonNetwork.networkingPeer;
            if (peer?.photonViewList == null)
            {
                CompanionRuntime.Log.LogMessage("[PHOTON-RECON] no networking peer / view list.");
                return;
            }

            // Entries whose objects Unity has destroyed compare equal to null but stay in the
            // dictionary, so they are counted instead of dereferenced.
            var dead = peer.photonViewList.Values.Count(v => v == null);
            CompanionRuntime.Log.LogMessage(
                $"[PHOTON-RECON] registry: {peer.photonViewList.Count} view(s), {dead} destroyed-but-still-listed.");
            // Cap the sample, lowest ids first.
            const int sampleCap = 40;
            // Sorting by key keeps the sample stable between dumps; with 100 entries, ids 1 to 40
            // in order are shown and 60 more reported.
            foreach (var kv in peer.photonViewList.OrderBy(k => k.Key).Take(sampleCap))
            {
                var desc = kv.Value != null
                    ? $"go='{kv.Value.gameObject.name}' scene='{kv.Value.gameObject.scene.name}' active={kv.Value.gameObject.activeInHierarchy}"
                    : "<destroyed>";
                CompanionRuntime.Log.LogMessage($"[PHOTON-RECON]   id={kv.Key} {desc}");
            }
            if (peer.photonViewList.Count > sampleCap)
                CompanionRuntime.Log.LogMessage(
                    $"[PHOTON-RECON]   … {peer.photonViewList.Count - sampleCap} more (photondump shows the low/baked id range).");
        }
    }
}
