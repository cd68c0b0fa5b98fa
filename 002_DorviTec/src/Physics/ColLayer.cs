namespace DorviTec.Physics;

/// <summary>
/// Collision layers of boxes and mesh instances; rays and overlap tests take a mask of them.
/// 0 is "no layer" (ladder volumes). Colliders carry World, Building, Deployable, Door, Vehicle,
/// MeleeOnly, Container or Node; World, Building, Door and MeleeOnly are compared with ==.
/// Building is World plus the Wall bit: blocks are floors and cover wherever map geometry is, and
/// == still tells the two apart. The other combined names are masks only. Layers never leave the
/// process; (ColLayer)46 is Building | Deployable | Door.
/// </summary>
[Flags]
public enum ColLayer
{
    /// <summary>Window bars and similar: only melee and vaulting tests stop on them.</summary>
    MeleeOnly = 1 << 0,
    /// <summary>Static map geometry: prefab boxes and meshes, map-owned structures.</summary>
    World = 1 << 1,
    /// <summary>The bit of player-built pieces; a mask with it hits blocks but not map geometry.</summary>
    Wall = 1 << 2,
    Deployable = 1 << 3,
    Water = 1 << 4,
    Door = 1 << 5,
    Vehicle = 1 << 6,
    /// <summary>Loot crates and other containers.</summary>
    Container = 1 << 7,
    /// <summary>Resource nodes.</summary>
    Node = 1 << 8,
    Tree = 1 << 9,
    Player = 1 << 10,
    Animal = 1 << 11,
    Trains = 1 << 12,
    Terrain = 1 << 13,

    /// <summary>Player-built blocks (and cargo decks): solid wherever World is.</summary>
    Building = World | Wall,
    /// <summary>Prefab meshes are map geometry, so they share World's value.</summary>
    Prefab = World,
    /// <summary>Fixed geometry, map and built alike.</summary>
    Static = World,
    /// <summary>Fixed things a body on foot can't pass.</summary>
    StaticFoot = World | Tree | Node,
    /// <summary>Placed and spawned objects: deployables, containers, resource nodes.</summary>
    Prop = Deployable | Container | Node,
    /// <summary>What players build: blocks, their doors and deployables (map geometry left out).</summary>
    Construction = Wall | Door | Deployable,
    /// <summary>Moving bodies that static-only tests pass through.</summary>
    DefaultPassthrough = Vehicle,
    /// <summary>Anything a house is made of: map structures, blocks and doors.</summary>
    House = World | Wall | Door,
    /// <summary>Smaller things in the way: deployables, nodes, trees, vehicles.</summary>
    Obstacle = Deployable | Node | Tree | Vehicle,
    Loot = Container,
    All = MeleeOnly | World | Wall | Deployable | Water | Door | Vehicle | Container | Node | Tree
        | Player | Animal | Trains | Terrain,
    WorldNoWater = All & ~Water,
}
