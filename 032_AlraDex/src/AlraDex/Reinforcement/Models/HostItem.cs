namespace AlraDex.Reinforcement.Models
{
    /// <summary>
    /// Позиция для армирования: колонна, стена или плита.
    /// </summary>
    public class HostItem
    {
        public string Display { get; set; }
        public string Detail { get; set; }
        public string Problem { get; set; }

        /// <summary>
        /// Any non-empty Problem blocks building this item.
        /// </summary>
        public bool CanBuild => string.IsNullOrEmpty(Problem);

        public override string ToString()
        {
            return Display ?? string.Empty;
        }
    }
}
