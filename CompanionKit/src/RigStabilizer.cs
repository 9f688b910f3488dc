using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// Keeps a puppet's skinned model on its body: the skeleton's root bones are pinned back to their rest
    /// spot after each animated pose, so a root-motion bone cannot carry the mesh away from the body.
    /// </summary>
    public class RigStabilizer : MonoBehaviour
    {
        private readonly List<(Transform Bone, Vector3 Home)> _pins = new List<(Transform, Vector3)>();

        void Awake()
        {
            // The body's own transform is never pinned: the body moves by it.
            foreach (var bone in GetComponentsInChildren<SkinnedMeshRenderer>(true)
                         .Select(r => r.rootBone).Where(b => b != null && b != transform).Distinct())
                _pins.Add((bone, bone.localPosition));
        }

        /// <summary>
        /// Called by the body in LateUpdate. Only the horizontal offset is pinned, so the animation's
        /// vertical bob and crouch stay.
        /// </summary>
        public void PinTick()
        {
            foreach (var (bone, home) in _pins)
            {
                if (bone == null) continue;
                var p = bone.localPosition;
                bone.localPosition = new Vector3(home.x, p.y, home.z);
            }
        }
    }
}
