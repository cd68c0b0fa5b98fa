using System.Numerics;
using LiteNetLib.Utils;

namespace DorviTec.Net;

/// <summary>
/// A roster row for the overlay: id, name, team, kills, alive/bot/connected
/// and worn items.
/// </summary>
public sealed class RosterEntry
{
    public ushort Id;
    public string Name = "";
    public int Team = -1;
    public int Kills;
    public bool Alive = true, Bot, Connected = true;
    public bool Ready;
    public ushort[] Wear = Array.Empty<ushort>();
}

/// <summary>
/// High level match state, backs the HUD.
/// </summary>
public sealed class MatchInfo
{
    public MatchPhase Phase;
    public GameMode Mode;
    public float Countdown;             // seconds
    public int AliveTeams, AlivePlayers, TotalPlayers;
    public string ServerName = "";
    // plane track and the player limits.
    public Vector3 PlaneStart, PlaneEnd;
    public float PlaneSpeed, PlaneTime, MatchTime;
    /// <summary>The plane's heading along its track, as MathX.FlatForward reads a yaw.</summary>
    public float PlaneYaw => MathF.Atan2(-(PlaneEnd.X - PlaneStart.X), -(PlaneEnd.Z - PlaneStart.Z));
    public int MinPlayers, MaxPlayers;
    public int Loading;
    public byte[] SafeStates = Array.Empty<byte>();
    public int CallBackZones;
    public int MinicopterPrice = 750; public int RowboatPrice = 125; public int RhibPrice = 300;
    public int ScrapHeliPrice = 1250;
    public int InPlane;
    /// <summary>
    /// Matches the reader's default when the packet ends before this field.
    /// </summary>
    public float DayHour = -1f;         // time-of-day; -1 when unset
    public byte Weather;

    /// <summary>
    /// Ints travel as shorts or bytes unless noted.
    /// </summary>
    public void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.Match);
        w.Put((byte)Phase); w.Put((byte)Mode);
        w.Put(Countdown); w.Put((short)AliveTeams);
        w.Put((short)AlivePlayers); w.Put((short)TotalPlayers);
        NetEntity.PutV(w, PlaneStart); NetEntity.PutV(w, PlaneEnd);
        w.Put(PlaneSpeed); w.Put(PlaneTime); w.Put(MatchTime);
        w.Put((short)MinPlayers); w.Put((short)MaxPlayers);
        w.Put(ServerName); w.Put((short)Loading);
        // The length travels as a byte, so at most 255 states fit.
        w.Put((byte)SafeStates.Length);
        foreach (byte s in SafeStates) w.Put(s);
        // CallBackZones is clamped so that counts above 255 send 255.
        w.Put((byte)Math.Clamp(CallBackZones, 0, 255));
        w.Put(MinicopterPrice); w.Put(RowboatPrice); w.Put(RhibPrice);
        w.Put((short)InPlane);
        // Sent after InPlane because the reader takes the optional trailing fields in this order.
        w.Put(ScrapHeliPrice);
        w.Put(DayHour); w.Put(Weather);
    }

    /// <summary>
    /// The fields from InPlane onward are read only when enough bytes remain. A shorter packet
    /// decodes with the defaults 0, 1250, -1 and 0. New fields belong after Weather with the same
    /// guard.
    /// </summary>
    public static MatchInfo Read(NetDataReader r) => new()
    {
        Phase = (MatchPhase)r.GetByte(), Mode = (GameMode)r.GetByte(),
        Countdown = r.GetFloat(), AliveTeams = r.GetShort(),
        AlivePlayers = r.GetShort(), TotalPlayers = r.GetShort(),
        PlaneStart = NetEntity.GetV(r), PlaneEnd = NetEntity.GetV(r),
        PlaneSpeed = r.GetFloat(), PlaneTime = r.GetFloat(), MatchTime = r.GetFloat(),
        MinPlayers = r.GetShort(), MaxPlayers = r.GetShort(),
        ServerName = r.GetString(), Loading = r.GetShort(),
        SafeStates = ReadBytes(r), CallBackZones = r.GetByte(),
        MinicopterPrice = r.GetInt(), RowboatPrice = r.GetInt(), RhibPrice = r.GetInt(),
        InPlane = r.AvailableBytes >= 2 ? r.GetShort() : 0,
        ScrapHeliPrice = r.AvailableBytes >= 4 ? r.GetInt() : 1250,
        DayHour = r.AvailableBytes >= 4 ? r.GetFloat() : -1f,
        Weather = r.AvailableBytes >= 1 ? r.GetByte() : (byte)0
    };

    static byte[] ReadBytes(NetDataReader r)
    { int n = r.GetByte(); var a = new byte[n]; for (int i = 0; i < n; i++) a[i] = r.GetByte(); return a; }

    /// <summary>Plane position from elapsed flight time.</summary>
    public Vector3 PlanePos(float t)
    {
        var d = PlaneEnd - PlaneStart; float len = d.Length();
        // Distance is capped at the track length, so the plane stops at PlaneEnd. For example, a
        // 1000-unit track at speed 50 after 30 s gives 1500, capped to 1000. Tracks under 1 unit
        // return PlaneStart, which avoids dividing by a near-zero length.
        return len < 1f ? PlaneStart : PlaneStart + (d / len) * MathF.Min(len, t * PlaneSpeed);
    }
}

/// <summary>
/// One row of the match-report panel: what the session accumulates
/// server-side (kills, damage, time alive).
/// </summary>
public sealed class ResultEntry
{
    public ushort Id;
    public int Team;
    public int Kills, Placement, Assists;
    public float Damage, Survived;
    public bool Bot;
    public string Name = "";
}

/// <summary>
/// A server decided moment for the local feed.
/// </summary>
public sealed class GameEvent
{
    public EvKind Kind;
    public ushort A, B, Def;
    public float Value;
    public Vector3 Pos, Dir;
    public byte Flags;
    public string Text = "";
    public uint Seed;

    /// <summary>The sound an EvKind.Audio event plays, carried in Flags.</summary>
    public const byte AudClank = 1, AudBoom = 2;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.Event);
        w.Put((byte)Kind); w.Put(A); w.Put(B); w.Put(Def); w.Put(Value);
        NetEntity.PutV(w, Pos); NetEntity.PutV(w, Dir);
        // A null Text goes out as an empty string. Read must keep this order.
        w.Put(Flags); w.Put(Text ?? ""); w.Put(Seed);
    }

    public static GameEvent Read(NetDataReader r) => new()
    {
        Kind = (EvKind)r.GetByte(), A = r.GetUShort(), B = r.GetUShort(), Def = r.GetUShort(),
        Value = r.GetFloat(), Pos = NetEntity.GetV(r), Dir = NetEntity.GetV(r),
        Flags = r.GetByte(), Text = r.GetString(), Seed = r.GetUInt()
    };
}
