namespace CompanionKit
{
    /// <summary>
    /// A companion's tuning, read live by its body, anchor and combat; <see cref="CompanionSettingsDefaults"/>
    /// is the default table, and a companion mod may inject its own.
    /// </summary>
    public interface ICompanionSettings
    {
        float AttackDamage { get; }
        float AttackInterval { get; }
        float AggroRange { get; }
        float AttackRange { get; }
        float CombatLeashDistance { get; }
        float DisengageRunHomeSeconds { get; }
        bool AttackVocals { get; }
        bool AnchorInvisible { get; }
        bool AnchorShowHealthBar { get; }
        bool AnchorLinkSummonSlot { get; }
        float AnchorLeashDistance { get; }
        float AnchorRespawnSeconds { get; }
        bool AnchorDealsDamage { get; }
        bool SpeciesVoice { get; }
        CompanionKit.Core.AnchorGlueMode GlueMode { get; }
        float GlueOffsetBehind { get; }
        bool UnifyTargets { get; }
        string GhostPrefabName { get; }
        CompanionKit.Core.AnchorCollisionMode AnchorPlayerCollision { get; }
        float ModelYawOffset { get; }
        float LoafDistanceMin { get; }
        float LoafDistanceMax { get; }
        float LoafRepickDistance { get; }
        string LogTagSuffix { get; }
    }
}
