using System.Globalization;
using System.Numerics;
using DorviTec.Items;

namespace DorviTec.Map;

/// <summary>
/// Radiation of a map's prefabs (the volumes of <see cref="RadiationVolumeTable"/> placed with each
/// prefab), the protection clothing gives against it, and how a player's poisoning follows it.
/// </summary>
public static class RadiationZones
{
    /// <summary>Poisoning climbs toward a higher reading at this many rads per second.</summary>
    public const float RiseRate = 5f;
    /// <summary>It drains toward a lower reading at this many rads per second.</summary>
    public const float FallRate = 1f;
    /// <summary>Health lost per second for each rad of poisoning.</summary>
    public const float DamagePerRad = 0.04f;

    /// <summary>One volume in world space: a sphere (Radius &gt; 0) or an oriented box.</summary>
    public readonly record struct Volume(Vector3 Center, float Radius, Vector3 AxisX, Vector3 AxisY, Vector3 AxisZ,
        float Amount, float Falloff)
    {
        /// <summary>
        /// 0 outside, 1 in the core: the reading fades over the outer Falloff fraction of the size.
        /// For a sphere of radius 10 with falloff 0.2, 8 m out gives 1 and 9 m gives 0.5.
        /// </summary>
        public float Weight(Vector3 p)
        {
            var d = p - Center;
            float n;
            if (Radius > 0f) n = d.Length() / Radius;
            else
            {
                // Each axis is a half-extent vector, so |u| <= 1 on every axis is inside.
                float ux = MathF.Abs(Vector3.Dot(d, AxisX) / MathF.Max(AxisX.LengthSquared(), 1e-6f));
                float uy = MathF.Abs(Vector3.Dot(d, AxisY) / MathF.Max(AxisY.LengthSquared(), 1e-6f));
                float uz = MathF.Abs(Vector3.Dot(d, AxisZ) / MathF.Max(AxisZ.LengthSquared(), 1e-6f));
                n = MathF.Max(ux, MathF.Max(uy, uz));
            }
            if (n >= 1f) return 0f;
            float core = 1f - Falloff;
            return n <= core || Falloff <= 0f ? 1f : (1f - n) / Falloff;
        }
    }

    /// <summary>The radiation of one map.</summary>
    public sealed class Field
    {
        public readonly List<Volume> All = new();
        /// <summary>Prefab name to how many of its placements carry volumes.</summary>
        public readonly Dictionary<string, int> Sources = new();

        /// <summary>Rads at <paramref name="pos"/> after <paramref name="protection"/>: the strongest volume counts.</summary>
        public float Level(Vector3 pos, float protection)
        {
            float best = 0f;
            foreach (var v in All)
            {
                float w = v.Weight(pos);
                if (w > 0f) best = MathF.Max(best, MathF.Max(0f, v.Amount - protection) * w);
            }
            return best;
        }

        /// <summary>Rads at <paramref name="pos"/> with no protection.</summary>
        public float Raw(Vector3 pos) => Level(pos, 0f);
    }

    /// <summary>Table volumes per prefab path, in prefab space.</summary>
    static readonly Lazy<Dictionary<string, List<Volume>>> Table = new(ParseTable);

    static Dictionary<string, List<Volume>> ParseTable()
    {
        var t = new Dictionary<string, List<Volume>>(StringComparer.OrdinalIgnoreCase);
        List<Volume>? cur = null;
        foreach (var line in RadiationVolumeTable.Data.Split('\n'))
        {
            if (line.Length < 2) continue;
            if (line[0] == 'P') { t[line[2..]] = cur = new List<Volume>(); continue; }
            var f = line[2..].Split(' ');
            float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
            var c = new Vector3(F(0), F(1), F(2));
            // S: centre, radius, amount, falloff. B: centre, three half-extent axes, amount, falloff.
            if (line[0] == 'S')
                cur!.Add(new Volume(c, F(3), default, default, default, F(4), F(5)));
            else if (line[0] == 'B')
                cur!.Add(new Volume(c, 0f, new(F(3), F(4), F(5)), new(F(6), F(7), F(8)), new(F(9), F(10), F(11)), F(12), F(13)));
        }
        return t;
    }

    /// <summary>The map's radiation, or null when none of its prefabs carries any.</summary>
    public static Field? For(GameMap map)
    {
        var table = Table.Value;
        var field = new Field();
        foreach (var p in map.Prefabs)
        {
            if (string.IsNullOrEmpty(p.Path) || !table.TryGetValue(p.Path, out var vols) || vols.Count == 0) continue;
            var rot = MonumentEntities.UnityEuler(p.Euler);
            float scale = MathF.Max(MathF.Abs(p.Scale.X), MathF.Max(MathF.Abs(p.Scale.Y), MathF.Abs(p.Scale.Z)));
            foreach (var v in vols)
                field.All.Add(v with
                {
                    Center = MonumentEntities.ToWorld(p, v.Center),
                    Radius = v.Radius * scale,
                    AxisX = Vector3.Transform(v.AxisX * p.Scale, rot),
                    AxisY = Vector3.Transform(v.AxisY * p.Scale, rot),
                    AxisZ = Vector3.Transform(v.AxisZ * p.Scale, rot),
                });
            string name = Path.GetFileNameWithoutExtension(p.Path);
            field.Sources[name] = field.Sources.GetValueOrDefault(name) + 1;
        }
        return field.All.Count == 0 ? null : field;
    }

    /// <summary>Radiation protection of the worn clothing, in rads: 100 per unit of RadiationExposure protection.</summary>
    public static float Protection(IEnumerable<Item> wear)
    {
        float sum = 0f;
        foreach (var it in wear)
            if (it.Def?.Attire?.Prot is { Length: > RDmg.RadiationExposure } prot) sum += prot[RDmg.RadiationExposure];
        return sum * 100f;
    }

    /// <summary>
    /// Moves the poisoning <paramref name="level"/> toward the reading <paramref name="rads"/>
    /// (faster up than down) and returns this step's damage.
    /// </summary>
    public static float Step(ref float level, float rads, float dt)
    {
        level = rads > level ? MathF.Min(rads, level + RiseRate * dt) : MathF.Max(rads, level - FallRate * dt);
        return level * DamagePerRad * dt;
    }
}
