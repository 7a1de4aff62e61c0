/*
 * Lists three caching modes with explicit values 0 to 2, so Single is the default value.
 */
namespace App.Caching
{
    public enum CacheMode
    {
        Single = 0,
        LocalCopy = 1,
        Central = 2,
    }
}
