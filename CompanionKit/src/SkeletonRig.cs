using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// The skinned-renderer rig of a captured clone: a bone or root bone that lies outside the clone's
    /// own hierarchy (still the donor's, or gone with the donor scene) makes every puppet from it mis-render.
    /// </summary>
    public static class SkeletonRig
    {
        /// <summary>One renderer's bone slot pointing outside the clone (<see cref="Slot"/> -1 = the root bone).</summary>
        public struct ExternalRef
        {
            public SkinnedMeshRenderer Renderer;
            public int Slot;
            public Transform Bone;
        }

        public sealed class AuditResult
        {
            public int Renderers;
            public int Bones;
            public int Missing;
            public List<ExternalRef> External = new List<ExternalRef>();
            public bool Healthy => Missing == 0 && External.Count == 0;
            public string Summary => Healthy
                ? $"healthy ({Renderers} skinned renderer(s), {Bones} bone(s))"
                : $"UNHEALTHY ({Renderers} skinned renderer(s), {Bones} bone(s), {External.Count} external reference(s), {Missing} missing bone(s))";
        }

        /// <summary>Repair is on unless [Rig] RepairSkinnedBones says false (on when unbound).</summary>
        public static bool RepairEnabled =>
            CkConfig.Rig.RepairSkinnedBones == null || CkConfig.Rig.RepairSkinnedBones.Value;

        /// <summary>
        /// Counts the clone's skinned renderers and bones, and every bone slot that is null or lies outside the
        /// clone. <paramref name="donor"/> is not needed for the audit itself.
        /// </summary>
        public static AuditResult Audit(GameObject donor, GameObject clone, Action<string> say)
        {
            var result = new AuditResult();
            foreach (var smr in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                result.Renderers++;
                var bones = smr.bones;
                for (int i = 0; i < bones.Length; i++)
                {
                    result.Bones++;
                    if (bones[i] == null) result.Missing++;
                    else if (!IsUnder(bones[i], clone.transform)) result.External.Add(new ExternalRef { Renderer = smr, Slot = i, Bone = bones[i] });
                }
                if (smr.rootBone != null && !IsUnder(smr.rootBone, clone.transform))
                    result.External.Add(new ExternalRef { Renderer = smr, Slot = -1, Bone = smr.rootBone });
            }
            if (result.Missing > 0) say($"{result.Missing} bone slot(s) are null/destroyed.");
            return result;
        }

        /// <summary>Says where each external reference points: its path, and whether it is the donor's.</summary>
        public static void LogForensics(AuditResult audit, GameObject donor, Action<string> say)
        {
            foreach (var e in audit.External)
            {
                bool donors = donor != null && IsUnder(e.Bone, donor.transform);
                say($"renderer '{e.Renderer.name}' {(e.Slot < 0 ? "rootBone" : "bone[" + e.Slot + "]")} → '{PathOf(e.Bone, null)}' " +
                    $"({(donors ? "inside the donor" : "outside the donor")}, scene '{e.Bone.gameObject.scene.name}').");
            }
        }

        /// <summary>
        /// Points each external reference at the clone's transform with the same path under the clone as the
        /// bone has under the donor, else at the clone's first transform of the same name. Returns how it went.
        /// </summary>
        public static string Repair(GameObject donor, GameObject clone, AuditResult audit, Action<string> say)
        {
            int byPath = 0, byName = 0, unresolved = 0;
            var all = clone.GetComponentsInChildren<Transform>(true);
            foreach (var group in audit.External.GroupBy(e => e.Renderer))
            {
                var smr = group.Key;
                var bones = smr.bones;
                foreach (var e in group)
                {
                    Transform match = donor != null && IsUnder(e.Bone, donor.transform)
                        ? (e.Bone == donor.transform ? clone.transform : clone.transform.Find(PathOf(e.Bone, donor.transform)))
                        : null;
                    if (match != null) byPath++;
                    else
                    {
                        match = all.FirstOrDefault(t => t.name == e.Bone.name);
                        if (match != null) byName++;
                        else { unresolved++; say($"no clone transform for '{e.Bone.name}' — left external."); continue; }
                    }
                    if (e.Slot < 0) smr.rootBone = match;
                    else bones[e.Slot] = match;
                }
                smr.bones = bones;
            }
            return $"{byPath} remapped by path, {byName} by name, {unresolved} unresolved of {audit.External.Count} external reference(s)";
        }

        private static bool IsUnder(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
                if (t == root) return true;
            return false;
        }

        /// <summary>The '/'-joined names from below <paramref name="root"/> (or from the scene root) down to <paramref name="t"/>.</summary>
        private static string PathOf(Transform t, Transform root)
        {
            var names = new List<string>();
            for (; t != null && t != root; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }
    }
}
