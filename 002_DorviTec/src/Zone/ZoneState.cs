using System.Numerics;

namespace DorviTec.Zone;

/// <summary>
/// The shrinking circle as the clients see it (Wire.PutZone/GetZone). Centres are map X/Z, times
/// in seconds of zone time.
/// </summary>
public struct ZoneState
{
    /// <summary>Current phase; -1 while the zone is held.</summary>
    public int Phase;
    public bool Shrinking;
    /// <summary>The last phase: the circle closes no further.</summary>
    public bool Final;
    public Vector2 CurCenter, FromCenter, NextCenter;
    public float CurRadius, FromRadius, NextRadius;
    public float ZoneTime, PhaseStart, ShrinkStart, ShrinkEnd;
    /// <summary>Zone clock speed multiplier.</summary>
    public float Speed;
    /// <summary>Damage per second outside the circle.</summary>
    public float Dps;
    public float SecondsToNext;
}
