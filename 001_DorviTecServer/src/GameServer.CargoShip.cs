/*
 * Runs the cargo ship through the shared GameServer state: helm use and boarding from a boat, the
 * per-tick sailing step that moves everything standing on the deck with the hull, grounding and
 * wreck handling, and the admin "cargo" command. Ship records in _cargos are reached through
 * CargoAdopt or CargoOf, and deck membership is tested against the pose from before a move, then
 * mapped through local coordinates into the new pose. Harbor quay points are scanned once per
 * harbor and cached in _harborDocks, then used to judge whether the bow has reached a dock.
 * Carrier poses are pushed to World each tick, and a per-vehicle ring of recent yaws lets a
 * rider's command use the carrier yaw from the tick it was made against.
 */
namespace DorviTec.Server;

using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// Nothing happens unless CargoAdopt finds a ship record and the player is not already seated.
    /// In the board zone a swimming human only gets a hint. In the helm zone bots are refused, then
    /// wrecked ships, an occupied wheel and any remaining hostiles each stop the player with a
    /// notice, in that order. Otherwise the player is seated with seat index -1.
    /// </summary>
    private void CargoUse(ServerPlayer p, SVehicle v)
    {
        var cg = CargoAdopt(v);
        if (cg == null || p.Vehicle != null) { return; }
        var near = CargoShipData.UseOf(v.State.Pos, v.State.Yaw, p.Move.Pos);
        if (near == CargoShipData.Use.Board)
        {
            if (p.Move.Mode == MoveMode.Swim && !p.Bot)
            {
                Notice(p, "Swim to one of the cargo ship's side ladders: F facing it takes hold, W climbs.");
            }
            return;
        }
        if (near != CargoShipData.Use.Helm) { return; }
        if (p.Bot) { return; }
        if (cg.Wrecked) { Notice(p, "The ship is aground: its engine is dead."); return; }
        if (v.Driver != null) { Notice(p, v.Driver.Name + " is at the wheel."); return; }
        int hostiles = CargoHostiles(v);
        if (hostiles > 0)
        {
            Notice(p, $"Scientists still hold the ship ({hostiles} left): the bridge is locked.");
            return;
        }
        // Any open loot session is ended before the player is seated at the wheel.
        if (p.Looting != null) { StopLooting(p); }
        Seat(p, v, -1);
        // Stamping HornAt now starts the 6 s cooldown that CargoStep checks before the driver's
        // own horn.
        cg.HornAt = Time;
        Notice(p, "Cargo Ship: you are at the wheel · W / S engine ahead / astern (it is slow to answer) · A / D rudder · F let go of the wheel");
        Announce(p.Name + " is at the wheel of the cargo ship.");
        CargoHorn(v);
    }

    /// <summary>
    /// Returns true for the first ship in _cargos that qualifies, and the player is then left
    /// swimming just outboard of its nearest ladder. A ship qualifies when the boat is no higher
    /// than 3 below the deck line, lies within 12 of the hull and is within 30 of a ladder. Returns
    /// false when no ship qualifies.
    /// </summary>
    private bool CargoBoardFromBoat(ServerPlayer p, Vector3 boatPos)
    {
        foreach (var cg in _cargos)
        {
            var s = cg.V.State;
            // With the ship at Y 0, the limit is 6.5, so a boat reported at Y 7 is skipped.
            if (boatPos.Y > s.Pos.Y + 9.5f - 3f) { continue; } // up on the deck
            if (CargoShipData.HullDistance(s.Pos, s.Yaw, boatPos) > 12f) { continue; }
            var (ladder, dist) = CargoShipData.NearestLadder(s.Pos, s.Yaw, boatPos);
            if (dist > 30f) { continue; }
            // Outboard of the deck edge, on the water: the F on these rungs climbs.
            float outward = MathF.Sign(ladder.X);
            var onWater = CargoShipData.ToWorld(s.Pos, s.Yaw, ladder + new Vector3(outward * 0.9f, 0f, 0f));
            onWater.Y = Map.WaterLevel(onWater.X, onWater.Z) - 1.2f;
            var outDir = CargoShipData.ToWorld(s.Pos, s.Yaw, ladder) - CargoShipData.ToWorld(s.Pos, s.Yaw, ladder + new Vector3(outward, 0f, 0f));
            p.Move.Pos = onWater;
            p.Move.Vel = Vector3.Zero;
            p.Move.Mode = MoveMode.Swim;
            p.Move.Grounded = false;
            p.Move.AirPeakY = onWater.Y;
            p.Move.Climbing = false;
            p.Yaw = MathF.Atan2(-outDir.X, -outDir.Z); // facing the ship's side
            Notice(p, "At the cargo ship's ladder: F takes hold of it, W climbs.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Puts the player at HelmExit in world space, 0.05 above it, walking and not grounded. The
    /// driver slot is cleared only if this player holds it, so calling it for a non-driver just
    /// moves them.
    /// </summary>
    private void CargoLeaveHelm(ServerPlayer p, SVehicle v)
    {
        var exit = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw, CargoShipData.HelmExit)
            + new Vector3(0f, 0.05f, 0f);
        if (v.Driver == p) { v.Driver = null; }
        p.Vehicle = null;
        p.Move.Pos = exit;
        p.Move.Vel = Vector3.Zero;
        p.Move.Mode = MoveMode.Walk;
        p.Move.Grounded = false;
        p.Move.AirPeakY = exit.Y;
    }

    /// <summary>
    /// Always returns true, including when no ship record is found. Stick input is scaled by 127:
    /// MoveZ 127 gives full ahead and MoveZ -64 gives about -0.50 astern. A wrecked ship ignores
    /// the stick and is held still instead of stepped, and each step advances 1/30 s.
    /// </summary>
    private bool CargoStep(SVehicle v, InputCmd? input)
    {
        var cg = CargoAdopt(v);
        if (cg == null) { return true; }
        var before = v.State;
        float throttle = 0f, steer = 0f;
        if (input is { } inRef && !cg.Wrecked)
        {
            var inn = inRef;
            throttle = inn.MoveZ / 127f;
            steer = inn.MoveX / 127f;
        }
        if (input is { } inRef2 && v.Driver != null)
        {
            var inn = inRef2;
            // Only buttons absent on the previous input count as fresh, so holding Fire sounds the
            // horn once, not every tick.
            var fresh = inn.Buttons & ~cg.Prev;
            cg.Prev = inn.Buttons;
            if ((fresh & Buttons.Fire) != 0 && Time - cg.HornAt >= 6d && Time - v.MountedAt > 0.4) // mount carries F1
            {
                cg.HornAt = Time;
                CargoHorn(v);
            }
        }
        else
        {
            // Without a driver or input the edge memory is cleared, so a new driver's first press
            // counts as fresh.
            cg.Prev = Buttons.None;
        }
        if (cg.Wrecked)
        {
            // Zeroing Impact here keeps the grounding block below from firing while wrecked.
            v.State.Speed = 0f;
            v.State.Running = false;
            v.State.Impact = 0f;
        }
        else
        {
            CargoShipData.Step(ref v.State, throttle, steer, 1f / 30f, Map);
        }
        // Fresh grounding: call for help.
        if (v.State.Impact > 1f && Time - cg.AgroundAt > 4d)
        {
            cg.AgroundAt = Time;
            var bow = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw, new Vector3(0f, 2f, (-82.1f)));
            EventAll(new GameEvent { Kind = EvKind.Emote, Flags = 10, Pos = bow }, bow, 2500f, null);
            if (v.Driver != null) { Notice(v.Driver, "The ship has run aground. Astern (S) gets it off again."); }
        }
        // A moving deck carries whatever is aboard: players, ranch animals, bodies, scientists.
        if (v.State.Pos != before.Pos || v.State.Yaw != before.Yaw)
        {
            // Players are carried only when walking, not seated and not noclipping. Each one is
            // tested against the old pose, converted to ship-local coordinates with it, and
            // rebuilt with the new pose, so their spot on the deck stays the same. Scientists are
            // carried by their Home point, and WanderTo is moved with it.
            cg.Sailed = true;
            CargoCarryThings(v, before);
            foreach (var pl in Players.Values)
            {
                if (pl.Vehicle != null || pl.Move.Noclip
                    || pl.Move.Mode is not MoveMode.Walk) { continue; }
                if (!CargoShipData.OnDeck(before.Pos, before.Yaw, pl.Move.Pos)) { continue; }
                pl.Move.Pos = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw,
                    CargoShipData.ToLocal(before.Pos, before.Yaw, pl.Move.Pos));
            }
            foreach (var s in _scientists)
            {
                if (!s.P.Alive || !CargoShipData.OnDeck(before.Pos, before.Yaw, s.Home)) { continue; }
                s.Home = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw,
                    CargoShipData.ToLocal(before.Pos, before.Yaw, s.Home));
                s.WanderTo = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw,
                    CargoShipData.ToLocal(before.Pos, before.Yaw, s.WanderTo));
            }
            CargoColliders(cg);
        }
        // Proximity hint (once per 20 s per player).
        if (Tick % 15u == 0u)
        {
            foreach (var o in _vehicles)
            {
                if (o.Def.Class != VehicleClass.Water || ReferenceEquals(o, v)) { continue; }
                var oDr = o.Driver;
                if (oDr == null || oDr.Bot) { continue; }
                if (CargoShipData.HullDistance(v.State.Pos, v.State.Yaw, o.State.Pos) > 12f) { continue; }
                if (_cargoHintAt.TryGetValue(oDr.Id, out var hintAt) && Time - hintAt < 20d) { continue; }
                _cargoHintAt[oDr.Id] = Time;
                Notice(oDr, "You are beside the cargo ship: F gets you out of the boat at its nearest side ladder (then F on the ladder, W climbs).");
            }
        }
        return true;
    }

    /// <summary>
    /// Only containers, world items, collectibles and deployables within 90 of the old position are
    /// considered, and the candidates are copied to a list before any of them moves. Each keeps its
    /// deck-local position, and its yaw is turned by the wrapped yaw change of the ship. For
    /// example, a ship turning from 3.1 to -3.1 rad wraps to about +0.08, not -6.2.
    /// </summary>
    private void CargoCarryThings(SVehicle v, VehicleState at)
    {
        float yawDelta = MathX.WrapAngle(v.State.Yaw - at.Yaw);
        foreach (var e in EntitiesNear(at.Pos, 90f).ToList())
        {
            if (e.Kind is not (EntKind.Container or EntKind.WorldItem or EntKind.Collectible or EntKind.Deployable))
            {
                continue;
            }
            // World entities are never carried. The deck test uses a point lifted by
            // 0.3.
            if (e.Net.World || !CargoShipData.OnDeck(at.Pos, at.Yaw, e.Net.Pos + new Vector3(0f, 0.3f, 0f))) { continue; }
            var np = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw, CargoShipData.ToLocal(at.Pos, at.Yaw, e.Net.Pos));
            MoveEntity(e, np, MathX.WrapAngle(e.Net.Yaw + yawDelta));
        }
    }

    private void MoveEntity(SEntity e, Vector3 pos, float yaw)
    {
        // Colliders are removed at the old pose before the position changes and registered again
        // at the new one. Otherwise the old footprint would stay registered.
        EntityColliders.Unregister(e.Net, World, Buildings);
        e.Net.Pos = pos;
        e.Net.Yaw = yaw;
        var ncell = CellOf(pos);
        // The spatial cell index is touched only when the entity crosses into another cell. A
        // missing old cell is skipped, and a new cell's set is created on first use.
        if (ncell != e.Cell)
        {
            if (_cells.TryGetValue(e.Cell, out var oldCell)) { oldCell.Remove(e.Id); }
            if (!_cells.TryGetValue(ncell, out var newCell)) { _cells[ncell] = newCell = new HashSet<uint>(); }
            newCell.Add(e.Id);
            e.Cell = ncell;
        }
        EntityColliders.Register(e.Net, World, Buildings);
        MarkUpdated(e);
    }

    // --- the harbor quays: water points around a harbor that have open water on at least
    // one side, collected once per harbor.
    private List<Vector3> HarborDock(Vector3 centre, float radius)
    {
        // The key puts the truncated X in the high 32 bits and XORs in the truncated Z. Harbors
        // whose centres truncate to the same integers share one entry. The radius is not part of
        // the key, so the first call's radius decides the scan.
        var key = ((long)(int)centre.X << 32) ^ (uint)(int)centre.Z;
        if (_harborDocks.TryGetValue(key, out var have)) { return have; }
        // The list is stored before the scan, so later calls return the cached list, including
        // when _prefabCol is null.
        _harborDocks[key] = have = new List<Vector3>();
        if (_prefabCol == null) { return have; }
        float sea = Map.WaterLevel(centre.X, centre.Z);
        // A water level at float.MinValue, meaning no water was found, is replaced by sea level 0.
        if (sea <= float.MinValue) { sea = 0f; }
        // The scan half-width is at least 80: a radius of 100 gives 120, which at 4 m spacing is
        // 61 × 61 = 3721 samples.
        float r = MathF.Max(80f, radius * 1.2f);
        for (float dx = -r; dx <= r; dx += 4f)
        for (float dz = -r; dz <= r; dz += 4f)
        {
            float x = centre.X + dx, z = centre.Z + dz;
            if (!InnerWaterAt(x, z, sea, out var wl)) { continue; }
            // Eight directions 45° apart are probed at 6 m. The first open-water hit adds the
            // point once at the inner water height wl, and the loop stops.
            for (int k = 0; k < 8; k++)
            {
                float a = k * (float)(Math.PI / 4.0);
                if (OpenWaterAt(x + MathF.Cos(a) * 6f, z + MathF.Sin(a) * 6f, sea))
                {
                    have.Add(new Vector3(x, wl, z));
                    break;
                }
            }
        }
        Log.Game($"cargo ship: the harbor at {centre.X:F0},{centre.Z:F0} has {have.Count} quay points by deep water");
        return have;
    }

    /// <summary>
    /// The test point is the bow, at local Z -82.1. With no quay points the bow only has to be
    /// within max(60, r) of the harbor centre. Otherwise the nearest quay must be within r, or
    /// within 2r when the ship stopped aground in the last 6 s. For example, with r = 40, a quay 70
    /// away counts only when aground.
    /// </summary>
    private bool CargoAtDock(SVehicle v, Vector3 harbor, float monRadius, float r)
    {
        var cg = CargoOf(v);
        if (cg == null) { return false; }
        var bowPlanted = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw, new Vector3(0f, 0f, -82.1f));
        var dock = HarborDock(harbor, monRadius);
        if (dock.Count == 0) { return MathX.Dist2D(bowPlanted, harbor) <= MathF.Max(60f, r); }
        float nearest = float.MaxValue;
        foreach (var q in dock) { nearest = MathF.Min(nearest, MathX.Dist2D(bowPlanted, q)); }
        bool aground = Time - cg.AgroundAt < 6d && v.State.Speed == 0f;
        return nearest <= r || (aground && nearest <= r * 2f);
    }

    private Vector3? NearestDock(Vector3 harbor, float monRadius, Vector3 from)
    {
        var dock = HarborDock(harbor, monRadius);
        if (dock.Count == 0) { return null; }
        // Distances are 2D, and equal distances keep the cached list's order because OrderBy is
        // stable.
        return dock.OrderBy(q => MathX.Dist2D(q, from)).First();
    }

    /// <summary>
    /// The Wrecked guard makes this run once per ship. The driver is put off the helm, an emote
    /// goes out at the bow to 3000, and torch events are raised at three points along the deck:
    /// centred at -80.1, at X 9 for -55 and at X -9 for -30.
    /// </summary>
    private void CargoGround(SVehicle v)
    {
        var cg = CargoOf(v);
        if (cg == null || cg.Wrecked) { return; }
        cg.Wrecked = true;
        v.State.Speed = 0f;
        v.State.Running = false;
        if (v.Driver != null)
        {
            var p = v.Driver;
            CargoLeaveHelm(p, v);
            Notice(p, "The ship is aground.");
        }
        var bow = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw, new Vector3(0f, 4f, -82.1f));
        EventAll(new GameEvent { Kind = EvKind.Emote, Flags = 10, Pos = bow }, bow, 3000f, null);
        foreach (float z in new[] { -80.1f, -55f, -30f })
        {
            var p = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw, new Vector3(z == -55f ? 9f : z == -30f ? -9f : 0f, 3f, z));
            EventAll(new GameEvent { Kind = EvKind.Torch, Pos = p, Value = 9f, Flags = 1 }, p, 2500f, null);
        }
        Log.Game($"cargo ship {v.Obj.Id}: run aground at {v.State.Pos.X:F0},{v.State.Pos.Z:F0}");
    }

    /// <summary>
    /// a[2] selects the subcommand and everything acts on the first ship. "dock" and "status" never
    /// spawn a ship. The other subcommands spawn one at an anchorage near the caller when none
    /// exists, then use the last ship added.
    /// </summary>
    private string AdminCargo(ServerPlayer p, string[] a)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var cg = _cargos.FirstOrDefault();
        string sub = a.Length > 2 ? a[2] : "";
        if (sub == "off")
        {
            // Removal walks a copy of _cargos, taken before RemoveCargoShip runs.
            foreach (var x in _cargos.ToList())
            {
                RemoveCargoShip(x.V);
            }
            return "cargo ships removed";
        }
        if (sub == "dock")
        {
            var opts = FindMonuments("harbor_");
            if (opts.Count == 0) { return "no harbor"; }
            var harbor = opts.OrderBy(m => MathX.Dist2D(m.Pos, p.Move.Pos)).First();
            var dock = HarborDock(harbor.Pos, harbor.Radius);
            var spot = NearestDock(harbor.Pos, harbor.Radius, cg != null ? cg.V.State.Pos : p.Move.Pos);
            return string.Create(ci, $"harbor {harbor.Name} at {harbor.Pos.X:F1} {harbor.Pos.Z:F1} radius {harbor.Radius:F0} quay {dock.Count} nearest {(spot.HasValue ? $"{spot.Value.X:F1} {spot.Value.Z:F1}" : "none")}");
        }
        if (sub == "status")
        {
            return cg != null
                ? string.Create(ci, $"ship {cg.V.Obj.Id} pos {cg.V.State.Pos.X:F1} {cg.V.State.Pos.Y:F1} {cg.V.State.Pos.Z:F1} yaw {cg.V.State.Yaw:F3} speed {cg.V.State.Speed:F2} driver {cg.V.Driver?.Id ?? 0} hostiles {CargoHostiles(cg.V)} wrecked {(cg.Wrecked ? 1 : 0)}")
                : "no cargo ship";
        }
        if (cg == null)
        {
            var spawn = CargoShipData.FindAnchorage(Map, p.Move.Pos, new Rng(Tick + 7));
            if (spawn == null) { return "no deep water for a cargo ship on this map"; }
            SpawnCargoShip(spawn.Value.Pos, spawn.Value.Yaw);
            cg = _cargos[^1];
        }
        var v = cg.V;
        if (sub == "to" && a.Length > 4)
        {
            var before = v.State;
            // Coordinates and optional yaw are parsed with the invariant culture, and yaw is given
            // in degrees. The ship's Y becomes the local water level, but never below 0.
            v.State.Pos = new Vector3(float.Parse(a[3], ci), 0f, float.Parse(a[4], ci));
            v.State.Pos.Y = MathF.Max(0f, Map.WaterLevel(v.State.Pos.X, v.State.Pos.Z));
            if (a.Length > 5) { v.State.Yaw = MathX.Rad(float.Parse(a[5], ci)); }
            v.State.Speed = 0f;
            v.Obj.Pos = v.State.Pos;
            // Deck occupants are carried as in CargoStep, except that scientists' WanderTo is
            // reset to their new Home.
            foreach (var o in Players.Values)
            {
                if (o.Vehicle == null && o.Move.Mode is MoveMode.Walk
                    && CargoShipData.OnDeck(before.Pos, before.Yaw, o.Move.Pos))
                {
                    o.Move.Pos = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw,
                        CargoShipData.ToLocal(before.Pos, before.Yaw, o.Move.Pos));
                }
            }
            foreach (var s in _scientists)
            {
                if (s.P.Alive && CargoShipData.OnDeck(before.Pos, before.Yaw, s.Home))
                {
                    s.Home = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw,
                        CargoShipData.ToLocal(before.Pos, before.Yaw, s.Home));
                    s.WanderTo = s.Home;
                }
            }
            CargoCarryThings(v, before);
            CargoColliders(cg);
            return string.Create(ci, $"ship moved to {v.State.Pos.X:F1} {v.State.Pos.Z:F1}, floats {(CargoShipData.Floats(Map, v.State.Pos, v.State.Yaw, 3f) ? 1 : 0)}");
        }
        if (sub == "kill")
        {
            int killed = 0;
            // Counts and kills every living NPC standing on the deck at its current pose,
            // crediting the calling admin.
            foreach (var o in Players.Values.Where(q => q.Npc && q.Alive
                && CargoShipData.OnDeck(v.State.Pos, v.State.Yaw, q.Move.Pos)).ToList())
            {
                Kill(o, p, 0, DamageType.Bullet, false, "admin");
                killed++;
            }
            return $"{killed} scientists on the ship killed";
        }
        if (sub is "aboard" or "helm" or "")
        {
            if (p.Vehicle != null) { Dismount(p); }
            // The teleport target is HelmExit for "helm" and the first deck spot otherwise, lifted
            // 0.05. A player in a match who was swimming, falling or parachuting is switched to
            // walking.
            var sp = CargoShipData.ToWorld(v.State.Pos, v.State.Yaw, sub == "helm" ? CargoShipData.HelmExit : CargoShipData.DeckSpots[0])
                + new Vector3(0f, 0.05f, 0f);
            p.Move.Pos = sp;
            p.Move.Vel = Vector3.Zero;
            p.Move.Grounded = false;
            p.Move.AirPeakY = sp.Y;
            if (p.InMatch && p.Move.Mode is MoveMode.Swim or MoveMode.Freefall or MoveMode.Parachute)
            {
                p.Move.Mode = MoveMode.Walk; // ground it
                p.Move.ChuteCut = false;
            }
        }
        return string.Create(ci, $"ship {v.Obj.Id} at {v.State.Pos.X:F1} {v.State.Pos.Z:F1}, {p.Name} on its deck");
    }

    // --- carrier cache ---

    private void TickCarriers()
    {
        // Each vehicle type that has a CarrierDef pushes its pose to World. Its yaw is also stored
        // in slot Tick % CarrierYawTicks of its ring, so the ring holds the last CarrierYawTicks
        // samples.
        if (World == null) { return; }
        foreach (var v in _vehicles)
        {
            var def = CarrierDef.For(v.Def.Type);
            if (def == null) { continue; }
            var s = v.State;
            World.SetCarrier(v.Obj.Id, def, s.Pos, s.Yaw, s.Pitch, s.Roll);
            // Accumulator yaw ring for rider prediction
            if (!_carrierYaw.TryGetValue(v.Obj.Id, out float[] ring))
            {
                _carrierYaw[v.Obj.Id] = ring = new float[CarrierYawTicks];
            }
            ring[(int)(Tick % CarrierYawTicks)] = s.Yaw;
        }
        // Remove carriers whose vehicles were destroyed.
        _carrierGone.Clear();
        foreach (uint cid in World.Carriers.Keys)
        {
            bool found = false;
            foreach (var v in _vehicles) { if (v.Obj.Id == cid) { found = true; break; } }
            if (!found) { _carrierGone.Add(cid); }
        }
        foreach (uint cid in _carrierGone)
        {
            World.RemoveCarrier(cid);
            _carrierYaw.Remove(cid);
        }
        // Stop carrier riding when the player left via another path.
        foreach (var p in Players.Values)
        {
            // A player keeps carrier riding only while alive, unseated, walking and passing
            // CarrierRefresh. Otherwise the carrier Id and local pose are cleared.
            if (p.Move.Carrier == 0) { continue; }
            bool valid = p.Alive && p.Vehicle == null
                && p.Move.Mode is MoveMode.Walk
                && PlayerMovement.CarrierRefresh(ref p.Move, World);
            if (!valid) { p.Move.Carrier = 0; p.Move.Local = default; }
        }
    }

    private void CarrierYawFor(ServerPlayer p, ref InputCmd cmd)
    {
        // The current pose yaw is the default, used when no ring exists or the command's tick is
        // out of range.
        if (p.Move.Carrier == 0 || !World.Carriers.TryGetValue(p.Move.Carrier, out var pose)) { return; }
        cmd.CarrierYaw = pose.Yaw;
        cmd.CarrierYawSet = true;
        // Use the carrier yaw from the tick the command was made against, while that sample is still in the ring.
        if (_carrierYaw.TryGetValue(p.Move.Carrier, out var ring)
            && cmd.ViewTick <= Tick && Tick - cmd.ViewTick < (uint)(CarrierYawTicks - 2) && cmd.ViewTick > 0)
        {
            cmd.CarrierYaw = ring[cmd.ViewTick % CarrierYawTicks];
        }
    }
}
