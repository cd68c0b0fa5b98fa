/*
 * Holds shared enums and constants: input button bits, game modes, match phases, movement modes,
 * player state bits, and Game's values for connecting, tick timing, health and eye heights.
 */
using LiteNetLib;

namespace DorviTec;

[Flags]
public enum Buttons : ushort
{
    /// <summary>
    /// Bits 0 to 13 are used, so two bits of the ushort remain free.
    /// </summary>
    None = 0,
    Fire = 1 << 0,
    Aim = 1 << 1,
    Jump = 1 << 2,
    Crouch = 1 << 3,
    Sprint = 1 << 4,
    Use = 1 << 5,
    Reload = 1 << 6,
    AltFire = 1 << 7,
    LeanLeft = 1 << 8,
    LeanRight = 1 << 9,
    Prone = 1 << 10,
    SwapSeat = 1 << 11,
    Kick = 1 << 12,
    Lights = 1 << 13,
}

public enum GameMode : byte { Solo, Duo, Quad, Team, Squad, Training, Pve }
public enum MatchPhase : byte { Lobby, Countdown, Plane, Playing, Ended }

public enum MoveMode : byte
{
    Walk,
    Swim,
    InPlane,
    Freefall,
    Parachute,
    Downed,
    Dead,
    Spectate,
    Lobby,
    Driving,
    /// <summary>
    /// Zipline is pinned at 20, leaving 10 to 19 unassigned. The next three follow as 21, 22 and
    /// 23.
    /// </summary>
    Zipline = 20, VineSwing, VineClimb, Vault,
}

[Flags]
public enum PFlags : ushort
{
    None = 0,
    Crouched = 1 << 0,
    Aiming = 1 << 1,
    Reloading = 1 << 2,
    Grounded = 1 << 3,
    Bleeding = 1 << 4,
    Healing = 1 << 5,
    Reviving = 1 << 6,
    Disconnected = 1 << 7,
    Firing = 1 << 8,
    Sprinting = 1 << 9,
    Chinook = 1 << 10,
    LeanLeft = 1 << 11,
    LeanRight = 1 << 12,
    God = 1 << 13,
    Watching = 1 << 14,
    /// <summary>
    /// Prone takes bit 15, so every bit of the ushort is used and another flag needs a wider type.
    /// </summary>
    Prone = 1 << 15,
}

public static class Game
{
    public const string ConnectKey = "DorviTec";
    public const int ProtocolVersion = 42;
    /// <summary>Simulation tick rate in Hz.</summary>
    public const int TickRate = 30;
    /// <summary>
    /// 1/30 is about 0.0333 seconds per tick.
    /// </summary>
    public const float TickDt = 1f / TickRate;
    public const int DefaultPort = 28200;
    public const int MaxPlayers = 999;

    public const float MaxHealth = 100f;
    public const float EyeHeight = 1.62f;
    public const float CrouchEyeHeight = 1.05f;
    public const float DownedEyeHeight = 0.45f;
    public const float ProneEyeHeight = 0.42f;
}
