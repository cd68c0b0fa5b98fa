namespace DorviTec.Net;

/// <summary>Kind of a resource node; travels as NetEntity.Sub of a Node entity.</summary>
public enum NodeType : byte
{
    Tree,
    Stone,
    Metal,
    Sulfur,
}
