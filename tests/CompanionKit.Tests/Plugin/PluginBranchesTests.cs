/*
 * Drives real expedition trips through the command file and uses NetworkLevelLoader to switch
 * scenes during a trip's return dwell or a boot warm. Each test then checks the outcome against
 * exact log text, manifest files and the active scene. A scene switch is requested, awaited until
 * the loader reports its load done, and then released with SetContinueAfterLoading.
 */
using System.IO;
using CompanionKit.Example;
using UnityEngine.SceneManagement;
using Xunit;

namespace CompanionKit.Tests.Plugin
{
    /// <summary>The branches the jobs rest on: the resume ladder in a real trip, the manifest's legacy
    /// migration, the boot warm's give-up.</summary>
    [Collection(WorldHarness.Collection)]
    public class PluginBranchesTests
    {
        /// <summary>
        /// This config turns the boot warm pass off, so no automatic trip runs before the test's
        /// own verbs.
        /// </summary>
        const string WarmOff = "[Expedition]\nAutoWarmAtBoot = off\n";

        /// <summary>The game switches the party away during the return leg's dwell: back into the donor scene the
        /// trip waits and still comes home; into a third scene it aborts where it stands.</summary>
        [Fact]
        public void ResumeLadder_DonorAgainWaits_AThirdSceneAborts()
        {
            using var w = WorldHarness.Boot(WarmOff);
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            // An 8-second dwell gives the test a window in which to switch scenes before the
            // return leg is requested.
            w.Command("expedition delay 8", "expedition Berg");
            Assert.True(w.RunUntilLog("dwelling 8.0s", 20f), w.Log);
            // The party is switched back into the donor scene during the dwell; the load is held
            // at the continue gate until the test releases it.
            loader.RequestSwitchArea(World.Expedition, 0, 0.5f, true);
            Assert.True(w.RunUntil(() => loader.InLoading && loader.IsOverallLoadingDone, 5f));
            loader.SetContinueAfterLoading();
            Assert.True(w.RunUntilLog("→ Ignore: still in the donor scene while the return leg is pending", 2f), w.Log);
            // Even after the interruption the trip still completes and lands home in Meadow on leg
            // 2.
            Assert.True(w.RunUntilLog("[EXPEDITION] complete:", 30f), w.Log);
            w.Expect("teardown in 'Meadow' (leg 2) — landed home, restored 1/1.");

            w.Command("expedition Berg");
            // The log keeps the first trip's dwell line, so the wait is for a second occurrence.
            Assert.True(w.RunUntil(() => w.Count("dwelling 8.0s") == 2, 20f), w.Log);
            // Levant is neither home nor donor. The trip aborts at once, InProgress clears, a
            // later dwell expiry is only logged, and the party stays in Levant.
            loader.RequestSwitchArea(World.Expedition2, 0, 0.5f, true);
            Assert.True(w.RunUntil(() => loader.InLoading && loader.IsOverallLoadingDone, 5f));
            loader.SetContinueAfterLoading();
            Assert.True(w.RunUntilLog("— aborting where we stand", 2f), w.Log);
            w.Expect("→ Abort: landed in 'Levant', neither home 'Meadow' nor donor 'Berg'");
            w.Expect("teardown in 'Levant' (leg 2)");
            Assert.False(ExpeditionHarvest.InProgress);
            Assert.True(w.RunUntilLog("the dwell expired but the trip had already ended", 10f), w.Log);
            Assert.Equal(World.Expedition2, SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void Manifest_LegacyFileIsMigratedOnce_ThenTheNewFileIsAuthoritative()
        {
            // With only the legacy file present, the first expedition verb copies its two scenes
            // into ck_expeditions.txt.
            using (var w = WorldHarness.Boot(WarmOff, files: new() { ["bw_expeditions.txt"] = "Berg\nLevant\n" }))
            {
                w.Command("expedition");
                w.Expect("manifest migrated: 2 scene(s) copied from legacy bw_expeditions.txt into ck_expeditions.txt");
                w.Expect("[EXPEDITION] manifest (2 dumped scene(s)): Berg, Levant");
                Assert.Contains("Levant", File.ReadAllLines(Path.Combine(w.ConfigDir, "ck_expeditions.txt")));
            }
            // When both files exist, the new file wins and the legacy file's extra scene Levant is
            // ignored.
            using (var w = WorldHarness.Boot(WarmOff, files: new() { ["bw_expeditions.txt"] = "Berg\nLevant\n",
                                                                     ["ck_expeditions.txt"] = "Berg\n" }))
            {
                w.Command("expedition");
                w.Expect("ck_expeditions.txt is authoritative — the stray legacy bw_expeditions.txt is ignored");
                w.Expect("[EXPEDITION] manifest (1 dumped scene(s)): Berg");
            }
        }

        /// <summary>From the menu the save's scene loads and the player leaves the loading screen up longer than
        /// AutoWarmRetrySeconds: the warm pass gives up and no trip starts.</summary>
        [Fact]
        public void BootWarm_GivesUpWhenTheLoadOutlastsTheRetryBudget()
        {
            // Booting from the menu with every scene set to warm, a 3-second retry budget and Berg
            // recorded gives the warm pass a trip to plan.
            using var w = WorldHarness.Boot("[Expedition]\nAutoWarmAtBoot = all\nAutoWarmRetrySeconds = 3\n", World.Menu,
                files: new() { ["ck_expeditions.txt"] = "Berg\n" });
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            // The home load is left at its continue gate for 5 seconds, longer than the 3-second
            // budget, so the retries each second run out.
            loader.RequestSwitchArea(World.Home, 0, 0f, true);
            w.Run(5f);
            w.Expect("auto-warm: a vanilla load is in progress — deferring, will retry each 1s up to 3s.");
            w.Expect("auto-warm: a vanilla load is in progress stayed for the whole 3s retry budget — abandoning this launch's warm pass");
            // Releasing the load afterwards does not revive the abandoned pass, so status reports
            // the give-up and no trip departs.
            loader.SetContinueAfterLoading();
            w.Run(3f);
            w.Command("expedition");
            w.Expect("boot auto-warm this launch: gave up after waiting 3s for an in-flight load to settle (a vanilla load is in progress).");
            w.Refute("departing");
        }
    }
}
