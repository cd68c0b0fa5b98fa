namespace DorviTec.Vehicles;

/// <summary>How a vehicle moves, which picks its step in VehicleDefs.Step.</summary>
public enum VehicleClass
{
    Ground,
    Air,
    Water,
    Animal,
    Rail,
}
