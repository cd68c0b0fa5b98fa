using System.Numerics;
using DorviTec.Map;

namespace DorviTec.Physics;

/// <summary>What the transport plane's pass does to the ground below it.</summary>
public static class PlaneSim
{
    /// <summary>
    /// True when the plane's track, flown along planeYaw and ending at planeEnd, passes within the
    /// monument's radius plus margin: that monument is startled by the flyover and crowded by jumpers.
    /// </summary>
    public static bool WouldBeStartled(in MapMonument m, Vector3 planeEnd, float planeYaw, float margin)
    {
        Vector3 dir = MathX.FlatForward(planeYaw);
        var rel = new Vector3(m.Pos.X - planeEnd.X, 0f, m.Pos.Z - planeEnd.Z);
        // The plane stops at planeEnd, so only the part of the line before it counts.
        float along = MathF.Min(0f, Vector3.Dot(rel, dir));
        float off = (rel - dir * along).Length();
        return off < m.Radius + margin;
    }
}
