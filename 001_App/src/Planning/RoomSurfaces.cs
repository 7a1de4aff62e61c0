/*
 * Plain data for a room's finish layers and for marks placed on a drawing, with no behaviour
 * beyond the default values.
 */
using System.Collections.Generic;

namespace Planning
{
    public sealed class LayerThickness
    {
        public int Number { get; set; }
        public double FromMm { get; set; }
        public double ToMm { get; set; }
        /// <summary>
        /// ThicknessMm starts at -1, which means unknown; a thickness of zero counts as known.
        /// </summary>
        public bool Known => ThicknessMm >= 0;
        public string Type { get; set; } = string.Empty;
        public double ThicknessMm { get; set; } = -1;
    }
    public sealed class RoomSurfaces
    {
        public LayerThickness Ceiling { get; set; }
        public LayerThickness Plinth { get; set; }
        public List<LayerThickness> Walls { get; } = new List<LayerThickness>();
        public List<LayerThickness> Floors { get; } = new List<LayerThickness>();
        /// <summary>
        /// The plinth height of 80 mm and the room height of 2700 mm apply until they are set.
        /// </summary>
        public double PlinthHeightMm { get; set; } = 80;
        public double RoomHeightMm { get; set; } = 2700;
    }
    public sealed class RoomMarker
    {
        public AnnotationKind Kind { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Text { get; set; }
        public bool Ghost { get; set; }
    }
}
