namespace CompanionKit.Core
{
    /// <summary>Where the companion's combat target came from.</summary>
    public enum CombatTargetSource
    {
        None,
        Commanded,
        AnchorDefend,
        PlayerEngaged,
    }

    /// <summary>What the combat scan saw this tick, as CombatTargetPolicy reads it.</summary>
    public struct CombatTargetFacts
    {
        public bool StancePassive;
        public bool CommandedExists;
        public float CommandedDistance;
        public bool AnchorDefendExists;
        /// <summary>The defend candidate is the lock the companion itself last asserted.</summary>
        public bool AnchorDefendIsEcho;
        public float AnchorDefendDistance;
        public bool PlayerInCombat;
        public bool PlayerEngagedExists;
        public float PlayerEngagedDistance;
        public float AggroRange;
        public float CombatLeashDistance;
    }

    /// <summary>The chosen source, why, and whether the commanded order is dropped.</summary>
    public struct CombatTargetDecision
    {
        public CombatTargetSource Source;
        public string Reason;
        public bool DropCommandedOrder;
    }
}
