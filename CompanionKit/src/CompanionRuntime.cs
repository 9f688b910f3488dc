using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using CompanionKit.Core;
using ForgeKit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace CompanionKit
{
    // Manifest of scenes an expedition actually walked, saved in the BepInEx config dir.
    public static class ExpeditionManifest
    {
        private static System.Collections.Generic.List<string> _scenes;
        // Set while the manifest file could not be read; the next call reads it again.
        private static bool _readFailed;

        private static string PathFor()
        {
            return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ck_expeditions.txt");
        }

        // Legacy file, read only when the new file is missing.
        private static string LegacyPathFor()
            => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "bw_expeditions.txt");

        public static System.Collections.Generic.IReadOnlyList<string> Scenes
        {
            get
            {
                EnsureLoaded();
                return _scenes;
            }
        }

        private static void EnsureLoaded()
        {
            // The manifest is loaded once per process, or again after a failed read. Later changes
            // to the files on disk are not re-read, and _scenes is never null after this method runs.
            if (_scenes != null && !_readFailed) return;
            // Scenes recorded while the file could not be read, merged into the list read now.
            var held = _scenes;
            try
            {
                var path = PathFor();
                var legacy = LegacyPathFor();
                if (System.IO.File.Exists(path))
                {
                    _scenes = ExpeditionLog.Parse(System.IO.File.ReadAllText(path));
                    // Once ck_expeditions.txt exists it is authoritative.
                    if (System.IO.File.Exists(legacy))
                        CompanionRuntime.Log.LogMessage(
                            "[EXPEDITION] manifest: ck_expeditions.txt is authoritative — the stray legacy " +
                            "bw_expeditions.txt is ignored (safe to delete).");
                }
                else if (System.IO.File.Exists(legacy))
                {
                    _scenes = ExpeditionLog.Parse(System.IO.File.ReadAllText(legacy));
                    // The migration writes the new file immediately, so from the next load onward
                    // the legacy file is never consulted.
                    System.IO.File.WriteAllText(path, ExpeditionLog.Format(_scenes));
                    CompanionRuntime.Log.LogWarning(
                        $"[EXPEDITION] manifest migrated: {_scenes.Count} scene(s) copied from legacy " +
                        "bw_expeditions.txt into ck_expeditions.txt (CompanionKit owns the expedition " +
                        "manifest now — docs/expedition-ownership-plan.md). The legacy file is left in place " +
                        "but no longer read.");
                }
                else _scenes = new System.Collections.Generic.List<string>();
                _readFailed = false;
                // Scenes recorded while the file could not be read are written with the list now.
                bool merged = false;
                if (held != null) foreach (var s in held) merged |= ExpeditionLog.Append(_scenes, s);
                if (merged) System.IO.File.WriteAllText(path, ExpeditionLog.Format(_scenes));
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning($"[EXPEDITION] manifest read failed: {e.Message}");
                // If reading fails, the scenes held so far (those read from the legacy file when
                // only the migration write failed) stand in, and Record writes nothing until a
                // later read succeeds, so the file's entries are never overwritten.
                _scenes = held ?? _scenes ?? new System.Collections.Generic.List<string>();
                _readFailed = true;
            }
        }

        public static void Record(string scene)
        {
            EnsureLoaded();
            // Append returning false, for a duplicate or rejected scene, skips the disk write
            // entirely.
            if (!ExpeditionLog.Append(_scenes, scene) || _readFailed) return;
            try
            {
                // The whole list is rewritten on every new scene. If the write fails, the
                // in-memory list keeps the scene anyway, so a retry of the same scene will not
                // write again.
                System.IO.File.WriteAllText(PathFor(), ExpeditionLog.Format(_scenes));
                CompanionRuntime.Log.LogMessage($"[EXPEDITION] manifest: recorded '{scene}' ({_scenes.Count} scene(s) in ck_expeditions.txt).");
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning($"[EXPEDITION] manifest write failed: {e.Message}");
            }
        }

        public static string Dump()
        {
            EnsureLoaded();
            return _scenes.Count == 0
                ? "[EXPEDITION] manifest: no dumped scenes recorded yet (ck_expeditions.txt)."
                : $"[EXPEDITION] manifest ({_scenes.Count} dumped scene(s)): {string.Join(", ", _scenes)}";
        }
    }

    // Drives ExpeditionHarvest: round trips to donor scenes that cache body templates,
    // the `expedition` console verb, in-place capture and the boot auto-warm.
    public static class ExpeditionOrchestrator
    {
        private static string _autoWarmSummary = "not yet evaluated";

        // In multi mode a provider returns the active slot's species; null/throw = none.
        public static System.Func<string> ActiveSpeciesProvider;

        private static string ActiveSpecies
        {
            // A provider that throws is treated the same as having no active species.
            get { try { return ActiveSpeciesProvider?.Invoke(); } catch { return null; } }
        }

        public static bool AutoWarmDeferred;
        private static Character LocalPlayer => CharacterManager.Instance?.GetFirstLocalCharacter();
        private static ManualLogSource Log => CompanionRuntime.Log;

        /// <summary>
        /// Begin the round trip and report the outcome as a value: whether the payload ran,
        /// how many templates were built and whether the party ended at home.
        /// </summary>
        public static bool BeginTrip(string scene, System.Action<ExpeditionOrchestrator.TripResult> onDone)
        {
            return ExpeditionHarvest.Begin(
                scene,
                donor => CapturePayload(donor),
                result => {
                    // The payload's int return is the number of newly built templates.
                    var r = new TripResult {
                        Scene = scene,
                        PayloadRan = result is int,
                        Built = result is int count ? count : 0,
                        EndedHome = ExpeditionHarvest.LastTripEndedHome
                    };
                    // The manifest records a scene only when the payload actually ran, meaning the
                    // result was an int. A trip that never reached the donor scene leaves the
                    // manifest unchanged.
                    try { if (r.PayloadRan) ExpeditionManifest.Record(scene); }
                    catch (Exception e) { Log.LogWarning($"[EXPEDITION] recording '{scene}' in the manifest threw: {e.Message}"); }
                    // The caller's callback is wrapped so that a throw in it cannot escape into
                    // ExpeditionHarvest's completion path.
                    try { onDone?.Invoke(r); }
                    catch (Exception e) { Log.LogWarning($"[EXPEDITION] BeginTrip onDone threw: {e.Message}"); }
                });
        }

        public static void RunVerb(string[] parts)
        {
            var cmd = ExpeditionVerb.Parse(parts);
            switch (cmd.Kind)
            {
                case ExpeditionVerb.Kind.Usage:
                    Log.LogMessage("[EXPEDITION] " + ExpeditionHarvest.Status());
                    Log.LogMessage(BodyTemplateCache.Dump());
                    Log.LogMessage(ExpeditionManifest.Dump());
                    Log.LogMessage(
                        $"[EXPEDITION] config: CaptureOnSceneEntry={CkConfig.Expedition.CaptureOnSceneEntry.Value}, " +
                        $"AutoWarmAtBoot={CkConfig.Expedition.AutoWarmAtBoot.Value}, " +
                        $"AlwaysWarmSpecies='{CkConfig.Expedition.AlwaysWarmSpecies.Value}'; " +
                        $"boot auto-warm this launch: {_autoWarmSummary}.");
                    Log.LogMessage(
                        "[EXPEDITION] usage: expedition <scene|species> — two loading screens there and back; " +
                        "host/offline only; caches body templates for every species the scene donates.");
                    break;
                case ExpeditionVerb.Kind.Delay:
                    ExpeditionHarvest.ReturnLegDelaySeconds = cmd.DelaySeconds;
                    Log.LogMessage($"[EXPEDITION] return-leg delay set to {cmd.DelaySeconds:F1}s (session only; 0 = next-frame chain).");
                    break;
                case ExpeditionVerb.Kind.DelayInvalid:
                    Log.LogWarning("[EXPEDITION] usage: expedition delay <seconds 0-30>");
                    break;
                default:
                    var target = cmd.Target;
                    // buildable is read below only when scene is null, as the suggestion list for
                    // the warning.
                    string scene = DonorHarvest.ResolveBuildScene(target, out var buildable);
                    if (scene == null)
                    {
                        // Not a scene — maybe a species name: serve it from the expedition
                        // manifest, saying which candidate won.
                        if (DonorHarvest.TryGetExpeditionScenes(
                            target, out var candidates, out var resolvedKey))
                        {
                            // When the manifest lists several candidates for a species, the first
                            // one is always used.
                            scene = candidates[0];
                            Log.LogMessage(
                                $"[EXPEDITION] species '{resolvedKey}' → expedition donor '{scene}'" +
                                (candidates.Count > 1 ? $" (+{candidates.Count - 1} more candidate(s) in the manifest)" : "") + ".");
                        }
                        else if (DonorHarvest.TryGetDonorScenes(target, out var additive, out var resolved))
                        {
                            // Additive donors exist, so the normal harvest covers this species.
                            Log.LogWarning(
                                $"[EXPEDITION] '{resolved}' has ADDITIVE donors ({string.Join(", ", additive)}) — the " +
                                "normal harvest chain covers it with no loading screens. Pass a scene name to " +
                                "force a trip anyway.");
                            return;
                        }
                        else
                        {
                            Log.LogWarning($"[EXPEDITION] '{target}' is neither a build-settings scene ({(buildable.Count > 0 ? "did you mean: " + string.Join(", ", buildable) : "see scenedump")}) nor a species with donor-table entries.");
                            return;
                        }
                    }
                    bool ok = BeginTrip(scene, trip => {
                        Log.LogMessage(
                            $"[EXPEDITION] complete: {trip.Built} NEW body template(s) cached from '{scene}'." +
                            (trip.Built > 0 ? " A bodiless/ghost companion re-forms from the cache within ~2s." : " (0 new — a warm cache also lands here; 'expedition' shows the census.)"));
                    });
                    if (!ok) Log.LogWarning("[EXPEDITION] not started — see the refusal line above.");
                    break;
            }
        }

        /// <summary>
        /// Capture every donor-table key this scene lists, plus the active species when the
        /// table does not list it. Returns the number of newly cached templates.
        /// </summary>
        public static object CapturePayload(Scene donor)
        {
            // includeOversized is true, so oversized (expedition-tier) donor entries are tried here as well.
            var keys = DonorTable.KeysForScene(DonorHarvest.DonorScenes, donor.name, includeOversized: true);

            string active = ActiveSpecies;
            if (!string.IsNullOrEmpty(active))
            {
                bool present = false;
                foreach (var k in keys)
                    if (Species.NameMatches(active, k) || Species.NameMatches(k, active)) { present = true; break; }
                if (!present) keys.Add(active);
            }
            if (keys.Count == 0)
            {
                Log.LogWarning($"[EXPEDITION] no donor-table species lists '{donor.name}' and no active companion to serve — nothing to capture.");
                // Returning 0 instead of null still reports PayloadRan = true to BeginTrip, so the
                // scene is recorded in the manifest.
                return 0;
            }

            int captured = 0, already = 0;
            var missing = new System.Collections.Generic.List<string>();
            // A full sweep of this scene ran; its misses are remembered below.
            _sweptScenes.Add(donor.name);
            foreach (var key in keys)
            {
                if (BodyTemplateCache.TryResolveExact(key, out _)) { already++; continue; }
                // Only a null live instance or a null Capture result counts as a miss; a key
                // already in the cache is counted as covered and is never added to the miss set.
                var o = DonorHarvest.FindLiveInScene(donor, key);
                if (o == null)
                {
                    missing.Add(key);
                    _uncapturable.Add(MissKey(donor.name, key));
                    continue;
                }
                if (BodyTemplateCache.Capture(o, key) != null) captured++;
                else { missing.Add(key); _uncapturable.Add(MissKey(donor.name, key)); }
            }
            Log.LogMessage(
                $"[EXPEDITION] '{donor.name}': {captured} captured, {already} already covered by the cache, " +
                $"{missing.Count} missing of {keys.Count} key(s)" + (missing.Count > 0 ? " — missing: " + string.Join(", ", missing) : "") + ".");
            return captured;
        }

        /// <summary>
        /// Entering an expedition-tier scene with uncached species captures the in-scene
        /// instances right away, with no loading screens.
        /// </summary>
        public static void OpportunisticCapture(string scene)
        {
            if (!CkConfig.Expedition.CaptureOnSceneEntry.Value) return;
            if (!CompanionKit.Core.DonorTable.IsOversized(scene)) return;
            if (ExpeditionHarvest.InProgress) return;
            // In-place capture runs only when the named scene is the active scene, compared
            // case-insensitively. A notification about an additively loaded scene is ignored.
            if (!UnityEngine.SceneManagement.SceneManager.GetActiveScene().name
                    .Equals(scene, StringComparison.OrdinalIgnoreCase)) return;
            // This check is what keeps in-place capture from repeating on every re-entry once the
            // cache is warm or the scene's misses have been recorded.
            if (!SceneHasUncachedKey(scene)) return;
            Log.LogMessage($"[EXPEDITION] entered expedition-tier scene '{scene}' with uncached species — capturing in place (zero loading screens).");
            bool ok = BeginTrip(scene, _ => { });
            if (!ok) Log.LogWarning("[EXPEDITION] in-place capture did not start — see the refusal line above.");
        }

        private static bool _autoWarmEvaluated;

        public static void AutoWarm()
        {
            // The pass is evaluated at most once per process. The flag is set before any early
            // return, so a skip, a config error or a give-up is never retried by calling again.
            if (_autoWarmEvaluated) return;
            _autoWarmEvaluated = true;

            string rawMode = CkConfig.Expedition.AutoWarmAtBoot.Value;
            if (!CompanionKit.Core.ExpeditionWarm.TryParseMode(rawMode, out var mode))
            {
                Log.LogWarning($"[EXPEDITION] AutoWarmAtBoot='{rawMode}' is not off|needed|all — treating as off" +
                    " (AlwaysWarmSpecies still applies).");
                mode = CompanionKit.Core.ExpeditionWarm.Mode.Off;
            }
            var listed = CompanionKit.Core.ExpeditionWarm.ParseSpeciesList(CkConfig.Expedition.AlwaysWarmSpecies.Value);
            // An invalid or off mode still warms the species in AlwaysWarmSpecies. The pass ends
            // early only when the mode is off and the list is empty.
            if (mode == CompanionKit.Core.ExpeditionWarm.Mode.Off && listed.Count == 0)
            {
                _autoWarmSummary = "off";
                return;
            }
            // Expeditions are host-only; a non-master client skips the pass once.
            if (PhotonNetwork.isNonMasterClientInRoom)
            {
                _autoWarmSummary = "skipped (non-master client — expeditions are host-only)";
                Log.LogMessage("[EXPEDITION] auto-warm skipped — only the HOST runs expeditions" +
                    " (client bodies come from the host's trips).");
                return;
            }

            if (Plugin.Instance == null)
            {
                Log.LogWarning("[EXPEDITION] Plugin.Instance null at auto-warm — falling back to " +
                    "synchronous evaluation (no defer retry); not expected at boot.");
                if (ExpeditionHarvest.InProgress)
                {
                    _autoWarmSummary = "skipped (an expedition was already in progress; no coroutine host to retry)";
                    Log.LogMessage("[EXPEDITION] auto-warm skipped — an expedition is already in progress and there is no plugin host to defer on.");
                    return;
                }
                // There is no retry on this path. A missing level loader or a vanilla load in
                // progress is not checked before launching here; only the in-progress expedition
                // check above runs.
                EvaluateAndLaunch(mode, listed);
                return;
            }

            // Transient blocks defer into a retrying coroutine.
            Plugin.Instance.StartCoroutine(WarmPass(mode, listed));
        }

        /// <summary>
        /// Retries the boot warm every second while a transient block holds, up to the
        /// configured AutoWarmRetrySeconds; every defer and the give-up are logged.
        /// </summary>
        private static IEnumerator WarmPass(CompanionKit.Core.ExpeditionWarm.Mode mode, System.Collections.Generic.List<string> listed)
        {
            var retry = new CompanionKit.Core.ExpeditionWarm.WarmRetryPolicy
            {
                MaxWaitSeconds = UnityEngine.Mathf.Max(0f, CkConfig.Expedition.AutoWarmRetrySeconds.Value),
                PollSeconds = 1f
            };
            var retryState = new CompanionKit.Core.ExpeditionWarm.WarmRetryState { };
            bool announcedDefer = false;
            while (true)
            {
                bool transient = WarmBlockedTransiently(out string why);
                // WarmRetryStep decides between proceed, give up and defer from the elapsed time
                // held in retryState. The state advances only after the wait below, so the first
                // check happens with no delay.
                var gate = CompanionKit.Core.ExpeditionWarm.WarmRetryStep(in retryState, transient, retry);
                if (gate == CompanionKit.Core.ExpeditionWarm.WarmGate.Proceed)
                {
                    if (announcedDefer)
                        Log.LogMessage($"[EXPEDITION] auto-warm: the load settled after {retryState.ElapsedSeconds:F0}s — warming now.");
                    EvaluateAndLaunch(mode, listed);
                    yield break;
                }
                if (gate == CompanionKit.Core.ExpeditionWarm.WarmGate.GiveUp)
                {
                    _autoWarmSummary = $"gave up after waiting {retryState.ElapsedSeconds:F0}s for an in-flight load to settle ({why})";
                    Log.LogWarning($"[EXPEDITION] auto-warm: {why} stayed for the whole {retry.MaxWaitSeconds:F0}s retry budget — " +
                        $"abandoning this launch's warm pass (raise [Expedition] AutoWarmRetrySeconds if boot loads run longer).");
                    yield break;
                }
                if (!announcedDefer)
                {
                    announcedDefer = true;
                    _autoWarmSummary = $"deferring (waiting for an in-flight load to settle: {why})";
                    Log.LogMessage($"[EXPEDITION] auto-warm: {why} — deferring, will retry each 1s up to {retry.MaxWaitSeconds:F0}s.");
                }
                // Periodic cadence line so a long wait never looks silent.
                else if (retryState.Polls % 10 == 0)
                    Log.LogMessage($"[EXPEDITION] auto-warm: still waiting for the load to settle ({retryState.ElapsedSeconds:F0}s/{retry.MaxWaitSeconds:F0}s, {why}).");
                // The realtime wait keeps polling while the game's timeScale is 0 or slowed.
                yield return new UnityEngine.WaitForSecondsRealtime(retry.PollSeconds);
                retryState = CompanionKit.Core.ExpeditionWarm.WarmRetryAdvance(in retryState, retry.PollSeconds);
            }
        }

        /// <summary>
        /// The transient blockers a boot warm can wait out: an expedition in progress, a missing
        /// level loader, or a vanilla load in progress. Anything else returns false.
        /// </summary>
        private static bool WarmBlockedTransiently(out string why)
        {
            if (ExpeditionHarvest.InProgress) { why = "an expedition is already in progress"; return true; }
            var loader = NetworkLevelLoader.Instance;
            if (loader == null) { why = "the level loader isn't ready yet"; return true; }
            if (loader.InLoading) { why = "a vanilla load is in progress"; return true; }
            why = null; return false;
        }

        private static void EvaluateAndLaunch(
            CompanionKit.Core.ExpeditionWarm.Mode mode, System.Collections.Generic.List<string> listed)
        {
            var input = new CompanionKit.Core.ExpeditionWarm.PlanInput
            {
                Mode = mode,
                ManifestScenes = ExpeditionManifest.Scenes,
                SceneHasUncachedKey = SceneHasUncachedKey,
                AlwaysWarm = new System.Collections.Generic.List<CompanionKit.Core.ExpeditionWarm.SpeciesResolve>()
            };
            var active = ActiveSpecies;
            if (!string.IsNullOrEmpty(active)) input.ActivePet = ResolveForWarm(active);
            foreach (var spec in listed) input.AlwaysWarm.Add(ResolveForWarm(spec));
            var plan = CompanionKit.Core.ExpeditionWarm.Decide(input);
            foreach (var d in plan.ListDecisions)
                switch (d.Outcome)
                {
                    case CompanionKit.Core.ExpeditionWarm.ListOutcome.Warm:
                        Log.LogMessage($"[EXPEDITION] AlwaysWarmSpecies: '{d.Species}' → warming '{d.Scene}'."); break;
                    case CompanionKit.Core.ExpeditionWarm.ListOutcome.SkippedAdditive:
                        Log.LogMessage($"[EXPEDITION] AlwaysWarmSpecies: '{d.Species}' has an ADDITIVE donor — the normal harvest chain covers it, no trip."); break;
                    case CompanionKit.Core.ExpeditionWarm.ListOutcome.SkippedCached:
                        Log.LogMessage($"[EXPEDITION] AlwaysWarmSpecies: '{d.Species}' is already covered by the template cache."); break;
                    default:
                        Log.LogWarning($"[EXPEDITION] AlwaysWarmSpecies: '{d.Species}' resolves to NOTHING in the donor table — check the spelling (see 'expedition' / DonorScenes.txt)."); break;
                }
            if (plan.Scenes.Count == 0)
            {
                _autoWarmSummary = $"mode={mode}{(listed.Count > 0 ? $", list={listed.Count}" : "")}: nothing to warm";
                Log.LogMessage($"[EXPEDITION] auto-warm ({_autoWarmSummary}).");
                return;
            }
            _autoWarmSummary = $"mode={mode}: warming {string.Join(", ", plan.Scenes)}";
            Log.LogMessage($"[EXPEDITION] auto-warm (mode={mode}): {plan.Scenes.Count} trip(s) — {string.Join(", ", plan.Scenes)}.");
            WarmChain(plan.Scenes, 0);
        }

        private static void WarmChain(System.Collections.Generic.List<string> scenes, int index)
        {
            if (index >= scenes.Count) { Log.LogMessage("[EXPEDITION] auto-warm chain complete."); return; }
            var scene = scenes[index];
            ForgeKit.Notify.Player(LocalPlayer, "Your companion's kin dwell far away — fetching a body (" + scene + ")...");
            bool ok = BeginTrip(scene, trip => {
                Log.LogMessage($"[EXPEDITION] auto-warm: '{scene}' done ({trip.Built} new template(s)), " +
                    $"{scenes.Count - index - 1} trip(s) remaining.");
                // A failed return leg stops the chain: continuing would treat the current
                // scene as 'home' for the next trip.
                if (!trip.EndedHome)
                {
                    Log.LogError($"[EXPEDITION] auto-warm: '{scene}' did not bring the party home — STOPPING " +
                        $"the chain ({scenes.Count - index - 1} scene(s) unwarmed). Continuing would treat " +
                        "the current scene as 'home' for the next trip and strand you there permanently. See " +
                        "the teardown line above.");
                    return;
                }
                // Without a plug-in host to defer on, the next trip starts at once.
                if (Plugin.Instance == null) { WarmChain(scenes, index + 1); return; }
                Plugin.Instance.StartCoroutine(WarmChainNext(scenes, index + 1));
            });
            // BeginTrip returning false means the callback never runs, so this branch is the only
            // place the chain ends after a refused start.
            if (!ok)
                Log.LogWarning($"[EXPEDITION] auto-warm: '{scene}' would not start (see the refusal line above) — " +
                    $"chain stopped, {scenes.Count - index} scene(s) unwarmed.");
        }

        // The successor trip is deferred so it never launches inside the previous trip's frame.
        private static IEnumerator WarmChainNext(
            System.Collections.Generic.List<string> scenes, int index)
        {
            // The wait is never less than 2s even when the return-leg delay is 0. For example, a
            // delay of 0.5s still waits 2s, and a delay of 5s waits 5s.
            yield return new WaitForSeconds(Mathf.Max(2f, ExpeditionHarvest.ReturnLegDelaySeconds));
            WarmChain(scenes, index);
        }

        // Resolves a species into the planner's inputs: additive donors, expedition scenes
        // and whether a template is already cached.
        internal static CompanionKit.Core.ExpeditionWarm.SpeciesResolve ResolveForWarm(string species)
        {
            var r = new CompanionKit.Core.ExpeditionWarm.SpeciesResolve { Species = species };
            // The pattern check requires viable to be non-null and non-empty. Otherwise every
            // donor flag stays false, while HasCachedTemplate is still checked below.
            if (SpeciesTable.TryResolveKey(DonorHarvest.DonorScenes, species, out _, out var viable)
                && viable is { Count: > 0 })
            {
                var additive = DonorTable.FilterViable(viable, out var expeditions);
                r.HasAdditiveDonor = additive.Count > 0;
                r.HasExpeditionScenes = expeditions.Count > 0;
                r.FirstExpeditionScene = expeditions.Count > 0 ? expeditions[0] : null;
            }
            // This uses TryResolve rather than the TryResolveExact used elsewhere, so a cached
            // template that matches the species more loosely still counts as covered for warming.
            r.HasCachedTemplate = BodyTemplateCache.TryResolve(species, out _);
            return r;
        }

        // Keys a sweep of a given scene could not capture, kept for the process lifetime.
        private static string MissKey(string scene, string key) => scene + "\0" + key;
        /// <summary>
        /// This set is compared case-insensitively, like _sweptScenes, so scene names and keys that
        /// differ only in letter case count as the same miss.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _uncapturable = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Scenes a full expedition sweep has already judged.
        private static readonly System.Collections.Generic.HashSet<string> _sweptScenes = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rebuild hook: forgets the remembered misses and swept scenes.
        /// </summary>
        public static void ForgetMisses() { _uncapturable.Clear(); _sweptScenes.Clear(); }

        // True when some key of this scene has no cached template, unless a complete sweep
        // of this scene already ran and the key was not there.
        private static bool SceneHasUncachedKey(string scene)
        {
            bool sweptBefore = _sweptScenes.Contains(scene);
            foreach (var key in CompanionKit.Core.DonorTable.KeysForScene(DonorHarvest.DonorScenes, scene, includeOversized: true))
            {
                if (BodyTemplateCache.TryResolveExact(key, out _)) continue;
                // A key that failed before is skipped only when this exact scene was swept. A miss
                // recorded for another scene does not suppress it here, because MissKey pairs the
                // scene with the key.
                if (!sweptBefore || !_uncapturable.Contains(MissKey(scene, key)))
                    return true;
            }
            return false;
        }

        public struct TripResult
        {
            public string Scene;
            public bool PayloadRan;
            public int Built;
            public bool EndedHome;
            /// <summary>
            /// A trip counts as OK only when the payload ran and the party ended at home; a built
            /// count of 0 can still be OK.
            /// </summary>
            public bool Ok => PayloadRan && EndedHome;
        }
    }

    public static class NavProbe
    {
        /// <summary>
        /// Samples the NavMesh at the given position within the radius; on a miss the
        /// reference position is returned unchanged.
        /// </summary>
        public static bool SampleAtFeet(UnityEngine.Vector3 reference, float radius, out UnityEngine.Vector3 pos)
        {
            // The sample covers all NavMesh areas within the radius. When the result is false, pos
            // is the unchanged reference and not a point on the mesh.
            if (NavMesh.SamplePosition(reference, out var hit, radius, NavMesh.AllAreas))
            {
                pos = hit.position;
                return true;
            }
            pos = reference;
            return false;
        }
    }
}
