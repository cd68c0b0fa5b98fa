using System.Numerics;

namespace DorviTec.Physics;

public sealed partial class ColliderWorld
{
    public int StairCount => _stairs.Count;

    public void AddStairs(StairLink s)
    {
        RemoveStairs(s.Entity);
        _stairs[s.Entity] = s;
        foreach (var p in new[] { s.Bottom, s.Top })
        {
            long k = Key((int)MathF.Floor(p.X / Cell), (int)MathF.Floor(p.Z / Cell));
            if (!_stairGrid.TryGetValue(k, out var l)) _stairGrid[k] = l = new List<uint>(2);
            // Both ends may share a cell; the Contains check lists the entity there once.
            if (!l.Contains(s.Entity)) l.Add(s.Entity);
        }
    }

    public bool Stairs(uint entity, out StairLink s) => _stairs.TryGetValue(entity, out s);

    /// <summary>Stair ends within <paramref name="reach"/> of <paramref name="p"/>, flagged true for a bottom end.</summary>
    public void StairEndsAt(Vector3 p, float reach, List<(StairLink s, bool bottom)> res)
    {
        // Ends within 0.9 m vertically and reach horizontally. Bottom is checked first, so a link
        // near both ends reports as bottom. res is cleared even when there are no stairs.
        bool near(Vector3 q) => MathF.Abs(q.Y - p.Y) < 0.9f && (q.X - p.X) * (q.X - p.X) + (q.Z - p.Z) * (q.Z - p.Z) < reach * reach; res.Clear();
        if (_stairs.Count == 0) return;
        int cx = (int)MathF.Floor(p.X / Cell), cz = (int)MathF.Floor(p.Z / Cell);
        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                if (_stairGrid.TryGetValue(Key(cx + dx, cz + dz), out var l))
                    foreach (var e in l) if (_stairs.TryGetValue(e, out var s))
                        { if (near(s.Bottom)) res.Add((s, true)); else if (near(s.Top)) res.Add((s, false)); }
    }

    // ------- trees (felled tree -> collider gone) ------------------------------------------

    /// <summary>Remove the trunk colliders of a tree near <paramref name="pos"/>; they come back with RestoreTrees.</summary>
    public int RemoveTreeAt(Vector3 pos, float radius) => RemoveTreeColliders(pos, radius, true);

    /// <summary>Radius a tree's removal should test over, from its scale.</summary>
    public static float TreeRadius(float scale) => Math.Clamp(1.1f * scale, DoorDeep, 2.2f);

    /// <summary>Remove the colliders of trees taken out for density. <paramref name="all"/> is every
    /// tree, so a collider goes with the tree nearest to it.</summary>
    public int RemoveForestTrees(IEnumerable<(Vector3 pos, float scale)> removed,
                                 IEnumerable<(Vector3 pos, float scale)> all)
    {
        // Indexes every tree, removed or not, so a collider nearer a kept tree stays.
        IndexTrees(all);
        int n = 0;
        foreach (var (pos, f) in removed)
            n += RemoveTreeColliders(pos, MathF.Max(TreeRadius(f), DensityRadius), false);
        // Accumulates across calls.
        RemovedByDensity += n; return n;
    }
    public int RemovedByDensity { get; private set; }

    /// <summary>Shared tree removal: small world boxes on the tree's column and the small mesh
    /// instances at its foot, unless another tree is nearer to them.</summary>
    private int RemoveTreeColliders(Vector3 pos, float radius, bool felled)
    {
        int n = 0;
        float r2 = radius * radius;
        var hits = new List<int>();
        ForCells(pos.X - radius, pos.Z - radius, pos.X + radius, pos.Z + radius, k =>
        {
            if (!_grid.TryGetValue(k, out var l)) return;
            foreach (var id in l) if (!hits.Contains(id)) hits.Add(id);
        });
        foreach (var id in hits)
        {
            var b = _boxes[id];
            // Only static World boxes are tree colliders.
            if (!b.Alive || b.Entity != 0 || b.Layer != ColLayer.World) continue;
            float ddx = b.Center.X - pos.X, ddz = b.Center.Z - pos.Z;
            // Within the radius, and no larger than 2.5 m across in Radius2D.
            if (ddx * ddx + ddz * ddz > r2 || b.Radius2D > 2.5f) continue;
            if (b.Center.Y < pos.Y - 1f || b.Center.Y > pos.Y + 40f) continue;  // off this tree's column
            if (OtherTreeNearer(b.Center, pos)) continue;  // closer to another tree
            // Only felled boxes are kept by value for RestoreTrees. Density removals are
            // permanent.
            if (felled) _felledBoxes.Add(b);
            _forestRec?.Boxes.Add(id); RemoveBox(id); n++;
        }
        var around = new List<int>();
        InstancesIn(pos.X - radius, pos.Z - radius, pos.X + radius, pos.Z + radius, around);
        foreach (var id in around)
        {
            var mi = _insts[id];
            float ddx = (mi.Min.X + mi.Max.X) * 0.5f - pos.X, ddz = (mi.Min.Z + mi.Max.Z) * 0.5f - pos.Z;
            // a wide instance only goes when it is centred on the trunk, starts at its foot and is not huge
            if (mi.Max.X - mi.Min.X > 5f || mi.Max.Z - mi.Min.Z > 5f)
            {
                // A wide instance must be centred within 0.6 m, start no more than 1 m above the
                // foot, and be at most 40 m across.
                if (ddx * ddx + ddz * ddz > 0.36f || mi.Min.Y > pos.Y + 1f) continue;
                if ((mi.Max.X - mi.Min.X) > 40f || (mi.Max.Z - mi.Min.Z) > 40f) continue;
            }
            // Must lie within the radius, reach the foot, and start within 3 m above it.
            if (ddx * ddx + ddz * ddz > r2 || mi.Max.Y < pos.Y || mi.Min.Y > pos.Y + 3f) continue;
            if (OtherTreeNearer(new Vector3(ddx + pos.X, pos.Y, ddz + pos.Z), pos)) continue;  // closer to another tree
            // Unlinked from the grid only; the instance stays in _insts.
            ForCells(mi.Min.X, mi.Min.Z, mi.Max.X, mi.Max.Z, k =>
            { if (_igrid.TryGetValue(k, out var l)) l.Remove(id); });
            if (felled) _felledInsts.Add(id);
            _forestRec?.Insts.Add(id);
            n++;
        }
        // Foliage is hidden only for felled trees.
        if (felled) { FoliageFelled(pos, true); _felledPlants.Add(pos); }
        return n;
    }

    /// <summary>One line per static box and mesh instance within <paramref name="radius"/>.</summary>
    public List<string> DescribeCollidersAt(Vector3 pos, float radius)
    {
        var lines = new List<string>();
        var hits = new List<int>();
        ForCells(pos.X - radius, pos.Z - radius, pos.X + radius, pos.Z + radius, k =>
        {
            if (!_grid.TryGetValue(k, out var l)) return;
            foreach (var id in l) if (!hits.Contains(id)) hits.Add(id);
        });
        foreach (var id in hits)
        {
            var b = _boxes[id];
            // Static boxes only; entity boxes are left out.
            if (!b.Alive || b.Entity != 0) continue;
            float dx = b.Center.X - pos.X, dz = b.Center.Z - pos.Z;
            if (dx * dx + dz * dz > radius * radius) continue;
            lines.Add($"box half {b.Half.X:F2} x {b.Half.Y:F2} x {b.Half.Z:F2}, {MathF.Sqrt(dx * dx + dz * dz):F2} m off, bottom {b.Bottom - pos.Y:F1} top {b.Top - pos.Y:F1}, layer {b.Layer}");
        }
        var insts = new List<int>();
        InstancesIn(pos.X - radius, pos.Z - radius, pos.X + radius, pos.Z + radius, insts);
        foreach (var id in insts)
        {
            var mi = _insts[id];
            float dx = (mi.Min.X + mi.Max.X) * 0.5f - pos.X, dz = (mi.Min.Z + mi.Max.Z) * 0.5f - pos.Z;
            if (dx * dx + dz * dz > radius * radius) continue;
            lines.Add($"mesh {mi.Mesh}: bounds {mi.Max.X - mi.Min.X:F2} x {mi.Max.Y - mi.Min.Y:F2} x {mi.Max.Z - mi.Min.Z:F2}, {MathF.Sqrt(dx * dx + dz * dz):F2} m off, bottom {mi.Min.Y - pos.Y:F1} top {mi.Max.Y - pos.Y:F1}, layer {mi.Layer}");
        }
        return lines;
    }
}
