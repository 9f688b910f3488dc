using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Debug = UnityEngine.Debug;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace CompanionKit
{
    /// <summary>
    /// Runs a payload inside another scene. The host switches the party to the donor
    /// scene, runs the payload once gameplay loading is done, switches back home and
    /// restores every player to the spot they left. Retries, a watchdog and a forced
    /// reset keep a stuck run from latching forever.
    /// </summary>
    public static class ExpeditionHarvest
    {
        public static bool InProgress { get; private set; }

        /// <summary>True when the last trip ended in the home scene. True until a trip has run;
        /// set false when a trip starts and settled again at teardown.</summary>
        public static bool LastTripEndedHome { get; private set; } = true;

        /// <summary>Delay before the return leg is requested.
        /// 0 = the return is requested the next frame.</summary>
        public static float ReturnLegDelaySeconds = 2f;

        /// <summary>How long after requesting the return we wait for a load to start
        /// before re-requesting it.</summary>
        public static float ReturnRetrySeconds
        {
            // Read live from the config, so a changed value applies at once.
            get => CkConfig.Expedition.ReturnRetrySeconds == null
                ? 20f : Mathf.Max(0f, CkConfig.Expedition.ReturnRetrySeconds.Value);
        }
        /// <summary>
        /// Re-requests after the first return request. The watchdog rescue is separate and does not
        /// count here.
        /// </summary>
        private const int MaxReturnRetries = 2;
        /// <summary>After the watchdog's one rescue request, how much time the return leg
        /// gets before we tear down.</summary>
        private const float RescueGraceSeconds = 60f;

        /// <summary>
        /// Also bounds how long RestoreAndFinish waits for a sane position.
        /// </summary>
        private const float OutboundGraceSeconds = 30f;

        // Load-phase counters for the log.
        private static int _sceneDoneCount;
        private static int _gameplayDoneCount;

        // ----- per-run state (inert unless InProgress) -----
        private static string _donorScene;
        private static string _homeScene;
        private static Func<Scene, object> _payload;
        private static Action<object> _onDone;
        private static object _result;
        // 1 = outbound & payload, 2 = returning home & restore.
        private static int _leg;
        private static bool _payloadRan;
        /// <summary>
        /// The leg whose gameplay-done was seen in its expected scene, 0 if none. AutoContinue
        /// compares it with _leg.
        /// </summary>
        private static int _gameplayDoneLeg;

        private static NetworkLevelLoader _loader;
        /// <summary>
        /// Incremented at Begin and at Finish.
        /// </summary>
        private static int _generation;    // guards every coroutine against a superseded run

        // True once the switch home has been requested.
        private static bool _returnRequested;

        // True once the return leg landed and the restore is running.
        private static bool _restoring;

        // Return retry and watchdog rescue state.
        private static int _returnRetries;
        private static bool _rescued;

        // How many resume events this trip has seen, and the frame of the previous one.
        private static int _resumeCount;
        private static int _lastResumeFrame;

        // Where and why the last run was torn down.
        private static string _endScene;
        private static string _endReason;

        /// <summary>Safety net for the whole run. If a leg hangs this long, a wedged return
        /// leg gets one rescue request; otherwise we tear down where we stand.</summary>
        private const float WatchdogSeconds = 300f;

        // Recorded at Begin(): where every player was when the party left.
        private static readonly List<PlayerMark> _marks = new List<PlayerMark>();

        private sealed class PlayerMark
        {
            /// <summary>
            /// The cached reference can be destroyed by the area switch, so ResolveMark falls back
            /// to Uid.
            /// </summary>
            public Character Ch;       // cached at Begin; looked up again by Uid if gone
            public string Uid;
            public Vector3 Pos;
            public Quaternion Rot;
        }

        /// <summary>
        /// Run a payload in the donor scene and hand its result to onDone. When the donor
        /// scene is already the active one, the payload runs in place with no loading.
        /// Otherwise the host switches the party there and back. Host-only.
        /// Returns false when the expedition could not start.
        /// </summary>
        public static bool Begin(string donorScene, Func<Scene, object> useScene,
                                 Action<object> onDone)
        {
            if (string.IsNullOrEmpty(donorScene) || useScene == null)
            {
                CompanionRuntime.Log.LogWarning("[EXPEDITION] Begin: bad arguments.");
                return false;
            }
            if (InProgress)
            {
                CompanionRuntime.Log.LogWarning($"[EXPEDITION] already running ('{_donorScene}', leg {_leg}) — refusing a second one.");
                return false;
            }

            Scene active = SceneManager.GetActiveScene();

            // Already there → run in place, no load screens, no area switch.
            if (string.Equals(active.name, donorScene, StringComparison.OrdinalIgnoreCase))
            {
                CompanionRuntime.Log.LogMessage(
                    $"[EXPEDITION] '{donorScene}' is the ACTIVE scene — running the payload in place (no loading screens).");
                // The in-place path never sets InProgress. onDone runs synchronously, with null if
                // the payload threw.
                LastTripEndedHome = true;   // we never left
                object localResult = RunPayload(active, useScene);
                try { onDone?.Invoke(localResult); }
                catch (Exception ex)
                { CompanionRuntime.Log.LogWarning($"[EXPEDITION] onDone threw: {ex.Message}"); }
                return true;
            }

            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            if (loader == null)
            {
                CompanionRuntime.Log.LogWarning("[EXPEDITION] no NetworkLevelLoader yet.");
                return false;
            }
            if (loader.InLoading)
            {
                CompanionRuntime.Log.LogWarning("[EXPEDITION] a load is already in progress — try again once it settles.");
                return false;
            }
            // Only a non-master client in a room is refused. A solo session, with no room, may
            // start a trip.
            if (PhotonNetwork.isNonMasterClientInRoom)
            {
                // Only the HOST drives a switch for the whole party.
                CompanionRuntime.Log.LogWarning(
                    "[EXPEDITION] only the HOST can run an expedition (it drives two area switches for the whole party) — ask the host.");
                return false;
            }
            if (Plugin.Instance == null)
            {
                CompanionRuntime.Log.LogWarning("[EXPEDITION] no CompanionKit plugin host for coroutines.");
                return false;
            }

            // Snapshot positions BEFORE any loading starts, for the leg-2 restore.
            _marks.Clear();
            CharacterManager cm = CharacterManager.Instance;
            if (cm != null)
                for (int m = 0; m < cm.PlayerCharacters.Count; m++)
                {
                    Character c = cm.GetCharacter(cm.PlayerCharacters.Values[m]);
                    if (c == null) continue;
                    _marks.Add(new PlayerMark { Ch = c, Uid = c.UID, Pos = c.transform.position,
                                                Rot = c.transform.rotation });
                }
            // An empty mark list would leave nothing to restore and nothing for RestoreAndFinish
            // to probe, so the run is refused before any state changes.
            if (_marks.Count == 0)
            {
                CompanionRuntime.Log.LogWarning("[EXPEDITION] no player characters to mark — not starting.");
                return false;
            }

            _donorScene = donorScene;
            _homeScene = active.name;
            _payload = useScene;
            _onDone = onDone;
            _result = null;
            _payloadRan = false;
            _gameplayDoneLeg = 0;
            _leg = 1;
            _returnRequested = false;
            _restoring = false;
            _returnRetries = 0;
            _rescued = false;
            _resumeCount = 0;
            _lastResumeFrame = 0;
            LastTripEndedHome = false;

            _loader = loader;
            // New generation for this run. Coroutines started below carry it and stop once it
            // changes.
            _generation++;

            InProgress = true;

            try
            {
                // Hooked before RequestSwitchArea, so no loading event of the outbound leg is
                // missed.
                loader.onSceneLoadingDone += HandleSceneLoadingDone;
                loader.onGameplayLoadingDone += HandleGameplayLoadingDone;
                loader.OnResumeAfterLoading += HandleResumeAfterLoading;

                // Both loops stop on their own once the run ends or the generation moves on.
                Plugin.Instance.StartCoroutine(AutoContinue(_generation));
                Plugin.Instance.StartCoroutine(Watchdog(_generation));

                CompanionRuntime.Log.LogMessage(
                    $"[EXPEDITION] departing '{_homeScene}' → '{_donorScene}' " +
                    $"({_marks.Count} player position(s) marked; the game saves on each leg, vanilla door behavior).");

                loader.RequestSwitchArea(_donorScene, 0, 1.5f, false);

                // RequestSwitchArea can fail silently; bail out if the outbound load never starts.
                Plugin.Instance.StartCoroutine(OutboundWatch(_generation));
                return true;
            }
            catch (Exception ex)
            {
                // Release the guard so a failed launch does not latch InProgress forever.
                CompanionRuntime.Log.LogError(
                    $"[EXPEDITION] failed to launch '{_donorScene}': {ex}. " +
                    "Releasing the expedition guard — nobody left home, so nothing is stranded.");
                // The caller gets false back, so onDone is dropped to avoid reporting the failure
                // a second time.
                _onDone = null;
                Finish("launch threw");
                return false;
            }
        }

        /// <summary>Wait out the outbound grace window; if no load started and we are still home, abort.</summary>
        private static IEnumerator OutboundWatch(int gen)
        {
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < OutboundGraceSeconds)
            {
                // Exits as soon as the run ends or a newer run replaces it.
                if (!InProgress || gen != _generation) yield break;
                yield return new WaitForSeconds(0.5f);
            }
            if (!InProgress || gen != _generation) yield break;

            // The outbound leg is not wedged if it already moved on or saw gameplay-loading-done.
            if (_leg != 1 || _gameplayDoneLeg != 0) yield break;
            // A load still in flight gets the watchdog, not us.
            if (LoaderBusy()) yield break;

            // Once we have left home, this watch does nothing. Hangs after departure belong to the
            // watchdog.
            if (!IsActiveScene(_homeScene)) yield break;
            CompanionRuntime.Log.LogWarning(
                $"[EXPEDITION] the switch to '{_donorScene}' was requested {OutboundGraceSeconds:F0}s ago " +
                $"but no load ever started and we are still in '{_homeScene}' — the donor scene never loaded. Aborting (nothing was moved).");
            Finish($"the outbound to '{_donorScene}' never started");
        }

        /// <summary>
        /// Status line for the expedition command.
        /// </summary>
        public static string Status()
        {
            string prog = InProgress
                ? $"expedition IN PROGRESS: '{_homeScene}' → '{_donorScene}' leg {_leg}/2, payload ran={_payloadRan}, " +
                  $"gate phase reached for leg {_gameplayDoneLeg}, returnRequested={_returnRequested}, " +
                  $"restoring={_restoring}, resumes={_resumeCount}, returnRetries={_returnRetries}"
                : $"no expedition in progress (last trip ended home: {LastTripEndedHome})";
            return prog + $" (return-leg delay {ReturnLegDelaySeconds:F1}s, return retry {ReturnRetrySeconds:F0}s)";
        }

        /// <summary>Hard teardown for a stuck run.</summary>
        public static string ForceReset()
        {
            if (!InProgress)
                return "[EXPEDITION] no expedition in progress — nothing to reset.";
            string was = $"'{_homeScene}' → '{_donorScene}' leg {_leg}/2";
            // A force reset drops the callback, so a caller waiting on a stuck run is never
            // called.
            _onDone = null;   // no one is waiting on a stuck run; do not call out late
            Finish("force reset (expeditionreset verb)");
            return $"[EXPEDITION] FORCE RESET a stuck expedition ({was}). " +
                   "The guard is open again. If the party is not home, recover with " +
                   "'goto <scene>'. Please report the log — Begin is supposed to release the guard on its own.";
        }

        /// <summary>Any load in flight on the level loader.</summary>
        private static bool LoaderBusy()
        {
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            if (loader == null) return false;
            // A throwing property counts as not busy, so the watches do not stall on it.
            try { return loader.InLoading || loader.m_prepingLoadLevel; }
            catch { return false; }
        }

        private static void HandleSceneLoadingDone()
        {
            if (!InProgress) return;
            CompanionRuntime.Log.LogMessage(
                $"[EXPEDITION] phase: scene-loading-done #{++_sceneDoneCount} " +
                $"(leg {_leg}, scene '{SceneManager.GetActiveScene().name}', frame {Time.frameCount}).");
        }

        // gameplay-loading-done in the expected scene marks the leg as reached; on leg 1 it runs the payload.
        private static void HandleGameplayLoadingDone()
        {
            if (!InProgress) return;
            Scene scene = SceneManager.GetActiveScene();
            string expect = _leg == 1 ? _donorScene : _homeScene;

            CompanionRuntime.Log.LogMessage(
                $"[EXPEDITION] phase: gameplay-loading-done #{++_gameplayDoneCount} " +
                $"(leg {_leg}, scene '{scene.name}', frame {Time.frameCount}).");
            // Done events for any other scene are logged but do not count as reaching the leg.
            if (!string.Equals(scene.name, expect, StringComparison.OrdinalIgnoreCase)) return;
            _gameplayDoneLeg = _leg;
            // _payloadRan makes the payload run at most once per trip, whether it runs here or at
            // resume.
            if (_leg == 1 && !_payloadRan)
            {
                _payloadRan = true;
                _result = RunPayload(scene, _payload);
            }
        }

        // Each resume after loading is decided by ExpeditionResume: go home, restore, abort or ignore.
        private static void HandleResumeAfterLoading()
        {
            if (!InProgress) return;

            Scene scene = SceneManager.GetActiveScene();

            var state = new CompanionKit.Core.ExpeditionResume.State
            {
                Leg = _leg,
                ActiveScene = scene.name,
                HomeScene = _homeScene,
                DonorScene = _donorScene,
                ReturnRequested = _returnRequested,
                Restoring = _restoring,
                PayloadRan = _payloadRan,
                LoaderBusy = LoaderBusy(),
            };
            var decision = CompanionKit.Core.ExpeditionResume.Decide(state);
            LogResume(state, decision);

            // Any action not listed here is ignored, and the run waits for another event.
            switch (decision.Action)
            {
                case CompanionKit.Core.ExpeditionResume.Action.PayloadFirst:
                    // The gameplay-done window can be missed. The payload then runs here so the
                    // trip still returns with a result.
                    if (!_payloadRan)
                    {
                        CompanionRuntime.Log.LogWarning(
                            $"[EXPEDITION] payload window was missed — running it at resume instead.");
                        _payloadRan = true;
                        _result = RunPayload(scene, _payload);
                    }

                    // Switching to leg 2 before the return request makes the next gameplay-done
                    // expect the home scene.
                    _leg = 2;
                    CompanionRuntime.Log.LogMessage(
                        $"[EXPEDITION] donor leg done — returning to '{_homeScene}'.");
                    Plugin.Instance.StartCoroutine(ReturnHomeNextFrame(_generation));
                    break;

                case CompanionKit.Core.ExpeditionResume.Action.Restore:
                    // Set before the coroutine starts so a later resume sees that the restore is
                    // already under way.
                    _restoring = true;
                    Plugin.Instance.StartCoroutine(RestoreAndFinish(_generation));
                    break;

                case CompanionKit.Core.ExpeditionResume.Action.Abort:
                    CompanionRuntime.Log.LogWarning(
                        $"[EXPEDITION] {decision.Reason} — aborting where we stand" +
                        (_leg == 2 ? " (delivering the payload result without position restore)." : " (no teleports)."));
                    Finish(decision.Reason);
                    break;
            }
        }

        /// <summary>Log each resume with its decision, flag a second resume on the same
        /// frame, and log the stack it was invoked from.</summary>
        private static void LogResume(CompanionKit.Core.ExpeditionResume.State s, CompanionKit.Core.ExpeditionResume.Decision d)
        {
            // Each probe is wrapped so a throwing getter shows up as text instead of breaking the
            // log line.
            string Safe<T>(Func<T> f) { try { return f()?.ToString() ?? "null"; } catch (Exception ex) { return "threw:" + ex.GetType().Name; } }

            _resumeCount++;
            int frame = Time.frameCount;
            // The first resume has no previous frame to compare against, so it is never flagged.
            bool sameFrame = _resumeCount > 1 && frame == _lastResumeFrame;
            _lastResumeFrame = frame;

            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            CompanionRuntime.Log.LogMessage(
                $"[EXPEDITION][RESUME] #{_resumeCount} leg={s.Leg} scene='{s.ActiveScene}'" +
                $" frame={frame}{(sameFrame ? " (SAME FRAME as the previous resume — a duplicate delegate invoke)" : "")}" +
                $" loaderBusy={s.LoaderBusy} returnRequested={s.ReturnRequested} restoring={s.Restoring}" +
                $" lastLoaded='{Safe(() => loader?.TargetScene)}'" +
                $" → {d.Action}: {d.Reason}");

            try
            {
                string stack = new System.Diagnostics.StackTrace(false).ToString();
                CompanionRuntime.Log.LogMessage($"[EXPEDITION][RESUME] #{_resumeCount} invoked from:\n{stack}");
            }
            catch (Exception ex)
            {
                CompanionRuntime.Log.LogWarning($"[EXPEDITION][RESUME] stack trace unavailable ({ex.GetType().Name}).");
            }
        }

        private static IEnumerator ReturnHomeNextFrame(int gen)
        {
            // Yields one frame so the return request does not reach the loader from inside its own
            // resume callback.
            yield return null;           // let HandleResumeAfterLoading return before re-entering the loader
            CompanionRuntime.Log.LogMessage(
                $"[EXPEDITION] return leg: dwelling {ReturnLegDelaySeconds:F1}s before requesting '{_homeScene}'.");
            if (ReturnLegDelaySeconds > 0f)
                yield return new WaitForSeconds(ReturnLegDelaySeconds);
            if (!InProgress || gen != _generation)
            {
                // _endScene and _endReason are not cleared by Finish, so they still describe the
                // teardown that ended this gen.
                bool endedInDonor = string.Equals(_endScene, _donorScene, StringComparison.OrdinalIgnoreCase);
                string ended = $"(ended in '{_endScene}' — {_endReason}); the trip home was never requested.";
                if (endedInDonor)
                    CompanionRuntime.Log.LogWarning(
                        "[EXPEDITION] return leg: the dwell expired but this expedition was already torn down IN THE DONOR SCENE " +
                        ended + " This is the Bug-25 shape — the resume ladder let a teardown through. Report the log.");
                else
                    CompanionRuntime.Log.LogMessage(
                        "[EXPEDITION] return leg: the dwell expired but the trip had already ended " +
                        ended + " Nothing to do — this is the expected tail of a deliberate abort, not Bug 25.");
                yield break;
            }

            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            if (loader == null)
            {
                CompanionRuntime.Log.LogError("[EXPEDITION] NetworkLevelLoader vanished before the return leg — aborting in the donor scene.");
                Finish("the level loader vanished before the return leg");
                yield break;
            }

            RequestReturn(loader, "return leg");
            Plugin.Instance.StartCoroutine(ReturnWatch(gen));
        }

        /// <summary>
        /// Ask the switch layer to head home. RequestSwitchArea can fail silently, so the
        /// callers watch for the load starting and call this again if it did not.
        /// </summary>
        private static void RequestReturn(NetworkLevelLoader loader, string why)
        {
            // Set before the call so a resume arriving during the request already sees the return
            // as asked.
            _returnRequested = true;
            CompanionRuntime.Log.LogMessage($"[EXPEDITION] {why}: requesting the switch back to '{_homeScene}'.");
            loader.RequestSwitchArea(_homeScene, 0, 1.5f, false);
        }

        /// <summary>Re-request the home switch while we are still in the donor scene with no load running.</summary>
        private static IEnumerator ReturnWatch(int gen)
        {
            // A retry window of 0 turns retries off. Otherwise at most MaxReturnRetries
            // re-requests are made, and each waits a full window first.
            while (ReturnRetrySeconds > 0f && _returnRetries < MaxReturnRetries)
            {
                float t0 = Time.unscaledTime;
                while (Time.unscaledTime - t0 < ReturnRetrySeconds)
                {
                    if (!InProgress || gen != _generation) yield break;
                    yield return new WaitForSeconds(0.5f);
                }
                if (!InProgress || gen != _generation) yield break;
                // Only the return leg is watched. A teardown or a leg change ends the watch.
                if (_leg != 2) yield break;

                // Still standing in the donor scene after the window => the request was swallowed.
                if (!IsActiveScene(_donorScene)) yield break;
                // A busy loader skips the retry without counting it, and the outer loop opens a
                // fresh window.
                if (LoaderBusy()) continue;                       // something is loading; give it room

                NetworkLevelLoader loader = NetworkLevelLoader.Instance;
                if (loader == null) yield break;

                _returnRetries++;
                CompanionRuntime.Log.LogWarning(
                    $"[EXPEDITION] the return to '{_homeScene}' was requested {ReturnRetrySeconds:F0}s ago " +
                    $"but no load ever started and we are still in '{_donorScene}' — re-requesting " +
                    $"(retry {_returnRetries}/{MaxReturnRetries}). Leaving the player in a donor region is the Bug-25 failure.");
                RequestReturn(loader, $"return retry {_returnRetries}");
            }
        }

        private static bool IsActiveScene(string scene)
            => !string.IsNullOrEmpty(scene)
               && string.Equals(SceneManager.GetActiveScene().name, scene, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Leg 2 landed. Wait (bounded) until the first marked player is back at a sane
        /// position, then teleport each player to its snapshotted spot and finish.
        /// </summary>
        private static IEnumerator RestoreAndFinish(int gen)
        {
            float t0 = Time.unscaledTime;
            // Bounded by OutboundGraceSeconds (30s). If no sane position shows up in time, the
            // restore still runs.
            while (Time.unscaledTime - t0 < OutboundGraceSeconds)
            {
                if (!InProgress || gen != _generation) yield break;
                // _marks is non-empty here: Begin refuses an empty list and only Finish clears it,
                // and Finish also ends this gen.
                Character probe = ResolveMark(_marks[0]);
                if (probe != null && CompanionRuntime.IsSanePosition(probe.transform.position)) break;
                yield return new WaitForSeconds(0.5f);
            }
            if (!InProgress || gen != _generation) yield break;

            var restored = RestoreMarks();
            CompanionRuntime.Log.LogMessage(
                $"[EXPEDITION] home in '{_homeScene}' — restored {restored}/{_marks.Count} player position(s).");
            Finish($"landed home, restored {restored}/{_marks.Count}");
        }

        /// <summary>Best-effort: snap every party member back onto the spot they left home.</summary>
        private static int RestoreMarks()
        {
            int restored = 0;
            foreach (PlayerMark mark in _marks)
            {
                Character c = ResolveMark(mark);
                if (c == null)
                {
                    CompanionRuntime.Log.LogWarning($"[EXPEDITION] player '{mark.Uid}' not found after the return — skipping their restore.");
                    continue;
                }
                c.Teleport(mark.Pos, mark.Rot);
                restored++;
            }
            return restored;
        }

        // ----------------------------------------------------------------
        // Continue driver
        // ----------------------------------------------------------------
        private static IEnumerator AutoContinue(int gen)
        {
            int passedLeg = 0;
            // Starts far in the past so the first failing poll dumps at once. After that, dumps
            // come at most every 10s.
            float lastDump = -999f;
            while (InProgress && gen == _generation)
            {
                try
                {
                    NetworkLevelLoader loader = NetworkLevelLoader.Instance;
                    // The gate is only passed after gameplay-done was seen in the expected scene
                    // for the current leg.
                    bool legGateReached = _gameplayDoneLeg == _leg;

                    // Pass the continue-after-loading gate for the party once everyone is done loading.
                    if (loader != null && legGateReached && !loader.ContinueAfterLoading
                        && !loader.IsGameplayLoading && loader.AllPlayerDoneLoading
                        && MenuManager.Instance != null && MenuManager.Instance.IsMasterLoadingDisplayed)
                    {
                        loader.SetContinueAfterLoading();
                        // passedLeg only keeps the log to one line per leg. The gate itself is set
                        // on every matching poll.
                        if (passedLeg != _leg)
                        {
                            passedLeg = _leg;
                            CompanionRuntime.Log.LogMessage(
                                $"[EXPEDITION] auto-passed the continue gate (leg {_leg}) — no keypress needed.");
                        }
                    }
                    // Periodic trace while the gate is not passed.
                    else if (loader != null && Time.unscaledTime - lastDump >= 10f)
                    {
                        lastDump = Time.unscaledTime;
                        DumpGateState(loader, legGateReached);
                    }
                }
                catch (Exception ex)
                {
                    CompanionRuntime.Log.LogWarning($"[EXPEDITION] gate poll threw (poll continues): {ex.GetType().Name}: {ex.Message}");
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>Dump the loader's gate state.</summary>
        private static void DumpGateState(NetworkLevelLoader loader, bool legGateReached)
        {
            string Safe<T>(Func<T> f) { try { return f()?.ToString() ?? "null"; } catch (Exception ex) { return "threw:" + ex.GetType().Name; } }
            CompanionRuntime.Log.LogMessage(
                $"[EXPEDITION][GATE] leg={_leg} legGateReached={legGateReached}" +
                $" continue={Safe(() => loader.ContinueAfterLoading)}" +
                $" gameplayLoading={Safe(() => loader.IsGameplayLoading)}" +
                $" sceneLoading={Safe(() => loader.IsSceneLoading)}" +
                $" allPlayersDone={Safe(() => loader.AllPlayerDoneLoading)}" +
                $" waitingOthers={Safe(() => loader.m_waitingForOtherPlayers)}" +
                $" masterLoadingUI={Safe(() => MenuManager.Instance != null && MenuManager.Instance.IsMasterLoadingDisplayed)}" +
                $" overallDone={Safe(() => loader.IsOverallLoadingDone)}" +
                $" charsInit={Safe(() => CharacterManager.Instance != null && CharacterManager.Instance.IsAllCharactersInitialized)}" +
                $" itemsSynced={Safe(() => ItemManager.Instance != null && ItemManager.Instance.IsAllItemSynced)}" +
                $" scene='{Safe(() => SceneManager.GetActiveScene().name)}'");
        }

        /// <summary>
        /// Whole-run timeout. A return leg still wedged in the donor scene gets one rescue
        /// request and a grace period; otherwise the run is torn down where it stands.
        /// </summary>
        private static IEnumerator Watchdog(int gen)
        {
            float t0 = Time.unscaledTime;
            // Assigned before either break, so it always holds the scene seen at timeout.
            string scene;
            while (true)
            {
                while (InProgress && gen == _generation && Time.unscaledTime - t0 < WatchdogSeconds)
                    yield return new WaitForSeconds(1f);
                if (!InProgress || gen != _generation) yield break;

                scene = SceneManager.GetActiveScene().name;
                // The rescue applies only to a return leg still standing in the donor scene with
                // no load running, and it happens once. Every other timeout tears down.
                if (_leg != 2 || _rescued || LoaderBusy()
                    || !string.Equals(scene, _donorScene, StringComparison.OrdinalIgnoreCase))
                    break;

                NetworkLevelLoader loader = NetworkLevelLoader.Instance;
                if (loader == null) break;

                _rescued = true;
                CompanionRuntime.Log.LogError(
                    $"[EXPEDITION] watchdog: wedged on the return leg after {WatchdogSeconds:F0}s and still in " +
                    $"'{scene}' — one last rescue attempt to get home to '{_homeScene}' before tearing down " +
                    $"({RescueGraceSeconds:F0}s grace). Tearing down here would leave you in a donor region (Bug 25).");
                RequestReturn(loader, "watchdog rescue");
                // Rewinds the start time so the inner wait runs only RescueGraceSeconds more. With
                // 300s and 60s, elapsed restarts at 240s, so the loop exits 60s after the rescue
                // request.
                t0 = Time.unscaledTime - WatchdogSeconds + RescueGraceSeconds;
            }

            // Positions are restored only when the teardown happens at home. -1 marks that no
            // restore was tried.
            int restored = string.Equals(scene, _homeScene, StringComparison.OrdinalIgnoreCase) ? RestoreMarks() : -1;
            CompanionRuntime.Log.LogError(
                $"[EXPEDITION] watchdog: still on leg {_leg} after {WatchdogSeconds:F0}s — tearing down where we stand " +
                $"(active scene '{scene}'" +
                (restored >= 0 ? $"; restored {restored}/{_marks.Count} player position(s)" : "; no restore — not home") +
                "). The payload result" + (_result != null ? " IS" : " is NOT") + " delivered.");
            Finish($"watchdog timeout on leg {_leg}");
        }

        private static object RunPayload(Scene donor, Func<Scene, object> payload)
        {
            try
            {
                object result = payload(donor);
                CompanionRuntime.Log.LogMessage($"[EXPEDITION] payload done in '{donor.name}' (result={result ?? "null"}).");
                return result;
            }
            catch (Exception ex)
            {
                CompanionRuntime.Log.LogError($"[EXPEDITION] payload threw in '{donor.name}': {ex}");
                // A throwing payload is logged and yields a null result. The trip itself goes on.
                return null;
            }
        }

        private static Character ResolveMark(PlayerMark mark)
        {
            // Character is a Unity component, so a destroyed one compares equal to null. A cached
            // reference lost in the scene switch falls through to the UID lookup.
            if (mark.Ch != null) return mark.Ch;
            CharacterManager cm = CharacterManager.Instance;
            return cm != null ? cm.GetCharacter(mark.Uid) : null;
        }

        /// <summary>End the run: log where it ended, unhook the loader, reset all state,
        /// warn the player if not home, then hand the result to onDone.</summary>
        private static void Finish(string reason)
        {
            string scene = SceneManager.GetActiveScene().name;
            // Decides the log level, the toast and LastTripEndedHome, so a case-only difference in
            // the scene name still counts as home.
            bool home = string.Equals(scene, _homeScene, StringComparison.OrdinalIgnoreCase);
            LastTripEndedHome = home;
            _endScene = scene;
            _endReason = reason;
            // Resolved before _marks is cleared, because the not-home toast below needs a
            // character to target.
            Character first = _marks.Count > 0 ? ResolveMark(_marks[0]) : null;

            if (home)
                CompanionRuntime.Log.LogMessage($"[EXPEDITION] teardown in '{scene}' (leg {_leg}) — {reason}.");
            else
                CompanionRuntime.Log.LogError(
                    $"[EXPEDITION] teardown in '{scene}' (leg {_leg}) — {reason}. " +
                    $"THE PARTY IS NOT HOME ('{_homeScene}'): the game saves on area changes, so this scene may be baked into the save. " +
                    $"Recover with 'goto {_homeScene}'. (Bug-25 class — please report the log.)");

            if (_loader != null)
            {
                // Unhook before clearing state, or a late loader event could reach handlers after
                // the reset.
                _loader.onSceneLoadingDone -= HandleSceneLoadingDone;
                _loader.onGameplayLoadingDone -= HandleGameplayLoadingDone;
                _loader.OnResumeAfterLoading -= HandleResumeAfterLoading;
            }

            // Capture the callback and result before the reset below clears them. They are invoked
            // last, with InProgress already false, so onDone may start a new expedition without
            // being refused.
            Action<object> done = _onDone;
            object result = _result;

            InProgress = false;
            // Bumping the generation makes every coroutine still holding the old gen exit on its
            // next check, even if a new run starts before it wakes.
            _generation++;
            _loader = null;
            _payload = null;
            _onDone = null;
            _result = null;
            _marks.Clear();
            _leg = 0;
            _gameplayDoneLeg = 0;
            _returnRequested = false;
            _restoring = false;
            _returnRetries = 0;
            _rescued = false;
            _resumeCount = 0;
            _lastResumeFrame = 0;
            // The phase counters are reset per run, so log numbering restarts at #1 for each trip.
            _sceneDoneCount = 0;
            _gameplayDoneCount = 0;

            if (!home)
            {
                try { ForgeKit.Notify.Player(first, "The expedition could not bring you home. You are in " + scene + "."); }
                catch (Exception ex)
                { CompanionRuntime.Log.LogWarning($"[EXPEDITION] toast failed: {ex.Message}"); }
            }

            try { done?.Invoke(result); }
            catch (Exception ex)
            { CompanionRuntime.Log.LogWarning($"[EXPEDITION] onDone threw: {ex.Message}"); }
        }
    }
}
