using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompanionKit
{
    /// <summary>
    /// Terrain health around the post-harvest unused-asset purge (the terrain-hole mitigation): the purge can
    /// unload the meshes of the loaded scenes' terrain tiles, which then draw as holes. A terrain tile is a
    /// GameObject whose name contains "Terrain" (and not "Lod") carrying a MeshFilter; its coarse mesh is the
    /// MeshFilter of a child whose name contains "Lod2". A tile is broken when its mesh is gone or empty.
    /// </summary>
    public static class TerrainGuard
    {
        /// <summary>The purge runs on every Nth harvest only, bounding the donor assets kept resident.</summary>
        private const int PurgeEveryNthHarvest = 4;

        private static int _lastBroken = -1;

        private struct Tile
        {
            public string Scene;
            public MeshFilter Mesh;
            public MeshFilter Lod2;
            public bool Broken => !Usable(Mesh);
            public bool Lod2Missing => Lod2 == null || !Usable(Lod2);
        }

        private static bool Usable(MeshFilter f) => f.sharedMesh != null && f.sharedMesh.vertexCount > 0;

        private static List<Tile> Scan()
        {
            var tiles = new List<Tile>();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                    foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
                    {
                        string n = f.gameObject.name;
                        if (n.IndexOf("Terrain", System.StringComparison.OrdinalIgnoreCase) < 0
                            || n.IndexOf("Lod", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        var lod2 = f.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(c =>
                            c.gameObject.name.IndexOf("Lod2", System.StringComparison.OrdinalIgnoreCase) >= 0);
                        tiles.Add(new Tile { Scene = scene.name, Mesh = f, Lod2 = lod2 });
                    }
            }
            return tiles;
        }

        private static string Summary(string label, List<Tile> tiles)
        {
            return $"[TERRAIN] {label}: meshTiles={tiles.Count} brokenMesh={tiles.Count(t => t.Broken)} " +
                $"lod2Missing={tiles.Count(t => t.Lod2Missing)}";
        }

        /// <summary>Logs one summary line of terrain health and remembers the broken count.</summary>
        public static void Snapshot(string label)
        {
            var tiles = Scan();
            _lastBroken = tiles.Count(t => t.Broken);
            CompanionRuntime.Log.LogMessage(Summary(label, tiles) + ".");
        }

        /// <summary>The summary line, then a line per broken tile.</summary>
        public static void Dump(string label)
        {
            Snapshot(label);
            foreach (var t in Scan().Where(t => t.Broken))
                CompanionRuntime.Log.LogMessage($"[TERRAIN]   broken: '{t.Scene}/{t.Mesh.gameObject.name}' " +
                    $"mesh={(t.Mesh.sharedMesh == null ? "none" : "empty")} lod2={(t.Lod2Missing ? "missing" : "ok")}.");
        }

        /// <summary>
        /// Points each broken tile at its coarse Lod2 mesh. The Lod2 ground sits at the wrong height;
        /// a zone reload is the clean fix.
        /// </summary>
        public static void RepairNow(string label)
        {
            int fixedTiles = 0, unfixable = 0;
            foreach (var t in Scan().Where(t => t.Broken))
            {
                if (t.Lod2Missing) { unfixable++; continue; }
                t.Mesh.sharedMesh = t.Lod2.sharedMesh;
                var r = t.Mesh.GetComponent<MeshRenderer>();
                if (r != null) r.enabled = true;
                fixedTiles++;
            }
            CompanionRuntime.Log.LogWarning($"[TERRAIN] {label}: forced {fixedTiles} blanked tile(s) to the COARSE Lod2 mesh" +
                $" ({unfixable} without a usable Lod2) — the ground draws at the wrong height there; a zone reload is the clean fix.");
            Snapshot(label + " after");
        }

        public static bool ShouldPurgeThisHarvest(int harvestNo) => harvestNo % PurgeEveryNthHarvest == 0;

        public static string UnloadModeDescription() => $"purge on every {PurgeEveryNthHarvest}th harvest only";

        /// <summary>
        /// After the purge (or its skip): snapshot again and warn when tiles were blanked since the pre-purge
        /// snapshot.
        /// </summary>
        public static void PostHarvestMaintenance(string label, bool purgeRan)
        {
            int before = _lastBroken;
            Snapshot($"{label} post-{(purgeRan ? "purge" : "skip")}");
            if (before >= 0 && _lastBroken > before)
                CompanionRuntime.Log.LogWarning($"[TERRAIN] {label}: {_lastBroken - before} terrain tile(s) blanked " +
                    $"{(purgeRan ? "by the unused-asset purge" : "although the purge was skipped")} — 'terrainfix' draws " +
                    "them coarse; a zone reload is the clean fix.");
        }
    }
}
