/*
 * Sets up the companion mod: logging, config binding, console verbs, a command-file channel, a
 * scene hook and Harmony patches. Awake stores the static Instance and Log, and fills
 * CompanionRuntime.Log and ForgeKit.Notify.Log only when they are unset. It then binds two config
 * sections and builds the verb registry before the channel that uses it. Update ticks the channel
 * once per frame. After each non-additive gameplay scene load, the plugin waits for the first
 * local character and then runs the expedition capture and auto-warm.
 */
using BepInEx;
using BepInEx.Logging;
using CompanionKit.Core;
using HarmonyLib;
using ForgeKit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompanionKit
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("cobalt.forgekit", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "cobalt.companionkit";
        public const string NAME = "CompanionKit";
        public const string VERSION = "0.1.0";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private CommandRegistry _commands;
        private CommandChannel _channel;

        internal void Awake()
        {
            Instance = this;
            Log = Logger;
            // A logger that was already assigned elsewhere is kept, because these lines only fill
            // an empty slot.
            if (CompanionRuntime.Log == null) CompanionRuntime.Log = Log;
            if (ForgeKit.Notify.Log == null) ForgeKit.Notify.Log = Log;

            CkConfig.Expedition.Bind(Config);
            CkConfig.Rig.Bind(Config);

            // This must run before the CommandChannel below is constructed, because that
            // constructor receives _commands; in the other order it would get null.
            RegisterVerbs();

            // The channel gets the file name, the logger and the filled registry, and Update
            // drives it through Tick.
            _channel = new CommandChannel("ck_cmd.txt", Log, _commands, 0.5f, true, true);

            SceneManager.sceneLoaded += OnSceneLoaded;

            new Harmony(GUID).PatchAll();
            Log.LogMessage($"{NAME} {VERSION} loaded.");
        }

        internal void Update()
        {
            // Unity runs Awake before any Update, so _channel is already assigned here.
            _channel.Tick();
        }

        private void RegisterVerbs()
        {
            _commands = new CommandRegistry(Log);
            // Each verb is a name, a help text and a handler that receives the args; only
            // expedition reads them.
            _commands.Register("expedition",
                "Round-trip to an oversized donor scene and cache body templates "
                + "('expedition <scene|species>'; no args = status + cache + manifest + "
                + "config; host/offline only).",
                (args) => ExpeditionOrchestrator.RunVerb(args));
            _commands.Register("templateclear",
                "Clear the session body-template cache (logs the count freed).",
                (_) => Log.LogMessage(
                    $"[TEMPLATE] cleared {BodyTemplateCache.ClearAllAndForgetMisses()} cached body template(s)."));
            _commands.Register("expeditionreset",
                "Force the expedition guard open after a wedge (does NOT teleport anyone — use 'goto' for that).",
                (_) => Log.LogMessage(ExpeditionHarvest.ForceReset()));
            _commands.Register("terraindump",
                "Snapshot terrain health now ([TERRAIN] meshTiles/brokenMesh/lod2Missing).",
                (_) => TerrainGuard.Dump("terraindump"));
            _commands.Register("terrainfix",
                "Force blanked terrain tiles to the COARSE Lod2 mesh. WARNING: draws the ground at the wrong height (Bug 32) — a zone reload is the clean fix.",
                (_) => TerrainGuard.RepairNow("terrainfix"));
            _commands.Register("templateprobe",
                "Per cached template: species + first SkinnedMeshRenderer sharedMesh.isReadable (defensive read).",
                (_) => Log.LogMessage(BodyTemplateCache.Probe()));
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are ignored, so only single-mode scene loads reach the gameplay hook.
            if (mode == LoadSceneMode.Additive) return;
            if (!Core.Scenes.IsGameplay(scene.name)) return;

            // The coroutine is started on this plugin and looks up the first local character. On
            // success the gameplay hook runs with the scene name; otherwise the reason is logged
            // and the hook is skipped.
            StartCoroutine(Lifecycle.WhenPlayerReady(
                () => CharacterManager.Instance?.GetFirstLocalCharacter(),
                (_) => OnGameplayPlayerReady(scene.name),
                (reason) => Log.LogMessage(
                    $"[EXPEDITION] player not ready in '{scene.name}' ({reason}) — kit capture/auto-warm hook skipped."),
                30f,
                this));
        }

        /// <summary>
        /// Gameplay-scene entry point. Order: the opportunistic capture first, then the
        /// auto-warm unless it is deferred.
        /// </summary>
        private void OnGameplayPlayerReady(string scene)
        {
            ExpeditionOrchestrator.OpportunisticCapture(scene);
            // Auto-warm is skipped while deferred, but the capture above has already run either
            // way.
            if (!ExpeditionOrchestrator.AutoWarmDeferred) ExpeditionOrchestrator.AutoWarm();
        }
    }
}
