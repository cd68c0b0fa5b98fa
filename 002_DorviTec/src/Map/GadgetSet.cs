using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DorviTec.Map;

// One elevator shaft: its floor list and where its car is.
public sealed class Elevator
{
    // Half extents of the car's footprint about the shaft axis.
    public const float HalfX = 1.35f, HalfZ = 1.35f;

    public int Index;            // this shaft's index in GadgetSet.Elevators
    public Vector3 Axis;          // the shaft's top position — the centre of the footprint test
    public float Yaw;             // the shaft's facing (radians)
    public bool Moving;          // a move is underway
    public float TargetY;        // the floor being aimed for, in metres
    public float CarY;           // where the car is at the given tick
    public byte From, To;        // the floors of the last gesture (== while sitting at rest)
    public int StartTick;        // the tick it was sent

    public float[] Floors = System.Array.Empty<float>(); // metres, ascending
    public string CarPrefab = ""; // the static car's own prefab

    // Car speed in metres per second.
    public const float Speed = 3.5f, LiftRoot = 1f;

    // Sets the move and works out where the car is at the given tick. `from == to` means stopped.
    public void SetState(byte from, byte to, int startTick, float tick)
    {
        // Both from and to must index Floors, or the array lookups throw.
        From = from; To = to; StartTick = startTick; TargetY = Floors[to];
        // Ticks become seconds at 30 per second; a tick of 45 after a start at 0 gives dt = 1.5 s.
        float dt = (tick - startTick) / 30f;                   // 30 ticks per second
        float time = System.MathF.Abs(TargetY - Floors[from]) / Speed;
        // Moving holds only for 0 <= dt < time, so a stopped car (from == to) or a finished or not
        // yet started move reads false.
        Moving = from != to && dt >= 0f && dt < time;
        // Worked example: floors 0 m and 7 m take 7 / 3.5 = 2 s; at dt = 1.5 s the car is at 5.25
        // m, and from 2 s on it is at the target.
        CarY = from == to || dt >= time ? TargetY
            : dt < 0f ? Floors[from]                            // not started yet
            : Floors[from] + System.MathF.Sign(TargetY - Floors[from]) * Speed * dt;
    }

    public bool OverAxis(Vector3 p, float extra = 0f)
    {
        var d = p - Axis;
        float c = System.MathF.Cos(Yaw), s = System.MathF.Sin(Yaw);
        // The offset is rotated by Yaw, so HalfX and HalfZ measure along the car's own sides.
        float x = d.X * c - d.Z * s, z = d.X * s + d.Z * c;    // into the car's frame — the column yaws with the hull
        return System.MathF.Abs(x) <= HalfX + extra && System.MathF.Abs(z) <= HalfZ + extra;
    }
    // A player in the cage: over the shaft and within boarding height of the car.
    public bool InCar(Vector3 feet, float extra = 0f) => OverAxis(feet, extra) && feet.Y > CarY - 1.6f && feet.Y < CarY + 2.8f;
}

// One static CCTV camera in a monument.
public sealed class CctvCamera
{
    public const float YawLimit = System.MathF.PI / 2f;   // +-90 about the mount's facing
    public const float PitchMin = -1.55f, PitchMax = 1.55f;
    public Vector3 Pos; public float Yaw; public string Name = "";
}

public sealed class GadgetSet
{
    public readonly List<MapGadget> Gadgets = new();
    public readonly List<Elevator> Elevators = new();
    public readonly List<CctvCamera> Cameras = new();

    const float CameraRange = 450f;        // a camera's reach: a machine watches the cameras of its own
                                           // monument plus any within this radius
    static bool Starts(string s, string pre) =>
        s.StartsWith(pre, System.StringComparison.OrdinalIgnoreCase);

    public static GadgetSet Build(GameMap map)
    {
        var b = new GadgetSet();
        var shafts = new List<(Vector3 Pos, float Yaw, string Prefab)>();
        var posts = new List<(Vector3 Pos, float Yaw)>();
        var buttons = new List<(Vector3 Pos, float Yaw, string Prefab, string Name)>();
        var machines = new List<(Vector3 Pos, float Yaw, string Prefab, string Name, MapPrefab Mp)>();

        var cams = new List<(CctvCamera Cam, MapPrefab Mp)>(); // every camera, with the monument it's set into

        foreach (var pf in map.Prefabs)
        {
            if (string.IsNullOrEmpty(pf.Path)) continue;
            var ents = MonumentEntities.Of(pf.Path);
            if (ents.Count == 0) continue;
            var q = MonumentEntities.UnityEuler(pf.Euler);
            for (int i = 0; i < ents.Count; i++)
            {
                string pre = ents[i].Prefab;
                var p = MonumentEntities.ToWorld(pf, ents[i].Pos);
                var f = System.Numerics.Vector3.Transform(MonumentEntities.FacingOf(pf.Path, i), q);
                // A facing of (0, 0, -1) gives yaw 0.
                float yaw = MathF.Atan2(-f.X, -f.Z);
                string pfPath = MonumentEntities.PathOf(pf.Path, i);
                if (Starts(pre, "elevator.static"))
                {
                    if (pre.Contains(".top", System.StringComparison.OrdinalIgnoreCase))
                        shafts.Add((p, yaw, pre)); // the shaft's top
                    else // every other elevator piece marks a floor below it
                        posts.Add((p, yaw));
                    continue;
                }
                // Elevator call buttons: the train stairwell and the office elevator ones.
                if (pfPath.Contains("pressbutton_trainstairwell", System.StringComparison.OrdinalIgnoreCase)
                    || pfPath.Contains("pressbutton_officeelevatorcall", System.StringComparison.OrdinalIgnoreCase))
                    buttons.Add((p, yaw, pfPath, pre));
                else if (pfPath.Contains("simpleswitch_lightswitch", System.StringComparison.OrdinalIgnoreCase))
                    b.Gadgets.Add(new MapGadget { Kind = GadgetKind.LightSwitch, Prefab = pfPath, Name = pre, Pos = p, Yaw = yaw, Group = GroupKey(pre, pf), Host = pf });
                else if (Starts(pre, "computerstation") || Starts(pre, "monument_CCTV_desk"))
                    machines.Add((p, yaw, pfPath, pre, pf));
                else if (Starts(pre, "cctv.static"))
                    // The camera is named after the monument prefab that hosts it.
                    cams.Add((new CctvCamera { Name = MonumentName(pf) + " camera", Pos = p, Yaw = yaw }, pf));
            }
        }

        foreach (var (cam, _) in cams)
            {
                b.Cameras.Add(cam);
            }

        // Each shaft's floors are the posts straight below its top, lowest first, plus the top itself.
        foreach (var (tp, yaw, prefab) in shafts)
        {
            // A post belongs to this shaft only within 1 m horizontally and between 1 m and 150 m
            // below the top.
            var below = posts.Where(f => System.Math.Abs(f.Pos.X - tp.X) < 1 && System.Math.Abs(f.Pos.Z - tp.Z) < 1
                && f.Pos.Y < tp.Y - 1 && f.Pos.Y > tp.Y - 150).OrderBy(f => f.Pos.Y).Select(f => f.Pos.Y).ToList();
            // Skipped shafts take no Index, so Index always equals the position in Elevators.
            if (below.Count == 0) continue;             // nothing under it — not an elevator we can aim
            // Every post is at least 1 m under the top, so appending it last keeps Floors
            // ascending.
            below.Add(tp.Y);                             // the top floor
            var e = new Elevator { Index = b.Elevators.Count, Axis = new Vector3(tp.X, tp.Y, tp.Z), Yaw = yaw, Floors = below.ToArray(),
                // Office shafts get the office car, all others the standard lift.
                CarPrefab = prefab.Contains("office", System.StringComparison.OrdinalIgnoreCase)
                    ? "assets/content/structures/elevator/elevator_office_lift.static.prefab"
                    : "assets/prefabs/deployable/elevator/static/elevator_lift.static.prefab" };
            // A new car sits at rest on the top floor, the last entry in Floors.
            e.SetState(from: (byte)(below.Count - 1), to: (byte)(below.Count - 1), startTick: 0, 0f);
            b.Elevators.Add(e);
        }

        // Each call button serves the nearest shaft with a floor within 3m of the button's height.
        foreach (var (pos, yaw, prefab, name) in buttons)
        {
            Elevator? best = null; int bf = -1; float bd = float.MaxValue;
            foreach (var e in b.Elevators)
            {
                float dxz = MathF.Sqrt((pos.X - e.Axis.X) * (pos.X - e.Axis.X) + (pos.Z - e.Axis.Z) * (pos.Z - e.Axis.Z));
                if (dxz > 4) continue;                   // too far from this shaft
                for (int f = 0; f < e.Floors.Length; f++)
                {
                    // The score adds horizontal and vertical distance; with strict less-than, the
                    // first shaft and floor found wins a tie.
                    float s = dxz + MathF.Abs(pos.Y - e.Floors[f]);
                    if (s < bd && MathF.Abs(pos.Y - e.Floors[f]) < 3) { bd = s; best = e; bf = f; }
                }
            }
            if (best == null) continue;                  // a decorative button with no shaft near it
            b.Gadgets.Add(new MapGadget { Kind = GadgetKind.ElevatorButton, Prefab = prefab, Name = name, Pos = pos, Yaw = yaw, Elevator = best.Index, Floor = bf });
        }

        // Every surveillance computer watches the cameras of its own monument first, then any within
        // CameraRange, nearest first, up to eight.
        foreach (var (pos, yaw, prefab, name, mp) in machines)
        {
                        // An index i is used for both cams and b.Cameras, which holds only while
                        // Cameras is filled from cams in the same order.
                        int[] cc = Enumerable.Range(0, b.Cameras.Count).Where(i => cams[i].Mp == mp || System.Numerics.Vector3.Distance(cams[i].Cam.Pos, pos) < CameraRange)
                .OrderBy(i => cams[i].Mp == mp ? 0 : 1).ThenBy(i => System.Numerics.Vector3.DistanceSquared(cams[i].Cam.Pos, pos)).Take(8).ToArray();
            b.Gadgets.Add(new MapGadget { Kind = GadgetKind.ComputerStation, Prefab = prefab, Name = name, Pos = pos, Yaw = yaw, Cameras = cc });
        }

        // Indices follow list order: light switches, then call buttons, then computers.
        for (int i = 0; i < b.Gadgets.Count; i++) b.Gadgets[i].Index = i;
        return b;
    }

    // A readable monument name from the prefab's file name, without its variant suffix.
    static string MonumentName(MapPrefab p)
    {
        string s = System.IO.Path.GetFileNameWithoutExtension(p.Path ?? "");
        // Suffixes are stripped in array order, so "x_a_1" loses both, while "x_1_a" keeps "_1".
        foreach (var suf in new[] { "_1", "_2", "_a", "_b", "_c", "_d" })
            if (s.EndsWith(suf, System.StringComparison.OrdinalIgnoreCase)) s = s[..^suf.Length];
        s = s.Replace('_', ' ');
        // A path that yields an empty name falls back to "Monument".
        return s.Length == 0 ? "Monument" : char.ToUpperInvariant(s[0]) + s[1..];
    }

    // Groups light switches by their host monument and their name without its numeric suffix.
    static string GroupKey(string name, MapPrefab p)
    {
        string n = name;
        foreach (var pre in new[] { "LightSwitch_", "SimpleSwitch_" })
            if (n.StartsWith(pre, System.StringComparison.OrdinalIgnoreCase)) n = n[pre.Length..];
        int e = n.Length;
        while (e > 0 && (char.IsDigit(n[e - 1]) || n[e - 1] == '_')) e--;
        return p.Id + ":" + n[..e];
    }
}

// Height shifts for monuments whose pivot differs from where the ground under them sits.
public static class MovedOrigins
{
    static readonly Dictionary<string, (float FromY, float ToY)> Repivoted =
        new(System.StringComparer.OrdinalIgnoreCase)
    {
        // (FromY, ToY)
        ["assets/bundled/prefabs/autospawn/monument/medium/nuclear_missile_silo.prefab"] = (46.0f, 46.2f),
        ["assets/bundled/prefabs/autospawn/monument/large/military_tunnel_1.prefab"] = (50.0f, 70.5f),
        ["assets/bundled/prefabs/autospawn/monument/cave/cave_large_sewers_hard.prefab"] = (30.0f, 33.1f),
    };

    public static float ShiftFor(string path, Vector3 pos, float scaleY, System.Func<float, float, float> heightAt)
    {
        // heightAt samples the ground on a 4m grid within 40m of the monument.
        if (string.IsNullOrEmpty(path) || !Repivoted.TryGetValue(path, out var m)) return 0f;
        var fy = new List<float>();
        for (float x = -40f; x <= 40f; x += 4f)
        for (float z = -40f; z <= 40f; z += 4f)
            if (x * x + z * z <= 40f * 40f) fy.Add(heightAt(pos.X + x, pos.Z + z) - pos.Y);
        fy.Sort();
        // Compare the median ground height in unscaled units.
        float s = MathF.Max(MathF.Abs(scaleY), 0.01f);
        // The median is fy[Count / 2], and fy is never empty because the centre sample is always
        // inside the circle. For military_tunnel_1 the threshold is 70.5 - 25 = 45.5; a median
        // below it shifts by 50 times the scale.
        return fy[fy.Count / 2] / s < m.ToY - m.FromY * 0.5f ? m.FromY * s : 0f;
    }
}
