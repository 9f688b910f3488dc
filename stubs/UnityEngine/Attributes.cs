// Stand-in for the engine's SerializeField attribute and ScriptableObject.
using System;

namespace UnityEngine
{
    /// <summary>Marks a private field as serialized (no effect here: Instantiate copies every field).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>A data asset object.</summary>
    public class ScriptableObject : Object
    {
    }
}
