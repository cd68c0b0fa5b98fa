using System.Numerics;
using DorviTec.Building;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;

namespace DorviTec.Net;

/// <summary>
/// Collider baking for replicated entities: a visible world entity's hitbox
/// is registered in the collider world so client-predicted shots collide
/// where the server's do. Shared with the server: deployable dims come from
/// ItemDefs, container and node boxes are fixed half-extents.
/// Everything else keeps no collider.
/// </summary>
public static class EntityColliders
{
    /// <summary>The resource node model scale.</summary>
    public const float OreModelScale = 0.5f;

    /// <summary>
    /// Container hitbox half-extent per loot kind; any other kind gets a
    /// small generic box.
    /// </summary>
    public static Vector3 ContainerHalf(LootKind k) => k switch
    {
        LootKind.Barrel => new Vector3(0.4f, 0.6f, 0.4f),
        LootKind.Crate => new Vector3(0.75f, 0.4f, 0.45f),
        LootKind.Military => new Vector3(0.8f, 0.45f, 0.5f),
        LootKind.Elite => new Vector3(0.8f, 0.5f, 0.55f),
        LootKind.Airdrop => new Vector3(1f, 0.9f, 1f),
        _ => new Vector3(0.3f, 0.2f, 0.3f),
    };

    /// <summary>
    /// Half-extent of a natural node's box: a tall thin trunk for trees,
    /// a wide low block for rocks.
    /// </summary>
    public static Vector3 NodeHalf(NodeType t)
        => t == NodeType.Tree
            ? new Vector3(0.35f, 5.0f, 0.35f)
            : new Vector3(1.0f, 0.8f, 1.05f);

    /// <summary>
    /// Dispatch by entity kind. A block gets colliders only if its building is already in bs, so a
    /// building must be registered before its blocks.
    /// </summary>
    public static void Register(NetEntity e, ColliderWorld cw, BuildingSet bs)
    {
        // _parts is one static list shared by every call. It is locked while BuildGeo fills it and
        // while its boxes are added.
        var parts = _parts;    // reused scratch
        switch (e.Kind)
        {
            case EntKind.Building:
                bs.AddBuilding(e.ToBuilding());
                break;
            case EntKind.Block:
            {
                var b = e.ToBlock();
                bs.AddBlock(b);
                // Without a known building the block stays indexed but gets no boxes, stairs link
                // or portal. Registering the building later does not add them.
                if (!bs.Buildings.TryGetValue(b.Building, out var info)) break;
                // Locked: _parts is shared scratch.
                lock (parts)
                {
                    BuildGeo.Parts(info, b, parts);
                    foreach (var p in parts)
                        cw.Add(Box.Make(p.Center, p.Half, p.Yaw, e.Id,
                            e.World ? ColLayer.World : ColLayer.Building));
                }
                if (b.Type == BlockType.Stairs)
                    cw.AddStairs(BuildGeo.StairsLink(info, b, e.Id));   // not an AABB — its own ramp volume
                if (b.Type is BlockType.Doorway or BlockType.Window)
                {
                    // Edge 1 puts the portal normal along local X and its tangent along Z. Any
                    // other edge swaps them. Both are then turned by the building yaw.
                    bool z = b.Edge == 1;
                    cw.AddPortal(new ColliderWorld.Portal
                    {
                        Entity = e.Id,
                        Center = info.ToWorld(BuildGeo.EdgeLocal(b)),
                        Window = b.Type == BlockType.Window,
                        N = MathX.RotY(z ? Vector3.UnitX : Vector3.UnitZ, info.Yaw),
                        T = MathX.RotY(z ? Vector3.UnitZ : Vector3.UnitX, info.Yaw),
                    });
                }
                break;
            }
            case EntKind.Deployable:
            {
                var dep = ItemDefs.Get(e.Def)?.Deploy;
                if (dep == null) break;
                if (dep.Kind == DeployKind.Door)
                {
                    // A placed door: the leaf in its current swing state.
                    bs.DoorOn[e.Ref] = e.Id;
                    // The door link is stored before the block lookup, so Unregister can drop it
                    // even when no box was added.
                    if (bs.Blocks.TryGetValue(e.Ref, out var dblk) && bs.Buildings.TryGetValue(dblk.Building, out var dinfo))
                    {
                        // The box depends on e.State, so a swing needs Refresh to replace it.
                        var hp = DoorSwing.Part(dinfo, dblk, e.State);
                        cw.Add(Box.Make(hp.Center, hp.Half, hp.Yaw, e.Id, ColLayer.Door));
                    }
                    break;
                }
                if (dep.Kind == DeployKind.WindowBars)
                {
                    bs.DoorOn[e.Ref] = e.Id;
                    if (bs.Blocks.TryGetValue(e.Ref, out var wblk) && bs.Buildings.TryGetValue(wblk.Building, out var winfo))
                        lock (parts)
                    {
                        BuildGeo.WindowBarParts(winfo, wblk, e.Def == 524, parts);
                        foreach (var p in parts)
                            cw.Add(Box.Make(p.Center, p.Half, p.Yaw, e.Id, ColLayer.Deployable));
                        // Melee-only panel over the bars.
                        var panel = BuildGeo.WindowBarsPanel(winfo, wblk);
                        cw.Add(Box.Make(panel.Center, panel.Half, panel.Yaw, e.Id, ColLayer.MeleeOnly));
                    }
                    break;
                }
                // A cupboard is indexed and then still gets the generic item-dims box below.
                if (dep.Kind == DeployKind.Cupboard) bs.Cupboards[e.Id] = (e.Pos, e.Team);
                // Attachments ride another entity and have no collider of their own.
                if (dep.Kind is DeployKind.DoorCloser or DeployKind.Lock) break;
                // A built barricade: the blocker box, or a fixed cube as fallback.
                if (dep.Kind == DeployKind.Barricade && e.State == 2)
                {
                    if (cw.BlockerBox(e.Pos, out var bb, out var bh, out var by))
                        cw.Add(Box.Make(bb, bh, by, e.Id, ColLayer.Deployable));
                    else
                        cw.Add(Box.Make(e.Pos + new Vector3(0, 0.95f, 0), new Vector3(1.6f, 0.95f, 1.6f), e.Yaw, e.Id, ColLayer.Deployable));
                    break;
                }
                // Axis-aligned item dims rotated to world by its yaw.
                cw.Add(Box.Make(e.Pos + new Vector3(0, dep.Half.Y, 0), dep.Half, e.Yaw, e.Id, ColLayer.Deployable));
                break;
            }
            case EntKind.Container:
            {
                var lk = (LootKind)e.Sub;
                // These kinds keep no collider.
                if (lk is LootKind.Recycler or LootKind.Refinery or LootKind.PumpJack or LootKind.BotInventory or
                    LootKind.Trade)
                    break;
                if (lk == LootKind.Storage)
                {
                    // Storage uses its own fixed extent instead of ContainerHalf's generic 0.3 by
                    // 0.2 by 0.3 box.
                    var shake = new Vector3(0.6f, 0.4f, 0.4f);
                    cw.Add(Box.Make(e.Pos + new Vector3(0, shake.Y, 0), shake, e.Yaw, e.Id, ColLayer.Container));
                    break;
                }
                var h = ContainerHalf(lk);
                cw.Add(Box.Make(e.Pos + new Vector3(0, h.Y, 0), h, e.Yaw, e.Id, ColLayer.Container));
                break;
            }
            case EntKind.MapDoor:
            {
                // Embedded map door: its open or closed boxes.
                if (e.Ref >= cw.MapDoors.Count) break;
                var d = cw.MapDoors[(int)e.Ref];
                bool panel = (d.Flags & 2) != 0;     // flag 2: see-through panel
                // State 1 selects the open boxes; every other state uses the closed ones.
                foreach (var (c, h, y) in e.State == 1 ? d.Open : d.Closed)
                { var bx = Box.Make(c, h, y, e.Id, ColLayer.Door); bx.SeeThrough = panel; cw.Add(bx); }
                break;
            }
            case EntKind.Elevator:
            {
                if (cw.Gadgets == null || e.Ref >= cw.Gadgets.Elevators.Count) break;
                var ev = cw.Gadgets.Elevators[(int)e.Ref];
                if (e.State >= ev.Floors.Length) break;
                // The slab centre is 0.05 below the floor height and its half-height is 0.05, so
                // its top lies exactly at the floor. It spans 2.9 by 2.9 around the shaft axis.
                cw.Add(Box.Make(new Vector3(ev.Axis.X, ev.Floors[e.State] - 0.05f, ev.Axis.Z),
                    new Vector3(1.45f, 0.05f, 1.45f), ev.Yaw, e.Id, ColLayer.Door));
                break;
            }
            case EntKind.Node:
            {
                var h = NodeHalf((NodeType)e.Sub);
                cw.Add(Box.Make(e.Pos + new Vector3(0, h.Y, 0), h, e.Yaw, e.Id, ColLayer.Node));
                break;
            }
            case EntKind.WorldItem:
                break;
        }
    }

    /// <summary>
    /// Swap an entity's collider after a state change (e.g. a door swing).</summary>
    public static void Refresh(NetEntity e, ColliderWorld cw, BuildingSet bs)
    {
        // All boxes for the id are removed first, so the re-register never leaves the old pose
        // behind.
        Unregister(e, cw, bs);
        Register(e, cw, bs);
    }

    // Reused register scratch (no per-call allocation).
    private static readonly List<BuildGeo.Part> _parts = new();

    /// <summary>
    /// Removes an entity's colliders and drops it from the owning index
    /// (buildings, blocks, cupboards, door links).</summary>
    public static void Unregister(NetEntity e, ColliderWorld cw, BuildingSet bs)
    {
        // Colliders are removed by id for every kind, including kinds with no index entry.
        cw.RemoveEntity(e.Id);
        switch (e.Kind)
        {
            case EntKind.Building:
                bs.Buildings.Remove(e.Id);
                break;
            case EntKind.Block:
                bs.RemoveBlock(e.Id);
                break;
            case EntKind.Deployable:
                bs.Cupboards.Remove(e.Id);
                // ToList snapshots the matches so removing keys does not change the dictionary
                // being enumerated. This scans every door link.
                foreach (var kv in bs.DoorOn.Where(kv => kv.Value == e.Id).ToList()) bs.DoorOn.Remove(kv.Key);
                break;
        }
    }
}
