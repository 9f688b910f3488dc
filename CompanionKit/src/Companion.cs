using System;
using UnityEngine;
using BepInEx.Configuration;
using CompanionKit.Core;

namespace CompanionKit
{
    /// <summary>
    /// A user-facing companion's runtime state. Owns the shared seams — <see cref="OwnerRef"/>, the
    /// <see cref="CommandStance"/>, and the player <see cref="CompanionAnchor"/> — that the body asks who to help,
    /// the in-world combat asks whom to shoot, and <see cref="Tick"/> asks where home is.
    /// </summary>
    public class Companion
    {
        public Companion(ICompanionSettings settings = null)
        {
            _settings = settings;
            _owner = new OwnerRef();
            Anchor = new CompanionAnchor(settings);
            Stance = new CommandStance();
        }

        /// <summary>
        /// Attach a puppet body to this companion: wire its owner, its anchor binding, and (optionally) its
        /// combat component. Returns that component (null when combat not requested).
        /// </summary>
        public CompanionCombat AdoptBody(CompanionBody body, bool enableCombat)
        {
            if (body == null)
            {
                return null;
            }

            Body = body;
            // Passes the method group, so the owner is resolved when it is needed rather than when
            // the body is adopted.
            body.Owner = _owner.Get;
            if (body.Settings == null)
            {
                body.Settings = _settings;
            }

            CompanionCombat combat = null;
            if (enableCombat)
            {
                combat = body.gameObject.AddComponent<CompanionCombat>();
                combat.Anchor = Anchor;
                combat.Stance = Stance;
                combat.Settings = _settings;
                combat.Owner = _owner.Get;
            }
            // The body FOLLOWS the anchor.
            Anchor.AttachBody(body);
            return combat;
        }

        /// <summary>
        /// Per-frame coordination: upkeep of the anchor at the given <paramref name="host"/>, applying the anchor's
        /// voice settings to the body, pointing the body's follow override at the live anchor (none in the
        /// follow glue mode), and, in the pin glue mode while engaged, pinning the anchor at the body.
        /// </summary>
        public void Tick(Character player, MonoBehaviour host)
        {
            if (Body == null)
            {
                return; // no body yet (build not complete)
            }

            // Engagement is sampled once, before Upkeep, and passed to Upkeep.
            bool engaged = Body.CombatTarget != null;
            Anchor.Upkeep(player, host, engaged);
            Anchor.ApplyVoice(Body);
            // The body's follow locus: the live anchor, if any.
            Transform cur = Anchor.HasLiveAnchor ? Anchor.Current.transform : null;
            // In Follow mode the override is cleared, so the body does not use the anchor as its
            // follow point.
            Transform follow = (Cfg.GlueMode == CompanionKit.Core.AnchorGlueMode.Follow) ? null : cur;
            // Assigned only when the value changes.
            if (Body.FollowOverride != follow)
            {
                Body.FollowOverride = follow;
            }

            // While engaged in pin mode, pin the anchor to the body's position each tick.
            if (Cfg.GlueMode == CompanionKit.Core.AnchorGlueMode.Pin && Body.CombatTarget != null)
            {
                Anchor.PinTo(Body.transform.position);
            }
        }

        /// <summary>Dismiss the companion: detach the body, destroy the anchor and reset the stance.</summary>
        public void Despawn()
        {
            // The body is detached before the anchor is destroyed.
            Anchor.DetachBody();
            Anchor.DestroyCurrent();
            Stance.Reset();
        }

        public CompanionBody Body;
        public CompanionAnchor Anchor;
        /// <summary>The companion's command stance: passive/commanded target.</summary>
        public CommandStance Stance;
        private readonly ICompanionSettings _settings;
        readonly OwnerRef _owner;
        ICompanionSettings Cfg => _settings ?? CompanionRuntime.DefaultSettings;
    }

    /// <summary>
    /// The command stance — one mutable state: whether the companion is passive, and which target it was
    /// commanded to engage.
    /// </summary>
    public sealed class CommandStance
    {
        public bool Passive { get; private set; }
        Character _commanded;

        public void CommandEngage(Character target)
        {
            Passive = false;
            _commanded = target;
        }

        /// <summary>Peace: become passive and forget the commanded target.</summary>
        public void CommandDisengage()
        {
            Passive = true;
            _commanded = null;
        }

        /// <summary>Despawn/teardown: clear the stance so a later companion never inherits it.</summary>
        public void Reset()
        {
            Passive = false;
            _commanded = null;
        }

        /// <summary>The commanded target, or null if it has been destroyed or is dead.</summary>
        public Character CommandedTarget
        {
            get
            {
                // Unity's == treats a destroyed target as null. A dead target is cleared as well,
                // so it is never returned again.
                if (_commanded != null && _commanded.Alive)
                {
                    return _commanded;
                }
                _commanded = null;
                return null;
            }
        }

        /// <summary>Drop the remembered target only.</summary>
        public void DropCommanded()
        {
            _commanded = null;
        }
    }

    /// <summary>
    /// The local player character, resolved lazily. Inject <c>resolve</c> in tests/harnesses; the runtime path
    /// uses <see cref="CharacterManager.GetFirstLocalCharacter"/>. Caches the first non-null result.
    /// </summary>
    public sealed class OwnerRef
    {
        public OwnerRef(Func<Character> resolve = null)
        {
            _resolve = resolve ?? (() => CharacterManager.Instance?.GetFirstLocalCharacter());
        }

        readonly Func<Character> _resolve;
        Character _cached;

        public Character Get()
        {
            // Re-resolves on every call until a player exists. Once found, the same Character is
            // kept; if it is destroyed, Unity's == makes it null and it is looked up again.
            if (_cached == null)
            {
                _cached = _resolve();
            }
            return _cached;
        }
    }
}
