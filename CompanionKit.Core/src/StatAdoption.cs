namespace CompanionKit.Core
{
    public static class StatAdoption
    {
        /// <summary>
        /// Whether a template captured from <paramref name="capturedSpecies"/> is the species that
        /// was asked for; a substring donor is a substitute, not the same species.
        /// </summary>
        public static bool IsSameSpecies(string askedSpecies, string capturedSpecies)
        {
            return Species.NameEquals(askedSpecies, capturedSpecies);
        }
    }
}
