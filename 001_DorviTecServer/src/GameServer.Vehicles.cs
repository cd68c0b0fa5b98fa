/*
 * Runs the server side of vehicles: changing seats, getting off, fuel and stamina, the per-tick
 * physics step, crash damage and wrecks, running people over, snapshot packing, pushing walkers
 * out of hulls, and buying a vehicle to be delivered to a pad. TickVehicles drives the rest. It
 * first clears riders who are gone through DropGone, which may call Dismount. It then decides
 * whether the vehicle may drive, steps it, applies damage, and moves riders to their seats. Seat 0
 * is the Driver and seat n is Passengers[n-1]. Every path that frees a seat also sets the player's
 * Vehicle to null.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public partial class GameServer
{
    void ChangeSeat(ServerPlayer p)
    {
        var v = p.Vehicle;
        // A 0.4 second cooldown, set before any other check can fail, limits how often one player
        // can try to swap.
        if (v == null || !v.Aboard(p) || Time < p.NextSeatSwap) return;
        p.NextSeatSwap = Time + 0.4;
        int seats = 1 + v.Passengers.Length, cur = v.SeatOf(p);
        if (seats < 2) { Notice(p, "The " + v.Def.Name + " has one seat."); return; }
        // Next free seat along from the current one, so the swap is a loop and never strands
        // anyone between seats.
        for (int step = 1; step < seats; step++)
        {
            // Walks the seats in a ring starting after the current one. With three seats and the
            // player in seat 2, step 1 tries the driver's seat 0, then step 2 tries seat 1.
            int to = (cur + step) % seats;
            if ((to == 0 ? v.Driver : v.Passengers[to - 1]) != null) continue;
            // The time the player has been in their seat is read before the seat is cleared and
            // written onto the new seat after seating. Whatever time the seating call records is
            // replaced, so a swap does not restart it.
            double dwell = cur > 0 ? v.PassengerAt[cur - 1] : v.MountedAt;
            // The old seat is freed before seating, so the player never holds two seats at once.
            if (cur > 0) v.Set(cur - 1, null); else v.Driver = null;
            if (to == 0) SeatDriver(p, v);
            else { Seat(p, v, to - 1); Notice(p, PassengerNotice(v, to - 1)); }
            if (to > 0) v.PassengerAt[to - 1] = dwell; else v.MountedAt = dwell;
            Log.Info($"[vehicle] {p.Name}: seat {cur} -> {to} of the {v.Def.Name}");
            return;
        }
        Notice(p, "No free seat.");
    }

    void Dismount(ServerPlayer p)
    {
        var v = p.Vehicle;
        if (v == null) return;
        // Cargo ships and submarines have their own ways of leaving the helm and skip everything
        // below.
        if (v.Def.Type == VehicleType.CargoShip) { CargoLeaveHelm(p, v); return; }
        if (v.Def.Type == VehicleType.Submarine) { SubLeave(p, v); return; }
        if (Environment.GetEnvironmentVariable("VEH_DEBUG") == "1")
            Log.Info($"[vehicle] {p.Name} off the {v.Def.Name}: {Environment.StackTrace}");
        int seat = v.SeatOf(p);
        // The seat is freed and Vehicle cleared before DismountIntoBay, so a rider put into a bay
        // is already fully off the vehicle.
        if (seat > 0) v.Set(seat - 1, null); else v.Driver = null;
        p.Vehicle = null;
        if (DismountIntoBay(p, v, seat)) return;
        var s = v.State;
        var spot = VehicleDefs.DismountSpot(World, ref s, v.Def, seat);
        float water = Map.WaterLevel(spot.X, spot.Z);
        // Counts as deep water only when the surface is more than 1.3 above the drop point;
        // float.MinValue means there is no water. A surface at 10 over a spot at 8.5 gives 1.5, so
        // the player swims.
        bool swim = water > float.MinValue && water - spot.Y > 1.3f;
        p.Move.Pos = spot;
        p.Move.Vel = Vector3.Zero;
        p.Move.Mode = swim ? MoveMode.Swim : MoveMode.Walk;
        p.Move.Grounded = false;
        // The tracked peak height starts at the drop point rather than anything recorded before
        // mounting.
        p.Move.AirPeakY = spot.Y;
        if (v.Def.Class == VehicleClass.Water && _cargos.Count > 0)
            CargoBoardFromBoat(p, s.Pos);
    }

    bool TakeFuel(SVehicle v, ServerPlayer driver)
    {
        // A zero item id means there is no low grade fuel item, so there is never any refuel.
        if (_lowGrade == 0) return false;
        // Takes one unit, the driver's own first, then from a human passenger on the driver's
        // team; bots never pay.
        if (driver.Inv.Take(_lowGrade, 1) > 0) return true;
        foreach (var m in v.Passengers)
            if (m != null && !m.Bot && m.Team == driver.Team && m.Inv.Take(_lowGrade, 1) > 0) return true;
        return false;
    }

    void TickVehicles()
    {
        // A fixed step of 1/30 second per call, used for every fuel and stamina rate below.
        float dt = 1f / 30;
        List<SVehicle>? wrecked = null;
        foreach (var v in _vehicles)
        {
            var def = v.Def;
            // A rider who has logged out or died is not in a seat. Someone alive can take
            // the wheel.
            for (int s = 0; s < v.Passengers.Length; s++)
                DropGone(v, v.Passengers[s]);
            // Passengers are checked before the driver; the driver that is returned is null if
            // they were removed, so the rest of the tick treats the vehicle as unmanned.
            var rider = DropGone(v, v.Driver);
            if (v.PushLeft > 0) StepBoatPush(v, dt);
            var input = rider?.LastInput;
            // A rider with no input yet cannot drive.
            bool drive = rider != null && input != null;
            if (drive)
            {
                var i = input!.Value;
                // A car held against a wall drops to idle rather than grinding into it.
                bool driving = i.MoveZ != 0
                    || def.Class == VehicleClass.Air && (i.Has(Buttons.Jump) || i.MoveX != 0);
                // Holds the time the vehicle was first seen pushing while nearly still, and resets
                // to 0 once it moves or stops trying.
                v.BlockedSince = driving && MathF.Abs(v.State.Speed) < 0.4f
                    ? (v.BlockedSince == 0 ? Time : v.BlockedSince) : 0;
                if (def.FuelSeconds > 0)
                {
                    // Rockets count whenever the tube is lit: idling against the ground
                    // draws as much as flying.
                    bool burning = def.Class == VehicleClass.Air
                        ? i.Has(Buttons.Jump) || !VehicleDefs.OnGround(ref v.State, def, World)
                        : driving;
                    // Training keeps the tank at least at TrainingFuel, and the drain below is
                    // skipped.
                    if (Training) v.State.FuelLeft = MathF.Max(v.State.FuelLeft, TrainingFuel);
                    // Refuels only once the tank is empty, adding a full FuelSeconds for one unit.
                    // With 60 seconds per unit, an empty tank goes to 60 and this tick's drain
                    // leaves about 59.97.
                    if (burning && v.State.FuelLeft <= 0 && TakeFuel(v, rider!)) v.State.FuelLeft += def.FuelSeconds;
                    if (burning && !Training) v.State.FuelLeft = MathF.Max(0, v.State.FuelLeft - dt);
                    drive = v.State.FuelLeft > 0;
                    // Repeats the fuel warning only on every 90th tick, not every tick.
                    if (!drive && driving && Tick % 90 == 0)
                        Notice(rider!, "The " + def.Name + " needs low grade fuel.");
                }
                else if (def.Pedals)
                {
                    if (driving)
                    {
                        // Drain scales with speed, capped at 7 per second. At speed 2 the factor
                        // is 2/4 + 0.3 = 0.8, so about 0.19 stamina is lost per tick.
                        rider!.Move.Stamina = MathF.Max(0,
                            rider.Move.Stamina - 7f * dt
                            * MathF.Min(1f, MathF.Abs(v.State.Speed) / 4f + 0.3f));
                        rider.Move.StaminaIdle = 0;
                    }
                    else
                    {
                        rider!.Move.StaminaIdle += dt;
                        // Regeneration starts after 0.8 seconds idle. A StaminaMax of 0 falls back
                        // to a cap of 100 and a rate of 15 per second.
                        if (rider.Move.StaminaIdle >= 0.8f)
                            rider.Move.Stamina = MathF.Min(
                                rider.Move.StaminaMax > 0 ? rider.Move.StaminaMax : 100f,
                                rider.Move.Stamina
                                + (rider.Move.StaminaMax > 0 ? rider.Move.StaminaRegen : 15f) * dt);
                    }
                    // Pedalling needs stamina above 1, so a rider who has run down cannot move
                    // until they recover.
                    drive = rider!.Move.Stamina > 1f;
                }
                else if (def.Class == VehicleClass.Animal)
                {
                    // Crouch with forward input spends the animal's stamina at 9 per second;
                    // otherwise it recovers at 6 per second up to 100, also while unmounted.
                    bool lifting = i.Has(Buttons.Crouch) && i.MoveZ > 0;
                    v.State.Stamina = lifting
                        ? MathF.Max(0, v.State.Stamina - 9f * dt)
                        : MathF.Min(100f, v.State.Stamina + 6f * dt);
                }
            }
            else if (def.Class == VehicleClass.Animal)
                v.State.Stamina = MathF.Min(100f, v.State.Stamina + 6f * dt);
            if (rider == null) v.BlockedSince = 0;
            // Like BlockedSince, holds the time the vehicle first dropped below 0.5 speed, or 0
            // while it is moving.
            v.StoppedSince = MathF.Abs(v.State.Speed) < 0.5f
                ? (v.StoppedSince == 0 ? Time : v.StoppedSince) : 0;
            if (def.Class == VehicleClass.Rail) BlockTrainsAhead(v);

            float prevSpeed = v.State.Speed;
            var from = v.State;
            // LastBlock is shared by every step, so it is reset before each vehicle to report only
            // that vehicle's block.
            VehicleDefs.LastBlock = "";
            bool ok = def.Type == VehicleType.CargoShip ? CargoStep(v, input)
                : def.Type is VehicleType.MagnetCrane or VehicleType.CarWreck ? JunkStep(v, input, drive)
                : VehicleDefs.Step(ref v.State, input, drive, dt, World);
            // A carriage may not run onto the one ahead; a blocked carriage is as
            // immovable as a wall.
            if (def.Class == VehicleClass.Rail && TrainsCollide(v, from, 0)) ok = false;
            if (rider != null && VehicleDefs.LastBlock != "" && Tick % 15 == 0
                && Environment.GetEnvironmentVariable("VEH_DEBUG") == "1")
                Log.Info($"[vehicle] {v.Def.Name} blocked: {VehicleDefs.LastBlock}");
            if (def.MaxHealth > 0)
            {
                // Crash damage waits for the NextCrashHurt cooldown. A wreck is only collected
                // here, and its riders are not moved this tick, because WreckVehicle removes it
                // from _vehicles.
                if (v.State.Impact > 0 && Time >= v.NextCrashHurt && CrashHurt(v, v.State.Impact))
                {
                    (wrecked ??= new()).Add(v);
                    continue;
                }
            }
            else if (!ok && rider != null)
            {
                // Vehicles with no health hurt the rider instead when the step fails: 10 m/s gives
                // 22 damage. A rider killed by it is not put back in the seat.
                ApplyDamage(rider, MathF.Abs(prevSpeed) * 2.2f, null, 0, DamageType.Fall, false, Vector3.UnitY);
                if (!rider.Alive) continue;
            }
            if (def.Class == VehicleClass.Rail) TrainRam(v, rider);
            else if (MathF.Abs(v.State.Speed) > 6f)
                // Anything the wheels reach while it is actually moving.
                foreach (var victim in Players.Values)
                    if (victim != rider && victim.Vehicle != v && victim.Move.Carrier != v.Obj.Id && victim.Alive
                        && (victim.Move.Mode == MoveMode.Walk || victim.Move.Mode == MoveMode.Swim)
                        && VehicleDefs.DistanceTo(v.State.Pos, v.State.Yaw, def, victim.Move.Pos) < def.Radius + 0.4f
                        && Tick % 10 == 0)
                    {
                        // Damage is 2.5 per unit of speed; at 8 that is 20, and the victim is
                        // thrown forward at 0.6 of the speed plus 3 upward.
                        ApplyDamage(victim, MathF.Abs(v.State.Speed) * 2.5f, rider, 0,
                            DamageType.Fall, false, MathX.FlatForward(v.State.Yaw));
                        victim.Move.Vel += MathX.FlatForward(v.State.Yaw) * v.State.Speed * 0.6f + new Vector3(0, 3f, 0);
                    }
            v.Obj.Pos = v.State.Pos;
            // MovedTick changes only when the pose actually changed, so a still vehicle keeps its
            // old value.
            if (v.State.Pos != v.LastPos || v.State.Yaw != v.LastYaw
                || v.State.Pitch != v.LastPitch || v.State.Roll != v.LastRoll)
            { v.LastPos = v.State.Pos; v.LastYaw = v.State.Yaw; v.LastPitch = v.State.Pitch; v.LastRoll = v.State.Roll; v.MovedTick = Tick; }
            if (rider != null)
            {
                // Riders follow the seat each tick, and their velocity matches the hull's forward
                // motion.
                rider.Move.Pos = VehicleDefs.SeatPos(ref v.State);
                rider.Move.Vel = MathX.FlatForward(v.State.Yaw) * v.State.Speed;
                rider.Yaw = input!.Value.Yaw;
            }
            for (int s = 0; s < v.Passengers.Length; s++)
            {
                var m = v.Passengers[s];
                if (m == null) continue;
                m.Move.Pos = VehicleDefs.PassengerPos(ref v.State, s);
                m.Move.Vel = MathX.FlatForward(v.State.Yaw) * v.State.Speed;
            }
        }
        // Wrecks are destroyed after the loop so _vehicles is not changed while being enumerated.
        if (wrecked != null) foreach (var v in wrecked) WreckVehicle(v);
        TickCarriers();
    }

    // Off the seat when they leave, die or drop, so one stale pointer never keeps
    // the hull steered by someone who is gone.
    ServerPlayer? DropGone(SVehicle v, ServerPlayer? p)
    {
        // A rider stays only while alive, still in driving mode, and either connected or a bot.
        if (p == null || (p.Alive && p.Move.Mode == MoveMode.Driving && (p.Connected || p.Bot))) return p;
        // Someone still in driving mode gets a full Dismount that places them in the world; anyone
        // else only loses the seat.
        if (p.Move.Mode == MoveMode.Driving) Dismount(p);
        else
        {
            int seat = v.SeatOf(p);
            if (seat > 0) v.Set(seat - 1, null); else v.Driver = null;
            p.Vehicle = null;
        }
        return null;
    }

    bool CrashHurt(SVehicle v, float speed)
    {
        // A speed that yields no damage costs nothing and starts no cooldown.
        float dmg = VehicleDefs.CrashDamage(speed, v.Def.MaxHealth);
        if (dmg <= 0) return false;
        // Further crash damage waits a third of a second, so one impact spread over several ticks
        // hurts once.
        v.NextCrashHurt = Time + 0.333;
        v.State.Health = MathF.Max(0, v.State.Health - dmg);
        Log.Info($"[vehicle] {v.Def.Name} hit at {speed:F1} m/s: -{dmg:F0} health, {v.State.Health:F0} left");
        if (v.Driver is { } d)
            Notice(d, $"The {v.Def.Name} is damaged: {(int)(100 * v.State.Health / v.Def.MaxHealth)}%");
        // True only when health reaches zero, which tells TickVehicles to wreck the vehicle.
        return v.State.Health <= 0;
    }

    void WreckVehicle(SVehicle v)
    {
        var pos = v.State.Pos + new Vector3(0, 0.8f, 0);
        // The riders are collected first, because freeing seats changes the Passengers array being
        // read.
        var riders = new List<ServerPlayer>(1 + v.Passengers.Length);
        if (v.Driver is { } d) riders.Add(d);
        foreach (var m in v.Passengers) if (m != null) riders.Add(m);
        foreach (var p in riders)
        {
            // The position comes from the seat before the seat is freed.
            var at = RiderPos(v, p);
            int seat = v.SeatOf(p);
            if (seat > 0) v.Set(seat - 1, null); else v.Driver = null;
            p.Vehicle = null;
            p.Move.Pos = at;
            p.Move.Vel = Vector3.Zero;
            p.Move.Grounded = false;
            p.Move.AirPeakY = at.Y;
            p.Move.Mode = MoveMode.Walk;
            // Each rider is taken off, stood up in walking mode at their seat and hit with 1000
            // explosion damage, before the blast at the hull.
            ApplyDamage(p, 1000f, null, 0, DamageType.Explosion, false, Vector3.UnitY);
        }
        Explode(pos, MinicopterBlast, null, 0, 1);
        _vehicles.Remove(v);
        _objects.Remove(v.Obj);
        Log.Info($"[vehicle] {v.Def.Name} {v.Obj.Id} destroyed at {pos.X:F0},{pos.Z:F0}");
    }

    /// <summary>
    /// Hp is a ceiling percentage, so 33.2 of 100 sends 34, and 255 marks a vehicle without health.
    /// Gauge carries stamina for animals and whole fuel seconds rounded up for fuelled vehicles,
    /// clamped to a byte.
    /// </summary>
    ObjSnap VehicleSnap(SVehicle v) => new()
    {
        Id = v.Obj.Id, Def = v.Obj.Def, Kind = ObjKind.Vehicle,
        Pos = v.State.Pos, Yaw = v.State.Yaw, Pitch = v.State.Pitch, Roll = v.State.Roll,
        Driver = v.Driver?.Id ?? 0,
        Passengers = v.AnyPassenger ? v.PassengerIds : null,
        Hp = v.Def.MaxHealth > 0 ? (byte)Math.Clamp((int)MathF.Ceiling(100 * v.State.Health / v.Def.MaxHealth), 0, 100) : (byte)255,
        // Junk reuses the gauge byte for its platform height.
        Gauge = v.Def.Type == VehicleType.MagnetCrane ? JunkData.PackHeight(v.State.Stamina)
            : (byte)Math.Clamp(v.Def.Class == VehicleClass.Animal ? (int)v.State.Stamina
                : (v.Def.FuelSeconds > 0 ? (int)MathF.Ceiling(v.State.FuelLeft) : 0), 0, 255),
        Running = v.State.Running,
    };

    // A body inside a vehicle's hull is shoved out.
    void PushOutOfVehicles(ServerPlayer p)
    {
        // Only walkers and swimmers are pushed; riders and other movement modes are left alone.
        if (p.Move.Mode != MoveMode.Walk && p.Move.Mode != MoveMode.Swim) return;
        foreach (var v in _vehicles)
        {
            if (v.Def.Type == VehicleType.CargoShip) continue;
            if (CarrierOpen(p, v)) continue;
            var pt = VehicleDefs.ClosestOnBody(v.State.Pos, v.State.Yaw, v.Def, p.Move.Pos);
            // Ignores bodies more than 2 above or below the nearest hull point.
            var off = p.Move.Pos - pt; if (MathF.Abs(off.Y) > 2f) continue;
            off.Y = 0; float d = off.Length();
            // Clearance is 2.0 for rail cars and 0.7 of the radius plus 0.35 otherwise, so radius
            // 3 gives 2.45.
            float min = (v.Def.Class == VehicleClass.Rail ? 1.65f : v.Def.Radius * 0.7f) + 0.35f;
            if (d >= min) continue;
            // Standing exactly on the hull point has no direction, so the push goes behind the way
            // the player faces.
            var dir = d > 0.001f ? off / d : MathX.FlatForward(p.Yaw + MathF.PI);
            var spot = p.Move.Pos + dir * (min - d);
            // The push happens only if a line at chest height is clear, so nobody is moved through
            // a wall.
            if (World.LineOfSight(p.Move.Pos + new Vector3(0, 0.9f, 0), spot + new Vector3(0, 0.9f, 0))) p.Move.Pos = spot;
        }
    }

    // A shallow shore still needs a working hull, so the pad is only good where a boat
    // would sit in the water rather than dry land.
    Vector3? VehiclePadSpot(VehicleDef d, Vector3 pad)
    {
        // Boats tie up at the surface of the water; the air vehicles land on the ground.
        if (d.Class == VehicleClass.Water)
        {
            float lake = Map.WaterLevel(pad.X, pad.Z);
            // The water must be at least 0.45 deeper than the terrain at the pad.
            if (lake <= float.MinValue || lake - Map.Height(pad.X, pad.Z) < 0.45f) return null;
            return new Vector3(pad.X, lake, pad.Z);
        }
        // Air vehicles use the higher of the terrain and any solid ground found below just above
        // the pad.
        float y = MathF.Max(Map.Height(pad.X, pad.Z),
            World.GroundHeight(pad.X, pad.Z, 0.5f, pad.Y + 1.5f, new List<DorviTec.Physics.Box>()));
        return new Vector3(pad.X, y, pad.Z);
    }

    // Scrap to the bench, the vehicle to the pad, and the fuel that spares it a ride to
    // find some.
    void BuyVehicle(ServerPlayer p, SEntity shop, Shops.Offer o, VehicleType type)
    {
        var def = VehicleDefs.Get(type);
        var scrap = ItemDefs.Get("scrap");
        if (scrap == null) return;
        if (!Cfg.Vehicles) { Notice(p, "Vehicles are turned off on this server."); return; }
        // The shop's Sub picks the pad kind and its Team picks the safe zone; a team outside the
        // zone list finds no pads.
        var kind = (ShopKind)shop.Net.Sub;
        int home = shop.Net.Team;
        var pads = home >= 0 && home < Map.SafeZones.Count
            ? Map.SafeZones[home].VehiclePads.Where(x => x.Kind == kind).ToList() : new();
        if (pads.Count == 0) { Notice(p, "There is nowhere here to deliver a " + def.Name + "."); return; }
        // The pad of that kind nearest the shop is used.
        var pad = pads.OrderBy(x => Vector3.Distance(x.Pos, shop.Net.Pos)).First();
        var at = VehiclePadSpot(def, pad.Pos);
        if (at == null) { Notice(p, "The water here is too shallow for a " + def.Name + "."); return; }
        int have = p.Inv.Count(scrap.Id);
        int price = Shops.PriceOf(o, Cfg.MinicopterPrice, Cfg.RowboatPrice, Cfg.RhibPrice, Cfg.ScrapHeliPrice);
        if (have < price) { Notice(p, "You need " + price + " scrap for a " + def.Name + " (you have " + have + ")."); return; }
        // Blocked when any vehicle sits closer than the two radii added together.
        if (_vehicles.Any(v => Vector3.Distance(v.State.Pos, at.Value) < v.Def.Radius + def.Radius))
        { Notice(p, "A vehicle is in the way. Move it first."); return; }
        // Scrap is taken only after every check has passed, so a refused purchase costs nothing.
        if (price > 0) p.Inv.Take(scrap.Id, price);
        var v = AddVehicle(def, at.Value, pad.Yaw);
        int fuel = Shops.BoughtFuel(def);
        // The tank gets at least the bought fuel time, and fuel already set by AddVehicle is kept.
        v.State.FuelLeft = MathF.Max(v.State.FuelLeft, Shops.BoughtFuelSeconds(def));
        MissionBought(type);
        string wet = fuel > 0 ? ", with " + fuel + " low grade fuel in the tank" : "";
        Notice(p, def.Class == VehicleClass.Water ? "Your " + def.Name + " is on the water at the dock" + wet + "."
            : "Your " + def.Name + " is on the landing pad" + wet + ".");
        Log.Game($"{p.Name} bought a {def.Name} for {price} scrap");
    }

    void ClearVehiclePads()
    {
        // Pads are only cleared on servers with shops enabled.
        if (!Cfg.Shops) return;
        foreach (var zone in Map.SafeZones)
            foreach (var (pad, _, _) in zone.VehiclePads)
            {
                // The delivery spot only, so a vehicle parked some distance away stays.
                for (int i = _vehicles.Count - 1; i >= 0; i--)
                {
                    var v = _vehicles[i];
                    // Flat distance from the pad below radius plus 5 counts as on the pad; height
                    // is ignored.
                    if (MathX.Dist2D(v.State.Pos, pad) >= v.Def.Radius + 5f) continue;
                    _objects.Remove(v.Obj);
                    _vehicles.RemoveAt(i);
                }
            }
    }
}
