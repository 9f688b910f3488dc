// Stand-in for the game's character manager: characters by UID (added as they wake, removed by
// CharacterHasBeenDestroyed), player characters, start-up tracking, range queries, and the network instantiate
// of a character prefab by name (a Resources asset).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Registry of every character in the world.</summary>
public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance { get; private set; }

    /// <summary>Characters by UID.</summary>
    public DictionaryExt<string, Character> m_characters = new DictionaryExt<string, Character>();
    /// <summary>Every woken character and whether its start-up is done.</summary>
    public Dictionary<Character, bool> m_characterToInitialized = new Dictionary<Character, bool>();
    /// <summary>Player characters: UID to UID.</summary>
    public DictionaryExt<string, string> m_playerCharacters = new DictionaryExt<string, string>();

    public DictionaryExt<string, Character> Characters => m_characters;

    public DictionaryExt<string, string> PlayerCharacters => m_playerCharacters;

    /// <summary>True when every active, enabled woken character has finished its start-up.</summary>
    public bool IsAllCharactersInitialized
    {
        get
        {
            foreach (KeyValuePair<Character, bool> entry in m_characterToInitialized)
            {
                if (!entry.Value && entry.Key != null && entry.Key.enabled && entry.Key.gameObject.activeInHierarchy)
                {
                    return false;
                }
            }
            return true;
        }
    }

    void Awake() => Instance = this;

    /// <summary>Called by a character when it wakes. A UID held by another live character keeps its owner.</summary>
    public void RegisterCharacter(Character _character)
    {
        string uid = _character.UID;
        Character existing;
        if (m_characters.TryGetValue(uid, out existing) && existing != null && existing != _character)
        {
            Debug.LogWarning("Character UID '" + uid + "' is already used by '" + existing.name
                + "': '" + _character.name + "' is not registered under it.");
        }
        else
        {
            m_characters[uid] = _character;
        }
        m_characterToInitialized[_character] = false;
        if (_character.IsLocalPlayer && !m_playerCharacters.ContainsKey(uid))
        {
            m_playerCharacters.Add(uid, uid);
        }
    }

    /// <summary>Called by a character once its start-up is done.</summary>
    public void SetCharacterInitialized(Character _character) => m_characterToInitialized[_character] = true;

    /// <summary>Called by a character when it is destroyed: forgets whatever is registered under its UID.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CharacterHasBeenDestroyed(Character _character)
    {
        string uid = _character.UID;
        if (!string.IsNullOrEmpty(uid))
        {
            m_characters.Remove(uid);
            m_playerCharacters.Remove(uid);
        }
        m_characterToInitialized.Remove(_character);
    }

    /// <summary>The character registered under <paramref name="_uid"/> (null when none or destroyed).</summary>
    public Character GetCharacter(string _uid)
    {
        Character c;
        if (_uid != null && m_characters.TryGetValue(_uid, out c) && c != null)
        {
            return c;
        }
        return null;
    }

    /// <summary>The first live local player character, or null.</summary>
    public Character GetFirstLocalCharacter()
    {
        for (int i = 0; i < m_playerCharacters.Count; i++)
        {
            Character c = GetCharacter(m_playerCharacters.Values[i]);
            if (c != null && c.IsLocalPlayer)
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>Adds every active registered character within <paramref name="_range"/> of a point.</summary>
    public void FindCharactersInRange(Vector3 _position, float _range, ref List<Character> _found)
    {
        if (_found == null)
        {
            _found = new List<Character>();
        }
        for (int i = 0; i < m_characters.Count; i++)
        {
            Character c = m_characters.Values[i];
            if (c == null || !c.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (Vector3.Distance(c.transform.position, _position) <= _range)
            {
                _found.Add(c);
            }
        }
    }

    /// <summary>
    /// Creates a character from the prefab named <paramref name="_prefabName"/> at a pose, with a fresh UID and
    /// view id (or <paramref name="_viewID"/> when above 0), summoned by <paramref name="_summonerUID"/>.
    /// Returns the new GameObject, or null when there is no such prefab.
    /// </summary>
    public GameObject InstantiateNetworkCharacter(string _prefabName, Vector3 _position, Quaternion _rotation,
                                                  int _instantiationType, string _summonerUID, object[] _data, int _viewID)
    {
        GameObject prefab = FindPrefab(_prefabName);
        if (prefab == null)
        {
            Debug.LogError("InstantiateNetworkCharacter: no character prefab named '" + _prefabName + "'.");
            return null;
        }
        bool wasActive = prefab.activeSelf;
        prefab.SetActive(false);
        GameObject go;
        try
        {
            go = Instantiate(prefab, _position, _rotation);
        }
        finally
        {
            prefab.SetActive(wasActive);
        }
        go.name = _prefabName;
        Character character = go.GetComponent<Character>();
        if (character != null)
        {
            character.UID = Character.NewUID();
        }
        PhotonView view = go.GetComponent<PhotonView>();
        if (view != null)
        {
            view.viewID = _viewID > 0 ? _viewID : PhotonNetwork.AllocateViewID();
        }
        go.SetActive(true);
        return go;
    }

    static GameObject FindPrefab(string _name)
    {
        GameObject prefab = Resources.Load<GameObject>(_name);
        if (prefab != null)
        {
            return prefab;
        }
        foreach (Character c in Resources.FindObjectsOfTypeAll<Character>())
        {
            if (c != null && !c.gameObject.scene.IsValid() && c.gameObject.name == _name)
            {
                return c.gameObject;
            }
        }
        return null;
    }
}
