/*
 * Indexes bushes and trees as simple vertical sight blockers in a coarse XZ grid and answers
 * whether one stands between two points. IndexFoliage rebuilds both the plant list and its grid
 * from scratch. FoliageFelled switches the Gone flag of plants standing at a felled tree.
 * FoliageBetween walks grid cells along the segment and tests each standing plant with its stem or
 * crown radius, at the height where the sight line passes the plant.
 */
using System.Numerics;

namespace DorviTec.Physics;

public sealed partial class ColliderWorld
{
    // ------- foliage LOS --------------------------------------------------------------------

    [ThreadStatic] private static HashSet<long> _foliageSeen;

    private readonly List<Plant> _plants = new();
    /// <summary>
    /// Maps a cell key to indices into _plants. Each plant is listed only in the cell holding its
    /// position, so lookups scan the 3x3 neighbourhood.
    /// </summary>
    private readonly Dictionary<long, List<int>> _plantGrid = new();

    private struct Plant
    {
        public Vector3 Pos;
        public float Low;
        public float Crown;
        public float CrownFrom;
        public float Top;
        public bool Gone;
    }

    public int FoliageCount => _plants.Count;

    /// <summary>Index bushes and trees as sight blockers: a low stem radius and a crown above it.</summary>
    public void IndexFoliage(IEnumerable<(Vector3 pos, float scale, bool bush)> plants)
    {
        _plants.Clear();
        _plantGrid.Clear();
        foreach (var (pos, scale, bush) in plants)
        {
            // Scale is clamped to 0.5..2. A bush at scale 3 therefore gets radius 1.1*2 = 2.2 and
            // top 1.7*2 = 3.4. A tree at scale 1 gets a 0.45 stem, and a 2.2 crown from 2.6 m up
            // to 11 m.
            float s = Math.Clamp(scale, 0.5f, 2f);
            var plant = bush
                ? new Plant { Pos = pos, Low = 1.1f * s, Crown = 1.1f * s, CrownFrom = 0f, Top = 1.7f * s }
                : new Plant { Pos = pos, Low = Math.Clamp(0.45f * s, 0.3f, 0.9f), Crown = 2.2f * s, CrownFrom = 2.6f * s, Top = 11f * s };
            long k = Key((int)MathF.Floor(pos.X / Cell), (int)MathF.Floor(pos.Z / Cell));
            if (!_plantGrid.TryGetValue(k, out var l)) _plantGrid[k] = l = new List<int>(4);
            l.Add(_plants.Count);
            _plants.Add(plant);
        }
    }

    private void FoliageFelled(Vector3 pos, bool gone)
    {
        int cx = (int)MathF.Floor(pos.X / Cell), cz = (int)MathF.Floor(pos.Z / Cell);
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
                if (_plantGrid.TryGetValue(Key(cx + dx, cz + dz), out var l))
                    foreach (var i in l)
                    {
                        var p = _plants[i];
                        // Plants within 0.3 m horizontally (0.09 squared) of the given position
                        // match. Plant is a struct, so the modified copy must be written back into
                        // the list.
                        if ((p.Pos.X - pos.X) * (p.Pos.X - pos.X) + (p.Pos.Z - pos.Z) * (p.Pos.Z - pos.Z) < 0.09f)
                        {
                            p.Gone = gone;
                            _plants[i] = p;
                        }
                    }
    }

    /// <summary>True when a standing plant hides <paramref name="b"/> from <paramref name="a"/>;
    /// plants within <paramref name="nearA"/> of the viewer don't count.</summary>
    public bool FoliageBetween(Vector3 a, Vector3 b, float nearA = 2f)
    {
        if (_plants.Count == 0) return false;
        float dx = b.X - a.X, dz = b.Z - a.Z;
        float l2 = dx * dx + dz * dz;
        // Segments shorter than 1 m horizontally never count as hidden.
        if (l2 < 1f) return false;
        float len = MathF.Sqrt(l2);
        var seenCell = CellKey.Fresh(ref _foliageSeen);
        // Samples every Cell metres from a to b, clamped to b, and scans the 3x3 cells around each
        // sample. This catches plants listed in a neighbouring cell whose radius reaches across
        // the border.
        int steps = (int)MathF.Ceiling(len / Cell);
        for (int i = 0; i <= steps; i++)
        {
            float f = MathF.Min(1f, i * Cell / len);
            int cx = (int)MathF.Floor((a.X + dx * f) / Cell), cz = (int)MathF.Floor((a.Z + dz * f) / Cell);
            for (int ox = -1; ox <= 1; ox++)
                for (int oz = -1; oz <= 1; oz++)
                {
                    long k = Key(cx + ox, cz + oz);
                    if (!seenCell.Add(k) || !_plantGrid.TryGetValue(k, out var l)) continue;
                    foreach (var id in l)
                    {
                        var p = _plants[id];
                        if (p.Gone) continue;
                        // u is the plant's projection onto the segment in XZ, as a fraction of its
                        // length. Plants behind the viewer, beyond the target, or closer than
                        // nearA to the viewer are skipped.
                        float u = ((p.Pos.X - a.X) * dx + (p.Pos.Z - a.Z) * dz) / l2;
                        if (u <= 0f || u > 1f || u * len < nearA) continue;
                        float px = a.X + dx * u - p.Pos.X, pz = a.Z + dz * u - p.Pos.Z;
                        float d2 = px * px + pz * pz;
                        // y is the sight line's height above the plant's base at that point. Below
                        // -0.5 or above Top misses. The crown radius applies from CrownFrom up.
                        // For a scale-1 tree, y = 3 tests radius 2.2 and y = 1 tests 0.45.
                        float y = a.Y + (b.Y - a.Y) * u - p.Pos.Y;
                        if (y < -0.5f || y > p.Top) continue;
                        float r = y >= p.CrownFrom ? p.Crown : p.Low;
                        if (d2 < r * r) return true;
                    }
                }
        }
        return false;
    }
}
