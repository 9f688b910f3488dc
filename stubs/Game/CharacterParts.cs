// Stand-in for the smaller parts of a game character: visuals, health bar, status effects, movement helpers,
// ragdoll joint caches (the bone's joint cached and removed on waking) and sounds.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The character's visual data (what its default look is built from).</summary>
[System.Serializable]
public class CharacterVisualData
{
}

/// <summary>Holder of a character's visuals.</summary>
public class CharacterVisuals : MonoBehaviour
{
    public Character m_character;
    [SerializeField] bool m_defaultVisualsInitialized;

    public bool DefaultVisualsInitialized => m_defaultVisualsInitialized;

    /// <summary>Builds the default look from the character's visual data.</summary>
    public void InitDefaultVisuals()
    {
        if (m_character == null)
        {
            throw new System.NullReferenceException("CharacterVisuals has no character.");
        }
        m_defaultVisualsInitialized = true;
    }
}

/// <summary>The floating health bar of a character.</summary>
public class CharacterBarManager : MonoBehaviour
{
    public GameObject BarDisplayPrefab;
}

/// <summary>One status effect on a character.</summary>
public class StatusEffect : MonoBehaviour
{
    public string IdentifierName = "";
}

/// <summary>The status effects on a character.</summary>
public class StatusEffectManager : MonoBehaviour
{
    public List<StatusEffect> Statuses = new List<StatusEffect>();
}

/// <summary>The game's character movement driver (nothing moves here).</summary>
public class AdvancedMover : MonoBehaviour
{
}

/// <summary>Suspends a character's rigidbody while it is not simulated (nothing here).</summary>
public class RigidbodySuspender : MonoBehaviour
{
}

/// <summary>
/// Ragdoll joint cache on one bone: when it wakes it records the bone's CharacterJoint and removes it (the
/// ragdoll is idle while alive).
/// </summary>
public class CharacterJointManager : MonoBehaviour
{
    public bool m_hasJoint;
    public Rigidbody m_connectedBody;
    public Vector3 m_initPos;
    public Quaternion m_initRot;
    public Vector3 m_anchor;
    public Vector3 m_axis;
    public Vector3 m_swingAxis;
    public SoftJointLimit m_lowTwistLimit;
    public SoftJointLimit m_highTwistLimit;
    public SoftJointLimit m_swing1Limit;
    public SoftJointLimit m_swing2Limit;

    void Awake()
    {
        CharacterJoint joint = GetComponent<CharacterJoint>();
        if (joint == null)
        {
            return;
        }
        m_hasJoint = true;
        m_connectedBody = joint.connectedBody;
        m_initPos = transform.localPosition;
        m_initRot = transform.localRotation;
        m_anchor = joint.anchor;
        m_axis = joint.axis;
        m_swingAxis = joint.swingAxis;
        m_lowTwistLimit = joint.lowTwistLimit;
        m_highTwistLimit = joint.highTwistLimit;
        m_swing1Limit = joint.swing1Limit;
        m_swing2Limit = joint.swing2Limit;
        DestroyImmediate(joint);
    }
}

/// <summary>The sounds a species makes.</summary>
public class CharacterSoundsPresets : ScriptableObject
{
    public GlobalAudioManager.Sounds HurtSound = GlobalAudioManager.Sounds.NONE;
    public GlobalAudioManager.Sounds DeathSound = GlobalAudioManager.Sounds.NONE;
    public GlobalAudioManager.Sounds[] AttackSounds = new GlobalAudioManager.Sounds[0];
}

/// <summary>Picks a character's sounds from its preset.</summary>
public class CharacterSoundManager : MonoBehaviour
{
    public CharacterSoundsPresets m_characterSoundsPresets;

    public GlobalAudioManager.Sounds GetHurtSound() => m_characterSoundsPresets != null ? m_characterSoundsPresets.HurtSound : GlobalAudioManager.Sounds.NONE;

    public GlobalAudioManager.Sounds GetDeathSound() => m_characterSoundsPresets != null ? m_characterSoundsPresets.DeathSound : GlobalAudioManager.Sounds.NONE;

    /// <summary>The attack sound of an attack type (the last one when there are fewer).</summary>
    public GlobalAudioManager.Sounds GetAttackSound(int _attackType)
    {
        GlobalAudioManager.Sounds[] sounds = m_characterSoundsPresets != null ? m_characterSoundsPresets.AttackSounds : null;
        if (sounds == null || sounds.Length == 0)
        {
            return GlobalAudioManager.Sounds.NONE;
        }
        return sounds[Mathf.Clamp(_attackType, 0, sounds.Length - 1)];
    }
}
