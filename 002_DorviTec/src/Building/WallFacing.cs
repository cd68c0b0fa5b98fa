namespace DorviTec.Building;

/// <summary>
/// Which way a wall-like piece faces. Bit 0 of its Rot picks the edge (0: the cell's +x side,
/// 1: its +z side); bit 1 clear faces it toward +x / +z, set toward -x / -z. A piece faces out,
/// away from the built side: the cell across its edge when that one is built on.
/// </summary>
public static class WallFacing
{
    /// <summary>The Rot for a piece on edge <paramref name="edge"/> of cell (i, k) at level l of a building.</summary>
    public static byte FacedOut(BuildingSet set, uint building, int i, int k, int l, byte edge)
        => FacedOut((ci, ck, cl) => set.At(building, ci, ck, cl, 0) != null, i, k, l, edge);

    /// <summary>The piece's Rot with bit 1 set so it faces out; <paramref name="built"/> tells whether a cell holds anything.</summary>
    public static byte FacedOut(Func<int, int, int, bool> built, int i, int k, int l, byte rot)
    {
        int e = rot & 1;
        bool across = e == 0 ? built(i + 1, k, l) : built(i, k + 1, l);
        return (byte)(e | (across ? 2 : 0));
    }
}
