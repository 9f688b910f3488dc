// The small world both starts (example/Host, example/Kit) and the plug-in tests run on: the stand-in engine's
// build-settings scenes with their content builders, the anchor ghost prefab, and the plug-in created as the
// mod loader creates it.
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompanionKit.Example
{
    /// <summary>
    /// Scenes: <see cref="Home"/> (gameplay: the local player, a merchant, fireflies with their hum, four terrain
    /// tiles, one blanked), <see cref="Expedition"/> (expedition tier: two wolves and a troll),
    /// <see cref="Expedition2"/> (expedition tier: a scorpion), <see cref="Donor"/> (small additive donor: a hyena,
    /// a spitter that shoots, a ragdolling bandit and the home merchant's double, with the grotto's own sky, ambience,
    /// sound player and soul spot) and <see cref="Menu"/> (not gameplay).
    /// </summary>
    public static class World
    {
        public const string Home = "Meadow";
        public const string Expedition = "Berg";
        /// <summary>A second, smaller expedition-tier scene, so boot warm trips can chain.</summary>
        public const string Expedition2 = "Levant";
        public const string Donor = "Grotto";
        public const string Menu = "MainMenu";
        /// <summary>The prefab name the anchor ghost is spawned from.</summary>
        public const string GhostPrefab = "NewGhostOneHandedAlly";

        /// <summary>The config-folder donor table the starts write when the user has none (user input).</summary>
        public const string DonorTable =
            "# This world's species and the scenes that hold them (see the README, \"Start\").\n" +
            "Wolf=Berg\nTroll=Berg\nScorpion=Levant\nHyena=Grotto\nSpitter=Grotto\nBandit=Grotto\n";

        /// <summary>Adds the world's scenes to the build settings and registers the anchor ghost prefab.</summary>
        public static void Register()
        {
            SceneManager.RegisterScene(Menu, _ => new GameObject("TitleScreen"));
            SceneManager.RegisterScene(Home, BuildHome);
            SceneManager.RegisterScene(Expedition, BuildExpedition);
            SceneManager.RegisterScene(Expedition2, _ =>
            {
                Spawn(new Vector3(-800f, 5f, 200f));
                Creature("Scorpion", "scorpionA", 8, new Vector3(-780f, 5f, 215f), Character.Factions.Monsters, 300f, 25f, true);
            });
            SceneManager.RegisterScene(Donor, BuildDonor);
            Character ghost = Character.Create(new CharacterSetup
            {
                Name = "Ghost", Faction = Character.Factions.Player, MaxHealth = 200f, WeaponDamage = 15f,
                Active = false
            }, Vector3.zero, Quaternion.identity);
            var shade = new GameObject("GhostShade");
            shade.transform.SetParent(ghost.transform, false);
            shade.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "GhostGlow" };
            shade.AddComponent<AudioSource>();
            Resources.Register(GhostPrefab, ghost.gameObject);
        }

        /// <summary>
        /// What the game and the mod loader do at launch: config folder set, the user's donor table written when
        /// absent, the game's globals made, the plug-in added to a persistent GameObject, then
        /// <paramref name="startScene"/> (the save's scene) loaded through the level loader and its loading
        /// screen passed as the player's keypress does.
        /// </summary>
        public static Plugin StartPlugin(string configDir, string startScene = Home)
        {
            Paths.ConfigPath = configDir;
            Directory.CreateDirectory(configDir);
            string table = Path.Combine(configDir, "DonorScenes.txt");
            if (!File.Exists(table)) File.WriteAllText(table, DonorTable);

            Global.Create();
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin plugin = manager.AddComponent<Plugin>();

            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            loader.RequestSwitchArea(startScene, 0, 0f, true);
            PlayerLoop.RunUntil(() => loader.InLoading && loader.IsOverallLoadingDone, 30f);
            loader.SetContinueAfterLoading();
            PlayerLoop.RunUntil(() => !loader.InLoading, 5f);
            return plugin;
        }

        static void BuildHome(Scene scene)
        {
            Spawn(new Vector3(0f, 0f, 0f));
            new GameObject("Sky").AddComponent<EnvironmentConditions>().Skybox = new Material((Shader)null) { name = "MeadowSky" };
            for (int i = 0; i < 4; i++)
            {
                var tile = new GameObject($"Terrain_{i / 2}_{i % 2}");
                tile.transform.position = new Vector3(i / 2 * 100f, 0f, i % 2 * 100f);
                // Tile 1_1 is blanked, as the unused-asset purge leaves a tile.
                tile.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = tile.name, vertexCount = i == 3 ? 0 : 4225 };
                tile.AddComponent<MeshRenderer>().enabled = i != 3;
                var lod = new GameObject(tile.name + "_Lod2");
                lod.transform.SetParent(tile.transform, false);
                lod.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = lod.name, vertexCount = 289 };
            }
            Creature("Merchant", "merchant01", 20, new Vector3(6f, 0f, 4f), Character.Factions.NONE, 150f, 0f, true);

            // Fireflies drift off after a while; their hum stays behind pointing at the gone source.
            Character flies = Character.Create(new CharacterSetup
            {
                Name = "Fireflies", IsAI = false, Faction = Character.Factions.NONE, WeaponDamage = 0f,
                Lifetime = 20f, ViewID = -1
            }, new Vector3(-5f, 1f, 3f), Quaternion.identity);
            flies.gameObject.AddComponent<SoundPlayer>();
            var hum = new GameObject("FirefliesHum").AddComponent<AmbienceZone>();
            hum.transform.position = flies.transform.position;
            hum.m_audioSource = flies.gameObject.AddComponent<AudioSource>();
        }

        static void BuildExpedition(Scene scene)
        {
            Spawn(new Vector3(500f, 20f, 500f));
            new GameObject("Sky").AddComponent<EnvironmentConditions>().Skybox = new Material((Shader)null) { name = "BergSky" };
            Creature("Wolf", "wolfA", 5, new Vector3(520f, 20f, 510f), Character.Factions.Animals, 120f, 12f, true);
            Creature("Wolf", "wolfB", 6, new Vector3(524f, 20f, 506f), Character.Factions.Animals, 120f, 12f, true);
            Creature("Troll", "trollA", 7, new Vector3(540f, 20f, 530f), Character.Factions.Monsters, 600f, 40f, false);
        }

        static void BuildDonor(Scene scene)
        {
            Character hyena = Creature("Hyena", "hyenaA", 30, new Vector3(-40f, 0f, -40f), Character.Factions.Animals, 90f, 9f, true);
            hyena.Stats.m_damageProtection[(int)DamageType.Types.Physical].BaseValue = 4f;
            hyena.Stats.m_damageResistance[(int)DamageType.Types.Decay].BaseValue = 30f;
            hyena.GetComponent<CharacterSoundManager>().m_characterSoundsPresets = new CharacterSoundsPresets
            {
                name = "HyenaVoice", HurtSound = GlobalAudioManager.Sounds.CreatureHurt,
                DeathSound = GlobalAudioManager.Sounds.CreatureDeath, AttackSounds = new[] { GlobalAudioManager.Sounds.CreatureAttack1 }
            };
            Character bandit = Creature("Bandit", "banditA", 32, new Vector3(-44f, 0f, -36f), Character.Factions.Bandits, 110f, 14f, true);

            // The bandit ragdolls (its thigh joint is cached and removed while it lives), and its cloak is still
            // skinned to the tailor's dummy, a scene object outside the bandit.
            Transform hips = bandit.transform.Find("Hips");
            var thigh = new GameObject("Thigh");
            thigh.transform.SetParent(hips, false);
            thigh.AddComponent<CharacterJoint>().connectedBody = hips.gameObject.AddComponent<Rigidbody>();
            thigh.AddComponent<Rigidbody>();
            thigh.AddComponent<CharacterJointManager>();
            var dummy = new GameObject("TailorDummy");
            var dummyHips = new GameObject("Hips");
            dummyHips.transform.SetParent(dummy.transform, false);
            var cloak = new GameObject("BanditCloak");
            cloak.transform.SetParent(bandit.transform, false);
            SkinnedMeshRenderer cloakSkin = cloak.AddComponent<SkinnedMeshRenderer>();
            cloakSkin.sharedMesh = new Mesh { name = "CloakMesh", vertexCount = 600, isReadable = true };
            cloakSkin.bones = new[] { dummyHips.transform };

            // The grotto's own sky, ambience, sound player and soul spot: what an additive donor brings along.
            new GameObject("GrottoSky").AddComponent<EnvironmentConditions>().Skybox = new Material((Shader)null) { name = "GrottoSky" };
            new GameObject("DripEcho").AddComponent<AmbienceSound>();
            new GameObject("WaterDrip").AddComponent<SoundPlayer>();
            new GameObject("GrottoSoulSpot").AddComponent<SoulSpot>();
            Creature("Merchant", "merchant01", 33, new Vector3(-50f, 0f, -50f), Character.Factions.NONE, 150f, 0f, true);

            // The spitter shoots a glob that deals its damage on the first live character it touches.
            Character spitter = Creature("Spitter", "spitterA", 31, new Vector3(-36f, 0f, -44f),
                Character.Factions.Monsters, 70f, 6f, true);
            var skill = new GameObject("SpitSkill");
            skill.transform.SetParent(spitter.transform, false);
            skill.transform.localPosition = new Vector3(0f, 1.5f, 0.5f);
            ShootProjectile shooter = skill.AddComponent<ShootProjectile>();
            shooter.ProjectileShots = new[] { new ShootProjectile.ProjectileShot(), new ShootProjectile.ProjectileShot() };
            var glob = new GameObject("AcidGlob");
            glob.transform.SetParent(skill.transform, false);
            glob.SetActive(false);
            shooter.BaseProjectile = glob.AddComponent<Projectile>();
            var hit = new GameObject("AcidHit");
            hit.transform.SetParent(glob.transform, false);
            hit.AddComponent<PunctualDamage>().Damages = new[] { new DamageType(DamageType.Types.Decay, 18f) };
        }

        /// <summary>The local player at <paramref name="at"/> when none exists yet (the level loader carries the
        /// player across area switches).</summary>
        static void Spawn(Vector3 at)
        {
            if (CharacterManager.Instance.GetFirstLocalCharacter() != null) return;
            Character.Create(new CharacterSetup
            {
                Name = "Player", UID = "player01", IsAI = false, IsLocalPlayer = true,
                Faction = Character.Factions.Player, MaxHealth = 250f, WeaponDamage = 20f, ViewID = 1
            }, at, Quaternion.identity);
        }

        /// <summary>An AI creature with a network view and a skinned body (mesh readable or not).</summary>
        static Character Creature(string name, string uid, int viewId, Vector3 at, Character.Factions faction,
                                  float health, float damage, bool readable)
        {
            Character c = Character.Create(new CharacterSetup
            {
                Name = name, UID = uid, ViewID = viewId, Faction = faction, MaxHealth = health,
                WeaponDamage = damage, DetectRange = 10f
            }, at, Quaternion.identity);
            var hips = new GameObject("Hips");
            hips.transform.SetParent(c.transform, false);
            var body = new GameObject(name + "Body");
            body.transform.SetParent(c.transform, false);
            SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = new Mesh { name = name + "Mesh", vertexCount = 2400, isReadable = readable };
            skin.rootBone = hips.transform;
            skin.bones = new[] { hips.transform };
            skin.sharedMaterial = new Material((Shader)null) { name = name + "Skin" };
            return c;
        }
    }
}
