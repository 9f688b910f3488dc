/*
 * Checks the guard window's token ownership and expiry. Begin returns a fresh nonzero token and
 * takes ownership. Refresh and End act only for the current owner. Active is true strictly before
 * the deadline.
 */
using CompanionKit.Core;
using Xunit;

namespace CompanionKit.Tests.Core
{
    /// <summary>The donor-registration guard's window: token, owner and expiry.</summary>
    public class GuardWindowTests
    {
        [Fact]
        public void OnlyTheOwningTokenRefreshesAndCloses()
        {
            var w = new GuardWindow(30f);
            int first = w.Begin(0f);
            int second = w.Begin(10f);
            Assert.NotEqual(0, first);
            Assert.NotEqual(first, second);

            // The first Begin set the deadline to 30 and the second moved it to 40. This stale
            // refresh is ignored, so the window is already inactive at 40, the deadline itself.
            w.Refresh(first, 35f);
            Assert.False(w.Active(40f));
            // The owner's refresh moves the deadline to 35 + 30 = 65.
            w.Refresh(second, 35f);
            Assert.True(w.Active(60f));

            Assert.Equal(GuardEndResult.StaleToken, w.End(first));
            Assert.True(w.Active(60f));
            Assert.Equal(GuardEndResult.Closed, w.End(second));
            Assert.Equal(0, w.Owner);
            Assert.False(w.Active(60f));
            Assert.Equal(GuardEndResult.NotOpen, w.End(second));
        }

        [Fact]
        public void ExpiresWithoutHeartbeatYetCloseKeepsTheLapsedDeadline()
        {
            // Begin at 5 with a 30 s span gives a deadline of 35. It is active at 34.9, inactive
            // and expired at exactly 35. Closing does not reset ExpireAt.
            var w = new GuardWindow(30f);
            int token = w.Begin(5f);
            Assert.True(w.Active(34.9f));
            Assert.False(w.Active(35f));
            Assert.True(w.Expired(35f));

            Assert.Equal(GuardEndResult.Closed, w.End(token));
            Assert.Equal(35f, w.ExpireAt);
        }
    }
}
