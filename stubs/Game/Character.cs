// Stand-in for the game's character class: identity, registration in the character manager on waking and
// release on destroy, health that hits reduce, combat engagement, targeting, death, teleport. Character.Create
// (stand-in only) builds in code what a character prefab carries.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>A creature or player of the game.</summary>
public class Character : MonoBehaviour
{
    /// <summary>Allegiances; characters of different factions fight.</summary>
    public enum Factions
    {
        NONE,
        Player,
        Bandits,
        Monsters,
        Animals,
        Ghost
    }

    static int s_uidCounter;

    [SerializeField] string m_uid = "";
    [SerializeField] string m_name = "";
    public bool m_isAI;
    public bool m_isLocalPlayer;
    public Factions Faction = Factions.Monsters;
    public bool UseLegacyVisual;
    /// <summary>Walk speed in m/s (before the stats' movement multiplier).</summary>
    public float Speed = 3f;
    /// <summary>Seconds the character exists before it removes itself; 0 or less = until destroyed.</summary>
    public float Lifetime;
    /// <summary>When set, the character deactivates its GameObject once its start-up is done.</summary>
    public bool DisableAfterInit;
    /// <summary>Called once when the character dies.</summary>
    public UnityAction OnDeath;

    public CharacterVisuals m_visualsHolder;
    public Transform CharacterVisualsPrefab;
    public CharacterVisualData VisualData;
    public bool m_startInitDone;

    public Weapon m_currentWeapon;
    public CharacterController m_characterController;
    public BoxCollider m_charMoveBlockCollider;

    CharacterStats m_stats;
    TargetingSystem m_targetingSystem;
    LockingPoint m_lockingPoint;
    StatusEffectManager m_statusEffectManager;
    [System.NonSerialized] bool m_dead;
    [System.NonSerialized] float m_spawnTime;
    [System.NonSerialized] readonly List<Character> m_engagedCharacters = new List<Character>();

    /// <summary>Unique id; a character with none gets one when it wakes.</summary>
    public string UID
    {
        get { return m_uid; }
        set { m_uid = value ?? ""; }
    }

    /// <summary>Display name (the species name for creatures).</summary>
    public string Name
    {
        get { return m_name; }
        set { m_name = value ?? ""; }
    }

    public bool IsAI => m_isAI;

    public bool IsLocalPlayer => m_isLocalPlayer;

    public bool Alive => !m_dead;

    public CharacterStats Stats => m_stats != null ? m_stats : (m_stats = GetComponent<CharacterStats>());

    /// <summary>Current health (0 without stats).</summary>
    public float Health => Stats != null ? Stats.CurrentHealth : 0f;

    public Weapon CurrentWeapon => m_currentWeapon != null ? m_currentWeapon : (m_currentWeapon = GetComponentInChildren<Weapon>(true));

    public CharacterVisuals Visuals => m_visualsHolder;

    public TargetingSystem TargetingSystem => m_targetingSystem != null ? m_targetingSystem : (m_targetingSystem = GetComponent<TargetingSystem>());

    /// <summary>The point others lock onto (null when the character carries none).</summary>
    public LockingPoint LockingPoint => m_lockingPoint != null ? m_lockingPoint : (m_lockingPoint = GetComponentInChildren<LockingPoint>(true));

    public StatusEffectManager StatusEffectMngr => m_statusEffectManager != null ? m_statusEffectManager : (m_statusEffectManager = GetComponent<StatusEffectManager>());

    public CharacterController CharacterController => m_characterController;

    /// <summary>The box that keeps other characters from walking through this one.</summary>
    public BoxCollider CharMoveBlockCollider => m_charMoveBlockCollider;

    /// <summary>Chest height: where hits and projectiles aim.</summary>
    public Vector3 CenterPosition => transform.position + Vector3.up;

    /// <summary>Characters this one is fighting (pruned of the dead and the gone).</summary>
    public List<Character> EngagedCharacters
    {
        get
        {
            PruneEngagements();
            return m_engagedCharacters;
        }
    }

    public bool InCombat => Alive && EngagedCharacters.Count > 0;

    void Awake()
    {
        if (string.IsNullOrEmpty(m_uid))
        {
            m_uid = NewUID();
        }
        m_spawnTime = Time.time;
        if (CharacterManager.Instance != null)
        {
            CharacterManager.Instance.RegisterCharacter(this);
        }
        else
        {
            Debug.LogWarning("Character '" + m_name + "' woke with no CharacterManager: not registered.");
        }
    }

    void Start()
    {
        if (m_visualsHolder != null && VisualData != null && !m_visualsHolder.DefaultVisualsInitialized)
        {
            m_visualsHolder.m_character = this;
            m_visualsHolder.InitDefaultVisuals();
        }
        m_startInitDone = true;
        if (CharacterManager.Instance != null)
        {
            CharacterManager.Instance.SetCharacterInitialized(this);
        }
        if (DisableAfterInit)
        {
            gameObject.SetActive(false);
        }
    }

    void Update()
    {
        if (Lifetime > 0f && Time.time - m_spawnTime > Lifetime)
        {
            Lifetime = 0f;
            StartDestroy();
        }
    }

    void OnDestroy()
    {
        if (CharacterManager.Instance != null)
        {
            CharacterManager.Instance.CharacterHasBeenDestroyed(this);
        }
    }

    /// <summary>A fresh unique id.</summary>
    public static string NewUID()
    {
        s_uidCounter++;
        return "uid" + s_uidCounter.ToString("D5") + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>Moves the character (and its nav agent) to a pose.</summary>
    public void Teleport(Vector3 _pos, Quaternion _rot)
    {
        transform.SetPositionAndRotation(_pos, _rot);
        UnityEngine.AI.NavMeshAgent agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (agent != null && agent.enabled)
        {
            agent.Warp(_pos);
        }
    }

    /// <summary>The local half of a networked teleport (no message is sent offline).</summary>
    public void Internal_SendTeleport(Vector3 _pos, Quaternion _rot) => Teleport(_pos, _rot);

    /// <summary>Records a fight with <paramref name="_other"/>.</summary>
    public void AddCombatEngagement(Character _other)
    {
        if (_other == null || _other == this || m_engagedCharacters.Contains(_other))
        {
            return;
        }
        m_engagedCharacters.Add(_other);
    }

    /// <summary>Forgets every fight.</summary>
    public void ResetCombat() => m_engagedCharacters.Clear();

    /// <summary>A hit of <paramref name="_damage"/> raw damage (a weapon swing or a direct hit).</summary>
    public void ReceiveHit(Weapon _weapon, float _damage, Vector3 _hitDir, Vector3 _hitPos, float _angle,
                           float _angleDir, Character _dealer, float _knockBack)
    {
        if (m_dead)
        {
            return;
        }
        TakeDamage(_damage, _dealer);
    }

    /// <summary>A hit carrying typed damage (an effect's hit): the sum of its damages.</summary>
    public void ReceiveHit(Object _damageSource, DamageType[] _damages, Vector3 _hitDir, Vector3 _hitPos,
                           Character _dealer, float _knockBack)
    {
        if (m_dead || _damages == null)
        {
            return;
        }
        TakeDamage(DamageList.Sum(_damages), _dealer);
    }

    void TakeDamage(float _amount, Character _dealer)
    {
        if (Stats != null)
        {
            Stats.ReceiveDamage(_amount);
        }
        if (_dealer != null && _dealer != this)
        {
            AddCombatEngagement(_dealer);
            _dealer.AddCombatEngagement(this);
            CharacterAI ai = GetComponent<CharacterAI>();
            if (ai != null && ai.enabled && !m_dead)
            {
                ai.OnAttacked(_dealer);
            }
        }
        gameObject.SendMessage("CharHurt", _dealer, SendMessageOptions.DontRequireReceiver);
        if (Stats != null && Stats.CurrentHealth <= 0f)
        {
            Die();
        }
    }

    /// <summary>Kills the character: no more hits or AI, death callbacks run once.</summary>
    public void Die()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        m_engagedCharacters.Clear();
        CharacterAI ai = GetComponent<CharacterAI>();
        if (ai != null)
        {
            ai.enabled = false;
        }
        OnDeath?.Invoke();
    }

    /// <summary>Removes the character from the world (a network destroy, offline: a plain Destroy).</summary>
    public void StartDestroy() => Destroy(gameObject);

    void PruneEngagements() => m_engagedCharacters.RemoveAll(c => c == null || !c.Alive || !c.gameObject.activeInHierarchy);

    /// <summary>
    /// Stand-in only: builds a character GameObject the way the game's prefabs come (stats, targeting, locking
    /// point, weapon, AI with wander and combat states, network view), fills it from <paramref name="_setup"/>
    /// and then activates it (so it wakes and registers with its settings in place) unless told not to.
    /// </summary>
    public static Character Create(CharacterSetup _setup, Vector3 _position, Quaternion _rotation, Transform _parent = null)
    {
        var go = new GameObject(_setup.ObjectName ?? _setup.Name);
        go.SetActive(false);
        if (_parent != null)
        {
            go.transform.SetParent(_parent, false);
        }
        go.transform.SetPositionAndRotation(_position, _rotation);

        CharacterStats stats = go.AddComponent<CharacterStats>();
        stats.SetBaseMaxHealth(_setup.MaxHealth);
        go.AddComponent<StatusEffectManager>();
        go.AddComponent<TargetingSystem>();
        go.AddComponent<CharacterSoundManager>();
        var lockGo = new GameObject("LockingPoint");
        lockGo.transform.SetParent(go.transform, false);
        lockGo.transform.localPosition = Vector3.up;
        lockGo.AddComponent<LockingPoint>();

        Character ch = go.AddComponent<Character>();
        ch.m_name = _setup.Name;
        ch.m_uid = _setup.UID ?? "";
        ch.m_isAI = _setup.IsAI;
        ch.m_isLocalPlayer = _setup.IsLocalPlayer;
        ch.Faction = _setup.Faction;
        ch.Speed = _setup.Speed;
        ch.Lifetime = _setup.Lifetime;
        ch.m_characterController = go.AddComponent<CharacterController>();

        if (_setup.WeaponDamage > 0f)
        {
            var weaponGo = new GameObject(_setup.Name + " Weapon");
            weaponGo.transform.SetParent(go.transform, false);
            Weapon weapon = weaponGo.AddComponent<Weapon>();
            weapon.Name = _setup.Name + " Weapon";
            weapon.BaseDamage = new DamageList(new DamageType(_setup.WeaponDamageType, _setup.WeaponDamage));
            weapon.Impact = _setup.WeaponImpact;
            ch.m_currentWeapon = weapon;
        }

        if (_setup.IsAI)
        {
            UnityEngine.AI.NavMeshAgent agent = go.AddComponent<UnityEngine.AI.NavMeshAgent>();
            agent.speed = _setup.Speed;
            var statesGo = new GameObject("AIStates");
            statesGo.transform.SetParent(go.transform, false);
            AISWander wander = statesGo.AddComponent<AISWander>();
            wander.DetectRange = _setup.DetectRange;
            statesGo.AddComponent<AISCombat>();
            CharacterAI ai = go.AddComponent<CharacterAI>();
            ai.m_aiStatesRoot = statesGo.transform;
            go.AddComponent<AISquadMember>();
        }

        if (_setup.ViewID >= 0)
        {
            PhotonView view = go.AddComponent<PhotonView>();
            view.viewID = _setup.ViewID > 0 ? _setup.ViewID : PhotonNetwork.AllocateViewID();
        }

        if (_setup.Active)
        {
            go.SetActive(true);
        }
        return ch;
    }
}

/// <summary>Stand-in only: what <see cref="Character.Create"/> puts on a character.</summary>
public class CharacterSetup
{
    public string Name = "Character";
    /// <summary>GameObject name (default: <see cref="Name"/>).</summary>
    public string ObjectName;
    /// <summary>Unique id (default: a fresh one when it wakes).</summary>
    public string UID;
    public bool IsAI = true;
    public bool IsLocalPlayer;
    public Character.Factions Faction = Character.Factions.Monsters;
    public float MaxHealth = 100f;
    public float Speed = 3f;
    public float Lifetime;
    /// <summary>Damage of the carried weapon; 0 = no weapon.</summary>
    public float WeaponDamage = 10f;
    public DamageType.Types WeaponDamageType = DamageType.Types.Physical;
    public float WeaponImpact = 10f;
    /// <summary>How far an AI notices enemies.</summary>
    public float DetectRange = 8f;
    /// <summary>Network view id: above 0 that id, 0 a freshly allocated one, below 0 no network view.</summary>
    public int ViewID;
    /// <summary>Activate (wake) the character when built.</summary>
    public bool Active = true;
}
