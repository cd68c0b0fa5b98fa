using System.Numerics;
using System.Runtime.InteropServices;
using DorviTec.Net;
using DorviTec.Vehicles;
using RalleRex.MapIO;

namespace DorviTec.Map;

/// <summary>
/// The world: its terrain fields (heights, water, splat, topology, biome, holes), its prefabs, roads and rails,
/// and what is derived from them (monuments, safe zones, the rail net, the map's objects and extras).
/// x and z run from -Half to +Half; every field's rows count from the +z edge.
/// </summary>
public sealed partial class GameMap
{
    /// <summary>How far past the edge the sea stays reachable (the submarine's test spot is Half + 3800).</summary>
    private const float EdgeReach = 4000f;

    /// <summary>The map's name: the file name, <c>procedural_size_seed</c> or <c>training_size</c>.</summary>
    public string Name { get; private set; } = "";
    /// <summary>Lowercase SHA-1 of a map file; "procedural" for generated maps.</summary>
    public string Hash { get; private set; } = "";
    /// <summary>Side length in metres.</summary>
    public int Size { get; }
    /// <summary>Half the side: x and z run from -Half to +Half.</summary>
    public float Half => Size * 0.5f;
    /// <summary>How far from the centre anything may go: the sea goes on past the edge up to here.</summary>
    public float LimitHalf => Half + EdgeReach;
    /// <summary>The lowest and highest ground, in metres.</summary>
    public float MinHeight { get; set; }
    public float MaxHeight { get; set; }
    /// <summary>Height vertices a side.</summary>
    public int HeightRes { get; }
    /// <summary>Metres between height vertices.</summary>
    public float HeightCell { get; }
    /// <summary>Heights, 0..32766 onto -500..+500 m, index row * res + col; null = no terrain.</summary>
    public short[]? Heights { get; set; }
    /// <summary>Eight byte planes of SplatRes² texels (dirt, snow, sand, rock, grass, forest, stones, gravel).</summary>
    public byte[]? Splat { get; private set; }
    public int SplatRes { get; private set; }
    /// <summary>Whether the alpha map cuts any hole into the terrain.</summary>
    public bool HasHoles { get; private set; }

    public List<MapPrefab> Prefabs { get; } = new();
    public List<MapMonument> Monuments { get; } = new();
    public List<SafeZone> SafeZones { get; } = new();
    public List<Vector3[]> Roads { get; } = new();
    public List<Vector3[]> Rails { get; } = new();
    public RailNetwork RailNet { get; private set; } = null!;
    /// <summary>The models embedded in a map file, or null.</summary>
    public MapObjectSet? Objects { get; private set; }
    /// <summary>The map's extra data; generated maps carry an empty one.</summary>
    public MapExtras? Extras { get; private set; }
    /// <summary>The ground the players dug away.</summary>
    public DigField Dig { get; }

    private int[]? _topo;                 // topology bits per texel
    private int _topoRes;
    private byte[]? _biome;               // four planes: arid, temperate, tundra, arctic
    private int _biomeRes;
    private byte[]? _alpha;               // below 128 is a hole
    private int _alphaRes;
    private short[]? _water;              // water surface per vertex, same units as the heights; null = the sea at 0 m
    private int _waterRes;
    private readonly VolumeIndex _terrainVolumes = new(), _waterVolumes = new();
    private readonly List<(Vector3 Pos, float Reach)> _heat = new();
    private readonly object _boundsLock = new();
    private Tuple<Vector2, float>? _landBounds;

    private GameMap(int size, int heightRes)
    {
        Size = size;
        HeightRes = heightRes;
        HeightCell = heightRes > 1 ? size / (float)(heightRes - 1) : size;
        Dig = new DigField(this);
    }

    /// <summary>Reads a <c>.map</c> file; prefab paths come from <paramref name="pool"/>. Throws when the file can't be read.</summary>
    public static GameMap Load(string path, StringPool? pool)
    {
        WorldData w = WorldFileLazy.Load(path, out _, out _);
        short[]? heights = null;
        int res = 0;
        byte[]? terrain = Entry(w, "terrain") ?? Entry(w, "height");
        if (terrain != null && (res = ResOf(terrain.Length, 2)) > 1)
            heights = MemoryMarshal.Cast<byte, short>(terrain).ToArray();
        var m = new GameMap((int)w.size, heights != null ? res : 0)
        {
            Name = Path.GetFileNameWithoutExtension(path),
            Hash = MapFiles.Sha1OfFile(path),
            Heights = heights,
        };
        if (Entry(w, "splat") is { } splat && (m.SplatRes = ResOf(splat.Length, 8)) > 0) m.Splat = splat;
        if (Entry(w, "topology") is { } topo && (m._topoRes = ResOf(topo.Length, 4)) > 0) m._topo = MemoryMarshal.Cast<byte, int>(topo).ToArray();
        if (Entry(w, "biome") is { } biome && (m._biomeRes = ResOf(biome.Length, 4)) > 0) m._biome = biome;
        if (Entry(w, "water") is { } water && (m._waterRes = ResOf(water.Length, 2)) > 1) m._water = MemoryMarshal.Cast<byte, short>(water).ToArray();
        if (Entry(w, "alpha") is { } alpha && (m._alphaRes = ResOf(alpha.Length, 1)) > 0)
        {
            m._alpha = alpha;
            m.HasHoles = Array.Exists(alpha, a => a < 128);
        }
        // The file's z runs the other way: positions are mirrored, Euler angles kept as stored.
        foreach (PrefabData p in w.prefabs)
            m.Prefabs.Add(new MapPrefab
            {
                Id = p.id,
                Path = pool?.Get(p.id)!,
                Category = p.category ?? "",
                Pos = Mirror(p.position),
                Euler = p.rotation is { } r ? new Vector3(r.x, r.y, r.z) : Vector3.Zero,
                Scale = p.scale is { } s ? new Vector3(s.x, s.y, s.z) : Vector3.One,
            });
        foreach (PathData p in w.paths)
        {
            if (p.nodes == null || p.name == null) continue;
            Vector3[] pts = Array.ConvertAll(p.nodes, Mirror);
            if (p.name.StartsWith("Road", StringComparison.OrdinalIgnoreCase)) m.Roads.Add(pts);
            else if (p.name.StartsWith("Rail", StringComparison.OrdinalIgnoreCase)) m.Rails.Add(pts);
        }
        m.Finish(w);
        m.SafeZones.AddRange(SafeZone.Find(m));
        return m;
    }

    private static Vector3 Mirror(VectorData? v) => v == null ? Vector3.Zero : new Vector3(v.x, v.y, -v.z);

    // The first entry of that name, or null.
    private static byte[]? Entry(WorldData w, string name)
    {
        foreach (MapData d in w.maps)
            if (d.name == name && !d.IsLazy) return d.data;
        return null;
    }

    // The side of a square field of `length` bytes at `bytesPer` bytes a texel, or 0 when it isn't square.
    private static int ResOf(int length, int bytesPer)
    {
        int res = (int)Math.Sqrt(length / bytesPer);
        return res > 0 && res * res * bytesPer == length ? res : 0;
    }

    // Everything derived from the fields and prefabs: monuments, rail net, objects, extras, volumes, heat, height range.
    private void Finish(WorldData? world)
    {
        foreach (MapPrefab p in Prefabs)
        {
            if (MonumentInfo.Classify(p) is { } mon) Monuments.Add(mon);
            foreach (var v in PrefabVolumes(p))
                (v.Terrain ? _terrainVolumes : _waterVolumes).Add(v.Centre, v.Half, v.AxisX, v.AxisY, v.AxisZ);
            foreach (var (pos, reach) in HeatSources.Of(p.Path))
                _heat.Add((MonumentEntities.ToWorld(p, pos), reach));
        }
        RailNet = RailNetwork.Build(Rails, PrefabRails.For(this));
        Objects = MapObjectSet.FromWorld(world, Size);
        Extras = ReadExtras(world);
        if (Heights is { Length: > 0 } h)
        {
            short lo = short.MaxValue, hi = short.MinValue;
            foreach (short v in h) { if (v < lo) lo = v; if (v > hi) hi = v; }
            MinHeight = ToMetres(lo);
            MaxHeight = ToMetres(hi);
        }
    }

    /// <summary>The map entries holding the extras' loot, vending, kit and path collections, named like <see cref="MapObjectSet.EntryName"/>.</summary>
    public const string LootEntry = "rallerex.loot", VendingEntry = "rallerex.vending", KitsEntry = "rallerex.kits", PathsEntry = "rallerex.paths";

    // The extras the map's entries hold: loot and vending profiles by their file name, the first kit, the APC nets.
    // A missing entry, or one that won't decode, leaves its part empty.
    private static MapExtras ReadExtras(WorldData? w)
    {
        var x = new MapExtras();
        if (w == null) return x;
        if (PdProto.Read<PdLootCollection>(Entry(w, LootEntry)!) is { } loot)
            foreach (PdLootProfile p in loot.Profiles)
            {
                var lp = x.Loot[p.Filename] = new ExtLootProfile
                {
                    Name = p.Filename, RespawnMin = p.RespawnMin, RespawnMax = p.RespawnMax, RefreshMin = p.RefreshMin,
                    RefreshMax = p.RefreshMax, AmountMin = p.AmountMin, AmountMax = p.AmountMax,
                };
                foreach (PdLootItem i in p.Items)
                    lp.Items.Add(new ExtLootItem
                    {
                        Short = i.Shortname ?? "", Min = i.Minimum, Max = i.Maximum, Weight = i.Weight, Blueprint = i.Blueprint,
                        X = new ExtItemDetails { Name = i.ItemName ?? "", Text = i.ItemText ?? "", Skin = i.SkinId, CondMin = i.MinCondition, Cond = i.MaxCondition },
                    });
            }
        if (PdProto.Read<PdVendCollection>(Entry(w, VendingEntry)!) is { } vend)
            foreach (PdVendProfile p in vend.Profiles)
            {
                var vp = x.Vending[p.Filename] = new ExtVendProfile { Name = p.Filename };
                foreach (PdVendItem i in p.Items)
                    vp.Items.Add(new ExtVendItem
                    {
                        Sell = i.Sell ?? "", SellAmount = i.SellAmount, SellBp = i.SellBp, Currency = i.Currency ?? "scrap",
                        CurrencyAmount = i.CurrencyAmount, CurrencyBp = i.CurrencyBp, Weight = i.Weight,
                        X = new ExtItemDetails { Stock = i.MaxStock, Refill = i.RefillAmount, RefillDelay = i.RefillDelay },
                    });
            }
        if (PdProto.Read<PdKitCollection>(Entry(w, KitsEntry)!)?.Profiles.FirstOrDefault() is { } kit)
        {
            x.Loadout = new ExtLoadout();
            foreach (var (where, items) in new[] { ("wear", kit.Wear), ("belt", kit.Belt), ("main", kit.Main) })
                foreach (PdKitItem i in items)
                    x.Loadout.Items.Add(new ExtLoadoutItem
                    {
                        Where = where, Short = i.Shortname ?? "", Amount = i.Amount, Slot = i.Slot, Skin = i.SkinId,
                        X = new ExtItemDetails { Cond = i.Condition },
                    });
        }
        if (PdProto.Read<PdServerPaths>(Entry(w, PathsEntry)!) is { } paths)
            foreach (PdApcNet net in paths.Apc)
            {
                var ap = new ExtApcPath();
                foreach (PdApcNode n in net.Nodes) ap.Nodes.Add(Mirror(n.Position));
                foreach (PdApcInterest n in net.InterestNodes) ap.Interest.Add(Mirror(n.Position));
                x.ApcPaths.Add(ap);
            }
        return x;
    }

    private static float ToMetres(float units) => -500f + units / 32766f * 1000f;

    /// <summary>Ground height in metres: the triangle interpolation DigField.OriginalHeight uses; off the map, the nearest edge.</summary>
    public float Height(float x, float z) => Heights == null ? 0f : Sample(Heights, HeightRes, x, z);

    // A field of shorts at `res` vertices a side, read the way DigField.OriginalHeight reads the heights.
    private float Sample(short[] field, int res, float x, float z)
    {
        var half = Half;
        var cell = res > 1 ? Size / (float)(res - 1) : Size;
        x = Math.Clamp(x, -half, half);
        z = Math.Clamp(z, -half, half);
        var fx = (x + half) / cell;
        var fz = (half - z) / cell;
        var ix = Math.Clamp((int)MathF.Floor(fx), 0, res - 1);
        var iz = Math.Clamp((int)MathF.Floor(fz), 0, res - 1);
        var tx = fx - ix;
        var tz = fz - iz;
        var ix1 = Math.Min(ix + 1, res - 1);
        var iz1 = Math.Min(iz + 1, res - 1);
        float h00 = field[iz * res + ix];
        float h10 = field[iz * res + ix1];
        float h01 = field[iz1 * res + ix];
        float h11 = field[iz1 * res + ix1];
        var h = tx + tz >= 1f
            ? h01 + (h11 - h01) * tx + (h10 - h11) * (1f - tz)
            : h01 + (h00 - h01) * (1f - tz) + (h10 - h00) * tx;
        return -500f + h / 32766f * 1000f;
    }

    /// <summary>The ground's unit normal, from central differences a height cell apart.</summary>
    public Vector3 Normal(float x, float z)
    {
        var h = Math.Max(HeightCell, 0.5f);
        var left = Height(x - h, z);
        var right = Height(x + h, z);
        var north = Height(x, z - h);
        var south = Height(x, z + h);
        return Vector3.Normalize(new Vector3(left - right, 2f * h, north - south));
    }

    /// <summary>The water surface over the point, or float.MinValue where there is no water. The sea goes on past the edge.</summary>
    public float WaterLevel(float x, float z)
    {
        float w = _water != null ? Sample(_water, _waterRes, x, z) : 0f;
        return w > Height(x, z) ? w : float.MinValue;
    }

    /// <summary>Dry ground on the map.</summary>
    public bool IsLand(float x, float z) =>
        MathF.Abs(x) <= Half && MathF.Abs(z) <= Half && WaterLevel(x, z) == float.MinValue;

    /// <summary>Inside ±(Half - margin) on both axes; a negative margin reaches past the edge.</summary>
    public bool InBounds(float x, float z, float margin) =>
        MathF.Abs(x) <= Half - margin && MathF.Abs(z) <= Half - margin;

    /// <summary>Metres past the map's edge; 0 inside.</summary>
    public float OutsideDistance(float x, float z)
    {
        float dx = MathF.Max(MathF.Abs(x) - Half, 0f), dz = MathF.Max(MathF.Abs(z) - Half, 0f);
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Radiation past the edge in hp/s: none inside, 1 hp/s at the edge, rising 1 per 5 m up to 100.</summary>
    public static float RadiationDps(float metresOutside) =>
        metresOutside <= 0f ? 0f : MathF.Min(100f, 1f + metresOutside * 0.2f);

    /// <summary>Pulls a position back within ±LimitHalf; <paramref name="breached"/> says whether it had to.</summary>
    public void KeepReachable(ref float x, ref float z, out bool breached)
    {
        float lim = LimitHalf;
        float cx = Math.Clamp(x, -lim, lim), cz = Math.Clamp(z, -lim, lim);
        breached = cx != x || cz != z;
        x = cx;
        z = cz;
    }

    // The texel of a square field under a world point, rows from the +z edge.
    private int TexelOf(float x, float z, int res)
    {
        int px = Math.Clamp((int)((x + Half) / Size * res), 0, res - 1);
        int py = Math.Clamp((int)((Half - z) / Size * res), 0, res - 1);
        return py * res + px;
    }

    /// <summary>The topology bits under the point (see <see cref="Topo"/>); 0 without a topology map.</summary>
    public int TopologyAt(float x, float z) => _topo == null ? 0 : _topo[TexelOf(x, z, _topoRes)];

    /// <summary>The strongest biome: 0 arid, 1 temperate, 2 tundra, 3 arctic (temperate without a biome map).</summary>
    public int BiomeAt(float x, float z) => _biome == null ? 1 : Strongest(_biome, _biomeRes, 4, TexelOf(x, z, _biomeRes));

    /// <summary>The dominant splat layer (0 dirt .. 7 gravel); grass without a splat map.</summary>
    public int SplatAt(float x, float z) => Splat == null ? 4 : Strongest(Splat, SplatRes, 8, TexelOf(x, z, SplatRes));

    /// <summary>One splat layer's share of the ground under the point, 0..1; all grass without a splat map.</summary>
    public float SplatWeight(float x, float z, int layer)
    {
        if (Splat == null || layer < 0 || layer > 7) return layer == 4 ? 1f : 0f;
        int n = SplatRes * SplatRes, at = TexelOf(x, z, SplatRes);
        float sum = 0;
        for (int i = 0; i < 8; i++) sum += Splat[i * n + at];
        if (sum <= 0f) return layer == 4 ? 1f : 0f;
        return Splat[layer * n + at] / sum;
    }

    /// <summary>How grassy the ground is, 0..1 (the grass splat layer).</summary>
    public float GrassAt(float x, float z) => SplatWeight(x, z, 4);

    // The plane with the largest value at the texel; the first wins a tie.
    private static int Strongest(byte[] planes, int res, int count, int at)
    {
        int n = res * res, best = 0;
        for (int i = 1; i < count; i++)
            if (planes[i * n + at] > planes[best * n + at]) best = i;
        return best;
    }

    /// <summary>Whether the alpha map cuts the terrain away under the point.</summary>
    public bool IsHole(float x, float z) => _alpha != null && _alpha[TexelOf(x, z, _alphaRes)] < 128;

    /// <summary>Whether the point's alpha texel or one next to it is a hole.</summary>
    public bool IsNearHole(float x, float z)
    {
        if (_alpha == null) return false;
        int res = _alphaRes, at = TexelOf(x, z, res), row = at / res, col = at % res;
        for (int r = Math.Max(0, row - 1); r <= Math.Min(res - 1, row + 1); r++)
            for (int c = Math.Max(0, col - 1); c <= Math.Min(res - 1, col + 1); c++)
                if (_alpha[r * res + c] < 128) return true;
        return false;
    }

    /// <summary>The height cell under the point as (row, col) of its top-left vertex, rows from the +z edge.</summary>
    public (int cx, int cz) HeightCellOf(float x, float z)
    {
        int last = Math.Max(0, HeightRes - 2);
        int row = Math.Clamp((int)MathF.Floor((Half - z) / HeightCell), 0, last);
        int col = Math.Clamp((int)MathF.Floor((x + Half) / HeightCell), 0, last);
        return (row, col);
    }

    /// <summary>The world position of a height vertex, with its current height.</summary>
    public Vector3 HeightVertex(int row, int col)
    {
        float y = Heights == null ? 0f : ToMetres(Heights[row * HeightRes + col]);
        return new Vector3(-Half + col * HeightCell, y, Half - row * HeightCell);
    }

    /// <summary>Inside a prefab's terrain volume (where the ground is cut away, such as a tunnel mouth).</summary>
    public bool InTerrainVolume(Vector3 p) => _terrainVolumes.Contains(p);

    /// <summary>Inside a prefab's water volume.</summary>
    public bool InWaterVolume(Vector3 p) => _waterVolumes.Contains(p);

    /// <summary>Within reach of a prefab's heat source (a fire barrel, a furnace ...).</summary>
    public bool NearFire(Vector3 p)
    {
        foreach (var (pos, reach) in _heat)
            if (Vector3.DistanceSquared(pos, p) < reach * reach) return true;
        return false;
    }

    /// <summary>The centre of the land and the radius that takes all of it in; the map's middle and Half without land.</summary>
    public (Vector2 Centre, float Radius) LandBounds()
    {
        lock (_boundsLock)
        {
            if (_landBounds == null)
            {
                float step = MathF.Max(2f, Size / 256f);
                var pts = new List<Vector2>();
                for (float x = -Half + step / 2; x < Half; x += step)
                    for (float z = -Half + step / 2; z < Half; z += step)
                        if (IsLand(x, z)) pts.Add(new Vector2(x, z));
                Vector2 c = Vector2.Zero;
                float r = Half;
                if (pts.Count > 0)
                {
                    foreach (Vector2 p in pts) c += p;
                    c /= pts.Count;
                    r = 0f;
                    foreach (Vector2 p in pts) r = MathF.Max(r, Vector2.Distance(c, p));
                }
                _landBounds = Tuple.Create(c, r);
            }
            return (_landBounds.Item1, _landBounds.Item2);
        }
    }

    /// <summary>
    /// A random dry spot on the ground whose normal is at least <paramref name="slopeMin"/> upright,
    /// <paramref name="minDistEach"/> m from each monument and <paramref name="keepOut"/> m above the sea.
    /// When no draw passes, the last dry spot drawn (or the land's centre).
    /// </summary>
    public Vector3 RandomLand(Rng rng, float slopeMin = 0.85f, int minDistEach = 0, float keepOut = 0.2f)
    {
        float span = Half * 0.95f;
        Vector3? dry = null;
        for (int tries = 0; tries < 100; tries++)
        {
            float x = rng.Range(-span, span), z = rng.Range(-span, span);
            if (!IsLand(x, z)) continue;
            var p = new Vector3(x, Height(x, z), z);
            dry = p;
            if (p.Y < keepOut || Normal(x, z).Y < slopeMin) continue;
            bool clear = true;
            foreach (MapMonument m in Monuments)
                if (Vector2.DistanceSquared(new Vector2(m.Pos.X, m.Pos.Z), new Vector2(x, z)) < (float)minDistEach * minDistEach) { clear = false; break; }
            if (clear) return p;
        }
        if (dry is { } d) return d;
        var (c, _) = LandBounds();
        return new Vector3(c.X, Height(c.X, c.Y), c.Y);
    }

    // Oriented boxes in a flat grid of cells, so a point tests only the boxes of its own cell.
    private sealed class VolumeIndex
    {
        private const float Cell = 64f;
        private readonly List<MapVolume> _all = new();
        private readonly Dictionary<long, List<int>> _cells = new();

        public void Add(Vector3 centre, Vector3 half, Vector3 ax, Vector3 ay, Vector3 az)
        {
            // The box's axis-aligned bound: each axis reaches out by its half size.
            Vector3 ext = Vector3.Abs(ax) * half.X + Vector3.Abs(ay) * half.Y + Vector3.Abs(az) * half.Z;
            var v = new MapVolume { Center = centre, Half = half, AX = ax, AY = ay, AZ = az, Min = centre - ext, Max = centre + ext };
            int i = _all.Count;
            _all.Add(v);
            for (int cx = Key(v.Min.X); cx <= Key(v.Max.X); cx++)
                for (int cz = Key(v.Min.Z); cz <= Key(v.Max.Z); cz++)
                {
                    long k = ((long)cx << 32) | (uint)cz;
                    if (!_cells.TryGetValue(k, out var list)) _cells[k] = list = new List<int>();
                    list.Add(i);
                }
        }

        public bool Contains(Vector3 p)
        {
            if (_all.Count == 0 || !_cells.TryGetValue(((long)Key(p.X) << 32) | (uint)Key(p.Z), out var list)) return false;
            foreach (int i in list)
                if (_all[i].Contains(p)) return true;
            return false;
        }

        // Cells beyond ±8 km are folded onto the last one, so a huge or stray box can't make millions of cells.
        private static int Key(float v) => (int)MathF.Floor(Math.Clamp(v, -8192f, 8192f) / Cell);
    }
}
