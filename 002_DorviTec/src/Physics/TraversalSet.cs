using System.Collections.Generic;
using System.Numerics;
using LiteNetLib.Utils;

namespace DorviTec.Physics;

/// <summary>One zipline: a cable polyline the rider travels along,
/// parameterised by arc length.</summary>
public sealed class Zipline
{
    public Vector3[] Pts = System.Array.Empty<Vector3>();
    public float[] Cum = System.Array.Empty<float>();

    public float Length => Cum.Length == 0 ? 0 : Cum[^1];
    public Vector3 Start => Pts[0];
    public Vector3 End => Pts[^1];

    /// <summary>Precompute cumulative arc length. Call once after Pts set.</summary>
    public void Finish()
    {
        Cum = new float[Pts.Length];
        for (int i = 1; i < Pts.Length; i++)
            Cum[i] = Cum[i - 1] + Vector3.Distance(Pts[i - 1], Pts[i]);
    }

    /// <summary>Segment index containing arc distance `d`.</summary>
    int Seg(float d)
    {
        // Keeps Cum[lo] <= d < Cum[hi], so the result lies in 0..Cum.Length-2 and s + 1 is always
        // valid. At d == Length this returns the last segment, not past it.
        int lo = 0, hi = Cum.Length - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (Cum[mid] <= d) lo = mid; else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Finish must have run after Pts was set, or Cum[s + 1] is out of range. With Pts (0,0,0),
    /// (3,0,4), (3,0,10), Cum is [0, 5, 11]; At(8) picks segment 1 with t = (8 - 5) / 6 = 0.5,
    /// giving (3,0,7).
    /// </summary>
    public Vector3 At(float d)
    {
        if (Pts.Length < 2) return Pts.Length == 1 ? Pts[0] : Vector3.Zero;
        d = MathX.Clamp(d, 0, Length);
        int s = Seg(d);
        float seg = Cum[s + 1] - Cum[s];
        // A zero-length segment from repeated points would divide by zero.
        if (seg < 1e-5f) return Pts[s];
        return Vector3.Lerp(Pts[s], Pts[s + 1], (d - Cum[s]) / seg);
    }

    /// <summary>Travel direction at arc `d` (unit, sign-flipped by caller
    /// for reverse riding).</summary>
    public Vector3 Dir(float d)
    {
        // Degenerate lines fall back to -Z rather than a zero vector.
        if (Pts.Length < 2) return -Vector3.UnitZ;
        int s = Seg(MathX.Clamp(d, 0, Length));
        var v = Pts[s + 1] - Pts[s];
        float l = v.Length();
        return l < 1e-5f ? -Vector3.UnitZ : v / l;
    }
}

/// <summary>A swing vine hanging from an anchor point.</summary>
public sealed class SwingVine
{
    public Vector3 Anchor;     // where the vine hangs from
    public Vector3 Launch;     // ground/ledge to grab it from
    public Vector3 Target;     // fling destination just past the landing

    /// <summary>Length hanging from the anchor, derived from the anchor
    /// and the launch point.</summary>
    public float Length => Vector3.Distance(Anchor, Launch);
    /// <summary>
    /// The lowest point of the vine hanging straight down from the anchor.
    /// </summary>
    public Vector3 Rest => Anchor - new Vector3(0, Length, 0);
}

/// <summary>All traversal for one arena.</summary>
public sealed class TraversalSet
{
    public readonly List<Zipline> Ziplines = new();
    public readonly List<SwingVine> Vines = new();
    public readonly List<(Vector3 Foot, Vector3 Top, float Radius)> Climbs = new();

    public static readonly TraversalSet Empty = new();

    public int Count => Ziplines.Count + Vines.Count + Climbs.Count;

    // ── wire (whole-list snapshot) ──
    public void Write(NetDataWriter w)
    {
        // Counts go out as ushort, so each list and each point count must stay at or below 65535.
        // Read must consume the fields in exactly this order.
        w.Put((ushort)Ziplines.Count);
        foreach (var z in Ziplines)
        {
            w.Put((ushort)z.Pts.Length);
            foreach (var p in z.Pts) NetPut(w, p);
        }
        w.Put((ushort)Vines.Count);
        foreach (var v in Vines)
        { NetPut(w, v.Anchor); NetPut(w, v.Launch); NetPut(w, v.Target); }
        w.Put((ushort)Climbs.Count);
        foreach (var (foot, top, r) in Climbs)
        { NetPut(w, foot); NetPut(w, top); w.Put(r); }
    }

    public static TraversalSet Read(NetDataReader r)
    {
        var t = new TraversalSet();
        int n = r.GetUShort();
        for (int i = 0; i < n; i++)
        {
            var z = new Zipline();
            z.Pts = new Vector3[r.GetUShort()];
            for (int j = 0; j < z.Pts.Length; j++) z.Pts[j] = NetGet(r);
            // Cum is not sent, so it is rebuilt here.
            z.Finish();
            t.Ziplines.Add(z);
        }
        int nv = r.GetUShort();
        for (int i = 0; i < nv; i++)
            t.Vines.Add(new SwingVine { Anchor = NetGet(r), Launch = NetGet(r), Target = NetGet(r) });
        int nc = r.GetUShort();
        for (int i = 0; i < nc; i++)
            t.Climbs.Add((NetGet(r), NetGet(r), r.GetFloat()));
        return t;
    }

    static void NetPut(NetDataWriter w, Vector3 v) { w.Put(v.X); w.Put(v.Y); w.Put(v.Z); }
    static Vector3 NetGet(NetDataReader r) => new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());

    // ── proximity queries ──

    /// <summary>Zipline whose START the feet are at.</summary>
    public int ZiplineAt(Vector3 feet, float reach = 1.8f)
    {
        int best = -1; float bd = reach;
        for (int i = 0; i < Ziplines.Count; i++)
        {
            // Measured from a point 2 units below the start, with a vertical
            // tolerance of 1.4 either way.
            var s = Ziplines[i].Start - new Vector3(0, 2f, 0);
            float dy = feet.Y - s.Y;
            // Only ziplines within 1.4 vertically are considered, and distance is then horizontal
            // only. A strict < keeps the lowest index on ties, and -1 means none is within reach.
            if (dy < -1.4f || dy > 1.4f) continue;
            float d = MathX.Dist2D(feet, s);
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    /// <summary>Nearest vine LAUNCH to hand height within reach.</summary>
    public int VineFromTrunk(Vector3 hands, float reach = 5.5f)
    {
        int best = -1; float bd = reach;
        for (int i = 0; i < Vines.Count; i++)
        {
            float d = Vector3.Distance(hands, Vines[i].Launch);
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    /// <summary>Nearest vine a rider can grab at hand position.
    /// On success `grabAt` is the distance down the vine from the anchor.</summary>
    public int VineAt(Vector3 hands, bool airborne, out float grabAt, out bool atLaunch)
    {
        int best = -1; float bd = 1.6f;
        grabAt = 0; atLaunch = false;
        for (int i = 0; i < Vines.Count; i++)
        {
            var v = Vines[i];
            // Launch handle, reachable from ground or a ledge.
            float d = Vector3.Distance(hands, v.Launch);
            // bd is shared across vines and holds, so a later candidate wins only if strictly
            // closer.
            if (d < bd) { bd = d; best = i; grabAt = v.Length; atLaunch = true; }
            // Middle hand-hold — airborne only.
            if (!airborne) continue;
            var A = v.Anchor;
            // Clamp the hold depth to [1.5, Length].
            float depth = MathX.Clamp(A.Y - hands.Y, 1.5f, v.Length);
            var handPos = A - new Vector3(0, depth, 0);
            d = Vector3.Distance(hands, handPos);
            if (d < bd) { bd = d; best = i; grabAt = depth; atLaunch = false; }
        }
        return best;
    }
}
