namespace DorviTec.Vehicles;

/// <summary>
/// Every drivable craft. VehicleDefs.Get indexes VehicleDefs.All by this value, and it travels as a
/// byte, so the order is fixed.
/// </summary>
public enum VehicleType : byte
{
    PedalBike,
    Motorbike,
    Sidecar,
    Minicopter,
    Rowboat,
    RHIB,
    Kayak,
    Snowmobile,
    Horse,
    Workcart,
    CargoShip,
    ScrapHeli,
    MagnetCrane,
    CarWreck,
    Submarine,
}
