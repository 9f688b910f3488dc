// Working replacement for ForgeKit (an outside library of the same maker), written from its callers:
// the on-screen toast to a player, logged here.
using BepInEx.Logging;

namespace ForgeKit
{
    /// <summary>Player notifications.</summary>
    public static class Notify
    {
        /// <summary>Where notifications are written; the plug-in sets it at load.</summary>
        public static ManualLogSource Log;

        /// <summary>Shows <paramref name="text"/> to the character's player (here: a log line).</summary>
        public static void Player(Character character, string text)
        {
            Log?.LogMessage($"[NOTIFY] {(character != null ? character.name : "(no player)")}: {text}");
        }
    }
}
