// Stand-in for the game's creature AI: CharacterAI runs one of its states (found under m_aiStatesRoot); wander
// follows an optional transform and engages enemies (other factions), combat chases the locked character. Also
// targeting (a lock on a character's locking point) and the squad classes.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>The brain of an AI character.</summary>
public class CharacterAI : MonoBehaviour
{
    /// <summary>Parent of the state components (null = this object's children).</summary>
    public Transform m_aiStatesRoot;
    public AIState[] m_aiStates = new AIState[0];
    public int m_currentStateIndex;

    Character m_character;
    NavMeshAgent m_navMeshAgent;

    public Character Character => m_character != null ? m_character : (m_character = GetComponent<Character>());

    public AIState[] AiStates => m_aiStates;

    public AIState CurrentAiState
    {
        get
        {
            return m_aiStates != null && m_currentStateIndex >= 0 && m_currentStateIndex < m_aiStates.Length
                ? m_aiStates[m_currentStateIndex] : null;
        }
    }

    public NavMeshAgent NavMeshAgent => m_navMeshAgent != null ? m_navMeshAgent : (m_navMeshAgent = GetComponent<NavMeshAgent>());

    public TargetingSystem TargetingSystem => Character != null ? Character.TargetingSystem : null;

    void Awake()
    {
        if (m_aiStates == null || m_aiStates.Length == 0)
        {
            Transform root = m_aiStatesRoot != null ? m_aiStatesRoot : transform;
            m_aiStates = root.GetComponentsInChildren<AIState>(true);
        }
        if (m_currentStateIndex < 0 || m_currentStateIndex >= m_aiStates.Length)
        {
            m_currentStateIndex = 0;
        }
    }

    void Update()
    {
        Character c = Character;
        if (c == null || !c.Alive)
        {
            return;
        }
        AIState state = CurrentAiState;
        if (state != null)
        {
            state.UpdateState(this);
        }
    }

    /// <summary>Makes the state at <paramref name="_index"/> the current one.</summary>
    public void SwitchAiState(int _index)
    {
        if (m_aiStates == null || _index < 0 || _index >= m_aiStates.Length)
        {
            return;
        }
        m_currentStateIndex = _index;
        m_aiStates[_index].EnterState(this);
    }

    /// <summary>Index of the first state of type T, or -1.</summary>
    public int IndexOfState<T>() where T : AIState
    {
        for (int i = 0; i < m_aiStates.Length; i++)
        {
            if (m_aiStates[i] is T)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Locks onto <paramref name="_enemy"/> and switches to the combat state.</summary>
    public void EngageTarget(Character _enemy)
    {
        TargetingSystem targeting = TargetingSystem;
        if (_enemy == null || targeting == null || _enemy.LockingPoint == null)
        {
            return;
        }
        targeting.SetLockingPoint(_enemy.LockingPoint);
        int combat = IndexOfState<AISCombat>();
        if (combat >= 0 && m_currentStateIndex != combat)
        {
            SwitchAiState(combat);
        }
    }

    /// <summary>Reaction to a hit: fight back unless already fighting a live target.</summary>
    public void OnAttacked(Character _attacker)
    {
        TargetingSystem targeting = TargetingSystem;
        Character locked = targeting != null ? targeting.LockedCharacter : null;
        if (locked == null || !locked.Alive)
        {
            EngageTarget(_attacker);
        }
    }

    /// <summary>The nearest live character of another faction within <paramref name="_range"/>.</summary>
    public Character FindEnemy(float _range)
    {
        Character me = Character;
        if (me == null || me.Faction == Character.Factions.NONE || CharacterManager.Instance == null)
        {
            return null;
        }
        var found = new List<Character>();
        CharacterManager.Instance.FindCharactersInRange(transform.position, _range, ref found);
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in found)
        {
            if (c == me || !c.Alive || c.Faction == me.Faction || c.Faction == Character.Factions.NONE)
            {
                continue;
            }
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }

    /// <summary>Walks toward a point (nav agent when usable, else a straight step).</summary>
    public void MoveTo(Vector3 _destination)
    {
        Character me = Character;
        float speed = me != null ? me.Speed * (me.Stats != null ? Mathf.Max(0.1f, me.Stats.MovementSpeed) : 1f) : 3f;
        NavMeshAgent agent = NavMeshAgent;
        if (agent != null && agent.enabled)
        {
            agent.speed = speed;
            agent.isStopped = false;
            agent.SetDestination(_destination);
            return;
        }
        Vector3 to = _destination - transform.position;
        to.y = 0f;
        float step = speed * Time.deltaTime;
        transform.position += to.magnitude <= step ? to : to.normalized * step;
    }

    /// <summary>Stops walking.</summary>
    public void StopMoving()
    {
        NavMeshAgent agent = NavMeshAgent;
        if (agent != null && agent.enabled)
        {
            agent.isStopped = true;
        }
    }
}

/// <summary>One behaviour of a <see cref="CharacterAI"/>.</summary>
public class AIState : MonoBehaviour
{
    /// <summary>Called when the AI switches to this state.</summary>
    public virtual void EnterState(CharacterAI _ai)
    {
    }

    /// <summary>Called each frame while this is the AI's current state.</summary>
    public virtual void UpdateState(CharacterAI _ai)
    {
    }
}

/// <summary>Idle state: follows <see cref="FollowTransform"/> when set and engages enemies in range.</summary>
public class AISWander : AIState
{
    public Transform FollowTransform;
    public float FollowDistance = 2.5f;
    public float DetectRange = 8f;
    float m_nextScan;

    public override void EnterState(CharacterAI _ai) => _ai.StopMoving();

    public override void UpdateState(CharacterAI _ai)
    {
        if (FollowTransform != null)
        {
            if (Vector3.Distance(_ai.transform.position, FollowTransform.position) > FollowDistance)
            {
                _ai.MoveTo(FollowTransform.position);
            }
            else
            {
                _ai.StopMoving();
            }
        }
        if (Time.time >= m_nextScan)
        {
            m_nextScan = Time.time + 0.5f;
            Character enemy = _ai.FindEnemy(DetectRange);
            if (enemy != null)
            {
                _ai.EngageTarget(enemy);
            }
        }
    }
}

/// <summary>Fight state: chases the locked character and stops within attack range; back to state 0 when it is gone.</summary>
public class AISCombat : AIState
{
    public float AttackRange = 2.5f;
    public float GiveUpDistance = 30f;

    public override void UpdateState(CharacterAI _ai)
    {
        TargetingSystem targeting = _ai.TargetingSystem;
        Character target = targeting != null ? targeting.LockedCharacter : null;
        float dist = target != null ? Vector3.Distance(_ai.transform.position, target.transform.position) : 0f;
        if (target == null || !target.Alive || dist > GiveUpDistance)
        {
            if (targeting != null)
            {
                targeting.SetLockingPoint(null);
            }
            _ai.SwitchAiState(0);
            return;
        }
        if (dist > AttackRange)
        {
            _ai.MoveTo(target.transform.position);
            return;
        }
        _ai.StopMoving();
    }
}

/// <summary>A character's lock on another character's <see cref="LockingPoint"/>.</summary>
public class TargetingSystem : MonoBehaviour
{
    public LockingPoint m_lockingPoint;

    public LockingPoint LockingPoint => m_lockingPoint;

    /// <summary>The character owning the locked point (null when none or destroyed).</summary>
    public Character LockedCharacter => m_lockingPoint != null ? m_lockingPoint.OwnerChar : null;

    /// <summary>Locks onto a point (null releases the lock).</summary>
    public void SetLockingPoint(LockingPoint _point) => m_lockingPoint = _point;
}

/// <summary>The point on a character that others lock onto.</summary>
public class LockingPoint : MonoBehaviour
{
    Character m_ownerChar;

    public Character OwnerChar
    {
        get
        {
            if (m_ownerChar == null)
            {
                for (Transform t = transform; t != null && m_ownerChar == null; t = t.parent)
                {
                    m_ownerChar = t.GetComponent<Character>();
                }
            }
            return m_ownerChar;
        }
    }
}

/// <summary>Makes an AI character part of a squad.</summary>
public class AISquadMember : MonoBehaviour
{
    public AISquad AISquad;
}

/// <summary>A group of AI characters.</summary>
public class AISquad : MonoBehaviour
{
}

/// <summary>The scene's squad registry; a scene carrying one takes over <see cref="Instance"/> when it wakes.</summary>
public class AISquadManager : MonoBehaviour
{
    public static AISquadManager Instance { get; set; }

    void Awake() => Instance = this;
}
