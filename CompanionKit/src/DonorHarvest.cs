using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using CompanionKit.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompanionKit
{
    /// <summary>
    /// Additive donor harvest: load a donor scene as an ADDITIVE overlay, freeze its root GameObjects the instant
    /// SceneManager.sceneLoaded fires, run the caller's payload against a scene-rooted donor Character, then restore
    /// the singletons the donor took over and unload the donor scene.
    ///
    /// Donors are searched among the donor scene's root GameObjects only, and only AI Characters qualify.
    /// </summary>
    public static class DonorHarvest
    {
        /// <summary>
        /// Null until first access, then filled together with _donorPins.
        /// </summary>
        private static Dictionary<string, List<string>> _donorScenes;

        /// <summary>
        /// Optional species→pinned-donor-GameObject-name overrides (see <see cref="DonorTable.ParsePins"/>).
        /// Populated alongside <see cref="DonorScenes"/> by the load below, from the same sources in the same order.
        /// </summary>
        private static Dictionary<string, string> _donorPins;

        private static int _harvestCount;

        /// <summary>
        /// Used only to time one warning; a load is never aborted.
        /// </summary>
        private const float LoadHangWarnSeconds = 30f;

        /// <summary>
        /// Cached reflection handles for private GlobalAudioManager lists, each null when its field
        /// is absent.
        /// </summary>
        private static FieldInfo _timelessField;
        private static FieldInfo _startTimesField;
        private static FieldInfo _endTimesField;
        private static FieldInfo _zonesWaitingField;
        private static bool _reflectionReady;

        /// <summary>Exposed for tooling/diagnostics.</summary>
        public static Dictionary<string, List<string>> DonorScenes
        {
            get
            {
                // Lazy: the table is read on first access and kept. The config override is not
                // re-read afterwards.
                if (_donorScenes == null) LoadDonorScenes();
                return _donorScenes;
            }
        }

        /// <summary>Exposed for tooling/diagnostics; see <see cref="_donorPins"/>.</summary>
        public static Dictionary<string, string> DonorPins
        {
            get
            {
                // Checks _donorScenes, not _donorPins. The load sets both, so either property
                // triggers the same single load.
                if (_donorScenes == null) LoadDonorScenes();
                return _donorPins;
            }
        }

        /// <summary>
        /// The pinned donor GameObject name for a species-table key, or null when the entry carries no pin (the
        /// normal case — name matching decides).
        /// </summary>
        public static string PinFor(string tableKey)
        {
            if (string.IsNullOrEmpty(tableKey)) return null;
            // Keys are trimmed before lookup, so " wolf " and "wolf" share one pin. A null or
            // empty key never pins.
            return DonorPins.TryGetValue(tableKey.Trim(), out string pin) ? pin : null;
        }

        /// <summary>
        /// Pool-dedupe identity for a harvested donor: the search term for pinned entries (the donor's
        /// <see cref="Character.Name"/> is not reliable there), else <see cref="Character.Name"/>.
        /// </summary>
        public static string IdentityFor(string tableKey, Character donor)
        {
            string nameIdentity = donor != null ? donor.Name : null;
            if (string.IsNullOrEmpty(tableKey)) return nameIdentity;
            // Example: a pinned key " wolf " yields "wolf" whatever the donor's Name reads. An
            // unpinned key yields donor.Name, or null when donor is null.
            return PinFor(tableKey) != null ? tableKey.Trim() : nameIdentity;
        }

        /// <summary>
        /// The build-time table is the embedded DonorScenes.txt. A DonorScenes.txt in the config folder is an
        /// override, merged over the built-in table.
        /// </summary>
        private static void LoadDonorScenes()
        {
            string table = ReadEmbeddedDonorScenes();
            Dictionary<string, List<string>> map = DonorTable.Parse(table);
            Dictionary<string, string> pins = DonorTable.ParsePins(table);
            CompanionRuntime.Log.LogMessage(
                $"[HARVEST] loaded {map.Count} built-in donor species entr{(map.Count == 1 ? "y" : "ies")}" +
                (pins.Count > 0 ? $", {pins.Count} of them pinned to a donor GameObject name" : "") + ".");

            // A failure reading or parsing the override file is logged, and the built-in table
            // stands.
            try
            {
                string path = Path.Combine(Paths.ConfigPath, "DonorScenes.txt");
                if (File.Exists(path))
                {
                    string content = File.ReadAllText(path);
                    Dictionary<string, List<string>> overrides = DonorTable.Parse(content);
                    map = DonorTable.Merge(map, overrides);
                    pins = DonorTable.MergePins(pins, DonorTable.ParsePins(content));
                    CompanionRuntime.Log.LogMessage(
                        $"[HARVEST] merged {overrides.Count} donor species entr{(overrides.Count == 1 ? "y" : "ies")} from config override (tried first).");
                }
            }
            catch (Exception ex)
            {
                CompanionRuntime.Log.LogWarning($"[HARVEST] DonorScenes.txt override load failed: {ex.Message}");
            }

            _donorScenes = map;
            _donorPins = pins;
        }

        /// <summary>
        /// Reads the embedded build-time table. The exact resource name carries a default-namespace prefix, so it is
        /// located by suffix.
        /// </summary>
        private static string ReadEmbeddedDonorScenes()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // The first resource whose name ends in DonorScenes.txt, ignoring case, is taken. If
            // two resources share that suffix, the one listed first wins.
            string res = Array.Find(asm.GetManifestResourceNames(),
                n => n.EndsWith("DonorScenes.txt", StringComparison.OrdinalIgnoreCase));
            if (res == null)
            {
                CompanionRuntime.Log.LogWarning("[HARVEST] embedded DonorScenes.txt not found.");
                return "";
            }
            using (Stream stream = asm.GetManifestResourceStream(res))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>Case-insensitive species→donor-scene(s) lookup. Shared species-table resolver.</summary>
        public static bool TryGetDonorScenes(string speciesId, out List<string> sceneNames, out string searchTerm)
        {
            sceneNames = null;
            if (!SpeciesTable.TryResolveKey(DonorScenes, speciesId, out searchTerm, out List<string> list, null) ||
                list == null || list.Count == 0) return false;

            // Region terrains / towns are never used as additive donors; skip oversized candidates so a
            // multi-candidate chain falls through to a viable scene.
            List<string> viable = DonorTable.FilterViable(list, out List<string> oversized);
            if (oversized.Count > 0)
                CompanionRuntime.Log.LogWarning(
                    $"[HARVEST] '{searchTerm}': skipped {oversized.Count} OVERSIZED donor candidate(s) ({string.Join(", ", oversized)}) — " +
                    "region terrains/towns are never loaded as donors (global-state stomp + crash risk; find a dungeon donor via donorspot).");
            if (viable.Count == 0)
            {
                CompanionRuntime.Log.LogWarning(
                    $"[HARVEST] '{searchTerm}' has NO additive donor — every candidate is an oversized region/town scene " +
                    $"({string.Join(", ", oversized)}). Reach it via an EXPEDITION instead: run 'expedition {searchTerm}' " +
                    "(or add a dungeon donor to its manifest).");
                return false;
            }

            sceneNames = DonorTable.OrderCandidates(viable, SceneManager.GetActiveScene().name);
            return true;
        }

        /// <summary>
        /// Expedition-tier species→donor-scene(s) lookup: mirrors <see cref="TryGetDonorScenes"/> but only returns
        /// the candidates <see cref="DonorTable.ExpeditionCandidates"/> admits.
        /// </summary>
        public static bool TryGetExpeditionScenes(string speciesId, out List<string> sceneNames, out string searchTerm)
        {
            sceneNames = null;
            if (!SpeciesTable.TryResolveKey(DonorScenes, speciesId, out searchTerm, out List<string> list, null) ||
                list == null || list.Count == 0) return false;

            // Unlike TryGetDonorScenes, this applies no oversize filter or reordering; the
            // admitted list is returned as given.
            List<string> expedition = DonorTable.ExpeditionCandidates(list);
            if (expedition.Count == 0) return false;

            sceneNames = expedition;
            return true;
        }

        /// <summary>
        /// Harvest chain over an ordered donor-scene list: attempts <see cref="HarvestRanked"/> against each scene in
        /// order; a scene is accepted the moment <paramref name="use"/> yields a non-null result, else the chain
        /// advances to the next. An exact-name donor never defers; the first scene holding only a substring donor is
        /// remembered as a fallback, and the chain keeps looking for an exact-name donor in later scenes — falling
        /// back only after the whole chain is exhausted.
        /// </summary>
        public static IEnumerator HarvestChain(List<string> sceneNames, string creatureName,
                                                Func<Character, object> use, Action<object> onResult)
        {
            object result = null;
            string fallbackScene = null;
            // The loop also ends once result is set; the break below leaves at the same point.
            for (int i = 0; i < sceneNames.Count && result == null; i++)
            {
                if (sceneNames.Count > 1)
                    CompanionRuntime.Log.LogMessage($"[HARVEST] chain {i + 1}/{sceneNames.Count} for '{creatureName}': '{sceneNames[i]}'.");
                bool acceptSubstring = DonorChain.AcceptSubstringAt(i, sceneNames.Count, fallbackScene != null);

                object r = null;
                int rank = 0;
                yield return HarvestRanked(sceneNames[i], creatureName, use, acceptSubstring,
                    (res, rk) => { r = res; rank = rk; });
                if (r != null) { result = r; break; }

                // Rank 1 with no result marks a scene that held only a substring donor. The first
                // such scene is kept, and later steps are told a fallback is held.
                if (rank == 1 && fallbackScene == null) fallbackScene = sceneNames[i];
            }
            if (result == null && fallbackScene != null)
            {
                CompanionRuntime.Log.LogMessage(
                    $"[HARVEST] no exact-name '{creatureName}' donor in the chain — falling back to the substring donor in '{fallbackScene}'.");
                object r = null;
                // The fallback loads the remembered scene a second time, now accepting the
                // substring donor. Example: for chain [A, B, C], where A holds only a substring
                // match and B and C hold none, scenes A, B, C load and then A again. The rank from
                // this pass is ignored.
                yield return HarvestRanked(fallbackScene, creatureName, use, true, (res, rk) => r = res);
                result = r;
            }
            // Single-scene chains skip this warning because HarvestRanked has already logged the
            // reason.
            if (result == null && sceneNames.Count > 1)
                CompanionRuntime.Log.LogWarning($"[HARVEST] chain exhausted — no candidate yielded a live '{creatureName}'.");
            // Called exactly once, with null when no scene yielded a result.
            onResult(result);
        }

        /// <summary>
        /// One chain step: harvests <paramref name="sceneName"/> and reports the payload result together with the
        /// match rank of the donor found (0 none, 1 substring, 2 exact name, 3 pinned). A substring-only donor is
        /// deferred (null result) unless <paramref name="acceptSubstring"/> is set.
        /// </summary>
        private static IEnumerator HarvestRanked(string sceneName, string creatureName, Func<Character, object> use,
                                                 bool acceptSubstring, Action<object, int> onResult)
        {
            // Stays 0 when the payload never runs (refused scene, failed load), so such a step
            // never becomes the fallback.
            int foundRank = 0;
            yield return HarvestScene(sceneName, "creature='" + creatureName + "'", donor =>
            {
                Character donorSrc = FindLiveInScene(donor, creatureName, out int rank);
                foundRank = rank;
                if (donorSrc == null)
                {
                    CompanionRuntime.Log.LogWarning($"[HARVEST] no live '{creatureName}' found among donor scene roots.");
                    DumpSceneContents(donor);
                    return null;
                }
                // Exact (2) and pinned (3) donors pass; only a substring donor is deferred.
                if (rank < 2 && !acceptSubstring)
                {
                    CompanionRuntime.Log.LogMessage(
                        $"[HARVEST] '{sceneName}' has only a substring donor '{donorSrc.Name}' for '{creatureName}' — deferring in case a later scene holds an exact-name '{creatureName}'.");
                    return null;
                }
                if (rank < 2)
                    CompanionRuntime.Log.LogMessage(
                        $"[HARVEST] no exact-name donor for '{creatureName}' — using nearest substring match '{donorSrc.Name}' in '{sceneName}'.");
                CompanionRuntime.Log.LogMessage(
                    $"[HARVEST] found donor '{donorSrc.Name}' at {donorSrc.transform.position.ToString("F1")} — running payload.");
                return use(donorSrc);
            }, r => onResult(r, foundRank));
        }

        /// <summary>Chain-capable harvest: delegates to <see cref="HarvestChain(List{string}, string, Func{Character, object}, Action{object})"/>
        /// with the standard additive companion-body build payload.</summary>
        public static IEnumerator HarvestChain(List<string> sceneNames, string creatureName,
                                                Character player, Action<CompanionBody> onBody,
                                                string rangedProjectileFilter = null, int rangedSkillPrefabId = 0)
        {
            // The payload result is cast back; a failed harvest reaches onBody as a null body.
            return HarvestChain(sceneNames, creatureName,
                src => BodyFactory.BuildPuppet(src, player, false, rangedProjectileFilter,
                                                  rangedSkillPrefabId, null),
                r => onBody((CompanionBody)r));
        }

        /// <summary>
        /// Resolves a scene name against the build settings: exact case-insensitive match first (build setting
        /// order), else up to eight similar-name candidates.
        /// </summary>
        public static string ResolveBuildScene(string want, out List<string> similar)
        {
            similar = new List<string>();
            int count = SceneManager.sceneCountInBuildSettings;
            for (int i = 0; i < count; i++)
            {
                string stem = Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i));
                // An exact match returns at once, so similar holds only near misses seen before it
                // and is meant for a null return. Example: want "Cave" over stems "CaveA", "Cave"
                // returns "Cave" with similar = ["CaveA"].
                if (string.Equals(stem, want, StringComparison.OrdinalIgnoreCase)) return stem;
                // Containment is tested both ways, so "Cave" collects both "Cave_Deep" and "Cav".
                // Collection stops at eight names.
                if (similar.Count < 8 && (stem.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          want.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0))
                    similar.Add(stem);
            }
            return null;
        }

        public static void DumpBuildScenes()
        {
            int count = SceneManager.sceneCountInBuildSettings;
            CompanionRuntime.Log.LogMessage($"[SCENEDUMP] {count} scenes in build settings.");
            for (int i = 0; i < count; i++)
                CompanionRuntime.Log.LogMessage($"[SCENEDUMP] {i}: {SceneUtility.GetScenePathByBuildIndex(i)}");
        }

        /// <summary>
        /// Loads the named scene additively, builds a body via <see cref="BodyFactory.BuildPuppet"/>, then tears the
        /// donor scene back down. Calls <paramref name="onBody"/> with the built body (or null).
        /// <paramref name="creatureName"/> is matched against <see cref="Character.Name"/>, exact name first, else the
        /// nearest substring match.
        /// </summary>
        public static IEnumerator Harvest(string sceneName, string creatureName, Character player, Action<CompanionBody> onBody,
                                          string rangedProjectileFilter = null, int rangedSkillPrefabId = 0)
        {
            return Harvest(sceneName, creatureName,
                src => BodyFactory.BuildPuppet(src, player, false, rangedProjectileFilter,
                                                  rangedSkillPrefabId, null),
                r => onBody((CompanionBody)r));
        }

        /// <summary>
        /// Core additive harvest: <paramref name="use"/> runs against the temporarily scene-rooted donor Character;
        /// its return value is handed to <paramref name="onResult"/> after the donor scene is torn back down.
        /// Delegates to <see cref="HarvestScene"/>.
        /// </summary>
        public static IEnumerator Harvest(string sceneName, string creatureName, Func<Character, object> use, Action<object> onResult)
        {
            // Unlike a chain step, this accepts a substring donor at once.
            return HarvestScene(sceneName, "creature='" + creatureName + "'", scene =>
            {
                Character donorSrc = FindLiveInScene(scene, creatureName);
                if (donorSrc == null)
                {
                    CompanionRuntime.Log.LogWarning($"[HARVEST] no live '{creatureName}' found among donor scene roots.");
                    DumpSceneContents(scene);
                    return null;
                }
                CompanionRuntime.Log.LogMessage(
                    $"[HARVEST] found donor '{donorSrc.Name}' at {donorSrc.transform.position.ToString("F1")} — running payload.");
                return use(donorSrc);
            }, onResult);
        }

        /// <summary>
        /// Additive load + guard + freeze + unload lifecycle, payload-agnostic: <paramref name="useScene"/> runs
        /// while the donor scene is loaded and may pull anything it wants out of it. Its return value is handed to
        /// <paramref name="onResult"/> after the donor scene is unloaded and the audio registries are pruned.
        /// </summary>
        public static IEnumerator HarvestScene(string sceneName, string label,
                                                Func<Scene, object> useScene, Action<object> onResult)
        {
            CompanionRuntime.Log.LogMessage($"[HARVEST] start: scene='{sceneName}' {label}");
            float t0 = Time.realtimeSinceStartup;

            // Refused because the donor is later found and unloaded by name. With two loaded
            // scenes of one name, GetSceneByName could resolve to the player's own scene.
            if (SceneManager.GetActiveScene().name == sceneName)
            {
                CompanionRuntime.Log.LogWarning($"[HARVEST] donor scene '{sceneName}' IS the current scene — refusing (re-form from a wild one instead).");
                onResult(null);
                yield break;
            }

            // Harvests are serialized: wait out any already-open guard window before starting this one.
            if (DonorPhotonGuard.WindowActive)
            {
                CompanionRuntime.Log.LogMessage(
                    $"[HARVEST] another harvest's guard window is open — '{sceneName}' waiting its turn (harvests are serialized).");
                while (DonorPhotonGuard.WindowActive) yield return null;
                CompanionRuntime.Log.LogMessage(
                    $"[HARVEST] '{sceneName}' proceeding after {Time.realtimeSinceStartup - t0:F2}s wait.");
            }

            // Arm the guards for this load (see DonorPhotonGuard). Token-matched end — see the finally block.
            int guardToken = DonorPhotonGuard.Begin(sceneName);

            // Globals the donor's Awake() may take over: restored after load.
            var realAudio = Global.AudioManager;
            var realCombat = Global.CombatManager;
            var realEnv = EnvironmentConditions.Instance;
            var realSquads = AISquadManager.Instance;
            var realSkybox = RenderSettings.skybox;
            SkySnapshot.Log($"pre-harvest '{sceneName}'");

            // Freeze the donor the instant it loads: the sceneLoaded callback deactivates its root GameObjects
            // before Start()/Update() run.
            int frozenAtLoad = 0;
            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> freezeOnLoad =
                (Scene s, LoadSceneMode m) =>
                {
                    // Only the additive load of this donor name is frozen. Any other scene load
                    // that lands while the handler is subscribed passes untouched.
                    if (m != LoadSceneMode.Additive || s.name != sceneName) return;
                    // Counts roots, not scenes: a donor with 12 roots leaves frozenAtLoad at 12.
                    // It stays 0 only when the handler never saw this scene.
                    foreach (GameObject go in s.GetRootGameObjects()) { go.SetActive(false); frozenAtLoad++; }
                };
            SceneManager.sceneLoaded += freezeOnLoad;

            object result = null;
            try
            {
            // The load call has its own try/catch because C# allows no yield inside a try that has
            // a catch. The enclosing try/finally does permit yields, and its finally still runs on
            // each early yield break below. So the sceneLoaded handler is removed and the guard
            // window closed on every exit.
            AsyncOperation load;
            try { load = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive); }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning($"[HARVEST] LoadSceneAsync threw: {e.Message}");
                onResult(null);
                yield break;
            }
            if (load == null)
            {
                CompanionRuntime.Log.LogWarning($"[HARVEST] LoadSceneAsync returned null — bad scene name '{sceneName}'?");
                onResult(null);
                yield break;
            }
            // Hang detection: a Unity scene load can't be cancelled, but a load that never completes is logged once.
            float hangWarnAt = Time.realtimeSinceStartup + LoadHangWarnSeconds;
            while (!load.isDone)
            {
                DonorPhotonGuard.Refresh(guardToken);            // deadline slides while the scene actually loads
                // Setting hangWarnAt to -1 disarms the check. At most one hang warning is logged
                // per load, and the wait itself continues without limit.
                if (hangWarnAt > 0f && Time.realtimeSinceStartup >= hangWarnAt)
                {
                    CompanionRuntime.Log.LogWarning($"[HARVEST] donor scene '{sceneName}' load still not done after " +
                        $"{LoadHangWarnSeconds:F0}s — possible hang (check output_log.txt for Unity-side load errors).");
                    hangWarnAt = -1f;
                }
                yield return null;
            }
            DonorPhotonGuard.Refresh(guardToken);                // fresh window, starting NOW, for the unload phase
            // Singletons are restored once the load completes and before the payload, so the
            // payload sees the real managers. Only the skybox is re-checked later, after the
            // unload and two seconds on, because a donor Start() can replace it after this point.
            RestoreAudioManager(realAudio);
            RestoreCombatManager(realCombat);
            RestoreEnvironment(realEnv);
            RestoreSquadManager(realSquads);
            RestoreSkybox(realSkybox, "load-done");

            Scene donor = SceneManager.GetSceneByName(sceneName);
            if (!donor.IsValid())
            {
                CompanionRuntime.Log.LogWarning($"[HARVEST] donor scene '{sceneName}' not valid after load.");
                onResult(null);
                yield break;
            }
            CompanionRuntime.Log.LogMessage($"[HARVEST] donor scene loaded in {Time.realtimeSinceStartup - t0:F2}s ({donor.rootCount} roots).");

            // Count the donor scene's PhotonView components (diagnostic only).
            int pvCount = 0;
            // The true argument includes inactive children; every root is inactive here, so
            // without it every count would be zero.
            foreach (GameObject r in donor.GetRootGameObjects())
                pvCount += r.GetComponentsInChildren<PhotonView>(true).Length;
            CompanionRuntime.Log.LogMessage($"[PHOTON-GUARD] donor scene carries {pvCount} PhotonView(s).");

            // Log any Camera the donor carries: a potential display-chain clobberer.
            foreach (GameObject r in donor.GetRootGameObjects())
                foreach (Camera cam in r.GetComponentsInChildren<Camera>(true))
                    CompanionRuntime.Log.LogMessage(
                        $"[DISPLAY-FIX] donor scene carries a Camera '{cam.name}' (active={cam.gameObject.activeInHierarchy}, CameraQuality={(cam.GetComponent<CameraQuality>() != null)}) — potential display-chain clobberer.");

            // Detach the donor's ambience from the audio manager, keep its roots inactive, then run the payload.
            try
            {
                // Ambience is detached first, while the sounds still exist, so the audio
                // registries keep no reference to objects the unload below destroys.
                DetachAmbience(donor);
                // Roots are deactivated again so they stay inactive for the payload even when the
                // sceneLoaded freeze did not fire.
                foreach (GameObject r in donor.GetRootGameObjects())
                    r.SetActive(false);
                // The payload runs against inactive objects, where a Character that never woke may
                // have unreadable stats; that is why donor searches go through SafeAlive. A throw
                // leaves result null, so the scene is still unloaded and null reported.
                result = useScene(donor);
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning($"[HARVEST] processing threw: {e.Message}\n{e.StackTrace}");
            }

            float u0 = Time.realtimeSinceStartup;
            DonorPhotonGuard.Refresh(guardToken);
            // A null operation is not awaited; the steps below still run as if the scene had
            // unloaded.
            AsyncOperation unload = SceneManager.UnloadSceneAsync(donor);
            if (unload != null) yield return unload;
            CompanionRuntime.Log.LogMessage($"[HARVEST] donor scene unloaded in {Time.realtimeSinceStartup - u0:F2}s.");

            // Re-tetrahedralize the light probes after the unload (crash mitigation). Best-effort; a throw here
            // must not eat the harvest.
            float p0 = Time.realtimeSinceStartup;
            try
            {
                LightProbes.Tetrahedralize();
                CompanionRuntime.Log.LogMessage(
                    $"[PROBE-FIX] light probes re-tetrahedralized in {Time.realtimeSinceStartup - p0:F2}s (LightProbesManager crash mitigation).");
            }
            catch (Exception pe) { CompanionRuntime.Log.LogWarning($"[PROBE-FIX] Tetrahedralize failed: {pe.Message}"); }

            // The skybox restore and display repair are repeated after the unload, since either
            // can change between load-done and here.
            RestoreSkybox(realSkybox, "post-unload");
            RepairDisplayChain("post-unload");
            SkySnapshot.Log("post-unload");
            // Without a plugin instance the deferred check never runs. _harvestCount then does not
            // advance and no unused-asset purge follows this harvest.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(DeferredSkyCheck(realSkybox));
            }
            finally
            {
                // Unsubscribed in the finally rather than after the load, so every exit path,
                // including the early returns, removes the handler.
                SceneManager.sceneLoaded -= freezeOnLoad;
                // Close the guard window LAST.
                DonorPhotonGuard.End(guardToken);
            }
            // Log what the freeze saw. A non-zero count means Start()/Update() were skipped.
            if (frozenAtLoad > 0)
                CompanionRuntime.Log.LogMessage(
                    $"[HARVEST] froze {frozenAtLoad} donor root(s) at sceneLoaded — donor Start/Update never ran (global-state protection).");
            else
                CompanionRuntime.Log.LogWarning(
                    "[HARVEST] sceneLoaded freeze did NOT fire — donor scripts may have run Start/Update (watch for [DISPLAY-FIX]/global-state symptoms).");

            // Runs after the unload, when the donor's destroyed SoundPlayers compare equal to
            // null.
            PruneDeadSoundPlayers();
            SoulSpotGuard.PruneDead();
            AuditAudioRegistries("post-harvest");
            CompanionRuntime.Log.LogMessage($"[HARVEST] done in {Time.realtimeSinceStartup - t0:F2}s total — " +
                $"result={(result != null ? "OK" : "FAILED")}.");

            // Each path through this method calls onResult exactly once. Null covers refusal, load
            // failure, no donor and a failed or null payload.
            onResult(result);
        }

        /// <summary>
        /// A donor scene's audio manager can replace <see cref="Global.AudioManager"/>; restore the pre-load instance
        /// when it did. When no instance existed before the load, the new one is left in place.
        /// </summary>
        private static void RestoreAudioManager(GlobalAudioManager original)
        {
            GlobalAudioManager now = Global.AudioManager;
            // With no pre-load instance there is nothing to restore, and any manager the donor
            // created is kept.
            if (original == null)
            {
                if (now != null)
                    CompanionRuntime.Log.LogWarning("[AMBIENCE-FIX] no audio manager existed pre-load but one does now — leaving it in place.");
                return;
            }
            if (now == original) return;
            Global.AudioManager = original;
            // now == null is also true for a destroyed Unity object, so gameObject is read only
            // while the donor's instance still lives.
            string state = now == null ? "already destroyed" : "'" + now.gameObject.scene.name + "'s";
            CompanionRuntime.Log.LogMessage(
                $"[AMBIENCE-FIX] donor GlobalAudioManager hijacked the singleton (found {state}) — restored the real one (bug-2 fix).");
        }

        /// <summary>
        /// Same hazard as the audio manager: a donor's combat manager can replace <see cref="Global.CombatManager"/>;
        /// restore the pre-harvest instance.
        /// </summary>
        private static void RestoreCombatManager(GlobalCombatManager original)
        {
            GlobalCombatManager now = Global.CombatManager;
            if (original == null)
            {
                if (now != null)
                    CompanionRuntime.Log.LogWarning("[COMBAT-FIX] no combat manager existed pre-load but one does now — leaving it in place.");
                return;
            }
            if (now == original) return;
            Global.CombatManager = original;
            string state = now == null ? "already destroyed" : "'" + now.gameObject.scene.name + "'s";
            CompanionRuntime.Log.LogMessage(
                $"[COMBAT-FIX] donor GlobalCombatManager hijacked the singleton (found {state}) — restored the real one (bug-12 fix).");
        }

        /// <summary>
        /// A donor scene carrying its own <c>EnvironmentConditions</c> can replace
        /// <c>EnvironmentConditions.Instance</c>; restore the pre-harvest instance.
        /// </summary>
        private static void RestoreEnvironment(EnvironmentConditions original)
        {
            EnvironmentConditions now = EnvironmentConditions.Instance;
            if (original == null)
            {
                if (now != null)
                    CompanionRuntime.Log.LogWarning("[ENV-FIX] no EnvironmentConditions existed pre-load but one does now — leaving it in place.");
                return;
            }
            if (now == original) return;
            EnvironmentConditions.Instance = original;
            string state = now == null ? "already destroyed" : "'" + now.gameObject.scene.name + "'s";
            CompanionRuntime.Log.LogMessage(
                $"[ENV-FIX] donor EnvironmentConditions hijacked the singleton (found {state}) — restored the real one (bug-12 true root cause).");
        }

        /// <summary>
        /// A donor scene carrying its own squad manager can replace <see cref="AISquadManager.Instance"/>; restore the
        /// real one (same move as the managers above).
        /// </summary>
        private static void RestoreSquadManager(AISquadManager original)
        {
            AISquadManager now = AISquadManager.Instance;
            if (original == null)
            {
                if (now != null)
                    CompanionRuntime.Log.LogWarning("[SQUAD-FIX] no AISquadManager existed pre-load but one does now — leaving it in place.");
                return;
            }
            if (now == original) return;
            AISquadManager.Instance = original;
            string state = now == null ? "already destroyed" : "'" + now.gameObject.scene.name + "'s";
            CompanionRuntime.Log.LogMessage(
                $"[SQUAD-FIX] donor AISquadManager hijacked the singleton (found {state}) — restored the real one (bug-16 fix).");
        }

        /// <summary>
        /// A donor can replace <c>RenderSettings.skybox</c> with its own material; restore the pre-harvest one.
        /// Every phase other than "load-done" counts as late, and a clobber found late is logged as a warning.
        /// </summary>
        private static void RestoreSkybox(Material original, string phase)
        {
            // Any phase other than "load-done" is late. Late passes stay silent when nothing
            // changed and never warn about a skybox where none existed.
            bool late = phase != "load-done";
            Material now = RenderSettings.skybox;
            if (original == null)
            {
                if (now != null && !late)
                    CompanionRuntime.Log.LogWarning("[SKY-FIX] no skybox material existed pre-load but one does now — leaving it in place.");
                return;
            }
            if (now == original)
            {
                if (!late)
                    CompanionRuntime.Log.LogMessage(
                        $"[SKY-FIX] no hijack at {phase} (skybox #{original.GetInstanceID()} unchanged) — but the donor's Start() may not have run yet; later passes re-check.");
                return;
            }
            RenderSettings.skybox = original;
            if (late)
                CompanionRuntime.Log.LogWarning(
                    $"[SKY-FIX-LATE] skybox was clobbered AFTER the load-done restore (caught at {phase}) — Start()-timing hole CONFIRMED; real material restored.");
            else
                CompanionRuntime.Log.LogMessage(
                    "[SKY-FIX] donor EnvironmentConditions clobbered the global skybox material — restored the real one (black-screen fix).");
        }

        /// <summary>
        /// Two seconds after a harvest: re-checks the display chain and skybox, then runs (or skips, per
        /// <see cref="TerrainGuard"/>) the unused-asset purge.
        /// </summary>
        private static IEnumerator DeferredSkyCheck(Material original)
        {
            // The realtime wait is not delayed by a paused or slowed timeScale.
            yield return new WaitForSecondsRealtime(2f);
            RepairDisplayChain("deferred+2s");
            // With no pre-load skybox only the skybox restore is skipped; the display repair still
            // runs.
            if (original != null)
            {
                RestoreSkybox(original, "deferred+2s");
                SkySnapshot.Log("deferred+2s");
            }

            // The counter advances only here, so harvest numbers count deferred checks that ran,
            // starting at 1.
            int harvestNo = ++_harvestCount;
            TerrainGuard.Snapshot($"harvest #{harvestNo} pre-purge");
            bool purgeRan = TerrainGuard.ShouldPurgeThisHarvest(harvestNo);
            if (purgeRan)
            {
                float p0 = Time.realtimeSinceStartup;
                yield return Resources.UnloadUnusedAssets();
                CompanionRuntime.Log.LogMessage($"[HARVEST] post-harvest unused-asset purge done in {Time.realtimeSinceStartup - p0:F2}s (harvest #{harvestNo}).");
            }
            else
            {
                CompanionRuntime.Log.LogMessage($"[HARVEST] unused-asset purge SKIPPED for harvest #{harvestNo} ({TerrainGuard.UnloadModeDescription()}) — donor assets stay resident (terrain-hole mitigation, docs/terrain-hole-plan.md).");
            }
            TerrainGuard.PostHarvestMaintenance($"harvest #{harvestNo}", purgeRan);
        }

        /// <summary>
        /// When <see cref="SkySnapshot.TryGetDisplayDesync"/> reports a desynced display, rebuilds it via
        /// <see cref="CameraQuality.ProcessRenderToTexture"/> and releases the render textures it orphaned.
        /// </summary>
        private static void RepairDisplayChain(string phase)
        {
            // The whole repair is wrapped, so a failure is logged and never interrupts the harvest
            // or the deferred check.
            try
            {
                if (!SkySnapshot.TryGetDisplayDesync(out Camera desyncCam, out CameraQuality quality, out string description)) return;
                if (quality == null)
                {
                    CompanionRuntime.Log.LogWarning(
                        $"[DISPLAY-FIX] {description} (caught at {phase}) — but the main camera has no CameraQuality, cannot repair.");
                    return;
                }
                CompanionRuntime.Log.LogWarning(
                    $"[DISPLAY-FIX] {description} (caught at {phase}) — rebuilding via CameraQuality.ProcessRenderToTexture() (black-screen fix).");

                Camera cam = Camera.main;
                GameDisplayInUI display = GameDisplayInUI.Instance;
                // Both textures are captured before ProcessRenderToTexture, so the ones it
                // replaces can still be released afterwards.
                RenderTexture screenRt = display != null && display.Screens.Length != 0 && display.Screens[0] != null
                    ? display.Screens[0].texture as RenderTexture
                    : null;
                RenderTexture oldTarget = cam != null ? cam.targetTexture : null;
                quality.ProcessRenderToTexture();
                RenderTexture newTarget = cam != null ? cam.targetTexture : null;

                int released = 0;
                // Only textures that are no longer the camera target are released. The extra test
                // skips oldTarget when it is the screen texture, so one texture is never released
                // twice. Example: screen texture and old target are the same RT and the new target
                // differs, giving released = 1.
                if (screenRt != null && !ReferenceEquals(screenRt, newTarget))
                {
                    screenRt.Release();
                    UnityEngine.Object.Destroy(screenRt);
                    released++;
                }
                if (oldTarget != null && !ReferenceEquals(oldTarget, newTarget) && !ReferenceEquals(oldTarget, screenRt))
                {
                    oldTarget.Release();
                    UnityEngine.Object.Destroy(oldTarget);
                    released++;
                }

                // This second call only reports the outcome; its camera and quality values are
                // unused.
                SkySnapshot.TryGetDisplayDesync(out desyncCam, out CameraQuality afterQuality, out string after);
                CompanionRuntime.Log.LogMessage($"[DISPLAY-FIX] after repair: {after} (released {released} orphaned RT(s)).");
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning($"[DISPLAY-FIX] repair failed at {phase}: {e.Message}");
            }
        }

        /// <summary>Removes destroyed SoundPlayers from <c>GlobalAudioManager.m_players</c>.</summary>
        public static void PruneDeadSoundPlayers()
        {
            try
            {
                List<SoundPlayer> players = GlobalAudioManager.m_players;
                if (players == null) return;
                int before = players.Count;
                // Unity's null equality also matches destroyed SoundPlayers, and these are what
                // gets removed. m_players is a static list, not per manager.
                players.RemoveAll(p => p == null);
                int pruned = before - players.Count;
                if (pruned > 0)
                    CompanionRuntime.Log.LogMessage(
                        $"[AMBIENCE-FIX] pruned {pruned} dead SoundPlayer entr{(pruned == 1 ? "y" : "ies")} from GlobalAudioManager.m_players ({players.Count} live remain).");
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning($"[AMBIENCE-FIX] SoundPlayer prune failed: {e.Message}");
            }
        }

        /// <summary>Read-only census of the audio manager's ambience registries; logs every destroyed entry.</summary>
        public static void AuditAudioRegistries(string context)
        {
            GlobalAudioManager manager = Global.AudioManager;
            // The overloaded == treats a destroyed manager as null; ReferenceEquals separates that
            // case from a singleton that was never set.
            if (manager == null)
            {
                CompanionRuntime.Log.LogMessage(
                    $"[AMBIENCE-RECON] ({context}) GlobalAudioManager is " +
                    (!ReferenceEquals(manager, null) ? "DESTROYED — dangling singleton (bug-2 hijack signature)!" : "null (never set)") + ".");
                return;
            }
            try
            {
                EnsureReflection();
                List<AmbienceSound> timeless = _timelessField?.GetValue(manager) as List<AmbienceSound>;
                List<AmbienceZone> zonesWaiting = _zonesWaitingField?.GetValue(manager) as List<AmbienceZone>;
                List<AmbienceZone> originalZones = manager.m_originalAmbienceZones;
                List<SoundPlayer> players = GlobalAudioManager.m_players;
                CompanionRuntime.Log.LogMessage(
                    $"[AMBIENCE-RECON] ({context}) timeless={Census(timeless)} zonesWaiting={Census(zonesWaiting)} " +
                    $"originalZones={Census(originalZones)} players={Census(players)}");
                LogDeadEntries("timeless", timeless);
                LogDeadEntries("zonesWaiting", zonesWaiting);
                LogDeadEntries("originalZones", originalZones);
                LogDeadEntries("players", players);
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning($"[AMBIENCE-RECON] ({context}) audit failed: {e.Message}");
            }
        }

        private static string Census<T>(List<T> list) where T : UnityEngine.Object
        {
            // "?" means the field was not found or held another type.
            if (list == null) return "?";
            int dead = 0;
            foreach (T item in list)
                if (!ReferenceEquals(item, null) && item == null) dead++;
            return $"{list.Count} (dead {dead})";
        }

        private static void LogDeadEntries<T>(string label, List<T> list) where T : UnityEngine.Object
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                T item = list[i];
                if (!ReferenceEquals(item, null) && item == null)
                    CompanionRuntime.Log.LogWarning(
                        $"[AMBIENCE-RECON]   DEAD entry in {label}[{i}] (type {item.GetType().Name}) — this is the leak family behind wedged audio.");
            }
        }

        private static void EnsureReflection()
        {
            if (_reflectionReady) return;
            // The flag is set before the lookups, so they run once. A field that is not found
            // stays null for good, and its registry is skipped. The warning does not cover the
            // zones-waiting field.
            _reflectionReady = true;
            Type type = typeof(GlobalAudioManager);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            _timelessField = type.GetField("m_timelessAmbientSounds", flags);
            _startTimesField = type.GetField("m_ambienceStartTimes", flags);
            _endTimesField = type.GetField("m_ambienceEndTimes", flags);
            _zonesWaitingField = type.GetField("m_ambienceZonesWaitingForTarget", flags);
            if (_timelessField == null || _startTimesField == null || _endTimesField == null)
                CompanionRuntime.Log.LogWarning(
                    "[HARVEST] GlobalAudioManager ambience field(s) not found by reflection — audio-leak fix may be incomplete.");
        }

        /// <summary>Removes every AmbienceSound in the donor scene from the audio manager's registries.</summary>
        private static void DetachAmbience(Scene donor)
        {
            GlobalAudioManager manager = Global.AudioManager;
            if (manager == null) return;
            int detached = 0;
            foreach (GameObject root in donor.GetRootGameObjects())
                foreach (AmbienceSound sound in root.GetComponentsInChildren<AmbienceSound>(true))
                {
                    if (sound == null) continue;
                    RemoveFromAudioRegistries(sound);
                    detached++;
                }
            if (detached > 0)
                CompanionRuntime.Log.LogMessage(
                    $"[HARVEST] detached {detached} ambience source(s) from GlobalAudioManager before touching the donor.");
        }

        public static bool RemoveFromAudioRegistries(AmbienceSound sound)
        {
            if (sound == null) return false;
            GlobalAudioManager manager = Global.AudioManager;
            if (manager == null) return false;
            EnsureReflection();
            List<AmbienceSound> timeless = _timelessField?.GetValue(manager) as List<AmbienceSound>;
            object startTimes = _startTimesField?.GetValue(manager);
            object endTimes = _endTimesField?.GetValue(manager);
            List<AmbienceZone> zonesWaiting = _zonesWaitingField?.GetValue(manager) as List<AmbienceZone>;
            // Remove is looked up on the start-times object's runtime type and also invoked on the
            // end-times object, so both must share one type. When the field is missing, both
            // removals are skipped.
            MethodInfo remove = startTimes?.GetType().GetMethod("Remove");
            try
            {
                // A playing sound is locked before removal. If locking fails, that is logged and
                // removal still proceeds.
                if (sound.IsPlaying) manager.LockAmbience(sound);
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning($"[HARVEST] LockAmbience failed: {e.Message}");
            }
            timeless?.Remove(sound);
            remove?.Invoke(startTimes, new object[] { sound });
            remove?.Invoke(endTimes, new object[] { sound });
            // The cast turns this into a Unity object comparison against the sound, so a sound
            // registered as a zone is removed.
            manager.m_originalAmbienceZones.RemoveAll(z => (UnityEngine.Object)z == sound);
            zonesWaiting?.RemoveAll(z => (UnityEngine.Object)z == sound);
            // Returns true whenever a sound and a manager exist, whether or not any registry held
            // the sound.
            return true;
        }

        /// <summary>Best live AI donor for <paramref name="creatureName"/>; logs when only a substring match exists.</summary>
        public static Character FindLiveInScene(Scene scene, string creatureName)
        {
            Character found = FindLiveInScene(scene, creatureName, out int rank);
            if (rank == 1 && found != null)
                CompanionRuntime.Log.LogMessage(
                    $"[HARVEST] no exact-name donor for '{creatureName}' in '{scene.name}' — using nearest substring match '{found.Name}'.");
            return found;
        }

        /// <summary>
        /// Searches the scene's roots for a live AI Character matching <paramref name="creatureName"/>.
        /// <paramref name="rank"/>: 0 none, 1 substring, 2 exact name, 3 pinned GameObject.
        /// </summary>
        public static Character FindLiveInScene(Scene scene, string creatureName, out int rank)
        {
            string pin = PinFor(creatureName);
            // A pin overrides name matching entirely; a pinned search never falls back to names.
            if (pin != null) return FindPinnedInScene(scene, creatureName, pin, out rank);

            Character substring = null;
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (Character c in root.GetComponentsInChildren<Character>(true))
                {
                    if (c == null || !c.IsAI) continue;
                    int match = Species.MatchRank(c.Name, creatureName);
                    if (match == 0) continue;
                    // A matched Character that is dead or unreadable is skipped even on an exact
                    // name, so a later live match in the same scene can still win.
                    bool? alive = SafeAlive(c);
                    if (alive != true)
                    {
                        CompanionRuntime.Log.LogWarning(
                            $"[HARVEST] donor '{c.Name}' matched but is " +
                            (alive == false ? "DEAD" : "uninitialized (inactive/never awoke — stats unreadable)") +
                            $" in '{scene.name}' — skipping (bug-6).");
                        continue;
                    }
                    // The first live exact match returns at once. The first live substring match,
                    // in root order, is returned only when no exact match follows.
                    if (match == 2)
                    {
                        rank = 2;
                        return c;
                    }
                    // Species.MatchRank results other than 0 and 2 are all treated as substring
                    // matches.
                    if (substring == null) substring = c;
                }
            rank = substring != null ? 1 : 0;
            return substring;
        }

        private static Character FindPinnedInScene(Scene scene, string creatureName, string pin, out int rank)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (Character c in root.GetComponentsInChildren<Character>(true))
                {
                    // The first live AI Character whose GameObject name matches the pin wins, in
                    // root order.
                    if (c == null || !c.IsAI || !DonorTable.PinMatches(c.gameObject.name, pin)) continue;
                    bool? alive = SafeAlive(c);
                    if (alive != true)
                    {
                        CompanionRuntime.Log.LogWarning(
                            $"[HARVEST] pinned donor '{pin}' for '{creatureName}' matched but is " +
                            (alive == false ? "DEAD" : "uninitialized (inactive/never awoke — stats unreadable)") +
                            $" in '{scene.name}' — skipping (bug-6).");
                        continue;
                    }
                    CompanionRuntime.Log.LogMessage(
                        $"[HARVEST] '{creatureName}' → pinned donor GameObject '{c.gameObject.name}' in '{scene.name}' (its frozen Character.Name reads '{c.Name}' — bug-28 pin).");
                    rank = 3;
                    return c;
                }
            CompanionRuntime.Log.LogWarning(
                $"[HARVEST] '{creatureName}' is PINNED to donor GameObject '{pin}', which is not in '{scene.name}' — no name fallback (a pin exists precisely because the names lie here). Check the pin against the scene roster below / 'donorspot'.");
            rank = 0;
            return null;
        }

        private static void DumpSceneContents(Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
                CompanionRuntime.Log.LogMessage(
                    $"[HARVEST]   root: '{root.name}' active={root.activeSelf} children={root.transform.childCount}");

            int total = 0;
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (Character c in root.GetComponentsInChildren<Character>(true))
                {
                    total++;
                    string line;
                    // SafeAlive already catches its own failure. This try covers reading Name and
                    // IsAI on a Character that may be destroyed or never woke.
                    try
                    {
                        bool? alive = SafeAlive(c);
                        line = $"name='{c.Name}' go='{c.gameObject.name}' isAI={c.IsAI} active={c.gameObject.activeInHierarchy} " +
                               $"alive={(alive.HasValue ? alive.Value.ToString() : "?")}";
                    }
                    catch (Exception e)
                    {
                        line = "go='" + (c != null && c.gameObject != null ? c.gameObject.name : "?") +
                               "' — state unreadable (" + e.GetType().Name + ")";
                    }
                    CompanionRuntime.Log.LogMessage("[HARVEST]   Character: " + line);
                }
            CompanionRuntime.Log.LogMessage($"[HARVEST]   {total} Character component(s) total in donor scene.");
        }

        private static bool? SafeAlive(Character c)
        {
            // Three states: true, false, and null when Alive throws. Callers read null as
            // uninitialized.
            try { return c.Alive; }
            catch { return null; }
        }
    }
}
