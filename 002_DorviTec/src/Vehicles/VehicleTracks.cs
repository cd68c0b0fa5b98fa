/*
 * Keeps a short, tick-ordered pose history for each vehicle id and rebuilds a pose at a fractional
 * tick. Record appends, Forget drops vehicles that have gone quiet, and Sample interpolates
 * between stored neighbours or extrapolates a little past the newest entry.
 */
using System.Numerics;

namespace DorviTec.Vehicles;

/// <summary>Authoritative vehicle poses per tick, kept briefly and sampled with interpolation.</summary>
public sealed class VehicleTracks
{
	public const float OwnDelay = 2f;
	public void Record(uint tick, uint id, in Pose p)
	{
		if (!_h.TryGetValue(id, out var h)) _h[id] = h = new(Keep);
		// Only strictly newer ticks are stored, so a late or duplicate pose is dropped and the
		// list stays sorted for Sample.
		if (h.Count > 0 && h[^1].T >= tick) return;
		h.Add((tick, p));
		if (h.Count > Keep) h.RemoveAt(0);
	}
	public void Forget(uint tick)
	{
		// Ids are gathered first and removed afterwards because a Dictionary cannot be changed
		// while it is being enumerated.
		_dead.Clear();
		foreach (var (id, h) in _h)
			if (h.Count == 0 || tick - h[^1].T > ForgetTicks) _dead.Add(id);
		foreach (var id in _dead) _h.Remove(id);
	}
	public bool Has(uint id) => _h.TryGetValue(id, out var h) && h.Count > 0;
	public bool Sample(uint id, float tick, out Pose pose)
	{
		pose = default;
		if (!_h.TryGetValue(id, out var h) || h.Count == 0) return false;
		if (tick <= h[0].T) { pose = h[0].P; return true; }
		for (int i = h.Count - 1; i >= 0; i--)
		{
			if (h[i].T <= tick) {
				if (i == h.Count - 1) {
					pose = h[i].P;
					// Extrapolating past the newest entry requires the last two entries to be at
					// most 6 ticks apart and is capped 3 ticks beyond the newest. With entries at
					// 10 and 12, tick 13 gives t = 1.5, and tick 20 is held at 15, giving t = 2.5.
					if (i > 0 && h[i].T - h[i-1].T <= 6)
						pose = Between(h[i-1], h[i], tick < h[i].T + MaxExtrapolate ? tick : h[i].T + MaxExtrapolate);
				} else pose = Between(h[i], h[i+1], tick);
				return true;
			}
		}
		pose = h[0].P; return true;
	}
	private const float MaxExtrapolate = 3, TeleportDist = 30;
	private const int Keep = 24, ForgetTicks = 90;
	private static Pose Between((uint T, Pose P) a, (uint T, Pose P) b, float tick)
	{
		// A jump of more than 30 units counts as a teleport, so no blending happens and the pose
		// nearer in time is used.
		if (Vector3.DistanceSquared(a.P.Pos, b.P.Pos) > TeleportDist * TeleportDist)
			return tick < (a.T + b.T) * 0.5f ? a.P : b.P;
		float t = (tick - a.T) / MathF.Max(1, b.T - a.T);
		return new(
			Vector3.Lerp(a.P.Pos, b.P.Pos, t),
			a.P.Yaw + MathX.WrapAngle(b.P.Yaw - a.P.Yaw) * t,
			MathX.Lerp(a.P.Pitch, b.P.Pitch, t),
			MathX.Lerp(a.P.Roll, b.P.Roll, t));
	}
	private readonly Dictionary<uint, List<(uint T, Pose P)>> _h = new();
	private readonly List<uint> _dead = new();
	public readonly record struct Pose(Vector3 Pos, float Yaw, float Pitch, float Roll);
}
