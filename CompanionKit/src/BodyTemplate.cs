using BepInEx.Logging;
using ForgeKit;
using UnityEngine;
using CompanionKit.Core;

namespace CompanionKit
{
    /// <summary>
    /// A staged body template: one dormant, stripped puppet body together with the key,
    /// species and attributes it was built from.
    /// </summary>
    public sealed class BodyTemplate
    {
        /// <summary>
        /// The stripped body held dormant until use.
        /// </summary>
        public GameObject Dormant;
        public string Key;
        public string SpeciesId;        // the native name at build time
        public CreatureAttributes Captured; // the source's attributes, captured at build
        /// <summary>
        /// Set when the body was built from a substitute instead of its own species.
        /// </summary>
        public bool Substituted;
    }
}
