/*
 * Places prefab collider sets that follow an entity, and moves them when the entity moves. Boxes
 * are removed and re-added at every placement. Mesh instances and ladders are created on the first
 * placement only, and later placements move them in place, using the slots remembered in the
 * MovingSet. A prefab's meshes are appended to Meshes once per PrefabColliders object and shared
 * through a stored base index. RemoveMovingSet undoes a placement: it drops the boxes, takes the
 * instances out of the grid and parks the ladders far below.
 */
using System.Numerics;

namespace DorviTec.Physics;

public sealed partial class ColliderWorld
{
    public bool HasMovingSet(uint entity) => _movingSets.ContainsKey(entity);

    /// <summary>World transform for a position and yaw.</summary>
    public static Matrix4x4 PoseMatrix(Vector3 pos, float yaw)
    {
        var right = MathX.FlatRight(yaw);
        var forward = MathX.FlatForward(yaw);
        // Rows are right, up, negated forward and translation. With System.Numerics row vectors,
        // local +X maps to right and local -Z maps to forward.
        return new Matrix4x4(right.X, 0f, right.Z, 0f,
                             0f, 1f, 0f, 0f,
                             -forward.X, 0f, -forward.Z, 0f,
                             pos.X, pos.Y, pos.Z, 1f);
    }

    /// <summary>Place a prefab collider set at a world pose: its boxes, mesh instances and ladders.
    /// Re-placing the same set moves its instances and ladders rather than adding them again.</summary>
    public void PlaceMovingSet(uint entity, PrefabColliders data, Vector3 pos, float yaw)
    {
        if (data == null || entity == 0) return;
        bool first = false;
        // An unknown entity, or a change of prefab data, starts a fresh set. An existing set is
        // removed first, so its instances leave the grid.
        if (!_movingSets.TryGetValue(entity, out var set) || set.Data != data)
        {
            if (set != null) RemoveMovingSet(entity);
            set = new MovingSet { Data = data };
            // A given prefab data appends its meshes to Meshes only once. Later entities using it
            // reuse the same base index.
            if (!_movingMeshBase.TryGetValue(data, out set.MeshBase))
            {
                _movingMeshBase[data] = set.MeshBase = Meshes.Count;
                Meshes.AddRange(data.Meshes);
            }
            _movingSets[entity] = set;
            first = true;
        }
        else if (set.Pos == pos && set.Yaw == yaw && HasEntity(entity)) return;
        var m = PoseMatrix(pos, yaw);
        // Boxes are always rebuilt at the new pose. RemoveEntity also drops any portal and stairs
        // registered for this entity.
        RemoveEntity(entity);
        foreach (var (center, half, localYaw) in data.YawBoxes)
            Add(Box.Make(Vector3.Transform(center, m), half, PoseYaw(localYaw, m), entity,
                         ColLayer.World));
        if (first)
        {
            foreach (var (mi, xf) in data.Instances)
            {
                int at = _insts.Count;
                AddMeshInstance(set.MeshBase + mi, xf * m, ColLayer.World);
                // Stores -1 when AddMeshInstance added nothing (empty mesh, singular transform or
                // non-finite bounds). This keeps Insts aligned by index with data.Instances for
                // later moves.
                set.Insts.Add(_insts.Count > at ? at : -1);
            }
        }
        else
            for (int i = 0; i < set.Insts.Count; i++)
                if (set.Insts[i] >= 0) MoveMeshInstance(set.Insts[i], data.Instances[i].Item2 * m);
        for (int i = 0; i < data.Ladders.Count; i++)
        {
            var (c, half, localYaw) = data.Ladders[i];
            var box = Box.Make(Vector3.Transform(c, m), half, PoseYaw(localYaw, m), 0, 0);
            // The first placement appends the ladder and remembers its slot. Later placements
            // overwrite that same slot.
            if (first) { set.Ladders.Add(_ladders.Count); _ladders.Add(box); }
            else _ladders[set.Ladders[i]] = box;
        }
        set.Pos = pos; set.Yaw = yaw;
    }

    /// <summary>Take a moving set out: its boxes, its instances from the grid, and its ladders parked far below.</summary>
    public void RemoveMovingSet(uint entity)
    {
        if (!_movingSets.Remove(entity, out var set)) return;
        RemoveEntity(entity);
        foreach (var id in set.Insts)
            if (id >= 0) UnseatMeshInstance(id);
        foreach (var i in set.Ladders)
            _ladders[i] = Box.Make(new Vector3(0f, -1e6f, 0f), new Vector3(0.01f), 0f, 0, 0);
    }

    private static float PoseYaw(float localYaw, in Matrix4x4 pose)
    {
        // Rotates the local heading direction (cos, 0, -sin) through the pose and reads it back
        // with the matching atan2. Scale and translation drop out, and no angle wrapping is
        // needed.
        var d = Vector3.TransformNormal(new Vector3(MathF.Cos(localYaw), 0f, -MathF.Sin(localYaw)), pose);
        return MathF.Atan2(-d.Z, d.X);
    }

    /// <summary>Take instance <paramref name="id"/> out of the spatial grid.</summary>
    private void UnseatMeshInstance(int id)
    {
        var mi = _insts[id];
        // Removes the id from the cells covered by the instance's current bounds. The stored
        // bounds must be the ones it was seated with.
        ForCells(mi.Min.X, mi.Min.Z, mi.Max.X, mi.Max.Z, k =>
        { if (_igrid.TryGetValue(k, out var l)) l.Remove(id); });
    }

    /// <summary>Re-seat instance <paramref name="id"/> at a new world transform.</summary>
    private void MoveMeshInstance(int id, Matrix4x4 toWorld)
    {
        // A singular transform leaves the instance where it was, still seated.
        if (Matrix4x4.Invert(toWorld, out var modelInverse) is false) { return; }
        UnseatMeshInstance(id);
        var mi = _insts[id];
        var m = Meshes[mi.Mesh];
        var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
        // New world bounds are the min and max of the eight transformed corners of the mesh's
        // local box.
        for (int i = 0; i < 8; i++)
        {
            var p = new Vector3((i & 1) != 0 ? m.Max.X : m.Min.X,
                                (i & 2) != 0 ? m.Max.Y : m.Min.Y,
                                (i & 4) != 0 ? m.Max.Z : m.Min.Z);
            var w = Vector3.Transform(p, toWorld);
            min = Vector3.Min(min, w); max = Vector3.Max(max, w);
        }
        mi.ToWorld = toWorld; mi.ToLocal = modelInverse; mi.Min = min; mi.Max = max;
        _insts[id] = mi;
        // The top only ever rises, so moving down leaves TopY at the older, higher value.
        NoteTop(max.Y);
        ForCells(min.X, min.Z, max.X, max.Z, k =>
        {
            if (!_igrid.TryGetValue(k, out var l)) _igrid[k] = l = new List<int>(4);
            l.Add(id);
        });
    }
}
