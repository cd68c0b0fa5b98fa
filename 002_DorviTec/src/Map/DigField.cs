using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// The ground dug away by the players.
///
/// A hole lowers the height field by whole levels, each <see cref="LevelDepth"/> deep, up to
/// <see cref="MaxLevel"/> of them, and turns the splat map under it to the first layer.
/// The height and the blend the hole replaced are kept so both can be put back.
/// </summary>
public sealed class DigField
{
    /// <summary>
    /// The setter clamps every value, so a non-finite value becomes the default and anything else
    /// ends up between zero and the cap.
    /// </summary>
    public float PrefabDistance
    {
        get => _prefabDistance;
        set => _prefabDistance = DigRules.ClampPrefabDistance(value);
    }

    /// <summary>Every dig goes down by the same amount; <see cref="MaxLevel"/> is how many that is allowed.</summary>
    public const float DefaultLevelDepth = 0.45f;

    /// <summary>The shallowest dig the configuration allows; a level is never zero or less.</summary>
    public const float MinLevelDepth = 0.05f;

    /// <summary>The deepest a single level can be, in metres.</summary>
    public const float MaxLevelDepth = 2f;
    public const int DefaultMaxLevel = 2;

    /// <summary>The most levels a hole can be configured to have.</summary>
    public const int LevelLimit = 99;

    public const int HitsPerLevel = 10;

    private readonly GameMap _map;
    private float _prefabDistance = DigRules.DefaultPrefabDistance;

    public DigField(GameMap map) => _map = map;

    /// <summary>The depth of one level, kept within the allowed range, in metres.</summary>
    public static float ClampDepth(float metres) =>
        !float.IsFinite(metres) ? DefaultLevelDepth : System.Math.Clamp(metres, MinLevelDepth, MaxLevelDepth);

    /// <summary>The deepest a hole can be, in levels, kept between one and <see cref="LevelLimit"/>.</summary>
    public static int ClampLevels(int levels) => System.Math.Clamp(levels, 1, LevelLimit);

    /// <summary>
    /// Sets how far down a level is and the deepest a hole can be. Changing either puts
    /// every hole back first.
    /// </summary>
    public bool Configure(float levelDepth, int maxLevel)
    {
        // Clamp before comparing, so a value that clamps to the current setting leaves the holes
        // alone.
        levelDepth = ClampDepth(levelDepth);
        maxLevel = ClampLevels(maxLevel);
        if (levelDepth == LevelDepth && maxLevel == MaxLevel)
        {
            return false;
        }
        // Clear writes to the height field, so it only runs once one is loaded.
        if (_map.Heights != null)
        {
            Clear();
        }
        // Holes dug at the old depth are put back before the new depth is stored. A later Set
        // lowers from the kept original by level times the new depth, so keeping old holes would
        // mix two depths.
        LevelDepth = levelDepth;
        MaxLevel = maxLevel;
        return true;
    }

    /// <summary>How far down one level is, in metres.</summary>
    public float LevelDepth { get; private set; } = DefaultLevelDepth;

    /// <summary>The most a hole can be deepened to.</summary>
    public int MaxLevel { get; private set; } = DefaultMaxLevel;

    /// <summary>Vertex index -> the height to put back and the level it is at.</summary>
    private readonly Dictionary<int, (short Original, byte Level)> _dug = new();

    /// <summary>Texel index -> the splat blend to put back and how many holes are on it.</summary>
    private readonly Dictionary<int, (byte[] Splat, int Holes)> _dirt = new();

    /// <summary>How many vertices of ground the players have dug away between them.</summary>
    public int Count => _dug.Count;

    /// <summary>Every hole with its level.</summary>
    public IEnumerable<(int Index, byte Level)> All =>
        _dug.Select(kv => (kv.Key, kv.Value.Level));

    /// <summary>How deep the vertex is in holes: zero for ground the players have not touched.</summary>
    public byte LevelAt(int index) => _dug.TryGetValue(index, out var v) ? v.Level : (byte)0;

    /// <summary>The height of one level, in the field's own units.</summary>
    private short LevelUnits => (short)System.Math.Max(1, MathF.Round(LevelDepth / 1000f * 32766f));

    /// <summary>
    /// Puts the vertex at the given level, lowering or restoring the height field and
    /// updating the soil under it.
    /// </summary>
    public bool Set(int index, byte level)
    {
        if (_map.Heights == null || index < 0 || index >= _map.Heights.Length)
        {
            return false;
        }
        // Asking for a level past MaxLevel sets MaxLevel instead.
        level = (byte)System.Math.Min(level, MaxLevel);
        if (!_dug.TryGetValue(index, out var was))
        {
            if (level == 0)
            {
                return false;
            }
            // On the first dig the current height becomes the one to restore.
            was = (_map.Heights[index], 0);
        }
        if (was.Level == level)
        {
            return false;
        }
        if (level == 0)
        {
            _map.Heights[index] = was.Original;
            _dug.Remove(index);
            Soil(index, false);
        }
        else
        {
            // The new height is measured from the original, not the current height, so moving
            // between levels never compounds. For example, an original of 1000 at level 2 with 15
            // units per level gives 970. The floor at zero stops it wrapping below the field's
            // range.
            _map.Heights[index] = (short)System.Math.Max(0, was.Original - level * LevelUnits);
            // The soil is dirtied only on the first level and released only at level zero, so each
            // dug vertex counts once on a texel.
            if (was.Level == 0)
            {
                Soil(index, true);
            }
            _dug[index] = (was.Original, level);
        }
        return true;
    }

    /// <summary>Puts every hole back.</summary>
    public void Clear()
    {
        foreach (var kv in _dug)
        {
            _map.Heights[kv.Key] = kv.Value.Original;
        }
        _dug.Clear();
        if (_map.Splat == null)
        {
            _dirt.Clear();
            return;
        }
        // The splat is stored layer by layer: layer l of texel i is at l * n * n + i.
        foreach (var (index, was) in _dirt)
        {
            for (var l = 0; l < 8; l++)
            {
                _map.Splat[l * _map.SplatRes * _map.SplatRes + index] = was.Splat[l];
            }
        }
        _dirt.Clear();
    }

    /// <summary>The several holes on one texel do not keep rewriting the blend.</summary>
    private void Soil(int index, bool dug)
    {
        var splat = _map.Splat;
        var n = _map.SplatRes;
        // A splat too small for eight layers is left untouched.
        if (splat == null || n <= 0 || splat.Length < n * n * 8)
        {
            return;
        }
        var hr = _map.HeightRes;
        var p = _map.HeightVertex(index / hr, index % hr);
        var texel = _map.Size / (float)n;
        // The reach is at least three quarters of a height cell or of a texel, whichever is
        // larger, so a vertex always touches at least the texel it sits in.
        var reach = MathF.Max(_map.HeightCell * 0.75f, texel * 0.75f);
        var x0 = (int)MathF.Floor((p.X - reach + _map.Half) / texel);
        var x1 = (int)MathF.Floor((p.X + reach + _map.Half) / texel);
        // Texel rows run the other way from world Z, so z0 comes from the larger Z.
        var z0 = (int)MathF.Floor((_map.Half - (p.Z + reach)) / texel);
        var z1 = (int)MathF.Floor((_map.Half - (p.Z - reach)) / texel);
        for (var z = System.Math.Max(0, z0); z <= System.Math.Min(n - 1, z1); z++)
        {
            for (var x = System.Math.Max(0, x0); x <= System.Math.Min(n - 1, x1); x++)
            {
                var texel_index = z * n + x;
                if (dug)
                {
                    // A texel already dirt only counts the extra hole; its saved blend stays the
                    // one from before any hole.
                    if (_dirt.TryGetValue(texel_index, out var held))
                    {
                        _dirt[texel_index] = (held.Splat, held.Holes + 1);
                        continue;
                    }
                    // The whole eight-layer row for this texel becomes the first layer, so the
                    // dirt is dirt and not a mixture of the ground the hole went through.
                    var was = new byte[8];
                    for (var l = 0; l < 8; l++)
                    {
                        was[l] = splat[l * n * n + texel_index];
                    }
                    _dirt[texel_index] = (was, 1);
                    for (var l = 0; l < 8; l++)
                    {
                        splat[l * n * n + texel_index] = l == 0 ? (byte)255 : (byte)0;
                    }
                }
                else if (_dirt.TryGetValue(texel_index, out var held))
                {
                    // The blend is written back only when the last hole over the texel is gone.
                    if (held.Holes > 1)
                    {
                        _dirt[texel_index] = (held.Splat, held.Holes - 1);
                        continue;
                    }
                    for (var l = 0; l < 8; l++)
                    {
                        splat[l * n * n + texel_index] = held.Splat[l];
                    }
                    _dirt.Remove(texel_index);
                }
            }
        }
    }

    /// <summary>The four vertices that make the cell under the point.</summary>
    public int[] CellVertices(float x, float z)
    {
        var (ix, iz) = _map.HeightCellOf(x, z);
        var res = _map.HeightRes;
        return
        [
            ix * res + iz, ix * res + (iz + 1),
            (ix + 1) * res + iz, (ix + 1) * res + (iz + 1),
        ];
    }

    /// <summary>The middle of the square of ground under the point, the way the hole is laid out.</summary>
    public Vector2 CellCentre(float x, float z)
    {
        var (ix, iz) = _map.HeightCellOf(x, z);
        var a = _map.HeightVertex(ix, iz);
        var b = _map.HeightVertex(ix + 1, iz + 1);
        return new((a.X + b.X) * 0.5f, (a.Z + b.Z) * 0.5f);
    }

    /// <summary>
    /// The lean of the ground as it was made, with the players' own holes taken out, so
    /// the wall of a hole does not count as a slope.
    /// </summary>
    public float OriginalNormalY(float x, float z)
    {
        // With no holes the live normal is already the original one.
        if (_dug.Count == 0)
        {
            return _map.Normal(x, z).Y;
        }
        // Central differences, stepping at least half a metre. Flat ground gives (0, 2h, 0), so Y
        // is 1.
        var h = System.Math.Max(_map.HeightCell, 0.5f);
        var left = OriginalHeight(x - h, z);
        var right = OriginalHeight(x + h, z);
        var north = OriginalHeight(x, z - h);
        var south = OriginalHeight(x, z + h);
        return Vector3.Normalize(new Vector3(left - right, 2f * h, north - south)).Y;
    }

    /// <summary>The height of the ground as it was made, under every hole, for the "what is in the way" tests.</summary>
    public float OriginalHeight(float x, float z)
    {
        var res = _map.HeightRes;
        var half = _map.Half;
        var cell = _map.HeightCell;
        // Points off the map are read at the nearest edge.
        x = System.Math.Clamp(x, -half, half);
        z = System.Math.Clamp(z, -half, half);
        var fx = (x + half) / cell;
        var fz = (half - z) / cell;
        var ix = System.Math.Clamp((int)MathF.Floor(fx), 0, res - 1);
        var iz = System.Math.Clamp((int)MathF.Floor(fz), 0, res - 1);
        var tx = fx - ix;
        var tz = fz - iz;
        var ix1 = System.Math.Min(ix + 1, res - 1);
        var iz1 = System.Math.Min(iz + 1, res - 1);
        float H(int i)
        {
            return _dug.TryGetValue(i, out var v) ? v.Original : _map.Heights[i];
        }
        var h00 = H(iz * res + ix);
        var h10 = H(iz * res + ix1);
        var h01 = H(iz1 * res + ix);
        var h11 = H(iz1 * res + ix1);
        // The cell is split along its diagonal and interpolated on the triangle the point falls
        // in, not bilinearly.
        var h = tx + tz >= 1f
            ? h01 + (h11 - h01) * tx + (h10 - h11) * (1f - tz)
            : h01 + (h00 - h01) * (1f - tz) + (h10 - h00) * tx;
        // Field units map linearly onto -500..500 m. For example, 16383 gives 0 m.
        return -500f + h / 32766f * 1000f;
    }

    /// <summary>How deep the ground under the point is in holes: zero for ground the players have not touched.</summary>
    public int CellLevel(float x, float z)
    {
        // A cell counts at its shallowest corner, because corners are shared with neighbouring
        // cells that may be deeper.
        return CellVertices(x, z).Min(LevelAt);
    }

    /// <summary>
    /// The square of height-field vertices under the point, each one level deeper, until
    /// <see cref="MaxLevel"/>.
    /// </summary>
    /// <returns>Whether any of the vertices was deepened.</returns>
    public bool Dig(float x, float z, List<(int Index, byte Level)>? changed)
    {
        var level = CellLevel(x, z);
        if (level >= MaxLevel)
        {
            return false;
        }
        var any = false;
        foreach (var index in CellVertices(x, z))
        {
            // Corners already deeper than the cell, through a neighbour's hole, are skipped so
            // they do not go down twice.
            if (LevelAt(index) > level)
            {
                continue;
            }
            if (!Set(index, (byte)(level + 1)))
            {
                continue;
            }
            // Only vertices that actually changed are reported, each with its new level.
            changed?.Add((index, (byte)(level + 1)));
            any = true;
        }
        return any;
    }
}
