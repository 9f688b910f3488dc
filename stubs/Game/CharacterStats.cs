// Stand-in for the game's character stats: a Stat is a base value plus stacks under source ids; the component
// holds health, movement speed, per-damage-type resistance/protection/modifier stats, protection, impact
// resistance and barrier.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>One stat: a base value plus stacks from named sources.</summary>
[Serializable]
public class Stat
{
    [SerializeField] float m_baseValue;
    [SerializeField] List<StatStack> m_stacks = new List<StatStack>();

    public Stat(float _baseValue) => m_baseValue = _baseValue;

    /// <summary>A copy with its own stacks.</summary>
    public Stat(Stat _other)
    {
        m_baseValue = _other.m_baseValue;
        foreach (StatStack stack in _other.m_stacks)
        {
            m_stacks.Add(new StatStack(stack.SourceID, stack.Value, stack.Duration));
        }
    }

    public float BaseValue
    {
        get { return m_baseValue; }
        set { m_baseValue = value; }
    }

    /// <summary>Base value plus every stack.</summary>
    public float CurrentValue
    {
        get
        {
            float value = m_baseValue;
            foreach (StatStack stack in m_stacks)
            {
                value += stack.Value;
            }
            return value;
        }
    }

    /// <summary>Adds a stack (<paramref name="_refresh"/> is kept for the game's signature; values are live).</summary>
    public void AddStack(StatStack _stack, bool _refresh)
    {
        if (_stack != null)
        {
            m_stacks.Add(_stack);
        }
    }

    /// <summary>Removes every stack added under <paramref name="_sourceId"/>.</summary>
    public void RemoveStack(string _sourceId, bool _refresh) => m_stacks.RemoveAll(s => s.SourceID == _sourceId);
}

/// <summary>A stat modifier from one source.</summary>
[Serializable]
public class StatStack
{
    public string SourceID;
    public float Value;
    /// <summary>Seconds the stack lasts (null = permanent; kept, not timed here).</summary>
    public float? Duration;

    public StatStack(string _sourceId, float _value, float? _duration)
    {
        SourceID = _sourceId;
        Value = _value;
        Duration = _duration;
    }
}

/// <summary>A character's stats: health and the combat stats, each a <see cref="Stat"/>.</summary>
public class CharacterStats : MonoBehaviour
{
    public const int DamageTypeCount = 9;

    public Stat m_maxHealthStat = new Stat(100f);
    [SerializeField] float m_health = 100f;
    public Stat m_movementSpeed = new Stat(1f);
    public Stat m_impactResistance = new Stat(0f);
    public Stat m_barrierStat = new Stat(0f);
    public Stat m_allDamageProtection = new Stat(0f);
    /// <summary>Percent resistance per damage type (index = <see cref="DamageType.Types"/>).</summary>
    public Stat[] m_damageResistance = NewStats(0f);
    /// <summary>Flat protection per damage type.</summary>
    public Stat[] m_damageProtection = NewStats(0f);
    /// <summary>Outgoing damage multiplier per damage type.</summary>
    public Stat[] m_damageTypesModifier = NewStats(1f);

    /// <summary>Each woken character owns its stats (copies share none with the object they came from).</summary>
    void Awake()
    {
        m_maxHealthStat = Own(m_maxHealthStat);
        m_movementSpeed = Own(m_movementSpeed);
        m_impactResistance = Own(m_impactResistance);
        m_barrierStat = Own(m_barrierStat);
        m_allDamageProtection = Own(m_allDamageProtection);
        m_damageResistance = Own(m_damageResistance);
        m_damageProtection = Own(m_damageProtection);
        m_damageTypesModifier = Own(m_damageTypesModifier);
    }

    static Stat Own(Stat _stat) => _stat != null ? new Stat(_stat) : new Stat(0f);

    static Stat[] Own(Stat[] _stats)
    {
        var owned = new Stat[_stats != null ? _stats.Length : 0];
        for (int i = 0; i < owned.Length; i++)
        {
            owned[i] = _stats[i] != null ? new Stat(_stats[i]) : null;
        }
        return owned;
    }

    static Stat[] NewStats(float _value)
    {
        var stats = new Stat[DamageTypeCount];
        for (int i = 0; i < stats.Length; i++)
        {
            stats[i] = new Stat(_value);
        }
        return stats;
    }

    public float CurrentHealth => m_health;

    public float MaxHealth => m_maxHealthStat.CurrentValue;

    /// <summary>Max health not burnt away (nothing burns here: equals MaxHealth).</summary>
    public float ActiveMaxHealth => MaxHealth;

    /// <summary>The max-health stat's base value.</summary>
    public float BaseMaxHealth
    {
        get { return m_maxHealthStat.BaseValue; }
        set { m_maxHealthStat.BaseValue = value; }
    }

    /// <summary>Movement speed multiplier.</summary>
    public float MovementSpeed => m_movementSpeed.CurrentValue;

    /// <summary>Sets health, clamped to 0..max; reaching 0 kills the character.</summary>
    public void SetHealth(float _health)
    {
        m_health = Mathf.Clamp(_health, 0f, ActiveMaxHealth);
        if (m_health <= 0f)
        {
            Character owner = GetComponent<Character>();
            if (owner != null)
            {
                owner.Die();
            }
        }
    }

    /// <summary>Sets the max-health base and fills health to it (used when a character is built).</summary>
    public void SetBaseMaxHealth(float _max)
    {
        m_maxHealthStat.BaseValue = _max;
        m_health = _max;
    }

    /// <summary>Lowers health by <paramref name="_damage"/> (never below 0).</summary>
    public void ReceiveDamage(float _damage)
    {
        if (_damage <= 0f)
        {
            return;
        }
        m_health = Mathf.Max(0f, m_health - _damage);
    }
}
