namespace DorviTec.Map;

/// <summary>
/// Topology bits of the map's topology layer, as GameMap.TopologyAt returns them (an int, so
/// callers cast these masks).
/// </summary>
[Flags]
public enum Topo
{
    Field = 1,
    Cliff = 2,
    Summit = 4,
    Beach = 16,
    Forest = 32,
    Ocean = 128,
    Oceanside = 256,
    Monument = 1024,
    Road = 2048,
    Roadside = 4096,
    Swamp = 8192,
    River = 1 << 14,
    Riverside = 1 << 15,
    Lake = 1 << 16,
    Offshore = 1 << 18,
    Rail = 1 << 19,
    Railside = 1 << 20,
    Building = 1 << 21,
}
