namespace Resources
{
    /// <summary>
    /// The project's hidden string table. Its encoded contents are not in this repository and are
    /// not decoded here: each getter that the code calls returns an empty string. Partial, so each
    /// part adds the getters it calls in a file of its own.
    /// </summary>
    internal static partial class StringTable
    {
        /// <summary>Hidden: the account icon's body colour.</summary>
        internal static string GetString109() { return string.Empty; }

        /// <summary>Hidden: the account icon's accent colour.</summary>
        internal static string GetString110() { return string.Empty; }
    }
}
