/*
 * Two drawing set kinds; AsBuilt is zero, so it is the default value.
 */
namespace ImportSourceTracking
{
	public enum DrawingSetKind
	{
		AsBuilt,
		AsBook
	}
}
