using System.Globalization;
using System.Numerics;
using LiteNetLib;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    // ---------- snapshot fill order

    // A player row's priority in the snapshot being filled: full-detail rows (a teammate or the
    // one watched carry their health) first, then nearest the recipient first. Bounded, so the
    // sort's subtraction can't overflow.
    int Prio(PlayerSnap s)
        => (s.Hp != 0 ? 10000 : 0) - (int)MathF.Min(9999f, Vector3.Distance(s.Pos, _snap.Self.Pos));

    // An object row's priority: nearest the recipient first.
    int ObjPrio(ObjSnap o) => -(int)MathF.Min(9999f, Vector3.Distance(o.Pos, _snap.Self.Pos));

    // ---------- admin report text

    /// <summary>A position for a console reply, one decimal, invariant culture.</summary>
    static string Fmt(Vector3 v) => PosText(v, CultureInfo.InvariantCulture);

    static string PosText(Vector3 v, IFormatProvider inv)
        => $"{v.X.ToString("F1", inv)} {v.Y.ToString("F1", inv)} {v.Z.ToString("F1", inv)}";

    static string DoorText(SEntity e, IFormatProvider inv)
        => $"#{e.Id} {(e.Net.State == 0 ? "shut" : "open")} at {PosText(e.Net.Pos, inv)}";

    // A hangar's snowmobile place and whether a sled stands on it.
    string SpotText((Vector3, float) sp, IFormatProvider inv)
        => $"{PosText(sp.Item1, inv)} yaw {sp.Item2.ToString("F2", inv)} "
           + (_vehicles.Any(v => v.Def.Type == VehicleType.Snowmobile && MathX.Dist2D(v.State.Pos, sp.Item1) < HangarSledReach) ? "(sled)" : "(empty)");

    static string SledText(SVehicle x, IFormatProvider inv)
        => $"#{x.Obj.Id} at {PosText(x.State.Pos, inv)} {(x.Driver != null ? "driven by " + x.Driver.Name : "free")} fuel {x.State.FuelLeft.ToString("F0", inv)} s";

    // How near a hangar place a sled must stand to count as parked on it.
    const float HangarSledReach = 3f;

    /// <summary>A free snowmobile parked on one of the hangar's places.</summary>
    static bool InHangar(SVehicle x, List<(Vector3, float)> spots)
        => x.Def.Type == VehicleType.Snowmobile && x.Driver == null
           && spots.Any(sp => MathX.Dist2D(x.State.Pos, sp.Item1) < HangarSledReach);

    static float SledDistance(SVehicle x, ServerPlayer p) => Vector3.Distance(x.State.Pos, p.Move.Pos);

    /// <summary>The squared length across the ground (no height): for ordering by flat distance.</summary>
    static float Horizontal2(Vector3 v) => v.X * v.X + v.Z * v.Z;

    // A lab door a player can work by hand: there is room to stand inside the lab in front of
    // it or behind it, within reach of its height.
    bool HandReachable(SEntity d)
    {
        var f = new Vector3(MathF.Sin(d.Net.Yaw), 0, MathF.Cos(d.Net.Yaw));
        foreach (var dir in new[] { f, -f })
        {
            var step = d.Net.Pos + dir * 0.8f;
            step.Y = World.GroundHeight(step.X, step.Z, 0.3f, d.Net.Pos.Y + 0.6f, _probe);
            if (UnderwaterLab.Inside(Map, step) && !PlayerMovement.StandingBlocked(World, step)
                && MathF.Abs(step.Y - d.Net.Pos.Y) <= 2.2f) return true;
        }
        return false;
    }

    // ---------- placing things

    /// <summary>
    /// Drives a magnet crane straight to where its magnet hangs over the spot: the cab stands the
    /// boom's length off it, on the side it comes from (where it stands now when none is given),
    /// facing it.
    /// </summary>
    void TraverseTo(SVehicle crane, Vector3 over, Vector3? from)
    {
        var side = (from ?? crane.State.Pos) - over;
        side.Y = 0;
        // Standing right on the spot: come from behind the cab's own facing.
        if (side.LengthSquared() < 0.01f) side = -MathX.FlatForward(crane.State.Yaw);
        float yaw = MathF.Atan2(side.X, side.Z);   // facing from the cab toward the spot
        var at = over - MathX.FlatForward(yaw) * 6.59f;   // the boom's reach, as MagnetOf
        at.Y = World.GroundHeight(at.X, at.Z, 1f, over.Y + 6f, _probe);
        crane.State.Pos = at;
        crane.State.Yaw = yaw;
        crane.State.Speed = 0;
        crane.Obj.Pos = at;
    }

    // A harbor quay point: water at sea level, deep enough to float the cargo ship, nothing
    // standing in it, and a quay wall rising out of the water within 6 m.
    bool InnerWaterAt(float x, float z, float sea, out float wl)
    {
        wl = Map.WaterLevel(x, z);
        if (!ShipWater(x, z, sea, wl, 1f)) return false;
        return World.GroundHeight(x, z, 6f, wl + 30f, _probe) > wl + 0.5f;
    }

    // Open water: at sea level, deep enough for the cargo ship, with nothing standing in it.
    bool OpenWaterAt(float x, float z, float sea) => ShipWater(x, z, sea, Map.WaterLevel(x, z), 3f);

    bool ShipWater(float x, float z, float sea, float wl, float clear)
        => wl > float.MinValue && MathF.Abs(wl - sea) < 1f
           && wl - Map.Height(x, z) >= CargoShipData.Draft + 1f
           && World.GroundHeight(x, z, clear, wl + 30f, _probe) <= wl + 0.1f;

    // Both ends of a line through (x, z) at angle k·π/n, r out each way, stand on the deck level
    // g: the pad reaches that far that way.
    bool PadStandable(float x, float z, float g, float r, int k, int n)
    {
        float a = k * MathF.PI / n;
        for (int side = -1; side <= 1; side += 2)
        {
            float px = x + MathF.Cos(a) * r * side, pz = z + MathF.Sin(a) * r * side;
            if (MathF.Abs(World.GroundHeight(px, pz, 0.4f, g + 1f, _probe) - g) > 0.5f) return false;
        }
        return true;
    }

    // A Chinook's landing zone at (x, y, z): dry, the ground level across the rotor disc, and
    // nothing standing or hanging in the column it sets down through.
    bool LzFree(float x, float z, float y)
    {
        const float R = 8f, H = 10f;
        if (Map.WaterLevel(x, z) > y) return false;
        for (int k = 0; k < 8; k++)
        {
            float a = k * MathF.PI / 4f;
            float g = World.GroundHeight(x + MathF.Cos(a) * R * 0.75f, z + MathF.Sin(a) * R * 0.75f, 0.4f, y + 3f, _probe);
            if (MathF.Abs(g - y) > 1.5f) return false;
        }
        World.Query(x - R, z - R, x + R, z + R, _probe);
        foreach (var b in _probe)
            if (b.Top > y + 0.5f && b.Bottom < y + H && ColliderWorld.CircleOverlapsBox(in b, x, z, R)) return false;
        return !World.MeshBlocks(new Vector3(x, y, z), y + 0.5f, y + H, R);
    }
}
