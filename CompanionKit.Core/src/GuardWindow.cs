namespace CompanionKit.Core
{
    public enum GuardEndResult
    {
        Closed,
        NotOpen,
        StaleToken,
    }

    /// <summary>
    /// A window held by one token at a time, with a hard expiry that a heartbeat from the owning
    /// token pushes out. Owner is 0 while no window is held.
    /// </summary>
    public sealed class GuardWindow
    {
        private readonly float _expirySeconds;
        private int _lastToken;

        public GuardWindow(float expirySeconds)
        {
            _expirySeconds = expirySeconds;
        }

        /// <summary>The token holding the window, 0 when none.</summary>
        public int Owner { get; private set; }

        /// <summary>
        /// The deadline of the current or last window; End leaves it, so a caller can still tell
        /// whether the closed window had lapsed.
        /// </summary>
        public float ExpireAt { get; private set; }

        public bool Expired(float now)
        {
            return now >= ExpireAt;
        }

        /// <summary>Held and not yet expired.</summary>
        public bool Active(float now)
        {
            return Owner != 0 && !Expired(now);
        }

        /// <summary>
        /// Opens a window under a fresh nonzero token, superseding any earlier owner.
        /// </summary>
        public int Begin(float now)
        {
            _lastToken++;
            if (_lastToken == 0) _lastToken = 1;
            Owner = _lastToken;
            ExpireAt = now + _expirySeconds;
            return Owner;
        }

        /// <summary>Pushes the deadline out, only for the owning token.</summary>
        public void Refresh(int token, float now)
        {
            if (Owner == 0 || token != Owner) return;
            ExpireAt = now + _expirySeconds;
        }

        /// <summary>Closes the window when <paramref name="token"/> owns it, lapsed or not.</summary>
        public GuardEndResult End(int token)
        {
            if (Owner == 0) return GuardEndResult.NotOpen;
            if (token != Owner) return GuardEndResult.StaleToken;
            Owner = 0;
            return GuardEndResult.Closed;
        }
    }
}
