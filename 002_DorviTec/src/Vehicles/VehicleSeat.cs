using System.Numerics;

namespace DorviTec.Vehicles;

/// <summary>
/// One seat's stand spot and where the eyes are while in it.
/// </summary>
public readonly record struct VehicleSeat(Vector3 Pos, Vector3 Eye, string Clip, float Yaw = 0f);
