namespace Planning
{
    /// Слой стены из профиля: тип и границы снизу и сверху.
    public class WallLayer
    {
        public string Type { get; set; } = string.Empty;
        public double FromMm { get; set; }
        public double ToMm { get; set; }
        /// <summary>
        /// A type of only whitespace counts as no type.
        /// </summary>
        public bool HasType => !string.IsNullOrWhiteSpace(Type);
        public override string ToString() => Type ?? string.Empty;
    }
}
