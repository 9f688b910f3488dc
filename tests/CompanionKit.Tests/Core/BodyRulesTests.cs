using CompanionKit.Core;
using Xunit;
using static CompanionKit.Core.RangedSpecial;

namespace CompanionKit.Tests.Core
{
    /// <summary>Ranged-special choice and volley rules, positions, scenes, idle facing and loafing.</summary>
    public class BodyRulesTests
    {
        private static readonly ShooterCandidate[] Shooters =
        {
            new ShooterCandidate(null, "Body/Tail"),
            new ShooterCandidate("SpitBolt", "Body/Head/Mouth"),
            new ShooterCandidate("QuillBolt", "Body/Back"),
        };

        [Theory]
        [InlineData("back", 2)]   // matched by path
        [InlineData("spit", 1)]   // matched by projectile name
        [InlineData("tail", 1)]   // the filter's match has no projectile: first capturable instead
        [InlineData(null, 1)]
        public void ChooseShooter_FilterThenFirstCapturable(string filter, int index)
        {
            Assert.Equal(index, ChooseShooter(Shooters, filter));
        }

        [Fact]
        public void ChooseShooter_NoneWithoutAProjectile()
        {
            Assert.Equal(-1, ChooseShooter(new[] { new ShooterCandidate(null, "Body") }, "x"));
        }

        [Fact]
        public void Volley_FirstValidHitWinsAndTheRestAreIgnored()
        {
            Assert.Equal(ImpactOutcome.Invalid, ResolveImpact(false, false, false));
            Assert.Equal(ImpactOutcome.Resolved, ResolveImpact(false, true, true));
            Assert.Equal(ImpactOutcome.Ignored, ResolveImpact(true, true, true));

            Assert.Equal(VolleyState.Idle, AssessVolley(false, 0, 0));
            Assert.Equal(VolleyState.InFlight, AssessVolley(false, 1, 2));
            Assert.Equal(VolleyState.Missed, AssessVolley(false, 2, 2));
            Assert.Equal(VolleyState.Hit, AssessVolley(true, 1, 2));
            Assert.True(WasShot(1f, 2.5f));
            Assert.False(WasShot(1f, 1f));
        }

        [Theory]
        [InlineData(0f, -2999f, 0f, true)]
        [InlineData(0f, -3000f, 0f, false)]
        [InlineData(float.NaN, 0f, 0f, false)]
        [InlineData(0f, 0f, float.PositiveInfinity, false)]
        public void IsSane_FiniteAndAboveTheVoidFloor(float x, float y, float z, bool sane)
        {
            Assert.Equal(sane, WorldPosition.IsSane(x, y, z));
        }

        [Theory]
        [InlineData("Berg", true)]
        [InlineData("MainMenu_Empty", false)]
        [InlineData("", false)]
        public void IsGameplay_SkipsMenusAndBlank(string scene, bool gameplay)
        {
            Assert.Equal(gameplay, Scenes.IsGameplay(scene));
        }

        [Fact]
        public void IdleFacing_StartsPastTheStartAngleAndStopsWithinTheStopAngle()
        {
            var p = new IdleFacingPolicy();
            // Owner 30 degrees off at 5 m: inside the 40 degree start angle, no re-aim.
            Assert.False(p.Decide(1f, 0f, 4.33f, 2.5f, 40f, 8f, 1f, 120f).ReAim);
            // Owner straight left at 5 m: re-aim toward it at the given rate.
            var d = p.Decide(1f, 0f, 0f, 5f, 40f, 8f, 1f, 120f);
            Assert.True(d.ReAim);
            Assert.Equal((0f, 1f, 120f), (d.DirX, d.DirZ, d.TurnRateDegPerSec));
            // Once re-aiming, 30 degrees still keeps turning; within 8 it stops.
            Assert.True(p.Decide(0.5f, 0.866f, 0f, 5f, 40f, 8f, 1f, 120f).ReAim);
            Assert.False(p.Decide(0.05f, 1f, 0f, 5f, 40f, 8f, 1f, 120f).ReAim);
            // An owner closer than the least distance gives no re-aim.
            Assert.False(p.Decide(1f, 0f, 0f, 0.5f, 40f, 8f, 1f, 120f).ReAim);
        }

        [Fact]
        public void Loaf_PicksASpotAfterTheOwnerSettlesAndRepicksOnReject()
        {
            var loaf = new LoafTracker();
            Assert.False(loaf.Resolve(0f, 0f, 0f, 1f, 0.6f, 2f, 4f, 3f).Active);
            var spot = loaf.Resolve(0.5f, 0f, 0f, 1f, 0.6f, 2f, 4f, 3f);
            Assert.True(spot.Active);
            // Behind the owner (facing +Z), three metres off.
            Assert.True(spot.Z < 0f);
            Assert.Equal(3f, (float)System.Math.Sqrt((spot.X - 0.5f) * (spot.X - 0.5f) + spot.Z * spot.Z), 3);

            loaf.Reject();
            var other = loaf.Resolve(0.5f, 0f, 0f, 1f, 0.1f, 2f, 4f, 3f);
            Assert.True(other.Active);
            Assert.True(other.X * spot.X < 0f);

            // The owner walking off clears the spot until it settles again; max 0 turns it off.
            Assert.False(loaf.Resolve(10f, 0f, 0f, 1f, 0.1f, 2f, 4f, 3f).Active);
            Assert.False(loaf.Resolve(10f, 0f, 0f, 1f, 5f, 2f, 0f, 3f).Active);
        }
    }
}
