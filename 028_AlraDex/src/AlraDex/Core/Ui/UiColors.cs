namespace AlraDex.Core.Ui
{
    /// <summary>The product's colours for drawn icons, as colour strings.</summary>
    public static class UiColors
    {
        /// <summary>The product's primary colour: the light theme's accent.</summary>
        public const string ProductPrimary = "#2F6FEB";
    }
}
