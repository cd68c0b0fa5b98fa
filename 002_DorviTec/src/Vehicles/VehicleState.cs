using System.Numerics;

namespace DorviTec.Vehicles;

/// <summary>A vehicle's simulated state, stepped in place by VehicleDefs.Step.</summary>
public struct VehicleState
{
    public VehicleType Type;
    public Vector3 Pos;
    public float Yaw, Pitch, Roll;
    /// <summary>Forward speed in m/s; negative in reverse.</summary>
    public float Speed;
    public float Strafe, Climb;
    /// <summary>Speed of this tick's hard impact; 0 when none.</summary>
    public float Impact;
    /// <summary>The engine runs.</summary>
    public bool Running;
    /// <summary>A horse's stamina.</summary>
    public float Stamina;
    /// <summary>Rail line the vehicle rides; -1 off rails.</summary>
    public int RailLine;
    /// <summary>Distance along the rail line.</summary>
    public float RailAt;
    /// <summary>Travel direction along the line, +1 or -1.</summary>
    public int RailDir;
    /// <summary>Seconds of running left in the tank.</summary>
    public float FuelLeft;
    public float Health;
}
