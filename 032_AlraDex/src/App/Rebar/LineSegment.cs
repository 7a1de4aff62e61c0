namespace App.Rebar
{
    /// <summary>One straight bar line in the sketch.</summary>
    public class LineSegment
    {
        /// <summary>
        /// Start and end points in sketch pixels.
        /// </summary>
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
    }
}
