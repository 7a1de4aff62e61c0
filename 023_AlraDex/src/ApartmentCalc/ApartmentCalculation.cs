using System;

namespace ApartmentCalc
{
    /// <summary>
    /// The calculator reads rooms[Index], so Index must stay a valid position in the room list
    /// these rows were built from.
    /// </summary>
    public sealed class ApartmentCalculation
    {
        /// <summary>
        /// Position of the room in the full room list.
        /// </summary>
        public int Index { get; set; }

        public string Key { get; set; }
        public string Level { get; set; }
        public double Elevation { get; set; }
        public bool HasBox { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }
}
