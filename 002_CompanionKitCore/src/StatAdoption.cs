namespace CompanionKit.Core
{
    public static class StatAdoption
    {
        /// <summary>
        /// Whether a template captured from <paramref name="capturedSpecies"/> is the species that
        /// was asked for; a substring donor is a substitute, not the same species.
        /// </summary>
        // Inferred: same species means equal names (Species.NameEquals), from BodyTemplateCache.
        public static bool IsSameSpecies(string askedSpecies, string capturedSpecies)
        {
            return Species.NameEquals(askedSpecies, capturedSpecies);
        }
    }
}
