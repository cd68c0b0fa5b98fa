using Vector3 = System.Numerics.Vector3;

namespace DorviTec.Bench;

/// <summary>One stop on a bench course: an arrival point with its radius, an orbit
/// around it, and the timing of a segment pass.</summary>
public sealed class BenchStop
{
    /// <summary>
    /// Vector3 is a struct, so reading Center copies it.
    /// </summary>
    public Vector3 Center;
    public float Radius;
    public float OrbitRadius;
    public float OrbitHeight;
    public float SweepDeg;
    public double SegStart;
    public double SegEnd;
    public double PassLength;
    public double OrbitStart;
    public double OrbitEnd;
    /// <summary>
    /// Text fields start empty rather than null, so unassigned stops read without null checks.
    /// </summary>
    public string Name = "";
    public string Path = "";
    public string Kind = "";
}
