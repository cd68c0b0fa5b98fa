using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using DorviTec.Physics;

namespace DorviTec.Map;

public static class MapLabels
{
    /// <summary>
    /// Map coordinates run from -mapSize/2 to +mapSize/2 and z maps straight onto picture Y. With
    /// mapSize 4000 and pictureSize 1000, point (0,0) lands 500 px right and down from the
    /// top-left.
    /// </summary>
    public static Vector2 ToPicture(Vector2 pictureTopLeft, float pictureSize, float mapSize,
        float x, float z)
        => pictureTopLeft + new Vector2(x + mapSize * 0.5f, z + mapSize * 0.5f)
                          / mapSize * pictureSize;

    /// <summary>
    /// This returns the baseline start that centres the text box on the anchor. For width 80,
    /// ascent 12 and descent 4, it gives (anchor.X-40, anchor.Y+4).
    /// </summary>
    public static Vector2 Origin(Vector2 anchor, float textWidth, float ascent, float descent)
        => new(anchor.X - textWidth * 0.5f, anchor.Y + (ascent - descent) * 0.5f);
}

/// <summary>
/// Every playable level of a map: the surface, an optional train-tunnel
/// level, and one level per floor of the underwater labs.
///
/// The tunnel network is backed by a height-aware spatial index
/// (<see cref="NearTunnel"/>) that the level lookup consults.
/// </summary>
public sealed class MapLevels
{
    public volatile bool LabsReady;

    public enum Kind : byte { Surface, Tunnels, Lab }

    /// <summary>
    /// One playable level.
    /// </summary>
    public sealed record Level(Kind Kind, int Floor, string Name);

    public IReadOnlyList<Level> Levels => _levels;
    /// <summary>
    /// The array is only ever replaced whole and never edited in place, so readers always get a
    /// complete snapshot. Index 0 is always Surface, and LevelOf falls back to it.
    /// </summary>
    private volatile Level[] _levels = { new(Kind.Surface, 0, "Surface") };

    /// <summary>
    /// A rail line in world coordinates: the prefab's rail points pushed
    /// through its own transform, and whether the prefab is a station.
    /// </summary>
    public readonly record struct Track(Vector2[] Pts, bool Station);

    /// <summary>A find-it marker for the level bar: where, what it is called.</summary>
    public readonly record struct Spot(Vector3 Pos, string Name);

    public readonly List<Track> Tunnels = new();
    public readonly List<Spot> Stations = new();           // where the trains wait
    public readonly List<Spot> WaysDown = new();           // train-tunnel entrances and links

    private readonly GameMap _map;
    private readonly Dictionary<long, List<Vector3>> _tunnelCells = new();
    private const float TunnelCell = 32f;

    private MapLevels(GameMap map) => _map = map;

    /// <summary>
    /// This is -1 when the map has no tunnel tracks.
    /// </summary>
    public int TunnelsLevel => Array.FindIndex(_levels, l => l.Kind == Kind.Tunnels);

    public static MapLevels Build(GameMap map)
    {
        var m = new MapLevels(map);

        // Rail prefabs: their track lines, stations and entrances.  Every
        // other rail point is also fed into the tunnel spatial index.
        foreach (var p in map.Prefabs)
        {
            var rail = UndergroundRail.Classify(p.Path);
            if (rail == UndergroundRail.Kind.None) continue;
            bool station = p.Path.Contains("/tunnel-station/", StringComparison.OrdinalIgnoreCase);
            if (rail == UndergroundRail.Kind.Rail)
            {
                var rails = DorviTec.Vehicles.PrefabRails.Of(p.Path);
                if (rails != null)
                {
                    foreach (var r in rails)
                    {
                        var pts = new List<Vector2>();
                        for (int i = 0; i < r.Length; i++)
                        {
                            var w = MonumentEntities.ToWorld(p, r[i]);
                            // Every third rail point, plus the last, is kept for drawing. Every
                            // second point feeds the index.
                            if (i % 3 == 0 || i == r.Length - 1) pts.Add(new(w.X, w.Z));
                            if (i % 2 == 0) m.AddTunnelPoint(w);
                        }
                        if (pts.Count >= 2) m.Tunnels.Add(new(pts.ToArray(), station));
                    }
                }
            }
            if (station) m.Stations.Add(new(p.Pos, "Station"));
            if (rail == UndergroundRail.Kind.Entrance) m.WaysDown.Add(new(p.Pos, "Train Tunnel"));
        }

        // Tunnel links, highest first, count as ways down when no other way
        // down is near and they are not deep under the terrain.
        foreach (var p in map.Prefabs.Where(p => p.Path != null
            && p.Path.Contains("/tunnel-link/", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Pos.Y))
        {
            // This check also sees links added earlier in this loop. Because the loop goes highest
            // first, the shallowest link of a cluster within 90 m wins.
            if (!m.WaysDown.Any(o => MathX.Dist2D(o.Pos, p.Pos) < 90f)
                && p.Pos.Y > map.Height(p.Pos.X, p.Pos.Z) - 45f)
                m.WaysDown.Add(new(p.Pos, "Train Tunnel Link"));
        }

        // When present, this level is index 1, ahead of any lab levels.
        if (m.Tunnels.Count > 0)
            m._levels = m._levels.Append(new(Kind.Tunnels, 0, "Train Tunnels")).ToArray();

        m.FindLabs();
        return m;
    }

    // -------------------- tunnel spatial index --------------------

    private void AddTunnelPoint(Vector3 w)
    {
        // MathF.Floor sends negative coordinates to lower cells, so x of -1 falls in cell -1 and
        // not 0.
        long k = Key((int)MathF.Floor(w.X / TunnelCell), (int)MathF.Floor(w.Z / TunnelCell));
        if (!_tunnelCells.TryGetValue(k, out var list)) _tunnelCells[k] = list = new();
        list.Add(w);
    }

    static long Key(int x, int z) => CellKey.Of(x, z);

    /// <summary>True when a player at <paramref name="p"/> is close to a tunnel
    /// point; the height window keeps a player standing on the surface above
    /// it from tripping the lookup.</summary>
    public bool NearTunnel(Vector3 p, float side = 14f, float up = 9f)
    {
        int cx = (int)MathF.Floor(p.X / TunnelCell), cz = (int)MathF.Floor(p.Z / TunnelCell);
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
                if (_tunnelCells.TryGetValue(Key(cx + dx, cz + dz), out var list))
                    foreach (var q in list)
                        if (MathF.Abs(q.Y - p.Y) < up && MathX.Dist2D(q, p) < side)
                            return true;
        return false;
    }

    // -------------------- underwater labs --------------------

    /// <summary>
    /// One underwater lab: the bounds of its grouped base and module prefabs,
    /// widened by a margin.  The bounds only clamp the floor scan.
    /// </summary>
    public sealed class Lab
    {
        public Vector3 Centre;
        public float MinX, MinZ, MaxX, MaxZ;
        public float MinY, MaxY;                   // scan band
        public List<float> ModuleLevels = new();   // rounded module heights
        public List<float> Floors = new();         // floor heights found under the module levels
        public List<Plan> Plans;
    }

    /// One 0.5 m layout per floor.  A cell is 1 where there is walkable floor
    /// inside the lab, 2 where something stands on it between 0.9 m and 2.1 m up.
    public sealed class Plan
    {
        public float MinX, MinZ, CellSize;
        public int Cols, Rows;
        public byte[] Cells;
        public float FloorY;
    }

    public readonly List<Lab> Labs = new();

    private void FindLabs()
    {
        var mods = _map.Prefabs.Where(p => UnderwaterLab.IsModule(p.Path) || UnderwaterLab.IsBase(p.Path)).ToList();
        var done = new bool[mods.Count];
        for (int start = 0; start < mods.Count; start++)
        {
            if (done[start]) continue;
            var group = new List<MapPrefab> { mods[start] };
            done[start] = true;
            // The group grows while it is walked, so labs chain. Any prefab within 60 m of any
            // member joins, and a lab can span well over 60 m.
            for (int i = 0; i < group.Count; i++)
                for (int j = 0; j < mods.Count; j++)
                    if (!done[j] && MathX.Dist2D(group[i].Pos, mods[j].Pos) < 60f)
                    {
                        done[j] = true;
                        group.Add(mods[j]);
                    }

            var l = new Lab
            {
                MinX = group.Min(p => p.Pos.X) - 22f, MaxX = group.Max(p => p.Pos.X) + 22f,
                MinZ = group.Min(p => p.Pos.Z) - 22f, MaxZ = group.Max(p => p.Pos.Z) + 22f,
                MinY = group.Min(p => p.Pos.Y) - 12f,
                MaxY = group.Max(p => p.Pos.Y + (UnderwaterLab.IsBase(p.Path) ? 8f : 0f)) + 14f,
            };
            l.Centre = new((l.MinX + l.MaxX) / 2f, 0f, (l.MinZ + l.MaxZ) / 2f);

            foreach (var p in group)
            {
                if (!UnderwaterLab.IsBase(p.Path) && !p.Path.Contains("/underwater-lab-segment/", StringComparison.OrdinalIgnoreCase)) continue;
                // A base counts 8 m above its position here and also in MaxY.
                float y = MathF.Round(p.Pos.Y + (UnderwaterLab.IsBase(p.Path) ? 8f : 0f));
                // Heights are rounded to whole metres. A height within 2 m of an existing level
                // merges into the level found first.
                if (!l.ModuleLevels.Any(v => MathF.Abs(v - y) < 2f)) l.ModuleLevels.Add(y);
            }
            Labs.Add(l);
        }
    }

    /// <summary>
    /// Finds each lab's floors and builds a plan per floor.  A module level
    /// becomes a floor when at least 20 sampled surfaces inside the lab lie
    /// within 0.6 m of 1.42 m below it; the floor height is their median.
    /// Adds one lab level per floor of the lab with the most floors.
    /// </summary>
    public void BuildLabPlans(DorviTec.Physics.ColliderWorld world)
    {
        int most = 0;
        foreach (var lab in Labs)
        {
            // Rows run in parallel, so heights go into a concurrent bag and each row gets its own
            // scratch list.
            var heights = new System.Collections.Concurrent.ConcurrentBag<float>();
            int cols = (int)MathF.Ceiling(lab.MaxX - lab.MinX);
            int rows = (int)MathF.Ceiling(lab.MaxZ - lab.MinZ);
            Parallel.For(0, rows, r =>
            {
                var scratch = new List<DorviTec.Physics.Box>();
                float z = lab.MinZ + r + 0.5f;
                for (int c = 0; c < cols; c++)
                {
                    float x = lab.MinX + c + 0.5f;
                    // Walk down through the stacked surfaces, keeping each one
                    // that lies inside the lab.
                    float yy = lab.MaxY;
                    // At most 8 stacked surfaces are read per column. Stepping 1.2 m under each
                    // hit lets the next probe find the surface below it.
                    for (int pass = 0; pass < 8 && yy > lab.MinY; pass++)
                    {
                        float h = world.GroundHeight(x, z, 0.1f, yy, scratch);
                        if (h < lab.MinY) break;
                        if (UnderwaterLab.Inside(_map, new Vector3(x, h, z))) heights.Add(h);
                        yy = h - 1.2f;
                    }
                }
            });

            var sorted = heights.ToList();
            var all = new List<float>();
            foreach (var level in lab.ModuleLevels.OrderBy(v => v))
            {
                // This keeps surfaces strictly between 2.02 m and 0.82 m below the module level,
                // so a level of 10 keeps 7.98 to 9.18. The floor is band[Count/2], which is the
                // upper median when the count is even.
                var band = sorted.Where(h => h > level - 1.42f - 0.6f && h < level - 1.42f + 0.6f)
                                 .OrderBy(h => h).ToList();
                if (band.Count >= 20) all.Add(band[band.Count / 2]);
            }
            lab.Floors = all;

            var plans = new List<Plan>();
            foreach (var fy in all)
            {
                var plan = new Plan { MinX = lab.MinX, MinZ = lab.MinZ, CellSize = 0.5f, FloorY = fy,
                    Cols = (int)MathF.Ceiling((lab.MaxX - lab.MinX) / 0.5f),
                    Rows = (int)MathF.Ceiling((lab.MaxZ - lab.MinZ) / 0.5f) };
                plan.Cells = new byte[plan.Cols * plan.Rows];
                Parallel.For(0, plan.Rows, r =>
                {
                    var scratch = new List<DorviTec.Physics.Box>();
                    float z = plan.MinZ + (r + 0.5f) * 0.5f;
                    for (int c = 0; c < plan.Cols; c++)
                    {
                        float x = plan.MinX + (c + 0.5f) * 0.5f;
                        if (!UnderwaterLab.Inside(_map, new Vector3(x, fy + 0.05f, z))) continue;
                        // Ground probed from 0.5 m above must lie within 0.55 m of the floor, or
                        // the cell stays 0.
                        if (MathF.Abs(world.GroundHeight(x, z, 0.1f, fy + 0.5f, scratch) - fy) > 0.55f) continue;
                        // The probe drops from 2.1 m. A hit more than 0.9 m up means something
                        // stands over the cell, which is marked 2.
                        float ceil = world.GroundHeight(x, z, 0.1f, fy + 2.1f, scratch);
                        plan.Cells[r * plan.Cols + c] = (byte)(ceil > fy + 0.9f ? 2 : 1);
                    }
                });
                plans.Add(plan);
            }
            lab.Plans = plans;
            most = Math.Max(most, all.Count);
        }

        // Lab levels come from the lab with the most floors. Floor i of any lab maps to the one
        // level whose Floor is i. When no lab has a floor, no lab level is added.
        _levels = _levels.Concat(Enumerable.Range(0, most).Select(i => new Level(Kind.Lab, i,
            most == 1 ? "Underwater Lab" : $"Underwater Lab {i + 1}"))).ToArray();
        // Set after _levels and every lab's Floors are written, so a reader that sees true through
        // the volatile flag also sees the lab levels.
        LabsReady = true;
    }

    /// <summary>
    /// The level a player's feet are on, worked out from position alone.
    /// </summary>
    public int LevelOf(Vector3 feet)
    {
        // Lab floors are only tried for feet below -2.
        if (LabsReady && feet.Y < -2f)
        {
            foreach (var lab in Labs)
            {
                if (feet.X < lab.MinX || feet.X > lab.MaxX || feet.Z < lab.MinZ || feet.Z > lab.MaxZ
                    || lab.Floors.Count == 0) continue;
                // Only when the feet are inside the lab shell.
                if (!UnderwaterLab.Inside(_map, feet + new Vector3(0, 0.1f, 0))
                    && !UnderwaterLab.Inside(_map, feet + new Vector3(0, 1f, 0))) continue;
                int best = 0;
                float bestGap = float.MaxValue;
                for (int i = 0; i < lab.Floors.Count; i++)
                {
                    float gap = MathF.Abs(feet.Y - lab.Floors[i]);
                    // A floor more than 1.5 m above the feet costs an extra 50, so it wins only
                    // when every floor is that high. Feet at -20 with floors -19 and -15 give gaps
                    // 1 and 55, so the floor at -19 is chosen. On a tie the lower floor is kept.
                    if (feet.Y < lab.Floors[i] - 1.5f) gap += 50f;             // never a floor going up
                    if (gap < bestGap) { bestGap = gap; best = i; }
                }
                int lvl = Array.FindIndex(_levels, l => l.Kind == Kind.Lab && l.Floor == best);
                if (lvl >= 0) return lvl;
            }
        }
        // The tunnel level needs the feet well below the terrain and near
        // a tunnel point.
        int tun = TunnelsLevel;
        // The feet must be at least 5 m under the terrain and within 40 m across and 14 m up or
        // down of a tunnel point.
        if (tun >= 0 && feet.Y <= _map.Height(feet.X, feet.Z) - 5f && NearTunnel(feet, 40f, 14f))
            return tun;
        return 0;
    }

    /// <summary>
    /// The score is the distance outside the box on x plus the distance on z, and it is 0 inside.
    /// The centre distance times 0.001 only breaks ties. It returns null when there are no labs.
    /// </summary>
    public Lab LabNear(float x, float z)
        => Labs.OrderBy(l => MathF.Max(0, MathF.Max(l.MinX - x, x - l.MaxX))
                           + MathF.Max(0, MathF.Max(l.MinZ - z, z - l.MaxZ))
                           + MathX.Dist2D(l.Centre, new Vector3(x, 0, z)) * 0.001f).FirstOrDefault();
}
