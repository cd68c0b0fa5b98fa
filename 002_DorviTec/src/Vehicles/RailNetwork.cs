using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DorviTec.Vehicles;

/// Rail network: joints, sharp radii, branch links between tracks, closed loops.
public sealed class RailNetwork
{
    public const float TrackHeight = 0.26f;

    /// End hops under this merge & share a real switch.
    public const float JoinDistance = 2f;

    /// Vertex turn beyond this (cos of angle) is a sharp radius point.
    public const float SharpCos = 0.707f;
    public const float SharpReach = 30f;
    public const float SharpSpeed = 3.5f;

    /// Foundation cutout radius forming an opening in terrain.
    public const float FoundationClear = 4.5f;

    /// Keep roads/structures from covering the tracked corridor.
    public const float DeployClear = 2.6f;

    /// How far up from a track a surface still counts as "on it".
    public const float ClearAbove = 5f;

    /// Anything under the track deck, deliberately tunnelling down.
    public const float ClearBelow = 2.5f;

    /// Max gap between a loose line's end and anything to join it to.
    public const float PrefabJoinDistance = 8f;

    /// Prefab track meets its joint from the side, never head-on.
    public const float PrefabJoinSide = 1.2f;

    /// One prefab piece meeting another.
    public const float PrefabPieceJoin = 0.75f;
    public sealed class Line
    {
        public int Index;
        public Vector3[] Pts;
        /// <summary>
        /// Cum[i] is the arc length from Pts[0] to Pts[i], and every At value is measured along it.
        /// </summary>
        public float[] Cum;
        public float Length;
        public bool Closed;
        public Vector3 Min;
        public Vector3 Max;
        public Link? AtStart;    // switch where start end meets a line
        public Link? AtEnd;
        public bool Prefab;      // laid by a prefab, not a path
        /// <summary>
        /// An open line whose two ends both join other lines.
        /// </summary>
        public bool Siding => !Closed && AtStart != null && AtEnd != null;
        public readonly List<float> Sharp = new();      // at-values of sharp radii
        public readonly List<Link> Branches = new();
    }

    /// From this line to another; at ends = decisions.
    public readonly record struct Link(float At, int To, float ToAt);

    public readonly List<Line> Lines = new();

    public static RailNetwork Build(IEnumerable<Vector3[]> paths, IEnumerable<Vector3[]> prefabTrack = null)
    {
        var net = new RailNetwork();
        void mk(Vector3[] p, bool prefab)
        {
            if (p == null || p.Length < 2) return;
            var cum = new float[p.Length];
            for (int i = 1; i < p.Length; i++) cum[i] = cum[i - 1] + Vector3.Distance(p[i - 1], p[i]);
            // Lines with a total length under 1 unit are dropped. Index is taken before the Add,
            // so it always equals the line's position in Lines.
            if (cum[^1] < 1f) return;
            var ln = new Line
            {
                Index = net.Lines.Count, Pts = p, Cum = cum, Length = cum[^1],
                Closed = Vector3.Distance(p[0], p[^1]) < 1f, Prefab = prefab,
            };
            ln.Min = ln.Max = p[0];
            foreach (var v in p) { ln.Min = Vector3.Min(ln.Min, v); ln.Max = Vector3.Max(ln.Max, v); }
            // This marks a turn of more than about 45 degrees. Repeated points normalize to NaN,
            // and the comparison is then false, so they are never marked sharp.
            for (int i = 1; i < p.Length - 1; i++)
                if (Vector3.Dot(Vector3.Normalize(p[i] - p[i - 1]), Vector3.Normalize(p[i + 1] - p[i])) < SharpCos)
                    ln.Sharp.Add(cum[i]);
            net.Lines.Add(ln);
        }
        foreach (var p in paths) mk(p, false);
        if (prefabTrack != null)
            foreach (var p in prefabTrack) mk(p, true);

        // join free loose lines' ends to anything they meet, so prefab rails
        // become real switchable tracks. The near end decides.
        foreach (var l in net.Lines)
        {
            if (l.Closed) continue;
            foreach (bool atStart in new[] { true, false })
            {
                var end = atStart ? l.Pts[0] : l.Pts[^1];
                Line near = null;
                float nat = 0;
                // Path lines join only other path lines, measured to their nodes, and the first
                // match in list order wins, not the nearest. Prefab lines always go through
                // PrefabJoin.
                if (!l.Prefab)
                    foreach (var o in net.Lines)
                        if (o != l && !o.Prefab && NearestNode(o, end, out var oat) <= JoinDistance)
                        { near = o; nat = oat; break; }
                // real tracks take priority; prefab pieces meet other prefab
                // pieces, chaining one grid onto the next.
                if (near == null) (near, nat) = PrefabJoin(net, l, atStart);
                if (near == null) continue;
                var at = atStart ? 0 : l.Length;
                if (atStart) l.AtStart = new Link(at, near.Index, nat);
                else l.AtEnd = new Link(at, near.Index, nat);
                // Every join is recorded both ways: an end link on this line and a branch on the
                // line it meets.
                near.Branches.Add(new Link(nat, l.Index, at));
            }
        }
        // a branch onto a track's END node has no line to record it, so the
        // track is enterable but its exit switch is missing. Mirror unlinked
        // at-end branches both ways so routes can leave again.
        foreach (var l in net.Lines)
            foreach (var b in l.Branches.ToArray())
            {
                Link? at = b.At < 0.5f ? l.AtStart : b.At > l.Length - 0.5f ? l.AtEnd : null;
                // Only open ends are mirrored, and a link is never mirrored back onto the line it
                // already points to.
                if (at is { } e && e.To != b.To && !l.Closed)
                {
                    var o = net.Lines[e.To];
                    if (!o.Branches.Any(x => x.To == b.To && MathF.Abs(x.ToAt - b.ToAt) < 0.5f))
                        o.Branches.Add(new Link(e.ToAt, b.To, b.ToAt));
                }
            }
        // Branches are ordered by their position along the line.
        foreach (var l in net.Lines) l.Branches.Sort((a, b) => a.At.CompareTo(b.At));
        return net;
    }

    // -- prefab pieces meet tracks and other prefab pieces. A free open end
    //    looks for a spot close ahead of it, beside its outward heading, and
    //    joins the best-scoring one.

    private static (Line, float) PrefabJoin(RailNetwork net, Line l, bool start)
    {
        var ep = start ? l.Pts[0] : l.Pts[^1];
        // heading the piece runs outward along, pointing away from it
        var outward = start ? l.Pts[0] - PointNear(l, 0, 2f)
                            : l.Pts[^1] - PointNear(l, l.Length, 2f);
        outward.Y = 0;
        outward = outward.LengthSquared() > 1e-6f ? Vector3.Normalize(outward) : Vector3.UnitX;
        Line best = null;
        float bestAt = 0, bestScore = float.MaxValue;
        foreach (var o in net.Lines)
        {
            if (o == l) continue;
            if (!l.Prefab && !o.Prefab) continue;
            // Two prefab pieces must nearly touch, within 0.75; a prefab meeting a path line may
            // reach 8.
            float reach = l.Prefab && o.Prefab ? PrefabPieceJoin : PrefabJoinDistance;
            // bounding cull first: this loop runs over every track for every
            // free end, and the sampling inside is the expensive part
            if (ep.X < o.Min.X - reach || ep.X > o.Max.X + reach ||
                ep.Z < o.Min.Z - reach || ep.Z > o.Max.Z + reach) continue;
            var d = NearestOn(o, ep, out var at, out var on);
            // Spots more than ClearBelow apart in height are ignored, so stacked tracks stay
            // separate.
            if (d > reach || MathF.Abs(on.Y - ep.Y) > ClearBelow) continue;
            var flat = on - ep; flat.Y = 0;
            // Only an end that has run clear BESIDE the node may join it.
            var side = flat - outward * Vector3.Dot(flat, outward);
            // The spot may sit at most 1.2 sideways off the outward heading and at most 1.5 behind
            // the end.
            if (side.Length() > PrefabJoinSide || Vector3.Dot(flat, outward) < -1.5f) continue;
            var tan = Tangent(o, at, 2f); tan.Y = 0;
            tan = tan.LengthSquared() > 1e-6f ? Vector3.Normalize(tan) : Vector3.UnitX;
            var dot = Vector3.Dot(tan, outward);
            // a track's own end has nothing further on, so it never joins
            if (o.Closed || (dot > 0.3f && at < o.Length - 1f) || (dot < -0.3f && at > 1f))
            {
                // This probes 15 units along the other line in the direction matching the outward
                // heading.
                var tgt = Point(o, at + (dot >= 0 ? +15f : -15f)) - on;
                tgt.Y = 0;
                var align = tgt.LengthSquared() > 1e-4f
                    ? Vector3.Dot(Vector3.Normalize(tgt), outward) : MathF.Abs(dot);
                // distance counts, and outweighs tangent and alignment.
                float score = d + (1 - MathF.Abs(dot)) * 4 + (1 - align) * 4;
                if (score < bestScore) { bestScore = score; best = o; bestAt = at; }
            }
        }
        return (best, bestAt);
    }

    private static Vector3 PointNear(Line l, float at, float span)
        => Point(l, at < l.Length * 0.5f ? at + MathF.Min(span, l.Length) : at - MathF.Min(span, l.Length));

    private static float NearestOn(Line l, Vector3 p, out float at, out Vector3 on)
    {
        float best = float.MaxValue; at = 0; on = l.Pts[0];
        for (int i = 1; i < l.Pts.Length; i++)
        {
            var a = l.Pts[i - 1]; var ab = l.Pts[i] - a;
            float k = Math.Clamp(Vector3.Dot(p - a, ab) / MathF.Max(1e-4f, ab.LengthSquared()), 0, 1);
            var c = a + ab * k;
            float d = Vector3.DistanceSquared(c, p);
            if (d < best) { best = d; at = l.Cum[i - 1] + k * (l.Cum[i] - l.Cum[i - 1]); on = c; }
        }
        return MathF.Sqrt(best);
    }

    /// <summary>
    /// Only vertices count here, not points between them, so JoinDistance is measured to nodes.
    /// </summary>
    private static float NearestNode(Line l, Vector3 p, out float at)
    {
        float best = float.MaxValue; at = 0;
        for (int i = 0; i < l.Pts.Length; i++)
        {
            float d = Vector3.DistanceSquared(l.Pts[i], p);
            if (d < best) { best = d; at = l.Cum[i]; }
        }
        return MathF.Sqrt(best);
    }

    /// Rail deck height right under a horizontal position, for snapping prefabs
    /// onto the track instead of landing them anywhere. False if nothing near.
    public bool SurfaceNear(float x, float z, float radius, float maxY, out float y)
    {
        y = 0;
        bool found = false;
        float best = float.MinValue;
        foreach (var l in Lines)
        {
            if (x < l.Min.X - radius || x > l.Max.X + radius ||
                z < l.Min.Z - radius || z > l.Max.Z + radius) continue;
            for (int i = 1; i < l.Pts.Length; i++)
            {
                var a = l.Pts[i - 1]; var ab = l.Pts[i] - a;
                float k = Math.Clamp(Vector3.Dot(new Vector3(x, a.Y, z) - a, ab)
                    / MathF.Max(1e-4f, ab.LengthSquared()), 0, 1);
                var c = a + ab * k;
                float dx = c.X - x, dz = c.Z - z;
                if (dx * dx + dz * dz > radius * radius) continue;
                float dy = c.Y + TrackHeight; // deck, not the rail axis
                // Keeps the highest deck that does not exceed maxY, which is the deck point (axis
                // height + 0.26).
                if (dy > maxY || dy <= best) continue;
                best = dy; found = true;
            }
        }
        if (found) y = best;
        return found;
    }

    /// Anything actually ON the track corridor, not a flat chord over it: the
    /// test is height above the curve, so a piece laid on a curve is caught.
    public bool Near(Vector3 p, float within)
    {
        var d2 = within * within;
        foreach (var l in Lines)
        {
            if (p.X < l.Min.X - within || p.X > l.Max.X + within ||
                p.Z < l.Min.Z - within || p.Z > l.Max.Z + within) continue;
            for (int i = 1; i < l.Pts.Length; i++)
            {
                var a = l.Pts[i - 1]; var b = l.Pts[i];
                float dx = b.X - a.X, dz = b.Z - a.Z;
                float len = dx * dx + dz * dz;
                var k = len > 1e-6f
                    ? Math.Clamp(((p.X - a.X) * dx + (p.Z - a.Z) * dz) / len, 0, 1) : 0;
                float ex = p.X - (a.X + dx * k), ez = p.Z - (a.Z + dz * k);
                if (ex * ex + ez * ez >= d2) continue;        // not over the corridor
                float py = a.Y + (b.Y - a.Y) * k;             // height of the curve here
                // The band is open at both ends: from 2.5 below the curve to 5 above it.
                if (p.Y > py - ClearBelow && p.Y < py + ClearAbove) return true;
            }
        }
        return false;
    }

    /// Nearest spot on any track to a world position.
    public bool Nearest(Vector3 p, out int line, out float at)
    {
        line = -1; at = 0;
        float best = float.MaxValue;
        foreach (var l in Lines)
            for (int i = 1; i < l.Pts.Length; i++)
            {
                var a = l.Pts[i - 1]; var ab = l.Pts[i] - a;
                float k = Math.Clamp(Vector3.Dot(p - a, ab) / MathF.Max(1e-4f, ab.LengthSquared()), 0, 1);
                float d = Vector3.DistanceSquared(a + ab * k, p);
                if (d < best)
                {
                    best = d;
                    line = l.Index;
                    at = l.Cum[i - 1] + k * (l.Cum[i] - l.Cum[i - 1]);
                }
            }
        return line >= 0;
    }

    public static float Keep(Line l, float at)
    {
        // An open line clamps to its ends.
        if (!l.Closed) return Math.Clamp(at, 0, l.Length);
        at %= l.Length;
        // A closed line wraps. With Length 100, -10 becomes 90 and 250 becomes 50.
        return at < 0 ? at + l.Length : at;
    }

    public static Vector3 Point(Line l, float at)
    {
        at = Keep(l, at);
        int lo = 0, hi = l.Cum.Length - 1;
        // Binary search for the segment lo..hi whose Cum[lo] <= at.
        while (hi - lo > 1) { int mid = (lo + hi) / 2; if (l.Cum[mid] <= at) lo = mid; else hi = mid; }
        float span = MathF.Max(1e-4f, l.Cum[hi] - l.Cum[lo]);
        return Vector3.Lerp(l.Pts[lo], l.Pts[hi], Math.Clamp((at - l.Cum[lo]) / span, 0, 1));
    }

    public static float SpeedLimit(Line l, float at, int way, float max)
    {
        float v = max;
        foreach (var s in l.Sharp)
        {
            float ahead = (s - at) * way;
            // On a closed line, a sharp point behind counts as ahead after one lap.
            if (l.Closed && ahead < 0) ahead += l.Length;
            if (ahead < 0 || ahead > SharpReach) continue;
            // A linear ramp toward the sharp point, taking the lowest value over all points. With
            // max 20 and 15 units ahead: 3.5 + 16.5 * 0.5 = 11.75.
            v = MathF.Min(v, SharpSpeed + (max - SharpSpeed) * ahead / SharpReach);
        }
        return v;
    }

    /// Point `dist` ahead on its line in given direction, following end switches onto the next line.
    public Vector3 Ahead(int line, float at, int way, float dist)
    {
        var l = Lines[line];
        // At most 16 line hops. Past that it returns the last line's entry point.
        for (int guard = 0; guard < 16; guard++)
        {
            if (l.Closed) return Point(l, at + way * dist);
            float run = way > 0 ? l.Length - at : at;
            if (dist <= run) return Point(l, at + way * dist);
            // A dead end clamps to the line's final point.
            if (way > 0 ? l.AtEnd == null : l.AtStart == null) return Point(l, way > 0 ? l.Length : 0);
            var j = (way > 0 ? l.AtEnd : l.AtStart)!.Value;
            dist -= MathF.Max(0, run);
            var heading = Tangent(l, way > 0 ? l.Length : 0, 2f) * way;
            var n = Lines[j.To];
            // The direction on the next line is whichever way agrees with the heading at the
            // switch.
            way = Vector3.Dot(Tangent(n, j.ToAt, 2f), heading) >= 0 ? +1 : -1;
            l = n; at = j.ToAt;
        }
        return Point(l, at);
    }

    public readonly record struct Leg(int Line, float At, int Way, float Dist, bool Branch);

    public List<Leg> Route(int line, float at, int way, Func<Vector3, float> score, float maxDist,
        out Vector3 best, out float bestDist)
    {
        best = default; bestDist = 0;
        if (line < 0 || line >= Lines.Count) return null;
        var legs = new List<(Leg leg, int parent)>();
        var seen = new HashSet<(int, int, int)>();
        var queue = new PriorityQueue<int, float>();
        void push(Leg a, int parent)
        {
            // The seen key buckets At into 2-unit steps per line and direction, so a later leg
            // entering the same bucket is dropped even if its Dist is shorter; this also keeps
            // closed loops from being queued again.
            if (a.Dist > maxDist || !seen.Add((a.Line, (int)MathF.Round(a.At / 2f), a.Way))) return;
            legs.Add((a, parent));
            queue.Enqueue(legs.Count - 1, a.Dist);
        }
        push(new Leg(line, Keep(Lines[line], at), way >= 0 ? +1 : -1, 0, false), -1);
        float bestS = float.MaxValue;
        int bestI = -1;
        while (queue.TryDequeue(out int idx, out _))
        {
            var (leg, _) = legs[idx];
            var l = Lines[leg.Line];
            float end = l.Closed ? l.Length : leg.Way > 0 ? l.Length - leg.At : leg.At;
            end = MathF.Min(end, maxDist - leg.Dist);
            // The route is sampled every 5 units including d = 0, so a goal between samples scores
            // at its nearest sample.
            for (float d = 0; d <= end; d += 5f)
            {
                float s = score(Point(l, leg.At + leg.Way * d));
                // The 0.01 margin means a near-tie keeps the sample found first.
                if (s < bestS - 0.01f) { bestS = s; bestI = idx; bestDist = leg.Dist + d; best = Point(l, leg.At + leg.Way * d); }
            }
            foreach (var b in l.Branches)
            {
                // only where we would be: not where we came from, not behind
                float fwd = (b.At - leg.At) * leg.Way;
                if (l.Closed && fwd < 0) fwd += l.Length;
                if (fwd <= 0.01f || fwd > end) continue;
                // A branch sitting on this line's own end switch is the mirror of that switch; the
                // end-switch step below handles it instead.
                if (!l.Closed && b.At < 0.5f && l.AtStart is { } s0 && s0.To == b.To) continue;
                if (!l.Closed && b.At > l.Length - 0.5f && l.AtEnd is { } e0 && e0.To == b.To) continue;
                var o = Lines[b.To];
                // leave going the way the branch points
                int bw = b.ToAt <= 0 ? +1 : -1;
                // only the exits we can take: around the bend, not back off it
                var go = Tangent(l, b.At, 3f) * leg.Way;
                var nose = Ahead(o.Index, b.ToAt, bw, 25f) - Point(l, b.At);
                nose.Y = 0;
                if (nose.LengthSquared() < 1e-6f || Vector3.Dot(Vector3.Normalize(nose), go) < 0.3f) continue;
                push(new Leg(b.To, b.ToAt, bw, leg.Dist + fwd, true), idx);
            }
            // The end switch is taken only when the scan reached the line's end within maxDist.
            if (!l.Closed && end >= (leg.Way > 0 ? l.Length - leg.At : leg.At) - 0.01f
                && (leg.Way > 0 ? l.AtEnd : l.AtStart) is Link link)
            {
                // same trap as branches: leaving through the switch we entered
                // by goes straight back onto the line we just left
                var go = Tangent(l, leg.Way > 0 ? l.Length : 0, 2f) * leg.Way;
                int w = Vector3.Dot(Tangent(Lines[link.To], link.ToAt, 12f), go) >= 0 ? +1 : -1;
                push(new Leg(link.To, link.ToAt, w,
                    leg.Dist + (leg.Way > 0 ? l.Length - leg.At : leg.At), false), idx);
            }
        }
        if (bestI < 0) return null;
        var route = new List<Leg>();
        // Parent indices lead back to the start leg, whose parent is -1.
        for (int i = bestI; i >= 0; i = legs[i].parent) route.Add(legs[i].leg);
        route.Reverse();
        return route;
    }

    public (int line, float at, int way) Along(List<Leg> route, float dist)
    {
        Leg cur = route[0];
        foreach (var l in route)
        {
            // Expects a non-empty route with ascending Dist, and takes the last leg starting at or
            // before dist.
            if (l.Dist > dist) break;
            cur = l;
        }
        return (cur.Line, Keep(Lines[cur.Line], cur.At + cur.Way * (dist - cur.Dist)), cur.Way);
    }

    /// Direction to turn at a junction so the loco takes the route's branch.
    public int SteerFor(Leg from, Leg branch)
    {
        var l = Lines[from.Line];
        float endDist = branch.Dist - from.Dist;
        float at = Keep(l, from.At + from.Way * endDist);
        var here = Point(l, at);
        var along = Ahead(from.Line, at, from.Way, 25f) - here;
        var toward = Ahead(branch.Line, branch.At, branch.Way, 25f) - here;
        // The sign of the horizontal cross product of the two headings; a straight-ahead tie gives
        // +1.
        return along.X * toward.Z - along.Z * toward.X >= 0 ? +1 : -1;
    }

    public static Vector3 Tangent(Line l, float at, float span = 3f)
    {
        // A central difference over 2 * span. Near open ends Keep clamps it, so it becomes
        // one-sided.
        var t = Point(l, at + span) - Point(l, at - span);
        return t.LengthSquared() > 1e-6f ? Vector3.Normalize(t) : Vector3.UnitX;
    }
}
