// Stand-in for the engine's UnityEngine.SceneManagement.Scene: a handle onto a loaded (or loading) scene.

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene load treats the scenes already loaded.</summary>
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    /// <summary>A scene; invalid once unloaded.</summary>
    public struct Scene
    {
        internal Scene(int handle)
        {
            this.handle = handle;
        }

        internal SceneData Data => SceneManager.DataOf(handle);

        public int handle { get; }

        public string name => Data?.name;

        public bool isLoaded => Data?.loaded ?? false;

        public int rootCount => GetRootGameObjects().Length;

        public bool IsValid() => Data != null;

        /// <summary>The scene's root GameObjects (active and inactive).</summary>
        public GameObject[] GetRootGameObjects()
        {
            SceneData d = Data;
            return d == null ? new GameObject[0] : SceneManager.RootsOf(d).ToArray();
        }
    }

    /// <summary>Stand-in bookkeeping of one scene instance.</summary>
    internal sealed class SceneData
    {
        public int handle;
        public string name;
        public string path;
        public bool loaded;
        public bool unloading;
    }
}
