using System;

namespace DorviTec.Map;

using System.Numerics;

// An oriented box with an axis-aligned bound for a cheap reject.
public struct MapVolume
{
    public Vector3 Center, Half;
    public Vector3 AX, AY, AZ;      // axes of the box
    public Vector3 Min, Max;        // axis-aligned bound, for a cheap reject

    /// <summary>
    /// Assumes AX, AY, AZ are unit vectors with Half measured along them. Min and Max must enclose
    /// the box, or inside points get rejected. Boundary points count as inside.
    /// </summary>
    public bool Contains(Vector3 p)
    {
        if (p.X < Min.X || p.X > Max.X || p.Y < Min.Y || p.Y > Max.Y || p.Z < Min.Z || p.Z > Max.Z) return false;
        Vector3 d = p - Center;
        return MathF.Abs(Vector3.Dot(d, AX)) <= Half.X
            && MathF.Abs(Vector3.Dot(d, AY)) <= Half.Y
            && MathF.Abs(Vector3.Dot(d, AZ)) <= Half.Z;
    }
}
