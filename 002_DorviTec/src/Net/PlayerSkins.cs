using LiteNetLib.Utils;
using DorviTec.Items;

namespace DorviTec.Net;

public static class PlayerSkins
{
  public const int Max = 96;

  public static void Write(NetDataWriter w, IReadOnlyDictionary<ushort, uint>? skins)
  {
    // Always emit the count — zero must reset any skins the receiver had before.
    int n = Math.Min(Max, skins?.Count ?? 0);
    w.Put((byte)n);
    if (n == 0) return;
    int written = 0;
    // The written counter stops at n, so entries beyond Max are dropped.
    foreach (var (id, skin) in skins!) { if (written++ >= n) break; w.Put(id); w.Put(skin); }
  }

  /// <summary>Any malformed list yields null.</summary>
  public static Dictionary<ushort, uint>? Read(NetDataReader r)
  {
    int n = r.GetByte();
    // Each entry takes 6 bytes (ushort id plus uint skin), so a short buffer is rejected before
    // anything is allocated.
    if (n > Max || r.AvailableBytes < n * 6) return null;
    var d = new Dictionary<ushort, uint>(n);
    for (int i = 0; i < n; i++)
    {
      ushort id = r.GetUShort(); uint skin = r.GetUInt();
      // A zero skin, an unknown item id or a repeated id rejects the whole list.
      if (skin == 0 || ItemDefs.Get(id) == null || !d.TryAdd(id, skin)) return null;
    }
    return d;
  }
}
