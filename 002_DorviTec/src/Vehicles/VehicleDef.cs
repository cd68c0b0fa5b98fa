using System;
using System.Numerics;

namespace DorviTec.Vehicles;

/// <summary>
/// One kind of drivable thing.
/// </summary>
public sealed class VehicleDef
{
    public VehicleType Type;
    public VehicleClass Class;

    public string Name = "";
    public string Prefab = "";
    public string SitClip = "";

    public float MaxSpeed;
    public float Accel;
    public float TurnRate;
    public float Reverse;

    public float FuelSeconds;   // engine-on seconds from a full tank
    public float MaxHealth;

    /// <summary>
    /// Trains whose sideways offset exceeds both Radius values added together count as beside each
    /// other, not in line.
    /// </summary>
    public float Radius;
    /// <summary>
    /// Trains touch when their middles are both HalfLength values together, less
    /// TrainCollision.Slack, apart.
    /// </summary>
    public float HalfLength;
    public float SpawnPerKm2;
    public float HullFront;
    public float HullBack;
    public float HullHalfWidth;
    public float Draft;
    public const float RowboatDraft = 0.4f;
    public float SunkDepth;
    public float TailBack;
    public float TailUp;
    public Vector3[] Dismounts;

    public bool Pedals;
    /// <summary>
    /// Seats must stay non-null, since this and SeatCount both read its Length.
    /// </summary>
    public bool HasPassenger => Seats.Length > 0;

    /// <summary>
    /// Total seats: driver + <see cref="Seats"/>.Length.
    /// </summary>
    public int SeatCount => 1 + Seats.Length;

    /// <summary>
    /// Seats besides the driver's.
    /// </summary>
    public VehicleSeat[] Seats = Array.Empty<VehicleSeat>();

    public Vector3 Seat;
    public Vector3 SeatEye;     // where the eyes are while sitting
    public float  SeatTilt;

    public float ClimbSpeed = 6f;
    public float ClimbAccel = 8f;
    public float YawFollow = 2.5f;
    public float StrafeSpeed = 9f;
    public float Tall = 2.8f;
}
