namespace AlraDex.Reinforcement.ViewModels
{
    /// <summary>Отрезок картинки; схеме видны только точки начала и конца.</summary>
    public class SchemeSegment
    {
        /// <summary>
        /// Canvas pixel coordinates of the two ends of a line in the scheme.
        /// </summary>
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
    }
}
