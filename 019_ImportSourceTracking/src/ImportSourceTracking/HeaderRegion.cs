/*
 * Internal int-backed region enum; Data is zero and so is the default region.
 */
namespace ImportSourceTracking
{
	internal enum HeaderRegion : int
	{
		Data,
		ColumnHeaders,
		RowHeaders
	}
}
