/*
 * Checks the expedition resume ladder and the parsing of the expedition verb. Each case builds a
 * State with home "Home" and donor "Donor" and reads only the decided action. Every decision must
 * also carry a non-empty reason. The verb cases split a line on spaces and check the kind, the
 * delay and the joined target.
 */
using CompanionKit.Core;
using Xunit;
using A = CompanionKit.Core.ExpeditionResume.Action;

namespace CompanionKit.Tests.Core
{
    /// <summary>The resume ladder and the expedition verb's words.</summary>
    public class ExpeditionRulesTests
    {
        [Theory]
        [InlineData(1, "donor", false, false, A.PayloadFirst)]
        [InlineData(2, "HOME", false, false, A.Restore)]
        [InlineData(2, "home", true, false, A.Ignore)]    // restore already under way
        [InlineData(2, "donor", false, false, A.Ignore)]  // never abort in the donor scene on leg 2
        [InlineData(1, "home", false, false, A.Ignore)]   // outbound load not landed yet
        [InlineData(1, "third", false, false, A.Abort)]
        [InlineData(2, "third", false, true, A.Ignore)]   // a busy loader is still moving us
        public void Decide_FollowsTheLadder(int leg, string active, bool restoring, bool loaderBusy, A expected)
        {
            var d = ExpeditionResume.Decide(new ExpeditionResume.State
            {
                Leg = leg, ActiveScene = active, HomeScene = "Home", DonorScene = "Donor",
                Restoring = restoring, LoaderBusy = loaderBusy,
            });
            Assert.Equal(expected, d.Action);
            Assert.False(string.IsNullOrEmpty(d.Reason));
        }

        [Fact]
        public void Decide_InPlaceTripRestoresOnTheReturnLeg()
        {
            // Home and donor name the same scene in different case, so a trip in place still
            // restores on leg 2.
            var s = new ExpeditionResume.State { Leg = 2, ActiveScene = "Den", HomeScene = "Den", DonorScene = "den" };
            Assert.Equal(A.Restore, ExpeditionResume.Decide(s).Action);
        }

        [Theory]
        [InlineData("", ExpeditionVerb.Kind.Usage, 0f)]
        [InlineData("DELAY 30", ExpeditionVerb.Kind.Delay, 30f)]
        [InlineData("delay", ExpeditionVerb.Kind.DelayInvalid, 0f)]
        public void Parse_UsageAndDelay(string line, ExpeditionVerb.Kind kind, float seconds)
        {
            // An empty line is passed as an empty array, because splitting "" gives one empty
            // word, not none.
            var cmd = ExpeditionVerb.Parse(line.Length == 0 ? new string[0] : line.Split(' '));
            Assert.Equal(kind, cmd.Kind);
            Assert.Equal(seconds, cmd.DelaySeconds);
        }

        [Fact]
        public void Parse_AnythingElseIsATripToAllTheWords()
        {
            var cmd = ExpeditionVerb.Parse(new[] { "Alpha", "Hyena" });
            Assert.Equal(ExpeditionVerb.Kind.Trip, cmd.Kind);
            // Unrecognised words are joined with single spaces into the trip target.
            Assert.Equal("Alpha Hyena", cmd.Target);
        }
    }
}
