using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using DorviTec.Map;
using DorviTec.Physics;

namespace DorviTec.Bots;

/// <summary>
/// Grid A* over the ground for one walking bot. Cell = 1 m, open 8-way; steep ground, water, climbs
/// and windows cost extra, blocked cells are refused and no step may exceed a jump. A clear straight
/// line is followed directly; otherwise the route's turn cells become waypoints. Ground height is
/// sampled once per cell and floor when a search first touches it, and cached per world.
/// </summary>
public sealed class BotNav
{
    public const float Cell = 1f;
    // Half the body's footprint, with a little give so goal cells count as reachable.
    public const float Radius = 0.38f;
    /// <summary>
    /// Also sets the ceiling for ground reads in Eval.
    /// </summary>
    const float JumpUp = 1.75f;                     // auto-step within the body's own jump
    const float MaxDrop = 5f;
    const int MaxExpand = 900;                      // per search
    const int MaxRadiusCells = 46;                  // search box, around the start not the goal
    public static int SearchesPerTick = 2;
    const int MaxColdPerSearch = 900;               // fresh height reads per search
    const int MaxColdPerTick = 1800;
    /// <summary>
    /// On unless the variable is exactly "0"; read once, when the type is first used.
    /// </summary>
    public static bool Floors = Environment.GetEnvironmentVariable("ROYALE_BOT_FLOORS") != "0";
    /// <summary>
    /// Bit flags, combined in CellInfo.Flags.
    /// </summary>
    const byte Blocked = 1, Water = 2, Steep = 4, Door = 8, Vault = 16;
    // Distance either side of a doorway's plane at which a crossing starts and ends.
    public const float PortalApproach = 0.9f;
    public const float WindowCost = 9f;
    public const float FloorTolerance = 2f;
    /// <summary>
    /// Height band per search node; see NodeKey.
    /// </summary>
    public const float FloorBand = 2.4f;

    sealed class Cache
    {
        public readonly Dictionary<long, CellInfo> Cells = new();
        public double Purged;                     // so a long reuse still recycles
        public float Clock;                       // the asking search's clock, for cell ageing
    }

    // One cell cache per world, per thread.
    [ThreadStatic] static Dictionary<ColliderWorld, Cache> _caches;
    [ThreadStatic] static List<Box> _scratch;
    // Shared across every bot resolving this tick: the budget belongs to the tick, not to
    // whoever asks first, so it persists per thread and resets when the clock moves to a
    // new tick. Each planning thread resolves its own bot at a time, so the counts are its own.
    [ThreadStatic] static long _budgetTick;
    [ThreadStatic] static int _budgetUsed;
    [ThreadStatic] static int _cold, _coldAtTick;
    /// <summary>
    /// Budgets in microseconds, converted with UsTicks.
    /// </summary>
    public const int SearchUsPerThreadTick = 1200;
    public const int SearchMaxUs = 2500;
    public const int RouteUsPerThreadTick = 700;
    [ThreadStatic] static long _searchSpent;
    // Counters so a probe run can report where the simulation's time goes.
    public static long Searches, SearchFails;
    public static long RouteBegins, RouteSteps, RouteCells, RouteCold;
    public static long SearchCells, SearchCold;
    // Why a long route came back empty: walled in versus the node cap.
    public static long RouteFailClosed, RouteFailLimit;            // same floor as the goal
    public static long RouteFailClosedFloor, RouteFailLimitFloor;  // floor routes
    public static long RouteFailNodes;                  // cells explored across the failed ones
    public static long RouteUseReach;                   // floor routes that ended within use reach
    /// <summary>
    /// Math.Max keeps the average defined when nothing has failed.
    /// </summary>
    public static string RouteFailReport() => $"long routes not found: walled in {RouteFailClosed} (+{RouteFailClosedFloor} to another floor), node limit {RouteFailLimit} (+{RouteFailLimitFloor} to another floor), avg {RouteFailNodes / Math.Max(1L, RouteFailClosed + RouteFailLimit + RouteFailClosedFloor + RouteFailLimitFloor)} cells; floor routes ended within use reach {RouteUseReach}, routes up or down a staircase {StairsUsed}";
    public static long StairsUsed;

    /// <summary>Finishing reach along the goal's own floor: a floor route that gets this close to
    /// the goal, with nothing in the way, ends there.</summary>
    public const float UseReach = 1.75f;
    /// <summary>
    /// Resets route and search work counters but leaves the failure counters.
    /// </summary>
    public static string WorkReport()       // route and search work since the last report
    {
        var r = $"routes begun {RouteBegins}, slices {RouteSteps}, cells {RouteCells} ({RouteCold} cold); searches cells {SearchCells} ({SearchCold} cold)";
        RouteBegins = RouteSteps = RouteCells = RouteCold = 0;
        SearchCells = SearchCold = 0;
        return r;
    }

    /// <summary>
    /// G is the node's ground height, Cost the path cost so far.
    /// </summary>
    struct Node
    {
        public int X, Z;
        public int Parent;
        public float G, Cost;
        public bool Jump;          // jump on the way in: this step climbs a ledge
        public bool Door;          // stepping through a portal
        public uint Stair;         // the traversal entity this floor change runs on
        public bool StairUp;       // taken from its bottom rather than its top
    }

    readonly List<Vector3> _path = new();
    readonly List<bool> _jump = new();
    readonly List<byte> _kind = new();   // 0 normal, 1 approach a portal, 2 through a door, 3 a window, 4 after
    /// <summary>
    /// NaN means no goal recorded yet; goalMoved tests it with IsNaN.
    /// </summary>
    Vector3 _goal = new(float.NaN);
    int _next;
    double _replanAt;
    double _floorReplanAt;
    bool _direct;
    bool _floor;
    bool _partial;

    /// <summary>
    /// True for any approach, through, window or after waypoint.
    /// </summary>
    public bool Tight => _next < _path.Count && _next < _kind.Count && _kind[_next] != 0;
    public bool VaultNow { get; private set; }
    public bool HasPath => _next < _path.Count;
    public bool LastFailed { get; private set; }
    public bool LastPartial { get; private set; }
    public int PathLength => _path.Count - _next;

    static Cache CacheFor(ColliderWorld w, double now)
    {
        _caches ??= new Dictionary<ColliderWorld, Cache>();
        if (!_caches.TryGetValue(w, out var c))
        {
            // More than eight worlds on this thread drops every cache at once.
            if (_caches.Count > 8) _caches.Clear();
            _caches[w] = c = new Cache();
        }
        // Every caller moves this clock, so a cell's age is measured against the latest asker.
        c.Clock = (float)now;
        // Emptied past 200000 cells or 60 clock units after the last purge. Purged starts at 0, so
        // the first call after 60 empties it.
        if (c.Cells.Count > 200000 || now - c.Purged > 60)
        {
            c.Cells.Clear();
            c.Purged = now;
        }
        return c;
    }

    static CellInfo Eval(ColliderWorld w, Cache c, int ix, int iz, float refY)
    {
        // Keyed by floor as well as position: a reference height in between floors can
        // read either one's ground, and only the same-floor read's answer may be kept.
        var lvl = (int)MathF.Floor(refY);
        // Keyed on the whole-metre floor of the reference height: 3.0 and 3.9 share an entry, 2.9
        // gets its own. Cell indices must stay within ±524288 and the level within ±32768, or the
        // packed fields overlap.
        var key = Key(ix, iz, lvl);
        // Older than CacheLife by the asking clock means read again: a cell read at 100 is reused
        // until 120.
        if (c.Cells.TryGetValue(key, out var got) && c.Clock - got.T < CacheLife) return got;
        _cold++;
        _scratch ??= new List<Box>(32);
        float x = (ix + 0.5f) * Cell, z = (iz + 0.5f) * Cell;
        // A floor more than a metre above the reference is a ceiling, not standing ground:
        // read the ground beneath it instead.
        float h = w.GroundHeight(x, z, 0.3f, lvl + 1f + JumpUp, _scratch);
        if (Floors && h > refY + 1f)
        {
            float under = w.GroundHeight(x, z, 0.3f, h - 2f, _scratch);
            // The lower reading replaces the ceiling only when it lies above refY - 1 and no
            // higher than refY + 1.
            if (under <= refY + 1f && under > refY - 1f) h = under;
        }
        byte flags = 0;
        var map = w.Map;
        // Water counts only when it stands more than 0.9 m above the ground.
        if (map.WaterLevel(x, z) > h + 0.9f) flags |= Water;   // the deep-water bands, never the wading ones
        // A window is walked through like a door: its cell reads the window's own height,
        // and the portal's own boxes do not block the cell.
        bool onPortal = w.PortalAt(x, z, refY, out var planePortal);
        if (onPortal && planePortal.Window && h > planePortal.Center.Y + 0.5f)
            h = planePortal.Center.Y;
        // The body's clearance band: boxes wholly below 0.5 m above the ground or wholly above 1.7
        // m do not block.
        float bot = h + 0.5f, top = h + 1.7f;
        w.Query(x - Radius, z - Radius, x + Radius, z + Radius, _scratch);
        foreach (var b in _scratch)
        {
            if ((b.Layer & (ColLayer.Terrain | ColLayer.House | ColLayer.Obstacle | ColLayer.Loot)) == 0) continue;
            if (onPortal && b.Entity == planePortal.Entity) continue;
            if (onPortal && !planePortal.Window && b.Layer == ColLayer.Door) continue;
            if (b.Bottom >= top || b.Top <= bot) continue;
            if (!ColliderWorld.CircleOverlapsBox(in b, x, z, Radius)) continue;
            flags |= Blocked; break;
        }
        // An open portal cell is a doorway, or a window to vault through.
        if (onPortal && (flags & Blocked) == 0)
            flags |= planePortal.Window ? (byte)(Door | Vault) : Door;
        // The mesh test runs only when no box blocked, sparing its cost.
        if ((flags & Blocked) == 0 && w.MeshBlocks(new System.Numerics.Vector3(x, h, z), bot, top, Radius))
            flags |= Blocked;
        // Steepness only counts on the map's own ground, not on built floors.
        if ((flags & Blocked) == 0 && h <= map.Height(x, z) + 0.05f && map.Normal(x, z).Y < 0.66f)
            flags |= Steep;
        var ci = new CellInfo { G = h, Flags = flags, T = c.Clock };
        c.Cells[key] = ci;
        return ci;
    }

    // Keyed by the cell AND the floor it was read on.
    static long Key(int ix, int iz, int lvl)
        => ((long)(ix + 524288) << 36) | ((long)(iz + 524288) << 16) | (ushort)(lvl + 32768);

    /// <summary>True when the cell ahead within reach is deep open water.</summary>
    public static bool WaterAhead(BotBody b, Vector3 p, Vector3 dir, double now)
    {
        var c = CacheFor(b.World, now);
        var dst = p + dir * 1.5f;
        var ahead = Eval(b.World, c, (int)MathF.Floor(dst.X / Cell), (int)MathF.Floor(dst.Z / Cell), p.Y);
        return (ahead.Flags & Water) != 0;
    }

    /// <summary>Is the cell one step ahead free - not blocked and not above a jump?
    /// <paramref name="jump"/> comes back true when it is free but needs the auto-step.</summary>
    public static bool FreeAhead(BotBody b, Vector3 p, Vector3 dir, double now, out bool jump)
    {
        jump = false;
        var c = CacheFor(b.World, now);
        var dst = p + dir * Cell;
        var ahead = Eval(b.World, c, (int)MathF.Floor(dst.X / Cell), (int)MathF.Floor(dst.Z / Cell), p.Y);
        float step = ahead.G - p.Y;
        if ((ahead.Flags & Blocked) != 0 || step > JumpUp) return false;
        jump = step > 0.45f;
        return true;
    }

    public void Invalidate(BotBody b, Vector3 pos, Vector3 dir, double now)
    {
        _replanAt = 0;     // the next Steer recomputes from scratch
        _goal = new Vector3(float.NaN);
        var c = CacheFor(b.World, now);
        var dst = pos + dir * PortalApproach;   // ahead of us, not underfoot
        int x = (int)MathF.Floor(dst.X / Cell), z = (int)MathF.Floor(dst.Z / Cell);
        // Mark the cell blocked on the floor we are standing on, and only there.
        int lvl = (int)MathF.Floor(pos.Y);
        // Eval with pos.Y keys on floor(pos.Y), the same level as lvl, so the write below replaces
        // exactly this reading.
        var ci = Eval(b.World, c, x, z, pos.Y);
        ci.Flags |= Blocked;
        ci.T = c.Clock;
        // The forced block lasts CacheLife from now, or until a purge or ForgetCells clears it.
        c.Cells[Key(x, z, lvl)] = ci;
    }

    /// <summary>Move toward goal. Writes jump intent into <paramref name="jump"/>.</summary>
    public Vector3 Steer(BotBody b, Vector3 goal, double now, bool swimming, out bool jump, bool allowWater = false, bool floor = false)
    {
        jump = false;
        // With floors switched off, floor goals plan as ground goals.
        floor &= Floors;   // BotNav.Floors off is a whole-floor switch, ground routes included
        var pos = b.Self.Pos;
        // Re-plan only when the goal itself moved; a direct leg tolerates less drift.
        bool goalMoved = float.IsNaN(_goal.X)
            || MathX.Dist2D(goal, _goal) > (_direct ? 2f : 4f) || (floor != _floor);  // a floor mode
                                        // flip must not replay the other mode's route
        if (floor) goalMoved |= MathF.Abs(goal.Y - _goal.Y) > 2f;   // floor mode is the only reader
        // With no path, standing more than 1.2 m from the goal also asks for a plan.
        bool wanted = now >= _replanAt || (!HasPath && MathX.Dist2D(pos, goal) > 1.2f);
        // A floor goal at another height with no route is retried at most once a second.
        bool floorMiss = floor && !HasPath
            && MathF.Abs(goal.Y - pos.Y) > 2f && now >= _floorReplanAt;
        if (goalMoved || wanted || floorMiss)
        {
            _floor = floor;
            if (floorMiss) _floorReplanAt = now + 1.0;
            // Only a successful replan records the goal. A budget refusal leaves it unrecorded, so
            // goalMoved stays true and the next Steer asks again.
            if (Replan(b, pos, goal, now, swimming, allowWater)) _goal = goal;
        }
        VaultNow = false;

        // Advance when close to the current waypoint. A door or window waypoint not yet
        // reached is skipped once the next waypoint is nearer than it is.
        while (_next < _path.Count)
        {
            byte kind = _next < _kind.Count ? _kind[_next] : (byte)0;
            float reachR = MathX.Dist2D(pos, _path[_next]);
            // Reach radii: approach 0.28 m, door or window 0.35 m, final waypoint 0.5 m, others
            // 0.9 m.
            float close = kind == 1 ? 0.28f           // PortalApproach: just outside the plane
                        : (kind == 2 || kind == 3) ? 0.35f   // on the thing itself: done, move on
                        : (_next == _path.Count - 1 ? 0.5f : PortalApproach);
            bool reached = reachR < close;
            // Floor leg: a waypoint on the other storey is not reached just because it is near.
            if (reached && _floor && kind == 0 && MathF.Abs(pos.Y - _path[_next].Y) > 1f) reached = false;
            // A door or window counts as passed once the bot is at least 0.1 m nearer the next
            // waypoint than the opening itself is.
            if (!reached && (kind == 2 || kind == 3) && _next + 1 < _path.Count
                && MathX.Dist2D(pos, _path[_next + 1]) < MathX.Dist2D(_path[_next], _path[_next + 1]) - 0.1f) reached = true;
            if (!reached) break;
            _next++;
        }
        // Past the last waypoint, steer at the goal itself.
        if (_next >= _path.Count) return goal;
        var steer = _path[_next];
        var k = _next < _kind.Count ? _kind[_next] : (byte)0;
        if (k == 3)               // vault: straight at the hole, jumping through it
        {
            // The vault jump starts within 1.35 m of the opening.
            VaultNow = MathX.Dist2D(pos, steer) < 1.35f;
            return steer;
        }
        if (k != 0) return steer;                      // approach/through/out: straight line
        // Jump intent starts 1.8 m before a jump waypoint.
        if (_jump[_next] && MathX.Dist2D(pos, steer) < 1.8f) jump = true;
        // Cut corners: near the waypoint, head for a point between it and the next one.
        if (_next + 1 < _path.Count && !_jump[_next] && (_next + 1 >= _kind.Count || _kind[_next + 1] == 0)
            && MathX.Dist2D(pos, steer) < 1.6f)
        {
            steer = Vector3.Lerp(steer, _path[_next + 1], 0.35f);
        }
        return steer;
    }

    bool Replan(BotBody b, Vector3 pos, Vector3 goal, double now, bool swimming, bool allowWater)
    {
        // Times every replan for the NavSearch stage, whether it returns or throws.
        var t0 = BotTiming.Start();
        try { return ReplanNow(b, pos, goal, now, swimming, allowWater); }
        finally { BotTiming.Add(BotStage.NavSearch, t0); }
    }
    bool ReplanNow(BotBody b, Vector3 pos, Vector3 goal, double now, bool swimming, bool allowWater)
    {
        // 30 ticks per clock unit. The first call in a new tick resets this thread's search
        // budgets.
        var tick = (long)(now * 30);
        if (_budgetTick != tick) { _budgetTick = tick; _budgetUsed = 0; _coldAtTick = _cold; _searchSpent = 0; }
        var c = CacheFor(b.World, now);
        float straight = MathX.Dist2D(pos, goal);
        // A clean straight line is approved unless a floor leg must change height.
        if ((!_floor || MathF.Abs(goal.Y - pos.Y) <= 2f)
            && DirectClear(b.World, c, pos, goal, MathF.Min(straight - 1.5f, 26f), swimming))
        {
            SetDirect(goal);
            // A direct leg is re-checked each unit.
            _replanAt = now + 1.0;
            LastFailed = false; LastPartial = false;
            return true;
        }
        // Once the tick's searches are spent, keep the old route (or walk straight if none).
        if (_budgetUsed >= SearchesPerTick || _cold - _coldAtTick >= MaxColdPerTick
            || _searchSpent >= SearchUsPerThreadTick * UsTicks)
        {
            if (!HasPath) SetDirect(goal);
            // Retry in 0.05 units, about a tick and a half.
            _replanAt = now + 0.05;
            return false;              // budget, not a verdict
        }
        // Counted before the search, so a slow or failed search still spends its slot.
        _budgetUsed++;
        var t = System.Diagnostics.Stopwatch.GetTimestamp();
        try { return SearchAndSet(b, c, pos, goal, now, swimming, allowWater); }
        finally { _searchSpent += System.Diagnostics.Stopwatch.GetTimestamp() - t; }
    }

    bool SearchAndSet(BotBody b, Cache c, Vector3 pos, Vector3 goal, double now, bool swimming, bool allowWater)
    {
        System.Threading.Interlocked.Increment(ref Searches);
        bool ok = Search(b.World, c, pos, goal, swimming || allowWater, _floor);
        LastFailed = !ok;
        LastPartial = ok && _partial;
        if (!ok)
        {
            System.Threading.Interlocked.Increment(ref SearchFails);
            // No route: walk the straight line and try again later.
            SetDirect(goal);
            _replanAt = now + 2.5;
            // A failed search still returns true, so the goal is recorded and the straight walk is
            // kept for 2.5 units instead of searching again on every call.
            return true;
        }
        _direct = false;
        // A found route is kept 4 units unless the goal moves.
        _replanAt = now + 4.0;
        return true;
    }

    // Per-thread search scratch, reused across searches to avoid allocations.
    [ThreadStatic] static List<Node> _nodes;
    [ThreadStatic] static Dictionary<long, int> _index;
    [ThreadStatic] static PriorityQueue<int, float> _open;

    static long NodeKey(int x, int z, float g)
        => Key(x, z, Floors ? (int)MathF.Floor(g / FloorBand) : 0);

    // For evaluation drivers only: runs a search against the given world without touching any bot
    // state.
    public static bool TestPath(ColliderWorld w, System.Numerics.Vector3 from, System.Numerics.Vector3 goal,
        double now, List<Vector3> path, List<byte> kinds, out bool partial, bool floor = false)
    {
        var probe = new BotNav();
        // A fresh instance leaves every bot untouched. Untimed, only the cell caps bound it, and
        // it fills and ages this thread's cell cache.
        bool found = probe.Search(w, CacheFor(w, now), from, goal, false, floor, false);
        partial = probe._partial;
        if (found)
        {
            path.AddRange(probe._path);
            kinds.AddRange(probe._kind);
        }
        return found;
    }

    void SetDirect(Vector3 goal)
    {
        _path.Clear(); _jump.Clear(); _kind.Clear();
        _path.Add(goal); _jump.Add(false); _kind.Add(0);
        _next = 0;
        _direct = true;
    }

    /// <summary>True if a person can walk straight from a to b without hitting a blocked cell,
    /// a doorway, deep water (unless swimming) or a step too high or too deep.</summary>
    static bool DirectClear(ColliderWorld w, Cache c, Vector3 a, Vector3 b, float len, bool swimming)
    {
        var d = b - a; d.Y = 0;
        float l = d.Length();
        // Under 0.5 m horizontally the walk counts as clear.
        if (l < 0.5f) return true;
        d /= l;
        len = MathF.Min(len, l);
        float prev = a.Y;
        // 0.7 m steps, so a probe cannot slip between wall samples.
        for (float t = 0.7f; t <= len; t += 0.7f)
        {
            var p = a + d * t;
            int ix = (int)MathF.Floor(p.X / Cell), iz = (int)MathF.Floor(p.Z / Cell);
            var ci = Eval(w, c, ix, iz, prev);
            if ((ci.Flags & (Blocked | Door)) != 0) return false;   // doorways only come from routes
            if ((ci.Flags & Water) != 0 && !swimming) return false;
            float g = ci.G - prev;
            // Stricter than the search: more than 0.55 m up or 3 m down needs a route, so jumps
            // always come from a search.
            if (g > 0.55f || g < -3f) return false;
            prev = ci.G;
        }
        return true;
    }

    bool Search(ColliderWorld w, Cache c, Vector3 from, Vector3 goal, bool swimming, bool floor = false, bool timed = true)
    {
        static Vector3 Centre(Node c) => new Vector3((c.X + 0.5f) * Cell, c.G, (c.Z + 0.5f) * Cell);
        _nodes ??= new List<Node>(2048);
        _index ??= new Dictionary<long, int>(2048);
        _open ??= new PriorityQueue<int, float>(2048);
        _nodes.Clear(); _index.Clear(); _open.Clear();
        int sx = (int)MathF.Floor(from.X / Cell), sz = (int)MathF.Floor(from.Z / Cell);
        int gx = (int)MathF.Floor(goal.X / Cell), gz = (int)MathF.Floor(goal.Z / Cell);
        // Floor mode adds vertical distance to the goal, 1.5 cells per metre.
        static float H(int ix, int iz, float g, int gx, int gz, Vector3 tgt, bool floor)
        {
            float dx = ix - gx, dz = iz - gz;
            float dy = floor ? (g - tgt.Y) * 1.5f : 0f;
            return MathF.Sqrt(dx * dx + dz * dz + dy * dy) * 1.05f;   // negligible non-admissibility
        }
        _nodes.Add(new Node { X = sx, Z = sz, Parent = -1, G = from.Y, Cost = 0 });
        _index[NodeKey(sx, sz, from.Y)] = 0;
        _open.Enqueue(0, H(sx, sz, from.Y, gx, gz, goal, floor));
        // The explored cell nearest the goal, in case the goal turns out unreachable.
        float nearest = H(sx, sz, from.Y, gx, gz, goal, floor);
        int sNearest = 0;
        float nearestH = nearest;
        int done = -1, guard = 0;
        // Allocated per search, unlike the reused scratch.
        var closed = new HashSet<int>();
        int coldBefore = _cold;
        // Floor searches allow 1350 expansions and 1350 fresh reads instead of 900.
        int cap = floor ? 1350 : MaxExpand, coldCap = floor ? 1350 : MaxColdPerSearch;
        // Searches are bounded in time as well as in cells.
        long deadline = timed ? System.Diagnostics.Stopwatch.GetTimestamp() + SearchMaxUs * UsTicks
                              : long.MaxValue;
        // The clock is read only every 16th expansion.
        while (_open.Count > 0 && guard < cap && (_cold - coldBefore) < coldCap
               && ((guard & 15) != 0 || System.Diagnostics.Stopwatch.GetTimestamp() < deadline))
        {
            int cur = _open.Dequeue();
            // The queue keeps old entries after a cost drop. The first dequeue closes the node and
            // later copies are skipped.
            if (!closed.Add(cur)) continue;                      // stale duplicate
            var n = _nodes[cur];
            guard++;
            {
                float hv = H(n.X, n.Z, n.G, gx, gz, goal, floor);
                if (hv < nearestH) { nearestH = hv; sNearest = cur; }
            }
            // Reached anywhere in the 3x3 block round the goal cell. Floor mode also needs height
            // within 2 m.
            if (Math.Abs(n.X - gx) <= 1 && Math.Abs(n.Z - gz) <= 1 &&
                (!floor || MathF.Abs(n.G - goal.Y) < 2f)) { done = cur; break; }
            for (int i = 0; i < 8; i++)
            {
                var (dx, dz, dc) = Dirs[i];
                int nx = n.X + dx, nz = n.Z + dz;
                // ±46 cells around the start, so a farther goal can only end partial.
                if (Math.Abs(nx - sx) > MaxRadiusCells || Math.Abs(nz - sz) > MaxRadiusCells) continue;
                var ci = Eval(w, c, nx, nz, n.G);
                if ((ci.Flags & Blocked) != 0) continue;
                if ((ci.Flags & Water) != 0 && !swimming) continue;
                float step = ci.G - n.G;
                if (step > JumpUp || step < -MaxDrop) continue;
                // i >= 4 relies on Dirs listing the cardinals first.
                if (i >= 4)   // diagonal: both neighbours must be passable
                {
                    var a1 = Eval(w, c, n.X + dx, n.Z, n.G);
                    var a2 = Eval(w, c, n.X, n.Z + dz, n.G);
                    if (((a1.Flags | a2.Flags) & Blocked) != 0) continue;
                }
                bool opening = (ci.Flags & Door) != 0;   // through a doorway or window
                bool jump = step > 0.45f && !opening;
                // Climbs cost extra (a lot in floor mode for steps over a metre), deep drops
                // cost a little, and windows cost the window price.
                float c0 = n.Cost + dc * ((ci.Flags & Steep) != 0 ? 4f : 1f) * ((ci.Flags & Water) != 0 ? 3f : 1f)
                        + (jump ? (floor ? (step > 1f ? 10f : 0.5f) : 1.5f) : 0)
                        + (step < -2f ? 2f : 0f)
                        + ((ci.Flags & Vault) != 0 ? WindowCost : 0f);
                long key = NodeKey(nx, nz, ci.G);
                if (_index.TryGetValue(key, out int existing))
                {
                    // Closed nodes are never reopened. A cheaper way into an open node replaces it
                    // and queues it again.
                    if (!closed.Contains(existing) && _nodes[existing].Cost is var ec && c0 < ec)
                    {
                        _nodes[existing] = new Node { X = nx, Z = nz, Parent = cur, G = ci.G, Cost = c0, Jump = jump, Door = opening };
                        _open.Enqueue(existing, c0 + H(nx, nz, ci.G, gx, gz, goal, floor));
                    }
                    continue;
                }
                int id = _nodes.Count;
                _nodes.Add(new Node { X = nx, Z = nz, Parent = cur, G = ci.G, Cost = c0, Jump = jump, Door = opening });
                _index[key] = id;
                _open.Enqueue(id, c0 + H(nx, nz, ci.G, gx, gz, goal, floor));
            }
        }
        Interlocked.Add(ref SearchCells, guard);
        Interlocked.Add(ref SearchCold, _cold - coldBefore);
        int end = done >= 0 ? done : sNearest;
        // An unreachable goal gives a partial route only if the search got at least three cells
        // closer to it; otherwise no route.
        if (done < 0 && nearest - nearestH < 3f) return false;
        _partial = done < 0;
        var chain = new List<Node>();
        // The start node's Parent of -1 ends the walk.
        for (int i = end; i >= 0; i = _nodes[i].Parent) chain.Add(_nodes[i]);
        chain.Reverse();
        _path.Clear(); _jump.Clear(); _kind.Clear();
        _next = 0;
        for (int k = 1; k < chain.Count; k++)
        {
            var n = chain[k];
            // A portal cell: approach its outside face, cross the plane itself, then land
            // on the inside face.
            if (n.Door && w.PortalAt((n.X + 0.5f) * Cell, (n.Z + 0.5f) * Cell, n.G, out var p))
            {
                // Several cells under one portal are crossed as one.
                int e = k;
                while (e + 1 < chain.Count && chain[e + 1].Door
                    && w.PortalAt((chain[e + 1].X + 0.5f) * Cell, (chain[e + 1].Z + 0.5f) * Cell,
                        chain[e + 1].G, out var q) && q.Entity == p.Entity) e++;
                // The first cell's predecessor is the start itself, so the real start position is
                // used rather than its cell centre.
                var before = k - 1 == 0 ? from : Centre(chain[k - 1]);
                // With the portal at the chain's end, the goal is the far side.
                var beyond = e + 1 < chain.Count ? Centre(chain[e + 1]) : goal;
                // Signed distances of the cells before and after from the portal plane, along its
                // normal. Opposite signs mean the route really crosses.
                float dp = (before.X - p.Center.X) * p.N.X + (before.Z - p.Center.Z) * p.N.Z;
                float db = (beyond.X - p.Center.X) * p.N.X + (beyond.Z - p.Center.Z) * p.N.Z;
                if (dp * db < 0f)    // really crosses it
                {
                    // With normal (1,0,0), centre x 10 and the cell before at x 8, dp is -2 and s
                    // is -1, giving waypoints at x 9.1, 10 and 10.9.
                    float s = dp > 0f ? 1f : -1f;
                    var c0 = new Vector3(p.Center.X, p.Center.Y, p.Center.Z);
                    _path.Add(c0 + p.N * (s * PortalApproach)); _jump.Add(false); _kind.Add(1);
                    _path.Add(c0); _jump.Add(false); _kind.Add(p.Window ? (byte)3 : (byte)2);
                    _path.Add(c0 - p.N * (s * PortalApproach)); _jump.Add(false); _kind.Add(4);
                    // Skips every cell of this portal; the loop's k++ lands on the first cell
                    // beyond it.
                    k = e;
                    continue;
                }
            }
            bool last = k == chain.Count - 1;
            // Waypoints at turns, jumps and floor steps only.
            bool collinear = !last && (chain[k + 1].X - n.X != n.X - chain[k - 1].X
                                       || chain[k + 1].Z - n.Z != n.Z - chain[k - 1].Z);
            bool jumpEdge = !last && chain[k + 1].Jump;
            // Marks the last level cell before a step of more than 0.25 m.
            bool floorStep = floor && !last && MathF.Abs(chain[k + 1].G - n.G) > 0.25f
                             && MathF.Abs(n.G - chain[k - 1].G) <= 0.25f;
            if (last || collinear || n.Jump || jumpEdge || floorStep)
            {
                var wp = new Vector3((n.X + 0.5f) * Cell, n.G, (n.Z + 0.5f) * Cell);
                // A partial route ends at a cell centre, not at the goal.
                if (last && done >= 0) wp = new Vector3(goal.X, n.G, goal.Z);   // aim at the goal itself
                _path.Add(wp); _jump.Add(n.Jump);
                _kind.Add(0);
            }
        }
        // A chain holding only the start gives no waypoints, so steer at the goal.
        if (_path.Count == 0) { _path.Add(goal); _jump.Add(false); _kind.Add(0); }
        return true;
    }

    /// <summary>Content changed under a cache: forget the world's cell readings.</summary>
    public static void ForgetCells(ColliderWorld w)
    {
        // Clears only this thread's cache; other threads keep their readings until aged or purged.
        if (_caches?.TryGetValue(w, out var c) == true) c.Cells.Clear();
    }

    /// <summary>Counts the 4 cardinal directions from the goal that have open ground at growing
    /// range and a walkable floor route from there to the goal.</summary>
    public static int RoutesIn(ColliderWorld w, Vector3 goal, double now, float dist = 10f, bool firstOnly = false)
    {
        int routes = 0;
        var scratch = new List<Box>();
        foreach (var (sx, sz) in new[] { (1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f) })
        {
            // gy stays NaN when no open ground is found that way.
            float gx = 0, gz = 0, gy = float.NaN;
            // dist 10 tries 10, 13 … 40: eleven samples per direction.
            for (float d = dist; d <= dist + 30; d += 3)
            {
                float px = goal.X + sx * d, pz = goal.Z + sz * d;
                float floor = w.Map.Height(px, pz);
                // A read from 40 m above comes back within 0.3 m of the map height only when
                // nothing built stands there.
                if (w.GroundHeight(px, pz, 0.3f, floor + 40f, scratch) <= floor + 0.3f)   // no slab above, open ground
                { gx = px; gz = pz; gy = floor; break; }
            }
            if (float.IsNaN(gy)) continue;
            var r = new LongRoute();
            r.Begin(new Vector3(gx, gy, gz), goal, false, reach: 1, floor: true);
            double t = now;
            // Each slice moves the clock on by one tick (1/30), so every slice starts with a fresh
            // per-thread tick budget. The 4000 slices bound the loop.
            for (int guard = 0; !r.Done && guard < 4000; guard++)
            {
                r.Step(w, t);
                t += 1.0 / 30;
            }
            // Every found route is counted. firstOnly stops after the first, so the result is 0 or
            // 1.
            if (r.Found && ++routes > 0 && firstOnly) break;
        }
        return routes;
    }

    /// <summary>Diagnostic: an ASCII grid of ground height around a goal, with blocked cells,
    /// doorways, windows, water and steepness marked, read from three arriving heights, followed by
    /// floor routes tried from open ground in each cardinal direction.</summary>
    public static string Probe(ColliderWorld w, Vector3 goal, double now)
    {
        var sb = new System.Text.StringBuilder();
        var c = CacheFor(w, now);
        int cx = (int)MathF.Floor(goal.X / Cell), cz = (int)MathF.Floor(goal.Z / Cell);
        sb.Append($"cells round ({goal.X:F1}, {goal.Y:F1}, {goal.Z:F1}), ground - goal y; " +
                  $"# blocked, D doorway, V window, ~ water, ^ steep, * the goal's cell:\n");
        // Eval keys by whole-metre height, so each arriving height reads its own cache entries.
        foreach (float lvl in new[] { 0f, -3f, -1.5f })
        {
            sb.Append($"-- arriving at {lvl:F1} m:\n");
            for (int z = -6; z <= 6; z++)
            {
                for (int gx = -6; gx <= 6; gx++)
                {
                    var ci = Eval(w, c, cx + gx, cz + z, goal.Y + lvl);
                    // Marks take priority: blocked, window, doorway, water, steep.
                    char mark = (ci.Flags & Blocked) != 0 ? '#' : (ci.Flags & Vault) != 0 ? 'V' : (ci.Flags & Door) != 0 ? 'D'
                        : (ci.Flags & Water) != 0 ? '~' : (ci.Flags & Steep) != 0 ? '^' : ' ';
                    if (gx == 0 && z == 0) mark = '*';
                    sb.Append($"{ci.G - goal.Y,5:F1}{mark}");
                }
                sb.Append('\n');
            }
        }
        foreach (var (sx, sz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            // gx stays NaN when no open ground is found.
            float gx = float.NaN, gz = 0, gy = 0;
            // Samples at 8, 11 … 38 m.
            for (float d = 8; d <= 40; d += 3)
            {
                float px = goal.X + sx * d, pz = goal.Z + sz * d;
                float floor = w.Map.Height(px, pz);
                if (w.GroundHeight(px, pz, 0.3f, floor + 40f, new List<Box>()) <= floor + 0.3f)   // no slab above, open ground
                { gx = px; gz = pz; gy = floor; break; }
            }
            if (float.IsNaN(gx)) { sb.Append("no open ground that way\n"); continue; }
            var r = new LongRoute();
            r.Begin(new Vector3(gx, gy, gz), goal, false, reach: 1, floor: true);
            double t = now;
            int guard = 0;
            for (; !r.Done && guard < 4000; guard++)
            {
                r.Step(w, t);
                t += 1.0 / 30;
            }
            sb.Append($"from ({gx:F0}, {gy:F1}, {gz:F0}) floor route: " +
                $"{(r.Found ? $"found, {r.Points.Count} points" : r.Done ? $"NOT found, {r.NodesUsed} cells; nearest reached ({r.Best.X - goal.X:F1}, {r.Best.Y - goal.Y:F1}, {r.Best.Z - goal.Z:F1}) from the goal" : "unfinished")} after {guard} slices\n");
        }
        return sb.ToString();
    }

    /// <summary>Incremental long route: each step expands a bounded number of cells, within
    /// per-thread, per-tick budgets.</summary>
    public sealed class LongRoute
    {
        public const int RouteExpandPerThreadTick = 800;
        public const int RouteColdPerThreadTick = 250;
        [ThreadStatic] static long _routeTick, _routeSpent;
        [ThreadStatic] static int _routeUsed, _routeCold;
        [ThreadStatic] static List<(ColliderWorld.StairLink, bool)> _stairEnds;
        const int MaxNodes = 150000, ExpandPerStep = 1500, ColdPerStep = 900, PointEvery = 6;
        // Floor routes have a node ceiling of their own.
        const int FloorMaxNodes = 12000;
        int _reach = 3;
        public readonly List<Vector3> Points = new();
        public bool Done, Found;
        public Vector3 Best;
        // Best is the closest explored cell and BestH how far it was left, so a caller can walk
        // the last stretch itself.
        public float BestH = float.MaxValue;
        public int NodesUsed;
        readonly List<Node> _nodes = new(4096);
        readonly Dictionary<long, int> _index = new(4096);
        readonly PriorityQueue<int, float> _open = new(4096);
        readonly HashSet<int> _closed = new(4096);
        int _sx, _sz, _gx, _gz, _radius;
        Vector3 _goal;
        bool _swim;
        public bool Floor;          // the planner's vertical distance, as in Search

        public void Begin(Vector3 from, Vector3 goal, bool swim, int reach = 3, bool floor = false)
        {
            _reach = reach;
            Floor = floor && Floors;   // BotNav.Floors off is a whole-floor switch
            Interlocked.Increment(ref RouteBegins);
            _goal = goal; _swim = swim; Done = Found = false; Points.Clear();
            _nodes.Clear(); _index.Clear(); _open.Clear(); _closed.Clear();
            _sx = (int)MathF.Floor(from.X / Cell); _sz = (int)MathF.Floor(from.Z / Cell);
            _gx = (int)MathF.Floor(goal.X / Cell); _gz = (int)MathF.Floor(goal.Z / Cell);
            // Search box: the start-goal span plus a margin, narrower for floor routes.
            _radius = Math.Max(Math.Abs(_gx - _sx), Math.Abs(_gz - _sz)) + (floor ? 25 : 120);
            _nodes.Add(new Node { X = _sx, Z = _sz, Parent = -1, G = from.Y, Cost = 0 });
            _index[NodeKey(_sx, _sz, from.Y)] = 0;
            _open.Enqueue(0, H(_sx, _sz, from.Y, _gx, _gz, goal));
        }

        // Floor mode adds the vertical distance to the goal, 1.5 cells per metre; the 1.2 weight
        // is deliberately not admissible.
        float H(int x, int z, float g, int gx, int gz, Vector3 goal)
        {
            float dx = x - gx, dz = z - gz;
            float dy = Floor ? (g - _goal.Y) * 1.5f : 0f;
            return MathF.Sqrt(dx * dx + dz * dz + dy * dy) * 1.2f;
        }

        /// <summary>Expand a bounded number of cells. Throttled from the call time.</summary>
        public void Step(BotBody b, double now) => Step(b.World, now);

        /// <summary>Expand a bounded number of cells against the given world, sharing the
        /// simulation's cell cache.</summary>
        public void Step(ColliderWorld w, double now)
        {
            if (Done) return;
            var entered = BotTiming.Start();
            try { StepNow(w, now); }
            finally { BotTiming.Add(BotStage.LongRoute, entered); }
        }
        void StepNow(ColliderWorld w, double now)
        {
            var c = CacheFor(w, now);
            long tick = (long)(now * 30);
            if (_routeTick != tick)
            {
                _routeTick = tick; _routeUsed = 0; _routeCold = 0;
                _routeSpent = 0;
            }
            // The per-thread tick budget binds first: at most 800 expansions and 250 fresh reads
            // per tick over all routes on this thread.
            int budget = Math.Min(ExpandPerStep, RouteExpandPerThreadTick - _routeUsed);
            int coldBudget = Math.Min(ColdPerStep, RouteColdPerThreadTick - _routeCold);
            if (budget <= 0 || coldBudget <= 0 || _routeSpent >= RouteUsPerThreadTick * UsTicks) return;
            var spent0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // The deadline is whatever remains of this tick's 700 µs.
            var deadline = spent0 + (RouteUsPerThreadTick * UsTicks) - _routeSpent;   // a slice slower than this ends for its tick
            int cap = Floor ? FloorMaxNodes : MaxNodes;
            int done = 0, coldStart = _cold;
            while (_open.Count > 0 && done < budget && (_cold - coldStart) < coldBudget
                   && ((done & 7) != 0 || System.Diagnostics.Stopwatch.GetTimestamp() < deadline))
            {
                int cur = _open.Dequeue();
                if (!_closed.Add(cur)) continue;
                var n = _nodes[cur];
                done++;
                float curH = H(n.X, n.Z, n.G, _gx, _gz, _goal);
                if (curH < BestH)
                {
                    BestH = curH;
                    Best = new Vector3((n.X + 0.5f) * Cell, n.G, (n.Z + 0.5f) * Cell);
                }
                // Box of ±_reach cells; RoutesIn and Probe use 1.
                if (Math.Abs(n.X - _gx) <= _reach && Math.Abs(n.Z - _gz) <= _reach
                    && (!Floor || MathF.Abs(n.G - _goal.Y) < 2f)) { Finish(w, cur); return; }
                if (Floor && WithinUse(w, in n)) { Interlocked.Increment(ref RouteUseReach); Finish(w, cur); return; }
                // Hitting the cap ends the slice and fails the route below, even with cells still
                // queued.
                if (_nodes.Count >= cap) break;
                // Floor routes change level through stairs: a node near a staircase's end may
                // step to its other end, costed by the length of the stair's path.
                if (Floor && w.StairCount > 0)
                {
                    _stairEnds ??= new List<(ColliderWorld.StairLink, bool)>();
                    // Stair ends within 1.3 m of the cell centre.
                    w.StairEndsAt(new Vector3((n.X + 0.5f) * Cell, n.G, (n.Z + 0.5f) * Cell), 1.3f, _stairEnds);
                    foreach (var (s, up) in _stairEnds)
                    {
                        var ep = up ? s.Top : s.Bottom;
                        int ex = (int)MathF.Floor(ep.X / Cell), ez = (int)MathF.Floor(ep.Z / Cell);
                        // A landing outside the search box is skipped.
                        if (Math.Abs(ex - _sx) > _radius || Math.Abs(ez - _sz) > _radius) continue;
                        float edge = 0f;
                        var from2 = up ? s.Bottom : s.Top;
                        // Bottom (0,0,0), via (0,1,2), top (0,2,4) gives two legs of about 2.24,
                        // 4.47 in all.
                        for (int k = 0; k < s.Via.Length; k++)
                        {
                            var v = s.Via[up ? k : s.Via.Length - 1 - k];
                            edge += Vector3.Distance(from2, v); from2 = v;
                        }
                        edge += Vector3.Distance(from2, ep);
                        float c0 = n.Cost + edge;
                        float gy2 = ep.Y;
                        long key = NodeKey(ex, ez, gy2);
                        var nn = new Node { X = ex, Z = ez, Parent = cur, G = gy2, Cost = c0,
                            Stair = s.Entity, StairUp = up };
                        if (_index.TryGetValue(key, out int ex2))
                        {
                            if (!_closed.Contains(ex2) && _nodes[ex2].Cost > c0)
                            { _nodes[ex2] = nn; _open.Enqueue(ex2, c0 + H(ex, ez, gy2, _gx, _gz, _goal)); }
                        }
                        else
                        {
                            int id = _nodes.Count; _nodes.Add(nn); _index[key] = id;
                            _open.Enqueue(id, c0 + H(ex, ez, gy2, _gx, _gz, _goal));
                        }
                    }
                }
                for (int i = 0; i < 8; i++)
                {
                    var (dx, dz, dc) = Dirs[i];
                    int nx = n.X + dx, nz = n.Z + dz;
                    if (Math.Abs(nx - _sx) > _radius || Math.Abs(nz - _sz) > _radius) continue;
                    var ci = Eval(w, c, nx, nz, n.G);
                    if ((ci.Flags & Blocked) != 0 || ((ci.Flags & Water) != 0) && !_swim) continue;
                    float step = ci.G - n.G;
                    // The same limits as JumpUp and MaxDrop.
                    if (step > 1.75f || step < -5f) continue;
                    if (i >= 4)
                    {
                        var a1 = Eval(w, c, n.X + dx, n.Z, n.G);
                        var a2 = Eval(w, c, n.X, n.Z + dz, n.G);
                        if (((a1.Flags | a2.Flags) & Blocked) != 0) continue;
                    }
                    // The same costs as Search but without the deep-drop surcharge. These nodes
                    // keep no jump or door mark.
                    float cost = n.Cost + dc * ((ci.Flags & Steep) != 0 ? 4 : 1) * ((ci.Flags & Water) != 0 ? 3 : 1)
                        + (step > 0.45f ? (Floor ? (step > 1f ? 10f : 0.5f) : 1.5f) : 0)
                        + ((ci.Flags & Vault) != 0 ? 9f : 0f);
                    long key = NodeKey(nx, nz, ci.G);
                    if (_index.TryGetValue(key, out int existing))
                    {
                        if (!_closed.Contains(existing) && _nodes[existing].Cost > cost)
                        { _nodes[existing] = new Node { X = nx, Z = nz, Parent = cur, G = ci.G, Cost = cost }; _open.Enqueue(existing, cost + H(nx, nz, ci.G, _gx, _gz, _goal)); }
                        continue;
                    }
                    int id = _nodes.Count;
                    _nodes.Add(new Node { X = nx, Z = nz, Parent = cur, G = ci.G, Cost = cost });
                    _index[key] = id;
                    _open.Enqueue(id, cost + H(nx, nz, ci.G, _gx, _gz, _goal));
                }
            }
            _routeUsed += done; _routeCold += _cold - coldStart;
            _routeSpent += System.Diagnostics.Stopwatch.GetTimestamp() - spent0;
            Interlocked.Increment(ref RouteSteps);
            Interlocked.Add(ref RouteCells, done); Interlocked.Add(ref RouteCold, _cold - coldStart);
            // Exhausted or stopped by the node cap: the route failed.
            if (_open.Count == 0 || _nodes.Count >= cap)
            {
                if (_nodes.Count >= cap)
                {
                    if (Floor) Interlocked.Increment(ref RouteFailLimitFloor);
                    else Interlocked.Increment(ref RouteFailLimit);
                }
                else if (Floor) Interlocked.Increment(ref RouteFailClosedFloor);
                else Interlocked.Increment(ref RouteFailClosed);
                Interlocked.Add(ref RouteFailNodes, _nodes.Count);
                NodesUsed = _nodes.Count;                  // how far the search got
                // Frees the search memory; Points, Best, BestH and NodesUsed remain.
                Done = true; Free();
            }
        }

        /// <summary>Floor routes also end when the node is within two cells of the goal, on its
        /// floor, within use reach, and a chest-high ray to the goal is not stopped short by a
        /// vehicle or loot box.</summary>
        bool WithinUse(ColliderWorld w, in Node n)
        {
            // Only within two cells of the goal and under FloorTolerance in height.
            if (Math.Abs(n.X - _gx) > 2 || Math.Abs(n.Z - _gz) > 2 || MathF.Abs(n.G - _goal.Y) >= FloorTolerance)
                return false;
            var p = new Vector3((n.X + 0.5f) * Cell, n.G, (n.Z + 0.5f) * Cell);
            float dx = _goal.X - p.X, dz = _goal.Z - p.Z;
            if (dx * dx + dz * dz > UseReach * UseReach) return false;
            var from = p + new Vector3(0, 1.2f, 0);      // chest-high
            var d = _goal + new Vector3(0, 0.4f, 0) - from;
            float len = d.Length();
            if (len < 0.05f) return true;
            var hit = w.Raycast(from, d / len, len, ColLayer.Vehicle | ColLayer.Loot);
            // A hit within 0.6 m of the goal point still passes. Only vehicle and loot boxes are
            // tested.
            return !hit.Hit || hit.Dist >= len - 0.6f;
        }

        void Finish(ColliderWorld w, int end)
        {
            var chain = new List<Node>();
            for (int i = end; i >= 0; i = _nodes[i].Parent) chain.Add(_nodes[i]);
            chain.Reverse();
            int last = 0;
            for (int k = 1; k < chain.Count; k++)
            {
                // A stair node: ride the stair as built, through its own points.
                if (chain[k].Stair != 0 && w.Stairs(chain[k].Stair, out var egress))
                {
                    StairsUsed++;
                    // Near end first, then Via in travel order, then the far end.
                    Points.Add(chain[k].StairUp ? egress.Bottom : egress.Top);
                    for (int v = 0; v < egress.Via.Length; v++)
                        Points.Add(egress.Via[chain[k].StairUp ? v : egress.Via.Length - 1 - v]);
                    Points.Add(chain[k].StairUp ? egress.Top : egress.Bottom);
                    last = k;
                    continue;
                }
                bool floorStep = Floor && k + 1 < chain.Count && (MathF.Abs(chain[k + 1].G - chain[last].G) > 1.5f
                                                                  || chain[k + 1].Stair != 0);
                // Otherwise one point every PointEvery (6) cells.
                if (k - last < PointEvery && !floorStep) continue;
                Points.Add(new Vector3((chain[k].X + 0.5f) * Cell, chain[k].G, (chain[k].Z + 0.5f) * Cell));
                last = k;
            }
            // The goal is always last, whether reached, inside the reach box, or within use.
            Points.Add(_goal);
            Found = Done = true; Free();
        }

        void Free()
        {
            _nodes.Clear(); _index.Clear(); _open.Clear(); _closed.Clear();
        }
    }

    /// <summary>
    /// G is ground height, T the cache clock when the cell was read.
    /// </summary>
    struct CellInfo { public float G; public byte Flags; public float T; }
    // A cell's verdict is re-read after this many clock units.
    const float CacheLife = 20f;
    /// <summary>
    /// At a 10 MHz frequency this is 10, so the 1200 µs budget is 12000 ticks.
    /// </summary>
    static readonly long UsTicks = System.Diagnostics.Stopwatch.Frequency / 1_000_000;

    /// <summary>
    /// Cardinals first at cost 1, then diagonals from index 4 at 1.414. Both searches' i &gt;= 4
    /// test depends on this order.
    /// </summary>
    static readonly (int, int, float)[] Dirs = { (1, 0, 1), (-1, 0, 1), (0, 1, 1), (0, -1, 1),
        (1, 1, 1.414f), (1, -1, 1.414f), (-1, 1, 1.414f), (-1, -1, 1.414f) };
}
