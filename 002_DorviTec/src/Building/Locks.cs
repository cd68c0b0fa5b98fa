namespace DorviTec.Building;

/// <summary>
/// A door's lock as its Sub byte carries it to everyone: the kind in the low two bits, bit 2 set
/// once it is locked (a code lock with its code set).
/// </summary>
public static class Locks
{
    public static byte Sub(LockKind kind, bool locked) => (byte)((byte)kind & 3 | (locked ? 4 : 0));

    public static LockKind KindOf(byte sub) => (LockKind)(sub & 3);

    /// <summary>A code is exactly four digits.</summary>
    public static bool ValidCode(string? code) => code is { Length: 4 } && code.All(char.IsAsciiDigit);
}
