namespace CompanionKit.Core
{
    public static class WorldPosition
    {
        /// <summary>The height at and below which a position reads as void or staging.</summary>
        public const float VoidFloorY = -3000f;

        /// <summary>
        /// A position is sane when every coordinate is finite and it lies above the void floor.
        /// </summary>
        public static bool IsSane(float x, float y, float z)
        {
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)) return false;
            if (float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return false;
            // Exactly on the floor already counts as void.
            return y > VoidFloorY;
        }
    }
}
