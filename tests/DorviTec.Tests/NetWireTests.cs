/*
 * Wire and demo round-trip tests. A Snapshot written to a NetDataWriter must read back field for
 * field after its leading message byte, with each angle allowed one step of error. A DemoWriter's
 * recorded ticks must replay in order through DemoPlayback into an IDemoSink. A map chunk written
 * twice at one offset must be verified against the bytes as they end up on disk. SamePlayer is the
 * shared comparison for player snapshots.
 */
using System.Numerics;
using DorviTec;
using DorviTec.Net;
using LiteNetLib.Utils;
using Xunit;

namespace DorviTec.Tests;

public class NetWireTests
{
    /// <summary>
    /// YawStep is π/32768 ≈ 0.0000959 rad and PitchStep is (π/2)/127 ≈ 0.01237 rad; SamePlayer
    /// accepts a decoded angle within one step either side.
    /// </summary>
    const float YawStep = MathF.PI / 32768f, PitchStep = MathF.PI / 2f / 127f;

    /// <summary>
    /// Runner leaves Mods null while Gunner has three, so the round trips cover both absent and
    /// present mods.
    /// </summary>
    static PlayerSnap Runner => new()
    {
        Id = 7, Pos = new Vector3(10.5f, 20.25f, -30f), Yaw = 1.25f, Pitch = -0.4f, Mode = MoveMode.Walk,
        Flags = PFlags.Crouched | PFlags.Prone, Held = 0, Hp = 80, LookYaw = -5, LookPitch = 6, Lights = 2,
    };

    static PlayerSnap Gunner => new()
    {
        Id = 300, Pos = new Vector3(-1f, 2f, 3f), Yaw = -2.5f, Pitch = 0.3f, Mode = MoveMode.Parachute,
        Flags = PFlags.Aiming, Held = 1545, Hp = 100, LookYaw = 1, LookPitch = -1, Lights = 0,
        Mods = new ushort[] { 11, 22, 33 },
    };

    static void SamePlayer(PlayerSnap want, PlayerSnap got, bool lights = true)
    {
        Assert.Equal(want.Id, got.Id);
        // Position is compared exactly, so it must come back bit for bit.
        Assert.Equal(want.Pos, got.Pos);
        Assert.InRange(got.Yaw, want.Yaw - YawStep, want.Yaw + YawStep);
        Assert.InRange(got.Pitch, want.Pitch - PitchStep, want.Pitch + PitchStep);
        Assert.Equal(want.Mode, got.Mode);
        Assert.Equal(want.Flags, got.Flags);
        Assert.Equal(want.Held, got.Held);
        Assert.Equal(want.Hp, got.Hp);
        Assert.Equal(want.LookYaw, got.LookYaw);
        Assert.Equal(want.LookPitch, got.LookPitch);
        // The demo encoding doesn't carry the lights.
        if (lights) Assert.Equal(want.Lights, got.Lights);
        // Null and empty mods count as equal, so Runner passes whether the reader yields null or
        // an empty array.
        Assert.Equal(want.Mods ?? Array.Empty<ushort>(), got.Mods ?? Array.Empty<ushort>());
    }

    [Fact]
    public void SnapshotRoundTripsSelfAndPlayers()
    {
        var s = new Snapshot { Tick = 901, LastSeq = 77, Health = 55f };
        s.Self = new MoveState
        {
            Pos = new Vector3(1, 2, 3), Vel = new Vector3(-4, 5, -6), Mode = MoveMode.Freefall,
            Grounded = true, JumpHeld = true, Winded = true, Climbing = true, Prone = true,
            AirPeakY = 120f, ChuteT = 0.5f, Stamina = 30f, StaminaMax = 100f, StaminaRegen = 4f, StaminaIdle = 1.5f,
            Lean = -1f, TravIdx = 12, TravT = 0.25f, TravV = 8f, TravClock = 3f,
            TravFrom = new Vector3(7, 8, 9), TravTo = new Vector3(10, 11, 12),
            UseHeld = true, ProneT = 0.75f, ProneLift = 0.1f, ProneTilt = -0.2f,
            Carrier = 4242, Local = new Vector3(0.5f, 1f, -1.5f),
        };
        s.Players.Add(Runner);
        s.Players.Add(Gunner);

        var w = new NetDataWriter();
        s.Write(w);
        // The bytes written must equal the header plus each player's own size, with Runner and
        // Gunner sized separately because only Gunner has mods.
        Assert.Equal(s.HeaderSize + Snapshot.PlayerBytes(Runner) + Snapshot.PlayerBytes(Gunner), w.Length);
        var r = new NetDataReader(w.Data, 0, w.Length);
        // Write puts the Msg.Snapshot tag first, and it is read off here because Snapshot.Read
        // starts after it.
        Assert.Equal((byte)Msg.Snapshot, r.GetByte());
        var back = Snapshot.Read(r);

        Assert.Equal(s.Tick, back.Tick);
        Assert.Equal(s.LastSeq, back.LastSeq);
        Assert.Equal(s.Self, back.Self);
        Assert.Equal(2, back.Players.Count);
        SamePlayer(Runner, back.Players[0]);
        SamePlayer(Gunner, back.Players[1]);
        // No bytes are left, so Read consumed exactly what Write produced.
        Assert.Equal(0, r.AvailableBytes);
    }

    /// <summary>
    /// Records each callback as a string, so the whole playback order can be checked with one array
    /// comparison.
    /// </summary>
    sealed class Sink : IDemoSink
    {
        public readonly List<string> Calls = new();
        public void DemoRaw(byte[] buf, int off, int len) => Calls.Add($"raw {buf[off]} {len}");
        public void DemoSpawn(NetEntity e) => Calls.Add($"spawn {e.Id} {e.Kind}");
        public void DemoUpdate(NetEntity e) => Calls.Add($"update {e.Id} {e.Health}");
        public void DemoDestroy(uint id, byte fx) => Calls.Add($"destroy {id} {fx}");
        public void DemoEvent(GameEvent e, float range) => Calls.Add($"event {e.Kind} {e.A} {range}");
        public void DemoFrame(uint tick) => Calls.Add($"frame {tick}");
    }

    [Fact]
    public void DemoPlaysEntitiesAndEventsBackInOrder()
    {
        var crate = new NetEntity { Id = 50, Kind = EntKind.Container, Pos = new Vector3(1, 2, 3), Name = "crate", Health = 10, MaxHealth = 10 };
        var rec = new DemoWriter(100);
        var notice = new NetDataWriter();
        notice.Put((byte)Msg.Notice); notice.Put("hello");
        rec.Raw(100, notice);
        rec.Spawn(100, crate);
        rec.Event(101, new GameEvent { Kind = EvKind.Shot, A = 7 }, 300f);
        rec.Frame(102, new[] { Runner, Gunner });
        // The spawn is already recorded, so the lowered health reaches the sink only through the
        // Update at tick 104, as "update 50 4".
        crate.Health = 4;
        rec.Update(104, crate);
        rec.Destroy(106, 50, 2);
        rec.Destroy(106, 51, 2);   // never spawned: the sink is not told
        byte[] file = rec.Finish(new DemoHeader());

        var demo = DemoFile.Load(file);
        // FirstTick and LastTick follow the first and last recorded ticks, 100 and 106.
        Assert.Equal(100u, demo.Header.FirstTick);
        Assert.Equal(106u, demo.Header.LastTick);
        var play = new DemoPlayback(demo);
        var sink = new Sink();
        play.AdvanceTo(demo.Header.LastTick, sink);

        // Each "frame t" follows the records of its tick. Tick 101 has an event but no frame of
        // its own, so the event sits between frame 100 and frame 102.
        Assert.Equal(new[]
        {
            $"raw {(byte)Msg.Notice} {notice.Length}", "spawn 50 Container", "frame 100",
            "event Shot 7 300", "frame 102", "update 50 4", "frame 104", "destroy 50 2", "frame 106",
        }, sink.Calls);
        // Entity 50 was destroyed at tick 106, so no entities remain.
        Assert.Empty(play.Entities);
        // Players are looked up by Id, 7 and 300, as carried by the frame recorded at tick 102.
        SamePlayer(Runner, play.Players[7], lights: false);
        SamePlayer(Gunner, play.Players[300], lights: false);
    }

    [Fact]
    public void AMapChunkWrittenAgainIsCheckedAsItLiesOnDisk()
    {
        string target = Path.Combine(Path.GetTempPath(), "mapfile_" + Guid.NewGuid().ToString("N") + ".map");
        byte[] first = { 1, 2, 3, 4 }, again = { 9, 9 };
        using (var w = new DorviTec.Net.MapFileWriter(target, 4))
        {
            // Both writes start at offset 0: the second overwrites the first two bytes and leaves
            // 3 4 from the first.
            w.Write(0, first);
            w.Write(0, again);
            // The file now holds 9 9 3 4, and that is what its hash must be checked against.
            Assert.True(w.Finish(MapFiles.Hex(System.Security.Cryptography.SHA1.HashData(new byte[] { 9, 9, 3, 4 }))));
        }
        // The file is deleted only after the using block has disposed the writer.
        File.Delete(target);
    }
}
