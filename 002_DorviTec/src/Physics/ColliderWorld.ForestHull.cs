using System.Numerics;

namespace DorviTec.Physics;

public sealed partial class ColliderWorld
{
    // ------- forest capture -----------------------------------------------------------------

    public const float DensityRadius = 1.5f;

    private ForestPatch _forestRec;

    /// <summary>What a forest pass changed: removed boxes and instances, added trunks and trunk marks,
    /// with the world's slot counts beforehand so a replay only runs on a matching world.</summary>
    public sealed class ForestPatch
    {
        /// <summary>
        /// Trunk and round counts stored when the capture ends.
        /// </summary>
        public (int, int) Trunks;
        public int SlotsBefore;
        public int FreeBefore;
        public int InstsBefore;

        /// <summary>
        /// Boxes, Insts and Marks hold slot ids, which only mean the same thing on a world with
        /// these counts.
        /// </summary>
        public bool Fits(ColliderWorld w)
            => w._boxes.Count == SlotsBefore && w._free.Count == FreeBefore && w._insts.Count == InstsBefore;

        public readonly List<int> Boxes = new();
        public readonly List<int> Insts = new();
        public readonly List<Box> Added = new();
        /// <summary>
        /// Box slot id, flagged true for trunk and false for round.
        /// </summary>
        public readonly List<(int, bool)> Marks = new();
    }
}
