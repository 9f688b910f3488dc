using System;

namespace CompanionKit.Core
{
    /// <summary>
    /// A spot near a resting owner where the body lingers instead of crowding it. Once the owner
    /// has stayed within the repick distance of one place for SettleSeconds, a spot is picked
    /// behind it to one side, between the minimum and maximum distance; it holds until the owner
    /// moves off that place, and a rejected spot is replaced by one on the other side.
    /// </summary>
    public sealed class LoafTracker
    {
        public const float SettleSeconds = 1f;
        public const float SideAngleDeg = 45f;

        public struct Point
        {
            public bool Active;
            public float X;
            public float Z;
        }

        private bool _hasOrigin;
        private float _originX, _originZ;
        private float _still;
        private bool _hasPoint;
        private float _x, _z;
        private int _picks;

        /// <summary>Forgets the spot and the settle, so a fresh spot is picked later.</summary>
        public void Clear()
        {
            _hasOrigin = false;
            _hasPoint = false;
            _still = 0f;
        }

        /// <summary>Sheds the current spot; the next Resolve picks one on the other side.</summary>
        public void Reject()
        {
            _hasPoint = false;
        }

        public Point Resolve(float ownerX, float ownerZ, float ownerFwdX, float ownerFwdZ, float dt,
                             float distanceMin, float distanceMax, float repickDistance)
        {
            if (distanceMax <= 0f)
            {
                Clear();
                return default(Point);
            }

            float dx = ownerX - _originX, dz = ownerZ - _originZ;
            if (!_hasOrigin || dx * dx + dz * dz > repickDistance * repickDistance)
            {
                _hasOrigin = true;
                _originX = ownerX;
                _originZ = ownerZ;
                _still = 0f;
                _hasPoint = false;
            }
            _still += dt > 0f ? dt : 0f;
            if (_still < SettleSeconds)
                return default(Point);

            if (!_hasPoint)
            {
                double len = Math.Sqrt((double)ownerFwdX * ownerFwdX + (double)ownerFwdZ * ownerFwdZ);
                // Behind the owner; with no facing, toward -Z.
                double bx = len > 1e-6 ? -ownerFwdX / len : 0.0;
                double bz = len > 1e-6 ? -ownerFwdZ / len : -1.0;
                double a = (_picks % 2 == 0 ? SideAngleDeg : -SideAngleDeg) * Math.PI / 180.0;
                double rx = bx * Math.Cos(a) - bz * Math.Sin(a);
                double rz = bx * Math.Sin(a) + bz * Math.Cos(a);
                float dist = (distanceMin + Math.Max(distanceMin, distanceMax)) * 0.5f;
                _x = ownerX + (float)(rx * dist);
                _z = ownerZ + (float)(rz * dist);
                _hasPoint = true;
                _picks++;
            }
            return new Point { Active = true, X = _x, Z = _z };
        }
    }
}
