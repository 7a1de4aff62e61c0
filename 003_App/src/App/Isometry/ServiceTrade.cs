namespace App.Isometry
{
    /// <summary>
    /// Type of building service system a scheme is drawn for
    /// </summary>
    public enum ServiceTrade
    {
        /// <summary>
        /// Values are set explicitly, so stored or cast integers keep their meaning if members are
        /// reordered.
        /// </summary>
        Ventilation = 0,
        Piping = 1,
        Electrical = 2
    }
}
