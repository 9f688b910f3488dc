using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// Diagnostics of the sky and the display chain around a harvest: the global skybox material, and whether
    /// the main camera still renders into the texture the game's UI screen shows (a desync draws black).
    /// </summary>
    public static class SkySnapshot
    {
        /// <summary>Logs the skybox material and the display-chain state under <paramref name="label"/>.</summary>
        public static void Log(string label)
        {
            Material sky = RenderSettings.skybox;
            TryGetDisplayDesync(out _, out _, out string display);
            CompanionRuntime.Log.LogMessage($"[SKY] {label}: skybox={(sky != null ? $"'{sky.name}' #{sky.GetInstanceID()}" : "none")}; {display}.");
        }

        /// <summary>
        /// True when the main camera's target texture is not the one the UI screen shows; the description
        /// says what was found in every case.
        /// </summary>
        public static bool TryGetDisplayDesync(out Camera camera, out CameraQuality quality, out string description)
        {
            camera = Camera.main;
            quality = camera != null ? camera.GetComponent<CameraQuality>() : null;
            GameDisplayInUI display = GameDisplayInUI.Instance;
            if (camera == null)
            {
                description = "display: no main camera";
                return false;
            }
            if (display == null || display.Screens.Length == 0 || display.Screens[0] == null)
            {
                description = $"display: camera '{camera.name}' with no UI screen to feed";
                return false;
            }
            RenderTexture target = camera.targetTexture;
            RenderTexture screen = display.Screens[0].texture as RenderTexture;
            if (ReferenceEquals(target, screen))
            {
                description = $"display in sync (camera '{camera.name}' → {Rt(target)})";
                return false;
            }
            description = $"display DESYNC: camera '{camera.name}' renders to {Rt(target)} but the screen shows {Rt(screen)}";
            return true;
        }

        private static string Rt(RenderTexture rt) => rt != null ? $"RT#{rt.GetInstanceID()}" : "no RT";
    }
}
