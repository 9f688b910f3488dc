namespace CompanionKit.Core
{
    /// <summary>When the anchor is glued to the body.</summary>
    public enum AnchorGlueMode
    {
        Follow,
        Combat,
        Mixed,
        Always,
        Pin,
    }

    /// <summary>How a glue tick moves the anchor onto the body.</summary>
    public enum AnchorGlueAction
    {
        None,
        Write,
        SafeTeleport,
        AgentWarp,
    }

    /// <summary>How the anchor's colliders meet the player's.</summary>
    public enum AnchorCollisionMode
    {
        Off,
        PassPlayer,
        Phantom,
        NoCollider,
    }

    /// <summary>What one collider pair needs done to its ignore flag.</summary>
    public enum AnchorPhysAction
    {
        None,
        Stamp,
        Restamp,
        Unstamp,
    }
}
