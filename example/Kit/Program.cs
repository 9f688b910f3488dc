// The kit's one short example: dotnet run --project example/Kit [-- <config dir>]
// The example world with the plug-in loaded as the mod loader loads it (the save's scene is the expedition
// scene), then what a companion mod does with the kit: harvest a body, capture templates and spawn from one,
// run a companion with its anchor, fight, give a ranged body its shooter, despawn. The player loop is
// fast-forwarded; every [Kit] line prints what the kit's own objects hold at that point.
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using static CompanionKit.Example.CompanionMod;

namespace CompanionKit.Example
{
    /// <summary>The kit's calls in the order a companion mod makes them, on the example world.</summary>
    public static class Program
    {
        /// <summary>
        /// The one persistent behaviour that every Await call runs its coroutine on; its Update
        /// ticks whatever companion is stored in it, so steps K3 to Despawn reach the companion
        /// through this field.
        /// </summary>
        static CompanionMod s_mod;
        /// <summary>
        /// Read once, after the start scene has loaded; every harvest, puppet and distance printed
        /// below is measured against this character.
        /// </summary>
        static Character s_player;

        /// <summary>
        /// The steps run in a fixed order. K2 does not depend on K1, but K3, K4, K5 and Despawn run
        /// only when K1 returned a body. The exit code is 0 only when both the companion and the K2
        /// puppet exist, so a failed K1 returns 1 whatever K2 did.
        /// </summary>
        public static int Main(string[] args)
        {
            World.Register();
            // The expedition scene is the start scene, so wolfA, wolfB and trollA, which K4, K5
            // and Despawn look up by UID, are already loaded.
            World.StartPlugin(args.Length > 0 ? args[0] : Paths.ConfigPath, World.Expedition);
            s_player = CharacterManager.Instance.GetFirstLocalCharacter();
            var modGo = new GameObject("ExampleCompanionMod");
            // Marked persistent so the behaviour and its running coroutines survive the area
            // switches that harvests cause.
            UnityEngine.Object.DontDestroyOnLoad(modGo);
            s_mod = modGo.AddComponent<CompanionMod>();
            Say($"player '{s_player.Name}' in '{SceneManager.GetActiveScene().name}' at {F(s_player.transform.position)}.");

            CompanionBody hyena = K1Harvest();
            bool spawned = K2Template();
            Companion companion = hyena != null ? K3Companion(hyena) : null;
            if (companion != null)
            {
                K4Combat(companion);
                K5Ranged(companion);
                Despawn(companion);
            }
            return companion != null && spawned ? 0 : 1;
        }

        /// <summary>K1: a body harvested from the small additive donor scene.</summary>
        static CompanionBody K1Harvest()
        {
            Say($"K1 harvest 'Hyena' from the additive donor scene '{World.Donor}'.");
            EnvironmentConditions env = EnvironmentConditions.Instance;
            // Await starts the harvest coroutine and pumps the player loop until the callback
            // fires. A harvest that never reports within the default 10 s leaves body null, which
            // takes the failure branch below.
            CompanionBody body = s_mod.Await<CompanionBody>(done => DonorHarvest.Harvest(World.Donor, "Hyena", s_player, done));
            if (body == null)
            {
                Say("K1 FAILED: no body.");
                return null;
            }
            Say($"K1 body '{body.SpeciesId}' at {F(body.transform.position)}, {Dist(body, s_player):F1} m from the player, " +
                $"active {body.gameObject.activeInHierarchy}; captured {AttributeCapture.Describe(body.CapturedStats)}.");
            // Checks the state the donor scene leaves behind. It reports whether the donor is
            // still loaded, whether the environment singleton is still the one read before the
            // harvest, how many destroyed entries remain in the static sound-player and soul-spot
            // lists, and whether the donor's hyena is still registered.
            Say($"K1 after the harvest: '{World.Donor}' loaded {SceneManager.GetSceneByName(World.Donor).IsValid()}, environment singleton kept " +
                $"{EnvironmentConditions.Instance == env}, dead sound players {GlobalAudioManager.m_players.FindAll(p => p == null).Count}, " +
                $"dead soul spots {SoulSpot.m_soulSpots.FindAll(s => s == null).Count}, donor 'hyenaA' registered " +
                $"{CharacterManager.Instance.GetCharacter("hyenaA") != null}.");
            PlayerLoop.RunSeconds(2.5f);
            return body;
        }

        /// <summary>K2: templates captured during one harvest, then a puppet spawned from one with no scene load.</summary>
        static bool K2Template()
        {
            Say("K2 capture templates 'Bandit' and 'Spitter Queen' (no donor of its own: the table's nearest key is 'Spitter').");
            // Both captures happen inside one load of the donor scene. Await<object> only waits
            // for completion; the value the callback returns is discarded here.
            s_mod.Await<object>(done => DonorHarvest.HarvestScene(World.Donor, "templates", scene =>
            {
                BodyTemplateCache.Capture(DonorHarvest.FindLiveInScene(scene, "Bandit"), "Bandit");
                // The name's own donor entry is not used. The search term that TryGetDonorScenes
                // hands back is what is looked up among the scene's live characters, while the
                // capture is still filed under "Spitter Queen".
                DonorHarvest.TryGetDonorScenes("Spitter Queen", out _, out string searchTerm);
                return BodyTemplateCache.Capture(DonorHarvest.FindLiveInScene(scene, searchTerm), "Spitter Queen");
            }, done));
            // Counted after the harvest, so the printed before/after pair shows whether building
            // the puppet loaded any scene.
            int scenes = SceneManager.sceneCount;
            // The bool result is ignored; the null check on the puppet below is this step's only
            // failure test.
            BodyTemplateCache.TryResolveExact("Bandit", out BodyTemplate template);
            CompanionBody puppet = BodyTemplateCache.PuppetFrom(template, s_player);
            if (puppet == null)
            {
                Say("K2 FAILED: no puppet from the 'Bandit' template.");
                return false;
            }
            Say($"K2 cache holds {BodyTemplateCache.Count}; puppet '{puppet.SpeciesId}' built from the template, scenes loaded " +
                $"{scenes} -> {SceneManager.sceneCount}; ragdoll joints {puppet.GetComponentsInChildren<CharacterJoint>(true).Length}; " +
                $"rig {SkeletonRig.Audit(null, puppet.gameObject, _ => { }).Summary}; captured {AttributeCapture.Describe(puppet.CapturedStats)}.");
            // Both lookups use the same name so the line can contrast them. The null-conditional
            // reads keep the message printable when TryResolve finds nothing.
            bool exact = BodyTemplateCache.TryResolveExact("Spitter Queen", out _);
            BodyTemplateCache.TryResolve("Spitter Queen", out BodyTemplate substitute);
            Say($"K2 'Spitter Queen': TryResolveExact gives {exact}; TryResolve hands out a '{substitute?.SpeciesId}' body " +
                $"(substituted {substitute?.Substituted}).");
            // The template puppet is only inspected, so it is removed and the hyena stays the only
            // companion body.
            UnityEngine.Object.Destroy(puppet.gameObject);
            return true;
        }

        /// <summary>K3: the companion adopts the hyena body and is ticked every frame.</summary>
        static Companion K3Companion(CompanionBody body)
        {
            Say("K3 companion adopts the hyena body with combat and is ticked every frame.");
            var companion = new Companion();
            // The CompanionCombat that AdoptBody returns is configured at once with the attack
            // profile from the body's captured stats.
            companion.AdoptBody(body, true).SetAttackProfile(body.CapturedStats);
            // Storing the companion here is what lets CompanionMod.Update tick it; Update skips
            // every frame until a companion with a body is set. The following 3 s of frames are
            // when the anchor is read back.
            s_mod.Companion = companion;
            PlayerLoop.RunSeconds(3f);
            Character anchor = companion.Anchor.Current;
            Say($"K3 anchor '{anchor.name}' spawned {Dist(anchor, s_player):F1} m from the player: {companion.Anchor.HealthSummary()}, " +
                $"protection[Phys] {anchor.Stats.m_damageProtection[0].CurrentValue:F0}, renderers hidden {Hidden(anchor)}, " +
                $"weapon damage {anchor.CurrentWeapon.Damage.TotalDamage:F0}, voice '{anchor.GetComponent<CharacterSoundManager>().m_characterSoundsPresets?.name}', " +
                $"{companion.Anchor.PhysicsFragment()}.");

            Vector3 bodyStart = body.transform.position;
            // Walk sets the player's position by MoveTowards at 3 m/s, one DefaultDelta per loop
            // step, so the 12 m along -x takes about 4 s of frames.
            Walk(s_player, s_player.transform.position + new Vector3(-12f, 0f, 0f), 3f);
            PlayerLoop.RunSeconds(2f);
            Say($"K3 the player walks 12 m: anchor {Dist(anchor, s_player):F1} m behind the player; the body walked " +
                $"{Vector3.Distance(bodyStart, body.transform.position):F1} m and is {Dist(body, anchor):F1} m from the anchor.");

            Vector3 from = s_player.transform.position;
            // A teleport, not a walk. From (488, 20, 500), the expedition spawn after the 12 m
            // walk, the jump is about 42 m, which tests the leash recall.
            s_player.transform.position = new Vector3(530f, 20f, 497f);
            PlayerLoop.RunSeconds(0.5f);
            Say($"K3 the player dashes {Vector3.Distance(from, s_player.transform.position):F0} m: anchor recalled to {Dist(anchor, s_player):F1} m (leash " +
                $"{CompanionRuntime.DefaultSettings.AnchorLeashDistance:F0} m), body {Dist(body, s_player):F1} m from the player.");
            PlayerLoop.RunSeconds(2f);
            return companion;
        }

        /// <summary>K4: an enemy fighting the player, a commanded attack, then peace.</summary>
        static void K4Combat(Companion companion)
        {
            CompanionCombat combat = companion.Body.GetComponent<CompanionCombat>();
            int defeated = 0;
            // The event only increments a local counter; RunUntil below waits up to 30 s for it to
            // become nonzero.
            combat.OnEnemyDefeated += () => defeated++;
            Character wolfB = CharacterManager.Instance.GetCharacter("wolfB");
            Character wolfA = CharacterManager.Instance.GetCharacter("wolfA");
            // The player's shot: the wolf charges the player.
            wolfB.ReceiveHit(s_player.CurrentWeapon, 20f, Vector3.forward, wolfB.CenterPosition, 0f, 1f, s_player, 10f);
            // Read after the player's 20-damage hit, so the reported drop does not include the
            // player's shot.
            float before = wolfB.Health;
            PlayerLoop.RunSeconds(1f);
            // Sampled after 1 s, before the wait for the defeat, to show the target chosen with no
            // command given.
            Character picked = combat.CurrentTarget;
            PlayerLoop.RunUntil(() => defeated > 0, 30f);
            Say($"K4 wolf B attacks the player: with no order given the companion picks '{picked?.UID}'; " +
                $"wolf B health {before:F0} -> {wolfB.Health:F0}, enemies defeated {defeated}.");

            before = wolfA.Health;
            companion.Stance.CommandEngage(wolfA);
            PlayerLoop.RunSeconds(6f);
            Say($"K4 CommandEngage(wolf A): target '{combat.CurrentTarget?.UID}', body {Dist(companion.Body, wolfA):F1} m from it, " +
                $"wolf A health {before:F0} -> {wolfA.Health:F0}.");

            companion.Stance.CommandDisengage();
            // The first second after the disengage is left unmeasured, so the 4 s health window
            // that follows shows only what happens once the command has settled.
            PlayerLoop.RunSeconds(1f);
            before = wolfA.Health;
            PlayerLoop.RunSeconds(4f);
            Say($"K4 CommandDisengage: passive {companion.Stance.Passive}, target '{combat.CurrentTarget?.Name ?? "none"}', " +
                $"body chasing {(companion.Body.CombatTarget != null ? companion.Body.CombatTarget.name : "nothing")}, wolf A health over 4 s {before:F0} -> {wolfA.Health:F0}.");
        }

        /// <summary>K5: a ranged species' shooter captured from its donor, attached to its body, fired at the troll.</summary>
        static void K5Ranged(Companion companion)
        {
            Say("K5 harvest 'Spitter' with its shooter and re-form the companion into it.");
            var rigHolder = new GameObject("ExampleRigHolder");
            // An inactive holder keeps everything that the capture parents under it inactive in
            // the hierarchy.
            rigHolder.SetActive(false);
            ProjectileCapture.RangedAttackRig rig = null;
            // The rig and the puppet are built from the same live donor inside one harvest
            // callback. The returned object is cast back because Await is typed on object, and rig
            // is assigned only inside the callback.
            var spitter = (CompanionBody)s_mod.Await<object>(done => DonorHarvest.Harvest(World.Donor, "Spitter", src =>
            {
                rig = ProjectileCapture.From(src, "Acid", rigHolder.transform);
                return BodyFactory.BuildPuppet(src, s_player, false);
            }, done));
            if (spitter == null || rig == null)
            {
                Say("K5 FAILED: no spitter body or no rig.");
                return;
            }
            // The rig is attached before adoption. The hyena is destroyed only after the spitter
            // is adopted, so the companion always has a body.
            ProjectileCapture.Attach(rig, spitter);
            CompanionBody hyena = companion.Body;
            CompanionCombat combat = companion.AdoptBody(spitter, true);
            UnityEngine.Object.Destroy(hyena.gameObject);
            PlayerLoop.RunSeconds(2f);

            Character troll = CharacterManager.Instance.GetCharacter("trollA");
            Character anchor = companion.Anchor.Current;
            bool setup = spitter.RangedRig.EnsureSetup(anchor);
            Vector3 muzzle = spitter.transform.position + Vector3.up * 1.5f;
            // The filter counts as a hit only characters outside the player's faction, so the
            // volley cannot resolve on the player's side.
            bool fired = spitter.RangedRig.Fire(troll, muzzle, troll.CenterPosition - muzzle,
                c => c.Faction != s_player.Faction);
            // Waits until the volley is no longer in flight, with a 5 s cap.
            PlayerLoop.RunUntil(() => spitter.RangedRig.Volley != Core.RangedSpecial.VolleyState.InFlight, 5f);
            float before = troll.Health;
            // Damage is dealt through the companion's combat only when the rig resolved a hit,
            // using the summed native profile, for example {0, 18} gives 18.
            if (spitter.RangedRig.ResolvedHit != null)
                combat.DealDamageTyped(spitter.RangedRig.ResolvedHit, Total(spitter.RangedRig.NativeDamage),
                    troll.transform.position - spitter.transform.position, spitter.RangedRig.NativeDamage);
            Say($"K5 rig '{spitter.RangedRig.ProjectileName}' on '{spitter.SpeciesId}': setup {setup}, pool {spitter.RangedRig.PoolSize}, fired {fired} " +
                $"at the troll {Dist(spitter, troll):F1} m off; volley {spitter.RangedRig.Volley}, first valid hit '{spitter.RangedRig.ResolvedHit?.Name}'; " +
                $"native damage [{ProjectileCapture.RangedAttackRig.ProfileString(spitter.RangedRig.NativeDamage)}] dealt: troll health {before:F0} -> {troll.Health:F0}.");
        }

        static void Despawn(Companion companion)
        {
            CompanionBody body = companion.Body;
            Character anchor = companion.Anchor.Current;
            // A target is commanded just before Despawn, so the final line shows whether
            // despawning clears the stance's command.
            companion.Stance.CommandEngage(CharacterManager.Instance.GetCharacter("trollA"));
            companion.Despawn();
            s_mod.Companion = null;
            // Read before the body is destroyed.
            bool detached = body.CompanionRef == null;
            UnityEngine.Object.Destroy(body.gameObject);
            // Two frames pass before the anchor reference is compared with null, because Unity's
            // Destroy takes effect at the end of a frame.
            PlayerLoop.Run(2);
            Say($"Despawn: anchor destroyed {anchor == null}, live anchor {companion.Anchor.HasLiveAnchor}; body detached {detached}; " +
                $"stance passive {companion.Stance.Passive}, commanded '{companion.Stance.CommandedTarget?.Name ?? "none"}'.");
        }

        /// <summary>
        /// Counts disabled renderers, including those on inactive children.
        /// </summary>
        static int Hidden(Character c)
        {
            int n = 0;
            foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true)) if (!r.enabled) n++;
            return n;
        }

        /// <summary>
        /// A null profile counts as empty and gives 0.
        /// </summary>
        static float Total(float[] profile)
        {
            float total = 0f;
            foreach (float v in profile ?? new float[0]) total += v;
            return total;
        }


        /// <summary>
        /// Formats vectors to one decimal place in the printed lines.
        /// </summary>
        static string F(Vector3 v) => v.ToString("F1");

        /// <summary>
        /// Every line the example prints starts with "[Kit]".
        /// </summary>
        static void Say(string text) => Console.WriteLine("[Kit] " + text);
    }
}
