using System.Numerics;
using DorviTec.Items;
using DorviTec.Net;

namespace DorviTec.Server;

/// <summary>
/// The server side of a networked entity: the wire model plus what only the server keeps
/// (its contents, who looks into it, its owner and timers).
/// </summary>
public sealed class SEntity
{
    public NetEntity Net = null!;
    public uint Id => Net.Id;
    public EntKind Kind => Net.Kind;
    public ItemContainer? Items;
    /// <summary>Players with this container open.</summary>
    public readonly HashSet<ServerPlayer> Looters = new();
    /// <summary>The id of the player who placed it, 0 for none.</summary>
    public ushort Owner;
    /// <summary>Rounds left in a trap or turret; boxes keep the contents version last sent to looters here.</summary>
    public int Ammo;
    /// <summary>Area-of-interest cell key; long.MinValue for entities outside the cell grid.</summary>
    public long Cell;
    public double NextFire, LastDamaged, Created, Upgraded;
}

/// <summary>The object kinds of ObjSnap.Kind that have a name here.</summary>
public static class ObjKind
{
    public const byte Chinook = 3;
    /// <summary>Carries the vehicle pose, seats and gauge on the wire.</summary>
    public const byte Vehicle = 4;
    /// <summary>Kind 5 carries a turret pose: the patrol helicopter and the Bradley.</summary>
    public const byte Bradley = 5;
}

/// <summary>
/// A simulated moving object sent as an ObjSnap: thrown and fired explosives, supply drops,
/// aircraft and the bodies of vehicles.
/// </summary>
public sealed class SObject
{
    public uint Id;
    public Vector3 Pos, Vel;
    public ushort Def;
    public byte Kind;
    /// <summary>Game time it goes off (or, for a thrown melee weapon, when it left the hand).</summary>
    public double Fuse;
    public ServerPlayer? Owner;
    /// <summary>The blast of a rocket fired by no item (helicopter, Bradley, satellite); null uses the item's.</summary>
    public ExplosiveDef? Shell;
    /// <summary>A fuse that failed: it lies there and never goes off.</summary>
    public bool Dud;
    public bool Stuck;
    public uint StuckTo, IgnoreEntity;
    public int Bounces;
    public GameServer.SVehicle? Vehicle;
}

/// <summary>A bullet, arrow or thrown weapon in flight, stepped each tick and tested against rewound players.</summary>
public sealed class Projectile
{
    public ServerPlayer? Owner;
    public ushort Weapon;
    public WeaponDef? W;
    public ushort Ammo;
    public Vector3 Pos, Vel;
    /// <summary>Game time it expires.</summary>
    public double Life;
    public float Traveled;
    public float Damage, HeadMul = 2f, Drag, GravityMul = 1f;
    public float[]? DamageTypes, Bones;
    /// <summary>Ticks the shooter's view lagged: targets are tested where they stood then.</summary>
    public int Rewind;
    public uint IgnoreEntity;
    public bool Arrow, Burns;
    public ExplosiveDef? Blast;
    /// <summary>A thrown weapon: the item itself, dropped where it lands, and the object drawn for it.</summary>
    public Item? Thrown;
    public SObject? Obj;
}
