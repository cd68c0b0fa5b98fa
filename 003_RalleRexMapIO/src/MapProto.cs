using ProtoBuf;

namespace RalleRex.MapIO;

/// <summary>Prepares protobuf-net for the map contracts before first use.</summary>
public static class MapProto
{
    private static readonly object _lock = new();
    private static volatile bool _warm;

    /// <summary>Builds the serializers once; later calls, from any thread, return at once.</summary>
    public static void Warm()
    {
        if (_warm) return;
        lock (_lock)
        {
            if (_warm) return;
            // The contracts are attributed, so preparing them is all there is to do.
            Serializer.PrepareSerializer<WorldData>();
            Serializer.PrepareSerializer<PathData>();
            _warm = true;
        }
    }
}
