/*
 * Declares enums for embedded image formats, interactive gadgets and IO node kinds, plus
 * MapObjectLimits, which caps the sizes, counts, coordinates and texture budgets of imported map
 * archives and their models.
 */
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;

namespace DorviTec.Map;

public enum GlbImageKind
{
	Png,
	Jpeg,
	Webp,
}

public enum GadgetKind : byte
{
	/// <summary>
	/// Numbering starts at 1, so 0 is no named gadget.
	/// </summary>
	LightSwitch = 1,
	ElevatorButton = 2,
	ComputerStation = 3,
}

public enum IoKind : byte
{
	Pass,
	Generator,
	Switch,
	Timer,
	Button,
	And,
	Or,
	Xor,
	Splitter,
	Branch,
	Blocker,
	Combiner,
	Counter,
	FlipFlop,
	RfSend,
	RfReceive,
	Light,
	Door,
	Card,
	Fuse,
	FuelGen,
	Wheel,
	Slide,
}

/// <summary>Upper bounds applied to imported map objects and their models.</summary>
public static class MapObjectLimits
{
	/// <summary>
	/// 32L &lt;&lt; 30 is 32 GiB. The L keeps the shift in long, because 32 &lt;&lt; 30 overflows
	/// int.
	/// </summary>
	public const long  EntryBytes = 32L << 30;
	/// <summary>
	/// 128 &lt;&lt; 20 is 128 MiB, which still fits in int.
	/// </summary>
	public const int   ManifestBytes = 128 << 20;
	public const int   ZipEntries = 32768;
	public const int   Models = 16384;
	public const int   Instances = 262144;
	public const int   IdChars = 64;
	public const int   NameChars = 96;
	public const int   FileChars = 128;
	public const long  GlbBytes = 256L << 20;
	public const long  TotalGlbBytes = 32L << 30;
	public const int   GlbJsonBytes = 32 << 20;
	public const int   JsonArrayItems = 65536;
	public const int   NodeDepth = 64;
	public const int   PartsPerModel = 4096;
	public const int   VerticesPerModel = 16_000_000;
	public const int   TrianglesPerModel = 12_000_000;
	public const long  TrianglesTotal = 60_000_000L;
	public const int   CollisionTrianglesPerModel = 1_500_000;
	public const long  CollisionTrianglesTotal = 12_000_000L;
	public const long  CollisionCells = 16_000_000L;
	public const float MaxExtent = 4096f;
	public const float MaxCoord = 100000f;
	public const float MinScale = 0.001f;
	public const float MaxScale = 1024f;
	public const float MapMargin = 1024f;
	public const float MaxAltitude = 8192f;
	public const int   ImageBytes = 64 << 20;
	public const int   ImagesPerModel = 1024;
	public const int   TextureSide = 4096;
	/// <summary>
	/// 64L &lt;&lt; 20 is 67,108,864 pixels, exactly four 4096 by 4096 textures at TextureSide.
	/// </summary>
	public const long  TexturePixelsPerModel = 64L << 20;
	/// <summary>
	/// Six times the per-model budget is 402,653,184 pixels.
	/// </summary>
	public const long  TexturePixelsTotal = 6L * TexturePixelsPerModel;
}
