using System;

namespace CompanionKit.Core
{
    public static class Scenes
    {
        /// <summary>
        /// A gameplay scene is any named scene that is not a menu or a loading transition.
        /// </summary>
        public static bool IsGameplay(string sceneName)
        {
            if (string.IsNullOrWhiteSpace(sceneName)) return false;
            foreach (var marker in NonGameplayMarkers)
                if (sceneName.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            return true;
        }

        private static readonly string[] NonGameplayMarkers = new[] { "Menu", "Transition" };
    }
}
