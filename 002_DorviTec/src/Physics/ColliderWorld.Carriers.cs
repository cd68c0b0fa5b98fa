/*
 * Keeps carrier poses by id. Setting an id replaces any earlier pose for it, and removing an id
 * that is not present does nothing.
 */
using System.Numerics;

namespace DorviTec.Physics;

public sealed partial class ColliderWorld
{
    // ------- carriers -----------------------------------------------------------------------

    public readonly Dictionary<uint, CarrierPose> Carriers = new();

    public void SetCarrier(uint id, CarrierDef def, Vector3 pos, float yaw, float pitch, float roll)
        => Carriers[id] = new CarrierPose(def, pos, yaw, pitch, roll);

    public void RemoveCarrier(uint id) => Carriers.Remove(id);
}
