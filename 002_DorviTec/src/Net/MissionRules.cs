using System;
using System.Collections.Generic;
using System.Numerics;

namespace DorviTec.Net;

/// <summary>Pure mission/CH47 rules so the roster and boarding decisions can
/// be tested without a Rust map. The server still owns the actual spawning,
/// AI, and pickup callbacks.</summary>
public static class MissionRules
{
    public const string LockedCrateName = "Locked crate"; // static marker name, not per-contract
    public const string LockedCratePrefab = "assets/prefabs/deployable/chinooklockedcrate/codelockedhackablecrate.prefab";

    public const ushort Ch47Boardable = 1;
    public const float Ch47BoardRange = 13f;
    public const float Ch47BoardHeight = 9f;

    /// <summary>
    /// Only alive, standing, human, connected players hold the chopper.
    /// </summary>
    public static bool Ch47WaitsFor(bool alive, bool downed, bool bot, bool connected)
        => alive && !downed && !bot && connected;

    // The chopper leaves once someone is aboard and, unless any is set,
    // no one alive is left behind.
    public static bool Ch47Leaves(IEnumerable<(bool Alive, bool Aboard)> players, bool any = false)
    {
        // Aboard counts alive or not. Dead players on the ground hold nothing.
        int aboard = 0, staying = 0;
        foreach (var (alive, onboard) in players)
        {
            if (onboard) aboard++;
            else if (alive) staying++;
        }
        // An empty roster never leaves. Two aboard and one alive below stay unless any is set.
        return aboard > 0 && (any || staying == 0);
    }

    /// <summary>Radius + height guard for the client's carry glyph and the
    /// server's pickup callback, so a voice line or UI Use can't grab from
    /// anywhere on the map.</summary>
    public static bool Ch47InReach(Vector3 player, Vector3 heli)
    {
        float dx = player.X - heli.X, dz = player.Z - heli.Z;
        // Radius 13 m (strict) and within 9 m above or below. 12 m out and 8 m below is in reach.
        return dx * dx + dz * dz < Ch47BoardRange * Ch47BoardRange && MathF.Abs(player.Y - heli.Y) < Ch47BoardHeight;
    }
}

/// <summary>Parsed CI server-state fields the viewer and combat use.</summary>
public sealed class MissionState
{
    public bool Active;
    public string Id = "", Name = "", Objective = "", EndText = "";
    public float Clock;
    public byte Result, Stage, Stages; // 0 running, 1 cleared, 2 failed, 3 left
    public double RecvAt;
    public readonly List<(string Label, Vector3 Pos)> Markers = new();
    public readonly List<(string Label, float Hp, float MaxHp, Vector3 Pos)> Bosses = new();

    /// <summary>Caps shared by Write and Read: 24 markers, 4 bosses,
    /// 300-char objective, 60-char labels.</summary>
    public const int MaxMarkers = 24, MaxBosses = 4, MaxObjective = 300, MaxLabel = 60;
    public const float BossNear = 200f, BossNearFlying = 450f;

    /// <summary>
    /// Keeps the total within max, e.g. 297 chars plus "..." for 300. Assumes max is at least 3.
    /// </summary>
    private static string Cut(string? s, int max)
        => s == null ? "" : s.Length <= max ? s : s[..(max - 3)] + "...";

    /// <summary>Strings are cut to the lengths the reader accepts and counts
    /// are clamped to the caps, so no caller of Write can break the message.
    /// Bosses ride the same message (byte 125) as an optional tail.</summary>
    public void Write(LiteNetLib.Utils.NetDataWriter w)
    {
        // Read starts at Active, so the dispatcher must consume this id first.
        w.Put((byte)125);
        w.Put(Active);
        // An inactive state is just the id and false.
        if (!Active) return;
        w.Put(Cut(Id, 64)); w.Put(Cut(Name, 80)); w.Put(Cut(Objective, MaxObjective)); w.Put(Cut(EndText, MaxObjective)); w.Put(Clock);
        w.Put(Result); w.Put(Stage); w.Put(Stages);
        // Counts are clamped to fit a byte and the reader's caps.
        int n = Math.Min(MaxMarkers, Markers.Count);
        w.Put((byte)n);
        for (int i = 0; i < n; i++) { w.Put(Cut(Markers[i].Label, MaxLabel)); NetEntity.PutV(w, Markers[i].Pos); }
        int bs = Math.Min(MaxBosses, Bosses.Count);
        w.Put((byte)bs);
        for (int i = 0; i < bs; i++) { w.Put(Cut(Bosses[i].Label, MaxLabel)); w.Put(Bosses[i].Hp); w.Put(Bosses[i].MaxHp); NetEntity.PutV(w, Bosses[i].Pos); }
    }
    public static MissionState Read(LiteNetLib.Utils.NetDataReader r)
    {
        var m = new MissionState { Active = r.GetBool() };
        if (!m.Active) return m;
        m.Id = r.GetString(64); m.Name = r.GetString(80); m.Objective = r.GetString(MaxObjective); m.EndText = r.GetString(MaxObjective);
        m.Clock = r.GetFloat(); m.Result = r.GetByte(); m.Stage = r.GetByte(); m.Stages = r.GetByte();
        int n = Math.Min((int)r.GetByte(), MaxMarkers);
        for (int i = 0; i < n; i++) m.Markers.Add((r.GetString(MaxLabel), NetEntity.GetV(r)));
        // Bosses are an optional tail: a message without it simply ends here.
        if (r.AvailableBytes > 0)
        {
            int bs = Math.Min((int)r.GetByte(), MaxBosses);
            // Also stops once the bytes run out.
            for (int i = 0; i < bs && r.AvailableBytes > 0; i++) m.Bosses.Add((r.GetString(MaxLabel), r.GetFloat(), r.GetFloat(), NetEntity.GetV(r)));
        }
        return m;
    }

    /// <summary>Pure proximity rule for boss health readouts: horizontal
    /// distance only, with a wider reach for a boss flying more than 25 m
    /// above the terrain.</summary>
    public static bool BossInRange(DorviTec.Map.GameMap map, Vector3 me, Vector3 boss)
    {
        // With no map, nothing counts as flying. A boss 300 m away is in range flying (450) and
        // out on the ground (200).
        bool flying = map != null && boss.Y > map.Height(boss.X, boss.Z) + 25f;
        float dx = boss.X - me.X, dz = boss.Z - me.Z;
        return dx * dx + dz * dz <= (flying ? BossNearFlying * BossNearFlying : BossNear * BossNear);
    }

    /// <summary>Mission clock as m:ss.</summary>
    public static string ClockText(float seconds)
    {
        // Negative clamps to 0:00, and fractions truncate: 125.7 reads "2:05".
        int total = Math.Max(0, (int)seconds);
        return $"{total / 60}:{total % 60:00}";
    }
}
