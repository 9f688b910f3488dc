namespace CompanionKit.Core
{
    /// <summary>
    /// How a donor scene's best creature matched the asked-for species.
    /// </summary>
    public enum DonorMatch
    {
        None,
        Substring,
        Exact,
    }
}
