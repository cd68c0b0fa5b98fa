using System.Text.Json.Serialization;

namespace DorviTec.Items;

/// <summary>One loot pool of loot.json: how many rolls it makes and what each roll may give.</summary>
public sealed class LootTable
{
    /// <summary>Fewest rolls per container.</summary>
    [JsonPropertyName("rollsMin")] public int RollsMin { get; set; }
    /// <summary>Most rolls per container, inclusive.</summary>
    [JsonPropertyName("rollsMax")] public int RollsMax { get; set; }
    [JsonPropertyName("entries")] public List<LootEntry> Entries { get; set; } = new();
}

/// <summary>One item of a pool: its weight within the pool and the stack size range (inclusive).</summary>
public sealed class LootEntry
{
    /// <summary>Item short name.</summary>
    [JsonPropertyName("item")] public string Item { get; set; } = "";
    [JsonPropertyName("weight")] public float Weight { get; set; }
    [JsonPropertyName("min")] public int Min { get; set; }
    [JsonPropertyName("max")] public int Max { get; set; }
}
