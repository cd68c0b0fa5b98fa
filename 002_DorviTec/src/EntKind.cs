namespace DorviTec;

/// <summary>
/// Kind of a networked entity; travels as a byte right after its id and picks the layout that
/// follows (NetEntity.Write/Read).
/// </summary>
public enum EntKind : byte
{
    Building,
    Block,
    Deployable,
    MapDoor,
    Elevator,
    Io,
    Gadget,
    Container,
    WorldItem,
    Collectible,
    Node,
    Shop,
}
