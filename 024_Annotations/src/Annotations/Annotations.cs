/*
 * Defines a mark-style choice and shape kinds that combine as bit flags.
 */
namespace Annotations
{
	public enum MarkStyle
	{
		Warnings = 0,
		Duplicates,
		Mirrored,
		NoMark
	}
	[System.Flags]
	public enum ShapeKinds
	{
		None = 0,
		Point = 1,
		/// <summary>
		/// Implicitly 2, so each kind has its own bit.
		/// </summary>
		Line,
		Box = 4
	}
}
