using System;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// Drives a companion's combat automation: acquire a target from its owner (the player it's bonded to)
    /// while they're in combat, path within attack range, and hit the opponent's own damage pipeline.
    /// </summary>
    public class CompanionCombat : MonoBehaviour
    {
        /// <summary>Fired when the acquired target is confirmed no longer alive.</summary>
        public System.Action OnEnemyDefeated;

        public CompanionAnchor Anchor;   // set externally to share the opponent lock with the anchor

        /// <summary>Per-entity command state (the passive flag and the commanded target), injected by the bond so
        /// every component on one pet shares one. Falls back to a private local instance only when unset —
        /// <see cref="St"/> logs once if it's ever needed so a missed injection is loud.</summary>
        public CommandStance Stance;

        /// <summary>Injected tuning; null falls back to <see cref="CompanionRuntime.DefaultSettings"/>.</summary>
        public ICompanionSettings Settings;

        private CommandStance _localStance;            // fallback only
        private bool _stanceFallbackWarned;

        /// <summary>Resolves the bond's owner. Null falls back to the first local character.</summary>
        public System.Func<Character> Owner;

        private CompanionBody _follower;

        private Animator _anim;
        private CharacterSoundManager _sound; // how the species vocalizes

        private float _nextScan, _nextAttack;
        private Character _target;

        /// <summary>Weapon posture: with this on, the pet draws its weapon in combat and sheathes when the
        /// fight ends.</summary>
        public bool WeaponPosture;

        private const float Knockback = 1.5f;

        private Character ResolveOwner()
        {
            if (Owner == null) return CharacterManager.Instance?.GetFirstLocalCharacter();
            return Owner();
        }

        private ICompanionSettings Cfg => Settings ?? CompanionRuntime.DefaultSettings;

        private string TagCombat => CompanionRuntime.Tag("PETCOMBAT", Cfg);

        private CommandStance St
        {
            get
            {
                if (Stance != null) return Stance;
                if (!_stanceFallbackWarned)
                {
                    _stanceFallbackWarned = true;
                    CompanionRuntime.Log.LogWarning(TagCombat + " no CommandStance injected — using a private local stance (AdoptBody should have injected the bond's stance; this masks a wiring bug).");
                }
                // Created lazily, once, and then reused. The warning is logged only on the first
                // fallback.
                return _localStance ?? (_localStance = new CommandStance());
            }
        }

        public void SetAttackProfile(CompanionKit.Core.CreatureAttributes eff)
        {
            if (eff != null && eff.HasDamage)
            {
                // The array is stored, not copied, so later changes to eff.Damage change future
                // hits.
                _dmgProfile = eff.Damage;
                _dmgProfileTotal = eff.DamageTotal;
                // If the profile ships no Impact, use the default knockback.
                _impact = eff.Impact > 0f ? eff.Impact : Knockback;
            }
            else
            {
                _dmgProfile = null;
                _dmgProfileTotal = 0f;
                _impact = Knockback;
            }
        }

        private float[] _dmgProfile;     // ordered like the DamageType enum (index = enum value); null -> flat Physical
        private float _dmgProfileTotal;

        /// <summary>The attack split across damage types by the species' profile. With no
        /// profile, the whole number is one flat hit.</summary>
        private DamageType[] BuildDamages(float total) => BuildDamagesFrom(_dmgProfile, _dmgProfileTotal, total);

        /// <summary>Static core — unit-testable without a character. Distributes a total across the given profile's
        /// types by weight, ordered by enum value; drops zero-weight entries.</summary>
        private static DamageType[] BuildDamagesFrom(float[] profile, float profileTotal, float total)
        {
            // Without a profile, or when its weights sum to zero or less, the whole amount becomes
            // one DamageType built from the total alone.
            if (profile == null || profileTotal <= 0f)
            {
                return new[] { new DamageType(total) };
            }
            // The resulting indices are cast straight to DamageType.Types, so the profile must
            // follow enum order. Entries that come out as zero or negative are dropped, which can
            // leave an empty array if every weight is zero.
            float[] parts = CompanionKit.Core.CreatureAttributes.DistributeTotal(profile, total, profile.Length);
            var dts = new System.Collections.Generic.List<DamageType>(3);
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] > 0f) dts.Add(new DamageType { Type = (DamageType.Types)i, Damage = parts[i] });
            }
            return dts.ToArray();
        }

        private void Start()
        {
            _follower = GetComponent<CompanionBody>();
            _anim = GetComponent<Animator>();
            _sound = GetComponent<CharacterSoundManager>();
            if (_anim != null)
            {
                // Attack1 is checked once here, so Attack never sets a trigger the controller
                // lacks. An animator swapped in later is not re-checked.
                foreach (var p in _anim.parameters)
                {
                    if (p.name == "Attack1") { _hasAttackAnim = true; break; }
                }
            }
        }
        private bool _hasAttackAnim;

        private void Update()
        {
            var owner = ResolveOwner();

            // Without an owner or a CompanionBody, the pet drops out of combat every frame.
            // _follower stays null for good if Start found no CompanionBody.
            if (owner == null || _follower == null)
            {
                Disengage();
                return;
            }

            // A confirmed kill: clear the dead target and report it.
            if (_target != null && !_target.Alive) { OnEnemyDefeated?.Invoke(); _target = null; }

            // PASSIVE (stay): never scan for or attack anything — return to the player.
            if (St.Passive)
            {
                if (_target != null || _follower.CombatTarget != null)
                {
                    Disengage();
                    Anchor?.Calm();
                    CompanionRuntime.Log.LogMessage(TagCombat + " stance: PASSIVE — returning to the player until re-engaged.");
                }
                return;
            }

            // ---------------------------------------------------------------
            // Pure-policy dispatch (CombatTargetPolicy): gather the engine's facts, ask the policy for a decision,
            // commit it.
            // ---------------------------------------------------------------
            if (Time.time - _nextScan > 0.3f)
            {
                _nextScan = Time.time;
                var commanded = St.CommandedTarget;
                var anchorCand = AnchorLockCandidate();
                var engaged = owner.EngagedCharacters;
                var nearestEngaged = NearestEngagedAI(owner, engaged);

                var facts = new CompanionKit.Core.CombatTargetFacts
                {
                    StancePassive = St.Passive,
                    CommandedExists = commanded != null,
                    CommandedDistance = commanded != null ? DistTo(commanded) : 0f,
                    // Identity, not just existence: a candidate equal to the last asserted lock is an echo.
                    AnchorDefendExists = anchorCand != null,
                    AnchorDefendIsEcho = anchorCand != null && anchorCand == Anchor?.LastAssertedTarget,
                    AnchorDefendDistance = anchorCand != null ? DistTo(anchorCand) : 0f,
                    PlayerInCombat = owner.InCombat && engaged != null,
                    PlayerEngagedExists = nearestEngaged != null,
                    PlayerEngagedDistance = nearestEngaged != null ? DistTo(nearestEngaged) : 0f,
                    AggroRange = Cfg.AggroRange,
                    CombatLeashDistance = Cfg.CombatLeashDistance,
                };
                var decision = CompanionKit.Core.CombatTargetPolicy.Decide(facts);
                if (decision.DropCommandedOrder) St.DropCommanded();
                switch (decision.Source)
                {
                    case CompanionKit.Core.CombatTargetSource.Commanded: _target = commanded; break;
                    case CompanionKit.Core.CombatTargetSource.AnchorDefend: _target = anchorCand; break;
                    case CompanionKit.Core.CombatTargetSource.PlayerEngaged: _target = nearestEngaged; break;
                    default: _target = null; break;
                }
                // Logs only when the chosen target changes. The second test also catches a
                // null-to-null change after Disengage has reset _prevHadTarget, so the next
                // acquisition is always logged.
                if (_target != _prevTarget || ((_target != null) != _prevHadTarget))
                {
                    CompanionRuntime.Log.LogMessage(TagCombat + " target: " + NameOf(_prevTarget) + " -> " + NameOf(_target) + " (" + decision.Reason + ", petPos=" + transform.position.ToString("F0") + ")");
                    _prevTarget = _target;
                    _prevHadTarget = _target != null;
                }
            }

            if (_target == null)
            {
                Disengage();
                return; // nothing engaged — follow as normal
            }

            // Take over the follower's chase (it otherwise drags us back toward the player as soon as we step out)
            _follower.CombatTarget = _target.transform;

            SetWeaponDrawn(true);

            // Engage the anchor on our lock too, so the anchor and the pet share one opponent.
            Anchor?.UnifyLock(_target);

            // Attack when in range
            float dist = Vector3.Distance(transform.position, _target.transform.position);
            // _nextAttack also holds the time of the last attack. With the default 1.4 s interval
            // and 2.6 m range, a pet standing in range hits about once every 1.4 s, rounded up to
            // the next frame.
            if (dist <= Cfg.AttackRange && Time.time - _nextAttack > Cfg.AttackInterval)
            {
                _nextAttack = Time.time;
                Attack(owner, _target);
            }
        }

        private float DistTo(Character c) => Vector3.Distance(transform.position, c.transform.position);
        private static string NameOf(Character c) => c != null ? c.Name : "none";

        /// <summary>The anchor AI's locked character as a lock candidate — only a live AI qualifies.</summary>
        private Character AnchorLockCandidate()
        {
            if (Anchor == null || !Anchor.HasLiveAnchor) return null;
            var ai = Anchor.AI;
            var locked = ai != null && ai.TargetingSystem != null ? ai.TargetingSystem.LockedCharacter : null;
            // Only a live AI counts as a lock candidate. A dead or player-controlled lock yields
            // null.
            if (locked == null || !locked.Alive || !locked.IsAI) return null;
            return locked;
        }

        /// <summary>Nearest live AI in the player's engaged set — the no-order fallback (the PlayerEngaged arm).</summary>
        private Character NearestEngagedAI(Character player, System.Collections.Generic.IList<Character> engaged)
        {
            if (engaged == null) return null;
            Character best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < engaged.Count; i++)
            {
                var ec = engaged[i];
                // The owner and any non-AI entries are skipped, so the pet never targets the
                // player or other players.
                if (ec == null || !ec.Alive || !ec.IsAI || ec == player) continue;
                float d = DistTo(ec);
                // The <= comparison means that on a distance tie, the later entry in the list
                // wins.
                if (d <= bestDist) { bestDist = d; best = ec; }
            }
            return best;
        }
        
        private void Attack(Character player, Character target)
        {
            if (_hasAttackAnim) _anim.SetTrigger("Attack1");
            if (Cfg.AttackVocals) PlayVocal(0);
            // one combined hit along the direction to the target
            Vector3 hitDir = (target.transform.position - transform.position).normalized;
            DealDamage(target, BaseDamage, hitDir);
        }

        private bool _vocalWarned;
        /// <summary>The pet's own attack vocalization from its species sound bank, played at its position.</summary>
        public void PlayVocal(int attackType)
        {
            if (_sound == null) return;
            // Only the first failure is logged. Every later call still tries the sound and fails
            // silently.
            try { Global.AudioManager.PlaySoundAtPosition(_sound.GetAttackSound(attackType), transform, 0f, 1f, 1f, 1f, 1f); }
            catch (Exception e) { if (!_vocalWarned) { _vocalWarned = true; CompanionRuntime.Log.LogWarning(TagCombat + " species attack vocal failed (won't retry-log): " + e.Message); } }
        }

        /// <summary>What the pet would attack right now: its auto-acquired target, else its commanded target.</summary>
        public Character CurrentTarget => _target;
        /// <summary>
        /// Falls back to the commanded target when no target is acquired, for example while
        /// passive.
        /// </summary>
        public Character SpecialAttackTarget => _target ?? St.CommandedTarget;

        /// <summary>The pet's effective attack damage: the species profile total when set, else the
        /// configured attack damage, times <see cref="DamageMultiplier"/> (never below zero).</summary>
        public float BaseDamage => (_dmgProfileTotal > 0f ? _dmgProfileTotal : Cfg.AttackDamage) * Mathf.Max(0f, DamageMultiplier);

        /// <summary>Deal native damage to any character with the species profile, through the damage pipeline
        /// when available; direct ReceiveHit fallback.</summary>
        public void DealDamage(Character target, float dmg, Vector3 dir) => DealDamageWith(target, dmg, dir, BuildDamages(dmg));

        /// <summary>As <see cref="DealDamage"/> with an explicit damage profile (index = DamageType enum),
        /// overriding the species profile. Same routing/fallback as DealDamage.</summary>
        public void DealDamageTyped(Character target, float dmg, Vector3 dir, float[] profile)
        {
            // The profile total is recomputed from the explicit weights, so an all-zero or null
            // profile falls back to one flat hit of dmg.
            float total = 0f;
            if (profile != null) for (int i = 0; i < profile.Length; i++) total += profile[i];
            DealDamageWith(target, dmg, dir, BuildDamagesFrom(profile, total, dmg));
        }

        /// <summary>
        /// Deal native damage to a character. Routes through the damage pipeline (<see cref="TryPipelineHit"/>);
        /// falls back to a direct ReceiveHit, attributed to the live anchor or else the owner, if the pipeline
        /// is unavailable.
        /// </summary>
        private void DealDamageWith(Character target, float dmg, Vector3 dir, DamageType[] damages)
        {
            var owner = ResolveOwner();
            bool anchorAlive = Anchor != null && Anchor.HasLiveAnchor;
            Character pipelineAttacker = anchorAlive ? Anchor.Current : owner;

            // After one failed pipeline attempt, _pipelineBroken stays set for the life of this
            // component. Every later hit then goes straight to ReceiveHit without trying
            // reflection again.
            if (!_pipelineBroken && TryPipelineHit(target, dir, damages))
            {
                // Let the target know the anchor hurt it.
                if (anchorAlive) target.SendMessage("CharHurt", Anchor.Current, SendMessageOptions.DontRequireReceiver);
                return;
            }
            // Fallback: direct ReceiveHit whenever the pipeline is unavailable.
            target.ReceiveHit((Weapon)null, dmg, dir, target.CenterPosition, 45f, 1f, pipelineAttacker, _impact);
        }

        /// <summary>
        /// Carrier for routing hits through the non-public <c>PunctualDamage.ActivateLocally</c>, invoked by
        /// reflection. Lazily created; returns false on any failure so the caller falls back.
        /// </summary>
        private PunctualDamage _hit;
        private System.Reflection.MethodInfo _activateLocally;
        private bool _pipelineBroken;   // set once a pipeline attempt fails → don't retry every frame
        private bool _loggedPipeline;

        private bool _weaponDrawn;

        private bool TryPipelineHit(Character target, Vector3 dir, DamageType[] damages)
        {
            try
            {
                // Created once, on the first hit. The component and the reflected method are
                // cached together, so a null method found here makes every later call return false
                // without adding another component.
                if (_hit == null)
                {
                    _hit = gameObject.AddComponent<PunctualDamage>();
                    _hit.NoDealer = true;
                    _hit.DamageAmplifiedByOwner = false;
                    _hit.HitInventory = false;
                    // Explicit empty AI damage list.
                    _hit.DamagesAI = new DamageType[0];
                    _activateLocally = typeof(PunctualDamage).GetMethod(
                        "ActivateLocally",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        null, new Type[] { typeof(Character), typeof(object[]) }, null);
                }
                // A missing method returns false without setting _pipelineBroken, so the caller
                // falls back on every hit while skipping the exception and the warning log.
                if (_activateLocally == null)
                {
                    return false;
                }
                // Damages and knockback are reassigned before each hit because the single cached
                // carrier is shared by species-profile hits and explicit-profile hits.
                _hit.Damages = damages;            // per-hit — the species' own damage types
                _hit.Knockback = _impact;          // per-pet impact
                // Per-hit args: [hitPosition, direction].
                _activateLocally.Invoke(_hit, new object[] { target, new object[] { transform.position, dir } });
                if (!_loggedPipeline) { _loggedPipeline = true; CompanionRuntime.Log.LogMessage(TagCombat + " dealing damage via DealHit pipeline (CombatHUD-visible)."); }
                return true;
            }
            catch (Exception e)
            {
                _pipelineBroken = true;
                CompanionRuntime.Log.LogWarning(TagCombat + " DealHit pipeline failed; using direct ReceiveHit instead: " + e.Message);
                return false;
            }
        }

        // ---- Weapon posture (combat draw/sheathe) ---------------------------------------------

        /// <summary>Draws the weapon while engaged and sheathes when done (<see cref="WeaponPosture"/>).</summary>
        private void SetWeaponDrawn(bool drawn)
        {
            // Posture changes only on a real transition, so calling this every frame is a no-op
            // after the first. With WeaponPosture off, nothing is signalled at all.
            if (!WeaponPosture || _anim == null || _weaponDrawn == drawn) return;
            _weaponDrawn = drawn;
            // Signaled through whichever animator parameters the controller has.
            foreach (var p in _anim.parameters)
            {
                if (p.name == "Sheathed") _anim.SetBool("Sheathed", !drawn);
                if (drawn && p.name == "Unsheathe") _anim.SetTrigger("Unsheathe");
                if (!drawn && p.name == "Sheathe") _anim.SetTrigger("Sheathe");
            }
            CompanionRuntime.Log.LogMessage(TagCombat + " weapon posture: " + (drawn ? "drawn" : "sheathed") + ".");
        }
        private void Disengage()
        {
            SetWeaponDrawn(false);
            // The grace leash and the run home apply only if a combat target was actually set.
            // Repeated Disengage calls while idle then don't keep re-arming the leash.
            if (_follower != null && _follower.CombatTarget != null)
            {
                // Run back to the player once the fight ends
                _follower.GraceLeash(Cfg.DisengageRunHomeSeconds);
                _follower.CombatTarget = null;
            }
            _target = null;
            _prevTarget = null;
            _prevHadTarget = false;
            // The asserted lock is cleared so that a stale lock is not later read as an echo.
            Anchor?.ClearAssertedLock();
        }

        /// <summary>Outgoing-damage multiplier over the base damage (negative values count as zero).</summary>
        public float DamageMultiplier = 1f;
        private Character _prevTarget;
        private bool _prevHadTarget;

        private float _impact = Knockback;
    }

    public static class CompanionRuntime
    {
        public static BepInEx.Logging.ManualLogSource Log;

        /// <summary>The runtime default settings, used by components that have none injected.</summary>
        public static ICompanionSettings DefaultSettings = new CompanionSettingsDefaults();

        /// <summary>Is this position a sane spot in the loaded world? Delegates to the shared
        /// <see cref="CompanionKit.Core.WorldPosition"/> helper.</summary>
        public static bool IsSanePosition(Vector3 p) =>
            CompanionKit.Core.WorldPosition.IsSane(p.x, p.y, p.z);

        /// <summary>
        /// Build a log tag, e.g. <c>Tag("PETCOMBAT", cfg)</c> → <c>"[PETCOMBAT/Dog]"</c> when the settings'
        /// LogTagSuffix is "Dog", else <c>"[PETCOMBAT]"</c>.
        /// </summary>
        public static string Tag(string name, ICompanionSettings cfg)
        {
            var suffix = cfg != null ? cfg.LogTagSuffix : null;
            // A null or empty suffix gives the bare tag.
            return !string.IsNullOrEmpty(suffix) ? "[" + name + "/" + suffix + "]" : "[" + name + "]";
        }
    }

    /// <summary>
    /// The default tuning table.
    /// </summary>
    public class CompanionSettingsDefaults : ICompanionSettings
    {
        public virtual float AttackDamage => 25f;
        public virtual float AttackInterval => 1.4f;
        public virtual float AggroRange => 12f;
        public virtual float AttackRange => 2.6f;
        public virtual float CombatLeashDistance => 40f;
        public virtual float DisengageRunHomeSeconds => 12f;
        public virtual bool AttackVocals => true;
        public virtual bool AnchorInvisible => true;
        public virtual bool AnchorShowHealthBar => false;
        public virtual bool AnchorLinkSummonSlot => true;
        public virtual float AnchorLeashDistance => 20f;
        public virtual float AnchorRespawnSeconds => 60f;
        public virtual bool AnchorDealsDamage => false;
        public virtual bool SpeciesVoice => true;
        public virtual CompanionKit.Core.AnchorGlueMode GlueMode => CompanionKit.Core.AnchorGlueMode.Mixed;
        public virtual float GlueOffsetBehind => 0.3f;
        public virtual bool UnifyTargets => true;
        public virtual string GhostPrefabName => "NewGhostOneHandedAlly";
        public virtual CompanionKit.Core.AnchorCollisionMode AnchorPlayerCollision => CompanionKit.Core.AnchorCollisionMode.NoCollider;
        public virtual float ModelYawOffset => 180f;
        public virtual float LoafDistanceMin => 2f;
        public virtual float LoafDistanceMax => 0f;
        public virtual float LoafRepickDistance => 3f;
        public virtual string LogTagSuffix => null;
    }
}
