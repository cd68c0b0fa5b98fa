using DorviTec.Vehicles;

namespace DorviTec.Net;

/// <summary>What the keyboard and mouse mean this frame while driving - their hint suffixes, whether a passenger may fire, whether the input belongs to the crane, and the left button, which the placer would otherwise take.</summary>
public static class ClientInputRules
{
	public static ObjSnap? VehicleOf(ClientSession s)
	{
		// Returns the first vehicle the player drives or rides in, or null when there is none.
		foreach (var (_, r) in s.Objects)
			if (r.Item1.Kind == 4   // object kind 4 is a vehicle (ObjSnap.Kind)
				&& (r.Item1.Driver == s.MyId || r.Item1.IsPassenger(s.MyId))) return r.Item1;
		return null;
	}

	public const string CargoHint = "  ·  W / S engine  ·  A / D rudder  ·  LMB horn";
	public const string CraneHint = "  ·  LMB magnet on / off  ·  SPACE / CTRL raise / lower  ·  W / S drive  ·  A / D turn";
	/// <summary>A passenger whose vehicle can shoot fires instead of placing. ClientInput's attack gate must admit a Passenger.</summary>
	public static bool Passenger(ClientSession s)
		=> s.Predicted.Mode == MoveMode.Driving && VehicleOf(s) is { } v
		   && v.IsPassenger(s.MyId) && VehicleDefs.PassengersArmed((VehicleType)v.Def);
	/// <summary>Only the driver, never a passenger, steers the crane.</summary>
	public static bool DrivesCrane(ClientSession s)
		=> s.Predicted.Mode == MoveMode.Driving && VehicleOf(s) is { Def: (byte)VehicleType.MagnetCrane } v && v.Driver == s.MyId;
	private static bool Live(ClientSession s) => s.Match != null
		&& s.Match.Phase == MatchPhase.Playing && s.Health > 0;
	public static bool AttackAllowed(ClientSession s) => Live(s)
		&& (s.Predicted.Mode is MoveMode.Walk
			|| Passenger(s));
	/// <summary>The left button's one meaning on every path, whichever thing the player holds in hand.</summary>
	public static bool LeftMouseFires(ClientSession s, bool placer) => (Live(s) && (DrivesCrane(s) || DrivesCargoShip(s))) || (!placer && AttackAllowed(s));
	public static bool DrivesCargoShip(ClientSession s)
		=> s.Predicted.Mode == MoveMode.Driving && VehicleOf(s) is { Def: (byte)VehicleType.CargoShip } v && v.Driver == s.MyId;
}
