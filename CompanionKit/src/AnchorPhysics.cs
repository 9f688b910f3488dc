using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using CompanionKit.Core;
using UnityEngine;

namespace CompanionKit
{
    // Who the glued anchor physically blocks. The glued NPC has a solid capsule controller + a
    // blocking BoxCollider, so the player walked INTO it as if into a wall. The policy itself is the Core
    // AnchorPhysicsPolicy; this is the Unity boundary that applies it.
    //
    // A Unity IgnoreCollision pair is NOT permanent: the game resets and re-decides the {player, npc}
    // controller pair on the player respawn path, so a bare IgnoreCollision call does not hold. Instead:
    // CONVERGE — re-apply while any hitbox pair between the anchor and a player reads NOT ignored.
    // Never remove on range exit: during a respawn the controllers are transiently disabled and Unity drops
    // the ignore pair, so an exit-revoke would fire at the worst moment. _stamps/_restamps/_lastRestampAt
    // make that loop visible in the log.
    //
    // The anchor's CC + box are touched ONLY when the setting is pressed to Phantom, and restored the
    // instant it is left.
    public sealed class AnchorPhysics
    {
        /// <summary>
        /// Fixed retry delays for StampWhenReady, created once so the coroutine allocates nothing
        /// per wait: 0.2 + 0.4 + 0.9 + 1.5, about 3 s of retries after the first Sync.
        /// </summary>
        private static readonly WaitForSeconds _burst0 = new WaitForSeconds(0.2f);
        private static readonly WaitForSeconds _burst1 = new WaitForSeconds(0.4f);
        private static readonly WaitForSeconds _burst2 = new WaitForSeconds(0.9f);
        private static readonly WaitForSeconds _burst3 = new WaitForSeconds(1.5f);

        private readonly Func<Character> _current;
        private readonly Func<ICompanionSettings> _cfg;

        // Unordered-pair key: IgnoreCollision(a,b) == IgnoreCollision(b,a), and Physics.GetIgnoreCollision
        // reads symmetrically, so one entry per pair is enough.
        private readonly struct PairKey : IEquatable<PairKey>
        {
            private readonly int _a;
            private readonly int _b;

            public PairKey(Collider a, Collider b)
            {
                int ia = a.GetInstanceID();
                int ib = b.GetInstanceID();
                // Sorting the two instance ids makes (a,b) and (b,a) produce the same key, so a
                // pair stamped from either side is found again.
                if (ia <= ib) { _a = ia; _b = ib; } else { _a = ib; _b = ia; }
            }

            public bool Equals(PairKey o) { return _a == o._a && _b == o._b; }
            public override bool Equals(object o) { return o is PairKey k && Equals(k); }
            /// <summary>
            /// 397 is an odd multiplier so that swapping _a and _b usually changes the hash;
            /// overflow just wraps, since the build is unchecked by default.
            /// </summary>
            public override int GetHashCode() { return _a * 397 ^ _b; }
        }

        private Character _stampHost;
        /// <summary>
        /// Pairs this class has ignored for the current _stampHost; it is cleared whenever the
        /// anchor changes, because instance ids from an old anchor mean nothing for a new one.
        /// </summary>
        private readonly HashSet<PairKey> _stamped = new HashSet<PairKey>();
        private int _stamps;
        private int _restamps;
        private float _lastRestampAt = -1f;
        /// <summary>
        /// Set only when ApplyPhantom actually flipped something, so RestorePhantom re-enables only
        /// volumes this class turned off.
        /// </summary>
        private bool _phantomApplied;
        private float _restampLogAt;
        private AnchorCollisionMode _lastMode;
        private bool _modeKnown;

        private const float PlayerCacheSeconds = 1f;
        private readonly List<Character> _players = new List<Character>();
        /// <summary>
        /// -999 forces the first Players() call to rebuild regardless of the clock.
        /// </summary>
        private float _playersAt = -999f;

        public AnchorPhysics(Func<Character> current, Func<ICompanionSettings> cfg)
        {
            _current = current;
            _cfg = cfg;
        }

        private Character Current { get { return _current(); } }
        private ICompanionSettings Cfg { get { return _cfg(); } }
        private string TagPhys { get { return CompanionRuntime.Tag("ANCHORPHYS", Cfg); } }
        private bool HasLiveAnchor { get { Character c = _current(); return c != null && c.Alive; } }

        public void Forget()
        {
            // Forget does not reset _lastMode/_modeKnown, so the next Sync after a forget does not
            // log a mode change unless the setting really changed.
            _stampHost = null;
            _stamped.Clear();
            _stamps = 0;
            _restamps = 0;
            _lastRestampAt = -1f;
            _phantomApplied = false;
            _players.Clear();
            _playersAt = -999f;
        }

        // Players, re-read at most once a second or as soon as a cached one has gone away.
        private List<Character> Players()
        {
            // An empty cache is always treated as stale, so with no players the list is rebuilt on
            // every call rather than once a second.
            bool stale = _players.Count == 0 || Time.unscaledTime - _playersAt > PlayerCacheSeconds;
            if (!stale)
            {
                for (int i = 0; i < _players.Count; i++)
                {
                    // A Unity object that was destroyed compares equal to null here, so a player
                    // leaving invalidates the cache before the second is up.
                    if (_players[i] == null) { stale = true; break; }
                }
            }
            if (!stale) { return _players; }

            _playersAt = Time.unscaledTime;
            _players.Clear();
            CharacterManager cm = CharacterManager.Instance;
            // With no CharacterManager the cache is left empty but time-stamped; the empty-list
            // rule above still forces a retry next call.
            if (cm == null) { return _players; }
            for (int i = 0; i < cm.PlayerCharacters.Count; i++)
            {
                Character p = cm.GetCharacter(cm.PlayerCharacters.Values[i]);
                if (p != null) { _players.Add(p); }
            }
            return _players;
        }

        // Applies the configured collision mode to every anchor/player hitbox pair.
        public void Sync()
        {
            if (!HasLiveAnchor) { return; }
            Character anchor = Current;

            // A different anchor object means none of the recorded stamps or phantom flags apply
            // to it; counters restart so the log reflects this anchor only. The previous anchor,
            // if it still exists, gets back the volumes Phantom switched off on it.
            if (!ReferenceEquals(_stampHost, anchor))
            {
                if (_stampHost != null) { RestorePhantom(_stampHost); }
                _stampHost = anchor;
                _stamped.Clear();
                _stamps = 0;
                _restamps = 0;
                _lastRestampAt = -1f;
                _phantomApplied = false;
            }

            // The setting is live: a config reload can switch modes under a glued anchor, and leaving
            // Phantom must restore the blocking volumes even while the anchor stays alive.
            AnchorCollisionMode mode = Cfg.AnchorPlayerCollision;
            if (!_modeKnown || mode != _lastMode)
            {
                // Logged before _lastMode is overwritten so the log shows the old mode; on the
                // very first Sync nothing is logged.
                if (_modeKnown) { CompanionRuntime.Log.LogMessage($"{TagPhys} mode {_lastMode} -> {mode} (live)."); }
                _lastMode = mode;
                _modeKnown = true;
            }

            // Phantom switches off the anchor's own volumes instead of per-player pairs, so the
            // pair loop is skipped entirely.
            if (mode == AnchorCollisionMode.Phantom)
            {
                ApplyPhantom(anchor);
                return;
            }
            // Runs on every non-Phantom Sync; it is a no-op unless Phantom was previously applied
            // to this anchor.
            RestorePhantom(anchor);

            UnityEngine.Collider anchorCc = anchor.CharacterController;
            UnityEngine.Collider anchorBox = anchor.CharMoveBlockCollider;
            List<Character> players = Players();
            for (int i = 0; i < players.Count; i++)
            {
                Character p = players[i];
                // Skips the anchor itself in case it is also listed among the player characters.
                if (p == null || p == anchor) { continue; }
                UnityEngine.Collider pCc = p.CharacterController;
                UnityEngine.Collider pBox = p.CharMoveBlockCollider;
                // All four combinations are needed: a controller is blocked by the other side's
                // box as well as its controller, and the boxes block each other.
                Converge(mode, anchorCc, pBox, "anchorCC<->playerBox");
                Converge(mode, pCc, anchorBox, "playerCC<->anchorBox");
                Converge(mode, anchorCc, pCc, "anchorCC<->playerCC");
                Converge(mode, anchorBox, pBox, "anchorBox<->playerBox");
            }
        }

        // One hitbox pair: assert the decided state, re-assert it when a respawn touch lost it. Exit is
        // deliberately a non-action (see the class note).
        private void Converge(AnchorCollisionMode mode, UnityEngine.Collider a, UnityEngine.Collider b, string label)
        {
            // A collider that is absent, disabled or on an inactive object is not touched; Decide
            // receives ready=false and the pair is retried on a later Sync.
            bool ready = Ready(a) && Ready(b);
            // default(PairKey) is only a placeholder; it is never looked up or stored because
            // wasStamped and ignored are forced false when not ready.
            PairKey key = ready ? new PairKey(a, b) : default(PairKey);
            bool wasStamped = ready && _stamped.Contains(key);
            bool ignored = ready && UnityEngine.Physics.GetIgnoreCollision(a, b);

            switch (AnchorPhysicsPolicy.Decide(mode, wasStamped, ignored, ready))
            {
                case AnchorPhysAction.Stamp:
                    UnityEngine.Physics.IgnoreCollision(a, b, true);
                    // HashSet.Add ignores duplicates, so a repeated Stamp on the same pair does
                    // not grow the set, though _stamps still counts it.
                    _stamped.Add(key);
                    _stamps++;
                    CompanionRuntime.Log.LogMessage($"{TagPhys} exempt {label} — the anchor can no longer push the player.");
                    break;
                case AnchorPhysAction.Restamp:
                    UnityEngine.Physics.IgnoreCollision(a, b, true);
                    _restamps++;
                    _lastRestampAt = Time.time;
                    // Restamps can happen every Sync while a respawn keeps resetting the pair, so
                    // the log line is throttled to one per 5 s.
                    if (Time.time - _restampLogAt > 5f)
                    {
                        _restampLogAt = Time.time;
                        CompanionRuntime.Log.LogMessage(
                            $"{TagPhys} re-stamp: {label} was reset by a collider toggle (restamps={_restamps}).");
                    }
                    break;
                case AnchorPhysAction.Unstamp:
                    UnityEngine.Physics.IgnoreCollision(a, b, false);
                    // Removing the key means a later switch back to PassPlayer takes the Stamp
                    // path again and logs it afresh.
                    _stamped.Remove(key);
                    CompanionRuntime.Log.LogMessage(
                        $"{TagPhys} revoked {label} (mode=Block) — the anchor blocks the player again.");
                    break;
                default:
                    break;
            }
        }

        private static bool Ready(UnityEngine.Collider c)
        {
            // activeInHierarchy also catches a parent being disabled, which a check of c.enabled
            // alone would miss.
            return c != null && c.enabled && c.gameObject.activeInHierarchy;
        }

        private void ApplyPhantom(Character anchor)
        {
            UnityEngine.CharacterController cc = anchor.CharacterController;
            // Only flips values that are currently on, so repeated Syncs in Phantom log once and
            // leave _phantomApplied true.
            if (cc != null && cc.detectCollisions)
            {
                cc.detectCollisions = false;
                _phantomApplied = true;
                CompanionRuntime.Log.LogMessage($"{TagPhys} PHANTOM: controller detectCollisions=false.");
            }
            UnityEngine.BoxCollider box = anchor.CharMoveBlockCollider;
            if (box != null && box.enabled)
            {
                box.enabled = false;
                _phantomApplied = true;
                CompanionRuntime.Log.LogMessage(
                    $"{TagPhys} PHANTOM: move-block box disabled — nothing can be blocked by the anchor (enemies may now overlap the pet's model). Flip back to PassPlayer + reloadcfg to restore it.");
            }
        }

        private void RestorePhantom(Character anchor)
        {
            // The flag is cleared before restoring, so a second call does nothing even if the
            // anchor's components are missing.
            if (!_phantomApplied) { return; }
            _phantomApplied = false;
            UnityEngine.CharacterController cc = anchor.CharacterController;
            // Restores to true unconditionally, not to any earlier value; this assumes the volumes
            // were on before Phantom.
            if (cc != null) { cc.detectCollisions = true; }
            UnityEngine.BoxCollider box = anchor.CharMoveBlockCollider;
            if (box != null) { box.enabled = true; }
            CompanionRuntime.Log.LogMessage(
                $"{TagPhys} left PHANTOM — the anchor's blocking volumes are back (it blocks enemies again).");
        }

        public string Dump()
        {
            StringBuilder sb = new StringBuilder();
            AnchorCollisionMode mode = Cfg.AnchorPlayerCollision;
            sb.AppendLine($"{TagPhys} mode={mode} glue={Cfg.GlueMode} offsetBehind={Cfg.GlueOffsetBehind:F2}m");
            if (!HasLiveAnchor)
            {
                sb.Append($"{TagPhys} no live anchor.");
                return sb.ToString();
            }
            Character anchor = Current;
            sb.AppendLine($"{TagPhys} anchor '{anchor.Name}': {Describe(anchor)}");
            sb.AppendLine(
                $"{TagPhys} stamps={_stamps} restamps={_restamps} " +
                $"lastRestamp={(_lastRestampAt < 0f ? "never" : $"{Time.time - _lastRestampAt:F0}s ago")} " +
                $"phantomApplied={_phantomApplied}");

            UnityEngine.Collider anchorCc = anchor.CharacterController;
            UnityEngine.Collider anchorBox = anchor.CharMoveBlockCollider;
            List<Character> players = Players();
            for (int i = 0; i < players.Count; i++)
            {
                Character p = players[i];
                if (p == null || p == anchor) { continue; }
                float dist = Vector3.Distance(anchor.transform.position, p.transform.position);
                sb.AppendLine(
                    $"{TagPhys} player '{p.Name}' (local={p.IsLocalPlayer}, {dist:F1}m from the anchor): " + Describe(p));
                UnityEngine.Collider pCc = p.CharacterController;
                UnityEngine.Collider pBox = p.CharMoveBlockCollider;
                // Counted per player, so each player's summary line reports only its own four
                // pairs.
                int okCount = 0;
                int total = 0;
                sb.AppendLine($"{TagPhys}   " + Pair(anchorCc, pBox, "anchorCC<->playerBox", ref okCount, ref total));
                sb.AppendLine($"{TagPhys}   " + Pair(pCc, anchorBox, "playerCC<->anchorBox", ref okCount, ref total));
                sb.AppendLine($"{TagPhys}   " + Pair(anchorCc, pCc, "anchorCC<->playerCC", ref okCount, ref total));
                sb.AppendLine($"{TagPhys}   " + Pair(anchorBox, pBox, "anchorBox<->playerBox", ref okCount, ref total));
                sb.AppendLine(
                    $"{TagPhys}   ignored {okCount}/{total} pair(s)" +
                    (mode == AnchorCollisionMode.PassPlayer && okCount < total
                        ? " — NOT fully exempt: the anchor can still shove this player."
                        : mode == AnchorCollisionMode.PassPlayer ? " — the anchor cannot move this player." : ""));
            }
            // TrimEnd drops the final AppendLine newline so the result can be logged as one block.
            return sb.ToString().TrimEnd();
        }

        public string Fragment()
        {
            if (!HasLiveAnchor) { return "phys=no-anchor"; }
            AnchorCollisionMode mode = Cfg.AnchorPlayerCollision;
            // In Phantom the pair counts say nothing useful because the anchor's volumes are off,
            // so only the flag is reported.
            if (mode == AnchorCollisionMode.Phantom) { return $"phys=Phantom(applied={_phantomApplied})"; }
            Character anchor = Current;
            UnityEngine.Collider anchorCc = anchor.CharacterController;
            UnityEngine.Collider anchorBox = anchor.CharMoveBlockCollider;
            int okCount = 0;
            int total = 0;
            List<Character> players = Players();
            for (int i = 0; i < players.Count; i++)
            {
                Character p = players[i];
                if (p == null || p == anchor) { continue; }
                UnityEngine.Collider pCc = p.CharacterController;
                UnityEngine.Collider pBox = p.CharMoveBlockCollider;
                Count(anchorCc, pBox, ref okCount, ref total);
                Count(pCc, anchorBox, ref okCount, ref total);
                Count(anchorCc, pCc, ref okCount, ref total);
                Count(anchorBox, pBox, ref okCount, ref total);
            }
            return $"phys={mode} ignored={okCount}/{total} restamps={_restamps}";
        }

        private static void Count(UnityEngine.Collider a, UnityEngine.Collider b, ref int okCount, ref int total)
        {
            // A pair that is not ready still counts toward total, so ignored=3/4 can mean one pair
            // is merely not ready yet.
            total++;
            if (Ready(a) && Ready(b) && UnityEngine.Physics.GetIgnoreCollision(a, b)) { okCount++; }
        }

        private string Pair(UnityEngine.Collider a, UnityEngine.Collider b, string label, ref int okCount, ref int total)
        {
            total++;
            if (!Ready(a) || !Ready(b))
            {
                return label + " = NOT READY (" +
                       (Ready(a) ? "" : "a:" + State(a) + " ") + (Ready(b) ? "" : "b:" + State(b)) + ") — skipped, will retry";
            }
            bool ignored = UnityEngine.Physics.GetIgnoreCollision(a, b);
            if (ignored) { okCount++; }
            return $"{label} = ignored:{ignored}";
        }

        private static string State(UnityEngine.Collider c)
        {
            if (c == null) { return "absent"; }
            if (!c.gameObject.activeInHierarchy) { return "GO-inactive"; }
            return c.enabled ? "ready" : "disabled";
        }

        private static string Describe(Character c)
        {
            UnityEngine.CharacterController cc = c.CharacterController;
            UnityEngine.BoxCollider box = c.CharMoveBlockCollider;
            string ccPart = cc == null
                ? "CC=absent"
                : $"CC={State(cc)} r={cc.radius:F2} h={cc.height:F2} layer={LayerMask.LayerToName(cc.gameObject.layer)} detect={cc.detectCollisions}";
            string boxPart = box == null
                ? "CharMoveBlock=absent"
                : $"CharMoveBlock={State(box)} size={box.size} layer={LayerMask.LayerToName(box.gameObject.layer)}";
            return ccPart + " · " + boxPart;
        }

        // Cold coroutine for the soft attach path: the glue can attach a frame or two before the attach
        // candidates settle, and the game may re-stamp the ignore pairs right after spawning. Re-running the
        // idempotent Sync a few times converges without toggling anything the game still owns. Bounded by
        // anchor identity; the controller's Sync afterwards is the steady-state owner.
        public IEnumerator StampWhenReady(Character anchor)
        {
            Sync();
            yield return _burst0;
            // Stops once the glued anchor is replaced or destroyed, so a stale coroutine never
            // drives Sync for a newer anchor.
            if (anchor == null || Current != anchor) { yield break; }
            Sync();
            yield return _burst1;
            if (anchor == null || Current != anchor) { yield break; }
            Sync();
            yield return _burst2;
            if (anchor == null || Current != anchor) { yield break; }
            Sync();
            yield return _burst3;
            if (anchor == null || Current != anchor) { yield break; }
            Sync();
        }
    }
}
