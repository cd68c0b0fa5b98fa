using DorviTec.Building;

namespace DorviTec.Server;

/// <summary>
/// A lock a player put on a door. A key lock opens for the locker's team (the locker alone in
/// solo) and for anyone carrying its numbered key. A code lock opens for the players who entered
/// its code; until a code is set it stays unlocked.
/// </summary>
public sealed class DoorLock
{
    public enum CodeResult { Open, Wrong, LockedOut }

    /// <summary>The fifth wrong code in a row locks the keypad for a minute, as the map keypads do.</summary>
    public const int WrongLimit = 5;
    public const double LockoutSeconds = 60;
    /// <summary>Shock damage per wrong code in the current run: 5, 10, 15 ...</summary>
    public const float ShockPerWrong = 5f;

    public LockKind Kind;
    public ushort Owner;
    public int Team = -1;
    public string? Code;
    public int KeyNumber;
    /// <summary>Wrong codes in a row since the last right one or the last lockout.</summary>
    public int Wrong;
    /// <summary>Players who may open a set code lock: the setter and whoever typed the code since.</summary>
    public readonly HashSet<ushort> Authorized = new();
    double _lockedOutUntil;

    /// <summary>A key lock is locked from the start; a code lock once its code is set.</summary>
    public bool Locked => Kind == LockKind.Key || Code != null;

    /// <summary>
    /// Whether the player counts as the lock's own side: before a code is set that is the
    /// locker's team (the locker alone in solo), afterwards only the authorized list.
    /// </summary>
    public bool IsAuthorized(ushort id, int team, bool solo)
    {
        if (Kind == LockKind.Code && Code != null) return Authorized.Contains(id);
        return id == Owner || !solo && team >= 0 && team == Team;
    }

    /// <summary>
    /// Whether the door opens for this player now. A bot can't type a code, so the lock's own
    /// team's bots pass a set code lock.
    /// </summary>
    public bool CanOpen(ushort id, int team, bool solo, Func<int, bool> carriesKey, bool bot)
    {
        if (!Locked) return true;
        if (IsAuthorized(id, team, solo)) return true;
        if (Kind == LockKind.Key) return carriesKey(KeyNumber);
        return bot && !solo && team >= 0 && team == Team;
    }

    /// <summary>
    /// A code typed at the keypad. The right one authorizes the player for good. A wrong one
    /// shocks (<paramref name="shock"/> is its damage); the fifth wrong one in a row also locks
    /// the keypad, and while locked out even the right code is refused.
    /// </summary>
    public CodeResult TryCode(ushort id, string code, double now, out float shock)
    {
        shock = 0;
        if (now < _lockedOutUntil) return CodeResult.LockedOut;
        if (Code != null && code == Code)
        {
            Authorized.Add(id);
            Wrong = 0;
            return CodeResult.Open;
        }
        Wrong++;
        shock = ShockPerWrong * Wrong;
        if (Wrong >= WrongLimit)
        {
            Wrong = 0;
            _lockedOutUntil = now + LockoutSeconds;
        }
        return CodeResult.Wrong;
    }
}

public sealed partial class GameServer
{
    /// <summary>Doors the map's own logic holds shut: those a card reader, button or wheel drives.</summary>
    static class DoorLocks
    {
        public static bool Locked(GameServer g, SEntity door) => g.IoHoldsDoor(door) || g.IoWheelDoor(door);
    }
}
