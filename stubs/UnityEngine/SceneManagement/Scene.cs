// Stand-in for the engine's UnityEngine.SceneManagement.Scene: a handle onto a loaded (or loading) scene.
using System;

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene load treats the scenes already loaded.</summary>
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    /// <summary>A scene; invalid once unloaded.</summary>
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle)
        {
            this.handle = handle;
        }

        internal SceneData Data => SceneManager.DataOf(handle);

        public int handle { get; }

        public string name => Data?.name;

        public string path => Data?.path;

        /// <summary>Index in the build settings, -1 when not from the build list.</summary>
        public int buildIndex => Data?.buildIndex ?? -1;

        public bool isLoaded => Data?.loaded ?? false;

        public int rootCount => GetRootGameObjects().Length;

        public bool IsValid() => Data != null;

        /// <summary>The scene's root GameObjects (active and inactive).</summary>
        public GameObject[] GetRootGameObjects()
        {
            SceneData d = Data;
            return d == null ? new GameObject[0] : SceneManager.RootsOf(d).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    /// <summary>Stand-in bookkeeping of one scene instance.</summary>
    internal sealed class SceneData
    {
        public int handle;
        public string name;
        public string path;
        public int buildIndex = -1;
        public bool loaded;
        public bool unloading;
    }
}
