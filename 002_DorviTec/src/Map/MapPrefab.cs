using System.Numerics;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Map
{
    /// <summary>One authored placement the stock loader would spawn from the map file.</summary>
    public sealed class MapPrefab
    {
        /// <summary>The prefab UID, for whoever wants to know what the stock layout put here.</summary>
        public uint Id;
        /// <summary>Path the loader instantiates.</summary>
        public string Path;
        /// <summary>The file's own category tag (<c>"Building"</c>, <c>"Rock"</c>, …).</summary>
        public string Category;
        /// <summary>Where the placement stands.</summary>
        public Vector3 Pos;
        /// <summary>The file's Euler rotation.</summary>
        public Vector3 Euler;
        /// <summary>The file's scale.</summary>
        public Vector3 Scale;
    }

    /// <summary>A monument's center and radius: one per placement of a prefab that counts
    /// as a monument.</summary>
    public sealed class MapMonument
    {
        /// <summary>The monument's display name.</summary>
        public string Name;
        /// <summary>Path of the monument prefab this is an instance of.</summary>
        public string Path;
        /// <summary>Where this instance is.</summary>
        public Vector3 Pos;
        /// <summary>How far out this instance reaches.</summary>
        public float Radius;
        /// <summary>The tier the monument is put in.</summary>
        public int Tier;
    }
}
