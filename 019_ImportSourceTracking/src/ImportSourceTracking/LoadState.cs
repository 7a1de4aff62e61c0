/*
 * Five load states; Empty is zero and therefore the default value.
 */
namespace ImportSourceTracking
{
	public enum LoadState
	{
		Empty,
		Missing,
		Error,
		Loading,
		Loaded
	}
}
