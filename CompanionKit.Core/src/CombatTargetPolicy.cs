/*
 * Chooses a combat target source from a snapshot of facts in strict priority: passive stance,
 * commanded target, anchor-defend target, then the player's engaged target. Once a source is
 * present and within aggro range it decides the result. A target of that source that lies beyond
 * the leash clears the target instead of falling through to a lower source.
 */
namespace CompanionKit.Core
{
    public static class CombatTargetPolicy
    {
        public static CombatTargetDecision Decide(CombatTargetFacts f)
        {
            if (f.StancePassive) return Clear("passive");

            if (f.CommandedExists)
            {
                // A commanded target ignores aggro range and is checked only against the leash.
                // Past the leash, the decision also asks the caller to drop the order.
                if (f.CommandedDistance > f.CombatLeashDistance)
                    return new CombatTargetDecision
                    {
                        Source = CombatTargetSource.None,
                        Reason = StaleReason,
                        DropCommandedOrder = true,
                    };
                return new CombatTargetDecision { Source = CombatTargetSource.Commanded, Reason = "commanded" };
            }

            // Echo entries are skipped. With aggro 20 and leash 15, a defend target at 18 clears
            // as stale and never reaches the player-engaged check, while one at 25 falls through.
            if (f.AnchorDefendExists && !f.AnchorDefendIsEcho &&
                f.AnchorDefendDistance <= f.AggroRange)
            {
                if (f.AnchorDefendDistance > f.CombatLeashDistance)
                    return Clear(StaleReason);
                return new CombatTargetDecision
                {
                    Source = CombatTargetSource.AnchorDefend,
                    Reason = "anchor-defend",
                };
            }

            // This check comes after anchor-defend, so defending the anchor works even when the
            // player is not in combat.
            if (!f.PlayerInCombat) return Clear("player-not-in-combat");

            if (f.PlayerEngagedExists && f.PlayerEngagedDistance <= f.AggroRange)
            {
                if (f.PlayerEngagedDistance > f.CombatLeashDistance)
                    return Clear(StaleReason);
                return new CombatTargetDecision
                {
                    Source = CombatTargetSource.PlayerEngaged,
                    Reason = "player-engaged",
                };
            }

            return Clear("none-in-aggro-range");
        }

        private static CombatTargetDecision Clear(string reason)
        {
            return new CombatTargetDecision
            {
                Source = CombatTargetSource.None,
                Reason = reason,
            };
        }

        private const string StaleReason = "beyond-combat-leash (stale, dropped)";
    }
}
