using BepInEx.Configuration;

namespace CompanionKit
{
    /// <summary>
    /// The plug-in's own settings in its config file; each entry is null until <c>Bind</c> runs at load.
    /// </summary>
    public static class CkConfig
    {
        /// <summary>[Expedition]: in-place capture, the boot auto-warm and the return-leg retry.</summary>
        public static class Expedition
        {
            public static ConfigEntry<bool> CaptureOnSceneEntry;
            public static ConfigEntry<string> AutoWarmAtBoot;
            public static ConfigEntry<string> AlwaysWarmSpecies;
            public static ConfigEntry<float> AutoWarmRetrySeconds;
            public static ConfigEntry<float> ReturnRetrySeconds;

            public static void Bind(ConfigFile config)
            {
                // Capture on entry costs no loading screen, so it is on; the boot warm serves only the
                // active companion's species.
                CaptureOnSceneEntry = config.Bind("Expedition", "CaptureOnSceneEntry", true,
                    "On entering an expedition-tier scene with uncached species, capture their body templates in place (no loading screens).");
                AutoWarmAtBoot = config.Bind("Expedition", "AutoWarmAtBoot", "needed",
                    "Expeditions at the first gameplay load: off | needed (the active companion's species when uncached) | all (every manifest scene with an uncached species).");
                AlwaysWarmSpecies = config.Bind("Expedition", "AlwaysWarmSpecies", "",
                    "Comma-separated species always warmed at boot when not cached and not served by an additive donor, whatever AutoWarmAtBoot says.");
                AutoWarmRetrySeconds = config.Bind("Expedition", "AutoWarmRetrySeconds", 60f,
                    "How long the boot auto-warm waits for an in-flight load to settle before giving up (seconds).");
                ReturnRetrySeconds = config.Bind("Expedition", "ReturnRetrySeconds", 20f,
                    "How long after requesting the return leg to wait for a load to start before requesting it again (seconds; 0 = never re-request).");
            }
        }

        /// <summary>[Rig]: the skinned-bone repair of captured templates.</summary>
        public static class Rig
        {
            public static ConfigEntry<bool> RepairSkinnedBones;

            public static void Bind(ConfigFile config)
            {
                RepairSkinnedBones = config.Bind("Rig", "RepairSkinnedBones", true,
                    "Repair a captured template whose skinned renderers reference bones outside its own hierarchy (false = log only).");
            }
        }
    }
}
