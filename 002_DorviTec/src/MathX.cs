using System.Numerics;

namespace DorviTec;

/// <summary>
/// Shared math helpers. Angles are radians; yaw 0 faces -Z and +π/2 faces -X
/// (yaw = Atan2(-dir.X, -dir.Z)), pitch is positive looking up.
/// </summary>
public static class MathX
{
    /// <summary>Horizontal distance, Y ignored.</summary>
    public static float Dist2D(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Distance from p to the segment a-b.</summary>
    public static float DistToSegment2D(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float len2 = ab.LengthSquared();
        // A zero-length segment is its end point.
        float t = len2 > 1e-12f ? Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
        return Vector2.Distance(p, a + ab * t);
    }

    /// <summary>Unit direction of a yaw in the horizontal plane.</summary>
    public static Vector3 FlatForward(float yaw) => new(-MathF.Sin(yaw), 0f, -MathF.Cos(yaw));

    /// <summary>Unit right of a yaw in the horizontal plane (forward x up).</summary>
    public static Vector3 FlatRight(float yaw) => new(MathF.Cos(yaw), 0f, -MathF.Sin(yaw));

    /// <summary>Unit view direction of a yaw and pitch.</summary>
    public static Vector3 Forward(float yaw, float pitch)
    {
        float c = MathF.Cos(pitch);
        return new(-MathF.Sin(yaw) * c, MathF.Sin(pitch), -MathF.Cos(yaw) * c);
    }

    /// <summary>Rotates a local vector about Y by yaw: local -Z onto FlatForward, +X onto FlatRight.</summary>
    public static Vector3 RotY(Vector3 v, float yaw)
    {
        float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
        return new(c * v.X + s * v.Z, v.Y, -s * v.X + c * v.Z);
    }

    /// <summary>Inverse of RotY.</summary>
    public static Vector3 InvRotY(Vector3 v, float yaw)
    {
        float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
        return new(c * v.X - s * v.Z, v.Y, s * v.X + c * v.Z);
    }

    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    /// <summary>Unclamped linear blend: a at t 0, b at t 1.</summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>Angle brought into [-π, π].</summary>
    public static float WrapAngle(float a) => MathF.IEEERemainder(a, MathF.Tau);

    public static float Rad(float deg) => deg * (MathF.PI / 180f);

    public static float Deg(float rad) => rad * (180f / MathF.PI);

    /// <summary>Yaw in a ushort: the full turn in 65536 steps.</summary>
    public static ushort PackYaw(float yaw) => (ushort)(int)MathF.Round(WrapAngle(yaw) * (32768f / MathF.PI));

    /// <summary>Yaw back from PackYaw, in [-π, π).</summary>
    public static float UnpackYaw(ushort v) => (short)v * (MathF.PI / 32768f);

    /// <summary>Pitch in a signed byte: ±π/2 in 127 steps each way, clamped.</summary>
    public static sbyte PackPitch(float pitch) => (sbyte)Math.Clamp((int)MathF.Round(pitch * (127f / (MathF.PI / 2f))), -127, 127);

    public static float UnpackPitch(sbyte v) => v * ((MathF.PI / 2f) / 127f);
}
