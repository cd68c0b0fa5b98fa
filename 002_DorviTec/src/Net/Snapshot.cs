/*
 * Builds and encodes the per-client state packet. It holds a header with the receiving player's
 * own movement, vitals, crafting, zipline and seat state, then rows for other players and dynamic
 * objects. FillPacket takes slices of full player and object lists into Players and Objects by
 * estimated byte size, and the caller keeps the pi and oi cursors between calls so that long lists
 * spread over several packets. Write encodes the header and rows, and Read decodes them in the
 * same order, starting after the message-type byte that Write emits first. The size estimates must
 * track the layout byte for byte.
 */
using System.Numerics;
using LiteNetLib.Utils;
using DorviTec.Physics;

namespace DorviTec.Net;

/// <summary>
/// One dynamic world object in a snapshot. Boats and helis carry extra
/// pose, seat and state data.
/// </summary>
public struct ObjSnap
{
    public const byte KindDud = 7;
    public uint Id;
    public ushort Def;
    public Vector3 Pos;
    public byte Kind;             // 4 boat | 5 heli | 7 dud
    public float Yaw;
    public float Pitch;
    public float Roll;
    // boat / heli only
    public ushort Driver;
    public ushort[] Passengers;
    public byte Gauge;          // boat only
    public bool Running;
    public byte Hp;
    // heli only - gun yaw/pitch
    public float TurretYaw;
    public float GunPitch;

    /// <summary>
    /// Id 0 never matches, because 0 marks an empty seat in FreeSeat and PassengerCount.
    /// </summary>
    public readonly bool IsPassenger(ushort id)
    {
        if (Passengers != null && id != 0)
            foreach (ushort p in Passengers) if (p == id) return true;
        return false;
    }
    /// <summary>
    /// A null array means every seat is free. Otherwise only the first seatCount entries are
    /// checked. For example, with Passengers [5, 0], seatCount 1 gives false and seatCount 2 gives
    /// true.
    /// </summary>
    public readonly bool FreeSeat(int seatCount)
    {
        if (seatCount <= 0) return false;
        if (Passengers == null) return true;
        for (int i = 0; i < Passengers.Length && i < seatCount; i++)
            if (Passengers[i] == 0) return true;
        return false;
    }
    /// <summary>
    /// Counts only nonzero ids, since 0 entries are empty seats.
    /// </summary>
    public readonly int PassengerCount()
    {
        int n = 0;
        if (Passengers != null)
            foreach (ushort p in Passengers) if (p != 0) n++;
        return n;
    }
}

/// <summary>
/// State snapshot. Packet layout is part of the protocol.
/// </summary>
public sealed class Snapshot
{
    public uint Tick;
    public uint LastSeq;
    public MoveState Self;
    public float Health;
    public float HealPending;
    public PFlags SelfFlags;
    public float ReviveProgress;
    public float Stamina;          // 0..1
    public byte ActiveSlot;
    public float ReloadLeft;
    public float UseLeft;
    public ushort Spectating;      // who is followed when dead - 0 free fly
    public byte Holster;
    // metabolism gauges
    public float Calories, Hydration;
    public float Oxygen = 1f;
    public ushort CraftDef;
    public float CraftLeft, CraftTotal;
    public byte CraftQueued;
    public readonly List<PlayerSnap> Players = new();
    public readonly List<ObjSnap> Objects = new();

    /// <summary>
    /// The sum of every fixed header field Write emits. It includes the message byte, tick and
    /// sequence, movement, vitals, crafting, zipline and prone fields, the carrier id, and both row
    /// counts, and comes to 162.
    /// </summary>
    public const int HeaderBytes = 162;

    // Local only travels while Carrier != 0, so the estimate must match the write
    public int HeaderSize => HeaderBytes + (Self.Carrier != 0 ? 12 : 0);

    /// <summary>
    /// Byte estimate for one player row. Mods travel as a count plus 2 bytes per
    /// mod, capped at 8 because the write truncates there too.
    /// </summary>
    public static int PlayerBytes(in PlayerSnap p) => 27 + 2 * Math.Min(p.Mods?.Count ?? 0, 8);
    /// <summary>
    /// The base is 19 bytes: id 4, def 2, kind 1, position 12. Boats add 10 bytes for yaw, pitch,
    /// roll, driver, passenger count, hp, gauge and running, plus 2 per passenger. Helis add 9
    /// bytes for yaw, pitch, roll, turret yaw, gun pitch, hp and running. Every other kind sends
    /// the base only.
    /// </summary>
    public static int ObjectBytes(in ObjSnap o) => o.Kind switch
    {
        4 => 29 + 2 * (o.Passengers?.Length ?? 0), // boat
        5 => 28, // heli
        _ => 19,
    };

    /// <summary>
    /// Player and object indices persist across calls. Fills players, then objects,
    /// until the byte cap; at least one row always goes out per packet.
    /// </summary>
    public void FillPacket(List<PlayerSnap> players, ref int pi,
        List<ObjSnap> objects, ref int oi, int maxBytes)
    {
        // The row lists are reused per packet, so clearing them keeps rows from the previous slice
        // out.
        Players.Clear();
        Objects.Clear();
        int used = HeaderSize;
        while (pi < players.Count)
        {
            int b = PlayerBytes(players[pi]);
            // The Players.Count check lets the first row through even if it alone exceeds the cap.
            // Returning instead of breaking means objects start only once every player has gone
            // out. For example, with a cap of 200 and a 162-byte header, one 27-byte player gives
            // 189, and the next would reach 216, so the packet ends with pi on that player.
            if (used + b > maxBytes && Players.Count > 0) return;
            used += b;
            Players.Add(players[pi++]);
        }
        while (oi < objects.Count)
        {
            int b = ObjectBytes(objects[oi]);
            // An object is always taken if the packet has no rows yet, so an oversized object
            // still makes progress.
            if (used + b > maxBytes && Players.Count + Objects.Count > 0) break;
            used += b;
            Objects.Add(objects[oi++]);
        }
    }

    public void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.Snapshot); w.Put(Tick); w.Put(LastSeq);
        NetEntity.PutV(w, Self.Pos); NetEntity.PutV(w, Self.Vel);
        w.Put((byte)Self.Mode);
        // Eight movement booleans are packed into one byte, bits 0 to 7 in this order, and Read
        // unpacks them with the same masks.
        w.Put((byte)((Self.Grounded ? 1 : 0) | (Self.Crouched ? 2 : 0)
            | (Self.JumpHeld ? 4 : 0) | (Self.ChuteCut ? 8 : 0) | (Self.Winded ? 16 : 0)
            | (Self.Noclip ? 32 : 0) | (Self.Climbing ? 64 : 0) | (Self.Prone ? 128 : 0)));
        w.Put(Self.AirPeakY); w.Put(Self.ChuteT);
        w.Put(Self.Stamina); w.Put(Self.StaminaMax); w.Put(Self.StaminaRegen); w.Put(Self.StaminaIdle);
        // Lean in -1..1 is scaled to a signed byte. For example, 0.5 gives round(63.5) = 64 and
        // reads back as 64/127, about 0.504. Values past ±1 clamp to ±127.
        w.Put((sbyte)Math.Clamp((int)MathF.Round(Self.Lean * 127f), -127, 127));
        w.Put(Health); w.Put(HealPending); w.Put((ushort)SelfFlags);
        w.Put(ReviveProgress); w.Put(ActiveSlot); w.Put(Holster);
        w.Put(ReloadLeft); w.Put(UseLeft); w.Put(Spectating);
        // Calories and hydration lose their fractions, so 812.6 travels as 813.
        w.Put((ushort)MathF.Round(Calories)); w.Put((ushort)MathF.Round(Hydration));
        // Oxygen in 0..1 becomes 0..255. For example, 0.5 rounds to 128 and reads back as about
        // 0.502.
        w.Put((byte)Math.Clamp((int)MathF.Round(Oxygen * 255), 0, 255));
        w.Put(CraftDef); w.Put(CraftLeft); w.Put(CraftTotal); w.Put(CraftQueued);
        // zipline travel state
        w.Put(Self.TravIdx); w.Put(Self.TravT); w.Put(Self.TravV); w.Put(Self.TravClock);
        NetEntity.PutV(w, Self.TravFrom); NetEntity.PutV(w, Self.TravTo);
        // crawl key tracking + pose easing
        w.Put(Self.UseHeld); w.Put(Self.ProneHeld); w.Put(Self.ProneT);
        w.Put(Self.ProneLift); w.Put(Self.ProneTilt);
        // seat mount
        w.Put(Self.Carrier);
        // The seat-local position is present only for a nonzero carrier. Read and HeaderSize test
        // the same condition, which keeps the stream and the estimate aligned.
        if (Self.Carrier != 0) NetEntity.PutV(w, Self.Local); // seat-local pos
        w.Put((ushort)Players.Count);
        foreach (var p in Players)
        {
            w.Put(p.Id); NetEntity.PutV(w, p.Pos); w.Put(MathX.PackYaw(p.Yaw));
            w.Put(MathX.PackPitch(p.Pitch));
            w.Put((byte)p.Mode); w.Put((ushort)p.Flags); w.Put(p.Held);
            w.Put(p.Hp); w.Put(p.LookYaw); w.Put(p.LookPitch);
            w.Put(p.Lights); NetEntity.PutMods(w, p.Mods);
        }
        w.Put((ushort)Objects.Count);
        foreach (var o in Objects) PutObj(w, o);
    }

    public static void PutObj(NetDataWriter w, in ObjSnap o)
    {
        w.Put(o.Id); w.Put(o.Def); w.Put(o.Kind); NetEntity.PutV(w, o.Pos);
        // Kind 4 rows carry a variable passenger list counted in one byte. Kind 5 rows have a
        // fixed tail. Other kinds, including KindDud, end after the position.
        if (o.Kind == 4)
        {
            w.Put(MathX.PackYaw(o.Yaw)); w.Put(MathX.PackPitch(o.Pitch)); w.Put(MathX.PackPitch(o.Roll));
            w.Put(o.Driver); w.Put((byte)(o.Passengers?.Length ?? 0));
            if (o.Passengers != null) foreach (var p in o.Passengers) w.Put(p);
            w.Put(o.Hp); w.Put(o.Gauge); w.Put(o.Running);
        }
        else if (o.Kind == 5)
        {
            w.Put(MathX.PackYaw(o.Yaw)); w.Put(MathX.PackPitch(o.Pitch)); w.Put(MathX.PackPitch(o.Roll));
            w.Put(MathX.PackYaw(o.TurretYaw)); w.Put(MathX.PackPitch(o.GunPitch));
            w.Put(o.Hp); w.Put(o.Running);
        }
    }

    /// <summary>
    /// Read begins at the tick, so the caller must already have consumed the message-type byte.
    /// </summary>
    public static Snapshot Read(NetDataReader r)
    {
        var s = new Snapshot { Tick = r.GetUInt(), LastSeq = r.GetUInt() };
        s.Self.Pos = NetEntity.GetV(r); s.Self.Vel = NetEntity.GetV(r);
        s.Self.Mode = (MoveMode)r.GetByte();
        byte fl = r.GetByte();
        s.Self.Grounded = (fl & 1) != 0; s.Self.Crouched = (fl & 2) != 0;
        s.Self.JumpHeld = (fl & 4) != 0; s.Self.ChuteCut = (fl & 8) != 0; s.Self.Winded = (fl & 16) != 0;
        s.Self.Noclip = (fl & 32) != 0; s.Self.Climbing = (fl & 64) != 0;
        s.Self.Prone = (fl & 128) != 0;
        s.Self.AirPeakY = r.GetFloat(); s.Self.ChuteT = r.GetFloat();
        s.Self.Stamina = r.GetFloat();
        s.Self.StaminaMax = r.GetFloat();
        s.Self.StaminaRegen = r.GetFloat();
        s.Self.StaminaIdle = r.GetFloat();
        // Decoding divides by 127 to undo Write's scaling, giving -1..1.
        s.Self.Lean = r.GetSByte() / 127f;
        s.Health = r.GetFloat(); s.HealPending = r.GetFloat(); s.SelfFlags = (PFlags)r.GetUShort();
        s.ReviveProgress = r.GetFloat(); s.ActiveSlot = r.GetByte();
        s.Holster = r.GetByte(); s.ReloadLeft = r.GetFloat(); s.UseLeft = r.GetFloat();
        s.Spectating = r.GetUShort();
        s.Calories = r.GetUShort(); s.Hydration = r.GetUShort();
        s.Oxygen = r.GetByte() / 255f;
        s.CraftDef = r.GetUShort(); s.CraftLeft = r.GetFloat(); s.CraftTotal = r.GetFloat();
        s.CraftQueued = r.GetByte();
        s.Self.TravIdx = r.GetUShort(); s.Self.TravT = r.GetFloat();
        s.Self.TravV = r.GetFloat(); s.Self.TravClock = r.GetFloat();
        s.Self.TravFrom = NetEntity.GetV(r); s.Self.TravTo = NetEntity.GetV(r);
        s.Self.UseHeld = r.GetBool(); s.Self.ProneHeld = r.GetBool();
        s.Self.ProneT = r.GetFloat(); s.Self.ProneLift = r.GetFloat(); s.Self.ProneTilt = r.GetFloat();
        s.Self.Carrier = r.GetUInt();
        // The local position is read only when the carrier is nonzero, mirroring Write.
        if (s.Self.Carrier != 0) s.Self.Local = NetEntity.GetV(r);
        int pc = r.GetUShort();
        for (int i = 0; i < pc; i++)
            s.Players.Add(new PlayerSnap
            {
                Id = r.GetUShort(), Pos = NetEntity.GetV(r),
                Yaw = MathX.UnpackYaw(r.GetUShort()), Pitch = MathX.UnpackPitch(r.GetSByte()),
                Mode = (MoveMode)r.GetByte(), Flags = (PFlags)r.GetUShort(),
                Held = r.GetUShort(), Hp = r.GetByte(),
                LookYaw = r.GetSByte(), LookPitch = r.GetSByte(), Lights = r.GetByte(),
                Mods = NetEntity.GetMods(r)
            });
        int oc = r.GetUShort();
        for (int i = 0; i < oc; i++) s.Objects.Add(GetObj(r));
        return s;
    }

    public static ObjSnap GetObj(NetDataReader r)
    {
        var o = new ObjSnap { Id = r.GetUInt(), Def = r.GetUShort(), Kind = r.GetByte(), Pos = NetEntity.GetV(r) };
        if (o.Kind == 4)
        {
            o.Yaw = MathX.UnpackYaw(r.GetUShort()); o.Pitch = MathX.UnpackPitch(r.GetSByte());
            o.Roll = MathX.UnpackPitch(r.GetSByte());
            o.Driver = r.GetUShort();
            int n = r.GetByte();
            // A zero passenger count leaves Passengers null, which IsPassenger, FreeSeat and
            // PassengerCount handle as no passengers.
            if (n > 0) { o.Passengers = new ushort[n]; for (int i = 0; i < n; i++) o.Passengers[i] = r.GetUShort(); }
            o.Hp = r.GetByte(); o.Gauge = r.GetByte(); o.Running = r.GetBool();
        }
        else if (o.Kind == 5)
        {
            o.Yaw = MathX.UnpackYaw(r.GetUShort());
            o.Pitch = MathX.UnpackPitch(r.GetSByte());
            o.Roll = MathX.UnpackPitch(r.GetSByte());
            o.TurretYaw = MathX.UnpackYaw(r.GetUShort()); o.GunPitch = MathX.UnpackPitch(r.GetSByte());
            o.Hp = r.GetByte(); o.Running = r.GetBool();
        }
        return o;
    }
}
