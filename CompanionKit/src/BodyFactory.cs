using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CompanionKit.Core;
using ForgeKit;
using UnityEngine;
using UnityEngine.AI;

namespace CompanionKit
{
    /// <summary>
    /// Builds the companion's puppet body. We deep-copy a nearby live native character, strip its AI
    /// machinery and gameplay-agent components, and attach a CompanionBody brain. Whatever visual chain
    /// the source carries comes along attached.
    /// </summary>
    public static class BodyFactory
    {
        /// <summary>
        /// Selects how equipped items are removed from a humanoid clone: Components keeps the item
        /// GameObjects so gear still renders, GameObjects destroys them outright.
        /// </summary>
        public enum EquipmentStripMode
        {
            Components = 0,
            GameObjects = 1,
        }

        /// <summary>Cached 'ghost' template prefab (we search Unity for ANY 'ghost' named Character
        /// prefab, no content knowledge). Null until found; a miss is not cached.</summary>
        private static Character _ghostPrefab;
        /// <summary>
        /// Set only after a successful find, so a miss (for example on the main menu before a save
        /// loads) is searched again on the next call.
        /// </summary>
        private static bool _ghostSearched;

        private static GameObject _holder;

        /// <summary>Find the nearest living, AI-controlled character of the given species within
        /// range of the player (excluding the player). With <paramref name="speciesFilter"/>
        /// null takes the nearest living AI character of any species.</summary>
        public static Character FindNearest(Character player, float range, string speciesFilter)
        {
            // A fresh list each call; the manager fills it by ref with every character in range of
            // the player's position.
            var found = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(player.transform.position, range, ref found);
            Character best = null; float bestDist = float.MaxValue;
            foreach (var c in found)
            {
                // Null entries are skipped, and the player is excluded even when the range covers
                // it.
                if (c == null || c == player) continue;
                if (!c.IsAI || !c.Alive) continue;
                // A null or empty filter accepts any species; otherwise the character's name must
                // match by Species.NameEquals.
                if (!string.IsNullOrEmpty(speciesFilter) && !Species.NameEquals(c.Name, speciesFilter)) continue;
                float dist = Vector3.Distance(player.transform.position, c.transform.position);
                // Strict less-than keeps the first of two equally distant candidates; an empty
                // result returns null.
                if (dist < bestDist) { bestDist = dist; best = c; }
            }
            return best;
        }

        /// <summary>Find the nearest living character (player excluded) within range of the player that
        /// matches <paramref name="accept"/>; a null predicate accepts every living character.</summary>
        public static Character FindNearestCharacter(Character player, float range, Func<Character, bool> accept)
        {
            var found = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(player.transform.position, range, ref found);
            Character best = null; float bestDist = float.MaxValue;
            foreach (var c in found)
            {
                if (c == null || c == player) continue;
                // Unlike FindNearest, AI control is not required, so non-AI living characters can
                // be picked too.
                if (!c.Alive) continue;
                if (accept != null && !accept(c)) continue;
                float dist = Vector3.Distance(player.transform.position, c.transform.position);
                if (dist < bestDist) { bestDist = dist; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Scans every loaded Character, prefabs included, for a name containing "ghost", "spirit"
        /// or "spectral", preferring one in the Ghost faction over the first name match.
        /// </summary>
        public static Character FindGhostPrefab()
        {
            // Once a prefab has been found the scan never runs again, even if that prefab is later
            // unloaded.
            if (_ghostSearched) return _ghostPrefab;

            Character ghostFaction = null;   // ghost-faction candidate
            Character any = null;         // bare last resort
            foreach (var c in Resources.FindObjectsOfTypeAll<Character>())
            {
                if (c == null || c.gameObject == null) continue;
                string gn = c.gameObject.name.ToLowerInvariant();
                if (!(gn.Contains("ghost") || gn.Contains("spirit") || gn.Contains("spectral"))) continue;
                // Prefab assets have no valid scene; this keeps only templates, never characters
                // already spawned in the world.
                if (c.gameObject.scene.IsValid()) continue; // skip live scene instances
                CompanionRuntime.Log.LogMessage($"[GHOST] candidate '{c.gameObject.name}' faction={c.Faction} legacyVisual={c.UseLegacyVisual}");
                if (any == null) any = c;
                if (ghostFaction == null && c.Faction == Character.Factions.Ghost) ghostFaction = c;
            }

            // A Ghost-faction match wins; otherwise the first name match is used.
            _ghostPrefab = ghostFaction != null ? ghostFaction : any;
            if (_ghostPrefab == null)
            {
                CompanionRuntime.Log.LogWarning("[GHOST] no ghost/spirit prefab found in Resources (stand-in unavailable) — will retry.");
                return null; // don't permanently cache the miss (menu→load)
            }
            _ghostSearched = true;
            CompanionRuntime.Log.LogMessage($"[GHOST] using '{_ghostPrefab.gameObject.name}' as the stand-in body.");
            return _ghostPrefab;
        }

        /// <summary>Phase 1: instantiate the ghost prefab ACTIVE (its Awake/Start must run — that's what
        /// builds its visual chain), placed near the player. We deliberately do NOT gut it here: we wait
        /// for it to finish presenting first, then rebuild it into a host-owned body (below).</summary>
        public static Character SpawnGhostActive(Character player)
        {
            var prefab = FindGhostPrefab(); // cached after the first hit
            if (prefab == null) return null;
            // Two metres ahead of the player, moved onto the navmesh when a point lies within 2 m,
            // else onto the navmesh within 1.5 m of the player's feet; with neither, the raw point
            // stands.
            Vector3 pos = player.transform.position + player.transform.forward * 2f;
            if (NavProbe.SampleAtFeet(pos, 2f, out var navSp) || NavProbe.SampleAtFeet(player.transform.position, 1.5f, out navSp))
                pos = navSp;
            // Instantiated active and unparented so Awake/Start run and build the visual chain;
            // the clone lives in the current scene at this stage.
            var go = UnityEngine.Object.Instantiate(prefab.gameObject, pos, player.transform.rotation);
            var ghost = go.GetComponent<Character>();
            CompanionRuntime.Log.LogMessage($"[GHOST] spawned active '{go.name}' (Character={ghost != null}); waiting for visuals.");
            return ghost;
        }

        /// <summary>True when the ghost has presented its default visuals.</summary>
        public static bool GhostVisualReady(Character ghost)
        {
            return ghost != null && ghost.Visuals != null && ghost.Visuals.DefaultVisualsInitialized;
        }

        /// <summary>Re-activate the ghost in case it was deactivated after spawn, and keep the
        /// Character from disabling itself after init. No teleport.</summary>
        public static void NudgeGhostActive(Character ghost)
        {
            if (ghost == null) return;
            // Cleared first so the Character does not deactivate itself again once its
            // initialisation finishes.
            ghost.DisableAfterInit = false;
            if (!ghost.gameObject.activeSelf) ghost.gameObject.SetActive(true);
        }

        /// <summary>Force the ghost's mesh presentation on: create the visuals holder from its prefab if
        /// missing, bind it to the character and build the default visuals. Returns true when the body
        /// has at least one skinned renderer afterwards.</summary>
        public static bool ForceGhostVisuals(Character ghost)
        {
            if (ghost == null) return false;
            var go = ghost.gameObject;
            // Counts inactive renderers too, so the before/after log shows whether the forced
            // build added any mesh.
            int before = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
            bool visualsNull = ghost.Visuals == null;
            bool visualDataNull = ghost.VisualData == null;
            bool prefabNull = ghost.CharacterVisualsPrefab == null;
            CompanionRuntime.Log.LogMessage($"[GHOST] force: activeSelf={go.activeSelf} startInit={ghost.m_startInitDone} visualsNull={visualsNull} visualDataNull={visualDataNull} prefabNull={prefabNull} renderers={before}");
            try
            {
                var vis = ghost.Visuals;
                // The holder is built only when none is bound and the character has a visuals
                // prefab; with both missing nothing is created and the count stays as it was.
                if (vis == null && !prefabNull)
                {
                    var holderT = UnityEngine.Object.Instantiate(ghost.CharacterVisualsPrefab, go.transform, false);
                    holderT.name = ghost.CharacterVisualsPrefab.name;
                    // Reset to identity under the character's root so the mesh sits on the body
                    // rather than at the prefab's own offset.
                    holderT.localPosition = Vector3.zero; holderT.localRotation = Quaternion.identity; holderT.localScale = Vector3.one;
                    vis = holderT.GetComponent<CharacterVisuals>();
                    ghost.m_visualsHolder = vis;
                }
                if (vis != null)
                {
                    // Bound before InitDefaultVisuals, which reads the character through this
                    // field.
                    vis.m_character = ghost;
                    if (ghost.VisualData == null)
                        CompanionRuntime.Log.LogWarning("[GHOST] VisualData is null — can't build default visuals (would NRE).");
                    else if (!vis.DefaultVisualsInitialized)
                        vis.InitDefaultVisuals();
                    var anim = go.GetComponent<Animator>();
                    // Rebinding makes the Animator pick up the bones that were just instantiated;
                    // without it the new skeleton would not animate.
                    if (anim != null) anim.Rebind();
                }
            }
            catch (Exception e) { CompanionRuntime.Log.LogWarning($"[GHOST] force-visuals failed: {e.Message}"); }
            // The result counts renderers, not draw-ready ones; a true return can still leave
            // nothing visible.
            int after = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
            CompanionRuntime.Log.LogMessage($"[GHOST] force result: renderers {before}->{after}");
            return after > 0;
        }

        /// <summary>Phase 2 (after the ghost has presented): unregister it, strip its network/AI
        /// components and the Character itself, give it a nav agent and finish it as a puppet.</summary>
        public static CompanionBody FinishGhostPuppet(Character ghost, Character player)
        {
            if (ghost == null) return null;
            var go = ghost.gameObject;
            // Unregistered by UID before the Character is destroyed so the manager keeps no entry
            // for a dead component; a missing key or failed cast is ignored.
            try { CharacterManager.Instance.Characters.Remove((string)ghost.UID); } catch { }
            // Removal runs before the Character is destroyed, while the network and AI components
            // that reference it still exist.
            DestroyImmediateIfPresent<PhotonView>(go);
            var ai = go.GetComponent<CharacterAI>();
            if (ai != null)
            {
                // The states root is cleared before CharacterAI is destroyed.
                try { ai.m_aiStatesRoot = null; } catch { }
                UnityEngine.Object.DestroyImmediate(ai);
            }
            DestroyImmediateIfPresent<AISquadMember>(go);
            // Unlike the humanoid path, the Character is destroyed outright, so StripBrain later
            // finds none to disable.
            try { UnityEngine.Object.DestroyImmediate(ghost); } catch { }
            // The puppet moves with a nav agent; one is added only when the prefab has none.
            if (go.GetComponent<NavMeshAgent>() == null) go.AddComponent<NavMeshAgent>();
            // Every ghost body gets the fixed species id "Spirit" and no humanoid equipment mode,
            // so its Item GameObjects are destroyed whole.
            var body = FinishPuppet(go, "Spirit", player);
            if (body != null)
            {
                body.YawOffset = 0f;
            }
            return body;
        }

        /// <summary>Build a humanoid puppet by cloning a live humanoid's whole GameObject chain into the
        /// dormant holder: strip its network/AI components and bars, its equipment (components only, or
        /// whole item GameObjects per <paramref name="equipStrip"/>) and humanoid machinery, then let
        /// <see cref="FinishPuppet"/> wrap it in a brain.</summary>
        public static CompanionBody BuildHumanoidPuppet(Character src, Character player,
                                                        EquipmentStripMode equipStrip = EquipmentStripMode.Components)
        {
            // Clears clones stranded in the holder by an earlier failed build before this one adds
            // a new one.
            SweepHolderOrphans();
            string speciesId = src.Name;
            // Stats are read from the live source before cloning, since the clone loses its
            // Character below.
            var captured = AttributeCapture.From(src);
            Vector3 pos = player.transform.position + player.transform.forward * 2f;
            if (NavProbe.SampleAtFeet(pos, 2f, out var navSp) || NavProbe.SampleAtFeet(player.transform.position, 1.5f, out navSp))
                pos = navSp;
            // Cloned under the inactive holder so none of the copy's scripts wake while the parts
            // are being stripped.
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, Holder().transform);
            try
            {
                go.transform.SetPositionAndRotation(pos, src.transform.rotation);
                DestroyImmediateIfPresent<PhotonView>(go);
                var ai = go.GetComponent<CharacterAI>();
                if (ai != null)
                {
                    try { ai.m_aiStatesRoot = null; } catch { }
                    UnityEngine.Object.DestroyImmediate(ai);
                }
                DestroyImmediateIfPresent<AISquadMember>(go);
                foreach (var bar in go.GetComponentsInChildren<CharacterBarManager>(true))
                    UnityEngine.Object.DestroyImmediate(bar);
                // Equipment is stripped here while the clone is still inactive; FinishPuppet
                // strips again by the same mode, which then finds little or nothing.
                if (equipStrip == EquipmentStripMode.Components) StripEquipmentGameplay(go);
                else StripEquippedItems(go);
                StripHumanoidMachinery(go);
                DestroyImmediateIfPresent<Character>(go);
                // Leaves the holder with its world position kept; from here the clone is active
                // and its remaining scripts run.
                go.transform.SetParent(null, true);
                var finished = FinishPuppet(go, speciesId, player, equipStrip);
                if (finished != null)
                {
                    // Added after FinishPuppet, so its Rigidbody and collider stripping has
                    // already run when the agent appears.
                    if (go.GetComponent<NavMeshAgent>() == null) go.AddComponent<NavMeshAgent>();
                    finished.YawOffset = 0f;
                    finished.CapturedStats = captured;
                }
                return finished;
            }
            catch
            {
                // A clone that failed midway is removed before the exception is rethrown, so it is
                // neither left in the world nor reused.
                DestroyStranded(go, "humanoid puppet body");
                throw;
            }
        }

        /// <summary>
        /// Builds a creature puppet; consume picks a plain active clone, otherwise a clone stripped
        /// inside the dormant holder.
        /// </summary>
        public static CompanionBody BuildPuppet(Character src, Character player, bool consume,
                                                string rangedProjectileFilter = null, int rangedSkillPrefabId = 0,
                                                CreatureAttributes precaptured = null)
        {
            SweepHolderOrphans();
            string speciesId = src.Name;
            // Reuse the attributes the caller already captured; otherwise capture from the source.
            var captured = precaptured ?? AttributeCapture.From(src);
            // The ranged rig is captured from the source before cloning and parented under the
            // holder until Attach binds it to the body.
            var rig = rangedProjectileFilter != null
                ? ProjectileCapture.From(src, rangedProjectileFilter, Holder().transform, rangedSkillPrefabId)
                : null;
            // Unlike the humanoid and ghost paths, this point is not snapped to the navmesh.
            Vector3 pos = player.transform.position + player.transform.forward * 2f;
            // Declared outside the try so the catch can clean up a partly built clone;
            // DestroyStranded ignores null.
            GameObject go = null;
            try
            {
                go = consume ? CloneConsuming(src, pos) : CloneNonConsuming(src, pos);
                var body = FinishPuppet(go, speciesId, player);
                if (body != null)
                {
                    body.CapturedStats = captured;
                    ProjectileCapture.Attach(rig, body);
                }
                return body;
            }
            catch
            {
                DestroyStranded(go, "no-consume/consume puppet body");
                // A rig captured before a failed build would otherwise remain under the holder
                // with no body to own it.
                if (rig != null && rig.Root != null)
                {
                    CompanionRuntime.Log.LogWarning($"[BODYFACTORY] destroyed stranded ranged rig after failed build: '{rig.Root.name}'");
                    UnityEngine.Object.Destroy(rig.Root);
                }
                throw;
            }
        }

        /// <summary>
        /// A null equipment mode marks a non-humanoid body: Item GameObjects are destroyed whole
        /// and humanoid machinery is left in place.
        /// </summary>
        private static CompanionBody FinishPuppet(GameObject go, string speciesId, Character player,
                                                  EquipmentStripMode? humanoidEquipStrip = null)
        {
            StripBrain(go, humanoidEquipStrip);
            var body = go.AddComponent<CompanionBody>(); // drives model pose + root position
            // The stabilizer is added after CompanionBody.
            go.AddComponent<RigStabilizer>();
            // The brain follows the player's transform.
            body.Target = player.transform;
            body.SpeciesId = speciesId;

            // Stage it resident so no zone change migrates it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Clears the player's combat state.
            player.ResetCombat();
            int renderers = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
            int drawReady = CountRenderReady(go);
            CompanionRuntime.Log.LogMessage($"[CLONE] '{speciesId}' puppet ready (Animator={go.GetComponent<Animator>() != null}, renderers={renderers}, drawReady={drawReady}).");
            // Renderers present but none able to draw: dump their state and try to repair.
            if (renderers > 0 && drawReady == 0)
            {
                CompanionRuntime.Log.LogWarning($"[CLONE] '{speciesId}' has NO draw-ready renderer (bug-8 signature) — dumping state + attempting auto-repair.");
                VisDump(go, "bug-8 pre-repair");
                VisRepair(go);
            }
            return body;
        }

        /// <summary>A renderer can only submit pixels when enabled, on an active tree
        /// object, not force-disabled, and bound to a material (and, for skinned renderers, a mesh).</summary>
        private static bool RenderReady(Renderer r)
        {
            // Inactive-in-hierarchy covers inactive ancestors, such as a clone still parented
            // under the inactive holder.
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r.forceRenderingOff)
                return false;
            if (r.sharedMaterial == null) return false;
            var smr = r as SkinnedMeshRenderer;
            // Only skinned renderers are checked for a mesh; a MeshRenderer's MeshFilter is not
            // inspected.
            if (smr != null && smr.sharedMesh == null) return false;
            return true;
        }

        public static int CountRenderReady(GameObject go)
        {
            int n = 0;
            if (go != null)
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    if (RenderReady(r)) n++;
            return n;
        }

        /// <summary>Log every renderer's draw-gating state.</summary>
        public static void VisDump(GameObject go, string tag)
        {
            if (go == null) { CompanionRuntime.Log.LogWarning("[VIS] dump: no puppet body."); return; }
            var rs = go.GetComponentsInChildren<Renderer>(true);
            CompanionRuntime.Log.LogMessage($"[VIS] {tag}: '{go.name}' — {rs.Length} renderer(s), {CountRenderReady(go)} draw-ready.");
            foreach (var r in rs)
            {
                if (r == null) continue;
                var smr = r as SkinnedMeshRenderer;
                string mats = "";
                var ms = r.sharedMaterials;
                // Null material slots are written as "NULL" so an unbound slot shows in the log.
                for (int i = 0; i < ms.Length; i++) mats += (i > 0 ? "," : "") + (ms[i] != null ? ms[i].name : "NULL");
                string skinned = smr == null ? "" :
                    $" mesh={(smr.sharedMesh != null ? smr.sharedMesh.name : "NULL")} offscreenUpd={smr.updateWhenOffscreen}" +
                    $" rootBone={(smr.rootBone != null ? smr.rootBone.name : "null")} bones={(smr.bones != null ? smr.bones.Length : 0)}";
                CompanionRuntime.Log.LogMessage($"[VIS]   '{r.gameObject.name}' [{r.GetType().Name}] enabled={r.enabled} activeInHier={r.gameObject.activeInHierarchy}" +
                    $" forceOff={r.forceRenderingOff} isVisible={r.isVisible} layer={LayerMask.LayerToName(r.gameObject.layer)}" + skinned +
                    $" mats=[{mats}] boundsSize={r.bounds.size}");
            }
        }

        /// <summary>Force every renderer in the body into draw state, reactivate
        /// inactive hierarchy spines, restore offscreen updates. Returns true iff the body
        /// has at least one draw-ready renderer afterwards.</summary>
        public static bool VisRepair(GameObject go)
        {
            if (go == null) { CompanionRuntime.Log.LogWarning("[VIS] repair: no puppet body."); return false; }
            int before = CountRenderReady(go);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                r.enabled = true;
                r.forceRenderingOff = false;
                var smr = r as SkinnedMeshRenderer;
                if (smr != null)
                {
                    // Keeps the skinned mesh updating when its stale bounds put it off camera;
                    // otherwise a moved clone could stop being drawn.
                    smr.updateWhenOffscreen = true;
                    // A skinned renderer whose rootBone was destroyed: fall back to its own transform.
                    if (smr.rootBone == null && smr.sharedMesh != null)
                    {
                        // Only meshes with a mesh are rebound.
                        smr.rootBone = smr.transform;
                        CompanionRuntime.Log.LogWarning($"[VIS] repair: '{smr.gameObject.name}' rootBone was null/destroyed — fell back to its own transform.");
                    }
                }
            }
            // Reactivate the parent spine if still nothing is draw-ready (renderers were enabled
            // but an ancestor stayed inactive → no draw).
            if (CountRenderReady(go) == 0)
            {
                Renderer hint = null;
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    if (r != null && !(r is SkinnedMeshRenderer s && s.sharedMesh == null)) { hint = r; break; }
                Transform t = hint != null ? hint.transform : null;
                while (t != null)
                {
                    if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); CompanionRuntime.Log.LogWarning($"[VIS] repair: activated inactive '{t.name}' (no renderer would draw without it)."); }
                    // The walk stops at the body root and never activates anything above it.
                    t = (t == go.transform) ? null : t.parent;
                }
            }
            int after = CountRenderReady(go);
            CompanionRuntime.Log.LogMessage($"[VIS] repair: draw-ready {before} -> {after}.");
            return after > 0;
        }

        /// <summary>Consuming deep-copy: a plain active clone at the given position.</summary>
        private static GameObject CloneConsuming(Character src, Vector3 pos)
        {
            // Instantiated unparented and active, so the copy keeps every component; all stripping
            // is left to StripBrain.
            return UnityEngine.Object.Instantiate(src.gameObject, pos, src.transform.rotation);
        }

        /// <summary>Non-consuming copy: cloned under the dormant holder, positioned, stripped of
        /// PhotonView/CharacterAI/AISquadMember/bars/equipped items and the Character, then
        /// reparented out of the holder.</summary>
        private static GameObject CloneNonConsuming(Character src, Vector3 pos)
        {
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, Holder().transform);
            try
            {
                // Placed while still under the inactive holder, so it appears at the target
                // position once reparented.
                go.transform.SetPositionAndRotation(pos, src.transform.rotation);
                DestroyImmediateIfPresent<PhotonView>(go);
                var ai = go.GetComponent<CharacterAI>();
                if (ai != null)
                {
                    try { ai.m_aiStatesRoot = null; } catch { }
                    UnityEngine.Object.DestroyImmediate(ai);
                }
                DestroyImmediateIfPresent<AISquadMember>(go);
                foreach (var bar in go.GetComponentsInChildren<CharacterBarManager>(true))
                    UnityEngine.Object.DestroyImmediate(bar);
                StripEquippedItems(go);
                DestroyImmediateIfPresent<Character>(go);
                // Unparenting with world position kept activates the clone; the Character is gone
                // by then, so its startup does not run.
                go.transform.SetParent(null, true);
                return go;
            }
            catch
            {
                DestroyStranded(go, "no-consume clone");
                throw;
            }
        }

        /// <summary>Destroy every Item's GameObject (weapons/gear/held props) immediately.</summary>
        private static void StripEquippedItems(GameObject go)
        {
            foreach (var item in go.GetComponentsInChildren<Item>(true))
            {
                if (item == null) continue;
                // Each item is destroyed alone; a failure on one does not stop the rest.
                try { UnityEngine.Object.DestroyImmediate(item.gameObject); } catch { }
            }
        }

        /// <summary>Destroy only the Item components, keeping their GameObjects (and visuals).</summary>
        private static void StripEquipmentGameplay(GameObject go)
        {
            int removed = 0;
            foreach (var item in go.GetComponentsInChildren<Item>(true))
            {
                if (item == null) continue;
                // The count rises only when the destroy did not throw.
                try { UnityEngine.Object.DestroyImmediate(item); removed++; } catch { }
            }
            if (removed > 0)
                CompanionRuntime.Log.LogMessage($"[CLONE] humanoid equipment strip: {removed} Item component(s) removed (GameObjects kept).");
        }

        /// <summary>Destroy in place every humanoid machinery component listed in
        /// <see cref="HumanoidStrip"/> and log what matched.</summary>
        private static void StripHumanoidMachinery(GameObject go)
        {
            var stripped = new List<string>();
            // Includes inactive children; types are matched by short name, so any namespace with a
            // listed name is removed.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null || !HumanoidStrip.Contains(c.GetType().Name)) continue;
                stripped.Add(c.GetType().Name);
                try { UnityEngine.Object.DestroyImmediate(c); } catch { }
            }
            CompanionRuntime.Log.LogMessage(stripped.Count > 0
                ? "[CLONE] humanoid machinery strip: " + string.Join(", ", stripped.ToArray()) + "."
                : "[CLONE] humanoid machinery strip: nothing matched (clean NPC).");
        }

        /// <summary>Humanoid-specific machinery (dialogue, merchant, interaction, facing) destroyed on humanoid bodies.</summary>
        private static readonly HashSet<string> HumanoidStrip = new HashSet<string> {
            "SNPC", "SNPCMoving", "SNPCContainer",
            "NPCInteraction", "DialogueActor", "DialogueActorLocalize",
            "DialogueStarter", "DialogueTreeExt", "DialogueTreeController",
            "DialogueAudio", "BasicDialogueSetup", "DialogueSetup",
            "Merchant", "MerchantPouch", "MerchantRotatingInventory", "MerchantFastTravel",
            "InteractionDialogue", "InteractionMerchantDialogue", "InteractionTrainerDialogue",
            "AutoFacing", "NPCLookFollow",
        };

        /// <summary>Gameplay-agent components (combat, loot, interaction, bars) destroyed on every puppet.</summary>
        private static readonly HashSet<string> GameplayStrip = new HashSet<string> {
            "MeleeSkill", "Hitbox", "PunctualDamage", "WeaponDamage", "CharacterSkillKnowledge",
            "ItemContainer", "InteractionActivator", "InteractionOpenContainer", "InteractionTriggerBase",
            "DropTable", "Dropable", "GuaranteedDrop", "LootableOnDeath", "StartingEquipment",
            "CharAIDisable", "CharacterBarManager",
        };

        // --- brain + gameplay strip ---------------------------------------------------
        /// <summary>Destroy the AI/movement machinery while keeping the GameObject visible: CharacterAI,
        /// AISquadMember, PhotonView and Rigidbody are destroyed; equipment is stripped (components only
        /// for <see cref="EquipmentStripMode.Components"/>, otherwise whole item GameObjects), humanoid
        /// machinery is stripped when a humanoid mode is given; Character, CharacterController,
        /// AdvancedMover, RigidbodySuspender and every Collider are disabled; every
        /// <see cref="GameplayStrip"/> component is destroyed.</summary>
        private static void StripBrain(GameObject go, EquipmentStripMode? humanoidEquipStrip = null)
        {
            var ai = go.GetComponent<CharacterAI>();
            if (ai != null)
            {
                try { ai.m_aiStatesRoot = null; } catch { }
                // Deferred Destroy: these components stay present until the end of the frame,
                // unlike the immediate destroys on the clone paths.
                UnityEngine.Object.Destroy(ai);
            }
            DestroyIfPresent<AISquadMember>(go);
            DestroyIfPresent<PhotonView>(go);
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null) UnityEngine.Object.Destroy(rb);

            // Null and GameObjects modes both destroy whole item GameObjects; only Components
            // keeps them.
            if (humanoidEquipStrip == EquipmentStripMode.Components) StripEquipmentGameplay(go);
            else StripEquippedItems(go);
            if (humanoidEquipStrip.HasValue) StripHumanoidMachinery(go);

            var character = go.GetComponent<Character>();
            // Disabled rather than destroyed, because the Character may still be needed; the
            // CharacterController and mover are turned off so they cannot move the root that
            // CompanionBody drives.
            if (character != null) character.enabled = false;
            var controller = go.GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;
            var mover = go.GetComponent<AdvancedMover>();
            if (mover != null) mover.enabled = false;
            var suspender = go.GetComponent<RigidbodySuspender>();
            if (suspender != null) suspender.enabled = false;
            // Includes inactive children, so colliders that become active later are already off.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;

            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                // Destroyed immediately, so the gameplay components are gone before this method
                // returns.
                if (c == null || !GameplayStrip.Contains(c.GetType().Name)) continue;
                try { UnityEngine.Object.DestroyImmediate(c); } catch { }
            }
        }

        // --- puppet host + utility ----------------------------------------------------

        private static GameObject Holder()
        {
            if (_holder == null)
            {
                _holder = new GameObject("CK_CloneHolder");
                // Kept inactive so clones parented here stay dormant; it also persists across
                // scene loads and is created lazily once.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            return _holder;
        }

        /// <summary>Destroy any holder children left behind by a prior ABORTED build attempt.</summary>
        private static void SweepHolderOrphans()
        {
            if (_holder == null) return;
            var t = _holder.transform;
            // Iterates backwards; Destroy is deferred, so childCount does not change within the
            // loop.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var o = t.GetChild(i).gameObject;
                CompanionRuntime.Log.LogWarning($"[BODYFACTORY] destroyed stranded clone after failed build: holder orphan '{o.name}'");
                UnityEngine.Object.Destroy(o);
            }
        }

        private static void DestroyStranded(GameObject go, string what)
        {
            if (go == null) return;
            CompanionRuntime.Log.LogWarning($"[BODYFACTORY] destroyed stranded clone after failed build: {what} '{go.name}'");
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Deferred: the component still exists until the end of the current frame.
        /// </summary>
        private static void DestroyIfPresent<T>(GameObject go) where T : UnityEngine.Component
        {
            var c = go.GetComponent<T>();
            if (c != null) UnityEngine.Object.Destroy(c);
        }

        /// <summary>Immediately destroy the component of type T on the GameObject, if present.</summary>
        private static void DestroyImmediateIfPresent<T>(GameObject go) where T : UnityEngine.Component
        {
            var c = go.GetComponent<T>();
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
        }
    }
}
