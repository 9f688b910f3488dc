// Stand-in for the engine's UnityEngine.Resources: a registry of assets (prefabs...) the host fills.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Asset lookups over a registry filled through the stand-in-only Register.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>();

        /// <summary>
        /// Stand-in-only: makes <paramref name="asset"/> loadable at <paramref name="path"/>. A root GameObject leaves
        /// its scene and becomes a prefab: inactive in the hierarchy, found only by FindObjectsOfTypeAll, copied by Instantiate.
        /// </summary>
        public static void Register(string path, Object asset)
        {
            s_assets[path] = asset;
            if (asset is GameObject go && go.m_transform.m_parent is null)
            {
                go.m_scene = null;
                go.RefreshTree();
            }
        }

        /// <summary>The registered asset at <paramref name="path"/> (or its T component), else null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            s_assets.TryGetValue(path, out Object o);
            return o as T ?? (o is GameObject go && go ? go.GetComponent<T>() : null);
        }

        /// <summary>Every live object of type T: scene objects (active or not), prefabs and other assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.ToArray<T>(Object.s_live.FindAll(o => o is T));
        }

        /// <summary>Finishes at once (nothing to free here).</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        internal static bool IsAsset(Object o) => s_assets.ContainsValue(o);

        internal static void Reset() => s_assets.Clear();
    }
}
