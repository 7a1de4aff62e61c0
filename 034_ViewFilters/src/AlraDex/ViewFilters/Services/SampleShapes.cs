/*
 * Maps a filter's first category, given as its integer id, to the sketch shape the panel draws:
 * linear runs, flat slabs, walls, or a generic family shape for every other category. With no
 * category the shape falls back to Wall.
 */
using Autodesk.Revit.DB;

namespace AlraDex.ViewFilters.Services
{
    /// <summary>Какой набросок рисовать для категории фильтра.</summary>
    public static class SampleShapes
    {
        public static SampleShape Of(long? category)
        {
            // FilterCatalog passes null when the filter has no known category.
            if (!category.HasValue) return SampleShape.Wall;
            switch (category.Value)
            {
                // Линейные: короба, лотки, трубы, воздуховоды, балки, ограждения.
                case (long)BuiltInCategory.OST_Conduit:
                case (long)BuiltInCategory.OST_CableTray:
                case (long)BuiltInCategory.OST_FlexPipeCurves:
                case (long)BuiltInCategory.OST_PipeCurves:
                case (long)BuiltInCategory.OST_FlexDuctCurves:
                case (long)BuiltInCategory.OST_DuctCurves:
                case (long)BuiltInCategory.OST_StructuralFraming:
                case (long)BuiltInCategory.OST_StairsRailing:
                    return SampleShape.Linear;
                // Плоские: пространства, зоны, помещения, потолки, крыши, перекрытия.
                case (long)BuiltInCategory.OST_MEPSpaces:
                case (long)BuiltInCategory.OST_Areas:
                case (long)BuiltInCategory.OST_Rooms:
                case (long)BuiltInCategory.OST_Ceilings:
                case (long)BuiltInCategory.OST_Roofs:
                case (long)BuiltInCategory.OST_Floors:
                    return SampleShape.Slab;
                case (long)BuiltInCategory.OST_Walls:
                    // FilterCatalog.Look reads the cut side first for this shape.
                    return SampleShape.Wall;
                default:
                    // Any other category, including annotation categories, is drawn as Family.
                    return SampleShape.Family;
            }
        }
    }
}
