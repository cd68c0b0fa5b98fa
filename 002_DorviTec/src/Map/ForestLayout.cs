using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Map
{
    /// <summary>The forest coverage setting, applied to the trees and bushes a map file places.</summary>
    public sealed class ForestLayout
    {
        /// <summary>The coverage at which the file's forest is left as it is.</summary>
        public const int Full = 100;
        /// <summary>The slider's span, in percent of <see cref="Full"/>. 0 leaves no
        /// trees or bushes.</summary>
        public const int Min = 0, Max = 200;

        public int Plants;          // trees and bushes as the file placed them
        /// <summary>
        /// Every plant ends up counted in exactly one of Kept and Removed, so Kept plus Removed
        /// always equals Plants.
        /// </summary>
        public int Kept;
        public int Removed;
        /// <summary>Trees and bushes the raised settings added beside the originals.</summary>
        public int Added;
        /// <summary>Spots not filled because nothing worth standing in was free there.</summary>
        public int GivenUp;

        /// <summary>Topology no added plant is set down on: shore, water, monuments,
        /// roads, rails, buildings and their edges.</summary>
        public const Topo NoPlants = Topo.Cliff | Topo.Beach | Topo.Ocean | Topo.Monument
            | Topo.Road | Topo.Roadside | Topo.River | Topo.Riverside | Topo.Lake
            | Topo.Offshore | Topo.Rail | Topo.Railside | Topo.Building;
        /// <summary>How near a plant an added one may stand, and how far off the most
        /// open spot looked for.</summary>
        public const float NearMin = 3f, NearSpan = 5f;
        /// <summary>Space an added plant keeps from every other plant, and the smaller
        /// space allowed between two bushes.</summary>
        public const float TreeGap = 3f, BushGap = 1.6f;
        /// <summary>How far an added plant keeps off a road and a rail.</summary>
        public const float RoadClear = 6f, RailClear = 5f;
        /// <summary>A monument's own grounds are kept to themselves, trees and all.</summary>
        public const float MonumentClear = 4f;
        /// <summary>Grid the added plants' spacing checks run on.</summary>
        const float Cell = 8f;

        /// <summary>Tree spawns, and the bushes among the other plant spawns.</summary>
        public static bool IsPlant(PopulationFile.Spawn s)
            => (s.Category == 0 && PopulationFile.IsTree(s))
               || ((s.Category == 0 || s.Category == 1)
                   && s.Prefab.Contains("bush", StringComparison.OrdinalIgnoreCase));

        /// <summary>SplitMix64 finaliser: the same spot hashes to the same bits
        /// everywhere, which is what this file's choices rest on.</summary>
        static ulong Mix(ulong x)
        {
            x += 0x9E3779B97F4A7C15;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EB;
            return x ^ (x >> 31);
        }

        /// <summary>A stable, salted hash of a spot's horizontal position.</summary>
        public static ulong Hash(Vector3 pos, ulong salt)
            => Mix(((ulong)(uint)BitConverter.SingleToInt32Bits(pos.X) << 32
                   | (uint)BitConverter.SingleToInt32Bits(pos.Z)) ^ Mix(salt));

        /// <summary>Whether the spot keeps its plant at <paramref name="density"/>: its
        /// nature, so raising or lowering it only adds to or takes from the map,
        /// never reshuffles it.</summary>
        public static bool Keeps(Vector3 pos, int density)
            => density >= Full || (density > 0 && Hash(pos, 1) % 10000 < (ulong)(density * 100));

        /// <summary>The coverage a config asks for, kept to the slider's span.</summary>
        public static int Clamp(int percent) => Math.Clamp(percent, Min, Max);

        /// <summary>The untouched forest of the file: every spawn there is.</summary>
        public static ForestLayout Whole(List<PopulationFile.Spawn> spawns) => Build(spawns, Full, null, null);

        /// <summary>Settles the forest coverage against what the map file places.
        /// <paramref name="map"/>, when given, names the ground the added plants may
        /// stand on: the height, the topology, the roads, the rails, the monuments'
        /// radii and, through <paramref name="world"/>, every solid of the world.</summary>
        public static ForestLayout Build(List<PopulationFile.Spawn> spawns, int density, GameMap map,
                                         ColliderWorld world)
        {
            // A null spawn list is treated as empty, which gives a layout with every count at
            // zero.
            spawns ??= new();
            // Out-of-range settings are pulled back to the slider's span, so 250 becomes 200 and
            // -10 becomes 0.
            density = Clamp(density);
            // Added plants need heights to stand on: without the height map no extras
            // are placed at all.
            if (density > Full && map?.Heights == null)
                density = Full;
            var layout = new ForestLayout { Density = density, SourceCount = spawns.Count };
            // Keeps is always true at Full or above, so the Dropped write below is only reached
            // when this array exists.
            if (density < Full) layout.Dropped = new bool[spawns.Count];
            for (int i = 0; i < spawns.Count; i++)
            {
                var s = spawns[i];
                bool plant = IsPlant(s);
                bool tree = plant && PopulationFile.IsTree(s);
                // The file's every tree trunk, kept or not.
                if (tree) layout.FileTrees.Add((s.Pos, MathF.Max(0.5f, s.Scale.Y)));
                if (plant) layout.Plants++;
                // Spawns that are not trees or bushes always pass through to Spawns; only plants
                // are thinned.
                if (plant && !Keeps(s.Pos, density))
                {
                    layout.Dropped![i] = true;
                    layout.Removed++;
                    // The same 0.5 floor on the trunk size as in FileTrees, so both lists agree on
                    // each removed tree.
                    if (tree) layout.RemovedTrees.Add((s.Pos, MathF.Max(0.5f, s.Scale.Y)));
                }
                else
                {
                    if (plant) layout.Kept++;
                    layout.Spawns.Add(s);
                }
            }
            // Only reached with a height map, since density was pulled back to Full above without
            // one.
            if (density > Full)
                layout.PlaceExtras(spawns, map, world);
            // Derived after the extras are placed, so both lists hold the forest the
            // server actually carries rather than the file's.
            layout.Trees = PopulationFile.Trees(layout.Spawns);
            layout.Foliage = PopulationFile.Foliage(layout.Spawns);
            return layout;
        }

        /// <summary>Trees and bushes the raised settings added: copies of the file's own
        /// plants, set down near the originals on open ground with space to themselves.</summary>
        void PlaceExtras(List<PopulationFile.Spawn> spawns, GameMap map, ColliderWorld world)
        {
            // Cell x goes in the high 32 bits and cell z in the low 32. The uint cast stops a
            // negative z from sign-extending into x's half. With an 8m cell, x = -3 floors to cell
            // -1, not 0.
            long Key(float ax, float az) => ((long)(int)MathF.Floor(ax / Cell) << 32) ^ (uint)(int)MathF.Floor(az / Cell);

            // Always 1 to 100 here, because Density is above Full and at most Max. At 150 this is
            // 50, so about half the plants get a chance at a copy.
            int addPercent = Density - Full;
            // Plants of the file and plants already added, on a grid, so a new one can ask
            // for its neighbours without walking the whole forest. Bushes and trees are
            // told apart, since two bushes may stand closer than anything else.
            var grid = new Dictionary<long, List<(Vector3 p, bool bush)>>();
            void Note(Vector3 p, bool bush)
            {
                long k = Key(p.X, p.Z);
                if (!grid.TryGetValue(k, out var cell)) grid[k] = cell = new(4);
                cell.Add((p, bush));
            }
            // Roads and rails as segments rather than the points between them: a copy
            // wants the nearest point ON the road, which on a long straight is not a
            // vertex. Keyed by a 16m grid, so each copy walks only the segments near it
            // instead of every road on the map.
            var lines = new Dictionary<long, List<(Vector2 a, Vector2 b, float clear)>>();
            // Each segment goes into every 16m cell its bounding box touches once it is widened by
            // its clearance. A point then only needs its own cell to find every segment close
            // enough to matter. A road of one point adds nothing.
            void Line(Vector3[] pts, float clear)
            {
                for (int p = 1; p < pts.Length; p++)
                {
                    var a = new Vector2(pts[p - 1].X, pts[p - 1].Z);
                    var b = new Vector2(pts[p].X, pts[p].Z);
                    int x0 = (int)MathF.Floor((MathF.Min(a.X, b.X) - clear) / 16f);
                    int x1 = (int)MathF.Floor((MathF.Max(a.X, b.X) + clear) / 16f);
                    int z0 = (int)MathF.Floor((MathF.Min(a.Y, b.Y) - clear) / 16f);
                    int z1 = (int)MathF.Floor((MathF.Max(a.Y, b.Y) + clear) / 16f);
                    for (int cx = x0; cx <= x1; cx++)
                        for (int cz = z0; cz <= z1; cz++)
                        {
                            long k = ((long)cx << 32) ^ (uint)cz;
                            if (!lines.TryGetValue(k, out var cell))
                                lines[k] = cell = new();
                            cell.Add((a, b, clear));
                        }
                }
            }
            bool Free(Vector3 p, bool bush, Vector3 parent)
            {
                // The spot must lie at least 30 inside the map's bounds.
                if (!map.InBounds(p.X, p.Z, 30)) return false;      // off the island
                if ((map.TopologyAt(p.X, p.Z) & (int)NoPlants) != 0) return false;
                float w = map.WaterLevel(p.X, p.Z);
                // Any water level other than float.MinValue counts as water at the spot.
                if (w != float.MinValue || p.Y < 0.5f) return false; // water, shoreline, sea floor
                if (map.IsHole(p.X, p.Z)) return false;              // hole in the terrain
                if (map.Normal(p.X, p.Z).Y < 0.85f) return false;    // cliff face too steep to walk
                // The copy stays near the height of the plant it copies.
                if (MathF.Abs(p.Y - parent.Y) > 2.5f) return false;
                foreach (var m in map.Monuments)
                    if (MathX.Dist2D(m.Pos, p) < m.Radius + MonumentClear) return false;
                // Only the spot's own 16m cell is looked up; Line already copied each segment into
                // every cell within its clearance.
                if (lines.TryGetValue(((long)(int)MathF.Floor(p.X / 16f) << 32)
                                      ^ (uint)(int)MathF.Floor(p.Z / 16f), out var near))
                    foreach (var (a, b, clear) in near)
                        if (MathX.DistToSegment2D(new(p.X, p.Z), a, b) < clear) return false;
                // Every gap is at most 3m, well under the 8m cell, so the 3x3 block of cells
                // around the spot holds every plant that could be too close. Squared distances are
                // compared to avoid a square root: two bushes must be more than 1.6m apart, a
                // squared distance of 2.56.
                int cxn = (int)MathF.Floor(p.X / Cell), czn = (int)MathF.Floor(p.Z / Cell);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (grid.TryGetValue(((long)(cxn + dx) << 32) ^ (uint)(czn + dz), out var cell))
                            foreach (var (q, qbush) in cell)
                            {
                                float gap = bush && qbush ? BushGap : TreeGap;
                                if ((q.X - p.X) * (q.X - p.X) + (q.Z - p.Z) * (q.Z - p.Z) < gap * gap)
                                    return false;
                            }
                // The world's own solids: only when there IS a world to test.
                if (world != null)
                {
                    // A narrow, low check first, then a wider and taller one.
                    if (world.SolidIn(p.X, p.Z, bush ? 0.8f : 1.2f,
                            p.Y + 0.2f, p.Y + (bush ? 2 : 6), false, 2.5f) != null) return false;
                    if (world.SolidIn(p.X, p.Z, bush ? 1.2f : 2.5f, p.Y + 0.2f,
                            p.Y + (bush ? 2 : 8), true, 2.5f) != null) return false;
                }
                return true;
            }

            // Both lists hold only the file's plants, built before any copy exists, so a copy is
            // never copied again.
            var flora = new List<int>();          // every plant, bushes included
            var flora_trees = new List<int>();
            for (int i = 0; i < spawns.Count; i++)
                if (IsPlant(spawns[i]))
                {
                    flora.Add(i);
                    Note(spawns[i].Pos, !PopulationFile.IsTree(spawns[i]));
                    if (PopulationFile.IsTree(spawns[i])) flora_trees.Add(i);
                }
            foreach (var rd in map.Roads) Line(rd, RoadClear);
            foreach (var rl in map.Rails) Line(rl, RailClear);
            // A throw here is swallowed. Copies are still placed, checked against the roads and
            // whatever rails were registered before it.
            try { foreach (var rl in PrefabRails.For(map)) Line(rl, RailClear); } catch { }

            foreach (int si in flora)
            {
                var s = spawns[si];
                // Salt 2 keeps this lottery independent of the keep/remove choice, which uses salt
                // 1.
                var h = Hash(s.Pos, 2);               // this spot's slice of the extra-copy lottery
                if ((int)(h % 100) >= addPercent) continue;
                bool bush = !PopulationFile.IsTree(s);
                // The plant's own offset from the ground is kept, within limits.
                float lift = Math.Clamp(s.Pos.Y - map.Height(s.Pos.X, s.Pos.Z), -0.6f, 0.1f);
                bool made = false;
                // Each try draws fresh bits from the same spot hash, so the result is repeatable.
                // After four failed tries the spot counts as given up.
                for (int tries = 0; tries < 4 && !made; tries++)
                {
                    var t = Mix(h + (ulong)tries * 0x632BE59BD9B4E019);
                    // The low 16 bits map to -1 at 0 and to 1 at 65535.
                    float ox = (float)(t & 0xFFFF) / 32767.5f - 1f;     // -1 .. 1
                    float oz = (float)((t >> 16) & 0xFFFF) / 32767.5f - 1f;
                    float r2 = ox * ox + oz * oz;
                    // Points outside the unit circle are dropped. So are points very near its
                    // centre, where dividing by the root of r2 would blow up.
                    if (r2 is < 0.05f or > 1f) continue;
                    // Dividing by the root of r2 makes the offset's length exactly NearMin plus a
                    // share of NearSpan, so 3 to 8m. For example, ox 0.6, oz 0.8 and a middle draw
                    // give a reach of 5.5 and an offset of (3.3, 4.4).
                    float reach = (NearMin + NearSpan * ((float)((t >> 32) & 0xFFFF) / 0xFFFF)) / MathF.Sqrt(r2);
                    var p = new Vector3(s.Pos.X + ox * reach, 0, s.Pos.Z + oz * reach);
                    p.Y = map.Height(p.X, p.Z) + lift;
                    if (!Free(p, bush, s.Pos)) continue;
                    // The pool always holds si itself, so it is never empty. A bush may draw a
                    // tree's index from flora; the check below then falls back to its own.
                    var pool = bush ? flora : flora_trees;
                    int from = pool[(int)((t >> 48) % (ulong)pool.Count)];
                    if (bush != !PopulationFile.IsTree(spawns[from]))
                        from = si;                    // kinds never change in a copy
                    // The top byte of this field gives 0.85 at 0 and 1.15 at 255.
                    float scale = 0.85f + 0.3f * ((float)((t >> 40) & 0xFF) / 255);
                    Extras.Add(new(si, from, p, scale));
                    // Noted at once, so later copies keep their gap from this one too.
                    Note(p, bush);
                    Spawns.Add(new PopulationFile.Spawn
                    { Category = s.Category, Prefab = s.Prefab, Pos = p, Rot = spawns[from].Rot, Scale = s.Scale * scale });
                    Added++;
                    made = true;
                }
                if (!made) GivenUp++;
            }
        }

        /// <summary>How many times a saved patch was replayed onto a world instead of
        /// being walked again.</summary>
        public int Replayed { get; private set; }

        /// <summary>The trunk changes recorded on the first build, replayed on later ones.</summary>
        ColliderWorld.ForestPatch _patch;

        /// <summary>Puts this layout's trees on a world that carries someone else's.
        /// Returns the number of trunks it added.</summary>
        public int ApplyTo(ColliderWorld world, bool withTrunks)
        {
            int added = 0;
            if (withTrunks)
            {
                if (_patch != null && _patch.Fits(world))
                {
                    // This layout was built on this exact world before: replay what was
                    // recorded then.
                    world.ReplayForest(_patch, Trees);
                    // On a replay the count comes from the patch recorded the first time.
                    added = _patch.Added.Count;
                    Replayed++;
                }
                else
                {
                    // First build on this world: record the changes while the removed
                    // trees are taken out and the missing trunks are added.
                    var patch = new ColliderWorld.ForestPatch();
                    // Recording is switched on only around the removal and the additions, then
                    // switched off with null before the patch is kept.
                    world.RecordForest(patch);
                    if (RemovedTrees.Count > 0) world.RemoveForestTrees(RemovedTrees, FileTrees);
                    added = world.AddMissingTrunks(Trees);
                    world.RecordForest(null);
                    _patch = patch;
                }
            }
            // Foliage is always indexed from the current spawn set.
            world.IndexFoliage(Foliage);
            return added;
        }

        /// <summary>How many of four short bullet rays across a spot strike something
        /// other than the terrain.</summary>
        public static int ShotsAt(ColliderWorld world, GameMap map, Vector3 pos)
        {
            int cnt = 0;
            // Rays run 1.3 above the higher of the spot and the terrain; without a map the spot's
            // own height is used.
            float head = MathF.Max(pos.Y, map?.Height(pos.X, pos.Z) ?? pos.Y) + 1.3f;
            // Four rays across the trunk, one from each side.
            foreach (var dir in new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitZ, -Vector3.UnitZ })
            {
                // Each ray starts 1.5 back and runs 1.8, so it ends 0.3 past the centre. The count
                // is therefore 0 to 4.
                var hit = world.BulletRay(new Vector3(pos.X, head, pos.Z) - dir * 1.5f, dir, 1.8f,
                    ColLayer.World, 0, false);
                if (hit.Hit && !hit.Terrain) cnt++;
            }
            return cnt;
        }

        /// <summary>What the coverage step did, for the boot line and a compare run's title.</summary>
        public string Summary => Density == Full
            ? $"forest 100%: {Plants} trees and bushes"
            : Density >= Full ? $"forest {Density}%: {Plants} trees and bushes, {Added} added beside them ({GivenUp} spots given up)"
            : $"forest {Density}%: {Kept} of {Plants} trees and bushes kept, {Removed} left out ({RemovedTrees.Count} trees)";

        /// <summary>The coverage applied, in percent of the file's trees and bushes.</summary>
        public int Density { get; private set; } = Full;
        /// <summary>Spawns the file had, before any were removed or added.</summary>
        public int SourceCount { get; private set; }
        /// <summary>Which of the file's spawns the settings removed; set only below
        /// <see cref="Full"/>.</summary>
        public bool[] Dropped { get; private set; }
        /// <summary>What the settings leave in the forest: the file's spawns, thinned at
        /// a low coverage and joined by the added copies at a high one.</summary>
        public List<PopulationFile.Spawn> Spawns { get; private set; } = new();
        /// <summary>The added copies: which file spawn each copies, whose rotation it
        /// takes, where it landed and how it was scaled.</summary>
        public readonly List<Extra> Extras = new();
        /// <summary>
        /// ScaleMul lies between 0.85 and 1.15.
        /// </summary>
        public readonly record struct Extra(int Parent, int RotFrom, Vector3 Pos, float ScaleMul);
        /// <summary>The trees the settings leave standing, with their trunk sizes.</summary>
        public List<(Vector3 pos, float trunk)> Trees { get; private set; } = new();
        /// <summary>The trees the settings removed.</summary>
        public List<(Vector3 pos, float trunk)> RemovedTrees { get; } = new();
        /// <summary>The foliage of the spawns the settings leave in the forest.</summary>
        public List<(Vector3 p, float foliageR, bool pine)> Foliage { get; private set; } = new();
        /// <summary>Every tree the file placed, kept or not.</summary>
        public List<(Vector3 pos, float trunk)> FileTrees { get; } = new();
    }
}
