namespace DorviTec.Physics;

/// <summary>Keys of 2D grid cells and the per-thread sets that track visited cells.</summary>
public static class CellKey
{
    /// <summary>One long per cell: x in the high half, z in the low half.</summary>
    public static long Of(int x, int z) => ((long)x << 32) | (uint)z;

    /// <summary>The given set emptied for a new walk, created on first use.</summary>
    public static HashSet<long> Fresh(ref HashSet<long> set)
    {
        set ??= new HashSet<long>();
        set.Clear();
        return set;
    }
}
