// The encoded text table (017_App/src/Strings, also read by 030 and others) has no data in the repository: nothing
// assigns its bytes. Its slots are filled blank here, so each getter returns an empty string and nothing is decoded.
namespace Strings
{
    internal static partial class StringTable
    {
        static StringTable()
        {
            Cache = new string[956];
            System.Array.Fill(Cache, string.Empty);
        }
    }
}
