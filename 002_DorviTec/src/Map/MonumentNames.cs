using System.Text.Json;

namespace DorviTec.Map;

/// <summary>
/// The names Rust's own map gives its monuments, looked up by prefab name. Monuments that Rust
/// does not name stay unnamed.
/// </summary>
public static class MonumentNames
{
    /// <summary>
    /// Prefab name to display name. An entry ending in '_' matches every prefab that starts with
    /// it. Any other entry must match the whole name.
    /// </summary>
    static readonly (string Prefab, string Name)[] Rust =
    [
        ("airfield_1", "Airfield"),
        ("apartments_complex_1", "Radtown"),
        ("arctic_research_base_a", "Arctic Research Base"),
        ("bandit_town", "Bandit Camp"),
        ("compound", "Outpost"),
        ("desert_military_base_", "Abandoned Military Base"),
        ("excavator_1", "Giant Excavator Pit"),
        ("ferry_terminal_1", "Ferry Terminal"),
        ("fishing_village_a", "Large Fishing Village"),
        ("fishing_village_", "Fishing Village"),
        ("gas_station_1", "Oxum's Gas Station"),
        ("harbor_", "Harbor"),
        ("jungle_ziggurat_a", "Jungle Ziggurat"),
        ("junkyard_1", "Junkyard"),
        ("launch_site_1", "Launch Site"),
        ("lighthouse", "Lighthouse"),
        ("military_tunnel_1", "Military Tunnel"),
        ("mining_quarry_a", "Sulfur Quarry"),
        ("mining_quarry_b", "Stone Quarry"),
        ("mining_quarry_c", "HQM Quarry"),
        ("nuclear_missile_silo", "Missile Silo"),
        ("oilrig_1", "Large Oil Rig"),
        ("oilrig_2", "Oil Rig"),
        ("powerplant_1", "Power Plant"),
        ("radtown_1", "Radtown"),
        ("radtown_small_3", "Sewer Branch"),
        ("satellite_dish", "Satellite Dish"),
        ("sphere_tank", "The Dome"),
        ("stables_a", "Ranch"),
        ("stables_b", "Large Barn"),
        ("supermarket_1", "Abandoned Supermarket"),
        ("swamp_c", "Abandoned Cabins"),
        ("trainyard_1", "Train Yard"),
        ("underwater_lab_", "Underwater Lab"),
        ("warehouse", "Mining Outpost"),
        ("water_treatment_plant_1", "Water Treatment Plant"),
    ];

    // prefab name prefixes that never get a name on the map
    static readonly string[] Hidden =
    [
        "cave_", "swamp_a", "swamp_b", "jungle_ruins", "ice_lake", "water_well", "mountain_",
        "ue_",
        "entrance_bunker",
        "power_sub", "prevent_building",
    ];

    /// <summary>The map name for a prefab name, or null if Rust does not name it on its map.</summary>
    public static string? Of(string prefabName)
    {
        // Expects the bare prefab name. With folders in front, no entry can match.
        if (string.IsNullOrEmpty(prefabName)) return null;
        var lower = prefabName.ToLowerInvariant();
        // Hidden is checked first, so it wins over any name entry it overlaps.
        foreach (var h in Hidden)
            if (lower.StartsWith(h, StringComparison.Ordinal)) return null;
        // The first match wins, so fishing_village_a must stay ahead of the fishing_village_
        // prefix. Entries must be lowercase to match the lowered input.
        foreach (var (prefab, name) in Rust)
            if (prefab.EndsWith('_') ? lower.StartsWith(prefab, StringComparison.Ordinal) : lower == prefab)
                return name;
        // The "town_" fallback applies only when no table entry matched.
        if (lower.StartsWith("town_", StringComparison.Ordinal)) return "Town";
        return null;
    }
}
