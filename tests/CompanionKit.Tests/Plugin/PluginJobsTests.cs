/*
 * Exercises each plug-in verb and background job against the booted world. Verbs go through the
 * harness's Command, which appends them to ck_cmd.txt and waits for the file to empty. Options
 * come from the cfg text passed to Boot, and the checks cover log lines, the template cache,
 * config-folder files, scene and object state. Most tests turn boot warming off so that only their
 * own commands start trips. P13 and P14 share HarvestDonorSavingInside, which runs a donor-scene
 * harvest while a save fires on every scene load.
 */
using System.IO;
using System.Linq;
using CompanionKit.Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace CompanionKit.Tests.Plugin
{
    /// <summary>The plug-in's jobs, driven as example/Host joins them: verbs through ck_cmd.txt,
    /// options in the cfg file, the player loop fast-forwarded.</summary>
    [Collection(WorldHarness.Collection)]
    public class PluginJobsTests
    {
        /// <summary>
        /// This config turns boot warming off so that no trip starts unless a test commands it.
        /// </summary>
        const string WarmOff = "[Expedition]\nAutoWarmAtBoot = off\n";

        [Fact]
        public void P1_LoadAnnouncesItselfAndAppliesItsPatches()
        {
            using var w = WorldHarness.Boot(WarmOff);
            w.Expect("[Message:CompanionKit] CompanionKit 0.1.0 loaded.");
            // Boot unpatches this GUID first, so the count of methods owned by the plug-in,
            // expected to be seven, reflects this boot alone.
            Assert.Equal(7, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(CompanionKit.Plugin.GUID)));
        }

        [Fact]
        public void P2_ExpeditionAloneReportsStatusCensusManifestConfigAndUsage()
        {
            using var w = WorldHarness.Boot(WarmOff);
            // The bare verb with nothing cached reports status, census, manifest and config, and
            // prints its usage.
            w.Command("expedition");
            w.Expect("[EXPEDITION] no expedition in progress (last trip ended home: True) (return-leg delay 2.0s, return retry 20s)");
            w.Expect("[TEMPLATE] body-template cache empty.");
            w.Expect("[EXPEDITION] manifest: no dumped scenes recorded yet (ck_expeditions.txt).");
            w.Expect("config: CaptureOnSceneEntry=True, AutoWarmAtBoot=off, AlwaysWarmSpecies=''; boot auto-warm this launch: off.");
            w.Expect("[EXPEDITION] usage: expedition <scene|species>");
        }

        [Fact]
        public void P3_ExpeditionDelaySetsTheReturnLegDelayAndABadValueGetsTheUsage()
        {
            using var w = WorldHarness.Boot(WarmOff);
            // "x" fails to parse and 31 exceeds the 0 to 30 range, so each prints the usage once
            // while the delay of 5 stays set.
            w.Command("expedition delay 5", "expedition delay x", "expedition delay 31");
            w.Expect("return-leg delay set to 5.0s");
            Assert.Equal(2, w.Count("[EXPEDITION] usage: expedition delay <seconds 0-30>"));
            w.Command("expedition Berg");
            Assert.True(w.RunUntilLog("complete:", 40f), w.Log);
            w.Expect("return leg: dwelling 5.0s before requesting 'Meadow'.");
        }

        [Fact]
        public void P4_ExpeditionToASceneRoundTripsCapturesRecordsAndRestoresTheParty()
        {
            using var w = WorldHarness.Boot(WarmOff);
            // The player is moved off the spawn point so that the trip is shown to restore this
            // exact spot.
            var walkedTo = new Vector3(12f, 0f, -7f);
            w.Player.Teleport(walkedTo, Quaternion.identity);
            // The second trip is refused because the first is already running.
            w.Command("expedition Berg", "expedition Levant");
            w.Expect("departing 'Meadow' → 'Berg' (1 player position(s) marked");
            w.Expect("already running ('Berg', leg 1) — refusing a second one.");
            Assert.True(w.RunUntilLog("[EXPEDITION] complete:", 40f), w.Log);
            w.Expect("auto-passed the continue gate (leg 1) — no keypress needed.");
            w.Expect("auto-passed the continue gate (leg 2) — no keypress needed.");
            // Berg yields two new templates, Wolf and Troll, which are resolved exactly below.
            w.Expect("complete: 2 NEW body template(s) cached from 'Berg'.");
            Assert.Equal(World.Home, SceneManager.GetActiveScene().name);
            // Vector3 equality here expects the marked position back.
            Assert.Equal(walkedTo, w.Player.transform.position);
            Assert.True(BodyTemplateCache.TryResolveExact("Wolf", out _) && BodyTemplateCache.TryResolveExact("Troll", out _));
            Assert.Contains("Berg", File.ReadAllLines(Path.Combine(w.ConfigDir, "ck_expeditions.txt")));
        }

        [Fact]
        public void P5_ExpeditionToASpeciesTravelsToItsFirstExpeditionScene_RefusesAdditiveOnesAndSuggestsScenes()
        {
            using var w = WorldHarness.Boot(WarmOff);
            // Hyena's donors are additive and covered by the normal harvest chain, and "Bergen" is
            // neither a scene nor a species, so neither command departs.
            w.Command("expedition Hyena", "expedition Bergen");
            w.Expect("'Hyena' has ADDITIVE donors (Grotto) — the normal harvest chain covers it");
            w.Expect("'Bergen' is neither a build-settings scene (did you mean: Berg) nor a species with donor-table entries.");
            w.Refute("departing");
            // The lower-case name resolves to the species Scorpion, whose donor scene is Levant.
            w.Command("expedition scorpion");
            w.Expect("species 'Scorpion' → expedition donor 'Levant'.");
            Assert.True(w.RunUntilLog("[EXPEDITION] complete:", 40f), w.Log);
            w.Expect("complete: 1 NEW body template(s) cached from 'Levant'.");
        }

        [Fact]
        public void P6_TemplateClearFreesTheCachedTemplates()
        {
            // Booting into Berg captures its two species on entry, so the cache starts at two.
            using var w = WorldHarness.Boot(WarmOff, World.Expedition);
            Assert.Equal(2, BodyTemplateCache.Count);
            w.Command("templateclear");
            w.Expect("[TEMPLATE] cleared 2 cached body template(s).");
            Assert.Equal(0, BodyTemplateCache.Count);
        }

        [Fact]
        public void P7_TemplateProbeReportsSpeciesAndMeshReadability()
        {
            using var w = WorldHarness.Boot(WarmOff, World.Expedition);
            // The probe reports each cached template's species and whether its mesh is readable.
            w.Command("templateprobe");
            w.Expect("[TEMPLATE] mesh probe over 2 cached template(s):");
            w.Expect("'Wolf' (species 'Wolf') -> mesh 'WolfMesh' isReadable=True");
            w.Expect("'Troll' (species 'Troll') -> mesh 'TrollMesh' isReadable=False");
        }

        [Fact]
        public void P8_ExpeditionResetTearsDownAStuckTripAndOpensTheGuard()
        {
            using var w = WorldHarness.Boot(WarmOff);
            // With no trip running, the reset verb only reports that there is nothing to reset.
            w.Command("expeditionreset");
            w.Expect("[EXPEDITION] no expedition in progress — nothing to reset.");
            // The maximum 30-second dwell holds the trip on leg 2 in Berg long enough for the
            // reset.
            w.Command("expedition delay 30", "expedition Berg");
            Assert.True(w.RunUntilLog("dwelling 30.0s", 20f), w.Log);
            w.Command("expeditionreset");
            w.Expect("FORCE RESET a stuck expedition ('Meadow' → 'Berg' leg 2/2)");
            w.Expect("teardown in 'Berg' (leg 2) — force reset (expeditionreset verb).");
            Assert.False(ExpeditionHarvest.InProgress);
            // The reopened guard lets a new trip depart, and it starts from Berg, where the reset
            // left the party.
            w.Command("expedition Meadow");
            w.Expect("departing 'Berg' → 'Meadow'");
        }

        [Fact]
        public void P9_TerrainDumpCountsTheTilesAndNamesTheBrokenOne()
        {
            using var w = WorldHarness.Boot(WarmOff);
            // The dump counts four mesh tiles and names Terrain_1_1 as the one whose mesh is
            // empty.
            w.Command("terraindump");
            w.Expect("[TERRAIN] terraindump: meshTiles=4 brokenMesh=1 lod2Missing=0.");
            w.Expect("[TERRAIN]   broken: 'Meadow/Terrain_1_1' mesh=empty lod2=ok.");
        }

        [Fact]
        public void P10_TerrainFixPointsTheBlankedTileAtItsLod2Mesh()
        {
            using var w = WorldHarness.Boot(WarmOff);
            // The fix points the blanked tile at its coarse Lod2 mesh, after which no broken tile
            // remains.
            w.Command("terrainfix");
            w.Expect("[TERRAIN] terrainfix: forced 1 blanked tile(s) to the COARSE Lod2 mesh (0 without a usable Lod2)");
            w.Expect("[TERRAIN] terrainfix after: meshTiles=4 brokenMesh=0 lod2Missing=0.");
            Assert.Equal("Terrain_1_1_Lod2", GameObject.Find("Terrain_1_1").GetComponent<MeshFilter>().sharedMesh.name);
        }

        [Fact]
        public void P11_EnteringAnExpeditionSceneCapturesInPlace_NotOnAnAdditiveLoadOrWhenOff()
        {
            // Three boots: entering Berg normally, entering it with capture turned off, and
            // loading it only through a kit harvest.
            using (var w = WorldHarness.Boot(WarmOff, World.Expedition))
            {
                // Entering Berg captures both of its species in place and records it in the
                // manifest.
                w.Expect("entered expedition-tier scene 'Berg' with uncached species — capturing in place (zero loading screens).");
                w.Expect("'Berg': 2 captured, 0 already covered by the cache, 0 missing of 2 key(s).");
                w.Expect("manifest: recorded 'Berg'");
            }
            using (var w = WorldHarness.Boot("[Expedition]\nCaptureOnSceneEntry = false\nAutoWarmAtBoot = off\n", World.Expedition))
            {
                // With CaptureOnSceneEntry false the cache stays empty after entering Berg.
                Assert.Equal(0, BodyTemplateCache.Count);
            }
            using (var w = WorldHarness.Boot(WarmOff))
            {
                // "pending" is a sentinel, so RunUntil can tell when the harvest callback has
                // replaced it.
                object result = "pending";
                w.Plugin.StartCoroutine(DonorHarvest.HarvestScene(World.Expedition, "probe", s => "ok", r => result = r));
                Assert.True(w.RunUntil(() => !"pending".Equals(result), 20f), w.Log);
                w.Expect("[HARVEST] done in");
                // A scene loaded by the harvest is not treated as an entry, so nothing is
                // captured.
                w.Refute("entered expedition-tier scene");
                Assert.Equal(0, BodyTemplateCache.Count);
            }
        }

        [Fact]
        public void P12_BootWarmPlansDefersWhileTheLoadRunsAndChainsTrips()
        {
            // Troll resolves to Berg, Hyena is skipped as additive, and Ghoul resolves to nothing.
            // Together with Levant from the manifest, the two trips add 1 + 2 = 3 templates.
            using var w = WorldHarness.Boot("[Expedition]\nAutoWarmAtBoot = all\nAlwaysWarmSpecies = Troll, Hyena, Ghoul\n",
                files: new() { ["ck_expeditions.txt"] = "Levant\n" });
            // The boot's own load is still running at start, so the pass defers once and warms
            // about a second later.
            w.Expect("auto-warm: a vanilla load is in progress — deferring");
            Assert.True(w.RunUntilLog("auto-warm chain complete.", 60f), w.Log);
            w.Expect("the load settled after 1s — warming now.");
            w.Expect("AlwaysWarmSpecies: 'Troll' → warming 'Berg'.");
            w.Expect("AlwaysWarmSpecies: 'Hyena' has an ADDITIVE donor");
            w.Expect("AlwaysWarmSpecies: 'Ghoul' resolves to NOTHING");
            w.Expect("auto-warm (mode=All): 2 trip(s) — Levant, Berg.");
            w.Expect("auto-warm: 'Levant' done (1 new template(s)), 1 trip(s) remaining.");
            w.Expect("auto-warm: 'Berg' done (2 new template(s)), 0 trip(s) remaining.");
            Assert.Equal(3, BodyTemplateCache.Count);
        }

        [Fact]
        public void P13_AHarvestWindowSuppressesDonorViewsAndDefersSaves()
        {
            using var w = WorldHarness.Boot(WarmOff);
            // The harvest suppresses Photon view ids 30 to 33 from Grotto, and the save fired on
            // scene load is deferred instead of run.
            HarvestDonorSavingInside(w);
            w.Expect("[PHOTON-GUARD] suppressed donor view: id=31 go='Spitter'.");
            w.Expect("window CLOSED for 'Grotto': suppressed 4 donor view registration(s)");
            Assert.DoesNotContain(PhotonNetwork.networkingPeer.photonViewList.Keys, id => id >= 30 && id <= 33);
            w.Expect("[SAVE-GUARD] save requested mid-harvest (async=True, forceEnv=False) — deferred via SetSaveRequired");
            // No save happens inside the harvest; the deferred one runs once afterwards.
            Assert.Equal(0, SaveManager.Instance.SaveCount);
            Assert.True(w.RunUntil(() => SaveManager.Instance.SaveCount == 1, 10f), w.Log);
        }

        [Fact]
        public void P14_ADestroyedDonorCopyLeavesTheLiveCharacterOfItsUidRegistered()
        {
            using var w = WorldHarness.Boot(WarmOff);
            // The live merchant is taken before the harvest, so the assertion shows that
            // destroying the donor copy with the same UID left the original registered.
            Character merchant = CharacterManager.Instance.GetCharacter("merchant01");
            HarvestDonorSavingInside(w);
            w.Expect("[CHAR-GUARD] guarded m_characters eviction: destroyed copy of 'merchant01'");
            Assert.Same(merchant, CharacterManager.Instance.GetCharacter("merchant01"));
        }

        [Fact]
        public void P15_AudioGuardsDisableTheThrowingAmbienceSwallowClearPlayersAndAnswerNoInstance()
        {
            using var w = WorldHarness.Boot(WarmOff);
            var hum = GameObject.Find("FirefliesHum").GetComponent<AmbienceZone>();
            var drip = new GameObject("Drip").AddComponent<AmbienceSound>();
            // Drip shares the zone's audio source; the test expects both to throw
            // MissingReferenceException within 21 seconds and to be disabled.
            drip.m_audioSource = hum.m_audioSource;
            w.Run(21f);
            w.Expect("[AMBIENCE-GUARD] 'Meadow:FirefliesHum' (AmbienceZone) OnUpdate threw (MissingReferenceException");
            w.Expect("'Meadow:FirefliesHum' also unregistered from GlobalAudioManager");
            w.Expect("'Meadow:Drip' (AmbienceSound) OnUpdate threw (MissingReferenceException");
            Assert.False(hum.enabled || drip.enabled);
            // Each throwing component is reported once, not on every update.
            Assert.Equal(2, w.Count("OnUpdate threw"));

            w.Command("expedition Berg");
            Assert.True(w.RunUntilLog("[EXPEDITION] complete:", 40f), w.Log);
            // The trip's scene changes make GlobalAudioManager.ClearPlayers throw, and the guard
            // logs the exception instead of letting it escape.
            w.Expect("GlobalAudioManager.ClearPlayers threw (MissingReferenceException");

            GlobalAudioManager audio = Global.AudioManager;
            // Destroying the one instance of the Impact sound makes the next request fail its
            // lookup, and the guard returns null while logging the state.
            Object.DestroyImmediate(audio.PlaySoundAtPosition(GlobalAudioManager.Sounds.Impact, w.Player.transform).gameObject);
            Assert.Null(audio.PlaySoundAtPosition(GlobalAudioManager.Sounds.Impact, w.Player.transform));
            w.Expect("[AMBIENCE-RECON] GetUsableSoundInstance threw (MissingReferenceException");
            w.Expect("for sound 'Impact'. state: prefab=ok busyKey=True instances=1 (dead 1)");
        }

        /// <summary>A kit harvest of the donor scene (the only opener of a harvest window), the game saving
        /// while the donor scene's objects wake.</summary>
        static void HarvestDonorSavingInside(WorldHarness w)
        {
            // A save is requested on every scene load during the harvest; the handler is removed
            // afterwards so that later loads in the test do not save.
            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> save = (s, m) => SaveManager.Instance.Save(true, false);
            SceneManager.sceneLoaded += save;
            object result = "pending";
            w.Plugin.StartCoroutine(DonorHarvest.HarvestScene(World.Donor, "test", s => "ok", r => result = r));
            Assert.True(w.RunUntil(() => !"pending".Equals(result), 20f), w.Log);
            SceneManager.sceneLoaded -= save;
            // An "ok" result shows that the harvest reached its selector despite the save.
            Assert.Equal("ok", result);
        }
    }
}
