/*
 * Decides whether a map prefab is a monument: its path must contain /monument/ or its category
 * must start with monument. It then builds a MapMonument named after the file. Radius and tier
 * come from the first Known key found in the path or name, defaulting to 50 and 1. Keys listed
 * with tier -1 and radius 0 turn a match into no monument.
 */
using System.Numerics;
using System.IO;

namespace DorviTec.Map;

// A monument is a prefab under prefabs/monument/. Its name comes from the
// path. Its range and tier come from an override table for the known ones.
// Everything else falls back to a generic extent.
public static class MonumentInfo
{
    /// <summary>
    /// The highest tier in the table, given to launch_site.
    /// </summary>
    public const int LaunchSiteTier = 4;

    public static MapMonument? Classify(MapPrefab p)
    {
        // A null path becomes empty, so only the category test can admit such a prefab.
        string path = p.Path ?? "";
        if (!path.Contains("/monument/", System.StringComparison.OrdinalIgnoreCase) &&
            !p.Category.StartsWith("monument", System.StringComparison.OrdinalIgnoreCase))
            return null;
        string name = System.IO.Path.GetFileNameWithoutExtension(path);
        // Without a file name, the category becomes the name.
        if (string.IsNullOrEmpty(name)) name = p.Category;

        float radius = 50f;
        int tier = 1;
        // Table order decides ties: military_tunnel comes before tunnel, so a military tunnel path
        // gets radius 120 and tier 3 instead of being dropped by the tunnel entry.
        foreach ((string key, float r, int t) in Known)
        {
            // Matching the whole path lets a key in a folder name count, not just one in the file
            // name.
            if (path.Contains(key, System.StringComparison.OrdinalIgnoreCase) ||
                name.Contains(key, System.StringComparison.OrdinalIgnoreCase))
            {
                radius = r; tier = t;
                break;
            }
        }
        // Only the excluded table entries produce a negative tier or a zero radius here, so these
        // prefabs yield null.
        if (tier < 0 || radius <= 0f) return null;
        return new MapMonument { Name = name, Path = path, Pos = p.Pos, Radius = radius, Tier = tier };
    }

    // key, radius, loot tier (-1 means not treated as a monument at all)
    static readonly (string key, float radius, int tier)[] Known = new[]
    {
        ("launch_site",        220f, LaunchSiteTier),
        ("military_tunnel",    120f, 3),
        ("airfield",           200f, 2),
        ("powerplant",         150f, 2),
        ("trainyard",          150f, 2),
        ("water_treatment",    140f, 2),
        ("excavator",          140f, 2),
        ("arctic_research",     90f, 2),
        ("nuclear_missile",    120f, 3),
        ("harbor",             130f, 1),
        ("ferry_terminal",     130f, 1),
        ("satellite_dish",      90f, 1),
        ("sphere_tank",         70f, 1),
        ("radtown",             80f, 2),
        ("junkyard",           100f, 1),
        ("lighthouse",          30f, 0),
        ("gas_station",         40f, 0),
        ("supermarket",         40f, 0),
        ("warehouse",           40f, 0),
        ("mining_quarry",       50f, 0),
        ("oilrig",               0f, -1),
        ("cave",                 0f, -1),
        ("power_sub",            0f, -1),
        ("swamp",               60f, 0),
        ("fishing_village",     60f, 1),
        ("bandit",              80f, 1),
        ("compound",            90f, 1),
        ("stables",             50f, 0),
        ("ranch",               60f, 0),
        ("ziggurat",            70f, 2),
        ("abandoned_military", 80f, 2),
        ("underwater_lab",       0f, -1),
        ("oasis",                0f, -1),
        ("ice_lake",             0f, -1),
        ("water_well",           0f, -1),
        ("mountain",             0f, -1),
        ("iceberg",              0f, -1),
        ("tunnel",               0f, -1),
    };
}
