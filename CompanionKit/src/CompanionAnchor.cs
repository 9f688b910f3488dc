using System;
using System.Collections.Generic;
using CompanionKit.Core;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// The companion anchor: a real character created through the game's own network
    /// instantiate and driven by the game's own AI. It follows the player and is leashed back
    /// when it falls too far behind. It releases stale combat locks, stays glued to the
    /// companion's visible body and respawns after a delay when it dies.
    ///
    /// Only the master client (or an offline session) spawns it. When AnchorLinkSummonSlot is
    /// on, it is instantiated on the player's UID as its summon channel. Otherwise an empty
    /// channel is used.
    /// </summary>
    public sealed class CompanionAnchor
    {
        /// <summary>Character instantiation type passed to the network instantiate (network-owned).</summary>
        private const int InstantiationTypeNetwork = 3;

        private readonly ICompanionSettings _cfg;
        /// <summary>
        /// With no injected settings, every read falls back to the shared defaults, so Cfg is never
        /// null.
        /// </summary>
        private ICompanionSettings Cfg { get { return _cfg ?? CompanionRuntime.DefaultSettings; } }

        // Log prefixes are computed per call from the injected settings.
        private string TagAnchor { get { return CompanionRuntime.Tag("ANCHOR", Cfg); } }
        private string TagGlue { get { return CompanionRuntime.Tag("GLUE", Cfg); } }

        // Collaborators.
        private readonly AnchorStats _stats;
        private readonly AnchorDressing _dressing;

        public System.Action OnAnchorDeath;       // row releases its binding here
        public System.Action OnAnchorCriticallyHurt; // the autoheal trigger

        private float _deadUntil;
        private bool _critFired;
        private bool _wasInCombat;
        private float _leashReconAt;

        // ---- Anchor -> body glue. ----
        private bool _glueWasEngaged;
        private bool _agentWarpNoted;
        private float _glueJumpLog;
        // ---- One lock, one fight: the lock this anchor asserted itself. ----
        private Character _assertedLock;
        private float _unifyLogAt;
        private Character _unifySkipLogged;

        // Previous health sample for the out-of-combat drift watchdog.
        private float _lastHp;
        private float _hpDriftLogAt;
        private CompanionBody _body;

        public CompanionAnchor(ICompanionSettings cfg = null)
        {
            _cfg = cfg;
            _stats = new AnchorStats(() => Current, () => Cfg);
            _dressing = new AnchorDressing(() => Current, () => Cfg);
            _physics = new AnchorPhysics(() => Current, () => Cfg);
        }

        public Character Current { get; private set; }
        public bool HasLiveAnchor { get { return Current != null && Current.Alive; } }

        private CharacterAI _cachedAi;
        public CharacterAI AI
        {
            // Cached held-reference read (never a per-tick GetComponent).
            get
            {
                // Unity's overloaded == makes a destroyed component compare equal to null, so a
                // cache that went stale is fetched again from Current.
                if (_cachedAi == null)
                    _cachedAi = Current != null ? Current.GetComponent<CharacterAI>() : null;
                return _cachedAi;
            }
        }
        private readonly AnchorPhysics _physics;

        /// <summary>Wire this anchor to a row's movement body.</summary>
        public void AttachBody(CompanionBody body)
        {
            // Re-attaching the same body returns early, so GlueTick is never subscribed twice to
            // one body's OnAfterMove.
            if (ReferenceEquals(_body, body))
                return;
            // A different body replaces the old one: the old subscription and CompanionRef are
            // dropped before the new ones are wired.
            DetachBody();
            _body = body;
            if (body != null)
            {
                body.OnAfterMove += GlueTick;
                // The body reads the anchor's transform through this delegate. It yields null
                // whenever the anchor is dead or absent, so the body never holds a stale
                // transform.
                body.CompanionRef = AnchorTransformOrNull;
            }
        }

        public void DetachBody()
        {
            if (_body == null)
                return;
            _body.OnAfterMove -= GlueTick;
            // Delegate equality compares the target and the method, so this clears CompanionRef
            // only while it still points at this anchor's AnchorTransformOrNull. A reference set
            // by someone else is left alone.
            if (_body.CompanionRef == (Func<Transform>)AnchorTransformOrNull)
                _body.CompanionRef = null;
            _body = null;
        }

        private Transform AnchorTransformOrNull()
        {
            if (!HasLiveAnchor)
                return null;
            return Current.transform;
        }

        public void Upkeep(Character player, MonoBehaviour host, bool bodyFighting)
        {
            if (player == null)
                return;
            // A bogus player position must never drive an anchor teleport or a lock sweep.
            if (!CompanionRuntime.IsSanePosition(player.transform.position))
                return;
            // A live anchor is maintained and the method returns. The spawn path below runs only
            // when there is no live anchor.
            if (HasLiveAnchor)
            {
                _physics.Sync();
                float playerDist = Vector3.Distance(Current.transform.position, player.transform.position);

                // ---- Combat cycle: a lock on an enemy beyond the combat leash is stale;
                //      release it so the anchor's AI leaves combat. ----
                CharacterAI ai = AI;
                Character lockedEnemy = LockedEnemy(ai);
                float enemyDist = lockedEnemy != null
                    ? Vector3.Distance(Current.transform.position, lockedEnemy.transform.position)
                    : -1f;
                // A lock farther away than CombatLeashDistance counts as stale. It is released on
                // both sides, and lockedEnemy is nulled so that inCombat below no longer counts
                // it.
                if (lockedEnemy != null
                    && enemyDist > Cfg.CombatLeashDistance)
                {
                    CompanionRuntime.Log.LogMessage(string.Format(
                        "{0} stale combat lock: '{1}' is {2:F0}m from the anchor — releasing both sides (bug-4 fix).",
                        TagAnchor, lockedEnemy.Name, enemyDist));
                    // Only a lock this anchor asserted is forgotten here, so a later UnifyLock on
                    // the same target writes it again.
                    if (_assertedLock == lockedEnemy)
                        _assertedLock = null;
                    CalmAnchor(ai);
                    lockedEnemy = null;
                }
                // Either the game's own combat flag or a live lock within the leash puts the
                // anchor in combat.
                bool inCombat = Current.InCombat || lockedEnemy != null;
                // Predicate lives in the pure CompanionKit.Core.AnchorGlue.Engaged.
                bool gluing = AnchorGlue.Engaged(Cfg.GlueMode, true, inCombat || bodyFighting);
                if (lockedEnemy != null)
                    player.AddCombatEngagement(lockedEnemy); // relay the anchor's fight onto the player

                // Tighter leash on follow, looser in combat.
                float leash = inCombat ? Cfg.CombatLeashDistance : Cfg.AnchorLeashDistance;
                // Logged only on transitions, not every tick.
                if (inCombat != _wasInCombat)
                {
                    _wasInCombat = inCombat;
                    CompanionRuntime.Log.LogMessage(string.Format(
                        "{0} combat {1}: {2} playerDist={3:F1} glued={4}",
                        TagAnchor, inCombat ? "ENTER" : "EXIT", DescribeAI(), playerDist, gluing));
                }

                // While fighting, the anchor may fall behind beyond the follow leash; note it at most every 3 s.
                if (!gluing && inCombat && playerDist > Cfg.AnchorLeashDistance
                    && Time.time - _leashReconAt > 3f)
                {
                    _leashReconAt = Time.time;
                    CompanionRuntime.Log.LogMessage(string.Format(
                        "{0} {1:F0}m behind the player but fighting ({2}) — leash relaxed to {3:F0}m.",
                        CompanionRuntime.Tag("ANCHOR-RECON", Cfg), playerDist, DescribeAI(), leash));
                }

                // Beyond the active leash (AnchorLeashDistance out of combat, CombatLeashDistance
                // in combat) the anchor is recalled. An anchor in combat is calmed first so its AI
                // does not chase back toward the old enemy.
                if (!gluing && playerDist > leash)
                {
                    // The anchor lets go of its fight before the recall.
                    if (inCombat)
                    {
                        CompanionRuntime.Log.LogMessage(string.Format(
                            "{0} player left the fight ({1:F0}m away) — calming the anchor and recalling it (bug-4 fix).",
                            TagAnchor, playerDist));
                        CalmAnchor(ai);
                    }
                    // The target is 0.5 m in front of the player. If no nav point lies within 1.5
                    // m, no teleport happens this tick and the next Upkeep tries again.
                    Vector3 target = player.transform.position + player.transform.forward * 0.5f;
                    // Snap to the nav surface at the target; no walkable point means no teleport.
                    if (NavProbe.SampleAtFeet(target, 1.5f, out Vector3 navTarget))
                        Current.Teleport(navTarget, Quaternion.identity);
                }

                // Out-of-combat health drop watchdog: logged with the active status effects,
                // at most every 5 s.
                float hpNow = Current.Stats.CurrentHealth;
                float hpMax = Current.Stats.MaxHealth;
                // _lastHp is 0 right after a spawn, so the first sample never counts as a drop. A
                // drop of more than 0.25 per tick, out of combat, is logged at most once every 5
                // s. For example, 50.0 -> 49.5 is logged, but 50.0 -> 49.8 is not.
                if (_lastHp > 0f && hpNow < _lastHp - 0.25f && !inCombat && Time.time - _hpDriftLogAt > 5f)
                {
                    _hpDriftLogAt = Time.time;
                    string effects = "none";
                    // Probing status effects must never break Upkeep, so any failure becomes part
                    // of the log text.
                    try
                    {
                        StatusEffectManager sem = Current.StatusEffectMngr;
                        if (sem != null && sem.Statuses != null && sem.Statuses.Count > 0)
                        {
                            List<string> names = new List<string>();
                            foreach (StatusEffect s in sem.Statuses)
                                if (s != null) names.Add(s.IdentifierName);
                            if (names.Count > 0) effects = string.Join(",", names.ToArray());
                        }
                    }
                    catch (Exception ex) { effects = "probe-failed:" + ex.Message; }
                    CompanionRuntime.Log.LogMessage(string.Format(
                        "{0} hp drift OUT OF COMBAT: {1:F1} -> {2:F1} ({3:F1}); statuses=[{4}]",
                        TagAnchor, _lastHp, hpNow, hpNow - _lastHp, effects));
                }
                // The sample is updated every tick, even when nothing is logged, so each drift is
                // measured against the previous tick only.
                _lastHp = hpNow;

                // Hysteresis: the event fires once when health falls below 20 % of max. It is
                // re-armed only above 50 %. With max 100 it fires at 19, stays quiet through any
                // dip between 20 and 50, and re-arms at 51. A zero max never fires.
                if (!_critFired && hpMax > 0f && hpNow < 0.2f * hpMax)
                {
                    _critFired = true;
                    if (OnAnchorCriticallyHurt != null) OnAnchorCriticallyHurt();
                }
                else if (_critFired && hpMax > 0f && hpNow > 0.5f * hpMax)
                {
                    _critFired = false;
                }
                return;
            }

            // A non-null but dead Current means HandleDeath has not run yet, or the object is
            // still being destroyed, so no second anchor may be spawned next to it.
            if (Current != null)
                return; // anchor exists but currently dead/destroyed (respawn pending)
            // Respawn waits until the AnchorRespawnSeconds delay set in HandleDeath has passed.
            if (Time.time < _deadUntil)
                return;

            Spawn(player, host, Cfg.AnchorInvisible);
        }

        /// <summary>
        /// Creates the anchor character. A non-master client in a room never spawns one, so
        /// only one anchor exists per companion. Returns false when the engine call refuses.
        /// </summary>
        public bool Spawn(Character player, MonoBehaviour host, bool hide)
        {
            // Only the master client or an offline session spawns, so at most one networked anchor
            // exists per companion.
            if (PhotonNetwork.isNonMasterClientInRoom)
                return false;
            if (Current != null)
            {
                CompanionRuntime.Log.LogMessage(TagAnchor + " one already exists.");
                return false;
            }

            // Spawn on the nav surface in front of the player, else at the player's feet.
            Vector3 spawnPos = player.transform.position + player.transform.forward * 2f;
            if (NavProbe.SampleAtFeet(spawnPos, 2f, out Vector3 navSpawn)
                || NavProbe.SampleAtFeet(player.transform.position, 1.5f, out navSpawn))
            {
                spawnPos = navSpawn;
            }
            // With AnchorLinkSummonSlot on, the player's UID is the summon channel. Otherwise the
            // channel is the empty string.
            string slot = Cfg.AnchorLinkSummonSlot ? (string)player.UID : string.Empty;
            GameObject go;
            try
            {
                go = CharacterManager.Instance.InstantiateNetworkCharacter(
                    Cfg.GhostPrefabName, spawnPos, Quaternion.identity, InstantiationTypeNetwork, slot, null, -1);
            }
            catch (Exception ex)
            {
                CompanionRuntime.Log.LogWarning(TagAnchor + " spawn threw: " + ex);
                return false;
            }
            if (go == null) { CompanionRuntime.Log.LogWarning(TagAnchor + " spawn returned null."); return false; }

            Character ch = go.GetComponent<Character>();
            if (ch == null) { CompanionRuntime.Log.LogWarning(TagAnchor + " spawned object has no Character."); UnityEngine.Object.Destroy(go); return false; }
            // A negative lifetime keeps the character until it is destroyed explicitly.
            ch.Lifetime = -1f; // owner-persistent

            CharacterAI cai = go.GetComponent<CharacterAI>();
            // Follow is wired only when the prefab starts in AISWander. Any other initial state
            // leaves the anchor without a follow target.
            if (cai != null && cai.CurrentAiState is AISWander idle)
                idle.FollowTransform = player.transform;
            else
                CompanionRuntime.Log.LogWarning(TagAnchor + " expected AISWander as the initial state — follow not wired.");

            // HandleDeath is combined into the existing OnDeath rather than replacing it, so the
            // game's own death handlers still run.
            ch.OnDeath += HandleDeath;

            // Per-anchor state is reset together with Current, so the watchdog, crit gate, combat
            // log and asserted lock start fresh for the new character.
            Current = ch;
            _cachedAi = cai;
            _lastHp = 0f;
            _critFired = false;
            _wasInCombat = false;
            _assertedLock = null;
            _agentWarpNoted = false;
            _dressing.ResetVoiceSource();

            // All readiness coroutines need a host. Without one, the physics stamp, hiding, weapon
            // neutering and muting are all skipped. The health bar config is still applied.
            if (host != null)
            {
                host.StartCoroutine(_physics.StampWhenReady(ch));
            }

            // Invisibility is opt-in.
            if (hide && host != null)
            {
                host.StartCoroutine(_dressing.HideSweep(ch));
            }

            // Unless configured otherwise, the anchor's weapon is neutered so it deals no damage.
            if (!Cfg.AnchorDealsDamage && host != null)
                host.StartCoroutine(_dressing.NeuterWeaponWhenReady(ch));

            // With a species voice configured, the anchor's own vocals are muted.
            if (Cfg.SpeciesVoice && host != null)
                host.StartCoroutine(_dressing.MuteSweep(ch));

            _dressing.ApplyHealthBarConfig(ch);

            CompanionRuntime.Log.LogMessage(string.Format(
                "{0} spawned (hp={1:F0}, linked={2}, invisible={3}).", TagAnchor,
                ch.Stats != null ? ch.Stats.CurrentHealth : -1f, Cfg.AnchorLinkSummonSlot, hide));
            return true;
        }

        private void HandleDeath()
        {
            CompanionRuntime.Log.LogMessage(string.Format(
                "{0} anchor died — auto-respawn in {1:F0}s.", TagAnchor, Cfg.AnchorRespawnSeconds));
            // The respawn deadline is set before Current is cleared, so the next Upkeep sees
            // Current == null and waits until the deadline.
            _deadUntil = Time.time + Cfg.AnchorRespawnSeconds;
            Character dead = Current;
            // Current is cleared before destroy and before the OnAnchorDeath callback, so
            // listeners already see no anchor. The dead character is kept locally for the death
            // vocal and destroy.
            Current = null;
            _cachedAi = null;
            _assertedLock = null;
            _stats.ForgetAnchor();
            _physics.Forget();
            _dressing.PlayDeathVocal(dead);
            _dressing.ResetVoiceSource();
            if (dead != null)
            {
                // Destroy failures are swallowed, so the death bookkeeping and OnAnchorDeath still
                // complete.
                try { dead.StartDestroy(); } catch { }
            }
            if (OnAnchorDeath != null) OnAnchorDeath();
        }

        /// <summary>The enemy the anchor's targeting system has locked, if alive (null otherwise).</summary>
        private static Character LockedEnemy(CharacterAI ai)
        {
            // A dead locked character is treated as no lock at all.
            Character locked = ai != null && ai.TargetingSystem != null ? ai.TargetingSystem.LockedCharacter : null;
            return locked != null && locked.Alive ? locked : null;
        }

        /// <summary>
        /// Calm the anchor: drop the asserted-lock bookkeeping, the anchor's own lock and any
        /// living AI's lock on the anchor, and return the anchor's AI to AISWander when it is in
        /// combat.
        /// </summary>
        public void Calm()
        {
            ClearAssertedLock();
            _unifySkipLogged = null;
            if (HasLiveAnchor)
                CalmAnchor(AI);
        }

        private void CalmAnchor(CharacterAI ai)
        {
            try
            {
                if (ai != null && ai.TargetingSystem != null)
                {
                    ai.TargetingSystem.SetLockingPoint(null);
                    // Only an AI in combat is switched. State index 0 is used as AISWander, so
                    // this relies on the prefab's AiStates order.
                    if (ai.CurrentAiState is AISCombat)
                        ai.SwitchAiState(0); // AISWander — the follow/hover state (explicit index, no constructor magic)
                }
                // Release the reciprocal locks of living AIs that are locked onto the anchor.
                DictionaryExt<string, Character> chars = CharacterManager.Instance != null ? CharacterManager.Instance.Characters : null;
                if (chars != null)
                {
                    for (int i = 0; i < chars.Count; i++)
                    {
                        Character c = chars.Values[i];
                        // The anchor itself is skipped, and only living AIs whose lock points at
                        // the anchor are released.
                        if (c == null || !c.IsAI || !c.Alive || c == Current) continue;
                        CharacterAI cai = c.GetComponent<CharacterAI>();
                        if (cai == null || cai.TargetingSystem == null) continue;
                        if (cai.TargetingSystem.LockedCharacter != Current) continue;
                        cai.TargetingSystem.SetLockingPoint(null);
                        CompanionRuntime.Log.LogMessage(TagAnchor + " released '" + c.Name + "'s reciprocal lock on the anchor.");
                    }
                }
            }
            catch (Exception ex) { CompanionRuntime.Log.LogWarning(TagAnchor + " calm failed: " + ex.Message); }
        }

        /// <summary>
        /// Combat pin: while the body holds the fight, the anchor stays at the puppet. When the
        /// anchor has drifted past the pin distance it is teleported onto the puppet's
        /// nav-sampled feet (or the puppet position itself when no nav point is found).
        /// </summary>
        public void PinTo(Vector3 puppetPos)
        {
            if (!HasLiveAnchor)
                return;
            // Within 4 m no teleport happens. For example, a 3.9 m drift is left to the AI, while
            // 4.1 m snaps onto the puppet.
            const float pinTeleport = 4f;
            Vector3 anchorPos = Current.transform.position;
            if (Vector3.Distance(anchorPos, puppetPos) <= pinTeleport)
                return;
            // Nav sampling looks within 1.5 m of the puppet. With no hit, the raw puppet position
            // is used.
            Vector3 pinPos = NavProbe.SampleAtFeet(puppetPos, 1.5f, out Vector3 navPin) ? navPin : puppetPos;
            Current.Teleport(pinPos, Quaternion.identity);
            CompanionRuntime.Log.LogMessage(TagAnchor + " combat pin: anchor -> puppet at " + pinPos.ToString("F1") + " (bug-3 fix).");
        }

        /// <summary>
        /// Runs after each body move: decides (in the pure CompanionKit.Core.AnchorGlue) whether
        /// and how the anchor follows the body, then sets its pose, teleports it or warps its
        /// nav agent to the weld position behind the body.
        /// </summary>
        public void GlueTick(CompanionBody body)
        {
            if (body == null)
                return;
            _physics.Sync();

            bool anchorLive = HasLiveAnchor;
            CharacterAI ai = anchorLive ? AI : null;
            // Combat counts from either side: the body's target or the anchor's own live lock.
            bool combat = body.CombatTarget != null || (anchorLive && LockedEnemy(ai) != null);

            // ---- Glue policy (predicate in the pure CompanionKit.Core.AnchorGlue). ----
            bool engaged = AnchorGlue.Engaged(Cfg.GlueMode, true, combat);
            // Engage and release are logged only on change.
            if (engaged != _glueWasEngaged)
            {
                _glueWasEngaged = engaged;
                CompanionRuntime.Log.LogMessage(string.Format("{0} {1} (mode={2}, combat={3}).",
                    TagGlue, engaged ? "engaged" : "released", Cfg.GlueMode, combat));
            }

            Vector3 bodyPos = body.transform.position;
            float glueDist = anchorLive ? Vector3.Distance(Current.transform.position, bodyPos) : 0f;
            CompanionKit.Core.AnchorGlueAction glueAction = AnchorGlue.Decide(
                Cfg.GlueMode, true, combat,
                anchorLive,
                !PhotonNetwork.isNonMasterClientInRoom,
                CompanionRuntime.IsSanePosition(bodyPos) && (!anchorLive || CompanionRuntime.IsSanePosition(Current.transform.position)),
                ai != null && ai.NavMeshAgent != null && ai.NavMeshAgent.updatePosition,
                glueDist);

            if (glueAction == AnchorGlueAction.None)
                return;

            // Body facing is the flat yaw basis.
            Vector3 bodyFacing = body.FacingDir;
            // The facing is flattened to yaw so the weld point and rotation ignore pitch. A
            // near-zero facing (squared length ≤ 1e-6) keeps the anchor's current rotation instead
            // of calling LookRotation with a zero vector.
            bodyFacing.y = 0f;
            float weldX, weldY, weldZ;
            AnchorGlue.WeldPosition(bodyPos.x, bodyPos.y, bodyPos.z, bodyFacing.x, bodyFacing.z, Cfg.GlueOffsetBehind,
                out weldX, out weldY, out weldZ);
            Vector3 want = new Vector3(weldX, weldY, weldZ);
            Quaternion q = bodyFacing.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(bodyFacing.normalized, Vector3.up)
                : Current.transform.rotation;

            switch (glueAction)
            {
                case AnchorGlueAction.Write:
                    Current.transform.SetPositionAndRotation(want, q);
                    // Resetting the note lets the next switch into agent-driven mode be logged
                    // again.
                    _agentWarpNoted = false; // in-close again: a later outer-mode flip logs afresh
                    break;
                case AnchorGlueAction.SafeTeleport:
                    // Close the gap as a local teleport; fall back to a plain transform write.
                    try { Current.Internal_SendTeleport(want, q); }
                    catch (Exception ex)
                    {
                        CompanionRuntime.Log.LogWarning(TagGlue + " Internal_SendTeleport failed ("
                            + ex.Message + ") — plain write instead.");
                        Current.transform.SetPositionAndRotation(want, q);
                    }
                    _agentWarpNoted = false;
                    // The physics body is re-synced after the jump so it matches the new transform
                    // this tick.
                    _physics.Sync();
                    // The gap-closing log is throttled to once every 2 s.
                    if (Time.time - _glueJumpLog > 2f)
                    {
                        _glueJumpLog = Time.time;
                        CompanionRuntime.Log.LogMessage(string.Format(
                            "{0} closed a {1:F1}m gap (collider-safe local move, no RPC).", TagGlue, glueDist));
                    }
                    break;
                case AnchorGlueAction.AgentWarp:
                    // The nav agent drives the transform here, so the agent is warped instead.
                    if (ai != null && ai.NavMeshAgent != null)
                        ai.NavMeshAgent.Warp(want);
                    // Logged once per entry into agent-driven mode.
                    if (!_agentWarpNoted)
                    {
                        _agentWarpNoted = true;
                        CompanionRuntime.Log.LogMessage(TagGlue
                            + " anchor AI is in far/inactive mode (agent drives the transform) — warping the agent instead of the transform.");
                    }
                    break;
            }
        }

        /// <summary>The lock this anchor asserted itself (null when none).</summary>
        public Character LastAssertedTarget { get { return _assertedLock; } }

        public void ClearAssertedLock() { _assertedLock = null; }

        public void UnifyLock(Character target)
        {
            CharacterAI ai = AI;
            // Already on target — no write, no log spam.
            bool onTarget = ai != null && ai.TargetingSystem != null && ai.TargetingSystem.LockedCharacter == target;
            if (!AnchorGlue.ShouldAssertLock(
                Cfg.UnifyTargets, target != null && target.Alive, HasLiveAnchor && ai != null, onTarget))
            {
                // A target the anchor already locked by itself is logged once per target, not once
                // per call.
                if (onTarget && target != null
                    && _unifySkipLogged != target)
                {
                    _unifySkipLogged = target;
                    CompanionRuntime.Log.LogMessage(TagGlue + " anchor already locked onto '" + target.Name + "' by itself — no unify write needed.");
                }
                return;
            }
            // A target beyond the combat leash is refused. Upkeep would release such a lock as
            // stale on its next tick anyway.
            if (Vector3.Distance(Current.transform.position, target.transform.position) > Cfg.CombatLeashDistance)
            {
                // _unifySkipLogged holds the last target logged, so each refusal reason is logged
                // once per target until the target changes or Calm clears it.
                if (_unifySkipLogged != target)
                {
                    _unifySkipLogged = target;
                    CompanionRuntime.Log.LogMessage(TagGlue + " unify refused: '" + target.Name + "' is beyond the combat leash — stale, not a live fight (session-27 fix).");
                }
                return;
            }
            try
            {
                // A target without a LockingPoint cannot be locked.
                if (target.LockingPoint == null)
                {
                    if (_unifySkipLogged != target)
                    {
                        _unifySkipLogged = target;
                        CompanionRuntime.Log.LogWarning(TagGlue + " unify skipped: '" + target.Name + "' has no LockingPoint — the anchor cannot lock it.");
                    }
                    return;
                }
                if (ai.TargetingSystem == null)
                    return;
                ai.TargetingSystem.SetLockingPoint(target.LockingPoint);
                // The combat state is found by type, not a fixed index. If no AISCombat state
                // exists, only the lock is set.
                if (!(ai.CurrentAiState is AISCombat))
                {
                    int combat = FindCombatStateIndex(ai);
                    if (combat >= 0)
                        ai.SwitchAiState(combat);
                }
                // Recording the assertion lets Upkeep forget it when it releases this lock as
                // stale.
                _assertedLock = target;
                // Successful unifications are logged at most once every 2 s.
                if (Time.time - _unifyLogAt > 2f)
                {
                    _unifyLogAt = Time.time;
                    CompanionRuntime.Log.LogMessage(TagGlue + " anchor lock unified onto '" + target.Name + "' (pet's combat target).");
                }
            }
            catch (Exception ex) { CompanionRuntime.Log.LogWarning(TagGlue + " lock unify failed: " + ex.Message); }
        }

        private static int FindCombatStateIndex(CharacterAI ai)
        {
            AIState[] states = ai != null ? ai.AiStates : null;
            if (states == null)
                return -1;
            for (int i = 0; i < states.Length; i++)
                if (states[i] is AISCombat)
                    return i;
            return -1;
        }

        private string DescribeAI()
        {
            try
            {
                if (!HasLiveAnchor) return "no-anchor";
                CharacterAI ai = Current.GetComponent<CharacterAI>();
                if (ai == null) return "no-CharacterAI";
                string state = ai.CurrentAiState != null ? ai.CurrentAiState.GetType().Name : "none";
                Character enemy = ai.TargetingSystem != null ? ai.TargetingSystem.LockedCharacter : null;
                return "state=" + state + " locked=" + (enemy != null ? enemy.Name : "none");
            }
            catch (Exception ex) { return "ai-probe-failed:" + ex.Message; }
        }

        /// <summary>
        /// Applies the configured creature stats to the anchor. Caller owns logging.
        /// </summary>
        public void ApplyCreatureStats(CompanionKit.Core.CreatureAttributes eff)
        {
            _stats.ApplyCreatureStats(eff);
        }

        /// <summary>One-shot diagnostic dump of the anchor's creature stats.</summary>
        public void DumpCreatureStats()
        {
            _stats.DumpCreatureStats();
        }

        /// <summary>
        /// Applies the configured maximum health to the anchor. Caller owns gating and logging.
        /// </summary>
        public void ApplyVitals(float maxHealth)
        {
            _stats.ApplyVitals(maxHealth);
        }

        /// <summary>
        /// Applies a temperature drain of <paramref name="amount"/> to the anchor's health.
        /// </summary>
        public bool ApplyTemperatureDrain(float amount)
        {
            return _stats.ApplyTemperatureDrain(amount);
        }

        public string HealthSummary()
        {
            return _stats.HealthSummary(_critFired);
        }

        public bool TryGetHealth(out float current, out float max)
        {
            return _stats.TryGetHealth(out current, out max);
        }

        public bool Heal()
        {
            if (!_stats.Heal())
                return false;
            // A full heal always re-arms the critical-health event.
            _critFired = false;
            return true;
        }

        /// <summary>Raise the anchor's health by <paramref name="amount"/>; resets the
        /// crit-autoheal gate when it lifts the anchor back above the threshold.</summary>
        public bool HealAmount(float amount)
        {
            bool ok = _stats.HealAmount(amount, out bool liftedAboveCrit);
            // The crit gate is re-armed only when the heal actually lifted health above the
            // threshold reported by the stats helper.
            if (liftedAboveCrit)
                _critFired = false;
            return ok;
        }

        public bool SetHealth(float value)
        {
            bool ok = _stats.SetHealth(value, out bool liftedAboveCrit);
            if (liftedAboveCrit)
                _critFired = false;
            return ok;
        }

        /// <summary>
        /// Destroys the anchor and removes its death hook so that no respawn follows.
        /// </summary>
        public void DestroyCurrent()
        {
            // Without an anchor this is a no-op.
            if (Current == null) return;
            Character dying = Current;
            Current = null;
            _cachedAi = null;
            _assertedLock = null;
            _unifySkipLogged = null;
            _stats.ForgetAnchor();
            _physics.Forget();
            _dressing.ResetVoiceSource();
            _dressing.ResetBodySound();
            // Unhooking HandleDeath before destroying means no respawn deadline is set and
            // OnAnchorDeath does not fire. Upkeep will then spawn a new anchor as soon as
            // _deadUntil has passed.
            dying.OnDeath -= HandleDeath;
            try { dying.StartDestroy(); }
            catch (Exception ex) { CompanionRuntime.Log.LogWarning(TagAnchor + " destroy failed: " + ex.Message); }
            CompanionRuntime.Log.LogMessage(TagAnchor + " destroyed.");
        }

        // Physics-body collaborator pass-throughs.
        public void SyncPhysics() { _physics.Sync(); }
        public string PhysicsSummary() { return _physics.Dump(); }
        /// <summary>PhysicsSummary collapsed to the row tag's fragment.</summary>
        public string PhysicsFragment() { return _physics.Fragment(); }

        public void ApplyVoice(CompanionBody body)
        {
            _dressing.ApplyVoice(body);
        }
    }
}
