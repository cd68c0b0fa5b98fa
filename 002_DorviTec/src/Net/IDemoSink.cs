namespace DorviTec.Net;

/// <summary>What demo playback hands its records to, in recorded order.</summary>
public interface IDemoSink
{
    /// <summary>A raw server message (first byte is its Msg).</summary>
    void DemoRaw(byte[] buf, int off, int len);
    void DemoSpawn(NetEntity e);
    void DemoUpdate(NetEntity e);
    void DemoDestroy(uint id, byte fx);
    /// <summary>An event; range 0 means heard everywhere.</summary>
    void DemoEvent(GameEvent e, float range);
    /// <summary>All records of this tick are applied.</summary>
    void DemoFrame(uint tick);
}
