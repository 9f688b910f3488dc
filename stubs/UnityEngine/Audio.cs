// Stand-in for the engine's audio, animation and particle components: AudioSource, Animator, ParticleSystem,
// as plain data holders (nothing plays).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Plays sounds (plain data).</summary>
    public class AudioSource : Behaviour
    {
        public bool mute { get; set; }
    }

    /// <summary>An animation controller (plain data: values kept in a table, triggers latched).</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }

        /// <summary>The controller's parameters; settable in the stand-in so a world can declare them.</summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];

        public void Rebind()
        {
        }

        public void SetBool(string name, bool value) => m_values[name] = value;
        public void SetFloat(string name, float value) => m_values[name] = value;
        public float GetFloat(string name) => m_values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetTrigger(string name) => m_values[name] = true;
    }

    /// <summary>A parameter of an animator controller.</summary>
    public class AnimatorControllerParameter
    {
        public string name { get; set; }
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate
    }

    /// <summary>A particle emitter (plain data: Stop clears isPlaying; particleCount is settable).</summary>
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int particleCount { get; set; }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                particleCount = 0;
            }
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }
}
