using System;

namespace CompanionKit.Core
{
    /// <summary>
    /// Idle re-aim of a resting body toward its owner, with hysteresis: a re-aim starts once the
    /// facing is off by more than the start angle and runs until it is within the stop angle.
    /// </summary>
    public sealed class IdleFacingPolicy
    {
        public struct Decision
        {
            public bool ReAim;
            /// <summary>Unit direction to turn toward, on the ground plane.</summary>
            public float DirX;
            public float DirZ;
            public float TurnRateDegPerSec;
        }

        private bool _reAiming;

        /// <summary>Drops a running re-aim, so the next one needs the start angle again.</summary>
        public void Reset()
        {
            _reAiming = false;
        }

        public Decision Decide(float faceX, float faceZ, float toOwnerX, float toOwnerZ,
                               float startAngleDeg, float stopAngleDeg,
                               float minOwnerDistance, float turnRateDegPerSec)
        {
            double ownerLen = Math.Sqrt((double)toOwnerX * toOwnerX + (double)toOwnerZ * toOwnerZ);
            // An owner this close gives no steady direction, so nothing is re-aimed.
            if (ownerLen < minOwnerDistance || ownerLen < 1e-6)
            {
                _reAiming = false;
                return default(Decision);
            }
            float dirX = (float)(toOwnerX / ownerLen);
            float dirZ = (float)(toOwnerZ / ownerLen);

            double faceLen = Math.Sqrt((double)faceX * faceX + (double)faceZ * faceZ);
            // A zero facing has no angle; it counts as off by more than any start angle.
            double angle = 180.0;
            if (faceLen > 1e-3)
            {
                double cos = (faceX * dirX + faceZ * dirZ) / faceLen;
                angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * 180.0 / Math.PI;
            }

            if (!_reAiming && angle > startAngleDeg) _reAiming = true;
            else if (_reAiming && angle <= stopAngleDeg) _reAiming = false;

            return new Decision
            {
                ReAim = _reAiming,
                DirX = dirX,
                DirZ = dirZ,
                TurnRateDegPerSec = turnRateDegPerSec,
            };
        }
    }
}
