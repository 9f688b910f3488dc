// Stand-in for the game's level loader, menu manager and save manager. RequestSwitchArea runs the area switch as
// a coroutine: delay, master loading screen, sound players cleared, players kept in DontDestroyOnLoad, a Single
// load (onSceneLoadingDone), characters' start-up awaited, a save
// (onGameplayLoadingDone), the screen held until SetContinueAfterLoading (the keypress), OnResumeAfterLoading.
// An exception inside the switch ends it where it stands, as in the game.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

/// <summary>Loads areas for the whole party.</summary>
public class NetworkLevelLoader : MonoBehaviour
{
    /// <summary>Longest wait for the new scene's characters to finish their start-up, in seconds.</summary>
    const float CharacterInitTimeout = 10f;

    public static NetworkLevelLoader Instance { get; private set; }

    /// <summary>Raised when the scene of a switch has loaded.</summary>
    public event UnityAction onSceneLoadingDone;
    /// <summary>Raised when the scene's characters are started.</summary>
    public event UnityAction onGameplayLoadingDone;
    /// <summary>Raised when the loading screen is passed and play resumes.</summary>
    public event UnityAction OnResumeAfterLoading;

    /// <summary>True from the request until the load itself starts (the delay).</summary>
    public bool m_prepingLoadLevel;
    /// <summary>True while waiting for other players to finish loading (never offline).</summary>
    public bool m_waitingForOtherPlayers;

    /// <summary>True from the start of a load until play resumes.</summary>
    public bool InLoading { get; private set; }
    public bool IsSceneLoading { get; private set; }
    public bool IsGameplayLoading { get; private set; }
    /// <summary>Set when the player passed the loading screen.</summary>
    public bool ContinueAfterLoading { get; private set; }
    public bool AllPlayerDoneLoading { get; private set; } = true;
    public bool IsOverallLoadingDone { get; private set; } = true;
    /// <summary>The scene of the last requested switch.</summary>
    public string TargetScene { get; private set; } = "";

    void Awake() => Instance = this;

    /// <summary>Passes the loading screen (what the player's keypress does).</summary>
    public void SetContinueAfterLoading() => ContinueAfterLoading = true;

    /// <summary>
    /// Switches the party to <paramref name="_levelName"/> after <paramref name="_delay"/> seconds, the players
    /// where they stand. Ignored (with a warning) while a switch runs.
    /// </summary>
    public void RequestSwitchArea(string _levelName, int _spawnPoint, float _delay, bool _skipSave)
    {
        if (InLoading || m_prepingLoadLevel)
        {
            Debug.LogWarning("RequestSwitchArea('" + _levelName + "') ignored: a level load is already running.");
            return;
        }
        m_prepingLoadLevel = true;
        TargetScene = _levelName;
        StartCoroutine(SwitchArea(_levelName, _spawnPoint, _delay, _skipSave));
    }

    IEnumerator SwitchArea(string _levelName, int _spawnPoint, float _delay, bool _skipSave)
    {
        if (_delay > 0f)
        {
            yield return new WaitForSeconds(_delay);
        }
        m_prepingLoadLevel = false;
        InLoading = true;
        IsSceneLoading = true;
        IsGameplayLoading = false;
        ContinueAfterLoading = false;
        AllPlayerDoneLoading = false;
        IsOverallLoadingDone = false;
        if (MenuManager.Instance != null)
        {
            MenuManager.Instance.ShowMasterLoadingScreen();
        }
        if (Global.AudioManager != null)
        {
            Global.AudioManager.ClearPlayers();
        }
        KeepPlayers();

        AsyncOperation load = SceneManager.LoadSceneAsync(_levelName, LoadSceneMode.Single);
        if (load == null)
        {
            Debug.LogError("RequestSwitchArea: scene '" + _levelName + "' could not be loaded.");
            EndLoading();
            yield break;
        }
        while (!load.isDone)
        {
            yield return null;
        }
        IsSceneLoading = false;
        onSceneLoadingDone?.Invoke();

        IsGameplayLoading = true;
        yield return null;
        float waitStart = Time.realtimeSinceStartup;
        while (CharacterManager.Instance != null && !CharacterManager.Instance.IsAllCharactersInitialized
               && Time.realtimeSinceStartup - waitStart < CharacterInitTimeout)
        {
            yield return null;
        }
        if (!_skipSave && SaveManager.Instance != null)
        {
            SaveManager.Instance.Save(true, true);
        }
        IsGameplayLoading = false;
        AllPlayerDoneLoading = true;
        IsOverallLoadingDone = true;
        onGameplayLoadingDone?.Invoke();

        while (!ContinueAfterLoading)
        {
            yield return null;
        }
        EndLoading();
        OnResumeAfterLoading?.Invoke();
    }

    void EndLoading()
    {
        if (MenuManager.Instance != null)
        {
            MenuManager.Instance.HideMasterLoadingScreen();
        }
        m_prepingLoadLevel = false;
        IsSceneLoading = false;
        IsGameplayLoading = false;
        AllPlayerDoneLoading = true;
        IsOverallLoadingDone = true;
        InLoading = false;
    }

    /// <summary>Moves every player character to DontDestroyOnLoad so it survives the load.</summary>
    static void KeepPlayers()
    {
        CharacterManager manager = CharacterManager.Instance;
        if (manager == null)
        {
            return;
        }
        for (int i = 0; i < manager.PlayerCharacters.Count; i++)
        {
            Character c = manager.GetCharacter(manager.PlayerCharacters.Values[i]);
            if (c == null)
            {
                continue;
            }
            if (c.transform.parent != null)
            {
                c.transform.SetParent(null, true);
            }
            DontDestroyOnLoad(c.gameObject);
        }
    }
}

/// <summary>The game's menus; here only the master loading screen.</summary>
public class MenuManager : MonoBehaviour
{
    public static MenuManager Instance { get; private set; }

    bool m_masterLoadingDisplayed;

    public bool IsMasterLoadingDisplayed => m_masterLoadingDisplayed;

    void Awake() => Instance = this;

    public void ShowMasterLoadingScreen() => m_masterLoadingDisplayed = true;

    public void HideMasterLoadingScreen() => m_masterLoadingDisplayed = false;
}

/// <summary>
/// Saves the game. A save marked required (<see cref="SetSaveRequired"/>) is made again from Update every few
/// seconds while no level load runs.
/// </summary>
public class SaveManager : MonoBehaviour
{
    const float RequiredSaveRetrySeconds = 5f;

    public static SaveManager Instance { get; private set; }

    public bool m_saveRequired;
    /// <summary>Saves made so far.</summary>
    public int SaveCount;
    /// <summary>The active scene at the last save.</summary>
    public string LastSavedScene = "";
    float m_nextRequiredSave;

    void Awake() => Instance = this;

    void Update()
    {
        if (!m_saveRequired || Time.realtimeSinceStartup < m_nextRequiredSave)
        {
            return;
        }
        m_nextRequiredSave = Time.realtimeSinceStartup + RequiredSaveRetrySeconds;
        NetworkLevelLoader loader = NetworkLevelLoader.Instance;
        if (loader == null || (!loader.InLoading && !loader.m_prepingLoadLevel))
        {
            Save(true, false);
        }
    }

    /// <summary>Saves the game (the environment of the active scene too when forced).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool _async, bool _forceSaveEnvironment)
    {
        m_saveRequired = false;
        SaveCount++;
        LastSavedScene = SceneManager.GetActiveScene().name;
        Debug.Log("[SAVE] game saved in '" + LastSavedScene + "' (#" + SaveCount + ", async=" + _async
            + ", environment=" + _forceSaveEnvironment + ").");
    }

    /// <summary>Marks that a save is due; it is made later.</summary>
    public void SetSaveRequired() => m_saveRequired = true;
}
