/*
 * Runs the kit's jobs end to end in the harness world. Each test boots the expedition scene, makes
 * a KitMod, harvests or adopts through its calls and then advances simulated time with Run or
 * RunUntil. It checks world objects and expected log lines. The Collection attribute puts every
 * test in the harness's collection, so xUnit does not run them in parallel with the others in it.
 */
using System.Linq;
using CompanionKit.Core;
using CompanionKit.Example;
using CompanionKit.Tests.Plugin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static CompanionKit.Example.CompanionMod;
using static CompanionKit.Tests.Kit.KitMod;

namespace CompanionKit.Tests.Kit
{
    /// <summary>The kit's jobs K1–K5 through its own calls, joined as a companion mod joins them (example/Kit),
    /// on the example world with the plug-in loaded and the save's scene the expedition scene.</summary>
    [Collection(WorldHarness.Collection)]
    public class KitJobsTests
    {
        /// <summary>Where the party meets the wolves: 12.2 m from wolf B, out of both wolves' sight; the player faces
        /// away, so the body and anchor spawn 11.2 m from wolf B (within the companion's aggro range).</summary>
        static readonly Vector3 Ridge = new Vector3(531f, 20f, 496f);

        [Fact]
        public void K1_HarvestBuildsABodyFromTheFrozenAdditiveDonorAndTearsTheDonorDown()
        {
            // The harvest loads the donor scene, builds the body about 2 m from the player with
            // the donor's stats, then unloads the donor. It must leave the home scene's
            // environment singleton in place and leave no destroyed entries in the audio and
            // soul-spot registries.
            using var w = WorldHarness.Boot(startScene: World.Expedition);
            KitMod mod = Create();
            EnvironmentConditions env = EnvironmentConditions.Instance;

            CompanionBody body = mod.Harvest("Hyena");

            Assert.NotNull(body);
            Assert.Equal("Hyena", body.SpeciesId);
            Assert.True(body.gameObject.activeInHierarchy);
            Assert.InRange(Dist(body, w.Player), 1.9f, 2.1f);
            Assert.Equal(90f, body.CapturedStats.MaxHealth);
            Assert.Equal(30f, body.CapturedStats.Resist[(int)DamageType.Types.Decay]);
            Assert.False(SceneManager.GetSceneByName(World.Donor).IsValid());
            Assert.Null(CharacterManager.Instance.GetCharacter("hyenaA"));
            Assert.Same(env, EnvironmentConditions.Instance);
            // A destroyed object compares equal to null in Unity, so a null here would be a
            // torn-down donor object still registered.
            Assert.DoesNotContain(GlobalAudioManager.m_players, p => p == null);
            Assert.DoesNotContain(SoulSpot.m_soulSpots, s => s == null);
            w.Expect("donor Start/Update never ran");
            w.Expect("[HARVEST] detached 1 ambience source(s)");

            // 2.5 s of simulated time passes the 2 s deferred sky restore logged below.
            w.Run(2.5f);
            w.Expect("[SKY] deferred+2s: skybox='BergSky'");
            w.Expect("unused-asset purge SKIPPED for harvest #1");
        }

        [Fact]
        public void K2_ATemplateCapturedInAHarvestSpawnsARepairedRagdolledPuppetWithoutASceneLoad()
        {
            using var w = WorldHarness.Boot(startScene: World.Expedition);
            KitMod mod = Create();
            // Await drives the asynchronous harvest to its callback and returns the captured
            // template. Any scene loads it makes happen before the counter below is attached.
            var captured = (BodyTemplate)mod.Await<object>(done => DonorHarvest.Harvest(World.Donor, "Bandit",
                src => BodyTemplateCache.Capture(src, "Bandit"), done));
            int loads = 0;
            SceneManager.sceneLoaded += (s, m) => loads++;

            // The exact lookup tolerates padding and lower case.
            Assert.True(BodyTemplateCache.TryResolveExact(" bandit ", out BodyTemplate template));
            Assert.Same(captured, template);
            CompanionBody puppet = BodyTemplateCache.PuppetFrom(template, w.Player);
            w.Run(0.1f);

            Assert.Equal(0, loads);
            Assert.Equal("Bandit", puppet.SpeciesId);
            Assert.Same(template.Captured, puppet.CapturedStats);
            Assert.Equal(110f, puppet.CapturedStats.MaxHealth);
            Assert.True(puppet.gameObject.activeInHierarchy);
            // The puppet must carry exactly one joint, linked to a "Hips" body under the puppet's
            // own root, not to the donor's. The log expects that one link was remapped by name.
            CharacterJoint joint = Assert.Single(puppet.GetComponentsInChildren<CharacterJoint>(true));
            Assert.Equal("Thigh", joint.name);
            Assert.Equal("Hips", joint.connectedBody.name);
            Assert.Same(puppet.transform, joint.connectedBody.transform.parent);
            Assert.True(SkeletonRig.Audit(null, puppet.gameObject, _ => { }).Healthy);
            w.Expect("rig repair ('Bandit'): 0 remapped by path, 1 by name");
        }

        [Fact]
        public void K3_TheCompanionSpawnsADressedAnchorByThePlayerTheBodyWalksAfterItAndDespawnUndoesIt()
        {
            using var w = WorldHarness.Boot(startScene: World.Expedition);
            KitMod mod = Create();
            CompanionBody body = mod.Harvest("Hyena");
            Companion companion = mod.Adopt(body);
            w.Run(3f);

            Character anchor = companion.Anchor.Current;
            Assert.NotNull(anchor);
            // Adopting spawns an anchor within 2.6 m of the player, and the body follows the
            // anchor's transform. The anchor carries the captured health and armour. Its renderers
            // are off, its audio is muted and its weapon does zero damage, so only the body is
            // seen and heard. It also ignores collision with the player.
            Assert.InRange(Dist(anchor, w.Player), 0f, 2.6f);
            Assert.Same(anchor.transform, body.FollowOverride);
            Assert.Equal(90f, anchor.Stats.MaxHealth);
            Assert.Equal(90f, anchor.Health);
            Assert.Equal(4f, anchor.Stats.m_damageProtection[(int)DamageType.Types.Physical].CurrentValue);
            Assert.All(anchor.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.All(anchor.GetComponentsInChildren<AudioSource>(true), a => Assert.True(a.mute));
            Assert.Equal(0f, anchor.CurrentWeapon.Damage.TotalDamage);
            Assert.Equal("HyenaVoice", anchor.GetComponent<CharacterSoundManager>().m_characterSoundsPresets.name);
            Assert.True(Physics.GetIgnoreCollision(anchor.CharacterController, w.Player.CharacterController));

            Vector3 start = body.transform.position;
            // The player walks 12 m in 3 s. After 2 more seconds the anchor and the body must be
            // near, and the body must have covered over 6 m.
            Walk(w.Player, w.Player.transform.position + new Vector3(-12f, 0f, 0f), 3f);
            w.Run(2f);
            Assert.InRange(Dist(anchor, w.Player), 1f, 3f);
            Assert.InRange(Dist(body, anchor), 1f, 3f);
            Assert.True(Vector3.Distance(start, body.transform.position) > 6f);

            companion.Stance.CommandDisengage();
            companion.Despawn();
            mod.Companion = null;
            w.Run(0.1f);
            // Despawn destroys the anchor, which is Unity-null afterwards. It also clears the
            // body's back-reference and leaves the stance not passive.
            Assert.True(anchor == null);
            Assert.False(companion.Anchor.HasLiveAnchor);
            Assert.Null(body.CompanionRef);
            Assert.False(companion.Stance.Passive);
        }

        [Fact]
        public void K4_TheCompanionFightsThePlayersAttackerThenTheCommandedTargetThenStops()
        {
            using var w = WorldHarness.Boot(startScene: World.Expedition);
            // Placing the player at the ridge facing away keeps both wolves idle until the
            // scripted hit.
            w.Player.transform.SetPositionAndRotation(Ridge, Quaternion.LookRotation(new Vector3(-1f, 0f, 0f)));
            KitMod mod = Create();
            Companion companion = mod.Adopt(mod.Harvest("Hyena"));
            CompanionCombat combat = companion.Body.GetComponent<CompanionCombat>();
            w.Run(2f);
            Character wolfA = CharacterManager.Instance.GetCharacter("wolfA");
            Character wolfB = CharacterManager.Instance.GetCharacter("wolfB");

            // The player's hit on wolf B must make it the companion's target within half a second,
            // logged as player-engaged.
            wolfB.ReceiveHit(w.Player.CurrentWeapon, 20f, Vector3.forward, wolfB.CenterPosition, 0f, 1f, w.Player, 10f);
            w.Run(0.5f);
            Assert.Same(wolfB, combat.CurrentTarget);
            w.Expect("-> Wolf (player-engaged");
            w.Run(4f);
            Assert.True(wolfB.Health < 100f);

            // A commanded target replaces the player's one. After 6 s the combat component, the
            // body and the anchor's targeting all point at wolf A, within attack range.
            companion.Stance.CommandEngage(wolfA);
            w.Run(6f);
            Assert.Same(wolfA, combat.CurrentTarget);
            Assert.Same(wolfA.transform, companion.Body.CombatTarget);
            Assert.Same(wolfA, companion.Anchor.AI.TargetingSystem.LockedCharacter);
            Assert.InRange(Dist(companion.Body, wolfA), 0f, CompanionRuntime.DefaultSettings.AttackRange);
            Assert.True(wolfA.Health < 120f);

            companion.Stance.CommandDisengage();
            w.Run(0.5f);
            // Health is read after half a second so that a hit already under way is counted first.
            // No change over the next 4 s shows that disengaging really stopped the fight.
            float health = wolfA.Health;
            w.Run(4f);
            Assert.True(companion.Stance.Passive);
            Assert.Null(combat.CurrentTarget);
            Assert.Null(companion.Body.CombatTarget);
            w.Expect("[ANCHOR] released 'Wolf's reciprocal lock on the anchor.");
            Assert.Equal(health, wolfA.Health);
        }

        [Fact]
        public void K5_ACapturedShooterOnTheBodyFiresAVolleyResolvedOnItsFirstValidHit()
        {
            using var w = WorldHarness.Boot(startScene: World.Expedition);
            w.Player.transform.SetPositionAndRotation(Ridge, Quaternion.LookRotation(new Vector3(-1f, 0f, 0f)));
            KitMod mod = Create();
            // Children of an inactive object are inactive in the hierarchy, so the captured rig
            // stays dormant until Attach moves it under the body.
            var holder = new GameObject("RigHolder");
            holder.SetActive(false);
            ProjectileCapture.RangedAttackRig rig = null;
            // The rig is captured inside the harvest callback, while the donor source still exists
            // and before the donor is torn down.
            var body = (CompanionBody)mod.Await<object>(done => DonorHarvest.Harvest(World.Donor, "Spitter", src =>
            {
                rig = ProjectileCapture.From(src, "Acid", holder.transform);
                return BodyFactory.BuildPuppet(src, w.Player, false);
            }, done));
            ProjectileCapture.Attach(rig, body);
            Companion companion = mod.Adopt(body);
            w.Run(2f);
            Character troll = CharacterManager.Instance.GetCharacter("trollA");

            Assert.Same(rig, body.RangedRig);
            Assert.Same(body.transform, rig.Root.transform.parent);
            Assert.True(rig.EnsureSetup(companion.Anchor.Current));
            Assert.Equal(2, rig.PoolSize);
            Assert.Equal(18f, rig.NativeDamage[(int)DamageType.Types.Decay]);
            // The muzzle is 1.5 m above the body's origin, aimed at the troll's centre.
            Vector3 muzzle = body.transform.position + Vector3.up * 1.5f;
            // The filter accepts only characters of another faction than the player's, so the
            // troll is a valid hit. One impact log line shows the volley resolves on its first hit
            // and ignores the rest.
            Assert.True(rig.Fire(troll, muzzle, troll.CenterPosition - muzzle, c => c.Faction != w.Player.Faction));
            Assert.Equal(RangedSpecial.VolleyState.InFlight, rig.Volley);
            Assert.True(w.RunUntil(() => rig.Volley != RangedSpecial.VolleyState.InFlight, 5f));
            Assert.Equal(RangedSpecial.VolleyState.Hit, rig.Volley);
            Assert.Same(troll, rig.ResolvedHit);
            Assert.Equal(1, w.Count("[BOLT] impact: hit 'Troll'"));
            Assert.Equal(600f, troll.Health);

            // This filter rejects the troll, so the volley ends as Missed with no resolved hit.
            // RunUntil returns false if 5 s pass without the volley leaving flight.
            Assert.True(rig.Fire(troll, muzzle, troll.CenterPosition - muzzle, c => c != troll));
            Assert.True(w.RunUntil(() => rig.Volley != RangedSpecial.VolleyState.InFlight, 5f));
            Assert.Equal(RangedSpecial.VolleyState.Missed, rig.Volley);
            Assert.Null(rig.ResolvedHit);
        }
    }
}
