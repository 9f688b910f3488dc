using UnityEngine;

namespace CompanionKit.Tests.Kit
{
    /// <summary>
    /// A companion mod as the kit tests join it (as example/Kit does): a behaviour that ticks its companion every
    /// frame with itself as the host, keeps the anchor's stats on the body's captured ones, and runs the kit's
    /// coroutines (example/Kit's <see cref="CompanionKit.Example.CompanionMod"/>), with the tests' shortcuts.
    /// </summary>
    public sealed class KitMod : CompanionKit.Example.CompanionMod
    {
        /// <summary>The mod's persistent GameObject with this behaviour.</summary>
        public static KitMod Create()
        {
            var go = new GameObject("TestCompanionMod");
            DontDestroyOnLoad(go);
            return go.AddComponent<KitMod>();
        }

        /// <summary>A body harvested from the donor scene for <paramref name="creature"/>, built in front of the player.</summary>
        public CompanionBody Harvest(string creature) =>
            Await<CompanionBody>(done => DonorHarvest.Harvest(CompanionKit.Example.World.Donor, creature,
                CharacterManager.Instance.GetFirstLocalCharacter(), done));

        /// <summary>A new companion wearing <paramref name="body"/> with combat, ticked from now on.</summary>
        public Companion Adopt(CompanionBody body)
        {
            Companion = new Companion();
            Companion.AdoptBody(body, true).SetAttackProfile(body.CapturedStats);
            return Companion;
        }
    }
}
