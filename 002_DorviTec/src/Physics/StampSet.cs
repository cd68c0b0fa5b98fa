namespace DorviTec.Physics;

/// <summary>
/// A set of small ids that empties in O(1): each round gets a new stamp, and an id is in the set
/// when its slot holds the current stamp.
/// </summary>
public sealed class StampSet
{
    private int[] _stamps = [];
    private int _stamp;

    /// <summary>Starts a new round for ids 0..count-1.</summary>
    public void Begin(int count)
    {
        if (_stamps.Length < count) Array.Resize(ref _stamps, Math.Max(count, _stamps.Length * 2));
        // On wrap-around old stamps could match again, so the slots are wiped once.
        if (++_stamp == int.MaxValue)
        {
            Array.Clear(_stamps);
            _stamp = 1;
        }
    }

    /// <summary>True the first time <paramref name="id"/> is added in this round.</summary>
    public bool Add(int id)
    {
        if (_stamps[id] == _stamp) return false;
        _stamps[id] = _stamp;
        return true;
    }
}
