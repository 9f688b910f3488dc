/*
 * Decides whether and how a body is held to its anchor, computes the welded position behind a
 * puppet, and gates re-asserting a target lock. Decide calls Engaged first, so the glue mode and
 * the body check run before any other condition. WeldPosition and ShouldAssertLock stand alone,
 * and nothing here keeps state between calls.
 */
using System;

namespace CompanionKit.Core
{
    public static class AnchorGlue
    {
        public const float SafeTeleportGap = 2.0f;

        /// <summary>
        /// Without a body nothing is engaged under any mode, and modes other than Combat and Always
        /// count as disengaged.
        /// </summary>
        public static bool Engaged(AnchorGlueMode mode, bool hasBody, bool inCombat)
        {
            if (!hasBody) return false;
            switch (mode)
            {
                case AnchorGlueMode.Combat: return inCombat;
                case AnchorGlueMode.Always: return true;
                default: return false;
            }
        }

        public static AnchorGlueAction Decide(AnchorGlueMode mode, bool hasBody, bool inCombat,
                                              bool anchorAlive, bool isMasterClient, bool positionsSane,
                                              bool agentDrivesTransform, float separation)
        {
            if (!Engaged(mode, hasBody, inCombat)) return AnchorGlueAction.None;
            if (!anchorAlive || !isMasterClient || !positionsSane) return AnchorGlueAction.None;
            if (agentDrivesTransform) return AnchorGlueAction.AgentWarp;
            // The negated comparison sends a NaN separation to Write. A gap of exactly 2.0 also
            // writes directly, while 2.5 returns SafeTeleport.
            if (!(separation > SafeTeleportGap)) return AnchorGlueAction.Write;
            return AnchorGlueAction.SafeTeleport;
        }

        public static void WeldPosition(float puppetX, float puppetY, float puppetZ,
                                        float facingX, float facingZ, float offsetBehind,
                                        out float x, out float y, out float z)
        {
            y = puppetY;
            // Steps offsetBehind units against the unit horizontal facing: puppet X 10, Z 5,
            // facing (3, 4), offset 2 gives x 8.8, z 3.4. A negative offset lands ahead, and a
            // near-zero facing keeps the puppet's X and Z.
            double len = Math.Sqrt((double)facingX * facingX + (double)facingZ * facingZ);
            if (len < 1e-6 || offsetBehind == 0f)
            {
                x = puppetX;
                z = puppetZ;
                return;
            }
            x = puppetX - (float)((facingX / len) * offsetBehind);
            z = puppetZ - (float)((facingZ / len) * offsetBehind);
        }

        public static bool ShouldAssertLock(bool unifyEnabled, bool petHasTarget, bool anchorAlive,
                                            bool anchorLockIsSameTarget)
        {
            return unifyEnabled && petHasTarget && anchorAlive && !anchorLockIsSameTarget;
        }
    }
}
