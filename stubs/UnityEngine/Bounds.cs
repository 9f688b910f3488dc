// Stand-in for the engine's UnityEngine.Bounds: an axis-aligned box.
using System;

namespace UnityEngine
{
    /// <summary>An axis-aligned bounding box.</summary>
    [Serializable]
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            extents = size * 0.5f;
        }

        public Vector3 extents { get; set; }

        public Vector3 size
        {
            get => extents * 2f;
            set => extents = value * 0.5f;
        }
    }
}
