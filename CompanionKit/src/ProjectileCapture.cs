using System;
using System.Collections.Generic;
using UnityEngine;
using CompanionKit.Core;
using static CompanionKit.Core.RangedSpecial;

namespace CompanionKit
{
    /// <summary>
    /// Ranged-attack capture: finds a donor's ShootProjectile (by census and the table's
    /// projectile filter), clones its GameObject keeping only the shooter, strips the
    /// payload effects off the pooled bolts and relays their impacts back to the rig.
    /// </summary>
    public static class ProjectileCapture
    {
        /// <summary>Census the ShootProjectiles under a donor character.</summary>
        public static List<ShooterCandidate> Census(Character src, out ShootProjectile[] shooters)
        {
            return Census(src != null ? src.transform : null,
                          src != null ? src.Name : "?", out shooters);
        }

        /// <summary>
        /// Census any root, inactive children included. Logs every candidate: source
        /// path, projectile, force, mode, cast position, shot count, muzzle bone.
        /// </summary>
        public static List<ShooterCandidate> Census(Transform root, string srcLabel,
                                                    out ShootProjectile[] shooters)
        {
            // Set before any early return, so callers always get a non-null array, even for a null
            // root or a failed lookup.
            shooters = new ShootProjectile[0];
            if (root == null) return new List<ShooterCandidate>();
            // Passing true includes inactive children, so shooters on disabled parts of the donor
            // are counted too.
            try { shooters = root.GetComponentsInChildren<ShootProjectile>(true); }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning(
                    $"[BOLT] shooter census threw: {e.Message}");
                return new List<ShooterCandidate>();
            }

            // Candidates keep the same order as shooters, so an index from ChooseShooter picks
            // from both lists.
            var candidates = new List<ShooterCandidate>(shooters.Length);
            foreach (var s in shooters)
            {
                string projName = s != null && s.BaseProjectile != null
                    ? s.BaseProjectile.name : null;
                // The path is relative to root and leaves out root's own name, e.g.
                // "Body/Head/Mouth" for a shooter three levels down.
                string path = s != null ? PathOf(s.transform, root) : "?";
                candidates.Add(new ShooterCandidate(projName, path));
                CompanionRuntime.Log.LogMessage(
                    $"[BOLT] candidate: '{path}' projectile='{projName ?? "NONE"}' " +
                    $"force={s.ProjectileForce:F0} mode={s.TargetingMode} " +
                    $"cast={s.CastPosition} " +
                    $"shots={(s.ProjectileShots != null ? s.ProjectileShots.Length : 0)} " +
                    $"muzzleBone='{s.TransformName}'.");
            }
            if (candidates.Count == 0)
            {
                CompanionRuntime.Log.LogMessage(
                    $"[BOLT] census: '{srcLabel}' carries no ShootProjectile.");
            }
            return candidates;
        }

        /// <summary>
        /// Census the ShootProjectiles of a skill's Item prefab (the row's
        /// ProjectileSkillId) — the fallback when the live donor has no capturable
        /// shooter. Unknown ids log and yield no candidates.
        /// </summary>
        private static List<ShooterCandidate> CensusSkillPrefab(int skillPrefabId,
            out ShootProjectile[] shooters, out string label)
        {
            shooters = new ShootProjectile[0];
            // Set before the lookup, so a failed lookup still gives a label the caller can log.
            label = $"skill prefab {skillPrefabId}";
            Item skill = null;
            try { skill = ResourcesPrefabManager.Instance?.GetItemPrefab(skillPrefabId); }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning(
                    $"[BOLT] skill-prefab lookup threw for {skillPrefabId}: {e.Message}");
            }
            if (skill == null)
            {
                CompanionRuntime.Log.LogWarning(
                    $"[BOLT] skill-prefab fallback: no Item prefab for ItemID {skillPrefabId} " +
                    "(not registered / wrong id — check the SpeciesSpecialAttacks row's ProjectileSkillId).");
                return new List<ShooterCandidate>();
            }
            label = $"skill prefab '{skill.Name}' ({skillPrefabId})";
            // Censuses the prefab's own hierarchy, so shooters on the dormant prefab are found
            // without a live donor.
            return Census(skill.transform, label, out shooters);
        }

        /// <summary>
        /// Capture the best attack rig on <paramref name="src"/>: census its
        /// ShootProjectiles, let <paramref name="projectileFilter"/> choose one (falling
        /// back to the skill prefab when nothing on the live donor qualifies), clone its
        /// GameObject under <paramref name="inactiveHolder"/> and keep only the shooter.
        /// </summary>
        public static RangedAttackRig From(Character src, string projectileFilter,
                                           Transform inactiveHolder,
                                           int skillPrefabId = 0)
        {
            if (src == null) return null;
            // From here on srcLabel can be replaced with the skill-prefab label, while src.Name
            // still names the donor.
            string srcLabel = src.Name;

            var candidates = Census(src, out var shooters);
            int chosen = RangedSpecial.ChooseShooter(candidates, projectileFilter);
            // The prefab fallback is only tried when a positive id is given; zero or a negative id
            // keeps the live-census failure.
            if (chosen < 0 && skillPrefabId > 0)
            {
                CompanionRuntime.Log.LogMessage(
                    $"[BOLT] '{srcLabel}': live census had no capturable shooter — " +
                    $"falling back to skill prefab {skillPrefabId} (frozen donor / dormant template).");
                // This replaces both candidates and shooters, so the later index still points into
                // matching lists.
                candidates = CensusSkillPrefab(skillPrefabId, out shooters, out srcLabel);
                chosen = RangedSpecial.ChooseShooter(candidates, projectileFilter);
            }
            if (chosen < 0)
            {
                CompanionRuntime.Log.LogWarning(
                    $"[BOLT] '{src.Name}': no capturable ShootProjectile " +
                    $"({shooters.Length} candidate(s), filter='{projectileFilter ?? "none"}', skillPrefab={(skillPrefabId > 0 ? skillPrefabId.ToString() : "none")}) " +
                    $"— the species will use the melee special.");
                return null;
            }
            // ChooseShooter can return an index even when the filter matched nothing. This block
            // only warns when neither the projectile name nor the path holds the filter, ignoring
            // case.
            if (!string.IsNullOrEmpty(projectileFilter)
                && candidates[chosen].ProjectileName != null
                && candidates[chosen].ProjectileName.IndexOf(projectileFilter,
                        StringComparison.OrdinalIgnoreCase) < 0
                && candidates[chosen].Path.IndexOf(projectileFilter,
                        StringComparison.OrdinalIgnoreCase) < 0)
            {
                CompanionRuntime.Log.LogWarning(
                    $"[BOLT] filter '{projectileFilter}' matched nothing — fell back to " +
                    $"'{candidates[chosen].ProjectileName}' (check the table row's ProjectileFilter).");
            }

            // The shooter is taken from the same list the index came from: the live donor's, or
            // the prefab's after the fallback.
            return BuildRig(shooters[chosen], candidates[chosen], srcLabel, inactiveHolder);
        }

        /// <summary>Clone the chosen shooter's GameObject and build the rig around it.</summary>
        private static RangedAttackRig BuildRig(ShootProjectile chosen,
            ShooterCandidate meta, string srcLabel, Transform inactiveHolder)
        {
            GameObject cloneGo = null;
            try
            {
                // The clone goes under inactiveHolder, so it stays inactive until Attach turns it
                // on.
                cloneGo = UnityEngine.Object.Instantiate(chosen.gameObject, inactiveHolder);
                cloneGo.name = "CK_RangedRig";

                // The clone keeps only Transform + the shooter; every other component goes.
                var shooter = cloneGo.GetComponent<ShootProjectile>();
                foreach (var c in cloneGo.GetComponents<Component>())
                {
                    // The Transform cannot be removed and the shooter is the one part that
                    // must stay. Failures on other components are ignored, so some may remain.
                    if (c is Transform || c == shooter) continue;
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { /* best effort */ }
                }
                // Checked after stripping, since removing other components may take the projectile
                // reference with them.
                if (shooter == null || shooter.BaseProjectile == null)
                {
                    CompanionRuntime.Log.LogWarning(
                        $"[BOLT] '{srcLabel}': the cloned rig lost its shooter/projectile ref — not capturing.");
                    // Destroy is deferred to the end of the frame, so the clone still exists when
                    // this method returns null.
                    UnityEngine.Object.Destroy(cloneGo);
                    return null;
                }

                var rig = new RangedAttackRig
                {
                    Root = cloneGo,
                    Shooter = shooter,
                    SourcePath = meta.Path,
                    ProjectileName = meta.ProjectileName,
                    Force = shooter.ProjectileForce,
                    TargetingModeName = shooter.TargetingMode.ToString(),
                    CastPositionName = shooter.CastPosition.ToString(),
                    TransformName = shooter.TransformName,
                    ShotCount = shooter.ProjectileShots != null ? shooter.ProjectileShots.Length : 0,
                    ProjectileLifespan = shooter.BaseProjectile.Lifespan,
                };
                // A separate muzzle child lets Fire move the launch point without moving Root,
                // which Attach has parked at the body's origin.
                var muzzleGo = new GameObject("CK_BoltMuzzle");
                muzzleGo.transform.SetParent(cloneGo.transform, false);
                rig.Muzzle = muzzleGo.transform;

                CompanionRuntime.Log.LogMessage(
                    $"[BOLT] captured '{rig.ProjectileName}' from '{srcLabel}' " +
                    $"(source '{rig.SourcePath}', {rig.ShotCount} shot(s), force={rig.Force:F0}, lifespan={rig.ProjectileLifespan:F1}s).");
                return rig;
            }
            catch (Exception e)
            {
                CompanionRuntime.Log.LogWarning($"[BOLT] capture threw: {e.Message}");
                // Any clone made before the exception is destroyed, so a failed capture leaves
                // nothing under the holder.
                if (cloneGo != null) UnityEngine.Object.Destroy(cloneGo);
                return null;
            }
        }

        /// <summary>
        /// Give a companion body its rig: parent it under the body at the local origin,
        /// activate it and store it on the body.
        /// </summary>
        public static void Attach(RangedAttackRig rig, CompanionBody body)
        {
            if (rig == null || rig.Root == null || body == null) return;
            // Passing false keeps the local values, and localPosition is then zeroed so the rig
            // sits at the body's origin whatever its old offset.
            rig.Root.transform.SetParent(body.transform, false);
            rig.Root.transform.localPosition = Vector3.zero;
            rig.Root.SetActive(true);
            body.RangedRig = rig;
            CompanionRuntime.Log.LogMessage(
                $"[BOLT] rig attached to '{body.SpeciesId}' (ready={rig.Ready}).");
        }

        private static string PathOf(Transform t, Transform root)
        {
            string path = t.name;
            for (var p = t.parent; p != null && p != root; p = p.parent)
                path = p.name + "/" + path;
            return path;
        }

        /// <summary>The captured attack rig: the cloned shooter plus its volley state.</summary>
        public sealed class RangedAttackRig
        {
            public GameObject Root;          // the cloned rig GameObject
            public ShootProjectile Shooter;  // the rig's shooter (CK_RangedRig)
            public Transform Muzzle;         // OverrideCastPos target (child of Root)
            public string SourcePath = "";      // source shooter's hierarchy path
            public string ProjectileName = "";  // source shooter's projectile prefab name
            public float Force;
            public string TargetingModeName = "";
            public string CastPositionName = "";
            public string TransformName = "";
            public int ShotCount;
            public float ProjectileLifespan;
            public readonly List<string> RemovedPayload = new List<string>();
            /// <summary>Damage profile of the first removed PunctualDamage (index = DamageType.Types).</summary>
            public float[] NativeDamage;

            private Character _setupOwner;
            /// <summary>
            /// Bolts still flying from an earlier volley carry an older id, so their impacts are
            /// ignored.
            /// </summary>
            private int _volleyId; // ++ per Fire; BoltHitRelay stamps it, HandleExplode re-checks it
            private bool _resolved;  // first valid hit wins the volley
            private int _exploded, _fired; // for the impact summary line
            private Character _resolvedHit; // the landed bolt's explode-infos arg[0] (null until a bolt lands)
            private Func<Character, bool> _isValidEnemy; // target predicate (Fire arg)

            public bool Ready => Shooter != null && Shooter.BaseProjectile != null;

            /// <summary>The character the rig's shooter was last configured with (null = never).</summary>
            public Character SetupOwner => _setupOwner;

            /// <summary>Sub-effect count of the shooter (0 until it has been set up).</summary>
            public int PoolSize =>
                Shooter != null && Shooter.m_subEffects != null ? Shooter.m_subEffects.Length : 0;

            /// <summary>The last volley's first valid landed hit (null = none landed).</summary>
            public Character ResolvedHit => _resolvedHit;

            /// <summary>The volley's classified result.</summary>
            public RangedSpecial.VolleyState Volley => RangedSpecial.AssessVolley(_resolved, _exploded, _fired);

            /// <summary>
            /// Configure the shooter for the wielder; a no-op when the owner is unchanged
            /// and the pool exists. On setup every pooled Projectile has its payload
            /// effects stripped and gets a BoltHitRelay pointing back at this rig.
            /// </summary>
            public bool EnsureSetup(Character owner)
            {
                if (!Ready || owner == null || owner.TargetingSystem == null) return false;
                // The owner is compared by reference, so a different character object always
                // causes a fresh Setup, even for the same creature.
                bool sameOwner = ReferenceEquals(_setupOwner, owner) && owner != null;
                // The early return also needs a non-empty pool, so an earlier setup that made no
                // sub-effects is tried again.
                if (sameOwner && PoolSize > 0) return true;
                try { Shooter.Setup(owner.TargetingSystem, Root.transform); }
                catch (Exception e)
                {
                    CompanionRuntime.Log.LogWarning(
                        $"[BOLT] Shooter.Setup threw ({e.Message}) — rig unusable this attempt.");
                    return false;
                }
                _setupOwner = owner;

                int pool = 0;
                if (Shooter.m_subEffects != null)
                {
                    foreach (var sub in Shooter.m_subEffects)
                    {
                        var p = sub as Projectile;
                        if (p == null) continue;
                        pool++;
                        // The lifespan is only filled from the pool when capture read a value of
                        // zero or less, and then from the first pooled bolt.
                        if (ProjectileLifespan <= 0f) ProjectileLifespan = p.Lifespan;
                        NeutralizePayload(p);
                        // An existing relay is reused, so repeated setups leave one relay per
                        // bolt, pointing at this rig.
                        var relay = p.gameObject.GetComponent<BoltHitRelay>()
                            ?? p.gameObject.AddComponent<BoltHitRelay>();
                        relay.Rig = this;
                    }
                }

                CompanionRuntime.Log.LogMessage(
                    $"[BOLT] rig setup: owner='{owner.Name}', pool={pool} bolt(s), " +
                    $"lifespan={ProjectileLifespan:F1}s, nativeDmg=[{ProfileString(NativeDamage)}], " +
                    $"stripped=[{string.Join(", ", RemovedPayload)}].");
                // True only when at least one Projectile is in the pool; a Setup that made only
                // other sub-effects counts as a failure.
                return pool > 0;
            }

            /// <summary>
            /// Destroy every Effect under the bolt, recording each removed type; the first
            /// PunctualDamage's Damages are summed into NativeDamage.
            /// </summary>
            private void NeutralizePayload(Projectile p)
            {
                // Passing true also collects effects on inactive children, so the bolt loses every
                // Effect it has, not just the active ones.
                var all = p.GetComponentsInChildren<Effect>(true);
                foreach (var eff in all)
                {
                    if (eff == null) continue;
                    var damage = eff as PunctualDamage;
                    // Only the first PunctualDamage with Damages sets the profile; later ones are
                    // destroyed but not added.
                    if (damage != null && damage.Damages != null && NativeDamage == null)
                    {
                        // The array holds nine slots indexed by damage type. A type outside 0..8
                        // is dropped, and two entries of the same type add up, e.g. 10 + 5 gives
                        // 15.
                        NativeDamage = new float[CreatureAttributes.TypeCount];
                        foreach (var d in damage.Damages)
                        {
                            int type = (int)d.Type;
                            if (type >= 0 && type < NativeDamage.Length)
                                NativeDamage[type] += d.Damage;
                        }
                    }
                    // The label shows the profile taken so far, so a later PunctualDamage shows
                    // the first one's numbers.
                    string label = eff.GetType().Name
                        + (damage != null && damage.Damages != null ? "(" + ProfileString(NativeDamage) + ")" : "");
                    if (!RemovedPayload.Contains(label)) RemovedPayload.Add(label);
                    UnityEngine.Object.DestroyImmediate(eff);
                }
            }

            /// <summary>
            /// Launch the rig at a target: place the muzzle at <paramref name="muzzlePos"/>
            /// facing <paramref name="aimDir"/>, run the shooter's activation and stamp the
            /// relays of the bolts that started flying with the new volley id.
            /// </summary>
            /// <param name="isValidEnemy">Target predicate applied to impacts; null = no filtering.</param>
            public bool Fire(Character targetChar, Vector3 muzzlePos, Vector3 aimDir,
                             Func<Character, bool> isValidEnemy)
            {
                // PoolSize stays 0 until EnsureSetup has run, so Fire fails on a rig that was
                // never set up.
                if (!Ready || PoolSize == 0) return false;
                var pool = Pool();
                if (pool == null) return false;

                Muzzle.position = muzzlePos;
                // Near-zero directions are skipped because LookRotation cannot use them; the
                // muzzle then keeps its last rotation.
                if (aimDir.sqrMagnitude > 0.0001f) Muzzle.rotation = Quaternion.LookRotation(aimDir);
                Shooter.OverrideCastPos = Muzzle;

                // The volley state is reset before launch, so any impact during activation counts
                // toward this volley.
                _volleyId++;
                _resolved = false; _exploded = 0; _fired = 0; _resolvedHit = null;
                _isValidEnemy = isValidEnemy;
                // Each bolt's last shoot time is taken now; a change after activation marks the
                // bolts this volley launched.
                var lastActive = new float[pool.Length];
                for (int i = 0; i < pool.Length; i++)
                    lastActive[i] = pool[i] != null ? pool[i].m_lastShootTime : 0f;

                try
                {
                    object[] infos = null;
                    Shooter.ProcessAffectInfos(targetChar, muzzlePos, aimDir, ref infos);
                    Shooter.ActivateLocally(_setupOwner, infos);
                }
                catch (Exception e)
                {
                    CompanionRuntime.Log.LogWarning($"[BOLT] launch threw: {e.Message}");
                    return false;
                }

                for (int i = 0; i < pool.Length; i++)
                {
                    if (pool[i] == null) continue;
                    if (RangedSpecial.WasShot(lastActive[i], pool[i].m_lastShootTime))
                    {
                        var relay = pool[i].GetComponent<BoltHitRelay>();
                        // Only bolts that launched get the new id; idle bolts keep their old id,
                        // so their explosions are ignored.
                        if (relay != null) relay.VolleyId = _volleyId;
                        _fired++;
                    }
                }
                // Returns false when no bolt launched, even though the volley id has already moved
                // on.
                if (_fired == 0)
                {
                    CompanionRuntime.Log.LogWarning(
                        "[BOLT] activation ran but no pool bolt started flying — nothing launched.");
                    return false;
                }
                CompanionRuntime.Log.LogMessage(
                    $"[BOLT] launched {_fired} bolt(s) at '{(targetChar != null ? targetChar.Name : "no-target")}' from {muzzlePos.ToString("F1")}.");
                return true;
            }

            /// <summary>
            /// A bolt of the current volley exploded: count it and resolve the volley on
            /// the first valid character hit. Called from BoltHitRelay.
            /// </summary>
            internal void HandleExplode(int volleyId, object[] infos)
            {
                // Explosions from earlier volleys are dropped before they are counted, so
                // _exploded only counts this volley.
                if (volleyId != _volleyId) return;
                // A target is only read when the first explode info is a Character; anything else
                // counts as a hit with no character.
                Character arg = infos != null && infos.Length > 0 ? infos[0] as Character : null;
                _exploded++;
                // With a null predicate, any character hit counts as valid.
                bool valid = arg != null && (_isValidEnemy == null || _isValidEnemy(arg));
                switch (RangedSpecial.ResolveImpact(_resolved, arg != null, valid))
                {
                    case RangedSpecial.ImpactOutcome.Resolved:
                        _resolved = true;
                        _resolvedHit = arg;
                        CompanionRuntime.Log.LogMessage(
                            $"[BOLT] impact: hit '{arg.Name}' ({_exploded}/{_fired} exploded).");
                        break;
                    case RangedSpecial.ImpactOutcome.Invalid:
                        CompanionRuntime.Log.LogMessage(
                            $"[BOLT] impact: {(arg != null ? $"invalid target '{arg.Name}'" : "no character")} " +
                            $"({_exploded}/{_fired} exploded).");
                        break;
                }
            }

            private Projectile[] Pool()
            {
                if (Shooter == null || Shooter.m_subEffects == null) return null;
                // The cast gives null when the sub-effects array is not a Projectile array, and
                // Fire then fails.
                return Shooter.m_subEffects as Projectile[];
            }

            public static string ProfileString(float[] profile)
            {
                if (profile == null) return "none";
                var parts = new List<string>();
                for (int i = 0; i < profile.Length; i++)
                    if (profile[i] > 0) parts.Add($"{(DamageType.Types)i}={profile[i]:F0}");
                return parts.Count > 0 ? string.Join(" ", parts) : "zero";
            }
        }

        /// <summary>
        /// Impact relay on each pooled bolt: forwards the explode infos to the rig with
        /// the volley id it was stamped with.
        /// </summary>
        public sealed class BoltHitRelay : MonoBehaviour
        {
            public RangedAttackRig Rig;
            public int VolleyId = -1;
            /// <summary>
            /// Rig is null until EnsureSetup sets it, so an explosion before then is ignored.
            /// </summary>
            private void OnExplodeDone(object[] infos) => Rig?.HandleExplode(VolleyId, infos);
        }
    }
}
