/*
 * Sends and receives animal snapshots and smooths them for display. Write packs a tag byte, a tick
 * and a counted list of AnimalSnap records. Read unpacks one message, keeping the latest two
 * snapshots and ticks per id in All, and drops ids missing from the newest message. At blends an
 * entry's two snapshots at a fractional render tick.
 */
using System.Numerics;
using LiteNetLib.Utils;
using DorviTec.Net;

namespace DorviTec.Animals;

public sealed class AnimalStream
{
    public const int Range = 220;

    // ---- update ----

    public readonly Dictionary<ushort, Entry> All = new();
    public uint LastTick;
    /// <summary>
    /// Reused scratch list of ids to drop, because removing from All while enumerating it would
    /// throw.
    /// </summary>
    readonly List<ushort> _gone = new();

    public sealed class Entry
    {
        public AnimalSnap Cur, Prev;
        public uint CurTick, PrevTick;
        public double Seen;

        public AnimalDef Def => AnimalDefs.Get(Cur.Type);
    }

    // ---- encoding ----

    public static void Write(NetDataWriter w, uint tick, IReadOnlyList<AnimalSnap> list)
    {
        // Read does not consume this leading byte and starts at the tick, so the caller must read
        // it first.
        w.Put((byte)40);
        w.Put(tick);
        w.Put((ushort)list.Count);
        foreach (var e in list)
        {
            w.Put(e.Id);
            w.Put((byte)e.Type);
            w.Put((byte)e.Anim);
            w.PutV(e.Pos);
            w.Put(MathX.PackYaw(e.Yaw));
            w.Put(e.Hp);
            w.Put(e.Target);
        }
    }

    public void Read(NetDataReader r, double clock)
    {
        uint tick = r.GetUInt();
        int n = r.GetUShort();
        // Same ordering rule as EntityStream: a late packet would rewind the two-tick ring behind.
        if (tick < LastTick) { for (int i = 0; i < n; i++) Skip(r); return; }
        LastTick = tick;

        for (int i = 0; i < n; i++)
        {
            var s = new AnimalSnap
            {
                Id = r.GetUShort(), Type = (AnimalType)r.GetByte(), Anim = (AnimalAnim)r.GetByte(),
                Pos = r.GetV(), Yaw = MathX.UnpackYaw(r.GetUShort()), Hp = r.GetByte(), Target = r.GetUShort(),
            };
            // A reused id is a different beast; its motion history would only smear it somewhere it never was.
            if (!All.TryGetValue(s.Id, out var e) || e.Cur.Type != s.Type)
                All[s.Id] = e = new Entry { Cur = s, Prev = s, CurTick = tick, PrevTick = tick };
            else
            {
                e.Prev = e.Cur;
                e.PrevTick = e.CurTick;
                e.Cur = s;
                e.CurTick = tick;
            }
            e.Seen = clock;
        }

        _gone.Clear();
        // Any id whose CurTick is not this tick was absent from this message, so the message is
        // treated as the full visible set.
        foreach (var kv in All) if (kv.Value.CurTick != tick) _gone.Add(kv.Key);
        foreach (var id in _gone) All.Remove(id);
    }

    static void Skip(NetDataReader r)
    {
        // Must match Write field for field: id, type, anim, three floats for the position, packed
        // yaw, hp, target.
        r.GetUShort(); r.GetByte(); r.GetByte();
        r.GetFloat(); r.GetFloat(); r.GetFloat();
        r.GetUShort(); r.GetByte(); r.GetUShort();
    }

    // ---- interpolation ----

    public static (Vector3 Pos, float Yaw) At(Entry e, float renderTick)
    {
        // Equal ticks mean a first sighting or a reset entry, which also avoids dividing by zero
        // below.
        if (e.CurTick == e.PrevTick) return (e.Cur.Pos, e.Cur.Yaw);
        // Example: PrevTick 10, CurTick 12, renderTick 13 gives 3/2 = 1.5, clamped to 1.2, so the
        // position extrapolates 20% past Cur.
        float t = Math.Clamp((renderTick - e.PrevTick) / (e.CurTick - e.PrevTick), 0, 1.2f);
        float d = MathX.WrapAngle(e.Cur.Yaw - e.Prev.Yaw);
        // Yaw uses min(t, 1), so it stops at Cur's heading even while the position extrapolates.
        return (Vector3.Lerp(e.Prev.Pos, e.Cur.Pos, t), e.Prev.Yaw + d * MathF.Min(t, 1));
    }
}
