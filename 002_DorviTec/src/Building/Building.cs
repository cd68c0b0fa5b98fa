/*
 * Defines building block shapes, material grades and door lock kinds. BlockType starts at 1, so 0
 * is unnamed.
 */
using LiteNetLib.Utils;

namespace DorviTec.Building;

public enum BlockType : byte
{
	Foundation = 1,
	Wall = 2,
	Doorway = 3,
	Window = 4,
	LowWall = 5,
	Floor = 6,
	FloorFrame = 7,
	Stairs = 8,
}

public enum Grade : byte
{
	Twig,
	Wood,
	Stone,
	Metal,
	Armored,
}

public enum LockKind : byte { None, Key, Code }
