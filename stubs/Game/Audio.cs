// Stand-in for the game's audio classes: the global audio manager (pooled one-shot instances, the static sound
// player list, the ambience registries sounds join when they wake), ambience sound and zone (OnUpdate from Update
// each frame), the splitable sound source and the sound player. Registries keep destroyed entries until pruned.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Plays one-shot sounds and keeps the ambience registries.</summary>
public class GlobalAudioManager : MonoBehaviour
{
    /// <summary>Every sound the game can play.</summary>
    public enum Sounds
    {
        NONE,
        CreatureHurt,
        CreatureDeath,
        CreatureAttack1,
        Impact
    }

    /// <summary>Sound players that woke (never pruned by the manager).</summary>
    public static List<SoundPlayer> m_players = new List<SoundPlayer>();

    public List<AmbienceZone> m_originalAmbienceZones = new List<AmbienceZone>();
    List<AmbienceSound> m_timelessAmbientSounds = new List<AmbienceSound>();
    DictionaryExt<AmbienceSound, float> m_ambienceStartTimes = new DictionaryExt<AmbienceSound, float>();
    DictionaryExt<AmbienceSound, float> m_ambienceEndTimes = new DictionaryExt<AmbienceSound, float>();
    List<AmbienceZone> m_ambienceZonesWaitingForTarget = new List<AmbienceZone>();

    /// <summary>The prefab each sound's instances are made from.</summary>
    public Dictionary<Sounds, SplitableSoundSource> m_soundPrefabs = new Dictionary<Sounds, SplitableSoundSource>();
    /// <summary>The instances made so far, per sound.</summary>
    public Dictionary<Sounds, List<SplitableSoundSource>> m_soundInstances = new Dictionary<Sounds, List<SplitableSoundSource>>();
    /// <summary>Per sound: time until which its last one-shot plays.</summary>
    public Dictionary<Sounds, float> BusySounds = new Dictionary<Sounds, float>();
    /// <summary>Per sound: the mixer group it plays through.</summary>
    public Dictionary<Sounds, string> MixerGroupPerSound = new Dictionary<Sounds, string>();
    /// <summary>Parent of the sound instances.</summary>
    public Transform m_soundPool;

    void Awake()
    {
        Global.AudioManager = this;
        if (m_soundPool == null)
        {
            var pool = new GameObject("SoundPool");
            pool.transform.SetParent(transform, false);
            m_soundPool = pool.transform;
        }
        if (m_soundPrefabs.Count == 0)
        {
            var prefabs = new GameObject("SoundPrefabs");
            prefabs.SetActive(false);
            prefabs.transform.SetParent(transform, false);
            foreach (Sounds sound in Enum.GetValues(typeof(Sounds)))
            {
                if (sound == Sounds.NONE)
                {
                    continue;
                }
                var go = new GameObject("Sound_" + sound);
                go.transform.SetParent(prefabs.transform, false);
                m_soundPrefabs[sound] = go.AddComponent<SplitableSoundSource>();
                MixerGroupPerSound[sound] = "SFX";
            }
        }
    }

    void Update()
    {
        if (m_ambienceZonesWaitingForTarget.Count > 0 && CharacterManager.Instance != null
            && CharacterManager.Instance.GetFirstLocalCharacter() != null)
        {
            m_ambienceZonesWaitingForTarget.Clear();
        }
    }

    /// <summary>Called by an ambience sound when it wakes.</summary>
    public void RegisterAmbience(AmbienceSound _sound)
    {
        AmbienceZone zone = _sound as AmbienceZone;
        if (zone != null)
        {
            m_originalAmbienceZones.Add(zone);
        }
        else if (_sound.Timeless)
        {
            m_timelessAmbientSounds.Add(_sound);
        }
        else
        {
            m_ambienceStartTimes[_sound] = _sound.StartHour;
            m_ambienceEndTimes[_sound] = _sound.EndHour;
        }
    }

    /// <summary>Called by a zone that has no target yet.</summary>
    public void WaitForTarget(AmbienceZone _zone)
    {
        if (!m_ambienceZonesWaitingForTarget.Contains(_zone))
        {
            m_ambienceZonesWaitingForTarget.Add(_zone);
        }
    }

    /// <summary>Stops an ambience.</summary>
    public void LockAmbience(AmbienceSound _sound)
    {
        _sound.Stop();
    }

    /// <summary>Stops and forgets every sound player (on each area switch).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearPlayers()
    {
        foreach (SoundPlayer player in m_players)
        {
            player.Stop();
        }
        m_players.Clear();
    }

    /// <summary>A sound instance that is not playing (made from the sound's prefab when all are busy); null for NONE.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SplitableSoundSource GetUsableSoundInstance(Sounds _sound)
    {
        if (_sound == Sounds.NONE)
        {
            return null;
        }
        List<SplitableSoundSource> instances;
        if (!m_soundInstances.TryGetValue(_sound, out instances))
        {
            instances = new List<SplitableSoundSource>();
            m_soundInstances[_sound] = instances;
        }
        foreach (SplitableSoundSource instance in instances)
        {
            if (!instance.IsPlaying)
            {
                return instance;
            }
        }
        SplitableSoundSource prefab = m_soundPrefabs[_sound];
        if (prefab == null)
        {
            throw new MissingReferenceException("The sound prefab of '" + _sound + "' has been destroyed.");
        }
        SplitableSoundSource created = Instantiate(prefab, m_soundPool);
        created.name = prefab.name;
        instances.Add(created);
        return created;
    }

    /// <summary>Plays a one-shot at a transform's position; returns the instance (null when none is usable).</summary>
    public SplitableSoundSource PlaySoundAtPosition(Sounds _sound, Transform _position, float _delay = 0f,
        float _volume = 1f, float _pitch = 1f, float _minPitch = 1f, float _maxPitch = 1f)
    {
        SplitableSoundSource instance = GetUsableSoundInstance(_sound);
        if (instance == null)
        {
            return null;
        }
        instance.transform.position = _position != null ? _position.position : transform.position;
        instance.Play();
        BusySounds[_sound] = Time.time + instance.Length;
        return instance;
    }
}

/// <summary>An ambience sound; registers with the audio manager when it wakes and updates each frame.</summary>
public class AmbienceSound : MonoBehaviour
{
    /// <summary>Plays at every hour (else between <see cref="StartHour"/> and <see cref="EndHour"/>).</summary>
    public bool Timeless = true;
    public float StartHour;
    public float EndHour = 24f;
    /// <summary>The source it plays through (optional).</summary>
    public AudioSource m_audioSource;
    [NonSerialized] bool m_playing;

    public bool IsPlaying => m_playing;

    protected virtual void Awake()
    {
        if (Global.AudioManager != null)
        {
            Global.AudioManager.RegisterAmbience(this);
        }
    }

    public void Stop() => m_playing = false;

    void Update() => OnUpdate();

    /// <summary>Per-frame update: keeps the source on the sound.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnUpdate() => KeepSourceOnSound();

    /// <summary>Moves the source (when there is one) onto the sound.</summary>
    protected void KeepSourceOnSound()
    {
        if (!ReferenceEquals(m_audioSource, null))
        {
            m_audioSource.transform.position = transform.position;
        }
    }
}

/// <summary>An ambience heard around a point; waits while there is no local player.</summary>
public class AmbienceZone : AmbienceSound
{
    /// <summary>Per-frame update: waits for a local player, then keeps the source on the zone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnUpdate()
    {
        Character target = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
        if (target == null)
        {
            if (Global.AudioManager != null)
            {
                Global.AudioManager.WaitForTarget(this);
            }
            return;
        }
        KeepSourceOnSound();
    }
}

/// <summary>A pooled one-shot sound source.</summary>
public class SplitableSoundSource : MonoBehaviour
{
    /// <summary>Seconds a play lasts.</summary>
    public float Length = 1f;
    [NonSerialized] float m_playingUntil = -1f;

    /// <summary>True while a play lasts (reads the GameObject: throws once destroyed).</summary>
    public bool IsPlaying => gameObject.activeSelf && Time.time < m_playingUntil;

    public void Play()
    {
        m_playingUntil = Time.time + Length;
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }
    }
}

/// <summary>A sound player placed in a scene; joins <see cref="GlobalAudioManager.m_players"/> when it wakes.</summary>
public class SoundPlayer : MonoBehaviour
{
    void Awake() => GlobalAudioManager.m_players.Add(this);

    /// <summary>Silences the player (reads its GameObject: throws once destroyed).</summary>
    public void Stop()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source != null)
        {
            source.mute = true;
        }
    }
}
