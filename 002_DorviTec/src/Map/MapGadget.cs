using System.Numerics;

namespace DorviTec.Map;

/// <summary>A gadget from the map's prefabs, placed where it sits in the world.</summary>
public sealed class MapGadget
{
    public GadgetKind Kind;
    public string Prefab = "", Name = "", Group = "";
    public Vector3 Pos;
    public float Yaw;
    public MapPrefab Host;
    public int Index;
    public int Elevator = -1, Floor = -1;
    /// <summary>
    /// Starts empty, not null, so it can be looped over without a check.
    /// </summary>
    public int[] Cameras = Array.Empty<int>();
}
