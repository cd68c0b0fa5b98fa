using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiteNetLib.Utils;

namespace DorviTec.Net;

/// <summary>A player's result, written once at the end, for the player counts and the kill
/// feed that a reader shows without playing a single tick.</summary>
public sealed class DemoPlayerStat
{
    public int Id { get; set; }
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The team tag, -1 for a loner.</summary>
    public int Team { get; set; } = -1;
    public bool Bot { get; set; }
    public int Placement { get; set; }
    public int Kills { get; set; }
    public int Assists { get; set; }
    public int Headshots { get; set; }
    public float Damage { get; set; }
    /// <summary>Seconds alive.</summary>
    public float Survived { get; set; }
    public bool Won { get; set; }
}

public sealed class DemoKill
{
    public float T { get; set; }
    public int Killer { get; set; }
    public int Victim { get; set; }
    public bool Headshot { get; set; }
    public float Distance { get; set; }
    public string Weapon { get; set; } = "";
    public string How { get; set; } = "";
}

/// <summary>
/// A match recording. Reliable messages go in as the server's own bytes, and snapshots as the
/// entity, player and object records they turned into, so a demo plays back through the
/// game's ordinary message handlers.
///
/// <para><b>Format v1, in full:</b>
/// <code>
///   file   := magic ("RRDEMO1\n")  header_len:u32  header_json  body_len:u32  deflate(body)
///   header := {"v":1,"server","mode","map","forest_density","started","map_hash","col_hash",
///              "pop_hash", map/col/pop byte counts, "winner_team","protocol", first/last tick,
///              "duration","players":[{id,key,name,team,bot,placement,kills,assists,
///              headshots,damage,survived,won}], "kills":[{t,killer,victim,headshot,distance,
///              weapon,how}]}
///   body   := *record
///   record := tick_delta:varint  kind:u8  len:varint  payload
///             kinds: 1 raw (one reliable server->client message, verbatim)
///                    2 spawn (entity)   3 update (entity)   4 destroy (u32 id, u8 fx)
///                    5 event (f32 range, then the event as GameEvent writes it)
///                    6 frame (player table)   7 objects (world objects table)
///   frame  := n:varint ( id:varint mask:u8 [dx dy dz:zigzag varint if P] [yaw:u16 pitch:i8 if V]
///             [mode:u8 flags:u16 if M] [held:u16 modcount:u8 mods:u16* if H]
///             [hp:u8 if Hp] [look_yaw:i8 look_pitch:i8 if L] )*        bit 0x80 = new
///             gone:varint ( id:varint )*
///   objs   := n:varint ( Snapshot.PutObj )* gone:varint ( id:u32 )*
/// </code>
/// A file whose "v" is not 1 is refused rather than misplayed.</para>
/// </summary>
public sealed class DemoHeader
{
    /// <summary>
    /// Snake case gives the format's field names (forest_density, map_hash, and so on).
    /// Never-ignore writes fields that still hold their defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public int V { get; set; } = 1;
    public string Server { get; set; } = "";
    /// <summary>The mode's short name, for the catalogue.</summary>
    public string Mode { get; set; } = "";
    public string Map { get; set; } = "";
    public int ForestDensity { get; set; } = 100;
    public string Started { get; set; } = "";
    public string MapHash { get; set; } = "";
    public string ColHash { get; set; } = "";
    public string PopHash { get; set; } = "";
    public long MapBytes { get; set; }
    public long ColBytes { get; set; }
    public long PopBytes { get; set; }
    /// <summary>The winning team when one won, for the catalogue.</summary>
    public int WinnerTeam { get; set; } = -1;
    public int Protocol { get; set; }
    public uint FirstTick { get; set; }
    public uint LastTick { get; set; }
    public float Duration { get; set; }
    public List<DemoPlayerStat> Players { get; set; } = new();
    public List<DemoKill> Kills { get; set; } = new();

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// A JSON literal null yields a default header, whose V is 1.
    /// </summary>
    public static DemoHeader FromJson(string s) => JsonSerializer.Deserialize<DemoHeader>(s, Json) ?? new();
}

/// <summary>One record out of a demo body.</summary>
public enum DemoRec : byte
{
    /// <summary>One reliable message from the server, verbatim.</summary>
    Raw = 1,
    Spawn = 2,
    Update = 3,
    Destroy = 4,
    Event = 5,
    /// <summary>The snapshot's player block: per player, the fields that changed since the
    /// last frame record.</summary>
    Frame = 6,
    /// <summary>The snapshot's world-object block: the objects whose state changed since the
    /// last objects record.</summary>
    Objects = 7,
}

/// <summary>Variable-length integers: 7 bits a byte, low bits first; zigzag for signed values.</summary>
public static class VarInt
{
    /// <summary>
    /// 7 bits per byte, low bits first, high bit set while more bytes follow: 300 becomes 0xAC
    /// 0x02, and values under 128 take one byte.
    /// </summary>
    public static void Put(NetDataWriter w, uint v)
    {
        for (; v >= 128; v >>= 7)
            w.Put((byte)(v | 128));
        w.Put((byte)v);
    }

    /// <summary>
    /// Zigzag maps small magnitudes of either sign to small codes (0→0, -1→1, 1→2, -2→3), so
    /// position deltas stay one byte when they are small.
    /// </summary>
    public static void PutZig(NetDataWriter w, int v) => Put(w, (uint)((v << 1) ^ (v >> 31)));

    public static uint Get(NetDataReader r)
    {
        uint v = 0;
        int shift = 0;
        while (true)
        {
            byte b = r.GetByte();
            v |= (b & 127u) << shift;
            // The shift > 28 test stops after five bytes, enough for a full uint, so a run of set
            // high bits cannot loop forever.
            if (b < 128 || shift > 28)
                return v;
            shift += 7;
        }
    }

    public static int GetZig(NetDataReader r)
    {
        uint v = Get(r);
        return (int)(v >> 1) ^ -(int)(v & 1);
    }
}

// ---------------------------------------------------------------- the recorder

/// <summary>
/// A demo in the writing: records arrive with their ticks and go into one deflate stream;
/// Finish puts the header in front of the compressed body.
/// </summary>
public sealed class DemoWriter
{
    private readonly MemoryStream _body = new();
    private readonly DeflateStream _z;
    /// <summary>The states the recorder last wrote out, for deltas.</summary>
    private readonly Dictionary<ushort, DemoPState> _players = new();
    private readonly Dictionary<uint, byte[]> _objects = new();
    private readonly HashSet<ushort> _seenP = new();
    private readonly List<ushort> _goneP = new();
    private readonly NetDataWriter _w = new(), _w2 = new(), _head = new();
    private uint _lastTick;
    public uint FirstTick { get; private set; }
    public uint LastTick => _lastTick;
    public long RawBytes { get; private set; }
    public int Records { get; private set; }
    private bool _any;

    public DemoWriter(uint tick)
    {
        // leaveOpen keeps _body usable after Finish disposes _z, which it must do to flush the
        // last deflate block before the body is copied out.
        _z = new DeflateStream(_body, CompressionLevel.Optimal, leaveOpen: true);
        _lastTick = FirstTick = tick;
    }

    private void Rec(uint tick, DemoRec kind, NetDataWriter payload)
    {
        // A tick earlier than the last record's is written at the last record's tick. Ticks are
        // unsigned, so the delta must never go below zero, and playback order always equals write
        // order.
        if (tick < _lastTick)
            tick = _lastTick;
        _head.Reset();
        VarInt.Put(_head, tick - _lastTick);
        _head.Put((byte)kind);
        VarInt.Put(_head, (uint)payload.Length);
        _z.Write(_head.Data, 0, _head.Length);
        _z.Write(payload.Data, 0, payload.Length);
        RawBytes += _head.Length + payload.Length;
        Records++;
        _lastTick = tick;
        _any = true;
    }

    public void Raw(uint tick, NetDataWriter msg) => Rec(tick, DemoRec.Raw, msg);

    public void Spawn(uint tick, NetEntity e) { _w.Reset(); e.Write(_w); Rec(tick, DemoRec.Spawn, _w); }
    public void Update(uint tick, NetEntity e) { _w.Reset(); e.Write(_w); Rec(tick, DemoRec.Update, _w); }
    public void Destroy(uint tick, uint id, byte fx) { _w.Reset(); _w.Put(id); _w.Put(fx); Rec(tick, DemoRec.Destroy, _w); }
    public void Event(uint tick, GameEvent e, float range) { _w.Reset(); _w.Put(range); e.Write(_w); Rec(tick, DemoRec.Event, _w); }

    /// <summary>
    /// The player table: per player, only the fields that changed since the last frame record
    /// (everything for a player not seen before), then the players that are gone.
    /// </summary>
    public void Frame(uint tick, IReadOnlyList<PlayerSnap> players)
    {
        // Entries go to _w2 first because their count n comes before them in the record and is
        // only known after the loop.
        _w2.Reset();
        int n = 0;
        _seenP.Clear();
        foreach (var p in players)
        {
            // If a player appears twice in one snapshot, only the first entry counts.
            if (!_seenP.Add(p.Id)) continue;
            var s = DemoPState.Of(p);
            bool tracked = _players.TryGetValue(p.Id, out var was);
            // A player not yet tracked gets every field, and Write is given a default "was". Its
            // position deltas are therefore absolute 1/32 values, which Apply matches by starting
            // new players from default.
            int mask = tracked ? s.Diff(was) : 0b111111;
            // An unchanged player writes nothing but stays in _seenP, so it is not counted as
            // gone.
            if (mask == 0) continue;
            VarInt.Put(_w2, p.Id);
            // Bit 0x80 marks a new player; the low six bits are the MPos..MLook mask.
            _w2.Put((byte)(mask | (tracked ? 0 : 128)));
            s.Write(_w2, mask, tracked ? was : default);
            _players[p.Id] = s;
            n++;
        }
        _goneP.Clear();
        foreach (ushort id in _players.Keys)
            if (!_seenP.Contains(id)) _goneP.Add(id);
        if (n == 0 && _goneP.Count == 0) return;
        _w.Reset();
        VarInt.Put(_w, (uint)n);
        _w.Put(_w2.Data, 0, _w2.Length);
        VarInt.Put(_w, (uint)_goneP.Count);
        foreach (ushort id in _goneP)
        {
            VarInt.Put(_w, id);
            // Dropping the state here means a player who later comes back is sent in full again,
            // with the new bit set.
            _players.Remove(id);
        }
        Rec(tick, DemoRec.Frame, _w);
    }

    /// <summary>Same, content-gated: an object whose encoded bytes did not change since the
    /// last objects record is left out.</summary>
    public void Objects(uint tick, IReadOnlyList<ObjSnap> objects)
    {
        _w.Reset();
        int n = 0;
        _seenO.Clear();
        _w2.Reset();
        foreach (var o in objects)
        {
            if (!_seenO.Add(o.Id)) continue;
            int start = _w2.Length;
            Snapshot.PutObj(_w2, o);
            // This span points into _w2's buffer, so it is copied with ToArray before the next
            // PutObj can grow that buffer.
            var now = new Span<byte>(_w2.Data, start, _w2.Length - start);
            // Unchanged objects are rewound out of _w2 but stay in _seenO, so they are neither
            // written nor counted as gone.
            if (_objects.TryGetValue(o.Id, out var was) && now.SequenceEqual(was))
                _w2.SetPosition(start);     // unchanged: drop the bytes
            else
            {
                _objects[o.Id] = now.ToArray();
                n++;
            }
        }
        _goneO.Clear();
        foreach (uint id in _objects.Keys)
            if (!_seenO.Contains(id)) _goneO.Add(id);
        if (n == 0 && _goneO.Count == 0) return;
        VarInt.Put(_w, (uint)n);
        _w.Put(_w2.Data, 0, _w2.Length);
        VarInt.Put(_w, (uint)_goneO.Count);
        // Gone object ids are written as plain u32, unlike the varint player ids; Apply reads them
        // with GetUInt.
        foreach (uint id in _goneO) { _w.Put(id); _objects.Remove(id); }
        Rec(tick, DemoRec.Objects, _w);
    }

    private readonly HashSet<uint> _seenO = new();
    private readonly List<uint> _goneO = new();

    /// <summary>Close the deflate stream and write header and body into one file.</summary>
    public byte[] Finish(DemoHeader header)
    {
        // Dispose must come first so that _body holds the complete compressed stream. After
        // Finish, any further record would write to a disposed stream.
        _z.Dispose();
        header.FirstTick = FirstTick;
        header.LastTick = _lastTick;
        header.Protocol = 42;
        var hj = Encoding.UTF8.GetBytes(header.ToJson());
        using var ms = new MemoryStream();
        ms.Write(DemoFile.Magic);
        ms.Write(BitConverter.GetBytes(hj.Length));
        ms.Write(hj);
        // body_len is the compressed length. Load checks it against the bytes that remain in the
        // file.
        ms.Write(BitConverter.GetBytes((int)_body.Length));
        _body.Position = 0;
        _body.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// True once any record has been written.
    /// </summary>
    public bool Any => _any;
}

// ---------------------------------------------------------------- the reader

/// <summary>
/// A demo, loaded: the header and the decompressed body, with an ordered index of records.
/// All queries are over the decompressed body; nothing is read from disk while playing.
/// </summary>
public sealed class DemoFile
{
    /// <summary>
    /// Example: x = 10.03 becomes round(320.96) = 321, which plays back as 10.03125.
    /// </summary>
    public const float PosUnit = 32f;           // positions travel to the nearest 1/32
    public const int FrameStep = 2;             // snapshots are sent every 2 ticks
    public const string Extension = ".rrdemo";
    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("RRDEMO1\n");

    public DemoHeader Header = new();
    public byte[] Body = [];
    /// <summary>Every record, decoded once: the tick it happened at and where its payload lies.</summary>
    public readonly List<(uint Tick, DemoRec Kind, int Off, int Len)> Recs = new();
    public long FileBytes;

    /// <summary>The catalogue's read: magic and header, not a byte of the body.</summary>
    public static DemoHeader ReadHeader(Stream s)
    {
        try
        {
            var m = new byte[Magic.Length];
            // The stream is left just past the header, and Load depends on that to read body_len
            // next.
            if (s.Read(m, 0, m.Length) != m.Length || !m.AsSpan().SequenceEqual(Magic))
                return null;
            var lenBytes = new byte[4];
            if (s.Read(lenBytes, 0, 4) != 4)
                return null;
            int hlen = BitConverter.ToInt32(lenBytes);
            // Lengths of zero or below, or over 8 MiB (8 << 20 bytes), are refused before anything
            // is allocated.
            if (hlen <= 0 || hlen > 8 << 20)
                return null;
            var hj = new byte[hlen];
            int got = 0;
            // Stream.Read may return fewer bytes than asked, so reading loops until the header is
            // complete or the stream ends.
            while (got < hlen)
            {
                int k = s.Read(hj, got, hlen - got);
                if (k <= 0)
                    return null;
                got += k;
            }
            return DemoHeader.FromJson(Encoding.UTF8.GetString(hj));
        }
        catch { return null; }
    }

    /// <summary>Decompress a file's body into its record index.</summary>
    public static DemoFile Load(byte[] file)
    {
        using var ms = new MemoryStream(file);
        var header = ReadHeader(ms) ?? throw new FormatException("not a DorviTec demo");
        if (header.V != 1)
            throw new FormatException($"demo format {header.V} is not known to this version of the game");
        var lenBytes = new byte[4];
        if (ms.Read(lenBytes, 0, 4) != 4)
            throw new FormatException("demo cut short");
        int total = BitConverter.ToInt32(lenBytes);
        // total is checked against the remaining bytes so that the sub-stream below cannot reach
        // past the file.
        if (total < 0 || total > file.Length - ms.Position)
            throw new FormatException("demo cut short");
        using var z = new DeflateStream(new MemoryStream(file, (int)ms.Position, total), CompressionMode.Decompress);
        using var raw = new MemoryStream();
        z.CopyTo(raw);
        var demo = new DemoFile { Header = header, Body = raw.ToArray(), FileBytes = file.Length };

        var r = new NetDataReader(demo.Body);
        // Record ticks are deltas starting from the header's FirstTick, which Finish set to the
        // tick the writer began at.
        uint t = header.FirstTick;
        while (r.AvailableBytes > 0)
        {
            t += VarInt.Get(r);
            var kind = (DemoRec)r.GetByte();
            int len = (int)VarInt.Get(r);
            // A length above int.MaxValue turns negative in the cast, and that is caught here too.
            if (len < 0 || len > r.AvailableBytes)
                throw new FormatException("demo record runs past the end");
            demo.Recs.Add((t, kind, r.Position, len));
            r.SkipBytes(len);
        }
        // LastTick is raised to the last record's tick so that AdvanceTo, which clamps to it,
        // reaches every record.
        if (demo.Recs.Count > 0 && demo.Recs[^1].Tick > header.LastTick)
            header.LastTick = demo.Recs[^1].Tick;
        return demo;
    }
}

/// <summary>
/// The player table's per-player state as the demo encoding carries it: position in 1/32 units,
/// packed look, everything else the wire's own form. Fields an update does not carry keep their
/// previous value.
/// </summary>
internal struct DemoPState
{
    public int X, Y, Z;
    public ushort Yaw;
    public sbyte Pitch;
    public byte Mode;
    public ushort Flags, Held;
    public ushort[] Mods;
    public byte Hp;
    public sbyte LookYaw, LookPitch;

    /// <summary>
    /// Positions are rounded to 1/32 units. Mods are capped at 8, which keeps the count within its
    /// u8, and an empty list is stored as null.
    /// </summary>
    public static DemoPState Of(in PlayerSnap p) => new()
    {
        X = (int)MathF.Round(p.Pos.X * DemoFile.PosUnit),
        Y = (int)MathF.Round(p.Pos.Y * DemoFile.PosUnit),
        Z = (int)MathF.Round(p.Pos.Z * DemoFile.PosUnit),
        Yaw = MathX.PackYaw(p.Yaw),
        Pitch = MathX.PackPitch(p.Pitch),
        Mode = (byte)p.Mode,
        Flags = (ushort)p.Flags,
        Held = p.Held,
        Mods = p.Mods is { Count: > 0 } m ? m.Take(8).ToArray() : null,
        Hp = p.Hp,
        LookYaw = p.LookYaw,
        LookPitch = p.LookPitch,
    };

    public readonly PlayerSnap Snap(ushort id) => new()
    {
        Id = id,
        Pos = new(X / DemoFile.PosUnit, Y / DemoFile.PosUnit, Z / DemoFile.PosUnit),
        Yaw = MathX.UnpackYaw(Yaw),
        Pitch = MathX.UnpackPitch(Pitch),
        Mode = (MoveMode)Mode,
        Flags = (PFlags)Flags,
        Held = Held,
        Mods = Mods,
        Hp = Hp,
        LookYaw = LookYaw,
        LookPitch = LookPitch,
    };

    private static bool SameMods(ushort[] a, ushort[] b)
        => (a?.Length ?? 0) == (b?.Length ?? 0) && (a is null || a.AsSpan().SequenceEqual(b));

    public const int MPos = 0b000001;           // position fields follow (as zigzag deltas)
    public const int MView = 0b000010;          // yaw + pitch follow
    public const int MMode = 0b000100;          // mode + flags follow
    public const int MHeld = 0b001000;          // held + mod count + the mods follow
    public const int MHp = 0b010000;            // hp follows
    public const int MLook = 0b100000;          // look yaw + look pitch follow

    /// <summary>
    /// Each bit is set only when that group of fields differs. Mods are compared by content, and
    /// null counts the same as empty.
    /// </summary>
    public readonly int Diff(in DemoPState was)
        => (X == was.X && Y == was.Y && Z == was.Z ? 0 : MPos)
         | (Yaw != was.Yaw || Pitch != was.Pitch ? MView : 0)
         | (Mode != was.Mode || Flags != was.Flags ? MMode : 0)
         | (Held != was.Held || !SameMods(Mods, was.Mods) ? MHeld : 0)
         | (Hp != was.Hp ? MHp : 0)
         | (LookYaw != was.LookYaw || LookPitch != was.LookPitch ? MLook : 0);

    /// <summary>
    /// Positions are written as deltas from "was". All other groups are written whole.
    /// </summary>
    public readonly void Write(NetDataWriter w, int mask, in DemoPState was)
    {
        if ((mask & MPos) != 0)
        {
            VarInt.PutZig(w, X - was.X);
            VarInt.PutZig(w, Y - was.Y);
            VarInt.PutZig(w, Z - was.Z);
        }
        if ((mask & MView) != 0)
        {
            w.Put(Yaw);
            w.Put(Pitch);
        }
        if ((mask & MMode) != 0)
        {
            w.Put(Mode);
            w.Put(Flags);
        }
        if ((mask & MHeld) != 0)
        {
            w.Put(Held);
            int m = Mods?.Length ?? 0;
            w.Put((byte)m);
            for (int i = 0; i < m; i++)
                w.Put(Mods[i]);
        }
        if ((mask & MHp) != 0)
            w.Put(Hp);
        if ((mask & MLook) != 0)
        {
            w.Put(LookYaw);
            w.Put(LookPitch);
        }
    }

    /// <summary>
    /// Fields absent from the mask keep their current values, and position deltas are added onto
    /// the current position, so records must be read in order from the same base as Write.
    /// </summary>
    public void Read(NetDataReader r, int mask)
    {
        if ((mask & MPos) != 0)
        {
            X += VarInt.GetZig(r);
            Y += VarInt.GetZig(r);
            Z += VarInt.GetZig(r);
        }
        if ((mask & MView) != 0)
        {
            Yaw = r.GetUShort();
            Pitch = r.GetSByte();
        }
        if ((mask & MMode) != 0)
        {
            Mode = r.GetByte();
            Flags = r.GetUShort();
        }
        if ((mask & MHeld) != 0)
        {
            Held = r.GetUShort();
            int m = r.GetByte();
            // Zero mods reads back as null, matching Of.
            Mods = m > 0 ? new ushort[m] : null;
            for (int i = 0; i < m; i++)
                Mods[i] = r.GetUShort();
        }
        if ((mask & MHp) != 0)
            Hp = r.GetByte();
        if ((mask & MLook) != 0)
        {
            LookYaw = r.GetSByte();
            LookPitch = r.GetSByte();
        }
    }
}

// ---------------------------------------------------------------- the player

public sealed class DemoPlayback
{
    public readonly DemoFile File;
    private int _next;
    private uint _frameAt;

    public DemoPlayback(DemoFile f)
    {
        File = f;
        Reset();
    }

    public uint Tick { get; private set; }
    public readonly Dictionary<uint, NetEntity> Entities = new();
    public readonly Dictionary<ushort, PlayerSnap> Players = new();
    public readonly Dictionary<uint, ObjSnap> Objects = new();
    /// <summary>The last message of each reliable kind played so far. Kind -> (body bytes,
    /// offset, length, the tick it happened at).</summary>
    public readonly Dictionary<byte, (byte[] Body, int Off, int Len, uint Tick)> LastRaw = new();
    private readonly Dictionary<ushort, DemoPState> _st = new();    // the player table, current by deltas

    /// <summary>
    /// State only builds forward. To go back, call Reset and advance again from the start.
    /// </summary>
    public void Reset()
    {
        Entities.Clear();
        Players.Clear();
        Objects.Clear();
        LastRaw.Clear();
        _st.Clear();
        _next = 0;
        Tick = File.Header.FirstTick;
        _frameAt = Tick;
    }

    /// <summary>Everything up to tick <paramref name="tick"/> has happened.</summary>
    public void AdvanceTo(uint tick, IDemoSink sink)
    {
        // Ticks past the end are clamped to LastTick.
        tick = Math.Min(tick, File.Header.LastTick);
        var rec = File.Recs;
        while (true)
        {
            uint next = _next < rec.Count ? rec[_next].Tick : uint.MaxValue;
            // A frame is emitted only before the next record's tick. Records at tick t are
            // therefore applied before DemoFrame(t) runs.
            while (_frameAt <= tick && _frameAt < next)       // idle world frames, no record
            {
                Tick = _frameAt;
                sink?.DemoFrame(_frameAt);
                _frameAt += DemoFile.FrameStep;
            }
            if (next > tick)
                break;
            var (t, kind, off, len) = rec[_next++];
            Tick = t;
            Apply(kind, off, len, t, sink);
        }
        Tick = tick;
    }

    /// <summary>Apply one record to current state, and to the sink if there is one.</summary>
    private void Apply(DemoRec kind, int off, int len, uint tick, IDemoSink sink)
    {
        var r = new NetDataReader(File.Body, off, off + len);
        switch (kind)
        {
            case DemoRec.Raw:
                // The first byte of a message is its kind. Empty messages are passed to the sink
                // but not kept. The stored entry refers into Body and is not a copy.
                if (len > 0) LastRaw[File.Body[off]] = (File.Body, off, len, tick);
                sink?.DemoRaw(File.Body, off, len);
                break;
            case DemoRec.Spawn:
            {
                var e = NetEntity.Read(r);
                Entities[e.Id] = e;
                sink?.DemoSpawn(e);
                break;
            }
            case DemoRec.Update:
            {
                var e = NetEntity.Read(r);
                Entities[e.Id] = e;
                sink?.DemoUpdate(e);
                break;
            }
            case DemoRec.Destroy:
            {
                uint id = r.GetUInt();
                byte fx = r.GetByte();
                // The sink is told only about entities that were actually known.
                if (Entities.Remove(id))
                    sink?.DemoDestroy(id, fx);
                break;
            }
            case DemoRec.Event:
            {
                float range = r.GetFloat();
                r.GetByte();
                sink?.DemoEvent(GameEvent.Read(r), range);
                break;
            }
            case DemoRec.Frame:
            {
                int n = (int)VarInt.Get(r);
                for (int i = 0; i < n; i++)
                {
                    ushort id = (ushort)VarInt.Get(r);
                    int mask = r.GetByte();
                    DemoPState st;
                    // The new bit, or an id with no tracked state, starts from default, just as
                    // the writer's full first entry did.
                    if ((mask & 0x80) != 0 || !_st.TryGetValue(id, out st)) st = default;
                    st.Read(r, mask & 0x3F);
                    _st[id] = st;
                    Players[id] = st.Snap(id);
                }
                int g = (int)VarInt.Get(r);
                for (int i = 0; i < g; i++)
                {
                    ushort id = (ushort)VarInt.Get(r);
                    _st.Remove(id);
                    Players.Remove(id);
                }
                break;
            }
            case DemoRec.Objects:
            {
                int n = (int)VarInt.Get(r);
                for (int i = 0; i < n; i++)
                {
                    var o = Snapshot.GetObj(r);
                    Objects[o.Id] = o;
                }
                int g = (int)VarInt.Get(r);
                for (int i = 0; i < g; i++)
                    Objects.Remove(r.GetUInt());
                break;
            }
        }
    }
}
