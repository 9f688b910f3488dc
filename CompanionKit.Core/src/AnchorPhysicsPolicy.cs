/*
 * Maps the collision mode to one physics action, using whether we stamped collision-ignoring
 * before and whether it is active now. Nothing happens until the colliders are ready.
 */
namespace CompanionKit.Core
{
    public static class AnchorPhysicsPolicy
    {
        public static AnchorPhysAction Decide(AnchorCollisionMode mode, bool weStampedBefore,
                                              bool ignoredNow, bool collidersReady)
        {
            if (!collidersReady) return AnchorPhysAction.None;

            switch (mode)
            {
                case AnchorCollisionMode.Off:
                    return weStampedBefore && ignoredNow ? AnchorPhysAction.Unstamp : AnchorPhysAction.None;
                case AnchorCollisionMode.Phantom:
                    return AnchorPhysAction.None;
                // Any mode other than Off and Phantom wants collisions ignored; whether it stamps
                // or restamps depends only on whether we stamped before.
                default:
                    if (ignoredNow) return AnchorPhysAction.None;
                    return weStampedBefore ? AnchorPhysAction.Restamp : AnchorPhysAction.Stamp;
            }
        }
    }
}
