namespace AlraDex.CommandSearch
{
    /// <summary>
    /// The four colours of the module's icon (SearchIconFactory). No values for them are in the repository, so
    /// each is blank and the icon is not drawn; the button and the window go on without it.
    /// </summary>
    public static class TelretiaModuleColors
    {
        public const string MutedBlue = "";
        public const string LightBlue = "";
        public const string DarkBlue = "";
        public const string GhostWhite = "";
    }
}
