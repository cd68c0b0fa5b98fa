using System.Numerics;

namespace DorviTec.Net;

/// <summary>One player row of the admin ESP message.</summary>
public struct EspPlayer
{
    public ushort Id;
    public Vector3 Pos;
    public int Team;
    public byte Hp;
    public MoveMode Mode;
    /// <summary>Bits: 1 bot, 2 NPC, 4 admin.</summary>
    public byte Kind;
    public ushort Held;
}

/// <summary>One player-built structure of the admin ESP message: centre of its blocks.</summary>
public struct EspBuilding
{
    public Vector3 Pos;
    public int Team;
    public ushort Blocks;
}
