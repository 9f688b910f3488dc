// Stand-in for the engine's physics: Physics (an ignore-collision pair table; no geometry, so rays miss), layer
// names, and colliders, CharacterController, Rigidbody and CharacterJoint as plain data.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Physics queries; the stand-in keeps the ignored collider pairs and has no geometry.</summary>
    public static class Physics
    {
        static readonly HashSet<long> s_ignored = new HashSet<long>();

        static long Key(Collider a, Collider b)
        {
            int x = Mathf.Min(a.GetInstanceID(), b.GetInstanceID());
            int y = Mathf.Max(a.GetInstanceID(), b.GetInstanceID());
            return ((long)x << 32) | (uint)y;
        }

        /// <summary>Records (or clears) that the two colliders do not collide.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                Debug.LogError("IgnoreCollision: a collider is null");
            }
            else if (ignore)
            {
                s_ignored.Add(Key(collider1, collider2));
            }
            else
            {
                s_ignored.Remove(Key(collider1, collider2));
            }
        }

        /// <summary>True while IgnoreCollision(a, b, true) is in force for the pair.</summary>
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return collider1 != null && collider2 != null && s_ignored.Contains(Key(collider1, collider2));
        }

        /// <summary>No geometry here: every ray misses.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }

        internal static void Reset() => s_ignored.Clear();
    }

    /// <summary>A ray hit.</summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
    }

    /// <summary>The layer name table.</summary>
    public struct LayerMask
    {
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>The layer's name, "" when unnamed.</summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
    }

    /// <summary>Base of colliders (plain data).</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>A box collider (plain data).</summary>
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    /// <summary>A capsule mover (plain data).</summary>
    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool detectCollisions { get; set; } = true;
    }

    /// <summary>A physics body (plain data; nothing is simulated).</summary>
    public class Rigidbody : Component
    {
    }

    /// <summary>A ragdoll joint (plain data).</summary>
    public class CharacterJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
    }

    /// <summary>A joint limit.</summary>
    public struct SoftJointLimit
    {
    }
}
