using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib.Utils;

namespace DorviTec.Net;

/// <summary>
/// Slice of simulation history around one kill. The victim is shown dead, so
/// this can't ride on the snapshot delta; the server keeps a rolling buffer
/// of near-full snapshots and cuts it clamped to the involved players.
/// One frame per sim tick would cost ~40 bytes * tickrate * players, so
/// every second tick is kept: playback interpolates back to 30 Hz anyway
/// and viewer draw calls halve too. Variable length per file.
/// </summary>
public sealed class KillReplay
{
    public const float Lead = 4.5f, Tail = 1.5f; // seconds around the kill
    /// <summary>
    /// Server history must cover Lead + Tail plus 2 s of slack, 8 s in all.
    /// </summary>
    public const float Keep = Lead + Tail + 2.0f; // server rolling window
    public const int Step = 2;                    // every second sim tick
    public const int MaxPlayers = 12;
    public const int MaxEvents = 300;
    /// <summary>A player who never got within this many metres of the kill
    /// didn't see it and has no place in its replay.</summary>
    public const float Range = 90f;
    /// <summary>Seconds after the kill that save still accepts it, clock
    /// paused: time to decode a long match's snapshots, nowhere near long
    /// enough to turn it into a stalling lever over the server's history.</summary>
    public const float Fresh = 3f;

    public ushort Killer, Victim;
    /// <summary>Final blow, like the feed: same strings, last known on text.</summary>
    public string KillerName = "", VictimName = "", How = "";
    public ushort Weapon;
    public bool Headshot;
    /// <summary>Killer to victim in play: "you walked 84 m", a sniper call,
    /// the one number the feed has and a replay makes concrete. 0 when the
    /// killer is gone from the buffer entirely (fell, left, bleed out)
    /// rather than a measured zero.</summary>
    public float Distance;
    /// <summary>
    /// Simulation tick of the kill, the anchor of the playback clock. Replay
    /// time is 0 at this tick, so death always stays at the same seek
    /// position regardless of how much was cut before it.
    /// </summary>
    public uint KillTick;
    public uint[] Ticks = Array.Empty<uint>();
    /// <summary>One track per involved player, aligned with <see cref="Ticks"/>;
    /// null where that player was missing from a frame (no join/leave events
    /// arrive between snapshots, so death and absence share the slot).</summary>
    public readonly Dictionary<ushort, PlayerSnap?[]> Tracks = new();
    public readonly List<(uint Tick, GameEvent E)> Events = new();

    public uint FromTick => Ticks.Length == 0 ? 0 : Ticks[0];
    public uint ToTick => Ticks.Length == 0 ? 0 : Ticks[^1];
    /// <summary>
    /// Ticks are cut in ascending order, so ToTick never sits below FromTick. An empty replay reads
    /// as 0 s.
    /// </summary>
    public float Seconds => (ToTick - FromTick) / (float)Game.TickRate;

    /// <summary>
    /// Build stores 0 as the killer when the killer has left the buffer, so id 0 never counts as
    /// present.
    /// </summary>
    public bool Has(ushort id) => id != 0 && Tracks.ContainsKey(id);

    /// <summary>Interpolated pose at a fractional tick; state (mode, gear)
    /// snaps from the older frame so downs and crouches edit instead of slide.</summary>
    public bool TryGet(ushort id, float tick, out PlayerSnap s)
    {
        s = default;
        if (!Tracks.TryGetValue(id, out var track) || Ticks.Length == 0) return false;
        // Finds the last frame at or before tick. A tick before the first frame stays at index 0
        // and snaps to it below.
        int i = 0;
        while (i + 1 < Ticks.Length && Ticks[i + 1] <= tick) i++;
        var a = track[i];
        var b = i + 1 < Ticks.Length ? track[i + 1] : null;
        // If the older frame is missing, the player is absent (dead or gone), even if the next
        // frame has them again.
        if (a == null) return false;
        // With no newer frame the last pose holds rather than sliding toward nothing.
        if (b == null || tick <= Ticks[i]) { s = a.Value; return true; }
        // Max(1, ...) guards a zero gap between duplicate ticks. Frames at ticks 100 and 102 give
        // t = 0.5 at tick 101.
        float t = MathF.Max(0, MathF.Min(1f, (tick - Ticks[i]) / MathF.Max(1, Ticks[i + 1] - Ticks[i])));
        var va = a.Value;
        var vb = b.Value;
        // A teleport (respawn, rescue lift) isn't a lunge: show the endpoints.
        if (va.Mode != vb.Mode || Vector3.DistanceSquared(va.Pos, vb.Pos) > 20 * 20)
        { s = t < 0.5f ? va : vb; return true; }
        // Only position and angles blend. Flags, Hp and held item come from the newer frame.
        s = vb;
        s.Pos = Vector3.Lerp(va.Pos, vb.Pos, t);
        // The yaw delta is wrapped so the turn goes the short way across the seam. Pitch blends
        // straight.
        s.Yaw = va.Yaw + DorviTec.MathX.WrapAngle(vb.Yaw - va.Yaw) * t;
        s.Pitch = va.Pitch + (vb.Pitch - va.Pitch) * t;
        return true;
    }

    /// <summary>Cut the clamped slice out of the server's snapshot history.</summary>
    /// <param name="killTick">
    /// Tick the kill happened at, which anchors the playback clock: replay
    /// time 0 always lands here.
    /// </param>
    public static KillReplay? Build(IReadOnlyList<(uint Tick, PlayerSnap[] Snaps)> frames,
        IEnumerable<(uint Tick, GameEvent E)> events,
        uint killTick,
        ushort killer, ushort victim)
    {
        // Clamped so a kill in the opening seconds can't underflow the uint.
        uint from = killTick > Game.TickRate * Lead ? killTick - (uint)(Game.TickRate * Lead) : 0;
        uint to = killTick + (uint)(Game.TickRate * Tail);
        var use = frames.Where(f => f.Tick >= from && f.Tick <= to).ToList();
        // Needs at least 8 frames and one at or after the kill. Otherwise there is no replay
        // rather than one that stops short of the death.
        if (use.Count < 8 || use[^1].Tick < killTick) return null;

        // Last known position at or before late, searched newest first. Id 0 never matches.
        static Vector3? At(List<(uint Tick, PlayerSnap[] Snaps)> fs, ushort id, uint late)
        {
            if (id == 0) return null;
            foreach (var (_, snaps) in fs.Where(f => f.Tick <= late).Reverse())
                foreach (var p in snaps)
                    if (p.Id == id) return p.Pos;
            return null;
        }

        // Who is in the cut, by how close they ever got to the scene.
        var vAt = At(use, victim, killTick);
        // A victim never seen in the slice means there is no scene to cut around.
        if (vAt == null) return null;
        var kAt = At(use, killer, killTick);
        if (kAt == null) killer = 0; // irrelevant by then (fell, left, bled out)
        var near = new Dictionary<ushort, float>();
        foreach (var (_, snaps) in use)
            foreach (var s in snaps)
            {
                // Distance to whichever of the victim or killer is nearer. Without a killer, only
                // the victim counts.
                float d = MathF.Min(Vector3.Distance(s.Pos, vAt.Value),
                    kAt == null ? float.MaxValue : Vector3.Distance(s.Pos, kAt.Value));
                // Keeps each player's closest approach over all frames, only within Range.
                if (d <= Range && (!near.TryGetValue(s.Id, out var n) || d < n)) near[s.Id] = d;
            }
        // Victim and killer go first so MaxPlayers can't push them out. Others fill in nearest
        // first, up to 12 in all.
        var chosen = new List<ushort> { victim };
        if (killer != 0) chosen.Add(killer);
        foreach (var (id, _) in near.Where(kv => kv.Key != victim && kv.Key != killer).OrderBy(kv => kv.Value))
        {
            if (chosen.Count >= MaxPlayers) break;
            chosen.Add(id);
        }

        var r = new KillReplay
        {
            Killer = killer, Victim = victim, KillTick = killTick,
            Ticks = use.Select(f => f.Tick).ToArray(),
            Distance = kAt == null ? 0f : Vector3.Distance(kAt.Value, vAt.Value),
        };
        // Only the chosen players get tracks, and everyone else's frames are ignored.
        foreach (var id in chosen) r.Tracks[id] = new PlayerSnap?[use.Count];
        for (int i = 0; i < use.Count; i++)
            foreach (var s in use[i].Snaps)
                if (r.Tracks.TryGetValue(s.Id, out var track)) track[i] = s;

        // Log lines touching someone we kept, or any line from inside the
        // box (placements, distant kills read as context).
        var keep = new HashSet<ushort>(chosen);
        foreach (var (tick, e) in events)
        {
            if (tick < r.FromTick || tick > r.ToTick) continue;
            float d = MathF.Min(Vector3.Distance(e.Pos, vAt.Value),
                kAt == null ? float.MaxValue : Vector3.Distance(e.Pos, kAt.Value));
            // && binds first: a kept actor, or any event within Range. Events with A == 0 qualify
            // only by position.
            if (e.A != 0 && keep.Contains(e.A) || d <= Range)
                r.Events.Add((tick, e));
        }
        // Trims from the front, keeping the last 300 in the order received.
        if (r.Events.Count > MaxEvents) r.Events.RemoveRange(0, r.Events.Count - MaxEvents);
        return r;
    }

    // --- wire ---
    public void Write(NetDataWriter w)
    {
        w.Put(Killer); w.Put(Victim); w.Put(Weapon); w.Put(Headshot);
        w.Put(KillerName ?? ""); w.Put(VictimName ?? ""); w.Put(How ?? "");
        w.Put(Distance);
        w.Put(KillTick);
        // The frame count goes out as a ushort, and Read rejects more than 2000. The track count
        // is a byte, which 12 fits.
        w.Put((ushort)Ticks.Length);
        foreach (uint t in Ticks) w.Put(t);
        w.Put((byte)Tracks.Count);
        foreach (var (id, track) in Tracks)
        {
            w.Put(id);
            foreach (var sv in track)
            {
                // Absence is a lone 0xFF where the mode byte would be, so no MoveMode may use 255.
                if (sv is PlayerSnap s)
                {
                    w.Put((byte)s.Mode);
                    NetEntity.PutV(w, s.Pos);
                    w.Put(s.Yaw); w.Put(s.Pitch);
                    w.Put((ushort)s.Flags); w.Put(s.Held); w.Put(s.Hp); w.Put(s.LookYaw); w.Put(s.LookPitch);
                    int n = Math.Min(s.Mods?.Count ?? 0, 8); // same cap as Sim.Write
                    w.Put((byte)n);
                    for (int i = 0; i < n; i++) w.Put(s.Mods![i]);
                }
                else w.Put((byte)0xFF);
            }
        }
        w.Put((ushort)Events.Count);
        foreach (var (tick, e) in Events) { w.Put(tick); e.Write(w); }
    }

    public static KillReplay Read(NetDataReader r)
    {
        var k = new KillReplay
        {
            Killer = r.GetUShort(), Victim = r.GetUShort(), Weapon = r.GetUShort(),
            Headshot = r.GetBool(), KillerName = r.GetString(), VictimName = r.GetString(), How = r.GetString(),
            Distance = r.GetFloat(), KillTick = r.GetUInt(),
        };
        int n = r.GetUShort();
        // Bounds the per-track allocation that a peer-sent count can force.
        if (n > 2000) throw new FormatException("kill replay: too many frames");
        k.Ticks = new uint[n];
        for (int i = 0; i < n; i++) k.Ticks[i] = r.GetUInt();
        int tracks = r.GetByte();
        for (int i = 0; i < tracks; i++)
        {
            ushort id = r.GetUShort();
            var track = new PlayerSnap?[n];
            for (int f = 0; f < n; f++)
            {
                byte mode = r.GetByte();
                if (mode == 0xFF) continue;
                // The frame carries no id on the wire. It comes from the track key.
                var s = new PlayerSnap
                {
                    Id = id, Mode = (MoveMode)mode, Pos = NetEntity.GetV(r),
                    Yaw = r.GetFloat(), Pitch = r.GetFloat(), Flags = (PFlags)r.GetUShort(),
                    Held = r.GetUShort(), Hp = r.GetByte(), LookYaw = r.GetSByte(), LookPitch = r.GetSByte(),
                };
                int m = r.GetByte();
                if (m > 0) { var mods = new ushort[m]; for (int j = 0; j < m; j++) mods[j] = r.GetUShort(); s.Mods = mods; }
                track[f] = s;
            }
            k.Tracks[id] = track;
        }
        int ev = r.GetUShort();
        for (int i = 0; i < ev; i++)
        {
            uint tick = r.GetUInt();
            r.GetByte();
            k.Events.Add((tick, GameEvent.Read(r)));
        }
        return k;
    }
}
