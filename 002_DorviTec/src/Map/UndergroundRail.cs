/*
 * Sorts tunnel prefab paths into rail, way-down and entrance pieces, and decides with depth
 * hysteresis when a body counts as underground. Openings turns each piece's name and yaw into exit
 * bit flags. SightLine uses those flags, kept in a list parallel to the piece origins, to walk
 * straight runs of connected pieces on the 216 m grid outward from the piece under the body. Zone
 * gathers one monument's deep pieces through Add, after which Contains, Dry and OverColumn answer
 * point and box queries against them.
 */
using System;
using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// Подземка — та же геометрия, что в DorviTec.cs плагина: флаги выходов,
/// сетка кусков, SightLine, поворот 90° меняет выходы.
/// </summary>
public static class UndergroundRail
{
    /// <summary>Уже 5 м под рельефом = движение по тоннелю. 3 — гистерезис на выходе.</summary>
    public const float ShowDepth = 5f, HideDepth = 3f, DrawDistance = 300f;
    /// <summary>
    /// A Rail or WayDown piece counts only when its origin lies more than 8 m below the terrain
    /// height given for it.
    /// </summary>
    public const float DeepUnder = 8f;
    /// <summary>Полуширина ячейки rail-сетки.</summary>
    public const float CellHalf = 108f;
    /// <summary>
    /// A cell extends 30 m above the piece origin and 12 m below it; CellBox, PieceAt and
    /// Zone.Contains all use this vertical band.
    /// </summary>
    public const float CellUp = 30f, CellDown = 12f;
    /// <summary>Шаг ячейки подземки: SightLine задаёт выходам полупитч 108.</summary>
    public const float Grid = 216f;
    /// <summary>Дальность взгляда вдоль тоннеля, м.</summary>
    public const float SightDistance = 3000f;
    /// <summary>
    /// These are single bits, so they combine: 12 is North|South and 3 is East|West, the values
    /// Openings uses for straight pieces.
    /// </summary>
    public const byte East = 1, West = 2, North = 4, South = 8;
    /// <summary>Полоса поверхности тоннельного кольца: включение на 20 м ниже рельефа,
    /// выключение — выше 16 м (как у ShowDepth/HideDepth).</summary>
    public const float SurfaceOffDepth = 20f, SurfaceOnDepth = 16f;

    /// <summary>
    /// Classify returns None for any path outside the tunnel autospawn folders.
    /// </summary>
    public enum Kind : byte { None, Rail, WayDown, Entrance }

    /// <summary>Prefab заведён в tunnels/autospawn: Rail гейтится, остальное детерминированные дыры.</summary>
    public static Kind Classify(string path)
    {
        if (string.IsNullOrEmpty(path)) return Kind.None;
        // The match must start with "tunnel", so only groups such as "tunnel-link" or
        // "tunnel-straight" get past this check.
        var at = path.IndexOf("/autospawn/tunnel", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return Kind.None;

        // start points at the group folder name right after "/autospawn/".
        var start = at + "/autospawn/".Length;
        // A path with no slash after the group has no folder to classify and gives None.
        var end = path.IndexOf('/', start);
        if (end < 0) return Kind.None;

        var group = path.AsSpan(start, end - start);
        // The prefixes are tested in order; for example, ".../autospawn/tunnel-link/x.prefab" has
        // group "tunnel-link" and gives WayDown.
        if (group.StartsWith("tunnel-entrance", StringComparison.OrdinalIgnoreCase)) return Kind.Entrance;
        if (group.StartsWith("tunnel-link", StringComparison.OrdinalIgnoreCase) ||
            group.StartsWith("tunnel-upwards", StringComparison.OrdinalIgnoreCase))
            return Kind.WayDown;

        // Any other tunnel group, whatever its suffix, is treated as Rail.
        return Kind.Rail;
    }

    /// <summary>
    /// Only Rail pieces deeper than DeepUnder are gated; shallow ones are ignored.
    /// </summary>
    public static bool Gated(string path, float originY, float terrainY) =>
        Classify(path) == Kind.Rail && originY < terrainY - DeepUnder;

    /// <summary>
    /// This uses the same depth test as Gated, but for WayDown pieces.
    /// </summary>
    public static bool DeepWayDown(string path, float originY, float terrainY) =>
        Classify(path) == Kind.WayDown && originY < terrainY - DeepUnder;

    /// <summary>
    /// Один шаг гистерезиса: глубже ShowDepth под рельефом — показать; выше HideDepth — спрятать.
    /// terrainY — рельеф над коридором, не пол тоннеля.
    /// </summary>
    public static bool Step(bool shown, float bodyY, float terrainY)
    {
        // A shown state stays shown while the body is more than 3 m under the terrain. With
        // terrain at 100, shown holds down to a body Y just below 97.
        if (shown)
            return bodyY < terrainY - HideDepth;

        // A hidden state becomes shown only at 5 m or deeper. With terrain at 100, a body at 96
        // stays hidden, so states in the 95 to 97 band do not flicker.
        return bodyY <= terrainY - ShowDepth;
    }

    public static float DistanceToBox(Vector3 p, Vector3 min, Vector3 max)
    {
        // On each axis the gap is positive outside the box and zero inside, so a point inside the
        // box is at distance 0.
        var dx = MathF.Max(MathF.Max(min.X - p.X, 0f), p.X - max.X);
        var dy = MathF.Max(MathF.Max(min.Y - p.Y, 0f), p.Y - max.Y);
        var dz = MathF.Max(MathF.Max(min.Z - p.Z, 0f), p.Z - max.Z);
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Коробка пробы ячейки.</summary>
    public static (Vector3 Min, Vector3 Max) CellBox(Vector3 origin) =>
        (origin - new Vector3(CellHalf, CellDown, CellHalf), origin + new Vector3(CellHalf, CellUp, CellHalf));

    /// <summary>
    /// This is true when the body is within 300 m of the box, or anywhere inside it.
    /// </summary>
    public static bool InRange(Vector3 body, Vector3 min, Vector3 max) =>
        DistanceToBox(body, min, max) <= DrawDistance;

    /// <summary>
    /// Выходы куска из имени prefab'а с учётом поворота (шаг 90°).
    /// Неизвестное имя — 0.
    /// </summary>
    public static byte Openings(string path, float yawDeg)
    {
        if (string.IsNullOrEmpty(path)) return 0;
        // The name runs from just after the last slash up to the extension.
        var slash = path.LastIndexOf('/') + 1;
        var dot = path.LastIndexOf('.');
        // If there is no dot after the last slash, the name runs to the end of the path.
        if (dot <= slash) dot = path.Length;
        var name = path.Substring(slash, dot - slash).ToLowerInvariant();

        byte o;
        // A plain intersection opens all four ways. A "-n" or "-s" suffix makes a T of East and
        // West plus that side, and "-n" is tested first.
        if (name.StartsWith("intersection"))
        {
            o = East | West | North | South;
            if (name.Contains("-n") || name.Contains("-s")) o = (byte)(West | East | (name.Contains("-n") ? North : South));
            else if (name.Contains("-e") || name.Contains("-w")) o = (byte)(North | South | (name.Contains("-e") ? East : West));
        }
        else if (name.StartsWith("curve-") && name.Length >= 8)
        {
            o = 0;
            foreach (var c in name.AsSpan(6, 2))
                o |= (c == 'n') ? North : (c == 's') ? South : (c == 'e') ? East : (c == 'w') ? West : (byte)0;
        }
        else if (name.Contains("-sn") || name.Contains("-ns")) o = 12;
        else if (name.Contains("-we") || name.Contains("-ew")) o = 3;
        else return 0;

        // Yaw is rounded to quarter turns and wrapped into 0..3, also for negative values: -90
        // gives -1, which wraps to 3.
        var quarter = ((int)MathF.Round(yawDeg / 90f) % 4 + 4) % 4;
        // Each quarter turn maps N to E, E to S, S to W and W to N, so a straight North|South (12)
        // turned once becomes East|West (3).
        for (int i = 0; i < quarter; i++)
            o = (byte)((((o & North) != 0) ? East : 0)
                | (((o & East) != 0) ? South : 0)
                | (((o & South) != 0) ? West : 0)
                | (((o & West) != 0) ? North : 0));

        return o;
    }

    /// <summary>
    /// North points to -Z. Any value other than East, West or North, including South, maps to +Z.
    /// </summary>
    private static Vector3 Dir(byte side) => side switch
    {
        East => new(1, 0, 0), West => new(-1, 0, 0),
        North => new(0, 0, -1), _ => new(0, 0, 1),
    };

    /// <summary>
    /// Any value other than East, West or South maps to North.
    /// </summary>
    private static byte Opposite(byte side) => side switch
    {
        East => West, West => East, North => South, _ => North,
    };

    /// <summary>Индекс ближайшего по XZ куска, чья ячейка содержит тело; -1 — нет такого.</summary>
    public static int PieceAt(System.Collections.Generic.IReadOnlyList<Vector3> origins, Vector3 body)
    {
        // With an empty list, or no cell that holds the body, the result stays -1.
        var best = -1;
        var bestSq = float.MaxValue;
        for (int i = 0; i < origins.Count; i++)
        {
            var o = origins[i];
            var dx = MathF.Abs(body.X - o.X);
            var dz = MathF.Abs(body.Z - o.Z);
            // The horizontal tolerance is CellHalf plus 1 m, which is looser than Zone.Contains.
            if (dx > CellHalf + 1f || dz > CellHalf + 1f) continue;
            if (body.Y < o.Y - CellDown || body.Y > o.Y + CellUp) continue;

            var sq = dx * dx + dz * dz;
            // The strict comparison means a tie keeps the lower index.
            if (sq < bestSq) { bestSq = sq; best = i; }
        }

        return best;
    }

    /// <summary>
    /// Прямые линии по открытым выходам от куска под телом, пока соседи стыкуются.
    /// Флаги <paramref name="open"/> — из <see cref="Openings"/>.
    /// </summary>
    public static void SightLine(System.Collections.Generic.IReadOnlyList<Vector3> origins,
                                 System.Collections.Generic.IReadOnlyList<byte> open,
                                 Vector3 body, float maxDist, System.Collections.Generic.List<int> into)
    {
        // into is cleared first, so a body outside every cell leaves it empty.
        into.Clear();
        var start = PieceAt(origins, body);
        if (start < 0) return;
        into.Add(start);

        // open must have the same order and length as origins, because start and i index both
        // lists.
        foreach (var side in new byte[] { East, West, North, South })
        {
            if ((open[start] & side) == 0) continue;
            var dir = Dir(side);
            var index = start;

            // With maxDist 3000 the walk stops at step 14, since 14*216-108 is 2916 and step 15
            // would give 3132.
            for (int step = 1; step * Grid - CellHalf <= maxDist; step++)
            {
                // The next expected origin is one grid step from the actual origin of the current
                // piece, not from the start piece.
                var next = origins[index] + dir * Grid;
                var found = -1;
                for (int i = 0; i < origins.Count; i++)
                {
                    var o = origins[i];
                    // A neighbour counts when it is within 24 m of the expected spot on every
                    // axis.
                    if (MathF.Abs(o.X - next.X) >= 24f || MathF.Abs(o.Z - next.Z) >= 24f || MathF.Abs(o.Y - next.Y) >= 24f) continue;
                    // The neighbour must open back toward the current piece, otherwise the two
                    // pieces do not join. The first piece that matches is taken.
                    if ((open[i] & Opposite(side)) == 0) continue;
                    found = i; break;
                }

                if (found < 0) break;
                // A piece reached from two directions is listed once.
                if (!into.Contains(found)) into.Add(found);
                // The neighbour is added even when its exits turn away, but the walk in this
                // direction stops there.
                if ((open[found] & side) == 0) break;
                index = found;
            }
        }
    }

    /// <summary>
    /// Шаг полосы поверхности с гистерезисом; вне сети тоннелей — всегда false.
    /// </summary>
    public static bool SurfaceStep(bool hidden, float bodyY, float terrainY, bool inNetwork)
    {
        // Outside the network this returns false, whatever the previous state was.
        if (!inNetwork) return false;
        // A shown surface is hidden once the body is 20 m or more below the terrain.
        if (!hidden) return bodyY <= terrainY - SurfaceOffDepth;
        // A hidden surface stays hidden while the body is more than 16 m below, so the state does
        // not flip in the band between 16 and 20 m.
        return bodyY < terrainY - SurfaceOnDepth;
    }

    /// <summary>
    /// Зона подземки одного монумента: куски rail/way/upwards и колонны шахт.
    /// </summary>
    public sealed class Zone
    {
        public int RailPieces => _rail.Count;
        public bool Any => _rail.Count > 0;

        public void Add(string path, Vector3 pos, float terrainY)
        {
            // Upwards pieces go into _up at any depth, and this does not stop them from also being
            // added to _way below.
            if (Classify(path) == Kind.WayDown
                && path.Contains("/tunnel-upwards/", StringComparison.OrdinalIgnoreCase))
                _up.Add(pos);

            // Deep Rail pieces go into _rail, and deep WayDown pieces go into _way. Shallow pieces
            // and Entrance pieces are left out of both.
            if (Gated(path, pos.Y, terrainY)) _rail.Add(pos);
            else if (DeepWayDown(path, pos.Y, terrainY))
            {
                _way.Add(pos);
                // Только stairwell даёт колонну шахты; link/upwards — без неё.
                if (path.Contains("stairwell", StringComparison.OrdinalIgnoreCase))
                {
                    var xz = new System.Numerics.Vector2(pos.X, pos.Z);
                    var near = false;
                    foreach (var c in _cols)
                    {
                        // Stairwells whose XZ positions are within 2 m of each other, a squared
                        // distance under 4, share one column.
                        if (System.Numerics.Vector2.DistanceSquared(c, xz) < 4f) { near = true; break; }
                    }

                    if (!near) _cols.Add(xz);
                }
            }
        }

        /// <summary>Колонны шахт (stairwell): их XZ.</summary>
        private readonly System.Collections.Generic.List<System.Numerics.Vector2> _cols =
            new System.Collections.Generic.List<System.Numerics.Vector2>();
        public System.Collections.Generic.IReadOnlyList<System.Numerics.Vector2> Columns => _cols;

        /// <summary>Коробка задевает колонну: XZ-AABB, расширенный на ColumnRadius.</summary>
        public bool OverColumn(float minX, float minZ, float maxX, float maxZ)
        {
            // The box is widened by 18 m on each side, and the strict comparisons leave a column
            // exactly on the widened edge outside.
            foreach (var xz in _cols)
            {
                if (xz.X > minX - ColumnRadius && xz.X < maxX + ColumnRadius
                    && xz.Y > minZ - ColumnRadius && xz.Y < maxZ + ColumnRadius) return true;
            }

            return false;
        }

        public bool Contains(Vector3 body)
        {
            foreach (var u in _up)
            {
                // The exclusion around an upwards piece is checked first, so it overrides any rail
                // or way match.
                if (MathF.Abs(body.X - u.X) < 258f && MathF.Abs(body.Z - u.Z) < 258f) return false;
            }

            foreach (var r in _rail)
            {
                // The box matches CellBox: 108 m half-width, 12 m below the origin and 30 m above
                // it.
                if (MathF.Abs(body.X - r.X) > CellHalf) continue;
                if (MathF.Abs(body.Z - r.Z) > CellHalf) continue;
                if (body.Y < r.Y - CellDown || body.Y > r.Y + CellUp) continue;

                return true;
            }

            foreach (var w in _way)
            {
                // A way piece counts within a 50 m horizontal radius, at any height above 20 m
                // below its origin.
                var dx = body.X - w.X;
                var dz = body.Z - w.Z;
                if (dx * dx + dz * dz > 50f * 50f) continue;
                if (body.Y > w.Y - SurfaceOffDepth) return true;
            }

            return false;
        }

        /// <summary>Есть ли сухое место у точки — у пола rail- или WayDown-куска.</summary>
        public bool Dry(Vector3 p)
        {
            foreach (var r in _rail)
            {
                if (MathF.Abs(p.X - r.X) > CellHalf) continue;
                if (MathF.Abs(p.Z - r.Z) > CellHalf) continue;
                // Near rail, the dry band runs from 2 m below the origin to 12 m above it.
                if (p.Y < r.Y - 2f || p.Y > r.Y + DryUp) continue;

                return true;
            }

            foreach (var w in _way)
            {
                // Near a way piece the radius is 25 m, and the band reaches 2 m further up than
                // for rail, to 14 m above the origin.
                var dx = p.X - w.X;
                var dz = p.Z - w.Z;
                if (dx * dx + dz * dz > DryWayRadius * DryWayRadius) continue;
                if (p.Y < w.Y - 2f || p.Y > w.Y + DryUp + 2f) continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// These lists are filled only by Add, which is the only way to populate a Zone.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> _rail =
            new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<Vector3> _way =
            new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<Vector3> _up =
            new System.Collections.Generic.List<Vector3>();

        public const float WayRadius = 50f;

        /// <summary>Порог портала.</summary>
        public const float Portal = 150f;

        /// <summary>Полу-сторона колонны шахты под XZ-AABB ячейки.</summary>
        public const float ColumnRadius = 18f;

        /// <summary>Сухая полоса у пола: вверх DryUp, вниз DryDown, радиус у WayDown.</summary>
        public const float DryUp = 12f, DryDown = 2f, DryWayRadius = 25f;
    }
}
