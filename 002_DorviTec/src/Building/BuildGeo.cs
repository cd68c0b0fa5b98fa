/*
 * Turns building blocks on a 3 m grid into oriented collision boxes (centre, half extents, yaw)
 * and derives the walking path for stair blocks. Positions are built in building-local space,
 * where cell (I, K, L) has its floor centre at (3I, 3L, 3K). They then pass through
 * BuildingInfo.ToWorld, and each box keeps the building's yaw plus any per-piece rotation.
 * Wall-like pieces go through EdgeBox, which lays a box along an edge slot from EdgeLocal. Stairs
 * use the height grid from BuildRules.StairsHeights when it returns one, and a fixed eight-tread
 * flight otherwise. Parts, StairsLink and StairsEntryDir pick the same branch and rotation, so
 * collision, path and entry direction stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DorviTec.Physics;

namespace DorviTec.Building;

public static class BuildGeo
{
    // Stairs: slab thickness below each step surface.
    public const float StairSlab = 0.45f;

    // Window-bar socket height above the edge base (local y).
    public const float WindowBarsSocketY = 1.0f;

    /// <summary>Box on an edge slot: u0..u1 along the edge, y0..y1 up, t thick across it.</summary>
    private static void EdgeBox(List<Part> res, BuildingInfo b, Block k, float u0, float u1, float y0, float y1, float t)
    {
        // Edge 1 slots run along local z, so u maps to z and the thickness t lies along x; any
        // other edge runs along x with t along z. Example: a Wall on edge 0 of cell (0,0,0) starts
        // at (0,0,1.5) and gets centre (0,1.5,1.5) with half extents (1.5,1.5,0.1).
        var e = EdgeLocal(k);
        Vector3 c, h;
        if (k.Edge == 1)
        {
            c = e + new Vector3(0, (y0 + y1) * 0.5f, (u0 + u1) * 0.5f);
            h = new Vector3(t * 0.5f, (y1 - y0) * 0.5f, (u1 - u0) * 0.5f);
        }
        else
        {
            c = e + new Vector3((u0 + u1) * 0.5f, (y0 + y1) * 0.5f, 0);
            h = new Vector3((u1 - u0) * 0.5f, (y1 - y0) * 0.5f, t * 0.5f);
        }
        // Only the centre is transformed; the half extents stay in the local frame and b.Yaw turns
        // the box as a whole.
        res.Add(new Part { Center = b.ToWorld(c), Half = h, Yaw = b.Yaw });
    }

    /// <summary>Cell interior base in building-local space; one grid unit = a 3 m cell.</summary>
    public static Vector3 CellLocal(int i, int k, int l)
        => new(i * 3f, l * 3f, k * 3f);

    /// <summary>
    /// The diagonal along which a triangular piece halves its cell, as a sign; 0 for a piece that
    /// fills its whole square cell, which every BlockType does.
    /// </summary>
    public static int DiagonalTriangle(byte rot, BlockType t) => 0;

    /// <summary>Edge-slot centre local.</summary>
    public static Vector3 EdgeLocal(Block k) => k.Edge != 1
        ? new Vector3(k.I * 3f, k.L * 3f, k.K * 3f + 1.5f)
        : new Vector3(k.I * 3f + 1.5f, k.L * 3f, k.K * 3f);

    public struct Part { public Vector3 Center, Half; public float Yaw; }

    /// <summary>Box parts for one block. res is reused across calls (caller MUST NOT retain it).</summary>
    public static List<Part> Parts(BuildingInfo b, Block k, List<Part>? res = null)
    {
        // A caller-supplied list is cleared and refilled, so results of an earlier call on the
        // same list are overwritten; a block type with no case returns an empty list.
        res ??= new List<Part>();
        res.Clear();
        var type = k.Type;
        switch (type)
        {
            // Uses layer 0 whatever k.L is, so the 3 m cube spans local y -3..0 under the ground
            // cell.
            case BlockType.Foundation:
                // Wholly BELOW local 0, yaw-rotated like the floor.
                res.Add(new Part { Center = b.ToWorld(CellLocal(k.I, k.K, 0) + new Vector3(0, -1.5f, 0)), Half = new Vector3(1.5f, 1.5f, 1.5f), Yaw = b.Yaw });
                break;
            case BlockType.Floor:
                // The slab's top sits at the cell floor height and its 0.2 m thickness hangs below
                // it.
                res.Add(new Part { Center = b.ToWorld(CellLocal(k.I, k.K, k.L) + new Vector3(0, -0.1f, 0)), Half = new Vector3(1.5f, 0.1f, 1.5f), Yaw = b.Yaw });
                break;
            case BlockType.FloorFrame:
                {
                    var fc = CellLocal(k.I, k.K, k.L) + new Vector3(0, -0.1f, 0);
                    // Narrow perimeter beams only, inset to the 3 m cell edges.
                    res.Add(new Part { Center = b.ToWorld(fc + new Vector3(1.35f, 0, 0)), Half = new Vector3(0.15f, 0.1f, 1.5f), Yaw = b.Yaw });
                    res.Add(new Part { Center = b.ToWorld(fc + new Vector3(-1.35f, 0, 0)), Half = new Vector3(0.15f, 0.1f, 1.5f), Yaw = b.Yaw });
                    // The z-facing beams are only 2.4 m long (half 1.2), so they end where the
                    // x-facing beams begin at |x| = 1.2 and the corners do not overlap.
                    res.Add(new Part { Center = b.ToWorld(fc + new Vector3(0, 0, 1.35f)), Half = new Vector3(1.2f, 0.1f, 0.15f), Yaw = b.Yaw });
                    res.Add(new Part { Center = b.ToWorld(fc + new Vector3(0, 0, -1.35f)), Half = new Vector3(1.2f, 0.1f, 0.15f), Yaw = b.Yaw });
                    break;
                }
            case BlockType.Wall:
                EdgeBox(res, b, k, -1.5f, 1.5f, 0, 3f, 0.2f);
                break;
            case BlockType.LowWall:
                EdgeBox(res, b, k, -1.5f, 1.5f, 0, 1.1f, 0.2f);
                break;
            case BlockType.Doorway:
                // Two jambs and a lintel leave an opening 1.1 m wide (u -0.55..0.55) and 2.25 m
                // high, which DoorPart fills.
                EdgeBox(res, b, k, -1.5f, -0.55f, 0, 3f, 0.2f);
                EdgeBox(res, b, k, 0.55f, 1.5f, 0, 3f, 0.2f);
                EdgeBox(res, b, k, -0.55f, 0.55f, 2.25f, 3f, 0.2f);
                break;
            case BlockType.Window:
                // Two sides, a sill up to 1.1 m and a header from 2.1 m leave a 1.2 m by 1.0 m
                // opening.
                EdgeBox(res, b, k, -1.5f, -0.6f, 0, 3f, 0.2f);
                EdgeBox(res, b, k, 0.6f, 1.5f, 0, 3f, 0.2f);
                EdgeBox(res, b, k, -0.6f, 0.6f, 0, 1.1f, 0.2f);
                EdgeBox(res, b, k, -0.6f, 0.6f, 2.1f, 3f, 0.2f);
                break;
            case BlockType.Stairs:
                {
                    // tf is a row-major tsub by tsub height grid indexed [z * tsub + x]; a null
                    // grid selects the fixed eight-tread flight.
                    var tf = BuildRules.StairsHeights(out int tsub);
                    if (tf != null)
                    {
                        // Ramp slabs: equal-height runs along x merged, each slab StairSlab thick
                        // below its step surface (clamped at the cell floor).
                        var tc = CellLocal(k.I, k.K, k.L);
                        // The grid is turned half a turn beyond the block's quarter-turn rotation;
                        // StairsLink and StairsEntryDir apply the same offset.
                        var tyaw = k.Rot * MathF.PI * 0.5f + MathF.PI;
                        float tCell = 3f / tsub;
                        for (int sz = 0; sz < tsub; sz++)
                        {
                            int sx = 0;
                            while (sx < tsub)
                            {
                                float hy = tf[sz * tsub + sx];
                                // A run grows while each next sample is within 0.03 m of the run's
                                // first height hy, so a gentle slope can merge and the slab uses
                                // hy for all of it.
                                int sx2 = sx + 1;
                                while (sx2 < tsub && MathF.Abs(tf[sz * tsub + sx2] - hy) < 0.03f) sx2++;
                                // Samples at or below 0.05 m count as bare floor and get no box,
                                // but still advance sx.
                                if (hy > 0.05f)
                                {
                                    float topY = MathF.Max(0f, hy - StairSlab);
                                    // Example with tsub 6 (tCell 0.5): a run sx 2..5 at hy 1.2
                                    // gives x centre -1.5 + 3.5 × 0.5 = 0.25, half x 0.75, and y
                                    // from 0.75 to 1.2.
                                    var loc = MathX.RotY(new Vector3(-1.5f + (sx + sx2) * 0.5f * tCell,
                                        (hy + topY) * 0.5f, -1.5f + (sz + 0.5f) * tCell), tyaw);
                                    res.Add(new Part { Center = b.ToWorld(tc + loc),
                                        Half = new Vector3((sx2 - sx) * tCell * 0.5f, (hy - topY) * 0.5f, tCell * 0.5f), Yaw = b.Yaw + tyaw });
                                }
                                sx = sx2;
                            }
                        }
                    }
                    else
                    {
                        // Doorway stair: one slab per tread, from the cell floor up to the tread top.
                        var dc = CellLocal(k.I, k.K, k.L);
                        // Same quarter-turn rotation as the block, without the half-turn added in
                        // the grid branch.
                        var dyaw = k.Rot * MathF.PI * 0.5f;
                        const float dtreadH = 3f / 8.0f;
                        for (int s = 0; s < 8; s++)
                        {
                            // Tread s rises to (s+1) × 0.375 m. The z centre is negated, so tread
                            // 0 sits at z = +1.3125 and the top tread at -1.3125 before rotation.
                            // Each box is solid down to the floor and 90% of the cell width.
                            float z0 = -1.5f + s * 0.375f, yTop = (s + 1) * dtreadH;
                            var loc = MathX.RotY(new Vector3(0, 0, -(z0 + 0.5f * 0.375f)), dyaw);
                            res.Add(new Part { Center = b.ToWorld(dc + new Vector3(loc.X, yTop * 0.5f, loc.Z)), Half = new Vector3(1.5f * 0.9f, yTop * 0.5f, 0.375f * 0.5f), Yaw = b.Yaw + dyaw });
                        }
                    }
                    break;
                }
        }
        return res;
    }

    /// <summary>Traversal link for one stairs block (building-local geometry, same source as Parts).</summary>
    public static ColliderWorld.StairLink StairsLink(BuildingInfo b, Block k, uint entity)
    {
        var loc = CellLocal(k.I, k.K, k.L);
        var run = new System.Collections.Generic.List<Vector3>();
        float yawOff;
        var tf = BuildRules.StairsHeights(out int tsub);
        if (tf != null)
        {
            // Run = step centroids grouped per 0.5 m height band, bottom→top.
            yawOff = k.Rot * MathF.PI * 0.5f + MathF.PI;
            float tCell = 3f / tsub;
            // Keyed by 0.5 m height band; the sorted keys make the waypoints run bottom to top.
            // Example: heights 0.3 and 0.45 share band 0, while 0.6 goes to band 1.
            var agg = new System.Collections.Generic.SortedDictionary<int, (Vector3 Sum, int N)>();
            for (int sz = 0; sz < tsub; sz++) for (int sx = 0; sx < tsub; sx++)
            {
                float h = tf[sz * tsub + sx];
                if (h <= 0.05f) continue;
                int level = (int)System.MathF.Floor(h / 0.5f);
                // Waypoints keep the sample height as y, so each centroid sits on the step
                // surfaces of its band.
                Vector3 lc = new(-1.5f + (sx + 0.5f) * tCell, h,
                    -1.5f + (sz + 0.5f) * tCell);
                agg[level] = agg.TryGetValue(level, out var prev) ? (prev.Sum + lc, prev.N + 1) : (lc, 1);
            }
            foreach (var kv in agg.Values) run.Add(kv.Sum / kv.N);
        }
        else
        {
            // Doorway stair: every second tread.
            yawOff = k.Rot * MathF.PI * 0.5f;
            // p = 0, 2, 4, 6 gives four waypoints at tread tops 0.375, 1.125, 1.875 and 2.625 m,
            // moving toward -z like the treads in Parts.
            for (int p = 0; p < 8; p += 2)
                run.Add(new Vector3(0, (p + 1) * 0.375f, 1.5f - (p + 1) * 0.375f));
        }
        // With no sample above 0.05 m, one point at mid-height over the cell centre is used, which
        // leaves via with length 1 and both directions UnitZ.
        if (run.Count == 0) run.Add(new Vector3(0, 1.5f, 0));
        var via = run.Select(lc => b.ToWorld(loc + MathX.RotY(lc, yawOff))).ToArray();
        // Horizontal unit direction; a near-zero horizontal difference falls back to +Z.
        Vector3 Flat(Vector3 v) => new Vector3(v.X, 0, v.Z).LengthSquared() > 1e-4f
            ? Vector3.Normalize(new Vector3(v.X, 0, v.Z)) : Vector3.UnitZ;
        var dirIn = via.Length > 1 ? Flat(via[1] - via[0]) : Vector3.UnitZ;
        var dirOut = via.Length > 1 ? Flat(via[^1] - via[^2]) : Vector3.UnitZ;
        var cell = b.ToWorld(loc);
        // Bottom and Top extend 1 m past the end waypoints along the flattened first and last
        // segments. They are snapped to the cell floor and to 3 m above it, the next level's
        // floor.
        var bottom = via[0] - dirIn * 1f; bottom.Y = cell.Y;
        var top = via[^1] + dirOut * 1f; top.Y = cell.Y + 3f;
        return new ColliderWorld.StairLink { Entity = entity, Bottom = bottom, Top = top, Via = via };
    }

    /// <summary>Unit XZ direction from the cell centre toward the centroid of the lowest steps, rotated
    /// like Parts() via MathX.RotY.</summary>
    public static Vector2 StairsEntryDir(byte rot)
    {
        var tf = BuildRules.StairsHeights(out int tsub);
        Vector2 acc = default;
        int n = 0;
        if (tf != null)
        {
            // minRun ends as the lowest step height above 0.05 m; cells within 0.4 m of it count
            // as the lowest steps.
            float minRun = float.MaxValue;
            for (int i = 0; i < tf.Length; i++) if (tf[i] > 0.05f) minRun = MathF.Min(minRun, tf[i]);
            float tCell = 3f / tsub;
            for (int z = 0; z < tsub; z++) for (int x = 0; x < tsub; x++)
            {
                if (tf[z * tsub + x] <= 0.05f) continue;
                if (tf[z * tsub + x] >= minRun + 0.4f) continue;
                acc += new Vector2(-1.5f + (x + 0.5f) * tCell, -1.5f + (z + 0.5f) * tCell);
                n++;
            }
        }
        // With no height grid, or no step above 0.05 m, the direction is taken toward local +z,
        // the low end of the doorway flight before rotation.
        if (n == 0) acc = new Vector2(0, 1.5f);
        else acc /= n;
        var v = MathX.RotY(new Vector3(acc.X, 0, acc.Y), rot * MathF.PI / 2f + (tf != null ? MathF.PI : 0f));
        var d = new Vector2(v.X, v.Z);
        // An average that lands on the cell centre returns (0, 1).
        return d.LengthSquared() > 1e-6f ? Vector2.Normalize(d) : new Vector2(0, 1);
    }

    /// <summary>Window bar boxes on a window edge; res is reused across calls.</summary>
    public static List<Part> WindowBarParts(BuildingInfo b, Block window, bool metal, List<Part>? res = null)
    {
        res ??= new List<Part>();
        res.Clear();
        // Each tuple gives a centre and half size along the edge and above the socket, with y
        // offset by WindowBarsSocketY. Example: the first wood bar spans y 1.0 + 0.643 ∓ 0.5555,
        // about 1.0875..2.1985.
        foreach (var (x, halfX, y, halfY, thick) in metal ? MetalBarBoxes : WoodBarBoxes)
            EdgeBox(res, b, window, x - halfX, x + halfX, WindowBarsSocketY + y - halfY, WindowBarsSocketY + y + halfY, thick);
        return res;
    }

    /// <summary>Single panel covering the whole window-bars frame.</summary>
    public static Part WindowBarsPanel(BuildingInfo b, Block window)
    {
        // A fresh list is used per call, and Part is a struct returned by value, so the result
        // does not depend on any shared list.
        var tmp = new List<Part>();
        EdgeBox(tmp, b, window, -1.05f, 1.05f, 1.03f, 2.27f, 0.16f);
        return tmp[0];
    }

    /// <summary>Door leaf box filling the doorway opening.</summary>
    public static Part DoorPart(BuildingInfo b, Block doorway)
    {
        // A centre 1.1 m up with half height 1.1 gives a leaf from the floor to 2.2 m, 1.1 m wide
        // and 0.08 m thick, inside the Doorway opening from Parts.
        var c = EdgeLocal(doorway) + new Vector3(0, 1.1f, 0);
        var h = doorway.Edge == 1 ? new Vector3(0.04f, 1.1f, 0.55f) : new Vector3(0.55f, 1.1f, 0.04f);
        return new Part { Center = b.ToWorld(c), Half = h, Yaw = b.Yaw };
    }

    // Bar boxes: (x along the edge, half x, y above the socket, half y, thickness).
    private static readonly (float X, float HalfX, float Y, float HalfY, float Thick)[] WoodBarBoxes =
    {
        (0.525f, 0.02f, 0.643f, 0.5555f, 0.04f),
        (-0.525f, 0.02f, 0.643f, 0.5555f, 0.04f),
        (-0.003f, 0.02f, 0.643f, 0.5555f, 0.04f),
        (-0.003f, 1.037f, 0.648f, 0.02f, 0.04f),
        (-0.003f, 1.037f, 0.065f, 0.0375f, 0.09f),
        (-0.003f, 1.037f, 1.227f, 0.0375f, 0.09f),
        (1.069f, 0.0345f, 0.65f, 0.616f, 0.09f),
        (-1.072f, 0.0345f, 0.65f, 0.616f, 0.09f),
    };

    /// <summary>
    /// Same tuple layout as WoodBarBoxes, with thinner uprights.
    /// </summary>
    private static readonly (float X, float HalfX, float Y, float HalfY, float Thick)[] MetalBarBoxes =
    {
        (0.526f, 0.0135f, 0.643f, 0.5555f, 0.027f),
        (-0.527f, 0.0135f, 0.643f, 0.5555f, 0.027f),
        (0.003f, 0.0135f, 0.643f, 0.5555f, 0.027f),
        (-0.003f, 1.037f, 0.648f, 0.019f, 0.032f),
        (-0.003f, 1.037f, 0.066f, 0.0395f, 0.09f),
        (-0.003f, 1.037f, 1.23f, 0.035f, 0.09f),
        (1.068f, 0.0355f, 0.65f, 0.616f, 0.09f),
        (-1.07f, 0.036f, 0.65f, 0.616f, 0.09f),
    };
}
