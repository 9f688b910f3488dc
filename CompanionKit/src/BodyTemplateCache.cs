using System;
using System.Collections.Generic;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// Resident-body cache: ONE dormant donor clone per creature key captures a stranger's body, and every
    /// ally puppet then clones from it — no scene load after the first meeting. The dormant clones live inside an
    /// inactive CK_ container that survives scene loads, with their PhotonView unregistered and any dangling squad
    /// membership cleared.
    /// </summary>
    public static class BodyTemplateCache
    {
        /// <summary>Warn when the cache holds this many templates. Each one is another captured mesh/material set
        /// the engine keeps resident — the trade for never stalling a barrage, but not a trade to make blind.</summary>
        const int CacheWarnThreshold = 24;

        /// <summary>Parent for the dormant clones — inactive, survives scene loads.</summary>
        static GameObject _holder;

        /// <summary>
        /// Created lazily on first use. Inactive, so clones parented under it never run their
        /// behaviours or render, and DontDestroyOnLoad keeps it across scene loads. If Unity
        /// destroys it anyway, the null check rebuilds it on the next call.
        /// </summary>
        static GameObject Holder()
        {
            if (_holder == null)
            {
                _holder = new GameObject("CK_BodyTemplateHolder");
                // Deactivate before any child is added, so a clone never gets a frame in which it
                // runs Awake or Update as a live creature.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            return _holder;
        }

        /// <summary>Number of live cached templates (dead clones are pruned first).</summary>
        public static int Count
        {
            get
            {
                // Prune first so the count leaves out entries whose clone Unity has already
                // destroyed.
                Prune();
                return _cache.Count;
            }
        }

        /// <summary>key -> template, case-insensitive.</summary>
        static readonly Dictionary<string, BodyTemplate> _cache =
            new Dictionary<string, BodyTemplate>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolve a template for <paramref name="speciesId"/> through the species resolver. A template whose
        /// captured species differs from the asked-for one is still returned, but the substitution is warned
        /// about once.
        /// </summary>
        public static bool TryResolve(string speciesId, out BodyTemplate template)
        {
            Prune();
            template = null;
            if (string.IsNullOrEmpty(speciesId))
            {
                return false;
            }
            string resolvedKey;
            // Resolution may land on a different key than the one asked for. The out template can
            // come back null even when the resolver reports success, so both conditions are
            // checked.
            if (!CompanionKit.Core.SpeciesTable.TryResolveKey(_cache, speciesId, out resolvedKey, out template) || template == null)
            {
                return false;
            }
            // A substitute is still returned here. Only the warning marks it; callers that must
            // refuse one use TryResolveExact.
            if (!Core.StatAdoption.IsSameSpecies(speciesId, template.SpeciesId))
            {
                WarnSubstitutionOnce(speciesId, template.SpeciesId);
            }
            return true;
        }

        /// <summary>
        /// The EXACT-key doorway, for callers that refuse a substitute outright (a SPAWN): returns
        /// a template only when it is cached under exactly this key and is not a <see cref="BodyTemplate.Substituted"/>
        /// entry. A refused entry stays in the cache (<see cref="TryResolve"/> may still hand it out).
        /// </summary>
        public static bool TryResolveExact(string speciesId, out BodyTemplate template)
        {
            Prune();
            template = null;
            if (string.IsNullOrEmpty(speciesId))
            {
                return false;
            }
            // Only a trim is applied. Case is already ignored by the dictionary's
            // OrdinalIgnoreCase comparer; no other resolution happens.
            if (!_cache.TryGetValue(speciesId.Trim(), out template) || template == null)
            {
                return false;
            }
            if (template.Substituted)
            {
                WarnSubstitutionOnce(speciesId, template.SpeciesId);
                // Null the out value as well as returning false, so a caller that ignores the
                // result cannot use the refused template.
                template = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Holds "asked→got" pairs, compared case-insensitively. An entry is removed only by
        /// ClearAllAndForgetMisses.
        /// </summary>
        static readonly HashSet<string> _warnedSubs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Once per pairing: 'spawn X' handing back Y must never pass without a trace.
        /// </summary>
        static void WarnSubstitutionOnce(string asked, string got)
        {
            // HashSet.Add returns false for a pair already seen, so each pairing logs once until a
            // full reset.
            if (!_warnedSubs.Add(asked + "→" + got))
            {
                return;
            }
            CompanionRuntime.Log.LogWarning("[TEMPLATE] SUBSTITUTION: asked for '" + asked + "', but the cached "
                + "body is a '" + got + "' — NOT the same creature (different stats, possibly a different model; "
                + "e.g. Elite Gargoyle Mage 1700hp vs Gargoyle 750hp). A PET may still wear it as a fallback body, "
                + "but it will never be recorded as its identity (Bug 31). A SPAWN refuses it outright. If '" + asked
                + "' matters, it needs its own donor row + a capture; see Bug 28.");
        }

        /// <summary>
        /// Capture a dormant template for <paramref name="key"/> — caller guarantees a quiet main-thread moment
        /// (no spawn mid-flight: the clone must not share components with a body that is also being built on it).
        /// Returns null on failure; the feature then degrades to the per-request path rather than breaking spawns.
        /// </summary>
        public static BodyTemplate Capture(Character src, string key)
        {
            if (src == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            GameObject clone = null;
            try
            {
                // Parenting under the inactive holder makes the clone inactive from birth. The
                // donor's components are never shared, only copied.
                clone = UnityEngine.Object.Instantiate(src.gameObject, Holder().transform);
                clone.name = "CK_BodyTemplate_" + key;
                clone.transform.localPosition = Vector3.zero;

                // The template must bind to nothing. A cloned PhotonView registering under the donor's ViewID would
                // make this clone the owner of an enemy id. viewID 0 = unregistered; a puppet CLONES this clone, so
                // the value is propagated verbatim.
                PhotonView view = clone.GetComponent<PhotonView>();
                if (view != null)
                {
                    // Set before anything else can read the view. Every puppet is cloned from this
                    // object and copies the 0.
                    view.viewID = 0;
                }

                // A donor that joined the world mid-spawn may carry a squad reference the clone must not keep:
                // a template instantiated with a dangling squad hands the behaviour tree a squad that is not there.
                // Clear it so a template's puppets mirror a squad-less donor.
                foreach (AISquadMember squadMember in clone.GetComponentsInChildren<AISquadMember>(true))
                {
                    // The include-inactive flag matters: the clone sits under an inactive parent,
                    // so a plain lookup would find no children.
                    if (squadMember != null && squadMember.AISquad != null)
                    { squadMember.AISquad = null; }
                }

                // Copy the ragdoll joints onto the clone, then check the rig — either outcome is logged.
                string jointSummary = RagdollRig.RestoreJoints(src.gameObject, clone,
                    (string w) => CompanionRuntime.Log.LogWarning("[TEMPLATE] ragdoll ('" + key + "'): " + w));
                if (jointSummary != null)
                {
                    CompanionRuntime.Log.LogMessage("[TEMPLATE] ragdoll ('" + key + "'): " + jointSummary + ".");
                }
                // The rig check runs after the joints are restored, so it audits the final clone.
                RigCheck(src.gameObject, clone, key);

                // Identity is what the game CALLS the donor, never the ASKED-FOR key.
                string species = DonorHarvest.IdentityFor(key, src);
                var captured = new BodyTemplate
                {
                    Dormant = clone,
                    Key = key,
                    SpeciesId = species,
                    Captured = AttributeCapture.From(src),
                    Substituted = !Core.StatAdoption.IsSameSpecies(key, species),
                };

                // When a key is recaptured, the old clone is destroyed before its slot is
                // overwritten. Otherwise it would linger under the holder with no entry pointing
                // at it. The identity check avoids destroying the new clone.
                if (_cache.TryGetValue(key, out BodyTemplate old))
                {
                    if (old?.Dormant != null && old.Dormant != clone)
                    {
                        UnityEngine.Object.Destroy(old.Dormant);
                    }
                }
                _cache[key] = captured;
                CompanionRuntime.Log.LogMessage("[TEMPLATE] cached body template '" + key + "' (species '" + captured.SpeciesId + "'"
                    + (captured.Substituted ? " — SUBSTITUTE: this is NOT a '" + key + "'" : "") + ", stats "
                    + (captured.Captured != null ? "captured" : "UNREADABLE — config fallback at build") + ").");
                if (captured.Substituted)
                {
                    CompanionRuntime.Log.LogWarning("[TEMPLATE] '" + key + "' was captured from a '" + species
                        + "' donor — the two are different creatures. A spawn of this key will now REFUSE the cache "
                        + "and harvest honestly; a pet may still wear it as a fallback body but will never "
                        + "record it as its identity (Bug 31). Fix: give '" + key + "' its own donor row, or pin it (Bug 28).");
                }

                // Warns each time the count reaches a multiple of the threshold: 24, 48, 72 and so
                // on. It stays silent in between.
                if (_cache.Count > 0 && _cache.Count % CacheWarnThreshold == 0)
                {
                    CompanionRuntime.Log.LogWarning(string.Format("[TEMPLATE] cache now holds {0} resident body "
                        + "template(s) — ", _cache.Count)
                        + "each pins its mesh/texture assets in memory. 'templateclear' frees them (safe when no re-form is mid-build).");
                }
                return captured;
            }
            catch (Exception e)
            {
                // Never leave a half-prepared clone behind that could still be instantiated.
                CompanionRuntime.Log.LogError("[TEMPLATE] capture of '" + key + "' threw — destroying the orphan clone: " + e.Message);
                // Destroys the clone only if Instantiate got far enough to return one. The cache
                // is untouched when the failure comes before its assignment.
                if (clone != null)
                {
                    UnityEngine.Object.Destroy(clone);
                }
                return null;
            }
        }

        /// <summary>
        /// Audit, then repair, then audit again. The second audit passes null for the donor because
        /// it checks the clone alone.
        /// </summary>
        static void RigCheck(GameObject donor, GameObject clone, string key)
        {
            // Audit the clone's renderer rig after every capture; when unhealthy, log forensics and,
            // if [Rig] repair is enabled, repair it and audit again.
            System.Action<string> say = (string w) =>
                CompanionRuntime.Log.LogWarning("[RIG] ('" + key + "') " + w);
            var audit = SkeletonRig.Audit(donor, clone, say);
            CompanionRuntime.Log.LogMessage("[TEMPLATE] rig ('" + key + "'): " + audit.Summary + ".");
            if (audit.Healthy)
            {
                return;
            }
            SkeletonRig.LogForensics(audit, donor, say);
            if (!SkeletonRig.RepairEnabled)
            {
                CompanionRuntime.Log.LogWarning("[TEMPLATE] rig ('" + key + "'): external references present and "
                    + "[Rig] RepairSkinnedBones=false (log-only) — puppets from this template will mis-render.");
                return;
            }
            string how = SkeletonRig.Repair(donor, clone, audit, say);
            var after = SkeletonRig.Audit(null, clone, say);
            CompanionRuntime.Log.LogMessage("[TEMPLATE] rig repair ('" + key + "'): " + how + " — post: " + after.Summary + ".");
            // An unhealthy template is still kept and used; the warning is the only consequence.
            if (!after.Healthy)
            {
                CompanionRuntime.Log.LogWarning("[TEMPLATE] rig ('" + key + "'): still unhealthy after the repair "
                    + "pass — keeping the template anyway (no chain to advance here; a mis-skinned body beats none).");
            }
        }

        /// <summary>
        /// Instantiate a puppet from a resident template: <see cref="BodyFactory.BuildPuppet"/> clones the dormant
        /// donor (a local Instantiate of an already-loaded asset — no scene load) and hands it the template's
        /// captured attributes. Null on any failure (caller degrades to its other paths).
        /// </summary>
        public static CompanionBody PuppetFrom(BodyTemplate template, Character player, string rangedProjectileFilter = null, int rangedSkillPrefabId = 0)
        {
            if (template?.Dormant == null || player == null)
            {
                return null;
            }
            try
            {
                // A clone that lost its Character cannot be recovered. It is dropped so the next
                // request will recapture it.
                Character body = template.Dormant.GetComponent<Character>();
                if (body == null)
                {
                    CompanionRuntime.Log.LogWarning("[TEMPLATE] '" + template.Key + "' has no Character component — dropping it.");
                    // Drop only removes the entry. The dormant clone stays under the holder until
                    // Clear destroys it.
                    Drop(template.Key);
                    return null;
                }
                // A SPAWN hands BuildPuppet the template's attribute capture; ranged settings pass through.
                var puppet = BodyFactory.BuildPuppet(body, player, consume: false,
                    rangedProjectileFilter: rangedProjectileFilter, rangedSkillPrefabId: rangedSkillPrefabId,
                    precaptured: template.Captured);
                if (puppet != null)
                {
                    // The puppet's identity is the template's captured species.
                    if (!string.IsNullOrEmpty(template.SpeciesId))
                    {
                        // The template's species overrides whatever BuildPuppet set. When the
                        // template has no species, the puppet keeps its own value.
                        puppet.SpeciesId = template.SpeciesId;
                    }
                    // Falls back to the template's capture only if BuildPuppet left CapturedStats
                    // null.
                    if (puppet.CapturedStats == null)
                    {
                        puppet.CapturedStats = template.Captured;
                    }
                    CompanionRuntime.Log.LogMessage("[TEMPLATE] built puppet from cached '" + template.Key + "' — no scene load needed.");
                }
                return puppet;
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning("[TEMPLATE] puppet build from '" + template.Key + "' failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Full reset: <see cref="Clear"/> the cache, forget the remembered harvest misses, and re-arm the
        /// substitution warnings. Returns how many clones were destroyed.
        /// </summary>
        public static int ClearAllAndForgetMisses()
        {
            int cleared = Clear();
            ExpeditionOrchestrator.ForgetMisses();
            _warnedSubs.Clear(); // a full reset earns its one warning again on the next pairing
            return cleared;
        }

        public static int Clear()
        {
            // Entries are removed first, then the clones. Destroy is deferred to the end of the
            // frame, so Prune would have dropped these entries anyway.
            _cache.Clear();
            if (_holder == null)
            {
                return 0;
            }
            // Children are copied to a list before destroying, so the holder's transform is not
            // iterated while it changes.
            var doomed = new List<GameObject>();
            foreach (Transform child in _holder.transform)
            {
                doomed.Add(child.gameObject);
            }
            foreach (var go in doomed)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            // The count is every child of the holder, including clones no longer in the cache.
            return doomed.Count;
        }

        public static string Dump()
        {
            Prune(); // the count must match what the listing shows
            if (_cache.Count == 0)
            {
                return "[TEMPLATE] body-template cache empty.";
            }
            var sb = new System.Text.StringBuilder(string.Format("[TEMPLATE] {0} cached body template(s):", _cache.Count));
            foreach (var kv in _cache)
            {
                sb.Append("\n  '" + kv.Key + "' -> species '" + kv.Value.SpeciesId + "' stats=" + (kv.Value.Captured != null ? "captured" : "none")
                    + (kv.Value.Substituted ? "  *** SUBSTITUTE — NOT a '" + kv.Key + "' (spawns refuse it; Bug 31) ***" : ""));
            }
            return sb.ToString();
        }

        /// <summary>Non-destructive mesh probe: for each cached template, the skinned mesh's name and whether it
        /// is readable.</summary>
        public static string Probe()
        {
            Prune();
            if (_cache.Count == 0)
            {
                return "[TEMPLATE] body-template cache empty — nothing to probe.";
            }
            var sb = new System.Text.StringBuilder(string.Format(
                "[TEMPLATE] mesh probe over {0} cached template(s):", _cache.Count));
            foreach (var kv in _cache)
            {
                string mesh;
                try
                {
                    // The include-inactive flag is needed because the dormant clone is inactive
                    // under the holder.
                    var smr = kv.Value.Dormant != null ? kv.Value.Dormant.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
                    mesh = smr == null ? "no SkinnedMeshRenderer" : smr.sharedMesh == null ? "SkinnedMeshRenderer with no sharedMesh" : string.Format("mesh '{0}' isReadable={1}", smr.sharedMesh.name, smr.sharedMesh.isReadable);
                }
                catch (Exception e)
                {
                    mesh = "probe threw: " + e.GetType().Name + ": " + e.Message;
                }
                sb.Append("\n  '" + kv.Key + "' (species '" + kv.Value.SpeciesId + "') -> " + mesh);
            }
            return sb.ToString();
        }

        static void Drop(string key)
        {
            _cache.Remove(key);
        }

        /// <summary>
        /// Forget any template whose dormant clone has been destroyed (a scene change or <see cref="Clear"/>).
        /// Lazy — runs before every read — so the cache never hands out a dead body.
        /// </summary>
        static void Prune()
        {
            // Capture only overwrites a slot after destroying its old clone, so a dead entry never owes a destroy.
            List<string> dead = null;
            foreach (var kv in _cache)
            {
                // A destroyed Unity object compares equal to null, so this also catches clones
                // removed by a scene change.
                if (kv.Value?.Dormant == null)
                {
                    (dead ?? (dead = new List<string>())).Add(kv.Key);
                }
            }
            if (dead != null)
            {
                foreach (var key in dead)
                {
                    // Removed after the scan, because removing from a Dictionary during
                    // enumeration throws.
                    _cache.Remove(key);
                    CompanionRuntime.Log.LogWarning("[TEMPLATE] cached body template '" + key + "' was destroyed — dropped from the cache.");
                }
            }
        }
    }
}
