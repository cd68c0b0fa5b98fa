namespace DorviTec.Physics;

/// <summary>
/// Collision layers of boxes and mesh instances; rays and overlap tests take a mask of them.
/// 0 is "no layer" (ladder volumes). World, Building and MeleeOnly are single bits because callers
/// compare them with ==. The combined names below are masks only: no collider carries them.
/// Layers never leave the process, so the bit order is free; (ColLayer)46 is
/// World | Building | Deployable | Door.
/// </summary>
[Flags]
public enum ColLayer
{
    /// <summary>Window bars and similar: only melee and vaulting tests stop on them.</summary>
    MeleeOnly = 1 << 0,
    /// <summary>Static map geometry: prefab boxes and meshes, map-owned structures.</summary>
    World = 1 << 1,
    /// <summary>Player-built blocks.</summary>
    Building = 1 << 2,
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

    /// <summary>Prefab meshes are map geometry, so they share World's bit.</summary>
    Prefab = World,
    /// <summary>Fixed map geometry.</summary>
    Static = World,
    /// <summary>Fixed things a body on foot can't pass.</summary>
    StaticFoot = World | Tree | Node,
    /// <summary>Player walls: the pieces that always block reach.</summary>
    Wall = Building,
    /// <summary>Placed and spawned objects: deployables, containers, resource nodes.</summary>
    Prop = Deployable | Container | Node,
    /// <summary>What players build: blocks, their doors and deployables.</summary>
    Construction = Building | Door | Deployable,
    /// <summary>Moving bodies that static-only tests pass through.</summary>
    DefaultPassthrough = Vehicle,
    /// <summary>Anything a house is made of: map structures, blocks and doors.</summary>
    House = World | Building | Door,
    /// <summary>Smaller things in the way: deployables, nodes, trees, vehicles.</summary>
    Obstacle = Deployable | Node | Tree | Vehicle,
    Loot = Container,
    All = MeleeOnly | World | Building | Deployable | Water | Door | Vehicle | Container | Node | Tree
        | Player | Animal | Trains | Terrain,
    WorldNoWater = All & ~Water,
}
