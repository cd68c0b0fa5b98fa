using System.Numerics;
using DorviTec.Items;
using DorviTec.Vehicles;

namespace DorviTec.Bots;

/// <summary>How capable a bot is.</summary>
public enum BotTier : byte { Easy, Medium, Hard }

/// <summary>
/// A value-type snapshot of one player, copied rather than shared.
/// </summary>
public struct BotPlayer
{
	public ushort    Id;
	public Vector3   Pos;
	public Vector3   Vel;
	public MoveMode  Mode;
	public bool      Crouched;
	public bool      Mate;
	public bool      Npc;
	public bool      Firing;
	public bool      Prone;
}

public enum BotOrderKind : byte { Follow, Move, Defend, Attack, Loot, Trade, Hold, None = Follow }  // None: a cleared order (default) - to a bot the same as Follow

/// <summary>Where a bot's frame went. One slot per Update stage.</summary>
public enum BotStage
{
	/// <summary>
	/// Total comes first and Count last. New stages go between them, because Count is only correct
	/// as the number of stages while it is the final member.
	/// </summary>
	Total,
	Scan,
	Inventory,
	LootPick,
	NavSearch,
	LongRoute,
	Fight,
	Craft,
	Health,
	Floors,
	/// <summary>
	/// Not a stage but the number of stages before it.
	/// </summary>
	Count,
}

public struct BotMate
{
	public ushort  Id;
	public Vector3 Pos;
	public Vector3 Vel;
	public MoveMode Mode;
	public bool    Human;
	public bool    Alive;
	public bool    Recallable;
	public bool    PosKnown;
	public uint    Vehicle;      // nonzero: the vehicle it rides
}

public struct BotVehicle
{
	/// <summary>
	/// Same type as BotMate.Vehicle, so the two compare directly. Because that field uses zero for
	/// "none", a vehicle id of zero cannot be told apart from no vehicle.
	/// </summary>
	public uint    Id;
	public VehicleType Type;
	public Vector3 Pos;
	public float   Yaw;
	public float   Speed;        // signed
	/// <summary>
	/// A player id of zero therefore cannot be a driver.
	/// </summary>
	public ushort  Driver;       // 0 = unoccupied
	public int     FreeSeats;
	public bool    Enemy;
	public bool    Stuck;
	public bool    Flying;       // airborne
	public double  StoppedFor;
}
