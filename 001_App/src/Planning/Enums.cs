/*
 * Enumerations of planning options, from where source elements are taken to how finishes are
 * placed and conflicts resolved.
 */
namespace Planning;

public enum SourceScope
{
	Selection = 0,

	Level = 1,

	Model = 2,

	View = 3
}

public enum AnnotationKind
{
	Hatch = 0,

	Layer = 1,

	Label = 2,

	Zone = 3,
}

public enum JoinStyle
{
	RevitDefault = 0,

	Miter = 1,
	Butt = 2,
	SquareOff = 3,
	Apart = 4,
}

public enum FinishKind
{
	Walls = 0,

	Floor = 1,

	Ceiling = 2,

	Base = 3,
}

public enum ConflictAction
{
	/// <summary>
	/// Replace is zero, so an unset ConflictAction reads as Replace.
	/// </summary>
	Replace = 0,

	Skip = 1,
}

public enum ProcessState
{
	None = 0,

	Done = 1,

	Stale = 2,
}

public enum PlacementMode
{
	/// <summary>
	/// OnFloor is zero, so an unset PlacementMode reads as OnFloor.
	/// </summary>
	OnFloor = 0,

	FromLevel = 1,

	FromRoomBase = 2,
}

public enum FinishAction
{
	Finish = 0,

	DeleteUnplaced = 1,

	Stretch = 2,

	Elevations = 3,
}
