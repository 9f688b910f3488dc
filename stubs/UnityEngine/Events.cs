// Stand-in for the engine's UnityEngine.Events: the UnityAction delegates.
namespace UnityEngine.Events
{
    /// <summary>A parameterless callback.</summary>
    public delegate void UnityAction();

    /// <summary>A two-argument callback.</summary>
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
