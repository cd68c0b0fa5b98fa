using System.Numerics;

namespace DorviTec;

/// <summary>
/// A body's movement state, stepped by PlayerMovement. Every field travels in the snapshot header
/// (Snapshot.Write/Read); all zero is a valid state.
/// </summary>
public struct MoveState
{
    public Vector3 Pos, Vel;
    public MoveMode Mode;
    // Snapshot flag bits 1..128, in this order.
    public bool Grounded, Crouched, JumpHeld, ChuteCut, Winded, Noclip, Climbing, Prone;
    /// <summary>Highest Y of the current airborne stretch.</summary>
    public float AirPeakY;
    public float ChuteT;
    public float Stamina, StaminaMax, StaminaRegen, StaminaIdle;
    /// <summary>-1..1, left to right.</summary>
    public float Lean;
    /// <summary>Traversal (zipline) being ridden and the ride's progress.</summary>
    public ushort TravIdx;
    public float TravT, TravV, TravClock;
    public Vector3 TravFrom, TravTo;
    public bool UseHeld, ProneHeld;
    public float ProneT, ProneLift, ProneTilt;
    /// <summary>Entity the body is mounted on; 0 when free.</summary>
    public uint Carrier;
    /// <summary>Seat-local position while mounted.</summary>
    public Vector3 Local;
}
