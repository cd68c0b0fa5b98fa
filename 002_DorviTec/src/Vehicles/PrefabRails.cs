/*
 * Maps prefab paths to rail polylines from the table that Load fills. For converts every rail of
 * every placed map prefab into world space.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using DorviTec.Map;

namespace DorviTec.Vehicles;

public static partial class PrefabRails
{
    private static Dictionary<string, List<Vector3[]>>? _table;

    public static List<Vector3[]>? Of(string? prefabPath)
    {
        Load();
        // A null path or an unknown prefab gives null, not an empty list.
        return prefabPath != null && _table!.TryGetValue(prefabPath, out var v) ? v : null;
    }
    /// <summary>Every rail path on the map's prefabs, already in world space. </summary>
    public static List<Vector3[]> For(GameMap map)
    {
        var outPaths = new List<Vector3[]>();
        foreach (var p in map.Prefabs)
        {
            // Each point goes through MonumentEntities.ToWorld for its prefab and is then lowered
            // by 0.26.
            var rails = Of(p.Path);
            if (rails == null) continue;
            foreach (var r in rails)
                outPaths.Add(r.Select(q => MonumentEntities.ToWorld(p, q)
                                            - new Vector3(0, 0.26f, 0)).ToArray());
        }
        return outPaths;
    }
}
