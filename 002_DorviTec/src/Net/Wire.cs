/*
 * Pairs writers and readers for input commands, items, containers and zone state, and exposes the
 * vector codec as extension methods. Each Get reads fields in exactly the order its Put wrote
 * them, with no tags or lengths beyond explicit counts. Items use def id 0 as the marker for an
 * empty slot, and containers are sent as a slot count followed by items.
 */
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Physics;
using DorviTec.Zone;

namespace DorviTec.Net;

/// <summary>
/// Domain codecs. Ammo is slot residue, mods are the weapon part list,
/// condition is rounded up to 255ths (rounding down would flip a slightly
/// worn item to broken).
/// </summary>
public static class Wire
{
    /// <summary>Vector as three floats, the same layout as NetEntity.PutV.</summary>
    public static void PutV(this NetDataWriter w, System.Numerics.Vector3 v) => NetEntity.PutV(w, v);

    /// <summary>Reads a vector written by PutV.</summary>
    public static System.Numerics.Vector3 GetV(this NetDataReader r) => NetEntity.GetV(r);

    public static void PutInput(NetDataWriter w, in InputCmd c)
    {
        // MoveX, MoveZ, LookYaw and LookPitch are read back as signed bytes, so their values must
        // fit -128..127.
        w.Put(c.Seq); w.Put(c.Yaw); w.Put(c.Pitch); w.Put(c.MoveX); w.Put(c.MoveZ);
        w.Put((ushort)c.Buttons); w.Put(c.Slot); w.Put(c.ViewTick);
        w.Put(c.LookYaw); w.Put(c.LookPitch);
    }

    public static InputCmd GetInput(NetDataReader r) => new()
    {
        Seq = r.GetUInt(), Yaw = r.GetFloat(), Pitch = r.GetFloat(),
        MoveX = r.GetSByte(), MoveZ = r.GetSByte(), Buttons = (Buttons)r.GetUShort(),
        Slot = r.GetByte(), ViewTick = r.GetUInt(), LookYaw = r.GetSByte(), LookPitch = r.GetSByte()
    };

    public static void PutItem(NetDataWriter w, Item it)
    {
        // An empty slot costs two bytes and nothing follows, so def id 0 cannot name a real item.
        if (it == null) { w.Put((ushort)0); return; }
        w.Put(it.DefId); w.Put(it.Amount); w.Put((short)it.Ammo); w.Put(it.AmmoDef);
        w.Put((byte)(it.Mods?.Count ?? 0));
        for (int i = 0, n = it.Mods?.Count ?? 0; i < n; i++) w.Put(it.Mods[i]);
        // Rounding up keeps any nonzero wear visible. For example, 0.001 becomes ceil(0.255) = 1
        // and reads back as 1/255, not 0.
        w.Put((byte)Math.Clamp((int)MathF.Ceiling(it.Condition * 255f), 0, 255));
    }

    public static Item GetItem(NetDataReader r)
    {
        ushort d = r.GetUShort();
        if (d == 0) return null;
        var it = new Item { DefId = d, Amount = r.GetInt(), Ammo = r.GetShort(), AmmoDef = r.GetUShort() };
        int n = r.GetByte();
        // With a zero count, Mods is not assigned and keeps whatever the Item gives it by default.
        if (n > 0) { it.Mods = new List<ushort>(n); for (int i = 0; i < n; i++) it.Mods.Add(r.GetUShort()); }
        it.Condition = r.GetByte() / 255f;
        return it;
    }

    public static void PutContainer(NetDataWriter w, ItemContainer c)
    {
        // The slot count travels as one byte, and GetContainer reads exactly that many items.
        w.Put((byte)c.Size);
        foreach (var s in c.Slots) PutItem(w, s);
    }

    public static Item[] GetContainer(NetDataReader r)
    {
        // Decodes to a plain array of slots, where null entries are empty slots, not to an
        // ItemContainer.
        int n = r.GetByte();
        var a = new Item[n];
        for (int i = 0; i < n; i++) a[i] = GetItem(r);
        return a;
    }

    /// <summary>
    /// The message-type byte is written here, but GetZone does not read it, so the caller must
    /// consume it first. Only the X and Y of each center are sent.
    /// </summary>
    public static void PutZone(this NetDataWriter w, in ZoneState z)
    {
        w.Put((byte)Msg.Zone);
        w.Put((short)z.Phase); w.Put(z.Shrinking); w.Put(z.Final);
        w.Put(z.CurCenter.X); w.Put(z.CurCenter.Y); w.Put(z.CurRadius);
        w.Put(z.FromCenter.X); w.Put(z.FromCenter.Y); w.Put(z.FromRadius);
        w.Put(z.NextCenter.X); w.Put(z.NextCenter.Y); w.Put(z.NextRadius);
        w.Put(z.ZoneTime); w.Put(z.PhaseStart); w.Put(z.ShrinkStart); w.Put(z.ShrinkEnd);
        w.Put(z.Speed); w.Put(z.Dps); w.Put(z.SecondsToNext);
    }

    public static ZoneState GetZone(NetDataReader r) => new()
    {
        Phase = r.GetShort(), Shrinking = r.GetBool(), Final = r.GetBool(),
        CurCenter = new System.Numerics.Vector2(r.GetFloat(), r.GetFloat()), CurRadius = r.GetFloat(),
        FromCenter = new System.Numerics.Vector2(r.GetFloat(), r.GetFloat()), FromRadius = r.GetFloat(),
        NextCenter = new System.Numerics.Vector2(r.GetFloat(), r.GetFloat()), NextRadius = r.GetFloat(),
        ZoneTime = r.GetFloat(), PhaseStart = r.GetFloat(), ShrinkStart = r.GetFloat(), ShrinkEnd = r.GetFloat(),
        Speed = r.GetFloat(), Dps = r.GetFloat(), SecondsToNext = r.GetFloat()
    };
}
