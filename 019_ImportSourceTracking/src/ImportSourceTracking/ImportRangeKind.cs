/*
 * Four range options; Named adds a fourth choice beyond the three ImportArea values.
 */
namespace ImportSourceTracking
{
	public enum ImportRangeKind
	{
		UsedCells,
		PrintArea,
		Custom,
		Named
	}
}
