using System.Numerics;

namespace DorviTec.Building;

/// <summary>
/// A hinged door in a doorway. State 0 is shut, 1 open to the doorway's outer face (the way
/// WallFacing faces it), 2 open to its inner face. The leaf hangs on the doorway's -u end.
/// </summary>
public static class DoorSwing
{
    /// <summary>The doorway's run in world space (horizontal unit vector).</summary>
    public static Vector3 Along(BuildingInfo b, Block doorway)
        => MathX.RotY(doorway.Edge == 1 ? Vector3.UnitZ : Vector3.UnitX, b.Yaw);

    /// <summary>Opening state that swings the leaf away from a player standing at <paramref name="from"/>.</summary>
    public static byte AwayFrom(BuildingInfo b, Block doorway, Vector3 from)
    {
        var centre = b.ToWorld(BuildGeo.EdgeLocal(doorway));
        return Vector3.Dot(from - centre, Outward(b, doorway)) > 0 ? (byte)2 : (byte)1;
    }

    /// <summary>The leaf's box for a state: shut it fills the opening, open it stands out of it on one side.</summary>
    public static BuildGeo.Part Part(BuildingInfo b, Block doorway, byte state)
    {
        if (state is not (1 or 2)) return BuildGeo.DoorPart(b, doorway);
        bool z = doorway.Edge == 1;
        var along = z ? Vector3.UnitZ : Vector3.UnitX;
        var normal = (z ? Vector3.UnitX : Vector3.UnitZ) * OutSign(doorway) * (state == 1 ? 1f : -1f);
        // Hinged at the -u end of the 1.1 m opening, swung a quarter turn: 1.1 m long out of the wall.
        var c = BuildGeo.EdgeLocal(doorway) + new Vector3(0, 1.1f, 0) - along * 0.51f + normal * 0.55f;
        var h = z ? new Vector3(0.55f, 1.1f, 0.04f) : new Vector3(0.04f, 1.1f, 0.55f);
        return new BuildGeo.Part { Center = b.ToWorld(c), Half = h, Yaw = b.Yaw };
    }

    static float OutSign(Block doorway) => (doorway.Rot & 2) == 0 ? 1f : -1f;

    static Vector3 Outward(BuildingInfo b, Block doorway)
        => MathX.RotY((doorway.Edge == 1 ? Vector3.UnitX : Vector3.UnitZ) * OutSign(doorway), b.Yaw);
}
