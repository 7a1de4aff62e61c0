/*
 * Lists two cache sources, and Shared, at value 0, is the default value.
 */
namespace App.Caching
{
    public enum CacheSource
    {
        Shared = 0,
        Origin = 1,
    }
}
