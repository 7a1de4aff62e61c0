namespace App.Rebar
{
    /// <summary>Position of one bar dot in the sketch.</summary>
    public class DotPoint
    {
        /// <summary>
        /// Top-left of the dot's box in sketch pixels.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
    }
}
