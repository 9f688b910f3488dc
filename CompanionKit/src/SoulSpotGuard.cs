using System.Collections.Generic;

namespace CompanionKit
{
    /// <summary>
    /// After a donor scene unloads, the game's soul-spot registry still lists the donor's destroyed
    /// spots; pruning them keeps the game from reaching into destroyed objects.
    /// </summary>
    public static class SoulSpotGuard
    {
        /// <summary>Removes destroyed entries from the static <c>SoulSpot.m_soulSpots</c> list.</summary>
        public static void PruneDead()
        {
            List<SoulSpot> spots = SoulSpot.m_soulSpots;
            if (spots == null) return;
            // Unity's null equality matches the destroyed spots.
            int pruned = spots.RemoveAll(s => s == null);
            if (pruned > 0)
                CompanionRuntime.Log.LogMessage($"[SOUL-FIX] pruned {pruned} dead soul spot(s) from SoulSpot.m_soulSpots ({spots.Count} live remain).");
        }
    }
}
