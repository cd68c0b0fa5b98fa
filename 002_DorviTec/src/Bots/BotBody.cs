using System.Collections.Generic;
using System.Numerics;
using DorviTec.Building;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Zone;

namespace DorviTec.Bots;

/// <summary>
/// What a bot's brain sees and does, whoever runs it: ClientBotBody reads a ClientSession like a
/// human player, the server's body reads its own player directly. The brain only talks to this.
/// </summary>
public abstract class BotBody
{
    // world and match
    public abstract GameMap Map { get; }
    public abstract ColliderWorld World { get; }
    /// <summary>Seconds on the body's clock.</summary>
    public abstract double Clock { get; }
    public abstract MatchInfo Match { get; }
    /// <summary>Seconds since the plane took off.</summary>
    public abstract float PlaneTime { get; }

    // self
    public abstract ushort MyId { get; }
    public abstract int Team { get; }
    /// <summary>In the world and able to act.</summary>
    public abstract bool Joined { get; }
    public abstract MoveState Self { get; }
    public abstract Vector3 Eye { get; }
    public abstract float Health { get; }
    public abstract float HealPending { get; }
    public abstract float Calories { get; }
    public abstract float Hydration { get; }
    public abstract bool Bleeding { get; }
    public abstract int ActiveSlot { get; }
    /// <summary>Seconds of reload left, 0 when none runs.</summary>
    public abstract float ReloadLeft { get; }
    public abstract bool Using { get; }
    public abstract int CraftQueued { get; }
    public abstract bool Reviving { get; }

    // inventory and loot
    public abstract Item[] Main { get; }
    public abstract Item[] Belt { get; }
    public abstract Item[] Wear { get; }
    /// <summary>Slots of the open loot container; empty when none.</summary>
    public abstract Item[] Loot { get; }
    /// <summary>Entity being looted, 0 for none.</summary>
    public abstract uint LootEntity { get; }

    // zone
    public abstract bool HasZone { get; }
    public abstract ZoneState Zone { get; }

    // what is around
    /// <summary>Adds the entities within r of c.</summary>
    public abstract void Entities(Vector3 c, float r, List<NetEntity> into);
    /// <summary>The entity with this id, null when unknown.</summary>
    public abstract NetEntity? Entity(uint id);
    /// <summary>Adds the other players within r of c.</summary>
    public abstract void Players(Vector3 c, float r, List<BotPlayer> into);
    public abstract void Mates(List<BotMate> into);
    /// <summary>The skull of a dead mate nearest to near, if any.</summary>
    public abstract bool FindSkull(ushort owner, Vector3 near, out uint entity, out Vector3 pos);
    public abstract bool Vehicle(uint id, out BotVehicle v);
    /// <summary>The vehicle this bot is in, if any.</summary>
    public abstract bool Riding(out BotVehicle v);
    /// <summary>The nearest animal hunting this bot, if any.</summary>
    public abstract bool AnimalThreat(out Vector3 pos, out float height, out string name);

    // actions
    public abstract void Ready();
    public abstract void Use(uint entity);
    public abstract void MoveItem(ContainerId sc, int ss, ContainerId dc, int ds, int amount);
    public abstract void Drop(ContainerId c, int slot, int amount);
    public abstract void CloseLoot();
    public abstract void Deploy(int slot, byte rot, float yaw, float pitch);
    public abstract void ItemAction(ContainerId c, int slot, byte action);
    public abstract void ModAttach(ContainerId mc, int ms, ContainerId gc, int gs);
    public abstract void Craft(ushort def, int count);
    public abstract void Build(BlockType t, byte rot, float yaw, float pitch);
    /// <summary>Buys a dead mate back at a shop.</summary>
    public abstract void CallBack(uint shop, ushort owner);

    // only the server knows these; a client bot has no orders, markers or looters
    /// <summary>The order a human mate gave this bot.</summary>
    public virtual BotOrder Order => default;
    /// <summary>The map marker a player has set, if any.</summary>
    public virtual bool MarkerOf(ushort player, out Vector3 at) { at = default; return false; }
    /// <summary>The player looting this bot's container, 0 for none.</summary>
    public virtual ushort LootedBy => 0;
    /// <summary>Hands the loot over to a player.</summary>
    public virtual void HandOver(ushort to) { }
}
