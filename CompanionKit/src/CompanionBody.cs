using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using CompanionKit.Core;

namespace CompanionKit
{
    /**
     * CompanionBody — the companion's puppet body: follows its anchor over the
     * navmesh (or by a grounded transform drive where no navmesh is baked),
     * with a leash warp back to the anchor when it falls behind.
     *
     * CombatTarget: null while following; while set, the body chases it and
     * plants once within attack range.
     * FollowOverride: a per-creature follow post that replaces the anchor as
     * the goal unless CombatTarget is set.
     */
    public class CompanionBody : MonoBehaviour
    {
        public ICompanionSettings Settings; // per-companion config; CompanionRuntime.DefaultSettings stands in
        ICompanionSettings Cfg => Settings ?? CompanionRuntime.DefaultSettings;
        public Func<Character> Owner; // the anchor this body serves
        public Func<Transform> CompanionRef; // reference transform reported in the velocity anomaly log
        public Transform Target; // navmesh follow target (the owner)
        public event Action<CompanionBody> OnAfterMove; // fired from LateUpdate after the body has moved
        public string SpeciesId = "";
        public Transform CombatTarget; // non-null → chase this instead of the anchor
        public Transform FollowOverride; // per-creature follow post; null = anchor

        public CompanionKit.Core.CreatureAttributes CapturedStats;
        public ProjectileCapture.RangedAttackRig RangedRig;
        public float Speed = 4.5f;
        public float StopDistance = 2.5f;
        public float LeashDistance = 14f;
        public float YawOffset = float.NaN; // overrides ModelYawOffset when set
        public float FollowSpeedFloor; // minimum drive speed while not in combat

        const float LoafArriveDistance = 0.6f;

        Animator _anim;
        NavMeshAgent _agent;
        float _repath, _diag, _warpCd;
        bool _planted; // committed to its attack spot until the target moves out of reach
        RigStabilizer _rig;
        float _lastVoidLogAt = -999f;
        Vector3 _faceDir = Vector3.forward; // persisted facing
        float _warpBlockedSince = -1f;
        float _leashGraceUntil = -1f; // leash grace window (see GraceLeash)
        /// <summary>
        /// Starts at infinity so the first destination always counts as moved.
        /// </summary>
        Vector3 _lastDest = Vector3.positiveInfinity;
        float _velAnomalyLog;
        readonly IdleFacingPolicy _idleFacing = new IdleFacingPolicy();
        readonly LoafTracker _loaf = new LoafTracker();

        public Vector3 FacingDir => _faceDir;

        /// <summary>
        /// While following, speed never falls below FollowSpeedFloor; in combat Speed is used as
        /// is.
        /// </summary>
        float DriveSpeed => CombatTarget != null ? Speed : Mathf.Max(Speed, FollowSpeedFloor); // don't dawdle when following

        void Start()
        {
            _anim = GetComponent<Animator>();
            if (_anim != null)
            {
                _anim.enabled = true;
                _anim.applyRootMotion = false;
                // Keep animating even when no camera renders the body.
                _anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                foreach (var prm in _anim.parameters)
                {
                    if (prm.name == "Sheathed")
                        _anim.SetBool("Sheathed", true);
                    if (prm.name == "Sheathe")
                        _anim.SetTrigger("Sheathe");
                    if (prm.name == "Block")
                        _anim.SetBool("Block", false);
                }
            }
            foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.updateWhenOffscreen = true; // also render when off every camera frustum
                smr.enabled = true;
            }
            _rig = GetComponent<RigStabilizer>();
            _agent = GetComponent<NavMeshAgent>();
            if (_agent != null)
            {
                // Log the creature's own agent speed next to the speed we drive at.
                CompanionRuntime.Log.LogMessage($"[PUPPET] creature natural agent speed={_agent.speed:F2} m/s; " +
                    $"driving at {Speed:F2} (agent radius={_agent.radius:F2} height={_agent.height:F2}).");
                _agent.enabled = true;
                // DriveSpeed is reapplied every Update, because it changes when CombatTarget is
                // set or cleared.
                _agent.speed = DriveSpeed;
                _agent.angularSpeed = 720f;
                _agent.acceleration = 40f;
                _agent.stoppingDistance = StopDistance;
                _agent.autoTraverseOffMeshLink = true;
                _agent.updatePosition = true;  // agent drives the body
                _agent.updateRotation = false; // we turn the yaw-rigged model ourselves
                // Avoidance is off, so the agent will not be pushed aside by the owner or other
                // agents standing on its path.
                _agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            }
            CompanionRuntime.Log.LogMessage($"[PUPPET] agent={_agent != null} onNavMesh={_agent != null && _agent.isOnNavMesh} anim={_anim != null}");
        }

        void Update()
        {
            // The body follows its anchor: the Owner when set, else the first local character.
            var player = Owner != null ? Owner() : CharacterManager.Instance?.GetFirstLocalCharacter();
            if (player != null) Target = player.transform;
            // Without a target or an agent the body only stops its walk animation; DirectDrive
            // also needs an agent.
            if (Target == null || _agent == null) { Idle(); return; }
            // Never follow the anchor into the void / a staging position.
            if (!CompanionRuntime.IsSanePosition(Target.position))
            {
                // Warning is throttled to once per 5 s of unscaled time, so it continues even when
                // the game is paused.
                if (Time.unscaledTime - _lastVoidLogAt > 5f)
                {
                    _lastVoidLogAt = Time.unscaledTime;
                    var tp = Target.position;
                    CompanionRuntime.Log?.LogWarning($"[PUPPET] holding: player position ({tp.x:F1}, {tp.y:F1}, {tp.z:F1}) " +
                        $"reads as void/staging (floor y={WorldPosition.VoidFloorY:F0}), so the body will not " +
                        "follow. If you are standing in a REAL place, this heuristic is misfiring (bug 33).");
                }
                Idle(); return;
            }

            // Distance from the body to its owner, independent of the goal.
            float ownerDist = Vector3.Distance(transform.position, Target.position);
            // Goal: the combat target, else the follow post, else the owner.
            Transform goal = CombatTarget != null ? CombatTarget : FollowOverride != null ? FollowOverride : Target;
            float dist = Vector3.Distance(transform.position, goal.position);

            // Loaf steer point: only while plainly following the owner and no face window is active.
            bool steerActive = false;
            Vector3 steerXZ = default;
            // Loafing only applies to plain following; combat, a follow post or an active face
            // window all clear the loaf point below.
            if (CombatTarget == null && FollowOverride == null && Time.time >= _faceUntil)
            {
                var ownerFwd = Target.forward;
                var lp = _loaf.Resolve(Target.position.x, Target.position.z, ownerFwd.x, ownerFwd.z,
                    Time.deltaTime, Cfg.LoafDistanceMin, Cfg.LoafDistanceMax, Cfg.LoafRepickDistance);
                if (lp.Active)
                {
                    steerXZ = new Vector3(lp.X, Target.position.y, lp.Z);
                    steerActive = true;
                }
            }
            else
            {
                // A loaf point must not outlive the engagement: pick a fresh one afterwards.
                _loaf.Clear();
            }
            Vector3 spot;
            // Sampling within 2 m of the goal decides between agent driving and DirectDrive for
            // this frame.
            bool nav = NavProbe.SampleAtFeet(goal.position, 2f, out spot);

            // A sampled goal well above its anchor most likely hit a roof: log it.
            if (nav && spot.y - goal.position.y > 1.5f && Time.time - _roofLog > 2f)
            {
                _roofLog = Time.time;
                CompanionRuntime.Log.LogMessage(
                    $"[DESYNC] goalGround {spot.y - goal.position.y:+0.0}m ABOVE goal '{goal.name}': " +
                    $"goal={goal.position.ToString("F1")} sampled={spot.ToString("F1")} combat={CombatTarget != null}");
            }

            ReconDesync(goal);

            // No navmesh under the goal: transform-drive with raycast grounding.
            if (!nav) { DirectDrive(goal.position, CombatTarget != null); return; }

            // Navmesh is back under the goal after a direct drive: re-arm the agent in place.
            if (!_agent.enabled)
            {
                _agent.enabled = true;
                // Warp at the current position first so the body does not jump; only if that fails
                // is it snapped to the sampled goal spot.
                if (!_agent.isOnNavMesh && !_agent.Warp(transform.position))
                    _agent.Warp(spot);
                CompanionRuntime.Log.LogMessage("[PUPPET] direct-drive ended — navmesh back under the goal; agent re-armed.");
            }

            // Also re-places when the goal is beyond 50 m, which is well past the default 14 m
            // leash, so a far-off body teleports instead of walking.
            if (!_agent.isOnNavMesh || dist > 50f)
            {
                // Off the mesh or far away: re-place onto the goal polygon, throttled.
                if (Time.time - _warpCd > 0.4f)
                {
                    _warpCd = Time.time;
                    // The agent is disabled around the transform write, since an enabled agent
                    // with updatePosition would override the assigned position.
                    _agent.enabled = false;
                    transform.position = spot;
                    _agent.enabled = true;
                    CompanionRuntime.Log.LogMessage(
                        $"[PUPPET] zone re-place onto goal polygon: dist={ownerDist:F0} me={transform.position.ToString("F0")} target={Target.position.ToString("F0")}");
                }
                // No steering this frame after a re-place; the next frame resumes normal
                // following.
                Idle(); return;
            }
            _agent.speed = DriveSpeed;

            // Resolve the loaf steer point onto the navmesh; reject it when it is off the mesh
            // or at a different level than the goal.
            bool landed = false;
            Vector3 candidateDest = spot;
            if (steerActive)
            {
                if (NavProbe.SampleAtFeet(steerXZ, 2f, out var steerSpot)
                    && Mathf.Abs(steerSpot.y - spot.y) <= 1.5f)
                {
                    candidateDest = steerSpot;
                    landed = true;
                }
                else
                {
                    // steer point unreachable - shed and pick again.
                    _loaf.Reject();
                }
            }

            // A landed loaf point is approached closely (0.6 m); otherwise the agent stops
            // StopDistance short of the goal.
            _agent.stoppingDistance = landed ? LoafArriveDistance : StopDistance;
            // Commit: once planted at its attack spot, stop chasing until the target
            // moves out of reach or the engagement ends.
            if (CombatTarget != null && dist <= Cfg.AttackRange) _planted = true;
            else if (CombatTarget == null || dist > Cfg.AttackRange + 1.5f) _planted = false;
            bool committed = CombatTarget != null && _planted;
            // A facing window pins the agent too.
            bool idleHolding = CombatTarget == null && Time.time < _faceUntil;
            _agent.isStopped = committed || idleHolding;
            if (!committed && Time.time - _repath > 0.2f)
            {
                // Repath only when there is no path or the destination moved noticeably.
                if (!_agent.hasPath || (candidateDest - _lastDest).sqrMagnitude > 0.16f)
                {
                    _agent.SetDestination(candidateDest);
                    _lastDest = candidateDest;
                    _repath = Time.time;
                }
            }

            // Leash: measured against the follow post when set, else the owner.
            var anchorDist = FollowOverride != null ? Vector3.Distance(transform.position, FollowOverride.position) : ownerDist;
            bool graced = CombatTarget == null && Time.time < _leashGraceUntil;
            float leash = CombatTarget != null || graced
                ? Cfg.CombatLeashDistance : LeashDistance;
            // Only a settled path counts: while pathPending the status is not yet meaningful, so a
            // fresh repath never triggers a warp by itself.
            bool warpBlocked = !_agent.pathPending && _agent.pathStatus != NavMeshPathStatus.PathComplete;
            // Grace is cleared as soon as the body is back inside the normal leash, so a long
            // grace window never outlasts the re-approach; a later GraceLeash call re-arms it.
            if (graced && anchorDist <= LeashDistance) { _leashGraceUntil = -1f; graced = false; } // cleared by itself on re-approach
            // Warps when past the active leash, or, while following without grace, when the path
            // cannot complete and the body is more than StopDistance + 2 m from its anchor (4.5 m
            // at the default 2.5).
            if (anchorDist > leash || (CombatTarget == null && !graced && warpBlocked && anchorDist > StopDistance + 2f))
            {
                // Throttled to one attempt per 0.75 s; TryWarp resets _warpCd only when it
                // actually warps, so a blocked attempt is retried on that same cadence.
                if (Time.time - _warpCd > 0.75f) { TryWarp(8f, false); }
            }
            else if (anchorDist <= leash && !warpBlocked) { _warpBlockedSince = -1f; } // back within range / nav resolved

            float animSpeed = _agent.velocity.magnitude;
            bool isMoving = animSpeed > 0.25f;

            // Log (rate-limited) when the body moves far faster than it is driven.
            if (animSpeed > DriveSpeed * 2f + 1f && Time.time - _velAnomalyLog > 2f)
            {
                _velAnomalyLog = Time.time;
                var anchorRef = CompanionRef?.Invoke();
                float anchorSep = anchorRef != null ? Vector3.Distance(transform.position, anchorRef.position) : -1f;
                CompanionRuntime.Log.LogWarning(
                    $"[VEL] anomaly: vel={animSpeed:F1} at drive speed {DriveSpeed:F1} — " +
                    $"desVel={_agent.desiredVelocity.magnitude:F1} destΔ={(spot - _lastDest).magnitude:F2} " +
                    $"anchorSep={anchorSep:F2} radius={_agent.radius:F2} avoid={_agent.obstacleAvoidanceType}");
            }

            // Facing: the combat target, else the face point, else the loaf spot, else the owner.
            Vector3 facePos = CombatTarget != null ? CombatTarget.position
                : idleHolding ? _facePoint
                : landed ? candidateDest : Target.position;
            Vector3 heading = facePos - transform.position;
            heading.y = 0f;
            Vector3 ownerDelta = Target.position - transform.position;
            ownerDelta.y = 0f;
            DriveFacingAndAnim(heading, heading.magnitude, isMoving, animSpeed, ownerDelta,
                CombatTarget == null && !idleHolding);

            if (Time.time - _diag > 2f)
            {
                _diag = Time.time;
                float af = _anim != null ? _anim.GetFloat("moveForward") : -99f;
                CompanionRuntime.Log.LogMessage(
                    $"[PUPPET] dist={ownerDist:F1} vel={animSpeed:F2} desVel={_agent.desiredVelocity.magnitude:F2} moving={isMoving} " +
                    $"mF={af:F2} rootMotion={_anim != null && _anim.applyRootMotion} y={transform.position.y:F2} path={_agent.pathStatus}");
            }
        }

        float _desyncLog, _roofLog;

        /**
         * Logs (rate-limited) when the body sits more than 5 m from its follow
         * post, with the goal, the combat target and the agent's state.
         */
        void ReconDesync(Transform goal)
        {
            // Only a follow post is checked, and logging is throttled to once per 2 s.
            if (FollowOverride == null || Time.time - _desyncLog < 2f) return;
            float sep = Vector3.Distance(transform.position, FollowOverride.position);
            if (sep <= 5f) return;
            _desyncLog = Time.time;
            bool agentOn = _agent != null && _agent.enabled;
            CompanionRuntime.Log.LogMessage(
                $"[DESYNC] sep={sep:F1}m puppet={transform.position.ToString("F1")} anchor={FollowOverride.position.ToString("F1")} " +
                $"goal='{(goal != null ? goal.name : "?")}' combatTarget={(CombatTarget != null ? CombatTarget.name : "none")} planted={_planted} " +
                $"agentOn={agentOn} path={(agentOn && _agent.isOnNavMesh ? _agent.pathStatus.ToString() : "n/a")}");
        }

        // Rig stabilization runs in LateUpdate so it acts on this frame's animated pose.
        void LateUpdate()
        {
            // Runs after Update has moved the body, so the pin and the OnAfterMove listeners see
            // its final position for the frame.
            _rig?.PinTick();
            OnAfterMove?.Invoke(this);
        }

        /**
         * Facing: turns toward the heading while there is somewhere to go;
         * otherwise, when eligible, lets the idle facing policy slowly re-aim
         * relative to the owner. Then feeds the locomotion animator parameters.
         */
        void DriveFacingAndAnim(Vector3 heading, float steerDist, bool isMoving, float animValue,
            Vector3 ownerDelta, bool idleReAimEligible)
        {
            // Turning toward the heading only happens when more than 2 m remain; closer than that
            // the idle policy or the previous facing holds, so the body does not spin when it
            // arrives.
            if (steerDist > 2f && heading.sqrMagnitude > 0.01f)
            {
                // Slerp rate 6 per second smooths turns; the result is renormalized because Slerp
                // between near-opposite vectors can shorten it.
                _faceDir = Vector3.Slerp(_faceDir, heading.normalized, Time.deltaTime * 6f).normalized;
                _idleFacing.Reset(); // moving supersedes the idle state machine
            }
            else if (idleReAimEligible)
            {
                var d = _idleFacing.Decide(_faceDir.x, _faceDir.z,
                    ownerDelta.x, ownerDelta.z, 40f, 8f,
                    1f, 120f);
                // RotateTowards needs a non-zero start vector; a near-zero facing is snapped to
                // the target instead.
                if (d.ReAim && _faceDir.sqrMagnitude > 1e-6f)
                {
                    // re-aim: slow rotation of the persisted facing toward the policy's target.
                    var target = new Vector3(d.DirX, 0f, d.DirZ);
                    _faceDir = Vector3.RotateTowards(_faceDir, target,
                        d.TurnRateDegPerSec * Mathf.Deg2Rad * Time.deltaTime, 0f).normalized;
                }
                else if (d.ReAim)
                {
                    _faceDir = new Vector3(d.DirX, 0f, d.DirZ); // facingDir≈0 branch: snap, no rotation from a zero vector
                }
                // No re-aim due this frame: _faceDir just persists.
            }
            else _idleFacing.Reset(); // re-arming needs a fresh settle

            // The yaw offset is undone after LookRotation so a model whose forward axis is not +Z
            // still faces _faceDir; turning is capped at 540°/s.
            if (_faceDir.sqrMagnitude > 0.01f)
            {
                float yaw = float.IsNaN(YawOffset) ? Cfg.ModelYawOffset : YawOffset;
                var rot = Quaternion.LookRotation(_faceDir, Vector3.up) * Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
                transform.rotation = Quaternion.RotateTowards(transform.rotation, rot, 540f * Time.deltaTime);
            }

            if (_anim != null)
            {
                _anim.SetBool("IsMoving", isMoving);
                // Speed fed to the animator is clamped to 0..3 and forced to 0 when not moving, so
                // jitter under 0.25 m/s does not play the walk.
                _anim.SetFloat("moveForward", isMoving ? Mathf.Clamp(animValue, 0f, 3f) : 0f);
                _anim.SetFloat("moveSide", 0f); // body faces its motion — no strafe
            }
        }

        /// DIAG: over 60 frames, measure how far each child transform drifts
        /// relative to the body, then log the ancestry of the top drifter.
        public void FindDrift() => StartCoroutine(DriftScan());
        IEnumerator DriftScan()
        {
            var all = GetComponentsInChildren<Transform>(true);
            var start = all.Select(t => transform.InverseTransformPoint(t.position)).ToArray();
            var maxd = new float[all.Length];
            for (int f = 0; f < 60; f++)
            {
                for (int c = 0; c < all.Length; c++)
                {
                    float d = Vector3.Distance(transform.InverseTransformPoint(all[c].position), start[c]);
                    if (d > maxd[c]) maxd[c] = d;
                }
                yield return null;
            }
            var index = new Dictionary<Transform, int>();
            for (int g = 0; g < all.Length; g++) index[all[g]] = g;
            // First() throws on an empty array, but the array always contains at least the body's
            // own transform.
            int top = Enumerable.Range(0, all.Length).OrderByDescending(i => maxd[i]).First();
            CompanionRuntime.Log.LogMessage("[DRIFT] ancestry of top drifter (the root-motion bone = where drift jumps up):");
            for (var k = all[top]; k != null; k = k.parent)
            {
                float drift = index.TryGetValue(k, out int m) ? maxd[m] : -1f;
                CompanionRuntime.Log.LogMessage($"[DRIFT]   '{k.name}' drift={drift:F2}m");
                // Stops at the body so the ancestry list does not climb into the scene hierarchy
                // above it.
                if (k == transform) break;
            }
        }

        /** DirectDrive: with no navmesh under the goal the agent cannot move the body, so
         * disable it, step the transform toward the goal at drive speed and ground it by
         * raycast. The agent re-arms in Update once the navmesh is back. */
        void DirectDrive(Vector3 targetPos, bool combat)
        {
            if (_agent.enabled)
            {
                _agent.enabled = false;
                CompanionRuntime.Log.LogMessage("[PUPPET] direct-drive: no baked navmesh at the goal — transform drive with raycast grounding (agent re-arms when mesh returns).");
            }
            Vector3 pos = transform.position;
            Vector3 toGoal = targetPos - pos;
            toGoal.y = 0f;
            float goalDist = toGoal.magnitude;
            // In combat DirectDrive stops at 90% of AttackRange, so the body ends up just inside
            // attack reach.
            float stopAt = combat ? Cfg.AttackRange * 0.9f : StopDistance;
            float speed = goalDist > stopAt ? DriveSpeed : 0f;
            if (speed > 0f)
                pos += toGoal.normalized * Mathf.Min(speed * Time.deltaTime, goalDist);
            float ground = GroundY(pos);
            // Snap to large height changes, smooth small ones.
            pos.y = Mathf.Abs(ground - pos.y) > 1.5f ? ground : Mathf.Lerp(pos.y, ground, Time.deltaTime * 10f);
            transform.position = pos;
            Vector3 ownerDelta = Target != null ? Target.position - pos : Vector3.zero;
            ownerDelta.y = 0f;
            DriveFacingAndAnim(toGoal, goalDist, speed > 0f, speed, ownerDelta, !combat && Target != null);
            if (Time.time - _diag > 2f)
            {
                _diag = Time.time;
                CompanionRuntime.Log.LogMessage(
                    $"[PUPPET] direct-drive: goalDist={goalDist:F1} speed={speed:F1} y={transform.position.y:F2} " +
                    $"anchor={(FollowOverride != null ? FollowOverride.position.ToString("F1") : "none")}");
            }
        }

        float GroundY(Vector3 at)
        {
            // The ray starts 2 m above and reaches 8 m, so it covers ground from 2 m above to 6 m
            // below; on a miss the height stays unchanged.
            if (!Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 8f, Global.LargeEnvironmentMask))
                return at.y;
            return hit.point.y;
        }

        public void PlaceAt(Vector3 spot)
        {
            // Disabled before moving, then re-enabled only where navmesh exists within 1.5 m;
            // otherwise Update continues in DirectDrive.
            _agent.enabled = false;
            spot.y = GroundY(spot); // snap to the ground below
            transform.position = spot;
            if (NavProbe.SampleAtFeet(spot, 1.5f, out _))
            {
                _agent.enabled = true;
                if (!_agent.isOnNavMesh) _agent.Warp(spot);
            } // else direct-drive: no baked navmesh there
            // Resets the warp cooldown so a placement is not immediately followed by a re-place or
            // leash warp.
            _warpCd = Time.time;
            CompanionRuntime.Log.LogMessage($"[PUPPET] placed at {spot.ToString("F1")} (onMesh={_agent.enabled}).");
        }

        /// DIAG: log the companion's world position each frame for 90 frames.
        public void DumpPositions() => StartCoroutine(PosDump());
        IEnumerator PosDump()
        {
            for (int i = 0; i < 90; i++)
            {
                var p = transform.position;
                var ap = _agent != null ? _agent.nextPosition : p;
                CompanionRuntime.Log.LogMessage(
                    $"[POS] f{i} tf=({p.x:F2},{p.z:F2}) gap={Vector3.Distance(p, ap):F2} rotY={transform.eulerAngles.y:F0} " +
                    $"vel={(_agent != null ? _agent.velocity.magnitude : 0f):F2} stop={_agent != null && _agent.isStopped} " +
                    $"mF={(_anim != null ? _anim.GetFloat("moveForward") : -1f):F1}");
                yield return null;
            }
        }
        void Idle()
        {
            if (_anim != null) { _anim.SetBool("IsMoving", false); _anim.SetFloat("moveForward", 0f); }
        }

        public void GraceLeash(float seconds)
        {
            // A non-positive duration is ignored and any existing grace is kept.
            if (seconds > 0f) _leashGraceUntil = Time.time + seconds;
        }

        /** Hold station facing a point for `seconds` (no window if seconds <= 0). */
        Vector3 _facePoint;
        float _faceUntil = -1f;

        public void FacePoint(Vector3 worldPos, float seconds)
        {
            _facePoint = worldPos;
            // A non-positive duration cancels any active face window.
            _faceUntil = seconds > 0f ? Time.time + seconds : -1f;
        }

        public void Resummon() => TryWarp(20f, true);

        /**
         * Recovery warp onto the target: force uses the given search radius; a
         * leash warp searches 1.5 m and widens to 3 m once it has been blocked
         * for more than 6 s.
         */
        private void TryWarp(float searchRadius, bool force)
        {
            if (_agent == null || Target == null) return;
            // Example: a leash warp samples 1.5 m; once it has been blocked for more than 6 s it
            // samples 3 m. A forced warp uses the radius it is given, 20 m for Resummon.
            float radius = force ? searchRadius : (_warpBlockedSince >= 0f && Time.time - _warpBlockedSince > 6f ? 3f : 1.5f);
            if (NavProbe.SampleAtFeet(Target.position, radius, out var snap))
            {
                _agent.Warp(snap);
                _warpCd = Time.time; _warpBlockedSince = -1f;
                CompanionRuntime.Log.LogMessage($"[PUPPET] warped to player (force={force}) spot={snap.ToString("F1")} Δy={snap.y - Target.position.y:+0.0}");
            }
            else if (force)
            {
                CompanionRuntime.Log.LogWarning("[PUPPET] resummon: no navmesh near the player to warp onto.");
            }
            else if (_warpBlockedSince < 0f)
            {
                // Logged once per blocked stretch; persistent blocks widen the search (see above).
                _warpBlockedSince = Time.time;
                CompanionRuntime.Log.LogMessage("[PUPPET] leash-warp blocked: no navmesh at the player's feet (r=1.5m); retrying (widens to 3m after 6s).");
            }
        }
    }
}
