namespace DorviTec.Net;

/// <summary>Operation of a Lobby message; travels as a byte followed by an int argument.</summary>
public enum LobbyOp : byte
{
    Ready,
    Unready,
    JoinTeam,
    JoinRandom,
    LeaveTeam,
    StartNow,
    Spectate,
    SetParty,
    WorldLoaded,
}
