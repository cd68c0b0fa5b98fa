using System.Numerics;
using DorviTec.Map;

namespace DorviTec.Vehicles;

public static class SubmarineData
{
	public const string Prefab =
		"assets/content/vehicles/submarine/submarineduo.entity.prefab";

	// Surface handling.
	public const float MaxSpeed = 10f; public const float Accel = 2.75f;
	public const float Reverse = 3.75f; public const float TurnRate = 0.9f;
	public const float RiseSpeed = 2.5f; public const float RiseAccel = 3f;

	public const float MinDepth = 1.6f;
	public const float SurfaceDraft = 1f, HullTop = 1.3f;
	public const float BedClearance = 0.35f, SeatY = -0.05f, SeatedHead = 1.35f;

	/// <summary>
	/// The submarine counts as surfaced when the map has water at its position
	/// and it sits no more than SurfacedWithin below the water level.
	/// </summary>
	public static bool Surfaced(GameMap map, Vector3 pos)
	{
		float level = map.WaterLevel(pos.X, pos.Z);
		// WaterLevel gives float.MinValue where there is no water, and that never counts as
		// surfaced. Example: at water level 5, Y 3.4 or higher is surfaced.
		return level > float.MinValue && pos.Y >= level - SurfacedWithin;
	}
	public const float SurfacedWithin = 1.6f;
	public const float Tall = 1.9f;
}
