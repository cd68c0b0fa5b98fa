/*
 * Holds base placement, block records and static build rules that give names, prefab names,
 * rotation, health and build or repair cost per block type and grade. UseRust loads grade and
 * per-block tables. Until a table with at least five grades is loaded, health and cost come from
 * built-in numbers. A cost also falls back when the grade's cost list is empty or its item is
 * unknown. Block.Key tells grid slots apart by cell and an edge code, so a wall and a floor in one
 * cell stay distinct.
 */
using System.Numerics;
using DorviTec.Items;

namespace DorviTec.Building;

/// <summary>
/// One base.
/// </summary>
public sealed class BuildingInfo
{
    public uint Id;
    public Vector3 Origin;
    public float Yaw;
    public bool World;
    /// <summary>
    /// ToLocal subtracts Origin before applying InvRotY, the reverse of ToWorld's order.
    /// </summary>
    public Vector3 ToWorld(Vector3 local) => Origin + MathX.RotY(local, Yaw);
    public Vector3 ToLocal(Vector3 world) => MathX.InvRotY(world - Origin, Yaw);

    public int Team = -1;
}

/// <summary>
/// Block identity on the grid.
/// </summary>
public readonly record struct BlockKey(int I, int K, int L, byte Edge);

public sealed class Block
{
    public uint Id;
    public uint Building;
    public BlockType Type;
    // Grid position.
    public int I, K, L;
    public byte Rot;
    public Grade Grade;
    public float Health, MaxHealth;
    public float Stability = 1f;
    public int Team = -1;
    public bool World;

    /// <summary>
    /// Foundations and floors get edge 0 and stairs 3. Other blocks get 1 when Rot is even and 2
    /// when odd, so Rot 0 and Rot 2 share one slot. RotatedOnce's XOR with 2 keeps that parity (Rot
    /// 1 becomes 3), so a flipped wall keeps its key.
    /// </summary>
    public byte Edge => Type is BlockType.Foundation or BlockType.FloorFrame or BlockType.Floor ? (byte)0 : Type == BlockType.Stairs ? (byte)3 : (Rot & 1) == 0 ? (byte)1 : (byte)2;
    public BlockKey Key => new(I, K, L, Edge);
    public bool IsWallType => Type is BlockType.Doorway or BlockType.Wall or BlockType.LowWall or BlockType.Window;
    public bool IsFloorType => Type is BlockType.FloorFrame or BlockType.Floor;
}

/// <summary>
/// Building Block Data.
/// </summary>
public static class BuildRules
{
    public const float Cell = 3f;
    public const float Level = 3f;
    public const float PlaceRange = 5f;
    public const float PrivilegeRadius = 25f;
    public const float FoundationDepth = 3f;
    public const float FloorSurface = 0.1f;

    private static RGrade[]? _grades;

    public static string Name(BlockType t) => t switch
    {
        BlockType.Foundation => "Foundation",
        BlockType.Floor => "Floor",
        BlockType.Wall => "Wall",
        BlockType.Doorway => "Doorway",
        BlockType.Window => "Window",
        BlockType.LowWall => "Low Wall",
        BlockType.FloorFrame => "Floor Frame",
        BlockType.Stairs => "Stairs",
        _ => "?",
    };

    public static string GradeName(Grade g) => g switch
    {
        Grade.Twig => "Twigs",
        Grade.Wood => "Wood",
        Grade.Stone => "Stone",
        Grade.Metal => "Sheet Metal",
        _ => "Armored",
    };

    public static bool CanRotate(BlockType t) => t is BlockType.Doorway or BlockType.Wall or BlockType.LowWall or BlockType.Window or BlockType.Stairs;
    // Walls and other blocks flip by 180°; stairs turn a quarter.
    public static byte RotatedOnce(Block b) => b.Type != BlockType.Stairs ? (byte)(b.Rot ^ 2) : (byte)((b.Rot + 1) % 4);
    public static string RustPrefabName(BlockType t) => t switch
    {
        BlockType.Foundation => "foundation",
        BlockType.Wall => "wall",
        BlockType.Doorway => "wall.doorway",
        BlockType.Window => "wall.window",
        BlockType.LowWall => "wall.low",
        BlockType.Floor => "floor",
        BlockType.FloorFrame => "floor.frame",
        BlockType.Stairs => "block.stair.ushape",
        _ => "wall",
    };

    public static void UseRust(RustData d)
    {
        // A grade table with fewer than five entries, or any null entry, is dropped so that every
        // grade index lookup stays in range. Blocks are cleared first, so types missing from the
        // new data lose any earlier entry.
        _grades = d.Grades is { Length: >= 5 } g && g.All(x => x is not null) ? g : null;
        _blocks.Clear();
        foreach (var t in Enum.GetValues<BlockType>())
            if (d.Blocks.TryGetValue(RustPrefabName(t), out var b))
                _blocks[t] = b;
    }
    public static float[]? StairsHeights(out int n)
    {
        n = 0;
        // Heights must form an n by n grid: HeightsN 4 needs exactly 16 values. Otherwise the
        // result is null and n stays 0.
        if (!_blocks.TryGetValue(BlockType.Stairs, out var b) || b.Heights is null || b.HeightsN <= 0 || b.Heights.Length != b.HeightsN * b.HeightsN) return null;
        n = b.HeightsN;
        return b.Heights;
    }

    /// <summary>
    /// Null until UseRust has stored a grade table.
    /// </summary>
    public static float[]? GradeProtection(Grade g) => _grades?[(int)g].Protection;

    public static float MaxHealth(BlockType t, Grade g)
    {
        if (_grades is not null)
            return _grades[(int)g].BaseHealth * (_blocks.TryGetValue(t, out var b) ? b.HealthMultiplier : 1);
        // In the fallback a LowWall gets half the grade's health: a Stone low wall has 250.
        float twp=g switch { Grade.Twig => 10, Grade.Wood => 250, Grade.Stone => 500, Grade.Metal => 1000, _ => 2000 };
        return t == BlockType.LowWall ? twp * 0.5f : twp;
    }

    // Fallback only.
    private static float CostScale(BlockType t) => t switch { BlockType.Doorway or BlockType.Window => 0.7f, BlockType.LowWall or BlockType.Floor or BlockType.FloorFrame => 0.5f, _ => 1 };
    public static (ushort item, int qty) Cost(BlockType t, Grade g)
    {
        if (_grades is not null && _grades[(int)g].Cost.Count > 0)
        {
            // Only the first cost entry of the grade is used. If ItemDefs does not know its name,
            // the code drops to the fallback table below.
            var (n, baseQty) = _grades[(int)g].Cost.First();
            float scale = _blocks.TryGetValue(t, out var b) ? b.CostMultiplier : CostScale(t);
            if (ItemDefs.Get(n) is { } d) return (d.Id, Math.Max(1, (int)MathF.Ceiling(baseQty * scale)));
        }
        float fallbackScale = CostScale(t);
        // The fallback scales a base amount per grade: a Stone doorway costs ceil(300 × 0.7) = 210
        // stones.
        return g switch
        {
            Grade.Twig => (ItemDefs.Wood, (int)MathF.Ceiling(50 * fallbackScale)),
            Grade.Wood => (ItemDefs.Wood, (int)MathF.Ceiling(200 * fallbackScale)),
            Grade.Stone => (ItemDefs.Stones, (int)MathF.Ceiling(300 * fallbackScale)),
            Grade.Metal => (ItemDefs.MetalFrags, (int)MathF.Ceiling(200 * fallbackScale)),
            _ => (ItemDefs.HQM, (int)MathF.Ceiling(PrivilegeRadius * fallbackScale)),
        };
    }
    public static (ushort item, int qty) RepairCost(Block b, float hp)
    {
        var (item, qty) = Cost(b.Type, b.Grade);
        // Repair is half the build cost scaled by the share of MaxHealth restored, never below 1.
        // Repairing 125 of 250 hp on a fallback Wood wall (200 wood) costs ceil(200 × 0.5 × 0.5) =
        // 50.
        return (item, Math.Max(1, (int)MathF.Ceiling(qty * 0.5f * hp / b.MaxHealth)));
    }
    /// <summary>
    /// Only UseRust fills this. Types without an entry use multiplier 1 for health and CostScale
    /// for cost.
    /// </summary>
    private static readonly Dictionary<BlockType, RBlock> _blocks = new();
}
