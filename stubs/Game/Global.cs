// Stand-in for the game's globals: Global (manager slots, layer mask; Global.Create, stand-in only, builds the
// persistent object with the managers), environment conditions (take over the instance, then the skybox), camera
// quality and the UI display it renders into, and soul spots (a static registry the game never prunes).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The game's global object and singleton slots.</summary>
public class Global : MonoBehaviour
{
    /// <summary>The audio manager in use (a manager takes the slot when it wakes).</summary>
    public static GlobalAudioManager AudioManager;
    /// <summary>The combat manager in use (a manager takes the slot when it wakes).</summary>
    public static GlobalCombatManager CombatManager;
    /// <summary>Layers of large environment geometry (ground raycasts).</summary>
    public static int LargeEnvironmentMask = ~0;

    /// <summary>
    /// Stand-in only: creates the persistent "Global" object (DontDestroyOnLoad) with the game's managers:
    /// CharacterManager, NetworkLevelLoader, MenuManager, ItemManager, SaveManager, GlobalAudioManager and
    /// GlobalCombatManager. Scene-level singletons (EnvironmentConditions, AISquadManager) come with scenes.
    /// </summary>
    public static GameObject Create()
    {
        var go = new GameObject("Global");
        DontDestroyOnLoad(go);
        go.AddComponent<Global>();
        go.AddComponent<CharacterManager>();
        go.AddComponent<NetworkLevelLoader>();
        go.AddComponent<MenuManager>();
        go.AddComponent<ItemManager>();
        go.AddComponent<SaveManager>();
        go.AddComponent<GlobalAudioManager>();
        go.AddComponent<GlobalCombatManager>();
        return go;
    }
}

/// <summary>A scene's environment (sky, weather); the newest to wake is <see cref="Instance"/>.</summary>
public class EnvironmentConditions : MonoBehaviour
{
    public static EnvironmentConditions Instance { get; set; }

    /// <summary>The scene's sky; set as the global skybox when the conditions start.</summary>
    public Material Skybox;

    void Awake() => Instance = this;

    void Start()
    {
        if (Skybox != null)
        {
            RenderSettings.skybox = Skybox;
        }
    }
}

/// <summary>Renders its camera into a texture shown on the UI display.</summary>
public class CameraQuality : MonoBehaviour
{
    /// <summary>Makes a new render texture the camera's target and the display's first screen.</summary>
    public void ProcessRenderToTexture()
    {
        Camera cam = GetComponent<Camera>();
        var texture = new RenderTexture(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height), 24);
        texture.name = "GameRender";
        if (cam != null)
        {
            cam.targetTexture = texture;
        }
        GameDisplayInUI display = GameDisplayInUI.Instance;
        if (display != null && display.Screens != null && display.Screens.Length > 0 && display.Screens[0] != null)
        {
            display.Screens[0].texture = texture;
        }
    }
}

/// <summary>The UI images the game's rendered view is shown on.</summary>
public class GameDisplayInUI : MonoBehaviour
{
    public static GameDisplayInUI Instance { get; private set; }

    public RawImage[] Screens = new RawImage[0];

    void Awake() => Instance = this;
}

/// <summary>A soul spot placed in a scene; joins the static <see cref="m_soulSpots"/> registry when it wakes.</summary>
public class SoulSpot : MonoBehaviour
{
    /// <summary>Every soul spot that woke (destroyed ones stay until pruned).</summary>
    public static List<SoulSpot> m_soulSpots = new List<SoulSpot>();

    void Awake() => m_soulSpots.Add(this);
}
