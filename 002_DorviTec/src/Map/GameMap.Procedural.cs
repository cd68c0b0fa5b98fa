using System.Globalization;
using System.Numerics;

namespace DorviTec.Map;

public sealed partial class GameMap
{
    /// <summary>Per prefab path, the water volume boxes in the prefab's own frame (resource RoyaleCore.prefab_volumes.txt).</summary>
    private static readonly Lazy<Dictionary<string, List<(Vector3 Offset, Vector3 Half, Vector3 AxisX, Vector3 AxisY, Vector3 AxisZ)>>> Table =
        new(() => ReadTable("RoyaleCore.prefab_volumes.txt"));

    /// <summary>Per prefab path, the terrain volume boxes (resource RoyaleCore.prefab_terrain_volumes.txt).</summary>
    private static readonly Lazy<Dictionary<string, List<(Vector3 Offset, Vector3 Half, Vector3 AxisX, Vector3 AxisY, Vector3 AxisZ)>>> TerrainTable =
        new(() => ReadTable("RoyaleCore.prefab_terrain_volumes.txt"));

    // A "P<tab>path" line starts a prefab; each "B<tab>offset<tab>half<tab>axisX<tab>axisY<tab>axisZ" line below it
    // (three space-separated numbers each) is one box. Without the resource the table is empty.
    private static Dictionary<string, List<(Vector3 Offset, Vector3 Half, Vector3 AxisX, Vector3 AxisY, Vector3 AxisZ)>> ReadTable(string resource)
    {
        var t = new Dictionary<string, List<(Vector3, Vector3, Vector3, Vector3, Vector3)>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using Stream? s = typeof(GameMap).Assembly.GetManifestResourceStream(resource);
            if (s == null) return t;
            using var r = new StreamReader(s);
            var ic = CultureInfo.InvariantCulture;
            List<(Vector3, Vector3, Vector3, Vector3, Vector3)>? cur = null;
            for (string? line; (line = r.ReadLine()) != null;)
            {
                var f = line.Split('\t');
                if (f[0] == "P" && f.Length > 1) t[f[1]] = cur = new();
                else if (f[0] == "B" && cur != null && f.Length >= 6)
                {
                    Vector3 V(string a) { var p = a.Split(' '); return new Vector3(float.Parse(p[0], ic), float.Parse(p[1], ic), float.Parse(p[2], ic)); }
                    // A malformed box is skipped, the rest of the prefab kept.
                    try { cur.Add((V(f[1]), V(f[2]), V(f[3]), V(f[4]), V(f[5]))); }
                    catch (FormatException) { }
                    catch (IndexOutOfRangeException) { }
                }
            }
        }
        catch { }
        return t;
    }

    /// <summary>Whether a map name is a training ground's (<c>training_size</c>).</summary>
    public static bool IsTrainingName(string name) =>
        name != null && name.StartsWith("training_", StringComparison.OrdinalIgnoreCase);

    // Height vertices a side for a generated map: a power of two plus one, about 4 m apart, at most 2049.
    private static int HeightResFor(int size)
    {
        int n = 16;
        while (n < size / 4 && n < 2048) n *= 2;
        return n + 1;
    }

    private static short ToUnits(float metres) =>
        (short)Math.Clamp((int)MathF.Round((metres + 500f) / 1000f * 32766f), 0, 32766);

    /// <summary>
    /// A generated island, the same on every machine for the same size and seed (the client builds it itself):
    /// integer-hash noise and plain float arithmetic only. <paramref name="bare"/> gives the arrays alone, for callers
    /// that fill the heights themselves.
    /// </summary>
    public static GameMap CreateProcedural(int size, ulong seed, bool bare)
    {
        int res = HeightResFor(size);
        var m = new GameMap(size, res) { Name = $"procedural_{size}_{seed}", Hash = "procedural", Heights = new short[res * res] };
        if (!bare)
        {
            var rng = new Rng(seed);
            // Offsets into the noise plane: the seed picks which part of the endless noise the island is cut from.
            float ox = rng.Range(-4096f, 4096f), oz = rng.Range(-4096f, 4096f);
            float feature = MathF.Max(size / 3f, 200f);       // metres per noise cell
            float peak = Math.Clamp(size * 0.03f, 25f, 160f);
            float half = m.Half;
            // Rows are independent, so they are built in parallel; every value depends on its own vertex alone.
            Parallel.For(0, res, row =>
            {
                for (int col = 0; col < res; col++)
                {
                    float x = -half + col * m.HeightCell, z = half - row * m.HeightCell;
                    float nx = x / half, nz = z / half;
                    float edge = MathF.Max(MathF.Abs(nx), MathF.Abs(nz));
                    // Noise raised in the middle and pulled down towards the edge, which always ends in open sea.
                    float e = 0.35f + Noise.Fbm(x / feature + ox, z / feature + oz, 5) * 0.8f - (nx * nx + nz * nz) * 0.75f;
                    if (edge > 0.85f) e -= (edge - 0.85f) * 4f;
                    float metres = e >= 0f ? e * peak : MathF.Max(e * 120f, -60f);
                    m.Heights[row * res + col] = ToUnits(metres);
                }
            });
            m.Paint(feature, ox, oz, peak, true);
            m.PlaceMonuments(rng);
        }
        m.Finish(null);
        return m;
    }

    /// <summary>
    /// The training ground: a flat round island with two safe zones and nothing else, the sea deepening fast
    /// past its shore for the boats.
    /// </summary>
    public static GameMap CreateTraining(int size)
    {
        int res = HeightResFor(size);
        var m = new GameMap(size, res) { Name = $"training_{size}", Hash = "procedural", Heights = new short[res * res] };
        float half = m.Half, shore = half - 80f;
        const float Ground = 3f;
        for (int row = 0; row < res; row++)
            for (int col = 0; col < res; col++)
            {
                float x = -half + col * m.HeightCell, z = half - row * m.HeightCell;
                float d = MathF.Sqrt(x * x + z * z);
                // Flat to the shore, then 21 m down over 40 m, then a floor 20 m deep.
                float metres = d <= shore ? Ground : d <= shore + 40f ? Ground - (d - shore) / 40f * 21f : -20f;
                m.Heights[row * res + col] = ToUnits(metres);
            }
        m.Paint(0f, 0f, 0f, Ground, false);
        m.Finish(null);
        float zr = MathF.Min(40f, shore * 0.25f);
        foreach (var (name, sign) in new[] { ("Training Camp North", 1f), ("Training Camp South", -1f) })
        {
            float z = sign * shore * 0.55f;
            m.SafeZones.Add(new SafeZone { Index = m.SafeZones.Count, Name = name, Pos = new Vector3(0f, m.Height(0f, z), z), Radius = zr });
        }
        return m;
    }

    // Splat, topology and biome from the heights. `natural` adds biomes by latitude and noise forests; without it
    // everything is temperate grass.
    private void Paint(float feature, float ox, float oz, float peak, bool natural)
    {
        int n = HeightRes - 1;
        SplatRes = _topoRes = _biomeRes = n;
        Splat = new byte[8 * n * n];
        _topo = new int[n * n];
        _biome = new byte[4 * n * n];
        float texel = Size / (float)n;
        int[] topos = _topo;
        byte[] splat = Splat, biomes = _biome;
        Parallel.For(0, n, row =>
        {
            for (int col = 0; col < n; col++)
            {
                float x = -Half + (col + 0.5f) * texel, z = Half - (row + 0.5f) * texel;
                int at = row * n + col;
                float h = Height(x, z), up = Normal(x, z).Y;
                int biome = 1;
                bool forest = false;
                if (natural)
                {
                    // Colder to the north (+z), drier to the south, with noise on the borders.
                    float t = z / Half + Noise.Fbm(x / feature + oz, z / feature + ox, 3) * 0.35f;
                    biome = t > 0.55f ? 3 : t > 0.25f ? 2 : t < -0.5f ? 0 : 1;
                    forest = Noise.Fbm(x / (feature * 0.3f) + ox * 1.7f, z / (feature * 0.3f) + oz * 1.7f, 4) > 0.1f;
                }
                int topo, layer;
                if (h < 0f) { topo = (int)Topo.Ocean | (h < -20f ? (int)Topo.Offshore : 0); layer = h > -6f ? 2 : 7; }
                else if (h < 2.5f) { topo = (int)(Topo.Beach | Topo.Oceanside); layer = 2; }
                else if (up < 0.75f) { topo = (int)Topo.Cliff; layer = 3; }
                else if (biome == 3) { topo = (int)Topo.Field; layer = 1; }
                else if (forest && up >= 0.85f && biome != 0) { topo = (int)Topo.Forest; layer = 5; }
                else { topo = (int)Topo.Field; layer = biome == 0 ? 0 : 4; }
                if (natural && h > peak * 0.8f) topo |= (int)Topo.Summit;
                topos[at] = topo;
                splat[layer * n * n + at] = 255;
                biomes[biome * n * n + at] = 255;
            }
        });
    }

    // Named spots of the generated island where houses, crates, the bradley and bots' landings go: level dry ground,
    // apart from each other, a few per km², their ground marked as monument.
    private void PlaceMonuments(Rng rng)
    {
        int want = Math.Clamp((int)MathF.Round(Size / 1000f * (Size / 1000f) * 1.2f), 2, 30);
        for (int tries = 0; tries < want * 60 && Monuments.Count < want; tries++)
        {
            float x = rng.Range(-Half * 0.8f, Half * 0.8f), z = rng.Range(-Half * 0.8f, Half * 0.8f);
            float radius = rng.Range(40f, 160f);
            if (!IsLand(x, z) || Height(x, z) < 3f || Normal(x, z).Y < 0.9f) continue;
            var pos = new Vector3(x, Height(x, z), z);
            if (Monuments.Exists(o => Vector2.Distance(new Vector2(o.Pos.X, o.Pos.Z), new Vector2(x, z)) < o.Radius + radius + 60f)) continue;
            int tier = radius >= 130f ? 2 : radius >= 80f ? 1 : 0;
            Monuments.Add(new MapMonument { Name = "monument_" + Monuments.Count, Path = "", Pos = pos, Radius = radius, Tier = tier });
        }
        int n = _topoRes;
        float texel = Size / (float)n;
        foreach (MapMonument mon in Monuments)
            for (int row = Math.Max(0, (int)((Half - mon.Pos.Z - mon.Radius) / texel)); row < Math.Min(n, (int)((Half - mon.Pos.Z + mon.Radius) / texel) + 1); row++)
                for (int col = Math.Max(0, (int)((mon.Pos.X - mon.Radius + Half) / texel)); col < Math.Min(n, (int)((mon.Pos.X + mon.Radius + Half) / texel) + 1); col++)
                {
                    float dx = -Half + (col + 0.5f) * texel - mon.Pos.X, dz = Half - (row + 0.5f) * texel - mon.Pos.Z;
                    if (dx * dx + dz * dz < mon.Radius * mon.Radius) _topo![row * n + col] |= (int)Topo.Monument;
                }
    }
}
