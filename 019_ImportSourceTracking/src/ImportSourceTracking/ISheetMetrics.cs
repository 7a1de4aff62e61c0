/*
 * Exposes one read-only value: a sheet height in millimetres.
 */
namespace ImportSourceTracking
{
	public interface ISheetMetrics
	{
		double SheetHeightMm { get; }
	}
}
