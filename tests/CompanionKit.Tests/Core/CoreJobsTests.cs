/*
 * Exercises the engine-free rule classes the plug-in calls, one fact per rule: donor tables, donor
 * chains, creature attributes, anchor glue and physics, combat targeting, regions and species yaw,
 * config migration, the expedition log and the warm planner. Each test passes literal inputs to
 * static calls or small fresh objects and compares the result with fixed expected values, so no
 * state is shared between tests.
 */
using System.Collections.Generic;
using CompanionKit.Core;
using Xunit;

namespace CompanionKit.Tests.Core
{
    /// <summary>One test per engine-free job the plug-in calls.</summary>
    public class CoreJobsTests
    {
        [Fact]
        public void DonorTable_ParsesMergesAndKeepsPinsApart()
        {
            // The input mixes a comment line, a blank line, a Key|Pin entry and a second line for
            // the same key in other case, so one parse covers skipping, pin splitting and merging.
            var table = DonorTable.Parse(
                "# Key[|Pin]=Scene1,Scene2\nHyena|Hyena (3)=DenA, dena ,DenB\nhyena=DenC\n\nWolf=Abrassar\n");
            // The upper-case lookup finding the entry shows keys match regardless of case.
            // "hyena=DenC" is appended to the Hyena list. " dena " is trimmed and dropped as a
            // case-insensitive repeat of DenA, and first appearance sets the order.
            Assert.Equal(new[] { "DenA", "DenB", "DenC" }, table["HYENA"]);
            // The text after the bar is kept apart as a pin and does not join the scene list.
            Assert.Equal("Hyena (3)", DonorTable.ParsePins("Hyena|Hyena (3)=DenA")["hyena"]);
            // A live instance name with a "(Clone)" suffix still matches the pin "Hyena (3)".
            Assert.True(DonorTable.PinMatches("Hyena (3)(Clone)", "Hyena"));

            var merged = DonorTable.Merge(table, DonorTable.Parse("Hyena=Override,DenB"));
            // The second table's scenes come first, then the first table's scenes not already
            // present. DenB appears once, in its overriding position.
            Assert.Equal(new[] { "Override", "DenB", "DenA", "DenC" }, merged["Hyena"]);
            Assert.Equal(new[] { "Wolf" }, DonorTable.KeysForScene(merged, "abrassar", true));
            Assert.Empty(DonorTable.KeysForScene(merged, "Abrassar"));
        }

        [Fact]
        public void DonorChain_ExactWinsAndAnEarlySubstringIsRevisited()
        {
            // An Exact match later in the chain wins over an earlier Substring match, and nothing
            // needs revisiting.
            var exact = DonorChain.Resolve(new[] { DonorMatch.Substring, DonorMatch.None, DonorMatch.Exact });
            Assert.Equal(2, exact.UsedIndex);
            Assert.False(exact.Revisit);

            // With no Exact match, the Substring index is used and Revisit is set.
            var fallback = DonorChain.Resolve(new[] { DonorMatch.None, DonorMatch.Substring, DonorMatch.None });
            Assert.Equal(1, fallback.UsedIndex);
            Assert.True(fallback.Revisit);
        }

        [Fact]
        public void CreatureAttributes_FlattenParsesBackAndDistributesByProfile()
        {
            var a = new CreatureAttributes { MaxHealth = 100f, MoveSpeed = 1.25f };
            a.Damage[0] = 2f;
            a.Damage[2] = 6f;
            a.Resist[8] = -0.5f;
            // Flatten then Parse must round-trip: flattening the parsed copy gives the identical
            // string.
            string flat = a.Flatten();
            var b = CreatureAttributes.Parse(flat);
            Assert.Equal(flat, b.Flatten());
            // Damage starts as {2, 0, 6}, which sums to 8, so a total of 16 scales each by 2 to
            // give {4, 0, 12} over the first three slots.
            Assert.Equal(new[] { 4f, 0f, 12f }, CreatureAttributes.DistributeTotal(a.Damage, 16f, 3));
            // Malformed text gives null, not a partly filled object.
            Assert.Null(CreatureAttributes.Parse("junk;x=1"));
        }

        [Fact]
        public void AnchorGlue_DecidesByModeGapAndAgent()
        {
            // The four cases differ only in mode, the second flag, the seventh flag and the gap.
            // Combat with the second flag set gives SafeTeleport. Combat without it gives None.
            // Always at a gap of 2 gives Write. Always with the seventh flag set at 0.1 gives
            // AgentWarp.
            Assert.Equal(AnchorGlueAction.SafeTeleport,
                AnchorGlue.Decide(AnchorGlueMode.Combat, true, true, true, true, true, false, 5f));
            Assert.Equal(AnchorGlueAction.Write,
                AnchorGlue.Decide(AnchorGlueMode.Always, true, false, true, true, true, false, 2f));
            Assert.Equal(AnchorGlueAction.AgentWarp,
                AnchorGlue.Decide(AnchorGlueMode.Always, true, false, true, true, true, true, 0.1f));
            Assert.Equal(AnchorGlueAction.None,
                AnchorGlue.Decide(AnchorGlueMode.Combat, true, false, true, true, true, false, 5f));

            // The expected (7, 1, 6) keeps the first point's y and puts x and z 3 and 4 below the
            // first point's 10 and 10.
            AnchorGlue.WeldPosition(10f, 1f, 10f, 3f, 4f, 5f, out var x, out var y, out var z);
            Assert.Equal((7f, 1f, 6f), (x, y, z));
        }

        [Fact]
        public void AnchorPhysicsPolicy_StampsRestampsAndOnlyUndoesItsOwnIgnore()
        {
            Assert.Equal(AnchorPhysAction.Stamp, AnchorPhysicsPolicy.Decide(AnchorCollisionMode.PassPlayer, false, false, true));
            Assert.Equal(AnchorPhysAction.Restamp, AnchorPhysicsPolicy.Decide(AnchorCollisionMode.PassPlayer, true, false, true));
            Assert.Equal(AnchorPhysAction.Unstamp, AnchorPhysicsPolicy.Decide(AnchorCollisionMode.Off, true, true, true));
            Assert.Equal(AnchorPhysAction.None, AnchorPhysicsPolicy.Decide(AnchorCollisionMode.Off, false, true, true));
            Assert.Equal(AnchorPhysAction.None, AnchorPhysicsPolicy.Decide(AnchorCollisionMode.PassPlayer, false, false, false));
        }

        [Fact]
        public void CombatTargetPolicy_DropsAStaleOrderDefendsTheAnchorAndSkipsAnEcho()
        {
            // The commanded target at 40 m is beyond the 30 m leash, so it is not chosen and the
            // order is flagged for dropping.
            var stale = CombatTargetPolicy.Decide(new CombatTargetFacts
            {
                CommandedExists = true, CommandedDistance = 40f, AggroRange = 15f, CombatLeashDistance = 30f,
            });
            Assert.Equal(CombatTargetSource.None, stale.Source);
            Assert.True(stale.DropCommandedOrder);

            var echo = new CombatTargetFacts
            {
                AnchorDefendExists = true, AnchorDefendIsEcho = true, AnchorDefendDistance = 3f,
                PlayerInCombat = true, PlayerEngagedExists = true, PlayerEngagedDistance = 10f,
                AggroRange = 15f, CombatLeashDistance = 30f,
            };
            // The echoed anchor-defend target at 3 m is passed over for the player's engaged
            // target at 10 m. The same object is then edited so that only the echo flag differs.
            Assert.Equal(CombatTargetSource.PlayerEngaged, CombatTargetPolicy.Decide(echo).Source);
            echo.AnchorDefendIsEcho = false;
            Assert.Equal(CombatTargetSource.AnchorDefend, CombatTargetPolicy.Decide(echo).Source);
        }

        [Fact]
        public void RegionsAndSpeciesYaw_MapScenesAndPickTheLongestKey()
        {
            Assert.Equal("Chersonese", Regions.RegionOf("CierzoNewTerrain"));
            // The exact scene goes last, the scene that contains it comes before it, and the
            // unrelated scene comes first.
            Assert.Equal(new[] { "Far", "Berg2", "Berg" },
                DonorTable.OrderCandidates(new[] { "Berg", "Berg2", "Far" }, "Berg"));

            // "Wolf=oops" has no number, so it is dropped and only two entries remain.
            var yaw = SpeciesYaw.Parse("Hyena=90, Alpha Hyena=45, Wolf=oops");
            Assert.Equal(2, yaw.Count);
            Assert.Equal(45f, SpeciesYaw.For(yaw, "Alpha Hyena Brute"));
            Assert.Equal(90f, SpeciesYaw.For(yaw, "HYENA"));
            Assert.True(float.IsNaN(SpeciesYaw.For(yaw, "Wolf")));
        }

        [Fact]
        public void ConfigMigration_MovesOnlyAChangedLegacyOntoAnUntouchedValue()
        {
            // Only when the first pair differs (5 against 2) and the last pair is equal (3 and 3)
            // does the value migrate. Unequal last values mean the value was customized, and an
            // equal first pair means the legacy value was never changed.
            Assert.Equal(ExpeditionConfigMigration.Outcome.Migrate, ExpeditionConfigMigration.Decide(5, 2, 3, 3));
            Assert.Equal(ExpeditionConfigMigration.Outcome.SkipCkCustomized, ExpeditionConfigMigration.Decide(5, 2, 4, 3));
            Assert.Equal(ExpeditionConfigMigration.Outcome.SkipLegacyDefault, ExpeditionConfigMigration.Decide(2, 2, 3, 3));
        }

        [Fact]
        public void ExpeditionLog_FormatParsesBackWithoutDuplicates()
        {
            // The comment line is skipped, CR and padding are trimmed, and "DENA" is dropped as a
            // case-insensitive repeat, keeping the first spelling.
            var scenes = ExpeditionLog.Parse("# note\nDenA\r\n denb \nDENA\n");
            Assert.Equal(new[] { "DenA", "denb" }, scenes);
            Assert.Equal(scenes, ExpeditionLog.Parse(ExpeditionLog.Format(scenes)));
        }

        [Fact]
        public void WarmPlanner_PlansNeededAndListedScenesAndRetryGivesUp()
        {
            // The Wolf entry's "BERG" collapses onto the active pet's "Berg". Crab is not added
            // because it has an additive donor, and its decision sits at index 1, in AlwaysWarm
            // order.
            var plan = ExpeditionWarm.Decide(new ExpeditionWarm.PlanInput
            {
                Mode = ExpeditionWarm.Mode.Needed,
                ActivePet = new ExpeditionWarm.SpeciesResolve { HasExpeditionScenes = true, FirstExpeditionScene = "Berg" },
                AlwaysWarm = new List<ExpeditionWarm.SpeciesResolve>
                {
                    new ExpeditionWarm.SpeciesResolve { Species = "Wolf", HasExpeditionScenes = true, FirstExpeditionScene = "BERG" },
                    new ExpeditionWarm.SpeciesResolve { Species = "Crab", HasExpeditionScenes = true, FirstExpeditionScene = "Levant", HasAdditiveDonor = true },
                },
            });
            Assert.Equal(new[] { "Berg" }, plan.Scenes);
            Assert.Equal(ExpeditionWarm.ListOutcome.SkippedAdditive, plan.ListDecisions[1].Outcome);

            var policy = new ExpeditionWarm.WarmRetryPolicy { MaxWaitSeconds = 1f, PollSeconds = 0.25f };
            // One second of waiting polled every 0.25 s gives 4 steps.
            Assert.Equal(4, ExpeditionWarm.WarmRetryTerminates(in policy));
            var state = new ExpeditionWarm.WarmRetryState { ElapsedSeconds = 5f };
            // Elapsed time of 5 s is past the 1 s limit, so the gate proceeds even with the second
            // argument false.
            Assert.Equal(ExpeditionWarm.WarmGate.Proceed, ExpeditionWarm.WarmRetryStep(in state, false, in policy));
        }
    }
}
