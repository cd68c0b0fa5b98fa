using System.Diagnostics;
using System.Numerics;
using DorviTec.Map;
using DorviTec.Vehicles;

namespace DorviTec.Physics;

/// <summary>
/// What can the server's own player physics actually walk to? A grid flood-fill over the collider
/// world, using the ground height, step limit, body blocking and eye-line checks applied to players.
/// Every cell it reports is somewhere a body can stand. Anything the colliders block already counts
/// as an obstacle.
///
/// Ladders are crossed as flood edges: from near one end of a ladder the search steps off at the
/// other end.
/// </summary>
public sealed class WalkReach
{
    public const float Cell = 1f;
    /// <summary>
    /// Most a body may drop per half-move, so one move between neighbouring cells can descend up to
    /// 2 × 0.7 = 1.4m.
    /// </summary>
    public const float Step = 0.7f;
    public const float BodyR = 0.3f;

    private readonly ColliderWorld _w;
    private readonly Func<Vector3, bool> _isOpen;
    private readonly List<Box> _s = new();              // GroundHeight's scratch list
    private readonly List<(Vector3 b, Vector3 t)> _ladders;
    /// <summary>
    /// 1 marks a cell proven connected, 2 a cell whose search ended without reaching one.
    /// </summary>
    private readonly Dictionary<long, byte> _known = new();
    public readonly List<Vector3> Cells = new();        // every reachable cell found

    public WalkReach(ColliderWorld w, Func<Vector3, bool> isOpen, Vector2 ladderCentre, float ladderRadius)
    {
        _w = w; _isOpen = isOpen;
        _ladders = new();
        foreach (var c in w.Ladders)
        {
            var b = c;
            // Only ladders whose centre lies within ladderRadius of ladderCentre in the XZ plane
            // are used as flood edges.
            if (Vector2.Distance(new Vector2(b.Center.X, b.Center.Z), ladderCentre) < ladderRadius)
                _ladders.Add((new Vector3(b.Center.X, b.Bottom, b.Center.Z), new Vector3(b.Center.X, b.Top, b.Center.Z)));
        }
    }

    /// <summary>
    /// Packs grid x and z with height in half-metre steps, so stacked floors over one cell get
    /// separate keys. Keys stay distinct while ix and iz + 1000000 fit in 21 bits and round(y*2) +
    /// 50000 fits in 17 (0..131071); e.g. y = 10.2 gives 20 + 50000 = 50020.
    /// </summary>
    private static long Key(int ix, int iz, float y) =>
        ((long)(ix + 1000000) << 38) | ((long)(iz + 1000000) << 17) | (uint)((int)MathF.Round(y * 2f) + 50000);
    private static int I(float v) => (int)MathF.Round(v / Cell);

    // Instrumented so the run can tell us what is failing and by how much.
    public int Searches, Visited;
    /// <summary>
    /// Static, so these failure counts add up across every instance.
    /// </summary>
    public static int FailH, FailW, FailF, FailL;
    public double Ms;
    public static bool Debug;

    /// Nothing blocks the body column from 0.5m to 1.7m above `p`, neither boxes nor mesh.
    public bool Fits(Vector3 p) =>
        !BradleyPatrol.BoxBlocks(_w, p, p.Y + 0.5f, p.Y + 1.7f, BodyR, _s)
        && !_w.MeshBlocks(p, p.Y + 0.5f, p.Y + 1.7f, BodyR);
    /// <summary>
    /// Dry when the water surface lies less than 1m above the feet.
    /// </summary>
    private bool Dry(Vector3 p) =>
        _w.Map.WaterLevel(p.X, p.Z) < p.Y + 1f;

    /// The grid cell under `p`, at its `GroundHeight`, or null if that ground is more than 1m
    /// above or below `p`.
    public Vector3? Snap(Vector3 p)
    {
        // Rounds to the 1m grid, e.g. x = 12.6 snaps to 13.
        float x = I(p.X) * Cell, z = I(p.Z) * Cell;
        float y = _w.GroundHeight(x, z, BodyR, p.Y + 0.6f, _s);
        return MathF.Abs(y - p.Y) <= 1f ? new Vector3(x, y, z) : null;
    }

    /// Where to step off at a ladder's end.
    static readonly (float, float)[] LadderOff =
        { (0, 0), (1.1f, 0), (-1.1f, 0), (0, 1.1f), (0, -1.1f) };
    static readonly (int dx, int dz)[] Dirs = { (1, 0), (-1, 0), (0, 1), (0, -1) };
    static readonly float[] Sides = { 0, 0.35f, -0.35f };

    /// <summary>
    /// Flood from a cell. Returns true if the search reached a cell already known to be connected,
    /// or one `_isOpen` accepts; every cell it visited is then added to the known set and to `Cells`.
    /// A search that ends without that marks all its cells as closed, so later searches skip them.
    ///
    /// When more than `cap` cells have been seen the search stops; `capIsOpen` is then the answer,
    /// and nothing is remembered as closed.
    /// </summary>
    public bool Connected(Vector3 p, int cap = 600, bool capIsOpen = true)
    {
        var snap = Snap(p);
        // A start with no ground within 1m gives false and caches nothing.
        if (snap is not { } start) return false;
        long k0 = Key(I(start.X), I(start.Z), start.Y);
        // A cache hit returns without counting a search or adding to Ms.
        if (_known.TryGetValue(k0, out var cached)) return cached == 1;
        var sw = Stopwatch.StartNew();
        Searches++;

        var seen = new Dictionary<long, Vector3> { [k0] = start };
        var q = new Queue<Vector3>();
        q.Enqueue(start);
        void Try(Vector3 from, Vector3 to)
        {
            long key = Key(I(to.X), I(to.Z), to.Y);
            if (seen.ContainsKey(key))
                return;
            // Cells closed by an earlier failed search are never queued again.
            if (_known.TryGetValue(key, out var t) && t == 2)
                return;
            seen[key] = to;
            q.Enqueue(to);
        }
        bool found = false, capped = false;

        while (q.Count > 0)
        {
            var k = q.Dequeue();
            Visited++;
            long kk = Key(I(k.X), I(k.Z), k.Y);
            // The goal is tested when a cell leaves the queue, so the start cell itself can
            // satisfy it.
            if ((_known.TryGetValue(kk, out var t) && t == 1) || _isOpen(k)) { found = true; break; }
            // The cap counts cells queued so far, not cells dequeued.
            if (seen.Count > cap) { capped = true; found = capIsOpen; break; }

            int ix = I(k.X), iz = I(k.Z);
            // For each direction try straight, then shifted 0.35m to either side across the move;
            // the shift still rounds to the same grid cell, and only the first side passing every
            // check is kept.
            foreach (var (dx, dz) in Dirs)
                foreach (float side in Sides)
                {
                    float px = (ix + dx) * Cell + dz * side, pz = (iz + dz) * Cell + dx * side;
                    // Ground halfway between the two cells, then at the target cell.
                    float hy = _w.GroundHeight(
                        (k.X + px) / 2f, (k.Z + pz) / 2f, BodyR, k.Y + 0.525f, _s);
                    if (hy < k.Y - Step) { FailH++; continue; }
                    float y = _w.GroundHeight(px, pz, BodyR, hy + 0.525f, _s);
                    if (y < hy - Step) { FailH++; continue; }
                    var cell = new Vector3(px, y, pz);
                    // The target is already in this search, so no other side offset can add
                    // anything.
                    if (seen.ContainsKey(Key(ix + dx, iz + dz, y))) break;
                    if (!Dry(cell)) { FailW++; continue; }
                    if (!Fits(cell)) { FailF++; if (Debug) Console.WriteLine($"   fits fail {cell}"); continue; }
                    // Eye line at 0.9m and 1.5m above the higher of the two cells.
                    float hz0 = MathF.Max(k.Y, y);
                    if (!_w.LineOfSight(new Vector3(k.X, hz0 + 0.9f, k.Z), new Vector3(px, hz0 + 0.9f, pz))
                     || !_w.LineOfSight(new Vector3(k.X, hz0 + 1.5f, k.Z), new Vector3(px, hz0 + 1.5f, pz)))
                    {
                        FailL++;
                        if (Debug) Console.WriteLine($"   los fail {k} -> {cell}");
                        continue;
                    }
                    Try(k, cell);
                    break;
                }

            // Ladder transfer: from near one end of a ladder, step off at the other end.
            foreach (var (bot, top) in _ladders)
            {
                // Both ends share X and Z, so one horizontal test covers them. When both ends are
                // within 1.6m vertically, the bottom match wins and the search goes up.
                if (MathX.Dist2D(k, bot) > 1.6f) continue;
                Vector3? other = MathF.Abs(k.Y - bot.Y) < 1.6f ? top
                    : MathF.Abs(k.Y - top.Y) < 1.6f ? bot : (Vector3?)null;
                if (other is not { } end) continue;
                // Every offset that passes is queued, not only the first.
                foreach (var (ox, oz) in LadderOff)
                {
                    float px = I(end.X + ox) * Cell, pz = I(end.Z + oz) * Cell;
                    float py = _w.GroundHeight(px, pz, BodyR, end.Y + 0.6f, _s);
                    if (MathF.Abs(py - end.Y) > 1.2f) continue;
                    var cell = new Vector3(px, py, pz);
                    if (!Dry(cell) || !Fits(cell)) continue;
                    Try(k, cell);
                }
            }
        }

        // On success every seen cell, including ones still queued, becomes connected; TryAdd keeps
        // Cells free of duplicates.
        if (found)
        {
            foreach (var (key, pos) in seen)
                if (_known.TryAdd(key, 1))
                    Cells.Add(pos);
        }
        else if (!capped)
            foreach (var key in seen.Keys)
                _known[key] = 2;

        // Counts only searches that ran past the cache.
        Ms += sw.Elapsed.TotalMilliseconds;
        return found;
    }

    /// A cell to park the bot at to shoot someone at `p`: a reachable cell between `minDist` and
    /// `maxDist` away with an eye line to the player's eye, nearest first. Failing that, a cell on
    /// rings of 4, 8 and 14m around the player that has the eye line, fits and is connected.
    public Vector3? ShotFrom(Vector3 p, float minDist = 3, float maxDist = 60, int tries = 300)
    {
        // Player eye is 1.2m above p; the shooter's eye is 1.5m above the cell.
        var eye = p + new Vector3(0, 1.2f, 0);
        // Nearest first.
        foreach (var c in Cells.Where(c => { float d = Vector3.Distance(c, p); return d >= minDist && d <= maxDist; })
                               .OrderBy(c => Vector3.DistanceSquared(c, p)).Take(tries))
        {
            if (_w.LineOfSight(c + new Vector3(0, 1.5f, 0), eye))
                return c;
        }
        // Rings go nearest first with 12 points 30° apart; ring points are not grid-snapped and
        // may lie up to 4m above or below p. Connected runs last because it may flood up to 600
        // cells.
        foreach (float r in new[] { 4f, 8f, 14f })
            for (int i = 0; i < 12; i++)
            {
                float a = i * MathF.Tau / 12;
                float x = p.X + MathF.Cos(a) * r, z = p.Z + MathF.Sin(a) * r;
                float y = _w.GroundHeight(x, z, BodyR, p.Y + 2f, _s);
                var c = new Vector3(x, y, z);
                var e = c + new Vector3(0, 1.5f, 0);
                if (MathF.Abs(y - p.Y) <= 4 && _w.LineOfSight(e, eye) && Fits(c) && Connected(c))
                    return c;
            }
        return null;
    }

    /// Is `feet` on bare terrain, on land inside the map, with nothing between it and the sky?
    public static bool OpenSky(ColliderWorld w, Vector3 feet)
    {
        var m = w.Map;
        if (!m.InBounds(feet.X, feet.Z, 25f) || !m.IsLand(feet.X, feet.Z)) return false;
        float ground = m.Height(feet.X, feet.Z);
        // Feet must be within 0.4m of the heightmap.
        if (MathF.Abs(feet.Y - ground) > 0.4f) return false;
        // A ray from 90m above the ground, 100m down, must hit terrain first and within 0.5m of
        // the heightmap, so any collider over the spot fails.
        var h = w.Raycast(new(feet.X, ground + 90, feet.Z), -Vector3.UnitY, 100, ColLayer.All, 0u, false);
        return h.Hit && h.Terrain && MathF.Abs(h.Point.Y - ground) < 0.5f;
    }
}
