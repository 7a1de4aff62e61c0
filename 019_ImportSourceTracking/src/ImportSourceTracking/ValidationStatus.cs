/*
 * ValidateSettings on ISheetImporter returns this type; Ok is the default value.
 */
namespace ImportSourceTracking
{
	public enum ValidationStatus
	{
		Ok,
		Changed,
		Missing,
		Unknown
	}
}
