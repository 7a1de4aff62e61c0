namespace ClearanceSizing
{
    /// <summary>
    /// Public fields keep these defaults until a caller overwrites them.
    /// </summary>
    public class RoutingSettings
    {
        /// <summary>
        /// Доп. зазор вокруг отверстия, мм.
        /// </summary>
        public double ClearanceMm = 50.0;

        /// <summary>
        /// Минимальный размер отверстия, мм.
        /// </summary>
        public double MinSizeMm = 50.0;

        public bool RoundForRound = true;
        /// <summary>
        /// Both linked and host models are searched by default.
        /// </summary>
        public bool SearchInLinks = true;
        public bool SearchInHost = true;
        public string Section = string.Empty;
        public string Author = string.Empty;
    }
}
