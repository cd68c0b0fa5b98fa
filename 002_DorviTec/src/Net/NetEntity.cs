/*
 * Encodes one networked entity as a common header of id, kind, position and yaw, followed by a
 * block of fields chosen by the kind. Read decodes the same header, switches on the decoded kind
 * and reads the matching block, so both switches must stay in step field for field. Kinds not
 * listed in the switch carry the header only. Fields a kind does not send keep their initializer
 * values after Read, such as Team -1, Name "" and Mods null. ToBlock and ToBuilding turn a decoded
 * row into the building-domain objects.
 */
using System.Numerics;
using LiteNetLib.Utils;
using DorviTec.Building;

namespace DorviTec.Net;

/// <summary>
/// Flat wire model of a networked entity.
/// </summary>
public sealed class NetEntity
{
    public uint Id;
    public EntKind Kind;
    public Vector3 Pos;
    public float Yaw;
    // building piece
    public bool World;
    public uint Ref;       // owning building / elevator
    public BlockType Type;
    public int I, K, L;    // grid cell / level
    public byte Rot;
    public Grade Grade;    // upgrade tier
    // deployable
    public ushort Def;
    public int Team = -1;
    public byte State;
    public float Health, MaxHealth;
    public string Name = "";
    // sub-kind for multi-variant entities
    public byte Sub;
    // elevator level count / node progress
    public int Amount;
    // world/dropped item
    public ushort[] Mods;

    public void Write(NetDataWriter w)
    {
        w.Put(Id); w.Put((byte)Kind); PutV(w, Pos); w.Put(Yaw);
        switch (Kind)
        {
            case EntKind.Building: w.Put((short)Team); w.Put(World); break;
            case EntKind.Block:
                w.Put(Ref); w.Put((byte)Type); w.Put((short)I); w.Put((short)K);
                w.Put((byte)L); w.Put(Rot); w.Put((byte)Grade);
                w.Put(Health); w.Put(MaxHealth);
                w.Put((short)Team); w.Put(World); break;
            case EntKind.Deployable:
                w.Put(Def); w.Put(Ref); w.Put(State); w.Put(Health); w.Put(MaxHealth);
                w.Put((short)Team); w.Put(Sub); break;
            case EntKind.MapDoor: w.Put(Ref); w.Put(State); break;
            case EntKind.Elevator:
            // Elevator and Io share one layout and fall through to the same writes.
            case EntKind.Io: w.Put(Ref); w.Put(State); w.Put(Sub); w.Put(Amount); break;
            case EntKind.Gadget: w.Put(Ref); w.Put(State); w.Put(Sub); break;
            case EntKind.Container:
                w.Put(Sub); w.Put(State); w.Put(Name ?? ""); w.Put(Health); w.Put(MaxHealth); break;
            case EntKind.WorldItem:
                w.Put(Def); w.Put(Amount); PutMods(w, Mods); break;
            case EntKind.Collectible:
                w.Put(Def); w.Put(Amount); w.Put(Name ?? ""); break;
            case EntKind.Node: w.Put(Sub); w.Put(Health); w.Put(MaxHealth); break;
            case EntKind.Shop: w.Put(Sub); w.Put((short)Team); break;
        }
    }

    /// <summary>
    /// Initializer members run in textual order, so Id, Kind, Pos and Yaw are read in the order
    /// Write put them before the kind-specific switch runs.
    /// </summary>
    public static NetEntity Read(NetDataReader r)
    {
        var e = new NetEntity { Id = r.GetUInt(), Kind = (EntKind)r.GetByte(), Pos = GetV(r), Yaw = r.GetFloat() };
        switch (e.Kind)
        {
            case EntKind.Building: e.Team = r.GetShort(); e.World = r.GetBool(); break;
            case EntKind.Block:
                e.Ref = r.GetUInt(); e.Type = (BlockType)r.GetByte();
                e.I = r.GetShort(); e.K = r.GetShort(); e.L = r.GetByte();
                e.Rot = r.GetByte(); e.Grade = (Grade)r.GetByte();
                e.Health = r.GetFloat(); e.MaxHealth = r.GetFloat();
                e.Team = r.GetShort(); e.World = r.GetBool(); break;
            case EntKind.Deployable:
                e.Def = r.GetUShort(); e.Ref = r.GetUInt(); e.State = r.GetByte();
                e.Health = r.GetFloat(); e.MaxHealth = r.GetFloat(); e.Team = r.GetShort();
                e.Sub = r.GetByte(); break;
            case EntKind.MapDoor: e.Ref = r.GetUInt(); e.State = r.GetByte(); break;
            case EntKind.Elevator:
            case EntKind.Io: e.Ref = r.GetUInt(); e.State = r.GetByte(); e.Sub = r.GetByte(); e.Amount = r.GetInt(); break;
            case EntKind.Gadget: e.Ref = r.GetUInt(); e.State = r.GetByte(); e.Sub = r.GetByte(); break;
            case EntKind.Container:
                e.Sub = r.GetByte(); e.State = r.GetByte(); e.Name = r.GetString();
                e.Health = r.GetFloat(); e.MaxHealth = r.GetFloat(); break;
            case EntKind.WorldItem:
                e.Def = r.GetUShort(); e.Amount = r.GetInt(); e.Mods = GetMods(r); break;
            case EntKind.Collectible:
                e.Def = r.GetUShort(); e.Amount = r.GetInt(); e.Name = r.GetString(); break;
            case EntKind.Node: e.Sub = r.GetByte(); e.Health = r.GetFloat(); e.MaxHealth = r.GetFloat(); break;
            case EntKind.Shop: e.Sub = r.GetByte(); e.Team = r.GetShort(); break;
        }
        return e;
    }

    /// <summary>
    /// Ref, which holds the owning building id for Block rows, becomes the block's Building link.
    /// </summary>
    public Building.Block ToBlock() => new()
    {
        Id = Id, Building = Ref, Type = Type,
        I = I, K = K, L = L, Rot = Rot, Grade = Grade, Health = Health, MaxHealth = MaxHealth,
        Team = Team, World = World
    };
    /// <summary>
    /// The entity position becomes the building origin, and only the fields the Building case sends
    /// are copied.
    /// </summary>
    public BuildingInfo ToBuilding() => new()
    {
        Id = Id, Origin = Pos, Yaw = Yaw, Team = Team, World = World,
    };

    public static void PutV(NetDataWriter w, Vector3 v)
    { w.Put(v.X); w.Put(v.Y); w.Put(v.Z); }

    public static void PutMods(NetDataWriter w, System.Collections.Generic.IReadOnlyList<ushort> mods)
    {
        // A null list counts as empty, and at most eight mods are written. For example, ten mods
        // send a count of 8 and only the first eight ids, which matches Snapshot.PlayerBytes.
        int n = Math.Min(mods?.Count ?? 0, 8);
        w.Put((byte)n);
        for (int i = 0; i < n; i++) w.Put(mods[i]);
    }

    public static ushort[] GetMods(NetDataReader r)
    {
        int n = r.GetByte();
        // A zero count decodes to null rather than an empty array, so an empty list written by
        // PutMods reads back as null.
        if (n == 0) return null;
        var m = new ushort[n];
        for (int i = 0; i < n; i++) m[i] = r.GetUShort();
        return m;
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the three reads take X, Y and Z in the order PutV
    /// wrote them.
    /// </summary>
    public static Vector3 GetV(NetDataReader r) => new(r.GetFloat(), r.GetFloat(), r.GetFloat());
}
