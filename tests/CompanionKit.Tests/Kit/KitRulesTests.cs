/*
 * Checks the kit's rules against the booted example world. Each test boots a fresh WorldHarness,
 * which resets every static, and most create a KitMod whose inherited Await hands back what the
 * kit's callback-style calls deliver. The harvest tests pass a selector over the donor Character,
 * either its UID or a captured BodyTemplate, so the returned value shows which donor was used. The
 * leash and combat tests adopt a harvested Hyena and then move the player or issue an order. The
 * Phantom test drives AnchorPhysics.Sync directly.
 */
using System.Collections.Generic;
using CompanionKit.Example;
using CompanionKit.Tests.Plugin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static CompanionKit.Example.CompanionMod;
using static CompanionKit.Tests.Kit.KitMod;

namespace CompanionKit.Tests.Kit
{
    /// <summary>The rules the kit's jobs rest on: the harvest chain's fallback, pinned donors, substitution
    /// refusal, the leash recall, the commanded target beyond the combat leash and a replaced Phantom anchor.</summary>
    [Collection(WorldHarness.Collection)]
    public class KitRulesTests
    {
        [Fact]
        public void HarvestChain_TakesAnExactDonorFromALaterSceneAndFallsBackToTheFirstSubstringOne()
        {
            using var w = WorldHarness.Boot();
            // A den whose only troll is a whelp: a substring donor for "Troll".
            SceneManager.RegisterScene("Den", _ => Character.Create(new CharacterSetup { Name = "Troll Whelp", UID = "whelp", ViewID = -1 },
                new Vector3(-60f, 0f, -60f), Quaternion.identity));
            KitMod mod = Create();
            // Chain tries the scenes in the order given and returns the chosen donor's UID; the
            // "as string" cast turns any non-string result into null.
            string Chain(params string[] scenes) => mod.Await<object>(done => DonorHarvest.HarvestChain(
                new List<string>(scenes), "Troll", src => src.UID, done)) as string;

            // When the expedition scene follows Den, its exact donor trollA wins over Den's
            // substring whelp, so Den is only deferred and never fallen back to.
            Assert.Equal("trollA", Chain("Den", World.Expedition));
            w.Expect("'Den' has only a substring donor 'Troll Whelp' for 'Troll' — deferring");
            w.Refute("falling back");

            // When no later scene yields an exact donor, or Den is the only scene, the chain
            // settles on Den's substring donor.
            Assert.Equal("whelp", Chain("Den", World.Menu));
            w.Expect("falling back to the substring donor in 'Den'");
            Assert.Equal("whelp", Chain("Den"));
        }

        [Fact]
        public void PinnedDonor_BeatsTheExactNameNeverFallsBackToNamesAndNamesTheTemplate()
        {
            // The appended lines pin Hyena to a donor GameObject named Spitter and Bandit to one
            // named Brigand, both in Grotto.
            using var w = WorldHarness.Boot(files: new Dictionary<string, string>
            {
                ["DonorScenes.txt"] = World.DonorTable + "Hyena|Spitter=Grotto\nBandit|Brigand=Grotto\n",
            });
            KitMod mod = Create();
            object Harvest(string creature, System.Func<Character, object> use) =>
                mod.Await<object>(done => DonorHarvest.Harvest(World.Donor, creature, use, done));

            // Hyena resolves through its pin to the Spitter donor, whose UID is spitterA.
            Assert.Equal("spitterA", Harvest("Hyena", src => src.UID));
            // Brigand is absent from Grotto, and the pin makes the harvest yield null instead of
            // matching by name.
            Assert.Null(Harvest("Bandit", src => src.UID));
            w.Expect("'Bandit' is PINNED to donor GameObject 'Brigand', which is not in 'Grotto' — no name fallback");

            // Capturing under the species that was asked for gives an unsubstituted template,
            // which the exact lookup then accepts.
            var template = (BodyTemplate)Harvest("Hyena", src => BodyTemplateCache.Capture(src, "Hyena"));
            Assert.Equal("Hyena", template.SpeciesId);
            Assert.False(template.Substituted);
            Assert.True(BodyTemplateCache.TryResolveExact("Hyena", out _));
        }

        [Fact]
        public void SubstituteTemplate_IsRefusedByTheExactDoorwayButHandedToAPetUnderItsOwnSpecies()
        {
            using var w = WorldHarness.Boot();
            KitMod mod = Create();
            // Asking for "Spitter Queen" from a Spitter donor makes Capture mark the template
            // Substituted and keep the donor's species.
            var queen = (BodyTemplate)mod.Await<object>(done => DonorHarvest.Harvest(World.Donor, "Spitter",
                src => BodyTemplateCache.Capture(src, "Spitter Queen"), done));
            Assert.True(queen.Substituted);
            Assert.Equal("Spitter", queen.SpeciesId);

            // The exact lookup refuses the substitute and outputs null, while TryResolve hands out
            // the very same instance and also matches the lower-case key.
            Assert.False(BodyTemplateCache.TryResolveExact("Spitter Queen", out BodyTemplate refused));
            Assert.Null(refused);
            Assert.True(BodyTemplateCache.TryResolve("Spitter Queen", out BodyTemplate handed));
            Assert.True(BodyTemplateCache.TryResolve("spitter queen", out _));
            Assert.Same(queen, handed);
            // Count matches ordinally, so only lines quoting the key as 'Spitter Queen' are
            // counted.
            Assert.Equal(1, w.Count("SUBSTITUTION: asked for 'Spitter Queen'"));
            // A puppet built from the substitute keeps the donor's species, not the name that was
            // requested.
            Assert.Equal("Spitter", BodyTemplateCache.PuppetFrom(handed, w.Player).SpeciesId);
        }

        [Fact]
        public void Leash_TheAnchorWalksWithinItAndIsRecalledBeyondItWithTheBodyWarpingAfter()
        {
            using var w = WorldHarness.Boot(startScene: World.Expedition);
            KitMod mod = Create();
            CompanionBody body = mod.Harvest("Hyena");
            mod.Adopt(body);
            // Three seconds let the adopted companion settle before its anchor is read.
            w.Run(3f);
            Character anchor = mod.Companion.Anchor.Current;

            // After a 15-unit step the anchor walks after the player and ends 10 to 17 units away,
            // with the body within 3 units of it.
            w.Player.transform.position += new Vector3(-15f, 0f, 0f);
            w.Run(0.2f);
            Assert.InRange(Dist(anchor, w.Player), 10f, 17f);
            Assert.InRange(Dist(body, anchor), 0f, 3f);

            // A further 25-unit step, 40 in all, is expected to exceed the leash. The anchor is
            // recalled onto the player within 0.2s, and the body needs another second before the
            // unforced warp is logged.
            w.Player.transform.position += new Vector3(-25f, 0f, 0f);
            w.Run(0.2f);
            Assert.InRange(Dist(anchor, w.Player), 0f, 1f);
            w.Run(1f);
            Assert.InRange(Dist(body, w.Player), 0f, 1.5f);
            w.Expect("[PUPPET] warped to player (force=False)");
        }

        [Fact]
        public void CommandedTargetBeyondTheCombatLeash_IsDroppedWithItsOrder()
        {
            using var w = WorldHarness.Boot(startScene: World.Expedition);
            KitMod mod = Create();
            Companion companion = mod.Adopt(mod.Harvest("Hyena"));
            w.Run(2f);
            Character troll = CharacterManager.Instance.GetCharacter("trollA");
            // This precondition places the troll beyond the default combat leash before the order
            // is given.
            Assert.True(Dist(companion.Body, troll) > CompanionRuntime.DefaultSettings.CombatLeashDistance);

            companion.Stance.CommandEngage(troll);
            w.Run(0.5f);
            // Within half a second both the order and every combat target are cleared, and
            // dropping the order does not turn the stance passive.
            Assert.Null(companion.Stance.CommandedTarget);
            Assert.False(companion.Stance.Passive);
            Assert.Null(companion.Body.GetComponent<CompanionCombat>().CurrentTarget);
            Assert.Null(companion.Body.CombatTarget);
        }

        /// <summary>
        /// This overrides only the anchor-player collision mode, setting it to Phantom.
        /// </summary>
        sealed class PhantomSettings : CompanionSettingsDefaults
        {
            public override CompanionKit.Core.AnchorCollisionMode AnchorPlayerCollision => CompanionKit.Core.AnchorCollisionMode.Phantom;
        }

        [Fact]
        public void PhantomAnchorReplaced_GetsItsBlockingVolumesBack()
        {
            using var w = WorldHarness.Boot(startScene: World.Expedition);
            Character wolfA = CharacterManager.Instance.GetCharacter("wolfA");
            Character wolfB = CharacterManager.Instance.GetCharacter("wolfB");
            Character anchor = wolfA;
            // Both lambdas read the local variable anchor, so reassigning it swaps the anchor that
            // Sync sees without building a new AnchorPhysics.
            var physics = new AnchorPhysics(() => anchor, () => new PhantomSettings());
            physics.Sync();
            Assert.False(wolfA.CharacterController.detectCollisions);

            // Once wolfB becomes the anchor, Sync gives wolfA its collisions back and turns off
            // wolfB's.
            anchor = wolfB;
            physics.Sync();
            Assert.True(wolfA.CharacterController.detectCollisions);
            Assert.False(wolfB.CharacterController.detectCollisions);
        }
    }
}
