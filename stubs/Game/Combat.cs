// Stand-in for the game's damage and combat classes: typed damage, items and weapons, effects (a punctual hit; a
// shooter whose pooled projectiles fly, hit and send "OnExplodeDone" to their GameObject), the combat manager,
// the item prefab registry and the item manager.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An amount of damage of one type.</summary>
[Serializable]
public class DamageType
{
    /// <summary>Damage types; the value indexes the per-type stat arrays.</summary>
    public enum Types
    {
        Physical,
        Ethereal,
        Decay,
        Electric,
        Frost,
        Fire,
        Dark,
        Light,
        Raw
    }

    public Types Type;
    public float Damage;

    public DamageType()
    {
    }

    /// <summary>Physical damage of <paramref name="_damage"/>.</summary>
    public DamageType(float _damage) => Damage = _damage;

    public DamageType(Types _type, float _damage)
    {
        Type = _type;
        Damage = _damage;
    }
}

/// <summary>A list of typed damages.</summary>
[Serializable]
public class DamageList
{
    public List<DamageType> List = new List<DamageType>();

    public DamageList()
    {
    }

    public DamageList(params DamageType[] _damages) => List.AddRange(_damages);

    public int Count => List.Count;

    public float TotalDamage => Sum(List);

    public void Clear() => List.Clear();

    public DamageList Clone()
    {
        var copy = new DamageList();
        foreach (DamageType d in List)
        {
            copy.List.Add(new DamageType(d.Type, d.Damage));
        }
        return copy;
    }

    /// <summary>Sum of the damages.</summary>
    public static float Sum(IEnumerable<DamageType> _damages)
    {
        float total = 0f;
        foreach (DamageType d in _damages)
        {
            if (d != null)
            {
                total += d.Damage;
            }
        }
        return total;
    }
}

/// <summary>An item (equipment, weapon, skill).</summary>
public class Item : MonoBehaviour
{
    public int ItemID;
    [SerializeField] string m_name = "";

    public string Name
    {
        get { return string.IsNullOrEmpty(m_name) ? name : m_name; }
        set { m_name = value ?? ""; }
    }
}

/// <summary>A weapon: its damage is computed from its base damage.</summary>
public class Weapon : Item
{
    /// <summary>The damage the weapon deals now.</summary>
    public DamageList Damage = new DamageList();
    public float Impact = 10f;
    [SerializeField] DamageList m_baseDamage = new DamageList();

    /// <summary>Each woken weapon owns its damage lists (copies share none with the object they came from).</summary>
    void Awake()
    {
        m_baseDamage = m_baseDamage != null ? m_baseDamage.Clone() : new DamageList();
        Damage = Damage != null ? Damage.Clone() : m_baseDamage.Clone();
    }

    /// <summary>Stand-in only: sets the base damage (and the current damage from it).</summary>
    public DamageList BaseDamage
    {
        get { return m_baseDamage; }
        set
        {
            m_baseDamage = value ?? new DamageList();
            Damage = m_baseDamage.Clone();
        }
    }
}

/// <summary>Base of the game's effects (things that act on a character when activated).</summary>
public class Effect : MonoBehaviour
{
    /// <summary>The character the effect acts for (null: found among the parents).</summary>
    [NonSerialized] public Character m_ownerCharacter;

    public Character OwnerCharacter
    {
        get
        {
            if (m_ownerCharacter == null)
            {
                for (Transform t = transform; t != null && m_ownerCharacter == null; t = t.parent)
                {
                    m_ownerCharacter = t.GetComponent<Character>();
                }
            }
            return m_ownerCharacter;
        }
    }
}

/// <summary>A single hit of typed damage on the affected character.</summary>
public class PunctualDamage : Effect
{
    public DamageType[] Damages = new DamageType[0];
    /// <summary>Damages used when the dealer is an AI (empty: <see cref="Damages"/>).</summary>
    public DamageType[] DamagesAI = new DamageType[0];
    public float Knockback;
    public bool NoDealer;
    /// <summary>Kept for the game's signature (no owner amplification here).</summary>
    public bool DamageAmplifiedByOwner = true;
    public bool HitInventory = true;

    /// <summary>Hits <paramref name="_affectedCharacter"/>; infos: [hit position, direction].</summary>
    protected internal void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter == null || !_affectedCharacter.Alive)
        {
            return;
        }
        Vector3 hitPos = _infos != null && _infos.Length > 0 && _infos[0] is Vector3 p ? p : _affectedCharacter.CenterPosition;
        Vector3 dir = _infos != null && _infos.Length > 1 && _infos[1] is Vector3 d ? d : Vector3.forward;
        Character dealer = NoDealer ? null : OwnerCharacter;
        DamageType[] bag = dealer != null && dealer.IsAI && DamagesAI != null && DamagesAI.Length > 0 ? DamagesAI : Damages;
        _affectedCharacter.ReceiveHit(this, bag, dir, hitPos, dealer, Knockback);
    }
}

/// <summary>
/// Shoots projectiles: <see cref="Setup"/> builds a pool of copies of <see cref="BaseProjectile"/> (one per shot)
/// under a parent; <see cref="ActivateLocally"/> launches the idle ones from the cast position.
/// </summary>
public class ShootProjectile : Effect
{
    public enum TargetTypes
    {
        Enemies
    }

    public enum CastPositionType
    {
        Local
    }

    /// <summary>One shot of a volley.</summary>
    [Serializable]
    public class ProjectileShot
    {
    }

    public Projectile BaseProjectile;
    public float ProjectileForce = 15f;
    public TargetTypes TargetingMode = TargetTypes.Enemies;
    public CastPositionType CastPosition = CastPositionType.Local;
    public ProjectileShot[] ProjectileShots = { new ProjectileShot() };
    /// <summary>Name of the bone the shots leave from (empty: this object).</summary>
    public string TransformName = "";
    /// <summary>The pool (filled by <see cref="Setup"/> with projectiles).</summary>
    public MonoBehaviour[] m_subEffects;
    /// <summary>When set, shots leave from here.</summary>
    public Transform OverrideCastPos;
    [NonSerialized] TargetingSystem m_targetingSystem;

    /// <summary>Builds the projectile pool under <paramref name="_parent"/> for the owner of <paramref name="_targetSystem"/>.</summary>
    public void Setup(TargetingSystem _targetSystem, Transform _parent)
    {
        m_targetingSystem = _targetSystem;
        if (BaseProjectile == null)
        {
            throw new InvalidOperationException("ShootProjectile '" + name + "' has no projectile.");
        }
        if (m_subEffects != null)
        {
            foreach (MonoBehaviour old in m_subEffects)
            {
                if (old != null)
                {
                    Destroy(old.gameObject);
                }
            }
        }
        int shots = Mathf.Max(1, ProjectileShots != null ? ProjectileShots.Length : 1);
        var pool = new Projectile[shots];
        for (int i = 0; i < shots; i++)
        {
            Projectile p = Instantiate(BaseProjectile, _parent);
            p.name = BaseProjectile.name;
            p.gameObject.SetActive(false);
            pool[i] = p;
        }
        m_subEffects = pool;
    }

    /// <summary>Fills the activation infos: [target, cast position, direction].</summary>
    public void ProcessAffectInfos(Character _targetCharacter, Vector3 _position, Vector3 _direction, ref object[] _infos) => _infos = new object[] { _targetCharacter, _position, _direction };

    /// <summary>Launches every idle pooled projectile for <paramref name="_affectedCharacter"/> (the caster).</summary>
    public void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (m_subEffects == null)
        {
            return;
        }
        Transform cast = OverrideCastPos != null ? OverrideCastPos : transform;
        Vector3 dir = _infos != null && _infos.Length > 2 && _infos[2] is Vector3 d && d.sqrMagnitude > 0f ? d.normalized : cast.forward;
        Character owner = _affectedCharacter != null ? _affectedCharacter
            : (m_targetingSystem != null ? m_targetingSystem.GetComponent<Character>() : null);
        foreach (MonoBehaviour sub in m_subEffects)
        {
            Projectile p = sub as Projectile;
            if (p != null && !p.InFlight)
            {
                p.Shoot(owner, cast.position, dir, ProjectileForce);
            }
        }
    }
}

/// <summary>
/// A projectile: flies straight, explodes on the first other live character it touches or when its lifespan
/// runs out, runs its own effects on the hit character and sends "OnExplodeDone" with [hit character or null,
/// position, direction] to its GameObject, then goes back to its pool.
/// </summary>
public class Projectile : MonoBehaviour
{
    public float Lifespan = 3f;
    public float Radius = 0.6f;
    /// <summary>Time of the last shot (-1 = never shot).</summary>
    public float m_lastShootTime = -1f;
    [NonSerialized] Character m_owner;
    [NonSerialized] Transform m_poolParent;
    [NonSerialized] Vector3 m_direction;
    [NonSerialized] float m_speed;
    [NonSerialized] bool m_inFlight;

    public bool InFlight => m_inFlight;

    /// <summary>Launches the projectile.</summary>
    public void Shoot(Character _owner, Vector3 _from, Vector3 _direction, float _speed)
    {
        m_owner = _owner;
        m_direction = _direction;
        m_speed = Mathf.Max(0.1f, _speed);
        m_poolParent = transform.parent;
        m_lastShootTime = Time.time;
        m_inFlight = true;
        transform.SetParent(null, false);
        transform.position = _from;
        gameObject.SetActive(true);
    }

    void Update()
    {
        if (!m_inFlight)
        {
            return;
        }
        transform.position += m_direction * m_speed * Time.deltaTime;
        Character hit = FindHit();
        if (hit != null)
        {
            Explode(hit);
        }
        else if (Time.time - m_lastShootTime > Lifespan)
        {
            Explode(null);
        }
    }

    Character FindHit()
    {
        if (CharacterManager.Instance == null)
        {
            return null;
        }
        var near = new List<Character>();
        CharacterManager.Instance.FindCharactersInRange(transform.position, Radius + 2f, ref near);
        foreach (Character c in near)
        {
            if (c != m_owner && c.Alive && Vector3.Distance(c.CenterPosition, transform.position) <= Radius + 0.5f)
            {
                return c;
            }
        }
        return null;
    }

    void Explode(Character _hit)
    {
        m_inFlight = false;
        Vector3 pos = transform.position;
        if (_hit != null)
        {
            foreach (Effect effect in GetComponentsInChildren<Effect>(true))
            {
                PunctualDamage damage = effect as PunctualDamage;
                if (damage != null)
                {
                    damage.m_ownerCharacter = m_owner;
                    damage.ActivateLocally(_hit, new object[] { pos, m_direction });
                }
            }
        }
        gameObject.SendMessage("OnExplodeDone", new object[] { _hit, pos, m_direction }, SendMessageOptions.DontRequireReceiver);
        if (this == null)
        {
            return;
        }
        gameObject.SetActive(false);
        if (m_poolParent != null)
        {
            transform.SetParent(m_poolParent, false);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>The combat manager; a scene carrying one takes over <see cref="Global.CombatManager"/> when it wakes.</summary>
public class GlobalCombatManager : MonoBehaviour
{
    void Awake() => Global.CombatManager = this;
}

/// <summary>Registry of item prefabs by item id (loaded item assets).</summary>
public class ResourcesPrefabManager
{
    static ResourcesPrefabManager s_instance;
    readonly Dictionary<int, Item> m_itemPrefabs = new Dictionary<int, Item>();

    public static ResourcesPrefabManager Instance => s_instance ?? (s_instance = new ResourcesPrefabManager());

    /// <summary>The item prefab (a loaded item asset) with id <paramref name="_itemID"/>, or null.</summary>
    public Item GetItemPrefab(int _itemID)
    {
        Item item;
        if (m_itemPrefabs.TryGetValue(_itemID, out item) && item != null)
        {
            return item;
        }
        foreach (Item candidate in Resources.FindObjectsOfTypeAll<Item>())
        {
            if (candidate != null && candidate.ItemID == _itemID && !candidate.gameObject.scene.IsValid())
            {
                m_itemPrefabs[_itemID] = candidate;
                return candidate;
            }
        }
        return null;
    }
}

/// <summary>The item manager (offline: every item is always in sync).</summary>
public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance { get; private set; }

    public bool IsAllItemSynced => true;

    void Awake() => Instance = this;
}
