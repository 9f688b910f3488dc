using System;
using System.Collections.Generic;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// Ragdoll-joint restoration for cloned bodies: rebuilds CharacterJoints on a clone
    /// from the donor's per-bone CharacterJointManager caches.
    ///
    /// Mapping is by sibling-index path from the donor root. A connectedBody missing in
    /// the clone skips that joint.
    /// </summary>
    public static class RagdollRig
    {
        /// <summary>
        /// Rebuild the ragdoll joints on a CLONED body graph from the donor's per-bone
        /// CharacterJointManager caches, then strip the clone's managers. If the clone
        /// already carries joints it is left untouched. Returns a one-line summary for
        /// the warm log; never throws.
        /// </summary>
        public static string RestoreJoints(GameObject donorRoot, GameObject cloneRoot, Action<string> warn)
        {
            if (donorRoot == null || cloneRoot == null) return null;
            try
            {
                var cloneJoints = cloneRoot.GetComponentsInChildren<CharacterJoint>(true);
                // A clone that already has any joint is left as it is, so running this twice never
                // adds duplicate joints.
                if (cloneJoints.Length > 0)
                    return $"authored joints intact ({cloneJoints.Length})";

                var donorManagers = donorRoot.GetComponentsInChildren<CharacterJointManager>(true);
                if (donorManagers.Length == 0) return null; // nothing to restore, plain rig
                var cached = new List<CharacterJointManager>();
                foreach (var m in donorManagers)
                    if (m != null && m.m_hasJoint) cached.Add(m);
                if (cached.Count == 0)
                {
                    // Donor's caches are empty — nothing to rebuild from.
                    if (warn != null) warn($"donor has {donorManagers.Length} CharacterJointManager(s) " +
                        "but NO joint caches — the donor is itself a broken clone; " +
                        "spawns of this template will still gumby on death.");
                    return "donor caches empty — NOT restored";
                }

                int restored = 0, unmapped = 0;
                // One path list is shared by every Map call, and Map clears it each time.
                var pathScratch = new List<int>();
                foreach (var cm in cached)
                {
                    var cloneBone = Map(donorRoot.transform, cloneRoot.transform,
                        cm.transform, pathScratch);
                    // The name check catches a path that lands on a different bone because the
                    // clone's child order differs.
                    if (cloneBone == null || cloneBone.name != cm.transform.name)
                    {
                        unmapped++; continue;
                    }

                    Rigidbody connected = null;
                    if (cm.m_connectedBody != null)
                    {
                        var cloneConnected = Map(donorRoot.transform, cloneRoot.transform,
                            cm.m_connectedBody.transform, pathScratch);
                        // A connected body that cannot be mapped, or has no Rigidbody in the
                        // clone, skips the joint instead of joining it to the world.
                        if (cloneConnected != null)
                            connected = cloneConnected.GetComponent<Rigidbody>();
                        if (connected == null) { unmapped++; continue; }
                    }

                    // Restore the bone's initial pose, then add a joint from the cached values.
                    cloneBone.localPosition = cm.m_initPos;
                    cloneBone.localRotation = cm.m_initRot;
                    CharacterJoint joint = cloneBone.gameObject.AddComponent<CharacterJoint>();
                    joint.connectedBody        = connected;
                    joint.anchor               = cm.m_anchor;
                    joint.axis                 = cm.m_axis;
                    joint.swingAxis            = cm.m_swingAxis;
                    joint.lowTwistLimit        = cm.m_lowTwistLimit;
                    joint.highTwistLimit       = cm.m_highTwistLimit;
                    joint.swing1Limit          = cm.m_swing1Limit;
                    joint.swing2Limit          = cm.m_swing2Limit;
                    restored++;
                }

                // Strip every stale manager on the clone.
                int stripped = 0;
                // The clone's managers are removed only after the loop, since the loop reads the
                // donor's managers and never the clone's.
                foreach (var cm in cloneRoot.GetComponentsInChildren<CharacterJointManager>(true))
                {
                    if (cm == null) continue;
                    UnityEngine.Object.DestroyImmediate(cm);
                    stripped++;
                }

                if (unmapped > 0 && warn != null)
                    warn($"{unmapped} ragdoll bone(s) could not be mapped donor->clone " +
                        $"(hierarchy drift?) — restored the other {restored}.");
                return $"restored {restored} joint(s), stripped {stripped} stale manager(s)";
            }
            catch (Exception e)
            {
                if (warn != null) warn($"joint restore threw ({e.GetType().Name}: {e.Message}) " +
                    "— template kept, may gumby on death.");
                return "restore FAILED (see warning)";
            }
        }

        /// <summary>Sibling-index path from donorRoot to donorNode, walked onto the clone.</summary>
        internal static Transform Map(Transform donorRoot, Transform cloneRoot,
            Transform donorNode, List<int> path)
        {
            path.Clear();
            var cursor = donorNode;
            // Indices are collected from the bone upward, so the list is reversed compared with
            // the walk down the clone.
            while (cursor != null && cursor != donorRoot)
            {
                path.Add(cursor.GetSiblingIndex());
                cursor = cursor.parent;
            }
            // A node outside the donor root walks up to null, which differs from donorRoot, so it
            // maps to nothing.
            if (cursor != donorRoot) return null; // node not under the donor root
            var node = cloneRoot;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                // A path that goes past the clone's child count gives null instead of throwing,
                // e.g. index 3 under a node with 2 children.
                if (path[i] < 0 || path[i] >= node.childCount) return null;
                node = node.GetChild(path[i]);
            }
            return node;
        }
    }
}
