namespace AlraDex.Core
{
    public static class Constants
    {
        /// <summary>
        /// The name under which the product's own database connection is kept in the profile folder
        /// (DbSettings.Load/Save: &lt;name&gt;-db.xml).
        /// </summary>
        public const string ProductInstall = "alradex";
    }
}
