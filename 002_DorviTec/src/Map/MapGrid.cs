using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// Rust's map grid: square cells of about 146.3 m, named by column letters and row number.
/// </summary>
public static class MapGrid
{
    public const float RustCell = 146.28572f;

    /// <summary>
    /// The 0.001 keeps float error from dropping a cell when the size is a near-exact multiple. A
    /// size of 3000 gives 20 cells of 150 m, and tiny maps still get 1.
    /// </summary>
    public static int Cells(int mapSize) => Math.Max(1, (int)MathF.Floor(mapSize / RustCell + 0.001f));

    /// <summary>Edge length a cell actually has, so that Cells of them span the map exactly.</summary>
    public static float CellSize(int mapSize) => mapSize / (float)Cells(mapSize);

    // Column 0 is A; letters past Z continue as double letters (AA, AB, ...).
    public static string Column(int x)
    {
        int n = Math.Max(x, 0) + 1;
        string s = "";
        // Bijective base 26, with n-- before each letter: 25 gives Z, 26 gives AA. Negative
        // columns read A.
        for (; n > 0; n /= 26) { n--; char c = (char)('A' + (n % 26)); s = c + s; }
        return s;
    }

    public static string Name(int col, int row) => Column(col) + row;

    public static (int Col, int Row) Of(GameMap map, float x, float z)
    {
        float cell = CellSize(map.Size);
        // Unclamped, so points off the map give negative or past-the-edge cells. Row 0 is at z =
        // -Half.
        return ((int)MathF.Floor((x + map.Half) / cell), (int)MathF.Floor((z + map.Half) / cell));
    }

    /// <summary>The grid name of the cell holding a point on the map.</summary>
    public static string NameAt(GameMap map, float x, float z)
    {
        var (col, row) = Of(map, x, z);
        return Name(col, Cells(map.Size) - 1 - row);
    }
}
