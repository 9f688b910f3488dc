// Stand-in for the engine's UnityEngine.SceneManagement.SceneManager and SceneUtility: a build-settings list of
// scene builders (filled by the host through the stand-in-only RegisterScene) and Single/Additive loads.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>Loads, unloads and tracks scenes.</summary>
    public static class SceneManager
    {
        sealed class BuildEntry
        {
            public string Name;
            public Action<Scene> Build;
        }

        sealed class PendingOp
        {
            public SceneData Scene;
            public BuildEntry Load;
            public LoadSceneMode Mode;
            public AsyncOperation Op;
            public int ReadyFrame;
        }

        static readonly List<BuildEntry> s_build = new List<BuildEntry>();
        static readonly List<SceneData> s_scenes = new List<SceneData>();
        static readonly List<PendingOp> s_pending = new List<PendingOp>();
        static SceneData s_active;
        static SceneData s_dontDestroy;
        static SceneData s_building;
        static int s_nextHandle = 1;

        /// <summary>Raised after a scene's content is built and awake.</summary>
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Stand-in-only: adds a scene to the build settings (or replaces the builder of one already there) and
        /// returns its build index. <paramref name="build"/> creates the scene's GameObjects; they land in that
        /// scene and wake (Awake/OnEnable) after it returns, before sceneLoaded is raised.
        /// </summary>
        public static int RegisterScene(string name, Action<Scene> build)
        {
            int i = s_build.FindIndex(e => e.Name == name);
            if (i < 0)
            {
                s_build.Add(new BuildEntry { Name = name });
                i = s_build.Count - 1;
            }
            s_build[i].Build = build;
            return i;
        }

        /// <summary>Loaded (and loading) scenes, the DontDestroyOnLoad one excluded.</summary>
        public static int sceneCount => s_scenes.Count;

        public static int sceneCountInBuildSettings => s_build.Count;

        public static Scene GetActiveScene() => new Scene(ActiveData.handle);

        public static Scene GetSceneAt(int index) => new Scene(s_scenes[index].handle);

        /// <summary>A loaded (or loading) scene by name or path; invalid when none.</summary>
        public static Scene GetSceneByName(string name)
        {
            SceneData d = s_scenes.Find(s => s.name == name || s.path == name);
            return d == null ? default(Scene) : new Scene(d.handle);
        }

        /// <summary>Starts loading a build-settings scene; it completes at the start of the next frame (null when unknown).</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            int i = s_build.FindIndex(e => e.Name == sceneName || PathOf(s_build.IndexOf(e)) == sceneName);
            if (i < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            SceneData d = NewData(s_build[i].Name, PathOf(i));
            return Queue(new PendingOp { Scene = d, Load = s_build[i], Mode = mode });
        }

        /// <summary>Destroys the scene's objects at the start of the next frame (null when not loaded or the last scene).</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || d == s_dontDestroy || d.unloading || !s_scenes.Exists(s => s != d && !s.unloading))
            {
                Debug.LogWarning("Scene to unload is invalid, already unloading or the last loaded scene.");
                return null;
            }
            d.unloading = true;
            return Queue(new PendingOp { Scene = d });
        }

        static AsyncOperation Queue(PendingOp op)
        {
            op.Op = new AsyncOperation();
            op.ReadyFrame = Time.frameCount + 1;
            s_pending.Add(op);
            return op.Op;
        }

        // ---- internal plumbing ----

        internal static SceneData DataOf(int handle)
        {
            return handle != 0 && s_dontDestroy?.handle == handle ? s_dontDestroy : s_scenes.Find(s => s.handle == handle);
        }

        /// <summary>The scene new GameObjects land in: the one being built, else the active one.</summary>
        internal static SceneData CreationScene => s_building ?? ActiveData;

        /// <summary>The active scene; an empty "Untitled" one until a scene is loaded (as the editor has).</summary>
        static SceneData ActiveData
        {
            get
            {
                if (s_active == null)
                {
                    s_active = NewData("Untitled", "");
                    s_active.loaded = true;
                }
                return s_active;
            }
        }

        internal static SceneData DontDestroyScene
        {
            get
            {
                return s_dontDestroy ?? (s_dontDestroy = new SceneData { handle = s_nextHandle++, name = "DontDestroyOnLoad", path = "", loaded = true });
            }
        }

        internal static List<GameObject> RootsOf(SceneData d)
        {
            var roots = new List<GameObject>();
            foreach (Object o in Object.s_live)
            {
                if (o is GameObject go && go.m_scene == d && go.m_transform.m_parent is null)
                {
                    roots.Add(go);
                }
            }
            return roots;
        }

        static SceneData NewData(string name, string path)
        {
            var d = new SceneData { handle = s_nextHandle++, name = name, path = path };
            s_scenes.Add(d);
            return d;
        }

        /// <summary>Finishes the operations that fell due, in order (called at the start of each frame).</summary>
        internal static void ProcessPending()
        {
            while (s_pending.Count > 0 && s_pending[0].ReadyFrame <= Time.frameCount)
            {
                PendingOp p = s_pending[0];
                s_pending.RemoveAt(0);
                if (p.Load == null)
                {
                    Unload(p.Scene);
                }
                else if (s_scenes.Contains(p.Scene))
                {
                    Load(p);
                }
                p.Op.Complete();
            }
        }

        /// <summary>Single: unloads every other scene. Then builds the content (waking it after), activates, raises sceneLoaded.</summary>
        static void Load(PendingOp p)
        {
            SceneData d = p.Scene;
            if (p.Mode == LoadSceneMode.Single)
            {
                s_scenes.FindAll(s => s != d && s.loaded).ForEach(Unload);
            }
            d.loaded = true;
            SceneData previous = s_building;
            s_building = d;
            PlayerLoop.Suspend();
            try
            {
                p.Load.Build?.Invoke(new Scene(d.handle));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_building = previous;
                PlayerLoop.Resume();
            }
            if (p.Mode == LoadSceneMode.Single || s_active == null)
            {
                s_active = d;
            }
            foreach (Delegate h in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    ((UnityAction<Scene, LoadSceneMode>)h)(new Scene(d.handle), p.Mode);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void Unload(SceneData d)
        {
            RootsOf(d).ForEach(Object.DestroyImmediate);
            d.loaded = false;
            s_scenes.Remove(d);
            if (s_active == d)
            {
                s_active = s_scenes.Find(s => s.loaded);
            }
        }

        internal static string PathOf(int buildIndex)
        {
            return buildIndex >= 0 && buildIndex < s_build.Count ? "Assets/Scenes/" + s_build[buildIndex].Name + ".unity" : "";
        }

        internal static void Reset()
        {
            s_build.Clear();
            s_scenes.Clear();
            s_pending.Clear();
            s_active = s_dontDestroy = s_building = null;
            sceneLoaded = null;
        }
    }

    /// <summary>Build-settings lookups.</summary>
    public static class SceneUtility
    {
        /// <summary>"Assets/Scenes/&lt;name&gt;.unity" for a registered scene, else "".</summary>
        public static string GetScenePathByBuildIndex(int buildIndex) => SceneManager.PathOf(buildIndex);
    }
}
