using System.Numerics;

namespace DorviTec.Physics;

public sealed partial class ColliderWorld
{
    private readonly List<Box> _felledBoxes = new();
    private readonly List<int> _felledInsts = new();
    private readonly List<Vector3> _felledPlants = new();

    /// <summary>Give every tree that has no collider around its trunk a box sized from its scale,
    /// then mark the trunk boxes. Returns how many boxes were added.</summary>
    public int AddMissingTrunks(IEnumerable<(Vector3 pos, float scale)> trees)
    {
        int added = 0;
        IndexTrees(trees);
        Span<Vector3> sides = stackalloc Vector3[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitZ, -Vector3.UnitZ };
        foreach (var (pos, scale) in trees)
        {
            // Ground is the higher of the tree's Y and the terrain.
            float ground = Map != null ? MathF.Max(pos.Y, Map.Height(pos.X, pos.Z)) : pos.Y;
            var probe = new Vector3(pos.X, ground + 1.2f, pos.Z);
            bool covered = false;
            foreach (var side in sides)
            {
                // Casts toward the trunk from 1.6 m out, 1.2 m above ground. A World hit at most
                // 1.65 m along, up to 5 cm past the axis, counts as an existing collider.
                var hit = Raycast(probe - side * 1.6f, side, 1.6f + 0.2f, ColLayer.World);
                if (hit.Hit && !hit.Terrain && hit.Dist <= 1.6f + 0.05f) { covered = true; break; }
            }
            if (covered) continue;
            // Half 0.28 × scale within 0.18–0.55, height 5 × scale within 3–9, bottom 0.5 m below
            // the tree. Scale 1 gives half 0.28, height 5, centre 2 m above pos.
            float half = Math.Clamp(0.28f * scale, 0.18f, 0.55f);
            float height = Math.Clamp(5f * scale, 3f, 9f);
            var box = Box.Make(new Vector3(pos.X, pos.Y - 0.5f + height * 0.5f, pos.Z), new Vector3(half, height * 0.5f, half), 0f, 0, ColLayer.World);
            Add(box);
            _forestRec?.Added.Add(box);
            added++;
        }
        // Runs after the additions, so new trunk boxes are marked too.
        MarkTrunkBoxes(trees);
        return added;
    }

    /// <summary>How many boxes the last marking pass flagged as trunks and as round.</summary>
    public (int trunks, int rounds) TrunkBoxes { get; private set; }

    /// <summary>Flag the upright square world boxes standing at each tree: a trunk when a tall mesh
    /// instance stands on the same spot, round otherwise.</summary>
    private void MarkTrunkBoxes(IEnumerable<(Vector3 pos, float rotation)> trees)
    {
        int trunks = 0, rounds = 0;
        var near = new List<int>(); var wide = new List<int>();
        foreach (var (p, _) in trees)
        {
            near.Clear();
            ForCells(p.X - 1f, p.Z - 1f, p.X + 1f, p.Z + 1f, k =>
            { if (_grid.TryGetValue(k, out var l)) foreach (var e in l) if (!near.Contains(e)) near.Add(e); });
            foreach (var id in near)
            {
                var b = _boxes[id];
                // Already-marked boxes are skipped, so a second pass neither re-marks nor recounts
                // them.
                if (!b.Alive || b.Entity != 0 || b.Layer != ColLayer.World || b.Trunk || b.Round) continue;
                float dx = b.Center.X - p.X, dz = b.Center.Z - p.Z;
                // Within 1 m of the tree, at least 2 m tall and no more than 2.2 m in Radius2D.
                if (dx * dx + dz * dz > 1f) continue;
                if (b.Half.Y < 1f || b.Radius2D > 2.2f) continue;  // floors, roofs, decals: never part of a trunk
                // Footprint square to within 6 cm.
                if (MathF.Abs(b.Half.X - b.Half.Z) > 0.06f) continue;
                // Must start no more than 2 m above the tree's base.
                if (b.Bottom > p.Y + 2f) continue;
                wide.Clear();
                InstancesIn(b.Center.X - DoorDeep, b.Center.Z - DoorDeep, b.Center.X + DoorDeep, b.Center.Z + DoorDeep, wide);
                bool hatted = false;
                foreach (var i in wide)
                {
                    var mi = _insts[i];
                    float idx = (mi.Min.X + mi.Max.X) * 0.5f - b.Center.X,
                          idz = (mi.Min.Z + mi.Max.Z) * 0.5f - b.Center.Z;
                    // An instance counts when its centre is within 0.7 m, it is at least half the
                    // box's height tall, and it is not felled.
                    if (idx * idx + idz * idz >= 0.49f) continue;
                    if (mi.Max.Y - mi.Min.Y < b.Half.Y) continue;
                    if (_felledInsts.IndexOf(i) >= 0) continue;
                    hatted = true; break;
                }
                if (hatted) { b.Trunk = true; trunks++; }
                else { b.Round = true; rounds++; }
                // Recorded so ReplayForest can set the same flag on the same slot.
                _boxes[id] = b; _forestRec?.Marks.Add((id, hatted));
            }
        }
        TrunkBoxes = (trunks, rounds);
    }
    /// <summary>
    /// Start or end a forest capture. Ending stores the trunk counts with the patch.
    /// </summary>
    public void RecordForest(ForestPatch p)
    {
        if (p != null)
        {
            // Starting a capture stores the slot counts Fits compares against.
            p.SlotsBefore = _boxes.Count; p.FreeBefore = _free.Count; p.InstsBefore = _insts.Count;
        }
        else if (_forestRec != null)
            _forestRec.Trunks = TrunkBoxes;
        _forestRec = p;
    }
    /// <summary>
    /// Apply a captured forest pass again: remove its boxes and instances, add its trunks and restore its marks.
    /// </summary>
    public void ReplayForest(ForestPatch p, IEnumerable<(Vector3 pos, float rotation)> trees)
    {
        // Marks hold slot ids, so they land on the right boxes only if these removals and
        // additions assign the same slots as in the captured pass.
        foreach (var id in p.Boxes) RemoveBox(id);
        foreach (var id in p.Insts)
        {
            var mi = _insts[id];
            ForCells(mi.Min.X, mi.Min.Z, mi.Max.X, mi.Max.Z, k =>
            { if (_igrid.TryGetValue(k, out var l)) l.Remove(id); });
        }
        foreach (var b in p.Added) Add(b);
        foreach (var (id, hatted) in p.Marks)
        {
            var b = _boxes[id]; if (hatted) b.Trunk = true; else b.Round = true;
            _boxes[id] = b;
        }
        TrunkBoxes = p.Trunks;
        // Replaces the count rather than adding to it.
        RemovedByDensity = p.Boxes.Count + p.Insts.Count;
        IndexTrees(trees);
    }
    /// <summary>
    /// Tree positions, bucketed, so which tree a collider belongs to is answered by the nearest tree.
    /// </summary>
    private Dictionary<long, List<Vector3>> _treeGrid;
    private void IndexTrees(IEnumerable<(Vector3 pos, float id)> trees)
    {
        // Replaces the whole index on each call.
        _treeGrid = new Dictionary<long, List<Vector3>>();
        foreach (var (p, _) in trees)
        {
            long k = Key((int)MathF.Floor(p.X / Cell), (int)MathF.Floor(p.Z / Cell));
            if (!_treeGrid.TryGetValue(k, out var l)) _treeGrid[k] = l = new List<Vector3>(4);
            l.Add(p);
        }
    }
    private bool OtherTreeNearer(Vector3 c, Vector3 self)
    {
        if (_treeGrid == null) return false;

        // Squared XZ distance from the collider to this tree.
        float d0 = (c.X - self.X) * (c.X - self.X) + (c.Z - self.Z) * (c.Z - self.Z);
        int cx = (int)MathF.Floor(c.X / Cell), cz = (int)MathF.Floor(c.Z / Cell);
        // Only the 3x3 cells around the collider are searched.
        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                if (_treeGrid.TryGetValue(Key(cx + dx, cz + dz), out var l))
                    foreach (var t in l)
                        if ((t.X - self.X) * (t.X - self.X) + (t.Z - self.Z) * (t.Z - self.Z) >= 0.09f &&
                            (c.X - t.X) * (c.X - t.X) + (c.Z - t.Z) * (c.Z - t.Z) + 0.01f < d0)
                            return true;
        return false;
    }

    /// <summary>Put back every felled tree's boxes, mesh instances and foliage.</summary>
    public void RestoreTrees()
    {
        // Boxes come back through Add, possibly in different slots.
        foreach (var b in _felledBoxes) Add(b);
        foreach (var id in _felledInsts)
        {
            var mi = _insts[id];
            ForCells(mi.Min.X, mi.Min.Z, mi.Max.X, mi.Max.Z, k =>
            { if (!_igrid.TryGetValue(k, out var l)) _igrid[k] = l = new List<int>(4); if (!l.Contains(id)) l.Add(id); });
        }
        _felledBoxes.Clear(); _felledInsts.Clear();
        foreach (var pos in _felledPlants) FoliageFelled(pos, false);
        _felledPlants.Clear();
    }
}
