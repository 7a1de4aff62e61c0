/*
 * Four output kinds; None is zero and therefore the default value.
 */
namespace ImportSourceTracking
{
	public enum OutputKind
	{
		None,
		Draft,
		Table,
		Many
	}
}
