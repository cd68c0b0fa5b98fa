using System.Numerics;

namespace DorviTec.Physics;

/// <summary>Where a player leaves the transport plane: behind and above its position.</summary>
public static class PlaneDoor
{
    public const float Back = 19f;
    public const float Up = 2.5f;
    public const float ExitSpeed = 25f;

    public static Vector3 Exit(Vector3 plane, Vector3 dir)
    {
        var flat = new Vector3(dir.X, 0f, dir.Z);
        // A vertical or zero dir falls back to +Z. For example, dir (0, 0, 2) gives plane + (0,
        // 2.5, -19).
        flat = flat.LengthSquared() > 1e-6f ? Vector3.Normalize(flat) : Vector3.UnitZ;
        return plane - flat * Back + new Vector3(0f, Up, 0f);
    }
}
