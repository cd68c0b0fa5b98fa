using System.Numerics;

namespace DorviTec.Net;

/// <summary>
/// One other player as a snapshot row (Snapshot.Write/Read), a demo frame and a kill replay
/// track carry it.
/// </summary>
public struct PlayerSnap
{
    public ushort Id;
    public Vector3 Pos;
    public float Yaw, Pitch;
    public MoveMode Mode;
    public PFlags Flags;
    /// <summary>Item def in hand, 0 for none.</summary>
    public ushort Held;
    public byte Hp;
    public sbyte LookYaw, LookPitch;
    public byte Lights;
    /// <summary>Mods on the held weapon; null for none.</summary>
    public IReadOnlyList<ushort>? Mods;
}
