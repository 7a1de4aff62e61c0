/*
 * Enumerations of the choices a wall-cutting operation works with, from boundary handling to wall
 * grouping.
 */
namespace App.WallCutting;

public enum BoundaryMode
{
	/// <summary>Empty state.</summary>
	None = 0,

	Existing = 1,

	OneNew = 2,

	PerRoom = 3,
}

public enum ElementKind
{
	/// <summary>Nothing requested.</summary>
	None = 0,

	Structural = 1,

	RoomWall = 2,

	Slab = 3,
}

public enum WallPart
{
	/// <summary>Nothing requested.</summary>
	None = 0,

	WallMiddle = 1,

	DoorLeaf = 2,

	FullWall = 3,
}

public enum ViewKind
{
	/// <summary>
	/// Section is zero, so an unset ViewKind reads as Section.
	/// </summary>
	Section = 0,

	Elevation = 1,
}

public enum WallGroup
{
	/// <summary>Basic wall.</summary>
	Wall = 0,

	/// <summary>Curtain wall.</summary>
	Curtain = 1,

	Separator = 2,

	Other = 3
}
