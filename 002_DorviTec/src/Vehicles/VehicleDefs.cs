/*
 * Holds a fixed table of vehicle definitions (seat layouts, hull extents and drive tuning) and the
 * per-tick movement code that reads it. Step takes one vehicle state and one input command. It
 * sends submarines and rail vehicles to their own steppers, handles aircraft in one branch, and
 * handles ground, water and animal vehicles in another. The magnet crane is driven separately
 * through StepCrane. Every stepper tests its moves with raycasts against the HullSolid layers and
 * a hull penetration score, and they all write blocking reasons into the shared static LastBlock
 * string. Trains move in line coordinates through Advance, which handles branches and joins
 * between lines before posing the body on two bogie points. DismountSpot and TrainDismount choose
 * where a rider's feet land.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DorviTec.Map;
using DorviTec.Physics;

namespace DorviTec.Vehicles;

/// <summary>Rust's vehicle catalogue: geometry, controls and drive tuning for every craft on the island.</summary>
public static class VehicleDefs
{
    /// <summary>
    /// Exit points in vehicle-local space, in the same frame as seats: X to the right and positive
    /// Z toward the back, because Local subtracts forward times Z. DismountSpot tries the exit
    /// whose index matches the seat first, then the others by distance from that exit.
    /// </summary>
    static readonly Vector3[] ScrapHeliDismounts =
    {
        new(-2.03f, 0f, -2.37f), new(2.05f, 0f, -2.3f),
        new(-2.22f, 0f, -0.37f), new(2.21f, 0f, -0.10f),
        new(-2.7f, 0f, 1.2f), new(2.7f, 0f, 1.2f),
        new(-0.6f, 0f, 5.2f), new(0.5f, 0f, 5.2f),
    };

    /// <summary>Standing spots on the workcart deck: four near the cab, then sixteen in rows of four.</summary>
    public const int TrainStanding = 20;
    /// <summary>
    /// Height of the workcart deck above the train's origin. Standing spots use it, and
    /// TrainDismount uses it as the world height riders step off from.
    /// </summary>
    public const float TrainDeckY = 1.42f;
    // Standing spots carry no sit clip.
    public const string StandClip = "";

    /// <summary>Standing spots on the scrap heli's deck, behind the co-pilot seat, in two columns.</summary>
    public const int ScrapHeliStanding = 6;
    /// <summary>
    /// Height of the scrap heli's standing spots above its origin; ScrapHeliSeats places all six at
    /// this Y.
    /// </summary>
    public const float ScrapHeliDeckY = 0.80f;

    const string BoatPassengerClip = "3p_sit_generic_shooting_360"; // keep the rifle where you can use it
    /// <summary>
    /// Clip used by the snowmobile's single passenger seat.
    /// </summary>
    const string SnowmobilePassengerClip = "3p_sit_snowmobile_shooting_360";
    /// <summary>
    /// Shared by the sidecar passenger, the scrap heli co-pilot, the magnet crane and car wreck
    /// driver seats, and both submarine seats.
    /// </summary>
    const string SidecarPassengerClip = "3p_sit_generic";

    /// <summary>
    /// Get indexes this array by the byte value of VehicleType, so each entry must sit at the
    /// position of its own enum value. Fields left unset keep their defaults. A zero HullFront,
    /// HullBack or HullHalfWidth falls back to Radius in the HullXxxOf helpers, a zero HalfLength
    /// makes ClosestOnBody return the origin, and a FuelSeconds above zero keeps a powered vehicle
    /// marked as running even when idle.
    /// </summary>
    public static readonly VehicleDef[] All =
    {
        new()
        {
            // Seat and SeatEye are local offsets read through Local. SeatEye minus 1.62 m of eye
            // height gives the driver's feet in SeatPos.
            Type = VehicleType.PedalBike, Name = "Pedal Bike", Prefab = "assets/content/vehicles/bikes/pedalbike.prefab",
            Class = VehicleClass.Ground, MaxSpeed = 10f, Accel = 3.5f, TurnRate = 1.6f, Reverse = 2f, Pedals = true,
            Seat = new(0f, 0.47f, 0.164f), SeatEye = new(0f, 1.10f, -0.236f), SeatTilt = -0.419f, SitClip = "3p_sit_driving_snowmobile", Radius = 0.9f,
            SpawnPerKm2 = 1.6f,
        },
        new()
        {
            Type = VehicleType.Motorbike, Name = "Motorbike", Prefab = "assets/content/vehicles/bikes/motorbike.prefab",
            Class = VehicleClass.Ground, MaxSpeed = 22f, Accel = 7f, TurnRate = 1.5f, Reverse = 3f, FuelSeconds = 6f,
            Seat = new(0f, 0.294f, 0.124f), SeatEye = new(0f, 1.024f, -0.126f), SeatTilt = -0.244f, SitClip = "3p_sit_driving_snowmobile", Radius = 1f,
            SpawnPerKm2 = 0.6f,
        },
        new()
        {
            Type = VehicleType.Sidecar, Name = "Motorbike with Sidecar", Prefab = "assets/content/vehicles/bikes/motorbike_sidecar.prefab",
            Class = VehicleClass.Ground, MaxSpeed = 19f, Accel = 6f, TurnRate = 1.3f, Reverse = 3f, FuelSeconds = 6f,
            Seat = new(0f, 0.294f, 0.124f), SeatEye = new(0f, 1.024f, -0.126f), SeatTilt = -0.244f, SitClip = "3p_sit_driving_snowmobile",
            Seats = new[] { new VehicleSeat(new(0.726f, 0.090f, 0.098f), new(0.730f, 1.450f, -0.102f), SidecarPassengerClip) },
            Radius = 1.3f, SpawnPerKm2 = 0.25f,
        },
        new()
        {
            Type = VehicleType.Minicopter, Name = "Minicopter", Prefab = "assets/content/vehicles/minicopter/minicopter.entity.prefab",
            Class = VehicleClass.Air, MaxSpeed = 28f, Accel = 7f, TurnRate = 1.4f, FuelSeconds = 3.5f,
            Seat = new(0f, 0.197f, -0.562f), SeatEye = new(0f, 1.570f, -0.731f), SitClip = "3p_sit_minicopter_idle",
            Seats = new[] { new VehicleSeat(new(0f, 0.087f, -1.483f), new(0.008f, 1.500f, -1.664f), "3p_sit_minicopter_copilot") },
            MaxHealth = 750f, Radius = 2.2f, SpawnPerKm2 = 0.2f,
        },

        new()
        {
            Type = VehicleType.Rowboat, Name = "Rowboat", Prefab = "assets/content/vehicles/boats/rowboat/rowboat.prefab",
            Class = VehicleClass.Water, MaxSpeed = 9f, Accel = 2.5f, TurnRate = 0.9f, Reverse = 2f, FuelSeconds = 9f,
            Seat = new(0.43f, 0.08f, 1.36f), SeatEye = new(0.44f, 1.68f, 1.76f), SitClip = "3p_sit_boat_neutral",
            Seats = new[]
            {
                new VehicleSeat(new(0.451f, -0.094f, 0.076f), new(0.457f, 1.306f, 0.276f), BoatPassengerClip),
                new VehicleSeat(new(-0.330f, -0.094f, 0.080f), new(-0.324f, 1.306f, 0.280f), BoatPassengerClip),
                new VehicleSeat(new(0f, 0.11f, -0.79f), new(-0.006f, 1.51f, -0.99f), BoatPassengerClip, System.MathF.PI),
            },
            Radius = 1.8f, SpawnPerKm2 = 0.35f,
            HullFront = 2.38f, HullBack = 2.45f, HullHalfWidth = 0.89f,
            Draft = 0.4f,
        },
        new()
        {
            Type = VehicleType.RHIB, Name = "RHIB", Prefab = "assets/content/vehicles/boats/rhib/rhib.prefab",
            Class = VehicleClass.Water, MaxSpeed = 20f, Accel = 4.5f, TurnRate = 0.8f, Reverse = 3f, FuelSeconds = 5f,
            Seat = new(-0.06f, 1.03f, 0.002f), SeatEye = new(-0.05f, 2.57f, -0.07f), SitClip = "3p_stand_steering_boat", // the wheel
            Seats = new[]
            {
                new VehicleSeat(new(0.63f, 1.03f, -0.109f), new(0.636f, 2.43f, 0.091f), BoatPassengerClip), // starboard bench
                new VehicleSeat(new(-0.63f, 1.03f, -0.108f), new(-0.624f, 2.43f, 0.092f), BoatPassengerClip), // port bench
                new VehicleSeat(new(-0.63f, 1.03f, 0.879f), new(-0.624f, 2.43f, 1.079f), BoatPassengerClip),
                new VehicleSeat(new(0f, 0.92f, -2.798f), new(0.006f, 2.32f, -2.598f), BoatPassengerClip),
                new VehicleSeat(new(0.63f, 1.03f, 0.895f), new(0.636f, 2.43f, 1.095f), BoatPassengerClip),
            },
            Radius = 3.2f, SpawnPerKm2 = 0.12f,
            HullFront = 4.93f, HullBack = 4.82f, HullHalfWidth = 1.86f,
            Draft = 0.85f,
        },
        new()
        {
            Type = VehicleType.Kayak, Name = "Kayak", Prefab = "assets/content/vehicles/boats/kayak/kayak.prefab",
            Class = VehicleClass.Water, MaxSpeed = 6f, Accel = 2f, TurnRate = 1.1f, Reverse = 1.5f, Pedals = true,
            Seat = new(-0.077f, 0.29f, -0.321f), SeatEye = new(-0.067f, 1.17f, -0.371f), SitClip = "3p_sit_raft_nopaddle",
            Seats = new[] { new VehicleSeat(new(-0.090f, 0.324f, 0.706f), new(-0.084f, 1.205f, 0.652f), "3p_sit_raft_nopaddle") },
            Radius = 1.6f, SpawnPerKm2 = 0.3f,
            HullFront = 1.9f, HullBack = 1.9f, HullHalfWidth = 0.42f,
        },

        new()
        {
            Type = VehicleType.Snowmobile, Name = "Snowmobile", Prefab = "assets/content/vehicles/snowmobiles/snowmobile.prefab",
            Class = VehicleClass.Ground, MaxSpeed = 18f, Accel = 6f, TurnRate = 1.3f, Reverse = 3f, FuelSeconds = 6f,
            Seat = new(0f, 0.277f, 0.018f), SeatEye = new(0f, 1.427f, -0.056f), SitClip = "3p_sit_driving_snowmobile",
            Seats = new[] { new VehicleSeat(new(0f, 0.277f, 0.664f), new(0f, 1.427f, 0.711f), SnowmobilePassengerClip) },
            Radius = 1.3f, SpawnPerKm2 = 0.15f,
        },
        new()
        {
            Type = VehicleType.Horse, Name = "Horse", Prefab = "assets/content/vehicles/horse/ridablehorse.prefab",
            Class = VehicleClass.Animal, MaxSpeed = 13f, Accel = 5f, TurnRate = 1.7f, Reverse = 1.5f,
            Seat = new(0f, 1.15f, 0.10f), SeatEye = new(0f, 2.25f, -0.341f), SitClip = "3p_horse_sit",
            Seats = new[] { new VehicleSeat(new(0f, 1.15f, 0.50f), new(0f, 2.25f, 0.059f), "3p_horse_sit") },
            Radius = 1.2f, SpawnPerKm2 = 0.8f,
        },
        new()
        {
            Type = VehicleType.Workcart, Name = "Train", Prefab = "assets/content/vehicles/trains/workcart/workcart_aboveground.entity.prefab",
            Class = VehicleClass.Rail, MaxSpeed = 18f, Accel = 2.5f, TurnRate = 0f, Reverse = 8f, FuelSeconds = 13.3f,
            Seat = new(0.69f, 1.58f, -3.45f), SeatEye = new(0.59f, 2.93f, -3.20f), SitClip = "3p_sit_workcart",
            Seats = TrainDeck(),
            Radius = 1.7f, HalfLength = 5.5f,
        },
        new()
        {
            Type = VehicleType.CargoShip, Name = "Cargo Ship", Prefab = "assets/content/vehicles/boats/cargoship/cargoshiptest.prefab",
            Class = VehicleClass.Water, MaxSpeed = 7.5f, Accel = 0.625f, TurnRate = 0.1f, Reverse = 2.5f,
            Seat = new(0f, 24.5f, 39.5f), SeatEye = new(0f, 26.1f, 39.5f), SitClip = "3p_stand_steering_boat",
            Radius = 3f,
        },
        new()
        {
            Type = VehicleType.ScrapHeli, Name = "Scrap Transport Helicopter", Prefab = "assets/content/vehicles/scrap heli carrier/scraptransporthelicopter.prefab",
            Class = VehicleClass.Air, MaxSpeed = 22f, Accel = 4.5f, TurnRate = 0.9f, FuelSeconds = 3.5f,
            ClimbSpeed = 4.5f, ClimbAccel = 5f, YawFollow = 1.5f, StrafeSpeed = 6f,
            Tall = 4.4f, SunkDepth = 2.8f, // rotor above the head, chin under the sea
            Seat = new(-0.587f, 0.756f, -2.676f), SeatEye = new(-0.457f, 2.136f, -2.436f), SeatTilt = -0.101f, SitClip = "3p_sit_minicopter_idle",
            Seats = ScrapHeliSeats(), Dismounts = ScrapHeliDismounts,
            MaxHealth = 1000f, Radius = 2.4f, HalfLength = 3.2f,
            HullFront = 4.8f, HullBack = 3.3f, HullHalfWidth = 2.3f, TailBack = 8f, TailUp = 2.9f,
        },
        MakeCraneDef(), MakeWreckDef(),
        SubmarineDef,
    };

    /// <summary>Why the last move was blocked, for diagnostics.</summary>
    public static string LastBlock = "";

    /// <summary>Impacts at or below this speed do no damage.</summary>
    public const float CrashSafeSpeed = 7f;
    /// <summary>
    /// Speed at which CrashDamage reaches the full maxHealth. Example: an impact at 18.5 gives
    /// (18.5 - 7) / 23 = 0.5, so half of maxHealth. An impact at 8 gives about 0.043, which is
    /// raised to CrashMinFraction, so 15%.
    /// </summary>
    public const float CrashFullSpeed = 30f;
    /// <summary>
    /// Lower bound on the damage fraction for any impact above CrashSafeSpeed.
    /// </summary>
    public const float CrashMinFraction = 0.15f; // even a slow bump does something

    public const float TrainBrake = 9f; // deceleration down to a line's speed limit

    /// <summary>
    /// The horse's top speed unless the rider sprints with more than 5 stamina; Step then allows
    /// the full MaxSpeed instead.
    /// </summary>
    public const float HorseWalk = 4f;
    public const float HorseStaminaUse = 9f, HorseStaminaRegen = 6f;
    public const float PedalStamina = 7f;
    /// <summary>
    /// Used by a ditched aircraft whose def leaves SunkDepth at zero; the scrap heli sets its own
    /// 2.8.
    /// </summary>
    public const float AirSunkDepth = 1.9f; // how far the chin goes under at the waterline
    public const float AirWadeDepth = 1.0f;

    /// <summary>
    /// Both Step and Beached compare water surface minus bed against this depth; shallower water
    /// stops or beaches a boat.
    /// </summary>
    public const float BoatFloatDepth = 0.45f; // least water a boat needs under it
    public const float BoatPushDistance = 1.6f;
    public const float BoatPushSpeed = 2.4f;

    /// <summary>
    /// StepTrain uses this as the speed above which hitting an obstacle counts as a hurting crash.
    /// </summary>
    public const float MountFallSpeed = 10f;
    public const float TrainHalfWidth = 1.65f;

    /// <summary>
    /// When false, HullFits accepts every pose and CranePen scores zero, so all hull-overlap
    /// blocking is switched off at once.
    /// </summary>
    public static bool HullCheck = true;
    /// <summary>
    /// Layers that hull, wall, roof and exit rays collide with. Every caller also ignores hits
    /// flagged as Terrain, so terrain is handled only through height queries.
    /// </summary>
    const ColLayer HullSolid = ColLayer.Static | ColLayer.Prop | ColLayer.DefaultPassthrough | ColLayer.Construction;

    /// <summary>
    /// Ray heights above the origin for the crane's hull rows; both HullRows and CranePen read
    /// them.
    /// </summary>
    internal static readonly float[] CraneRows = { 1.25f, 2.2f, 3.4f };
    /// <summary>
    /// CraneClimb is how far above its current height the crane samples ground, so it caps the step
    /// it can mount. A drop deeper than CraneDrop is not followed at once but eased down by
    /// gravity.
    /// </summary>
    public const float CraneClimb = 1f, CraneDrop = 1.2f;
    /// <summary>
    /// Slide angles in radians, tried in this order: straight, then alternately right and left,
    /// opening a little further each time, up to about 77 degrees.
    /// </summary>
    static readonly float[] CraneSlide = { 0, 0.35f, -0.35f, 0.7f, -0.7f, 1.05f, -1.05f, 1.35f, -1.35f };

    /// <summary>
    /// Builds the 20 standing spots. Example: i = 0 gives (-1, -1.35), i = 3 gives (-0.35, -0.4), i
    /// = 4 starts the rows at (-1, 0.6), and i = 19 ends at about (1.0, 3.3). Every eye point is at
    /// 3.04.
    /// </summary>
    static VehicleSeat[] TrainDeck()
    {
        var seats = new VehicleSeat[TrainStanding];
        for (int i = 0; i < TrainStanding; i++)
        {
            float x, z;
            if (i < 4)
            {
                // The four spots near the cab form a 2x2 grid, 0.65 apart across and 0.95 apart
                // along.
                x = -1f + 0.65f * (i % 2);
                z = -1.35f + 0.95f * (i / 2);
            }
            else
            {
                int k = i - 4;
                // The remaining sixteen form four columns 0.6667 apart and four rows 0.9 apart.
                x = -1f + 0.6667f * (k % 4);
                z = 0.6f + 0.9f * (k / 4);
            }
            seats[i] = new VehicleSeat(new(x, TrainDeckY, z), new(x, 3.04f, z), StandClip, 0f);
        }
        return seats;
    }

    /// <summary>
    /// Separates the standing spots built with StandClip by TrainDeck and ScrapHeliSeats from seats
    /// that have a sit clip.
    /// </summary>
    public static bool Standing(in VehicleSeat s) => s.Clip.Length == 0;

    /// <summary>The co-pilot seat, then the standing spots on the deck.</summary>
    static VehicleSeat[] ScrapHeliSeats()
    {
        // Index 0 is the co-pilot and indexes 1 to 6 are standing spots. Example: i = 0 gives
        // (-0.6, -0.9), i = 1 gives (0.5, -0.9), and i = 5 gives (0.5, 1.7).
        var seats = new VehicleSeat[1 + ScrapHeliStanding];
        seats[0] = new VehicleSeat(new(0.646f, 0.809f, -2.672f), new(0.696f, 2.164f, -2.366f), SidecarPassengerClip, 0f);
        for (int i = 0; i < ScrapHeliStanding; i++)
        {
            float x = i % 2 == 0 ? -0.6f : 0.5f;
            float z = -0.9f + 1.3f * (i / 2);
            seats[1 + i] = new VehicleSeat(new(x, ScrapHeliDeckY, z), new(x, 2.42f, z), StandClip, 0f);
        }
        return seats;
    }

    /// <summary>
    /// Relies on All being ordered by enum value. An out-of-range value throws.
    /// </summary>
    public static VehicleDef Get(VehicleType t) => All[(byte)t];

    // Damage grows from the safe speed up to full at CrashFullSpeed, never below the minimum fraction.
    public static float CrashDamage(float impactSpeed, float maxHealth) =>
        impactSpeed <= CrashSafeSpeed ? 0f
            : MathF.Max(System.Math.Clamp((impactSpeed - CrashSafeSpeed) / (CrashFullSpeed - CrashSafeSpeed), 0f, 1f), CrashMinFraction) * maxHealth;

    /// <summary>Advances a driven vehicle by one tick. Returns false when the move crashed hard enough to hurt.</summary>
    public static bool Step(ref VehicleState v, InputCmd? input, bool power, float dt, ColliderWorld world)
    {
        // The def supplies every tuning value read below.
        VehicleDef d = Get(v.Type);
        GameMap map = world.Map;
        // Cleared each tick; it is set only when a collision in this tick measures an impact.
        v.Impact = 0f;
        float throttle = 0f, steer = 0f, lift = 0f;
        bool sprint = false;
        if (input is { } cmd)
        {
            // Dividing by 127 maps a move value of ±127 to full throttle or steering.
            throttle = cmd.MoveZ / 127f;
            steer = cmd.MoveX / 127f;
            // Jump gives +1, crouch gives -1, and both or neither give 0.
            lift = (cmd.Has(Buttons.Jump) ? 1 : 0) - (cmd.Has(Buttons.Crouch) ? 1 : 0);
            sprint = cmd.Has(Buttons.Sprint);
        }
        // Without power the throttle is cut. Aircraft also lose steering and are given a negative
        // lift.
        if (!power)
        {
            throttle = 0f;
            lift = d.Class == VehicleClass.Air ? -0.6f : 0f;
            if (d.Class == VehicleClass.Air) steer = 0f;
        }
        bool hurt = false;
        // The submarine is tested before the class checks because it is a Water-class def that
        // needs its own stepper.
        if (d.Type == VehicleType.Submarine) return StepSubmarine(ref v, d, throttle, steer, lift, power, dt, world);
        if (d.Class == VehicleClass.Rail) return StepTrain(ref v, d, throttle, steer, dt, world);

        Vector3 fwd = MathX.FlatForward(v.Yaw);
        if (d.Class == VehicleClass.Air)
        {
            // A grounded aircraft that is not lifting cannot drive or strafe along the ground.
            if (OnGround(in v, d, world) && lift <= 0f) { throttle = 0f; steer = 0f; }
            // Yaw eases toward the aim by a fraction of the wrapped difference. Example: a 1 rad
            // gap with dt 0.1 and YawFollow 1.5 turns 0.15 rad. The Min(1) keeps a large dt from
            // overshooting.
            if (input is { } aim && power)
                v.Yaw = MathX.WrapAngle(v.Yaw + MathX.WrapAngle(aim.Yaw - v.Yaw) * MathF.Min(1f, dt * d.YawFollow));
            float aimSpeed = throttle * d.MaxSpeed;
            // Speed moves toward its target by at most Accel per second. Example: Accel 7 with dt
            // 0.1 changes it by at most 0.7.
            v.Speed += MathX.Clamp(aimSpeed - v.Speed, -d.Accel * dt, d.Accel * dt);
            // Powered climb eases toward lift times ClimbSpeed. Unpowered, it drops by 9 per
            // second down to -14.
            if (power) v.Climb += MathX.Clamp(lift * d.ClimbSpeed - v.Climb, -d.ClimbAccel * dt, d.ClimbAccel * dt);
            else v.Climb = MathF.Max(v.Climb - 9f * dt, -14f);
            // Strafing responds at twice the Accel rate.
            v.Strafe += MathX.Clamp(steer * d.StrafeSpeed - v.Strafe, -d.Accel * 2f * dt, d.Accel * 2f * dt);
            Vector3 side = MathX.FlatRight(v.Yaw) * v.Strafe;
            Vector3 next = v.Pos + (fwd * v.Speed + side) * dt + new Vector3(0f, v.Climb * dt, 0f);
            // Uses the same GroundHeight arguments as OnGround, so landing here and the grounded
            // test agree.
            float floor = world.GroundHeight(next.X, next.Z, 1.2f, next.Y + 1.5f, new List<Box>());
            float sea = world.WaterAt(new Vector3(next.X, MathF.Max(next.Y, floor), next.Z), 0.5f);
            // float.MinValue means no water. The craft counts as ditched when it, or the floor it
            // would rest on, is more than 1 m under the surface.
            if (sea > float.MinValue && MathF.Max(next.Y, floor) < sea - 1f)
            {
                // Ditched: drift to a stop and settle at the sunk depth.
                float drag = MathF.Max(0f, 1f - 4f * dt);
                // Example: dt 0.05 gives a factor of 0.8 per tick. From dt 0.25 upward the factor
                // is 0 and the craft stops at once.
                v.Speed *= drag;
                v.Strafe *= drag;
                v.Climb = -1.2f;
                side = MathX.FlatRight(v.Yaw) * v.Strafe;
                next = v.Pos + (fwd * v.Speed + side) * dt + new Vector3(0f, v.Climb * dt, 0f);
                // Raising the floor to the sunk depth makes the craft settle there, or on the bed
                // if the bed is higher.
                floor = MathF.Max(floor, sea - (d.SunkDepth > 0f ? d.SunkDepth : AirSunkDepth));
                if (next.Y < floor) { next.Y = floor; v.Climb = 0f; }
                v.Pos = next;
                v.Pitch = MathX.Lerp(v.Pitch, 0f, dt * 3f);
                v.Roll = MathX.Lerp(v.Roll, 0f, dt * 3f);
                // Ditching returns here, so it never reports a crash and skips the wall, hull,
                // roof and map-edge checks.
                return true;
            }
            if (next.Y < floor)
            {
                float floorNow = world.GroundHeight(v.Pos.X, v.Pos.Z, 1.2f, v.Pos.Y + 1.5f, new List<Box>());
                float flat = MathF.Sqrt(v.Speed * v.Speed + v.Strafe * v.Strafe);
                // The impact is the larger of the descent speed and, rising ground's approach
                // (capped at the horizontal speed) plus the descent speed. Example: Climb -3, flat
                // speed 10, and a floor rising 0.5 m over dt 0.1 gives min(5, 10) + 3 = 8. That is
                // above 7, so it hurts.
                v.Impact = MathF.Max(-v.Climb, MathF.Min((floor - floorNow) / dt, flat) - v.Climb);
                if (v.Impact > CrashSafeSpeed) hurt = true;
                next.Y = floor;
                v.Climb = 0f;
                v.Speed *= 0.8f;
                v.Strafe *= 0.8f;
            }
            // Keeps the craft within 500 m of the floor below it.
            next.Y = MathF.Min(next.Y, floor + 500f);
            Vector3 move = new(next.X - v.Pos.X, 0f, next.Z - v.Pos.Z);
            float run = move.Length();
            if (run > 0.0001f)
            {
                // The wall ray starts 1 m above the origin and reaches Radius beyond the step, so
                // the craft stops before its edge touches.
                RayHit wallHit = world.Raycast(v.Pos + new Vector3(0f, 1f, 0f), move / run, run + d.Radius, HullSolid, 0u, false);
                if (wallHit.Hit && !wallHit.Terrain)
                {
                    float hitSpeed = MathF.Sqrt(v.Speed * v.Speed + v.Strafe * v.Strafe);
                    v.Impact = MathF.Max(v.Impact, hitSpeed);
                    if (hitSpeed > CrashSafeSpeed) hurt = true;
                    v.Speed = 0f;
                    v.Strafe = 0f;
                    next.X = v.Pos.X;
                    next.Z = v.Pos.Z;
                }
            }
            // The hull is tested at the old height with the new X and Z, and only if the wall ray
            // left the horizontal move standing.
            if (run > 0.0001f && (next.X != v.Pos.X || next.Z != v.Pos.Z) && !HullFits(in v, new Vector3(next.X, v.Pos.Y, next.Z), v.Yaw, v.Yaw, world))
            {
                float hitSpeed = MathF.Sqrt(v.Speed * v.Speed + v.Strafe * v.Strafe);
                v.Impact = MathF.Max(v.Impact, hitSpeed);
                if (hitSpeed > CrashSafeSpeed) hurt = true;
                v.Speed = 0f;
                v.Strafe = 0f;
                next.X = v.Pos.X;
                next.Z = v.Pos.Z;
            }
            // The roof ray runs only when rising. Starting 1 m up, its length covers the climb
            // plus Tall minus that 1 m offset.
            if (next.Y > v.Pos.Y)
            {
                RayHit roof = world.Raycast(v.Pos + new Vector3(0f, 1f, 0f), Vector3.UnitY, next.Y - v.Pos.Y + d.Tall - 1f, HullSolid, 0u, false);
                if (roof.Hit && !roof.Terrain)
                {
                    v.Impact = MathF.Max(v.Impact, v.Climb);
                    if (v.Climb > CrashSafeSpeed) hurt = true;
                    v.Climb = 0f;
                    next.Y = v.Pos.Y;
                }
            }
            v.Pos = next;
            KeepOnMap(ref v, map);
            // Forward throttle tilts the nose and steering rolls the body; both ease in at 3 per
            // second.
            v.Pitch = MathX.Lerp(v.Pitch, -throttle * 0.25f, dt * 3f);
            v.Roll = MathX.Lerp(v.Roll, -steer * 0.3f, dt * 3f);
            // For aircraft, power alone decides Running.
            v.Running = power;
            return !hurt;
        }

        float top = d.MaxSpeed;
        // Sprinting only counts while stamina is above 5; otherwise the horse is held to
        // HorseWalk.
        if (d.Class == VehicleClass.Animal) top = sprint && v.Stamina > 5f ? d.MaxSpeed : HorseWalk;
        // Reverse is the top reverse speed. Example: throttle -0.5 with Reverse 3 targets -1.5.
        float target = throttle >= 0f ? throttle * top : throttle * d.Reverse;
        // With no throttle the vehicle coasts down at 60% of Accel.
        float accel = target == 0f ? d.Accel * 0.6f : d.Accel;
        v.Speed += MathX.Clamp(target - v.Speed, -accel * dt, accel * dt);
        float yawBefore = v.Yaw;
        // Turning scales with speed up to full at 4 m/s; at 2 m/s it is half of TurnRate. Animals
        // keep at least 60% even when standing still.
        float turn = d.TurnRate * MathX.Clamp(MathF.Abs(v.Speed) / 4f, d.Class == VehicleClass.Animal ? 0.6f : 0f, 1f);
        // The sign flips steering when reversing; a stopped vehicle steers as if moving forward.
        v.Yaw = MathX.WrapAngle(v.Yaw - steer * turn * dt * MathF.Sign(v.Speed == 0f ? 1f : v.Speed));
        fwd = MathX.FlatForward(v.Yaw);
        Vector3 p = v.Pos + fwd * v.Speed * dt;
        // Boats read the map's water level; other vehicles sample water volume at their current
        // height.
        float water = d.Class == VehicleClass.Water ? map.WaterLevel(p.X, p.Z) : world.WaterAt(new Vector3(p.X, v.Pos.Y, p.Z), 0.5f);
        float terrain = map.Height(p.X, p.Z);
        float ground = world.GroundHeight(p.X, p.Z, 0.5f, v.Pos.Y + 1.2f, new List<Box>());
        if (d.Class == VehicleClass.Water)
        {
            // With no water, or less than BoatFloatDepth above the bed, the boat stops in place.
            // Otherwise it rides at the surface minus Draft.
            if (water <= float.MinValue || water - terrain < BoatFloatDepth)
            {
                v.Speed = 0f;
                p = v.Pos;
            }
            else p.Y = water - d.Draft;
        }
        else
        {
            // deep is the water depth over the collider floor, and rise is how far that floor is
            // above the vehicle.
            float deep = water > float.MinValue ? water - ground : 0f;
            float rise = ground - v.Pos.Y;
            float runStep = MathF.Max(0.05f, MathF.Abs(v.Speed) * dt);
            // Blocks water deeper than 1.6 m for animals or 1.3 m for others, and steps higher
            // than the larger of 0.6 m and 1.1 times this tick's travel. Example: speed 20 with dt
            // 0.05 allows a 1.1 m step.
            if (deep > (d.Class == VehicleClass.Animal ? 1.6f : 1.3f) || rise > MathF.Max(0.6f, runStep * 1.1f))
            {
                LastBlock = $"ground: deep {deep:F2} rise {rise:F2} run {runStep:F2} colGround {ground:F2} y {v.Pos.Y:F2}";
                // Blocked ground counts as a hurting crash only above 12 m/s.
                if (MathF.Abs(v.Speed) > 12f) hurt = true;
                v.Speed = 0f;
                p = v.Pos;
            }
            else if (d.Class == VehicleClass.Ground && (v.Climb != 0f || ground < v.Pos.Y - 0.35f))
            {
                // Off the ground: fall until it catches the vehicle.
                if (v.Climb == 0f) v.Climb = MathF.Max(0f, MathF.Abs(v.Speed) * MathF.Sin(v.Pitch));
                // On the first airborne tick, Climb starts from the forward speed times the sine
                // of the pitch. Gravity then pulls it down each tick.
                v.Climb -= 9.81f * dt;
                float y = v.Pos.Y + v.Climb * dt;
                if (y <= ground)
                {
                    v.Impact = MathF.Max(v.Impact, -v.Climb);
                    // A landing hurts only when the fall is faster than CrashFullSpeed.
                    if (-v.Climb > CrashFullSpeed) hurt = true;
                    p.Y = ground;
                    v.Climb = 0f;
                }
                else p.Y = y;
            }
            else p.Y = ground;
        }

        if (v.Speed != 0f)
        {
            // The ray points backward when reversing, starts 0.7 m up, and reaches this tick's
            // travel plus Radius.
            RayHit hit = world.Raycast(v.Pos + new Vector3(0f, 0.7f, 0f), fwd * MathF.Sign(v.Speed), MathF.Abs(v.Speed) * dt + d.Radius, HullSolid, 0u, false);
            if (hit.Hit && !hit.Terrain)
            {
                LastBlock = $"hit {hit.Entity} at {hit.Dist:F2}";
                if (MathF.Abs(v.Speed) > 12f) hurt = true;
                v.Speed = 0f;
                p = v.Pos;
            }
        }
        // Checked after a move or a turn. If the turn alone still fails at the old position, the
        // old yaw is restored too.
        if ((p != v.Pos || v.Yaw != yawBefore) && !HullFits(in v, p, v.Yaw, yawBefore, world))
        {
            if (MathF.Abs(v.Speed) > 12f) hurt = true;
            LastBlock = "hull";
            v.Speed = 0f;
            p = v.Pos;
            if (v.Yaw != yawBefore && !HullFits(in v, v.Pos, v.Yaw, yawBefore, world)) v.Yaw = yawBefore;
        }

        // Terrain heights 1.2 m ahead and behind give the slope; the 2.4 in Atan2 is their
        // spacing.
        float front = map.Height(p.X + fwd.X * 1.2f, p.Z + fwd.Z * 1.2f);
        float back = map.Height(p.X - fwd.X * 1.2f, p.Z - fwd.Z * 1.2f);
        // More than 1 m below the terrain surface, the collider floor is sampled instead. If
        // either sample is more than 2 m off, both are zeroed, which sets a level target.
        if (d.Class != VehicleClass.Water && p.Y < map.Height(p.X, p.Z) - 1f)
        {
            // Below the terrain surface: pitch to the collider floor instead.
            var scratch = new List<Box>();
            front = world.GroundHeight(p.X + fwd.X * 1.2f, p.Z + fwd.Z * 1.2f, 0.3f, p.Y + 1.2f, scratch);
            back = world.GroundHeight(p.X - fwd.X * 1.2f, p.Z - fwd.Z * 1.2f, 0.3f, p.Y + 1.2f, scratch);
            if (MathF.Abs(front - p.Y) > 2f || MathF.Abs(back - p.Y) > 2f) front = back = 0f;
        }
        // Boats ignore the ground slope; their pitch target grows with speed to 0.08 rad at
        // MaxSpeed.
        v.Pitch = d.Class == VehicleClass.Water
            ? MathX.Lerp(v.Pitch, -MathF.Abs(v.Speed) / d.MaxSpeed * 0.08f, dt * 2f)
            : MathX.Lerp(v.Pitch, MathF.Atan2(front - back, 2.4f), dt * 6f);
        // Only the two bikes lean, up to 0.35 rad at 12 m/s and above.
        bool leans = v.Type is VehicleType.PedalBike or VehicleType.Motorbike;
        v.Roll = MathX.Lerp(v.Roll, leans ? -steer * MathX.Clamp(MathF.Abs(v.Speed) / 12f, 0f, 1f) * 0.35f : 0f, dt * 4f);
        v.Pos = p;
        KeepOnMap(ref v, map);
        // Vehicles with a FuelSeconds above zero stay marked as running while powered, even at
        // zero throttle.
        v.Running = power && (throttle != 0f || d.FuelSeconds > 0f);
        return !hurt;
    }

    /// <summary>
    /// Used by the aircraft branch of Step.
    /// </summary>
    public static bool OnGround(in VehicleState v, VehicleDef d, ColliderWorld world)
    {
        // A rising craft is never grounded.
        if (v.Climb > 0.01f) return false;
        float ground = world.GroundHeight(v.Pos.X, v.Pos.Z, 1.2f, v.Pos.Y + 1.5f, new List<Box>());
        // Counts as grounded within 0.15 m above the floor.
        return v.Pos.Y - ground < 0.15f;
    }

    /// <summary>Whether a boat at `pos` has too little water under it to float.</summary>
    public static bool Beached(VehicleDef d, Vector3 pos, GameMap map, ColliderWorld? world = null)
    {
        // Non-water vehicles and the cargo ship are never beached.
        if (d.Class != VehicleClass.Water || d.Type == VehicleType.CargoShip) return false;
        float water = map.WaterLevel(pos.X, pos.Z);
        // No water at the position counts as beached.
        if (water <= float.MinValue) return true;
        float bed = map.Height(pos.X, pos.Z);
        // Collider floors raise the bed except for the submarine, which is left to terrain only.
        if (world != null && d.Type != VehicleType.Submarine)
            bed = MathF.Max(bed, world.GroundHeight(pos.X, pos.Z, 0.5f, pos.Y + 0.6f, new List<Box>()));
        return water - bed < BoatFloatDepth;
    }

    /// <summary>
    /// Called after every move. Height is left alone.
    /// </summary>
    static void KeepOnMap(ref VehicleState v, GameMap map)
    {
        float x = v.Pos.X, z = v.Pos.Z;
        map.KeepReachable(ref x, ref z, out _);
        // A clamped position means the vehicle ran into the map limit, so its speed is zeroed.
        if (x != v.Pos.X || z != v.Pos.Z)
        {
            v.Pos.X = x;
            v.Pos.Z = z;
            v.Speed = 0f;
        }
    }

    /// <summary>Whether someone at `eye` can reach the vehicle: any one clear line to its body or seat will do.</summary>
    public static bool MountClear(ColliderWorld world, Vector3 eye, in VehicleState s, VehicleDef d)
    {
        // Targets are three heights on the nearest centreline point, the driver's feet, and 0.8 m
        // above them; the first clear ray returns true.
        Vector3 body = ClosestOnBody(s.Pos, s.Yaw, d, eye);
        Vector3 seat = SeatPos(in s);
        foreach (Vector3 target in new[] { body + new Vector3(0f, 0.6f, 0f), body + new Vector3(0f, 1.2f, 0f), body + new Vector3(0f, 2f, 0f), seat, seat + new Vector3(0f, 0.80f, 0f) })
        {
            Vector3 ray = target - eye;
            float len = ray.Length();
            // An eye already at a target counts as reachable.
            if (len < 0.01f) return true;
            // This mask lacks DefaultPassthrough, which HullSolid includes.
            RayHit hit = world.Raycast(eye, ray / len, len, ColLayer.Static | ColLayer.Prop | ColLayer.Construction, 0u, false);
            // A hit within 0.35 m of the target still counts as reaching it.
            if (!hit.Hit || hit.Terrain || hit.Dist >= len - 0.35f) return true;
        }
        return false;
    }

    /// <summary>Where a rider's feet end up: the vehicle's own exits first, starting with the seat's, then alongside it.</summary>
    /// <param name="seat">The seat being left; its exit is tried first.</param>
    public static Vector3 DismountSpot(ColliderWorld world, in VehicleState s, VehicleDef d, int seat = -1)
    {
        // Trains use their own flank-and-end search.
        if (d.Class == VehicleClass.Rail) return TrainDismount(world, in s, d, seat);
        Vector3 right = MathX.FlatRight(s.Yaw);
        GameMap map = world.Map; var scratch = new List<Box>();
        if (d.Dismounts is { Length: > 0 } outs)
        {
            // Seat -1, the default, clamps to exit 0.
            int mine = Math.Clamp(seat, 0, outs.Length - 1);
            // The seat's own exit sorts first at -1, then the others by squared distance from it.
            foreach (int k in Enumerable.Range(0, outs.Length).OrderBy(k => k == mine ? -1f : Vector3.DistanceSquared(outs[k], outs[mine])))
            {
                Vector3 q = Local(in s, outs[k]);
                Vector3 toward = new(q.X - s.Pos.X, 0f, q.Z - s.Pos.Z);
                float leg = toward.Length();
                if (leg > 0.01f)
                {
                    // An exit is skipped when a non-terrain solid lies between the vehicle, 0.9 m
                    // up, and the spot.
                    RayHit hit = world.Raycast(s.Pos + new Vector3(0f, 0.9f, 0f), toward / leg, leg + 0.3f, HullSolid, 0u, false);
                    if (hit.Hit && !hit.Terrain) continue;
                }
                float h = map.Height(q.X, q.Z);
                // When the vehicle is more than 1 m under the terrain, terrain height is dropped
                // and only collider floors count.
                if (s.Pos.Y < h - 1f) h = float.MinValue;
                // An aircraft more than 3 m above terrain leaves riders at its own height.
                // Otherwise the spot sits on the higher of terrain and collider floor.
                q.Y = d.Class == VehicleClass.Air && h > float.MinValue && s.Pos.Y - h > 3f ? s.Pos.Y : MathF.Max(h, world.GroundHeight(q.X, q.Z, 0.4f, s.Pos.Y + 3f, scratch));
                float w = world.WaterAt(q, 1f);
                // In water deeper than 1.3 m, the spot is raised to 1.4 m below the surface.
                // Example: surface 10 over a floor at 5 gives 8.6.
                if (w > float.MinValue && w - q.Y > 1.3f && q.Y < w - 1.3f - 0.1f) q.Y = w - 1.3f - 0.1f;
                // The first spot where a player could stand wins.
                if (!PlayerMovement.StandingBlocked(world, q)) return q;
            }
        }
        // Falls back to the right side, then the left. Here any hit, terrain included, rules a
        // side out.
        for (int sgn = 1; sgn >= -1; sgn -= 2)
        {
            Vector3 off = right * sgn;
            if (!world.Raycast(s.Pos + new Vector3(0, 0.9f, 0), off, d.Radius + 0.9f, HullSolid, 0u, false).Hit)
            {
                // The spot sits 0.6 m beyond Radius.
                Vector3 q = s.Pos + off * (d.Radius + 0.6f);
                float h = map.Height(q.X, q.Z);
                if (s.Pos.Y < h - 1f) h = float.MinValue;
                q.Y = d.Class == VehicleClass.Air && h > float.MinValue && s.Pos.Y - h > 3f ? s.Pos.Y : MathF.Max(h, world.GroundHeight(q.X, q.Z, 0.4f, s.Pos.Y + 3f, scratch));
                float w = world.WaterAt(q, 1f);
                if (w > float.MinValue && w - q.Y > 1.3f && q.Y < w - 1.3f - 0.1f) q.Y = w - 1.3f - 0.1f;
                if (!PlayerMovement.StandingBlocked(world, q)) return q;
            }
        }
        // With no usable spot, the rider stays at the driver's feet.
        return SeatPos(in s);
    }

    /// <summary>Where someone leaving a train may stand: off either flank near their seat first, then off either end.</summary>
    static Vector3 TrainDismount(ColliderWorld world, in VehicleState s, VehicleDef d, int seat)
    {
        GameMap map = world.Map;
        var scratch = new List<Box>();
        Vector3 right = MathX.FlatRight(s.Yaw), fwd = MathX.FlatForward(s.Yaw);
        // Seat 0 is the driver, and seat k is Seats[k - 1].
        Vector3 at = seat > 0 && seat - 1 < d.Seats.Length ? d.Seats[seat - 1].Pos : d.Seat;
        // Leave from the seat's own spot along the deck, on its own side first.
        float along = Math.Clamp(-at.Z, -(d.HalfLength - 1f), d.HalfLength - 1f);
        // along is the seat's forward distance (local Z negated), kept 1 m inside each end.
        // Example: the driver's Z of -3.45 gives 3.45, which fits within 4.5. across picks the
        // seat's side.
        int across = at.X >= 0f ? 1 : -1;
        // World height of the deck; the spot's ground may be at most 0.5 m above it.
        float deck = s.Pos.Y + TrainDeckY;

        // Returns the standing spot at off, or null when a wall lies between, the ground is too
        // high, or standing is blocked.
        Vector3? place(Vector3 from, Vector3 off)
        {
            Vector3 toward = new(off.X - from.X, 0, off.Z - from.Z);
            float leg = toward.Length();
            if (leg > 0.01f)
            {
                RayHit hit = world.Raycast(from, toward / leg, leg + 0.35f, HullSolid, 0u, false);
                if (hit.Hit && !hit.Terrain) return null; // a wall between the deck and the spot
            }
            float m = map.Height(off.X, off.Z);
            // Underground, terrain is ignored as in DismountSpot.
            if (deck < m - 1f) m = float.MinValue;
            float h = MathF.Max(m, world.GroundHeight(off.X, off.Z, 0.4f, deck + 1.2f, scratch));
            if (h > deck + 0.5f) return null;
            off.Y = h;
            float w = world.WaterAt(off, 1f);
            if (w > float.MinValue && w - off.Y > 1.3f && off.Y < w - 1.3f - 0.1f) off.Y = w - 1.3f - 0.1f;
            return PlayerMovement.StandingBlocked(world, off) ? null : off;
        }

        // Extra distance beyond 2 m from the centreline, tried nearest first.
        float[] sides = { 0.25f, 0.80f, 1.6f, 2.6f };
        // Candidates are the seat's own position plus stops every 1.5 m along the deck. Example:
        // HalfLength 5.5 gives -4.5, -3, … 4.5. They are tried nearest the seat first, on the
        // seat's side before the far side.
        var alongs = new List<float> { along };
        for (float a = -(d.HalfLength - 1f); a <= d.HalfLength - 1f + 0.01f; a += 1.5f) alongs.Add(a);
        foreach (float away in alongs.Distinct().OrderBy(a => MathF.Abs(a - along)))
            foreach (int sgn in new[] { across, -across }) foreach (float reach in sides)
                {
                    // Each ray starts 1.5 m out on that flank and 2.32 m up, so the deck itself
                    // doesn't block it.
                    Vector3 at_ = s.Pos + fwd * away + right * sgn * 1.5f + new Vector3(0, 2.32f, 0);
                    Vector3? p = place(at_, s.Pos + fwd * away + right * sgn * (2f + reach)); if (p is not null) return p.Value;
                }
        // Off an end of the train.
        Vector3 up = new Vector3(0, 2.32f, 0);
        // Tries one end, then the other, in an order set by which half of the deck the seat is in,
        // stepping out from 0.35 m past the end.
        foreach (int sgn in new[] { along < 0f ? 1 : -1, along < 0f ? -1 : 1 }) foreach (float reach in sides)
                if (place(s.Pos + fwd * sgn * (d.HalfLength - 0.15f) + up, s.Pos + fwd * sgn * (d.HalfLength + 0.35f + reach)) is { } p) return p;
        // Last resort: a point on the deck 1.5 m behind the origin.
        return Local(in s, new Vector3(0f, TrainDeckY, 1.5f));
    }

    /// <summary>The point on the body's centreline nearest to `p`.</summary>
    public static Vector3 ClosestOnBody(Vector3 pos, float yaw, VehicleDef d, Vector3 p)
    {
        // Defs without a HalfLength are treated as a single point.
        if (d.HalfLength <= 0f) return pos;
        Vector3 along = MathX.FlatForward(yaw);
        // Projects p onto the forward axis and clamps it to the body's length.
        return pos + along * Math.Clamp(Vector3.Dot(p - pos, along), -d.HalfLength, d.HalfLength);
    }

    /// <summary>How far the vehicle's footprint is from `p` right now - the honest "close to a vehicle", for judging whether getting in is the plan.</summary>
    public static float DistanceTo(Vector3 pos, float yaw, VehicleDef d, Vector3 p)
    { Vector3 c = ClosestOnBody(pos, yaw, d, p); return Vector3.Distance(p, c); }

    /// <summary>Puts a train on a rail line at a position and direction, and poses it there.</summary>
    public static void PlaceOnRails(ref VehicleState v, RailNetwork net, int line, float at, int dir)
    {
        // Any direction is reduced to ±1.
        v.RailLine = line; v.RailDir = dir >= 0 ? 1 : -1;
        // Every write to RailAt in this file goes through RailNetwork.Keep.
        v.RailAt = RailNetwork.Keep(net.Lines[line], at);
        PoseTrain(ref v, net.Lines[line], Get(v.Type));
    }

    /// <summary>Models the body as one rigid straight body on two bogie points either side of its rail position.</summary>
    static void PoseTrain(ref VehicleState v, RailNetwork.Line l, VehicleDef d)
    {
        // The bogies sit 2.25 m each way along the facing direction. The body sits at their
        // midpoint, 0.26 m up.
        Vector3 nose = RailNetwork.Point(l, v.RailAt + v.RailDir * 2.25f), tail = RailNetwork.Point(l, v.RailAt - v.RailDir * 2.25f);
        Vector3 chord = nose - tail; float flat = MathF.Sqrt(chord.X * chord.X + chord.Z * chord.Z);
        v.Pos = (nose + tail) * 0.5f + new Vector3(0, 0.26f, 0);
        // A near-vertical chord leaves yaw and pitch unchanged.
        if (flat > 1e-3f) { v.Yaw = MathF.Atan2(-chord.X, -chord.Z); v.Pitch = MathF.Atan2(chord.Y, flat); }
        v.Roll = 0f;
    }

    static bool StepTrain(ref VehicleState v, VehicleDef d, float throttle, float steer, float dt, ColliderWorld world)
    {
        RailNetwork net = world.Map.RailNet;
        // An invalid rail state does not move and reports no crash.
        if (v.RailLine < 0 || v.RailLine >= net.Lines.Count || v.RailDir == 0) return true;
        float target = throttle >= 0f ? throttle * d.MaxSpeed : throttle * d.Reverse;
        float accel = target == 0f ? d.Accel * 0.6f : d.Accel;
        v.Speed += MathX.Clamp(target - v.Speed, -accel * dt, accel * dt);
        // The speed limit is looked up for the direction of travel along the line, which is the
        // sign of the speed times RailDir.
        float allows = RailNetwork.SpeedLimit(net.Lines[v.RailLine], v.RailAt, MathF.Sign(v.Speed == 0f ? 1f : v.Speed) * v.RailDir, d.MaxSpeed);
        // Above the limit, the train sheds TrainBrake per second but never drops below the limit.
        // Example: 18 against a limit of 10 with dt 0.1 gives 17.1.
        if (MathF.Abs(v.Speed) > allows) v.Speed = MathF.Sign(v.Speed) * MathF.Max(allows, MathF.Abs(v.Speed) - TrainBrake * dt);

        // Running needs both throttle and movement.
        v.Running = throttle != 0f && MathF.Abs(v.Speed) > 0.01f;
        bool hurt = false;

        if (v.Speed != 0f)
        {
            Vector3 head = MathX.FlatForward(v.Yaw) * MathF.Sign(v.Speed);
            // Unlike HullSolid, this mask has no Static layer. The ray covers the half-length,
            // this tick's travel and 0.2 m.
            RayHit hit = world.Raycast(v.Pos + new Vector3(0f, 1f, 0f), head, d.HalfLength + MathF.Abs(v.Speed) * dt + 0.2f,
                ColLayer.Prop | ColLayer.DefaultPassthrough | ColLayer.Construction, 0u, false);
            if (hit.Hit && !hit.Terrain)
            {
                if (MathF.Abs(v.Speed) > MountFallSpeed) hurt = true;
                v.Speed = 0f;
            }
        }

        // Multiplying by RailDir converts body speed into line distance. Reaching a dead end stops
        // the train.
        if (Advance(ref v, net, d, v.Speed * dt * v.RailDir, steer)) v.Speed = 0f;
        return !hurt;
    }

    /// <summary>Moves the train along the network by `delta`. Returns true when it ran into the end of a line.</summary>
    static bool Advance(ref VehicleState v, RailNetwork net, VehicleDef d, float delta, float steer)
    {
        RailNetwork.Line line = net.Lines[v.RailLine];
        float at = v.RailAt, to = at + delta;
        // delta already carries RailDir, so ahead reduces to the sign of travel relative to the
        // train's facing: +1 nose first, -1 tail first.
        int ahead = MathF.Sign(delta) * v.RailDir;
        // With no movement, the train is only re-posed.
        if (delta == 0f) { v.RailAt = RailNetwork.Keep(line, to); PoseTrain(ref v, line, d); return false; }

        // Branches are considered only while steering, and the first one crossed and accepted is
        // taken.
        if (steer != 0f && line.Branches.Count > 0)
            foreach (RailNetwork.Link b in line.Branches)
            {
                if (!Crossed(line, at, delta, b.At) || !TakeBranch(ref v, net, line, b, steer, delta, ahead))
                    continue;
                PoseTrain(ref v, net.Lines[v.RailLine], d);
                return false;
            }

        // Past an end: carry on onto the joined line, or stop dead where the rails run out.
        if (!line.Closed && (to <= 0f || to >= line.Length))
        {
            // The link at whichever end was passed; null means the rails end there.
            RailNetwork.Link? nose = to <= 0f ? line.AtStart : line.AtEnd;
            if (nose is { } j)
            {
                // The overshoot is carried onto the joined line. Example: length 100 and to = 103
                // carry 3.
                Join(ref v, net, line, j, delta, to <= 0f ? -to : to - line.Length, ahead);
                PoseTrain(ref v, net.Lines[v.RailLine], d);
                return false;
            }
            // Clamped at the dead end; returning true makes callers zero the speed.
            v.RailAt = Math.Clamp(to, 0f, line.Length); PoseTrain(ref v, line, d);
            return true;
        }

        // Closed loops and moves inside the line end here.
        v.RailAt = RailNetwork.Keep(line, to);
        PoseTrain(ref v, line, d);
        return false;
    }

    /// <summary>Pushes a train along its rails by `dist`, stopping short of whatever is in the way.</summary>
    public static void ShoveTrain(ref VehicleState v, float dist, ColliderWorld world)
    {
        RailNetwork net = world.Map.RailNet;
        VehicleDef d = Get(v.Type);
        // Non-finite or zero pushes are ignored.
        if (v.RailLine < 0 || v.RailLine >= net.Lines.Count || v.RailDir == 0 || dist == 0f || !float.IsFinite(dist)) return;
        Vector3 head = MathX.FlatForward(v.Yaw) * MathF.Sign(dist);
        RayHit hit = world.Raycast(v.Pos + new Vector3(0f, 1f, 0f), head, d.HalfLength + MathF.Abs(dist) + 0.2f,
            ColLayer.Prop | ColLayer.DefaultPassthrough | ColLayer.Construction, 0u, false);
        if (hit.Hit && !hit.Terrain)
        {
            // Shortens the push so the body stops 0.2 m short of the hit. Example: a hit at 8 with
            // HalfLength 5.5 leaves 2.3. Any hit within the body's own length allows no movement.
            dist = MathF.Sign(dist) * MathF.Max(0f, MathF.Min(MathF.Abs(dist), hit.Dist - d.HalfLength - 0.2f));
            v.Speed = 0f;
        }
        // Steer is 0, so a shove never takes a branch.
        if (dist != 0f && Advance(ref v, net, d, dist * v.RailDir, 0f)) v.Speed = 0f;
    }

    /// <summary>Whether moving `step` from `from` passes the point `at` on the line.</summary>
    static bool Crossed(RailNetwork.Line l, float from, float step, float at)
    {
        // On a closed loop, the gap is wrapped to lie in the direction of travel. Example: length
        // 100, from 98, step 4, at 1 gives -97, wrapped to 3, which counts as crossed.
        float gap = at - from;
        if (l.Closed)
        {
            gap %= l.Length;
            if (step > 0f && gap < 0f) gap += l.Length;
            else if (step < 0f && gap > 0f) gap -= l.Length;
        }
        // Reaching the point exactly counts; sitting on it at the start does not.
        return step > 0f ? gap > 0f && gap <= step : gap < 0f && gap >= step;
    }

    static void Join(ref VehicleState v, RailNetwork net, RailNetwork.Line line, RailNetwork.Link join, float delta, float over, int ahead)
    {
        RailNetwork.Line onto = net.Lines[join.To];
        // The travel direction at the join decides which way along the new line continues it.
        Vector3 travel = RailNetwork.Tangent(line, join.At, 3f) * MathF.Sign(delta);
        int way = WayOnto(onto, join.ToAt, travel);
        // The overshoot is applied in that direction.
        Transfer(ref v, onto, join.ToAt + way * over, way, ahead);
    }

    /// <summary>Which way along `onto` continues the current travel.</summary>
    static int WayOnto(RailNetwork.Line onto, float at, Vector3 travel) => Vector3.Dot(RailNetwork.Tangent(onto, at, 12f), travel) >= 0f ? 1 : -1;

    /// <summary>Takes a branch only when it leaves the way the train is heading and on the side the driver steers toward.</summary>
    static bool TakeBranch(ref VehicleState v, RailNetwork net, RailNetwork.Line line, RailNetwork.Link b, float steer, float delta, int ahead)
    {
        RailNetwork.Line onto = net.Lines[b.To];
        // A branch beginning at its own 0 is entered forward; any other start is entered backward.
        int way = b.ToAt <= 0f ? 1 : -1;
        Vector3 heading = RailNetwork.Tangent(line, b.At, 3f) * MathF.Sign(delta);
        Vector3 branch = net.Ahead(onto.Index, b.ToAt, way, 25f) - RailNetwork.Point(line, b.At);
        // The branch must head within about 72 degrees of the travel direction. The tiny X offset
        // keeps Normalize away from a zero vector.
        if (Vector3.Dot(Vector3.Normalize(new Vector3(branch.X, 0f, branch.Z) + new Vector3(0.0001f, 0f, 0f)), heading) < 0.3f) return false;
        Vector3 straight = net.Ahead(line.Index, b.At, MathF.Sign(delta), 25f) - RailNetwork.Point(line, b.At);
        // The sign of the cross product tells which side the branch leaves on; it must match the
        // steering sign.
        if (MathF.Sign(straight.X * branch.Z - straight.Z * branch.X) != MathF.Sign(steer)) return false;
        // The train lands 0.05 m onto the branch.
        Transfer(ref v, onto, b.ToAt + way * 0.05f, way, ahead);
        return true;
    }

    /// <summary>Re-records a car's own rail position and orientation for a connection it was just transferred across.</summary>
    static void Transfer(ref VehicleState v, RailNetwork.Line onto, float at, int way, int nose) { v.RailLine = onto.Index; v.RailAt = RailNetwork.Keep(onto, at); v.RailDir = way * (nose == 0 ? 1 : nose); }

    /// <summary>Where the driver's feet are: below the seat's eye point.</summary>
    public static Vector3 SeatPos(in VehicleState v) => FeetFromEye(in v, Get(v.Type).SeatEye);
    /// <summary>
    /// Here seat indexes Seats directly, so 0 is the first passenger, not the driver as in
    /// TrainDismount.
    /// </summary>
    public static Vector3 PassengerPos(in VehicleState v, int seat) => FeetFromEye(in v, Get(v.Type).Seats[seat].Eye);

    /// <summary>
    /// Eye points sit 1.62 m above the feet.
    /// </summary>
    static Vector3 FeetFromEye(in VehicleState v, Vector3 eye) => Local(in v, eye) - new Vector3(0f, 1.62f, 0f);

    /// <summary>
    /// Public form of Local.
    /// </summary>
    public static Vector3 SeatWorld(in VehicleState v, Vector3 s) => Local(in v, s);

    /// <summary>
    /// Uses yaw only; pitch and roll are not applied to local offsets.
    /// </summary>
    static Vector3 Local(in VehicleState v, Vector3 s)
    {
        Vector3 right = MathX.FlatRight(v.Yaw), fwd = MathX.FlatForward(v.Yaw);
        // Positive Z maps backward because forward is subtracted.
        return v.Pos + right * s.X + Vector3.UnitY * s.Y - fwd * s.Z;
    }

    /// <summary>
    /// Heights of the hull ray rows. Tall aircraft get a third row.
    /// </summary>
    static float[] HullRows(VehicleDef d) => d.Type == VehicleType.MagnetCrane ? CraneRows : d.Class switch
    {
        VehicleClass.Water => d.Type == VehicleType.RHIB ? new[] { 0.6f, 1.2f, 2.1f } : d.Type == VehicleType.Kayak ? new[] { 0.30f, 0.70f } : new[] { 0.4f, 1f },
        VehicleClass.Air => d.Tall > 3.5f ? new[] { 1f, 2.1f, 3.1f } : new[] { 1f, 2.1f },
        VehicleClass.Animal => new[] { 0.9f, 1.6f },
        _ => new[] { 0.7f, 1.3f },
    };

    /// <summary>
    /// Without hull extents, a def uses Radius for front and back and 0.6 times Radius for
    /// half-width. Example: the cargo ship's Radius 3 gives 3, 3 and 1.8.
    /// </summary>
    public static float HullFrontOf(VehicleDef d) => d.HullFront > 0 ? d.HullFront : d.Radius;
    public static float HullBackOf(VehicleDef d) => d.HullBack > 0 ? d.HullBack : d.Radius;
    public static float HullHalfWidthOf(VehicleDef d) => d.HullHalfWidth > 0 ? d.HullHalfWidth : d.Radius * 0.6f;

    /// <summary>
    /// forward, side and up are distances in the body's yawed frame.
    /// </summary>
    static Vector3 HullPoint(Vector3 at, float yaw, float forward, float side, float up) => at + MathX.FlatForward(yaw) * forward + MathX.FlatRight(yaw) * side + new Vector3(0, up, 0);

    /// <summary>How buried the hull is when the body sits at `at` facing `yaw`: rays along the keel and out to each side, row by row.</summary>
    public static float HullPenetration(VehicleDef d, Vector3 at, float yaw, ColliderWorld world)
    {
        // Keel stations are spaced about 1.1 m apart. Example: the RHIB's 9.75 m length gives 9
        // segments and 10 stations per row.
        float front = HullFrontOf(d), back = HullBackOf(d), half = HullHalfWidthOf(d);
        float total = 0f;
        // At least two segments, even for short hulls.
        int n = Math.Max(2, (int)MathF.Ceiling((front + back) / 1.1f));
        foreach (float up in HullRows(d))
        {
            Vector3 prev = HullPoint(at, yaw, front, 0f, up);
            for (int i = 0; i <= n; i++)
            {
                float x = front - (front + back) * i / n;
                Vector3 p = HullPoint(at, yaw, x, 0f, up);
                // Each keel segment links neighbouring stations; each station also casts out to
                // both sides.
                if (i > 0) total += Blocked(world, prev, p);
                prev = p;
                total += Blocked(world, p, HullPoint(at, yaw, x, half, up));
                total += Blocked(world, p, HullPoint(at, yaw, x, -half, up));
            }
        }

        // A tail boom reaching past HullBack gets one extra ray at TailUp.
        if (d.TailBack > back)
            total += Blocked(world, HullPoint(at, yaw, -back, 0f, d.TailUp), HullPoint(at, yaw, -d.TailBack, 0f, d.TailUp));

        if (d.Class == VehicleClass.Water)
        {
            GameMap m = world.Map;
            // Boats also test six waterline points for grounding.
            foreach ((float fwd, float side) in new[] { (front, 0f), (front * 0.7f, half), (front * 0.7f, -half), (-back, 0f), (-back * 0.7f, half), (-back * 0.7f, -half) })
            {
                Vector3 p = HullPoint(at, yaw, fwd, side, 0f);
                float w = m.WaterLevel(p.X, p.Z), bed = m.Height(p.X, p.Z);
                // A point with no water costs a full 1.
                if (w <= float.MinValue) total++;
                else if (bed > w - 0.05f) total += bed - (w - 0.05f) + 0.2f; // graded, so the body can still work free downhill
            }
        }

        return total;
    }

    /// <summary>How much of the segment from `a` to `b` is blocked by something solid, 0 when clear.</summary>
    static float Blocked(ColliderWorld world, Vector3 a, Vector3 b)
    {
        // Scores how early a segment is hit: about 1.02 at its start and 0.02 at its end, so any
        // hit counts as positive.
        Vector3 span = b - a;
        float len = span.Length();
        if (len < 0.001f) return 0f;
        RayHit hit = world.Raycast(a, span / len, len, HullSolid, 0u, false);
        if (!hit.Hit || hit.Terrain) return 0f;
        return 1f - hit.Dist / len + 0.02f;
    }

    /// <summary>Whether the hull fits at `at` facing `yaw`; a move that doesn't make an existing overlap worse is allowed, so a stuck body can work free.</summary>
    static bool HullFits(in VehicleState v, Vector3 at, float yaw, float yawBefore, ColliderWorld world)
    {
        // Allows poses that are clear or no more buried than the current one, within a 1e-4
        // tolerance.
        if (!HullCheck) return true;
        VehicleDef d = Get(v.Type);
        float p = HullPenetration(d, at, yaw, world);
        return p <= 0f || p <= HullPenetration(d, v.Pos, yawBefore, world) + 1e-4f;
    }

    /// <summary>Separating-axis test of two hull footprints, for bodies within 2.5 m of each other's height.</summary>
    public static bool BodiesOverlap(VehicleDef a, Vector3 pa, float ya, VehicleDef b, Vector3 pb, float yb)
    {
        // Bodies more than 2.5 m apart in height never overlap.
        if (MathF.Abs(pa.Y - pb.Y) > 2.5f) return false;
        Span<Vector2> ax = stackalloc Vector2[4];
        Vector3 fa = MathX.FlatForward(ya), fb = MathX.FlatForward(yb);
        // The test axes are each body's forward direction and its perpendicular.
        ax[0] = new Vector2(fa.X, fa.Z); ax[1] = new Vector2(fa.Z, -fa.X);
        ax[2] = new Vector2(fb.X, fb.Z); ax[3] = new Vector2(fb.Z, -fb.X);
        var d = new Vector2(pb.X - pa.X, pb.Z - pa.Z);
        // A gap on any axis wider than the two reaches proves they are apart.
        foreach (Vector2 n in ax) if (MathF.Abs(Vector2.Dot(d, n)) > Reach(a, ya, n) + Reach(b, yb, n)) return false;
        return true;
    }

    /// <summary>How far out along a unit axis a hull's footprint reaches from its own frame origin.</summary>
    static float Reach(VehicleDef d, float yaw, Vector2 ax)
    {
        // Treats the footprint as a box centred on the origin, with a half-length of the average
        // of front and back. Example: the crane's 1.9 and 3.3 give 2.6 by 1.65.
        Vector3 f = MathX.FlatForward(yaw), r = MathX.FlatRight(yaw);
        float along = (HullFrontOf(d) + HullBackOf(d)) * 0.5f, beam = HullHalfWidthOf(d);
        return along * MathF.Abs(Vector2.Dot(ax, new Vector2(f.X, f.Z))) + beam * MathF.Abs(Vector2.Dot(ax, new Vector2(r.X, r.Z)));
    }

    /// <summary>Magnet crane: a slow tracked chassis with one exit on the cab side.</summary>
    static VehicleDef MakeCraneDef() => new()
    {
        Type = VehicleType.MagnetCrane, Name = "Magnet Crane", Prefab = "assets/content/vehicles/crane_magnet/magnetcrane.entity.prefab",
        Class = VehicleClass.Ground, MaxSpeed = 3.2f, Accel = 2.2f, TurnRate = 0.55f, Reverse = 2.4f,
        Seat = new(-0.95f, 2.76f, -0.75f), SeatEye = new(-0.95f, 4f, -0.95f), SitClip = SidecarPassengerClip,
        Dismounts = new[] { new Vector3(-2.51f, 0f, -1.14f) },
        Radius = 2.6f, HullFront = 1.9f, HullBack = 3.3f, HullHalfWidth = 1.65f,
    };

    /// <summary>Scrap truck wreck: something the magnet crane can pick up; it does not drive.</summary>
    static VehicleDef MakeWreckDef() => new()
    {
        Type = VehicleType.CarWreck, Name = "Car Wreck", Prefab = "assets/content/vehicles/crane_magnet/shreddable_pickuptruck.prefab",
        Class = VehicleClass.Ground, Seat = new(0f, 0.6f, 0f), SeatEye = new(0f, 1.6f, 0f), SitClip = SidecarPassengerClip,
        Radius = 1.7f, HullFront = 2.5f, HullBack = 2.5f, HullHalfWidth = 1f,
    };

    /// <summary>The magnet crane's drive: turns and moves only where its hull gets no more buried, sliding off walls at an angle.</summary>
    public static void StepCrane(ref VehicleState v, InputCmd? input, bool power, float dt, ColliderWorld world)
    {
        // Called separately from Step, and it reports no crash.
        VehicleDef d = Get(v.Type);
        GameMap map = world.Map;
        v.Impact = 0f;
        // The crane never rolls.
        v.Roll = 0f;
        float throttle = 0f, steer = 0f;
        // Without power it gets no input and coasts.
        if (input is { } cmd && power)
        {
            throttle = cmd.MoveZ / 127f;
            steer = cmd.MoveX / 127f;
        }
        float target = throttle >= 0f ? throttle * d.MaxSpeed : throttle * d.Reverse;
        // Coasting slows at 1.5 times Accel, harder than Step's 0.6.
        float accel = target == 0f ? d.Accel * 1.5f : d.Accel;
        v.Speed += MathX.Clamp(target - v.Speed, -accel * dt, accel * dt);
        var scratch = new List<Box>();
        (float, Vector3) now = CranePen(d, v.Pos, v.Yaw, world);
        // Turns at a fixed 0.55 rad/s regardless of speed. The turn is kept only if CraneBetter
        // accepts the new heading.
        if (steer != 0f)
        {
            float yaw = MathX.WrapAngle(v.Yaw - steer * 0.55f * dt);
            (float, Vector3) turned = CranePen(d, v.Pos, yaw, world);
            if (CraneBetter(turned, now, v.Pos, v.Pos)) { v.Yaw = yaw; now = turned; }
            else LastBlock = "crane: turning into something";
        }
        if (MathF.Abs(v.Speed) > 0.001f)
        {
            Vector3 fwd = MathX.FlatForward(v.Yaw), right = MathX.FlatRight(v.Yaw);
            // Signed, so reverse slides work the same way.
            float run = v.Speed * dt;
            bool moved = false;
            // Straight ahead first, then angled a little further each way.
            foreach (float slide in CraneSlide)
            {
                // Each try rotates the heading by slide and shortens the step by its cosine.
                // Example: 0.7 rad gives about 77% of the run.
                Vector3 dir = fwd * MathF.Cos(slide) + right * MathF.Sin(slide);
                Vector3 next = v.Pos + dir * (run * MathF.Cos(slide));
                float ground = world.GroundHeight(next.X, next.Z, 1f, v.Pos.Y + CraneClimb, scratch);
                // For a drop deeper than CraneDrop, it falls by half a tick of gravity instead.
                // Example: dt 0.1 allows 0.49 m.
                if (ground < v.Pos.Y - CraneDrop) ground = MathF.Max(ground, v.Pos.Y - 9.81f * dt * 0.5f);
                // Water deeper than 1.3 m over the ground rules that angle out.
                if (map.WaterLevel(next.X, next.Z) - ground > 1.3f) { LastBlock = "crane: deep water"; continue; }
                next.Y = ground;
                // A pose is accepted when it is clear, no more buried, or moving away from the
                // centroid of hits.
                if (!CraneBetter(CranePen(d, next, v.Yaw, world), now, v.Pos, next)) { LastBlock = "crane: hull"; continue; }
                v.Pos = next;
                moved = true;
                // Each slide off straight costs 10% of the speed.
                if (slide != 0f) v.Speed *= 0.9f;
                break;
            }
            // If no angle works, the crane stops.
            if (!moved) v.Speed = 0f;
        }
        else
        {
            float ground = world.GroundHeight(v.Pos.X, v.Pos.Z, 1f, v.Pos.Y + 0.3f, scratch);
            // Standing still, it settles onto ground below at up to 4 m/s.
            if (ground < v.Pos.Y - 0.02f) v.Pos.Y = MathF.Max(ground, v.Pos.Y - 4f * dt);
        }
        Vector3 k = MathX.FlatForward(v.Yaw);
        float front = world.GroundHeight(v.Pos.X + k.X * 2f, v.Pos.Z + k.Z * 2f, 0.8f, v.Pos.Y + 1f, scratch);
        float back = world.GroundHeight(v.Pos.X - k.X * 2f, v.Pos.Z - k.Z * 2f, 0.8f, v.Pos.Y + 1f, scratch);
        // Samples more than 3 m below read as level.
        if (front < v.Pos.Y - 3f) front = v.Pos.Y;
        if (back < v.Pos.Y - 3f) back = v.Pos.Y;
        // The slope target uses the 4 m spacing between samples and is clamped to ±0.35 rad.
        v.Pitch = MathX.Lerp(v.Pitch, Math.Clamp(MathF.Atan2(front - back, 4f), -0.35f, 0.35f), dt * 4f);
        KeepOnMap(ref v, map);
        v.Running = power;
    }

    /// <summary>The crane's hull penetration and the average point where its rays hit.</summary>
    static (float, Vector3) CranePen(VehicleDef d, Vector3 at, float yaw, ColliderWorld world)
    {
        // Also yields a zero centroid when checks are off.
        if (!HullCheck) return (0f, default);
        float front = HullFrontOf(d), back = HullBackOf(d), half = HullHalfWidthOf(d);
        float total = 0f;
        int n = 0;
        Vector3 sum = Vector3.Zero;

        void ray(Vector3 from, Vector3 to)
        {
            Vector3 span = to - from;
            float len = span.Length();
            if (len < 0.001f) return;
            RayHit hit = world.Raycast(from, span / len, len, HullSolid, 0u, false);
            if (!hit.Hit || hit.Terrain) return;
            total += 1f - hit.Dist / len + 0.02f;
            sum += from + span / len * hit.Dist;
            n++;
        }

        // Same station spacing as HullPenetration.
        int steps = Math.Max(2, (int)MathF.Ceiling((front + back) / 1.1f));
        foreach (float up in CraneRows)
        {
            Vector3 prev = HullPoint(at, yaw, front, 0f, up);
            for (int i = 0; i <= steps; i++)
            {
                float x = front - (front + back) * i / steps;
                Vector3 p = HullPoint(at, yaw, x, 0f, up);
                // Keel segments are cast both ways, so one segment can score twice.
                if (i > 0) { ray(prev, p); ray(p, prev); }
                prev = p;
                ray(p, HullPoint(at, yaw, x, half, up));
                ray(p, HullPoint(at, yaw, x, -half, up));
            }
        }
        // The average of the hit points; default (zero) when nothing was hit.
        return (total, n > 0 ? sum / n : default);
    }

    /// <summary>A move is acceptable when it's clear, no more buried, or takes the crane away from what it is stuck in.</summary>
    static bool CraneBetter((float, Vector3) next, (float, Vector3) now, Vector3 from, Vector3 to) =>
        next.Item1 <= 0f || next.Item1 <= now.Item1 + 1e-4f
        || now.Item1 > 0f && MathX.Dist2D(to, now.Item2) > MathX.Dist2D(from, now.Item2) + 1e-4f;

    /// <summary>
    /// A property, so each read builds a new def; All reads it once.
    /// </summary>
    static VehicleDef SubmarineDef =>
        new()
        {
            Type = VehicleType.Submarine, Name = "Submarine", Prefab = "assets/content/vehicles/submarine/submarineduo.entity.prefab",
            Class = VehicleClass.Water, MaxSpeed = 10f, Accel = 2.75f, TurnRate = 0.9f, Reverse = 3.75f,
            Seat = new(0f, -0.05f, -0.3f), SeatEye = new(0f, 1.2f, -0.4f), SitClip = SidecarPassengerClip,
            Seats = new[] { new VehicleSeat(new(0f, -0.05f, 0.75f), new(0f, 1.2f, 0.65f), SidecarPassengerClip) },
            Radius = 2.8f,
            HullFront = 1.6f, HullBack = 2.6f, HullHalfWidth = 0.7f,
            Draft = 1f,
        };

    /// <summary>Passengers can use their weapons in every vehicle but the submarine.</summary>
    public static bool PassengersArmed(VehicleType t) => t != VehicleType.Submarine;

    static bool StepSubmarine(ref VehicleState v, VehicleDef d, float throttle, float steer, float lift, bool power, float dt, ColliderWorld world)
    {
        GameMap map = world.Map;
        // Without power, every input is zeroed and the sub only coasts.
        if (!power)
        {
            throttle = 0f;
            steer = 0f;
            lift = 0f;
        }
        float target = throttle >= 0f ? throttle * d.MaxSpeed : throttle * d.Reverse;
        float accel = target == 0f ? d.Accel * 0.6f : d.Accel;
        v.Speed += MathX.Clamp(target - v.Speed, -accel * dt, accel * dt);
        // Climb eases toward 2.5 m/s per unit of lift, changing by at most 3 per second.
        v.Climb += MathX.Clamp(lift * 2.5f - v.Climb, -3f * dt, 3f * dt);
        float yawBefore = v.Yaw;
        // Turning scales with speed up to full at 3 m/s, and never drops below 40% of TurnRate.
        float turn = d.TurnRate * MathX.Clamp(MathF.Abs(v.Speed) / 3f, 0.4f, 1f);
        // Steering flips only when reversing faster than 0.1 m/s.
        v.Yaw = MathX.WrapAngle(v.Yaw - steer * turn * dt * (v.Speed < -0.1f ? -1f : 1f));
        Vector3 fwd = MathX.FlatForward(v.Yaw);
        Vector3 p = v.Pos + fwd * v.Speed * dt;
        float water = map.WaterLevel(p.X, p.Z);
        float bed = SubBed(world, p, v.Pos.Y);
        // It needs 1.6 m of water above the bed. When blocked, it stays put and samples again at
        // its own spot.
        if (water <= float.MinValue || water - bed < 1.6f)
        {
            LastBlock = "submarine: shallow";
            v.Speed = 0f;
            p = v.Pos;
            water = map.WaterLevel(p.X, p.Z);
            bed = SubBed(world, p, v.Pos.Y);
        }
        // The hull is tested at the old height, then turning alone, as in Step.
        if ((p.X != v.Pos.X || p.Z != v.Pos.Z || v.Yaw != yawBefore) && !HullFits(in v, new Vector3(p.X, v.Pos.Y, p.Z), v.Yaw, yawBefore, world))
        {
            LastBlock = "submarine: hull";
            v.Speed = 0f;
            p = v.Pos;
            if (v.Yaw != yawBefore && !HullFits(in v, v.Pos, v.Yaw, yawBefore, world)) v.Yaw = yawBefore;
            water = map.WaterLevel(p.X, p.Z);
            bed = SubBed(world, p, v.Pos.Y);
        }

        float y = v.Pos.Y + v.Climb * dt;
        if (water > float.MinValue)
        {
            // Stay a metre under the surface and just clear of the bed.
            float ceiling = water - 1f, floor = bed + 0.35f;
            // The sub is kept between 0.35 m over the bed and 1 m under the surface. If the two
            // cross, the ceiling is applied last and wins.
            if (y < floor)
            {
                y = floor;
                if (v.Climb < 0f) v.Climb = 0f;
            }
            if (y > ceiling)
            {
                y = ceiling;
                if (v.Climb > 0f) v.Climb = 0f;
            }
        }
        else
        {
            // With no water, height and climb are frozen.
            y = v.Pos.Y;
            v.Climb = 0f;
        }
        if (y > v.Pos.Y)
        {
            // The roof ray starts 1 m up and reaches the top of the 1.9 m hull plus 0.15 m. A top
            // point inside a water volume also blocks rising.
            RayHit roof = world.Raycast(v.Pos + new Vector3(0f, 1f, 0f), Vector3.UnitY, y - v.Pos.Y + 1.9f - 1f + 0.15f, HullSolid, 0u, false);
            if (roof.Hit && !roof.Terrain || map.InWaterVolume(new Vector3(p.X, y + 1.9f + 0.1f, p.Z)))
            {
                // A blocked rise while not climbing also stops horizontal motion.
                if (y > v.Pos.Y + 0.02f && v.Climb <= 0f)
                {
                    v.Speed = 0f;
                    p = v.Pos;
                }
                y = v.Pos.Y;
                v.Climb = 0f;
            }
        }
        p.Y = y;
        v.Pitch = MathX.Lerp(v.Pitch, MathX.Clamp(v.Climb * 0.07f, -0.2f, 0.2f), dt * 2f);
        v.Roll = MathX.Lerp(v.Roll, 0f, dt * 3f);
        v.Pos = p;
        KeepOnMap(ref v, map);
        // Running while powered and steered, lifted, or moving faster than 0.3 m/s.
        v.Running = power && (throttle != 0f || lift != 0f || MathF.Abs(v.Speed) > 0.3f);
        // The submarine never reports a crash.
        return true;
    }

    /// <summary>The sea bed under a submarine: terrain, or a collider floor no higher than just above the keel.</summary>
    static float SubBed(ColliderWorld world, Vector3 at, float keel)
    {
        // Terrain always counts as the bed.
        float terrain = world.Map.Height(at.X, at.Z);
        float ground = world.GroundHeight(at.X, at.Z, 0.7f, keel + 0.3f, new List<Box>());
        // Collider floors are capped at 0.3 m above the keel. Example: a keel at 5 over a collider
        // at 7 and terrain at 2 gives 5.3.
        return MathF.Max(terrain, MathF.Min(ground, keel + 0.3f));
    }
}
