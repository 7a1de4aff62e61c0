namespace LevelEditing
{
    // One storey on the drawing. Sill and head are measured off the storey floor (900 / 2100).
    public sealed class StoreyInfo
    {
        public double FloorMm { get; internal set; }                 // the story level, absolute
        public double? NextMm { get; internal set; }                 // next story level up (null = top)
        public bool IsView { get; internal set; }
        public bool HasWindow { get; internal set; }
        public bool HasDoor { get; internal set; }
        public bool WindowCut { get; internal set; }
        public bool DoorCut { get; internal set; }
        public double SillMm => FloorMm + SectionScale.SillMm;       // where the window cut is measured
        public double HeadMm => FloorMm + SectionScale.HeadMm;
        /// <summary>
        /// This is null for the top storey. Otherwise it is the next level minus one slab, so a
        /// next level of 3000 gives a ceiling of 2780.
        /// </summary>
        public double? CeilingMm => NextMm - SectionScale.SlabMm;
    }
}
